/*
 * Each test wraps a device in a SerialBridge so that it appears as a /dev/ttyUSB9x serial port.
 * The tests then drive the AVR proxy, the ViewSonic serial link or MIBELIASerialPortManager
 * discovery over that port. The using blocks unplug the ports at the end. Port names are reused
 * from test to test, so the tests depend on the assembly-wide setting that turns off parallel
 * runs.
 */
using System.Collections.Generic;
using System.Text;
using mibelia;
using Xunit;

namespace Mibelia.Tests
{
    /// <summary>
    /// The AVR link, the ViewSonic serial link and serial discovery over stand-ins bridged to serial ports.
    /// </summary>
    public class SerialDeviceTests
    {
        [Fact]
        public void AvrOneByteCodeSwitchesTheLampOn()
        {
            using (SerialBridge avr = new SerialBridge("avr", "/dev/ttyUSB91"))
            {
                int proxyPort = TestFiles.FreePort();
                // AVRPorts names the bridged port, and LocalAVRPort is the TCP port the AVR proxy
                // listens on.
                string file = TestFiles.WriteConfig(
                    $"AVRCommunicationMethod 1\nAVRPorts {avr.Port}\nLocalIP 127.0.0.1\nLocalAVRPort {proxyPort}\nAVRTimeOut 1000\n");
                MIBELIAConfiguration config = new MIBELIAConfiguration(file, TestFiles.Log);

                // as MainWindow.initTimerTick creates and connects the fixed-port AVR manager
                MIBELIAToAVR avrManager = new MIBELIAToAVR(config, TestFiles.Log);
                // Connect has to run before anything is sent to proxyPort.
                avrManager.Connect();
                // a code followed by its CR in one write
                string reply = TestFiles.SendToProxy(proxyPort, new byte[] { 9, 13 });

                // The AVR proxy replies with the device's answer followed by "\n\r", with no count
                // and no IP prefix.
                Assert.Equal("LAMP on\n\r", reply);
                Assert.True(avr.Device.PowerOn);

                // code 10 is the byte LF
                reply = TestFiles.SendToProxy(proxyPort, new byte[] { 10 });

                Assert.Equal("LAMP off\n\r", reply);
                Assert.False(avr.Device.PowerOn);

                // a command split over two reads, the first without its line end
                reply = TestFiles.SendToProxy(proxyPort, "LAMP ", "on\r");

                // The first part, "LAMP ", has no line end, so it is held until "on\r" arrives;
                // together they go out as one command and get one answer.
                Assert.Equal("LAMP on\n\r", reply);
                avrManager.Stop();
            }
        }

        [Fact]
        public void ViewsonicSerialLinkReadsThePowerState()
        {
            using (SerialBridge viewsonic = new SerialBridge("viewsonic", "/dev/ttyUSB91"))
            {
                // No serial port is configured here; the port comes only from
                // DynamicBeamerSerialPorts below.
                string file = TestFiles.WriteConfig("CommunicationMethod 6\nSerialTimeout 1000\n");
                MIBELIAConfiguration config = new MIBELIAConfiguration(file, TestFiles.Log);

                // as MainWindow.ViewsonicListChanged starts the projector manager on the found port
                config.DynamicBeamerSerialPorts.Add(viewsonic.Port);
                MIBELIAToViewsonic viewsonicManager = new MIBELIAToViewsonic(config, TestFiles.Log);
                viewsonicManager.Connect();
                // Only "pow=?" records an answer, as Assert.Single shows. The answer is the power
                // state written as hex bytes.
                viewsonicManager.processCommand("pow=on");
                viewsonicManager.processCommand("pow=?");

                Assert.Equal("05 14 00 03 00 00 00 01 18", Assert.Single(viewsonicManager.getAnswers()).Item2);
                viewsonicManager.Stop();
            }
        }

        [Fact]
        public void DiscoveryFindsAvrSeemileAndSanyoAndFollowsUnplugging()
        {
            using (SerialBridge sanyo = new SerialBridge("sanyo", "/dev/ttyUSB91"))
            using (SerialBridge avr = new SerialBridge("avr", "/dev/ttyUSB92"))
            using (SerialBridge seemile = new SerialBridge("seemile", "/dev/ttyUSB93"))
            {
                // The timeouts bound how long the probe of each listed port may take.
                string file = TestFiles.WriteConfig("CommunicationMethod 5\nAVRTimeOut 1000\nSerialTimeout 1000\n");
                MIBELIAConfiguration config = new MIBELIAConfiguration(file, TestFiles.Log);
                MIBELIASerialPortManager manager = new MIBELIASerialPortManager(config, TestFiles.Log);
                List<List<string>> seemileLists = new List<List<string>>();
                int avrChanges = 0;
                // Each SeemileChanged event stores activeSeemilePorts as it is at that moment, so
                // the list can be checked after unplugging.
                manager.SeemileChanged += (s, e) => seemileLists.Add(manager.activeSeemilePorts);
                manager.AVRChanged += (s, e) => avrChanges++;

                // Discovery runs synchronously: the lists and event counts are checked straight
                // after it returns.
                manager.DiscoverSerialDevices();

                // Contains is used instead of Equal for the AVR list, which may hold ports other
                // than the bridged one.
                Assert.Contains(avr.Port, manager.activeAVRPorts);
                Assert.Equal(new List<string> { seemile.Port }, manager.activeSeemilePorts);
                Assert.Equal(new List<string> { sanyo.Port }, manager.activeSanyoPorts);
                Assert.Equal(1, avrChanges);
                Assert.Single(seemileLists);

                // as MainWindow.SeemileListChanged starts the projector manager on the found port
                config.DynamicBeamerSerialPorts.AddRange(manager.activeSeemilePorts);
                MIBELIAToSeemile seemileManager = new MIBELIAToSeemile(config, TestFiles.Log);
                seemileManager.Connect();
                seemileManager.processCommand("pow=on");
                Assert.True(seemile.Device.PowerOn);
                seemileManager.Stop();

                // Removing the port makes the manager raise SeemileChanged a second time, this
                // time with an empty list.
                seemile.Dispose();
                Assert.True(TestFiles.Until(() => seemileLists.Count == 2));
                Assert.Empty(seemileLists[1]);
            }
        }
    }
}
