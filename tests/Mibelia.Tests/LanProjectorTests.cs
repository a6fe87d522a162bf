/*
 * Runs the BenQ, Sanyo, Seemile and ViewSonic managers against a ProjectorStandIn on loopback.
 * Commands go either through the manager's TCP proxy, using TestFiles.SendToProxy on a free port,
 * or directly through processCommand and HandleCommandList. getAnswers collects (IP, answer)
 * pairs. A proxy reply starts with the count of answers, then gives "IP:answer " for each, then
 * "\n\r". For example, "1127.0.0.1:000 \n\r" is one answer, 000, from 127.0.0.1. Each test builds
 * its own configuration file, and Dispose stops any projector the test started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using mibelia;
using StandIns;
using Xunit;

namespace Mibelia.Tests
{
    /// <summary>
    /// The TCP proxy and the LAN links, built as MainWindow.initTimerTick builds them, against the
    /// projector stand-in on this machine.
    /// </summary>
    public class LanProjectorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own proxy port.
        /// </summary>
        private readonly int _proxyPort = TestFiles.FreePort();
        private ProjectorStandIn _projector;

        /// <summary>
        /// The projector listens on a port chosen by the OS (0), and BeamerTCPPort is pointed at
        /// that port.
        /// </summary>
        private MIBELIAConfiguration Config(int method, string family, string more = "")
        {
            _projector = new ProjectorStandIn(family, 0);
            _projector.Start();
            return ConfigFor(method, _projector.Port, more);
        }

        private MIBELIAConfiguration ConfigFor(int method, int beamerPort, string more)
        {
            // The tests pair CommunicationMethod 9 with BenQ, 2 with Sanyo, 4 with Seemile and 7
            // with ViewSonic; the text in more is appended after these fixed lines.
            string file = TestFiles.WriteConfig(
                $"CommunicationMethod {method}\nLocalIP 127.0.0.1\nLocalPort {_proxyPort}\nBeamerIPs 127.0.0.1\n" +
                $"BeamerTCPPort {beamerPort}\nReadTimeout 1000\nPowerONDelay 100\nCommandDelay 0\n{more}");
            return new MIBELIAConfiguration(file, TestFiles.Log);
        }

        public void Dispose()
        {
            // Tests that use only ConfigFor never set _projector, which is why the null check is
            // needed.
            _projector?.Stop();
        }

        [Fact]
        public void BenqPowerOnThroughProxy()
        {
            MIBELIAToBenq benq = new MIBELIAToBenq(Config(9, "benq"), TestFiles.Log);
            Assert.True(benq.StartTCPServer());

            // With a wait of 0, SendToProxy returns without waiting for a reply, so the test polls
            // the projector and the answers list instead.
            TestFiles.SendToProxy(_proxyPort, Encoding.ASCII.GetBytes("pow=on"), 0);

            Assert.True(TestFiles.Until(() => _projector.PowerOn));
            Assert.True(TestFiles.Until(() => benq.getAnswers().Exists(a => a.Item1 == "127.0.0.1" && a.Item2 == "pow=on")));
        }

        [Fact]
        public void BenqOneByteCodeSendsItsCommandList()
        {
            MIBELIAToBenq benq = new MIBELIAToBenq(Config(9, "benq"), TestFiles.Log);
            Assert.True(benq.StartTCPServer());

            // The single byte 12 names a command list; the test looks for its effect as the
            // projector's blank state and the "*BLANK=ON#" answer.
            TestFiles.SendToProxy(_proxyPort, new byte[] { 12 }, 0);

            Assert.True(TestFiles.Until(() => _projector.Get("blank") == "on"));
            Assert.True(TestFiles.Until(() => benq.getAnswers().Exists(a => a.Item2 == "*BLANK=ON#")));
        }

        [Fact]
        public void BenqSilentOrRefusingProjectorEndsAfterTheRepeats()
        {
            // Accepts connections but never answers
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            int silentPort = ((IPEndPoint)silent.LocalEndpoint).Port;
            // Repeats 2 and ReadTimeout 300 bound how long a projector that never answers can hold
            // the call.
            MIBELIAToBenq benq = new MIBELIAToBenq(ConfigFor(9, silentPort, "Repeats 2\nReadTimeout 300\n"), TestFiles.Log);

            Stopwatch watch = Stopwatch.StartNew();
            // HandleCommandList runs synchronously here, with no proxy involved, so its answers
            // can be read as soon as it returns.
            benq.HandleCommandList("blank=on");

            // After all the repeats, exactly one "timeout" answer is recorded for the command.
            Assert.Equal("timeout", Assert.Single(benq.getAnswers()).Item2);
            Assert.True(watch.ElapsedMilliseconds < 5000);
            silent.Stop();

            // Answers every command, on each new connection, as unknown
            TcpListener refusing = new TcpListener(IPAddress.Loopback, 0);
            refusing.Start();
            // Every read on each accepted connection gets "*unknown#\r\n" back; once
            // refusing.Stop() runs, AcceptTcpClient throws and the catch ends the thread.
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (TcpClient client = refusing.AcceptTcpClient())
                        {
                            NetworkStream stream = client.GetStream();
                            byte[] buffer = new byte[256];
                            byte[] answer = Encoding.ASCII.GetBytes("*unknown#\r\n");
                            while (stream.Read(buffer, 0, buffer.Length) > 0)
                                stream.Write(answer, 0, answer.Length);
                        }
                }
                catch (Exception)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
            benq = new MIBELIAToBenq(ConfigFor(9, ((IPEndPoint)refusing.LocalEndpoint).Port, "Repeats 2\nReadTimeout 300\n"), TestFiles.Log);

            // The call runs on its own thread so that Join(5000) fails the test instead of leaving
            // it hung.
            Thread send = new Thread(() => benq.HandleCommandList("blank=on")) { IsBackground = true };
            send.Start();

            Assert.True(send.Join(5000));
            // Exactly one answer is recorded, with the "\r\n" removed from the end.
            Assert.Equal("*unknown#", Assert.Single(benq.getAnswers()).Item2);
            refusing.Stop();
        }

        [Fact]
        public void SanyoCommandAnswersComeBackToTheClient()
        {
            MIBELIAToSanyo sanyo = new MIBELIAToSanyo(Config(2, "sanyo"), TestFiles.Log);
            Assert.True(sanyo.StartTCPServer());

            // The '!' ends the command. The reply is one answer, 000, from 127.0.0.1.
            string reply = TestFiles.SendToProxy(_proxyPort, "C00!");

            Assert.Equal("1127.0.0.1:000 \n\r", reply);
            Assert.True(_projector.PowerOn);
        }

        [Fact]
        public void SanyoOneByteCodeSendsEachCommandOfItsList()
        {
            // CMDsUnBlank holds two commands, so the reply counts 2 and carries one "IP:answer "
            // entry for each: 000 for C00 and 00 for CR0.
            MIBELIAToSanyo sanyo = new MIBELIAToSanyo(Config(2, "sanyo", "CMDsUnBlank C00, CR0\n"), TestFiles.Log);
            Assert.True(sanyo.StartTCPServer());

            // code 13 is the byte CR
            string reply = TestFiles.SendToProxy(_proxyPort, new byte[] { 13 });

            Assert.Equal("2127.0.0.1:000 127.0.0.1:00 \n\r", reply);
        }

        [Fact]
        public void SeemilePowerOnThroughProxy()
        {
            MIBELIAToSeemile seemile = new MIBELIAToSeemile(Config(4, "seemile"), TestFiles.Log);
            Assert.True(seemile.StartTCPServer());

            string reply = TestFiles.SendToProxy(_proxyPort, "pow=on!");

            // The Seemile answer is the command itself with its '!' kept.
            Assert.Equal("1127.0.0.1:pow=on! \n\r", reply);
            Assert.True(_projector.PowerOn);
        }

        [Fact]
        public void SeemileSecondCommandSetUsesStarHashFraming()
        {
            // No TCP server is started here; processCommand alone sends the command and records
            // the answer.
            MIBELIAToSeemile seemile = new MIBELIAToSeemile(Config(4, "seemile", "NewSeemileCommandSet 1\n"), TestFiles.Log);

            // With the second command set on, the answer recorded for "pow=on" is uppercased and
            // framed as "*POW=ON#".
            seemile.processCommand("pow=on");

            Assert.Equal("*POW=ON#", Assert.Single(seemile.getAnswers()).Item2);
        }

        [Fact]
        public void UnreachableProjectorAnswersErr()
        {
            // FreePort returns a port with nothing listening on it, so the connection fails and
            // "ERR" is recorded as the single answer.
            MIBELIAToSeemile seemile = new MIBELIAToSeemile(ConfigFor(4, TestFiles.FreePort(), ""), TestFiles.Log);

            seemile.processCommand("pow=?");

            Assert.Equal("ERR", Assert.Single(seemile.getAnswers()).Item2);
        }

        [Fact]
        public void ProxyOnPortInUseDoesNotStart()
        {
            // Holding the proxy port first makes StartTCPServer return false; Stop is still called
            // on the manager that failed to start.
            TcpListener other = new TcpListener(IPAddress.Loopback, _proxyPort);
            other.Start();
            MIBELIAToSanyo sanyo = new MIBELIAToSanyo(Config(2, "sanyo"), TestFiles.Log);

            Assert.False(sanyo.StartTCPServer());
            sanyo.Stop();
            other.Stop();
        }

        [Fact]
        public void DisabledManagersIgnoreCommandsAndStop()
        {
            // Seemile's method disables the Sanyo and BenQ managers; AVR method 0 the AVR one
            MIBELIAConfiguration config = ConfigFor(4, TestFiles.FreePort(), "AVRCommunicationMethod 0\n");
            MIBELIAToSanyo sanyo = new MIBELIAToSanyo(config, TestFiles.Log);
            MIBELIAToBenq benq = new MIBELIAToBenq(config, TestFiles.Log);
            MIBELIAToAVR avr = new MIBELIAToAVR(config, TestFiles.Log);

            // A disabled manager records no answer for a command, whether Sanyo or AVR.
            sanyo.processCommand("C00");
            avr.processCommand("LAMP on");

            Assert.Empty(sanyo.getAnswers());
            Assert.Empty(avr.getAnswers());
            sanyo.Stop();
            benq.Stop();
            avr.Stop();
        }

        [Fact]
        public void ViewsonicPowerOnReachesProjectorAsBinaryFrame()
        {
            MIBELIAToViewsonic viewsonic = new MIBELIAToViewsonic(Config(7, "viewsonic"), TestFiles.Log);
            Assert.True(viewsonic.StartTCPServer());

            string reply = TestFiles.SendToProxy(_proxyPort, "pow=on!");

            // The answer is the projector's binary reply, written as hex bytes separated by
            // spaces.
            Assert.Equal("1127.0.0.1:03 14 00 00 00 14 \n\r", reply);
            Assert.True(_projector.PowerOn);
        }

        [Fact]
        public void ViewsonicUnknownNameIsRefusedAndLogged()
        {
            MIBELIAToViewsonic viewsonic = new MIBELIAToViewsonic(Config(7, "viewsonic"), TestFiles.Log);
            Assert.True(viewsonic.StartTCPServer());
            // Console.Out is shared by the whole process, so it is captured here and restored in
            // finally even when an assertion fails.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                string reply = TestFiles.SendToProxy(_proxyPort, "gamma=2.2!");

                // An unknown command name becomes the single answer ERR.
                Assert.Equal("1127.0.0.1:ERR \n\r", reply);
                // The log line arrives through the logger's own thread, so the test polls for it
                // instead of checking once.
                Assert.True(TestFiles.Until(() => log.ToString().Contains("Unknown command specified: gamma=2.2")));
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
