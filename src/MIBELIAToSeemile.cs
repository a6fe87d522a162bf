/*
 * Relays text commands from proxy clients to Seemile projectors and collects their answers. The
 * constructor builds one link per configured serial port (methods 3 and 5) or IP (method 4) and
 * hands processCommand and getAnswers to a TcpServer, which is built even when the module is
 * disabled. Connect opens the initial links. UpdateSeemilePortList can swap serial links while
 * processCommand runs, so both take the static lock, and processCommand works on a copy of the
 * link list. Each command goes to all links in parallel, and the answers of one call, one per link
 * and command, replace those of the previous call.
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
    /// Sends text commands to Seemile projectors, over serial (methods 3 and 5) or TCP (method 4),
    /// to every link at once, and serves them to TCP clients on LocalIP:LocalPort.
    /// </summary>
    public class MIBELIAToSeemile
    {
        /// <summary>
        /// Static, so it is shared by every instance of this class; it guards _answers, the link
        /// list and the port list.
        /// </summary>
        private static readonly object _locker = new object();
        private List<string> _currentBeamerSerialPorts = new List<string>();
        private List<MIBELIABenqConnection> _connections = new List<MIBELIABenqConnection>();
        /// <summary>
        /// Holds only the threads of the latest command, since processCommand replaces the list for
        /// each command; Stop aborts these.
        /// </summary>
        private List<Thread> _threads = new List<Thread>();
        /// <summary>
        /// Pairs of a link's port and its answer text, added by the worker threads and cleared at
        /// the start of each processCommand call.
        /// </summary>
        private List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();
        private Logger logger;
        private TcpServer _tcpServer;
        private MIBELIAConfiguration _mibeliaConfig;

        public MIBELIAToSeemile(MIBELIAConfiguration mibeliaConfig, Logger extlogger)
        {
            logger = extlogger;
            _mibeliaConfig = mibeliaConfig;
            // Any other method leaves _connections empty, so clients can still send commands but
            // no answers are recorded.
            switch (_mibeliaConfig.CommunicationMethod)
            {
                case 3:
                case 5:
                    logger.Info($"Initializing the communication to VRWall projectors ...\n");
                    // A copy, so the port updates below do not change the configuration's own
                    // list.
                    _currentBeamerSerialPorts = new List<string>(_mibeliaConfig.DynamicBeamerSerialPorts);
                    foreach (string port in _currentBeamerSerialPorts)
                        _connections.Add(newSerialConnection(port));
                    logger.Info($"Initializing the communication to VRWall projectors is complete.\n");
                    break;

                case 4:
                    logger.Info($"Initializing the IP communication to VRWall projectors ...\n");
                    foreach (string ip in _mibeliaConfig.BeamerIPs)
                        _connections.Add(new MIBELIABenqConnection(logger, _mibeliaConfig.BeamerTCPPort, ip, _mibeliaConfig.ReadTimeout));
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

        public int GetConnectionCount
        {
            get { return _connections.Count; }
        }

        private MIBELIABenqConnection newSerialConnection(string port)
        {
            return new MIBELIABenqConnection(logger, port, _mibeliaConfig.SerialTimeout, true, _mibeliaConfig.SerialSpeed, Parity.None, 8, StopBits.One);
        }

        public bool StartTCPServer()
        {
            return _tcpServer.Start();
        }

        public void Stop()
        {
            foreach (Thread t in _threads)
                t.Abort();

            foreach (MIBELIABenqConnection conn in _connections)
                conn.Close();
        }

        public void Connect()
        {
            foreach (MIBELIABenqConnection conn in _connections)
                conn.Open();
        }

        public void UpdateSeemilePortList(List<string> newPortList)
        {
            lock (_locker)
            {
                logger.Info($"Updating the serial connection(s)\n\t --> current port(s): ", _currentBeamerSerialPorts);
                logger.Info($"\t --> new autodetected projector port(s): ", newPortList);

                // Ports that vanished are dropped first. ToList fixes each difference before the
                // loop edits _currentBeamerSerialPorts, which the lazy Except would otherwise
                // still be reading. Example: current COM3, COM4 and new COM4, COM5 close the COM3
                // link and add an open COM5 link, leaving COM4 as it is.
                foreach (string port in _currentBeamerSerialPorts.Except(newPortList).ToList())
                {
                    logger.Info($"\t - {port}\n");
                    _currentBeamerSerialPorts.Remove(port);
                    MIBELIABenqConnection conn = _connections.Find(c => c.port == port);
                    if (conn == null)
                        continue;

                    conn.Close();
                    _connections.Remove(conn);
                }

                // Except also drops duplicates, so a port listed twice gets one link; links added
                // here are opened at once, unlike the constructor's, which wait for Connect.
                foreach (string port in newPortList.Except(_currentBeamerSerialPorts).ToList())
                {
                    logger.Info($"\t + {port}\n");
                    _currentBeamerSerialPorts.Add(port);
                    MIBELIABenqConnection conn = newSerialConnection(port);
                    conn.Open();
                    _connections.Add(conn);
                }
                logger.Info($"Updating the serial connection(s) is complete.\n");
            }
        }

        /// <summary>
        /// Framed as the serial probe frames the power query: "cmd!" for the first command set,
        /// "\r*cmd#\r" otherwise. The "!" that ends a proxy client's text is dropped first.
        /// </summary>
        private string frame(string command)
        {
            // TrimEnd removes every trailing "!". Example: "pow=on!" becomes "pow=on", then
            // "pow=on!" for command set 0 or "\r*pow=on#\r" otherwise.
            command = command.TrimEnd('!');
            if (_mibeliaConfig.NewSeemileCommandSet == 0)
                return command + "!";
            return "\r*" + command + "#\r";
        }

        private void processSingleCommand(MIBELIABenqConnection conn, string command)
        {
            string answer = string.Empty;
            try
            {
                // Opened before each command, so a link closed after an earlier command is used
                // again.
                conn.Open();
                if (conn.IsConnected())
                {
                    conn.Write(frame(command));
                    answer = conn.Read().Trim('\r', '\n');
                }
            }
            catch (Exception e)
            {
                logger.Error($"\t{conn.port}: Exception: {e.Message}\n");
            }
            finally
            {
                // An exception, a link that is not connected or an empty reply all give "ERR", so
                // every link adds exactly one answer per command.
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
        /// Sends each space-separated command to every link at once, one thread per link, and
        /// collects one answer per link and command.
        /// </summary>
        public void processCommand(string command)
        {
            List<MIBELIABenqConnection> connections;
            lock (_locker)
            {
                _answers.Clear();

                // When nothing is left after the conversion and trimming, nothing is sent and the
                // answer list stays empty.
                command = ProxyTCPHandler.OneByteCommand(_mibeliaConfig, command).Trim('\r', '\n');
                if (command.Length == 0)
                    return;

                logger.Info($"Received command: {command}\n");
                // A snapshot, so a port update during the sends cannot change the list being
                // worked on.
                connections = new List<MIBELIABenqConnection>(_connections);
            }

            // Commands go in order: every link gets one command, and the next starts only after
            // each link's thread has ended. Example: "a b" with three links gives six answers,
            // three for a and then three for b, each three in the order their threads finish.
            foreach (string cmd in command.Split(' ').Where(s => s.Length > 0))
            {
                _threads = connections.Select(conn => new Thread(() => processSingleCommand(conn, cmd))).ToList();
                _threads.ForEach(t => t.Start());
                _threads.ForEach(t => t.Join());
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
