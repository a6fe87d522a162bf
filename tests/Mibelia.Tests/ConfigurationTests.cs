/*
 * Checks how MIBELIAConfiguration reads a text file of "key value" lines into typed properties.
 * Lists are comma-separated, and Parity comes from its enum name. A value that is not a number
 * ends the reading, so keys after it keep their defaults. A missing file leaves the checked
 * properties at their defaults.
 */
using System.Collections.Generic;
using System.IO.Ports;
using mibelia;
using Xunit;

namespace Mibelia.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ReadsIntListParityAndCommandList()
        {
            string file = TestFiles.WriteConfig(
                "LocalPort 31000\nAVRPorts COM3, COM4\nSerialParity Even\nCMDsPowerON pow=on, blank=off\n");

            MIBELIAConfiguration config = new MIBELIAConfiguration(file, TestFiles.Log);

            Assert.Equal(31000, config.LocalPort);
            // "COM3, COM4" becomes two entries, with the space after the comma dropped.
            Assert.Equal(new List<string> { "COM3", "COM4" }, config.AVRPorts);
            Assert.Equal(Parity.Even, config.SerialParity);
            Assert.Equal(new List<string> { "pow=on", "blank=off" }, config.CmdsPOWERON);
        }

        [Fact]
        public void NonNumericValueStopsReadingAndLaterKeysKeepDefaults()
        {
            // The bad line sits between two good ones: LocalPort before it is applied, and the
            // LocalAVRPort line after it is not.
            string file = TestFiles.WriteConfig("LocalPort 31000\nBeamerTCPPort eight\nLocalAVRPort 5\n");

            MIBELIAConfiguration config = new MIBELIAConfiguration(file, TestFiles.Log);

            Assert.Equal(31000, config.LocalPort);
            Assert.Equal(8000, config.BeamerTCPPort);
            // The LocalAVRPort key feeds LocalArduinoPort, which keeps 0 because reading stopped
            // on the line before.
            Assert.Equal(0, config.LocalArduinoPort);
        }

        [Fact]
        public void MissingFileKeepsDefaults()
        {
            MIBELIAConfiguration config = new MIBELIAConfiguration("no-such-config.cfg", TestFiles.Log);

            Assert.Equal(0, config.CommunicationMethod);
            Assert.Equal(30000, config.LocalPort);
        }
    }
}
