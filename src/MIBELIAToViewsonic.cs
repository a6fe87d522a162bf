/*
 * Relays commands from proxy clients to ViewSonic projectors, over serial for method 6 and TCP for
 * method 7, and collects their answers as hex text. Each link gets the configured ViewsonicCMDs
 * table, which its Write uses to turn a command name into a binary frame. The constructor hands
 * processCommand and getAnswers to a TcpServer. Connect opens the initial links, and
 * UpdateViewsonicPortList replaces serial links under the same static lock that processCommand
 * takes while it copies the link list. Commands go out one at a time to all links in parallel,
 * CommandDelay ms apart.
 */
using mibelia.LogBase;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace mibelia
{
    /// <summary>
    /// Sends commands to ViewSonic projectors as binary frames, over serial (method 6) or TCP
    /// (method 7), to every link at once, and serves them to TCP clients on LocalIP:LocalPort.
    /// </summary>
    public class MIBELIAToViewsonic
    {
        /// <summary>
        /// Static and so shared by all instances; it guards _answers, _connections and
        /// _currentBeamerSerialPorts.
        /// </summary>
        private static readonly object _locker = new object();
        private List<string> _currentBeamerSerialPorts = new List<string>();
        private List<MIBELIAViewsonicConnection> _connections = new List<MIBELIAViewsonicConnection>();
        private List<Thread> _threads = new List<Thread>();
        /// <summary>
        /// One entry per link and command, holding the link's port and its answer, cleared when the
        /// next processCommand call starts.
        /// </summary>
        private List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();
        private Logger logger;
        private TcpServer _tcpServer;
        private MIBELIAConfiguration _mibeliaConfig;

        public MIBELIAToAVR MibeliaToAVR;

        public MIBELIAToViewsonic(MIBELIAConfiguration mibeliaConfig, Logger extlogger)
        {
            logger = extlogger;
            _mibeliaConfig = mibeliaConfig;
            // Other method values leave no links; the TCP server below is still built, so clients
            // can send commands but no answers are recorded.
            switch (_mibeliaConfig.CommunicationMethod)
            {
                case 6:
                    logger.Info($"Initializing the communication to VRWall projectors ...\n");
                    _currentBeamerSerialPorts = new List<string>(_mibeliaConfig.DynamicBeamerSerialPorts);
                    foreach (string port in _currentBeamerSerialPorts)
                        _connections.Add(newSerialConnection(port));
                    logger.Info($"Initializing the communication to VRWall projectors is complete.\n");
                    break;

                case 7:
                    logger.Info($"Initializing the IP communication to VRWall projectors ...\n");
                    // ViewsonicCMDs is set here and in newSerialConnection, so TCP and serial
                    // links frame commands from the same table.
                    foreach (string ip in _mibeliaConfig.BeamerIPs)
                        _connections.Add(new MIBELIAViewsonicConnection(logger, _mibeliaConfig.BeamerTCPPort, ip, _mibeliaConfig.ReadTimeout)
                        {
                            ViewsonicCMDs = _mibeliaConfig.ViewsonicCMDs
                        });
                    logger.Info($"Initializing the communication to VRWall projectors is complete.\n");
                    break;

                default:
                    logger.Info($"The projector communication module is disabled.\n");
                    break;
            }

            _tcpServer = new TcpServer(
                new ProxyTCPHandler(),
                _mibeliaConfig.LocalIP,
                _mibeliaConfig.LocalPort,
                100,
                processCommand,
                getAnswers,
                logger);
        }

        private MIBELIAViewsonicConnection newSerialConnection(string port)
        {
            return new MIBELIAViewsonicConnection(logger, port, _mibeliaConfig.SerialTimeout, true, _mibeliaConfig.SerialSpeed, Parity.None, 8, StopBits.One)
            {
                ViewsonicCMDs = _mibeliaConfig.ViewsonicCMDs
            };
        }

        public bool StartTCPServer()
        {
            return _tcpServer.Start();
        }

        public void Stop()
        {
            // Only the latest command's threads are in the list, since processCommand replaces it
            // for each command.
            foreach (Thread t in _threads)
                t.Abort();

            foreach (MIBELIAViewsonicConnection conn in _connections)
                conn.Close();
        }

        public void Connect()
        {
            foreach (MIBELIAViewsonicConnection conn in _connections)
                conn.Open();
        }

        public void UpdateViewsonicPortList(List<string> newPortList)
        {
            lock (_locker)
            {
                logger.Info($"Updating the serial connection(s)\n\t --> current port(s): ", _currentBeamerSerialPorts);
                logger.Info($"\t --> new autodetected projector port(s): ", newPortList);

                // ToList fixes each set difference before the loop edits
                // _currentBeamerSerialPorts, which the lazy Except would otherwise still be
                // reading. Example: current COM3 and new COM3, COM6 remove nothing and add an open
                // COM6 link.
                foreach (string port in _currentBeamerSerialPorts.Except(newPortList).ToList())
                {
                    logger.Info($"\t - {port}\n");
                    _currentBeamerSerialPorts.Remove(port);
                    MIBELIAViewsonicConnection conn = _connections.Find(c => c.port == port);
                    if (conn == null)
                        continue;

                    conn.Close();
                    _connections.Remove(conn);
                }

                // Links added here are opened at once; a port listed twice in newPortList gets one
                // link, as Except drops duplicates.
                foreach (string port in newPortList.Except(_currentBeamerSerialPorts).ToList())
                {
                    logger.Info($"\t + {port}\n");
                    _currentBeamerSerialPorts.Add(port);
                    MIBELIAViewsonicConnection conn = newSerialConnection(port);
                    conn.Open();
                    _connections.Add(conn);
                }
                logger.Info($"Updating the serial connection(s) is complete.\n");
            }
        }

        private void processSingleCommand(MIBELIAViewsonicConnection conn, string command)
        {
            string answer = string.Empty;
            try
            {
                // Opened for every command, so a link closed after the previous command when
                // KeepAlive is 0 is used again.
                conn.Open();
                if (conn.IsConnected())
                {
                    // Write turns the name into the binary frame and logs an unknown name
                    conn.Write(command);
                    // BitConverter gives "05-14-00" for the bytes 0x05 0x14 0x00, and Replace
                    // makes that "05 14 00"; no bytes give an empty string and so "ERR".
                    answer = BitConverter.ToString(conn.Read()).Replace('-', ' ');
                }
            }
            catch (Exception e)
            {
                logger.Error($"\t{conn.port}: Exception: {e.Message}\n");
            }
            finally
            {
                // Covers an exception, a link that is not connected and an empty reply, so each
                // link records exactly one answer per command.
                if (string.IsNullOrEmpty(answer))
                    answer = "ERR";
                lock (_locker)
                {
                    _answers.Add(new Tuple<string, string>(conn.port, answer));
                }
                // With KeepAlive 0 the link is closed after every command; otherwise it stays open
                // for the next one.
                if (_mibeliaConfig.KeepAlive == 0)
                    conn.Close();
            }
            logger.Info($"\t{conn.port}: {command} --> {answer}\n");
        }

        /// <summary>
        /// Sends each space-separated command to every link at once, one thread per link, with
        /// CommandDelay ms between commands, and collects one answer per link and command: the
        /// answer bytes as hex text.
        /// </summary>
        public void processCommand(string command)
        {
            List<MIBELIAViewsonicConnection> connections;
            lock (_locker)
            {
                _answers.Clear();

                // When nothing is left after the conversion and trimming, nothing is sent and the
                // answers stay cleared.
                command = ProxyTCPHandler.OneByteCommand(_mibeliaConfig, command).Trim('\r', '\n');
                if (command.Length == 0)
                    return;

                logger.Info($"Received command: {command}\n");
                // A copy, so a port update during the sends cannot change the list the threads are
                // built from.
                connections = new List<MIBELIAViewsonicConnection>(_connections);
            }

            // the "!" that ends a proxy client's text is not part of a ViewSonic command name
            string[] commands = command.Split(' ').Select(s => s.TrimEnd('!')).Where(s => s.Length > 0).ToArray();
            // Each command goes to all links in parallel, and the next one starts only when every
            // thread has ended. Example: "powerOn! !" splits into "powerOn!" and "!", is trimmed
            // to "powerOn" and "", and sends only "powerOn".
            for (int i = 0; i < commands.Length; i++)
            {
                string cmd = commands[i];
                _threads = connections.Select(conn => new Thread(() => processSingleCommand(conn, cmd))).ToList();
                _threads.ForEach(t => t.Start());
                _threads.ForEach(t => t.Join());

                // The delay falls only between commands: three commands wait CommandDelay twice
                // and return right after the last.
                if (i < commands.Length - 1)
                    Thread.Sleep(_mibeliaConfig.CommandDelay);
            }
        }

        public List<Tuple<string, string>> getAnswers()
        {
            // Returns the shared list itself, which holds the answers of the latest processCommand
            // call.
            return _answers;
        }
    }
}
