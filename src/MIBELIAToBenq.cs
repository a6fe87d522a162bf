/*
 * Fans projector commands out to many serial or TCP projector links in parallel and serves a TCP
 * control client. The nested handler turns a received single-byte opcode or a text payload into a
 * space-separated command list and passes it to HandleCommandList, which splits it and, for each
 * command, starts one thread per selected link running ProcessCommand. Two static barriers sized
 * to the number of selected links make these threads send together and leave together, and all
 * threads are joined before the next command starts. Each thread stores its port and reply in the
 * shared answer list under the static lock, and the handler reads that list back to build its
 * reply byte.
 */
using mibelia.LogBase;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;
using System.Diagnostics;

namespace mibelia
{
    public class MIBELIAToBenq
    {
        /// <summary>
        /// Port names behind the serial links; UpdateBenqPortList keeps this list in step with
        /// _connections.
        /// </summary>
        private List<string> _currentBeamerSerialPorts;
        private List<MIBELIABenqConnection> _connections = new List<MIBELIABenqConnection>();
        /// <summary>
        /// When true, ProcessCommand waits on both barriers; both constructor paths set it.
        /// </summary>
        private bool _syncOnBarriers = false;
        /// <summary>
        /// Static and rebuilt for each command by HandleCommandListInternal, so all worker threads
        /// of the current command share the same pair.
        /// </summary>
        private static Barrier _barrierStart;
        private static Barrier _barrierEnd;
        private Logger logger;
        /// <summary>
        /// Static lock guarding _connections during port updates and the answer list written by the
        /// worker threads.
        /// </summary>
        private static readonly object _locker = new object();
        private TcpServer _tcpServer;
        private TCPHandler _tcpHandler;
        /// <summary>
        /// Static list of the worker threads for the current command; Stop and Disconnect abort
        /// whatever it holds.
        /// </summary>
        private static List<Thread> threadList = new List<Thread>();
        private MIBELIAConfiguration _mibeliaConfig;
        /// <summary>
        /// Started once per process; with Timekeeping on it is restarted at each command and shared
        /// with the network links, so every logged time uses one clock.
        /// </summary>
        private static readonly Stopwatch sw = Stopwatch.StartNew();

        public MIBELIAToAVR MibeliaToAVR;

        /// <summary>
        /// Builds one unopened serial link per known port, with an 8000 ms read timeout and 8N1
        /// framing at the configured speed.
        /// </summary>
        private void setupConnections()
        {
            lock (_locker)
            {
                _connections = new List<MIBELIABenqConnection>();
                foreach (string port in _currentBeamerSerialPorts)
                    _connections.Add(
                        new MIBELIABenqConnection(
                            logger,
                            port,
                            8000, // timeout
                            true, // synced
                            _mibeliaConfig.SerialSpeed,
                            Parity.None, // parity
                            8, // databits
                            StopBits.One // stopbits
                    ));

                _syncOnBarriers = true;
            }
        }

        /// <summary>
        /// Removes CR and LF from both ends; null or empty gives an empty string, so callers can
        /// test Length without a null check.
        /// </summary>
        private string TrimNewLine(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            s = s.Trim(new char[] { '\r', '\n' });
            return s;
        }

        /// <summary>
        /// Normalizes a projector reply; for example "\r\nON\r\n" becomes "ON", and null becomes an
        /// empty string.
        /// </summary>
        private string TrimAnswer(string s)
        {
            s = TrimNewLine(s);
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            s = s.TrimEnd(new char[] { '\r', '\n' });
            return s;
        }
        /// <summary>
        /// Pairs of port (or IP) and normalized reply from the last command, plus the answer to a
        /// view-mode text query; cleared when each command list starts.
        /// </summary>
        private List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();
        /// <summary>
        /// Reported for view-mode text queries; it starts at -1 and no code in this class assigns
        /// it.
        /// </summary>
        private sbyte _viewMode = -1;


        public MIBELIAToBenq(MIBELIAConfiguration mibeliaConfig, Logger extlogger)
        {
            logger = extlogger;
            _mibeliaConfig = mibeliaConfig;
            // 8 builds serial links from the autodetected ports and 9 builds TCP links from the
            // configured IPs; any other value leaves the list empty, so HandleCommandList(string)
            // returns at once.
            switch (_mibeliaConfig.CommunicationMethod)
            {
                case 8:
                    logger.Info($"Initializing the communication to VRWall projectors ...\n");

                    _currentBeamerSerialPorts = new List<string>(mibeliaConfig.DynamicBeamerSerialPorts);
                    logger.Info($"\tCyrotixCommunication Method = 1 --> using autodetected projector port(s): ");

                    setupConnections();

                    logger.Info($"Initializing the communication to VRWall projectors is complete.\n");
                    _syncOnBarriers = true;
                    break;

                case 9:
                    logger.Info($"Initiate the IP communication with the VRWall V3 projectors...\n");
                    _connections = new List<MIBELIABenqConnection>();
                    foreach (string ip in mibeliaConfig.BeamerIPs)
                    {
                        MIBELIABenqConnection c = new MIBELIABenqConnection(logger,_mibeliaConfig.BeamerTCPPort, ip, _mibeliaConfig.ReadTimeout, true);
                        _connections.Add(c);
                        // With KeepAlive 1 each TCP link is opened here and kept open; otherwise
                        // ProcessCommand opens it on demand and closes it after each command.
                        if (1 == _mibeliaConfig.KeepAlive) c.Open();
                        // All links share the class stopwatch, so their write times are measured
                        // on one clock.
                        if (_mibeliaConfig.Timekeeping > 0) c.SetStopWatch(sw);
                    }
                    _syncOnBarriers = true;
                    logger.Info($"The initialisation of the communication to the VRWall is completed.\n");
                    break;

                default:
                    logger.Info($"The projector communication module is disabled.\n");
                    break;

            }
            _tcpHandler = new TCPHandler();

            // The server runs commands through the command delegate and reads replies through
            // getAnswers; the handler calls that delegate with only the command text, so it binds
            // to the overload that selects every link.
            _tcpServer = new TcpServer(
                _tcpHandler,
                _mibeliaConfig.LocalIP,
                _mibeliaConfig.LocalPort,
                100,
                new processCommandDelegate(HandleCommandList),
                new getAnswersDelegate(getAnswers),
                logger);
            // The handler stores the configuration in a static field, so handler clones made for
            // later clients see it too.
            _tcpHandler.SetMIBELIAConfig(_mibeliaConfig);
        }

        public int GetNumConnections()
        {
            return _connections.Count;
        }

        /// <summary>
        /// Returns whatever the server's Start reports; commands only arrive from clients after
        /// this.
        /// </summary>
        public bool StartTCPServer()
        {
            return _tcpServer.Start();
        }

        /// <summary>
        /// Aborts running workers first, so no worker is still writing while its link is closed.
        /// </summary>
        public void Stop()
        {
            foreach (Thread t in threadList)
                t.Abort();

            foreach (MIBELIABenqConnection conn in _connections)
                conn.Close();
        }

        ~MIBELIAToBenq()
        {
            Stop();
        }
        /// <summary>
        /// Reconciles serial links with a fresh port list: vanished ports are closed and dropped,
        /// and new ports get a link with a 5000 ms timeout that is opened at once. For example,
        /// with current [A, B] and new [B, C], A is closed and removed, B is left untouched, and C
        /// is added and opened.
        /// </summary>
        public void UpdateBenqPortList(List<string> newPortList)
        {
            lock (_locker)
            {
                logger.Info($"Updating the serial connection(s)\n\t --> current port(s): ", _currentBeamerSerialPorts);
                logger.Info($"\t --> new autodetected projector port(s): ", newPortList);

                List<string> removePortList = _currentBeamerSerialPorts.Except(newPortList).ToList();
                foreach (string port in removePortList)
                {
                    logger.Info($"\t - {port}\n");
                    _currentBeamerSerialPorts.Remove(port);
                    int connNum = -1;
                    // Finds the link whose port matches; if several match the last one wins, and a
                    // port with no link is only removed from the name list.
                    for (int i = 0; i < _connections.Count; i++)
                        if (_connections[i].port == port)
                            connNum = i;
                    if (connNum < 0)
                        continue;

                    _connections[connNum].Close();
                    _connections.Remove(_connections[connNum]);
                }

                List<string> addPortList = newPortList.Except(_currentBeamerSerialPorts).ToList();
                foreach (string port in addPortList)
                {
                    logger.Info($"\t + {port}\n");
                    _currentBeamerSerialPorts.Add(port);
                    MIBELIABenqConnection conn = new MIBELIABenqConnection(
                            logger,
                            port,
                            5000, // timeout
                            true, // synced
                            _mibeliaConfig.SerialSpeed,
                            Parity.None, // parity
                            8, // databits
                            StopBits.One // stopbits
                    );
                    conn.Open();
                    _connections.Add(conn);
                }
                logger.Info($"Updating the serial connection(s) ist complete.\n");
            }
        }

        /// <summary>
        /// Opens every link; links that are already open are skipped inside Open.
        /// </summary>
        public void Connect()
        {
            foreach (MIBELIABenqConnection conn in _connections)
                conn.Open();
        }

        /// <summary>
        /// Same steps as Stop: abort the current workers, then close every link.
        /// </summary>
        public void Disconnect()
        {
            if (threadList.Count > 0)
            {
                foreach (Thread t in threadList)
                    t.Abort();
            }
            foreach (MIBELIABenqConnection conn in _connections)
                conn.Close();
        }

        /// <summary>
        /// Runs on a worker thread for one link and one command: ensures the link is open, waits at
        /// the start barrier, sends the framed command with retries, records the reply, logs one
        /// status block and waits at the end barrier.
        /// </summary>
        private void ProcessCommand(MIBELIABenqConnection conn, string command)
        {
            if (conn == null)
                return;
            if (string.IsNullOrEmpty(command))
                return;

            string s = string.Empty;
            string statusString = string.Empty;
            long t=0;
            
            if (!conn.IsConnected())
                conn.Open();

            // A link that cannot be opened leaves both barriers, so the other threads'
            // SignalAndWait calls do not wait for it.
            if (!conn.IsConnected())
            {
                statusString += "(Failed to connect to " + conn.Peer  + ")\n";
                if (_syncOnBarriers)
                {
                    _barrierStart.RemoveParticipant();
                    _barrierEnd.RemoveParticipant();
                }
                return;
            }
            // With Timekeeping on, each step appends its stopwatch reading, measured from the
            // restart done when the command's first thread was created.
            if (_mibeliaConfig.Timekeeping>0)
            {
                t = sw.ElapsedMilliseconds;
                statusString += $"Connected to {conn.Peer} after {t}ms\n";
            }

            try
            {
                if (command == null)
                    return;
                
                statusString += $"\t{conn.port}: {command} --> ";

                if (_syncOnBarriers)
                {
                    if (_mibeliaConfig.Timekeeping > 0)
                    {
                        t = sw.ElapsedMilliseconds;
                        statusString += $"Barrier reached for {conn.Peer} after {t}ms\n";
                    }
                    // Holds every selected link here until all have arrived, so the projectors
                    // receive the command at nearly the same moment.
                    _barrierStart.SignalAndWait();
                }

                int failed = 0;
                // Repeats until a reply contains neither "timeout" nor "unknown", or until failed
                // reaches Repeats; with Repeats 3 a link that keeps timing out gets three sends,
                // and with Repeats 0 it still gets one.
                do
                {
                    // Frames the command with a leading CR/LF and '*' and a trailing '#' plus
                    // CR/LF; for example "pow=on" becomes "\r\n*pow=on#\r\n".
                    string cmd = "\r\n*" + command + "#\r\n";
                    
                    conn.Write(cmd);
                    if (_mibeliaConfig.Timekeeping > 0)
                    {
                        t = conn.GetTimeElapsed();
                        statusString += $"Command sent {conn.Peer} after {t}ms\n";
                    }
                    
                    // Commands that start with the first configured power-on command
                    // (case-insensitive) wait PowerONDelay, read and discard the reply, and record
                    // "pow=on", which contains neither retry word, so they never trigger a retry.
                    if (command.StartsWith(_mibeliaConfig.CmdsPOWERON[0],StringComparison.InvariantCultureIgnoreCase))
                    {
                        Thread.Sleep(_mibeliaConfig.PowerONDelay);
                        s = conn.Read();
                        s = "pow=on";
                    }
                    else
                        s = conn.Read();
                    
                    if (_mibeliaConfig.Timekeeping > 0)
                    {
                        t = sw.ElapsedMilliseconds;
                        statusString += $"Got answer from {conn.Peer} after {t}ms\n";
                    }
                    
                    // No reply becomes "ERR", the reply "*Block item#" becomes "already set", and
                    // anything else is trimmed of CR/LF.
                    if (string.IsNullOrEmpty(s))
                        s = "ERR";
                    else if (s.Equals("*Block item#")) 
                        s = "already set";
                    else s = TrimAnswer(s);
                    statusString += $"{s}\n";

                    // A timeout or unknown reply closes and reopens the link, waiting 200 ms
                    // between the two and CommandDelay afterwards, before the next attempt.
                    if (s.Contains("timeout") || s.Contains("unknown") || s.Length == 0)
                    {
                        statusString += " ~";
                        failed++;
                        conn.Close();
                        Thread.Sleep(200);
                        conn.Open();
                        Thread.Sleep(_mibeliaConfig.CommandDelay);
                    }                    
                }
                while (failed < _mibeliaConfig.Repeats && (s.Contains("timeout") || s.Contains("unknown")));
            }
            catch (Exception e)
            {
                statusString += $"\tException: {e.Message}";
            }
            finally
            {
                // The reply is stored even after an exception, so each link that got past opening
                // has one entry for this command; with KeepAlive 0 the link is closed again here.
                lock (_locker)
                {
                    _answers.Add(new Tuple<string, string>(conn.port, s));
                }
                if (_mibeliaConfig.KeepAlive == 0)
                    conn.Close();
            }

            if (s.Length > 0)
                statusString += " (" + s + ")";
            statusString += "\n";
            logger.Info(statusString);

            // All threads of the command leave together; a thread whose link failed to open has
            // already left both barriers and does not reach this point.
            if (_syncOnBarriers)
                _barrierEnd.SignalAndWait();
        }

        /// <summary>
        /// Splits the list on single spaces and runs the commands in order, each on all selected
        /// links in parallel, pausing CommandDelay between commands but not after the last.
        /// selectedConnections is indexed by link position and needs at least one entry per link.
        /// </summary>
        private void HandleCommandListInternal(string commandList, System.Collections.ObjectModel.ObservableCollection<bool> selectedConnections)
        {
            lock (_locker) { _answers.Clear(); }

            if (commandList.Count() == 0)
                return;

            // The barrier size equals the number of worker threads started per command, which is
            // what lets both barriers release.
            int barrierSize = 0;
            for (int i = 0; i < _connections.Count; i++)
            {
                if (selectedConnections[i])
                    barrierSize++;
            }
            if (barrierSize == 0)
                return;

            logger.Info($"Processing command(s): {commandList}\n");

            try
            {
                char sep = ' ';
                // split commandList just as usual
                string[] commands = commandList.Split(new char[] { sep });

                for (int cmdIdx = 0; cmdIdx < commands.Length; cmdIdx++)
                {
                    // Rebuilt for each command, so Stop and Disconnect only see the current
                    // command's workers.
                    threadList = new List<Thread>();

                    _barrierStart = new Barrier(barrierSize);
                    _barrierEnd = new Barrier(barrierSize);

                    for (int thrdIdx = 0, i = 0; i < _connections.Count; i++)
                    {
                        if (selectedConnections[i])
                        {
                            var conn = _connections[i];

                            try
                            {
                                if (_mibeliaConfig.Timekeeping > 0)
                                {
                                    // once per command: the threads started before measure against it
                                    if (thrdIdx == 0) sw.Restart();
                                    logger.Error($"Starting stopwatch for " + conn.Peer + "\n");
                                }
                                // The lambda reads cmdIdx when the thread runs; the Join below
                                // keeps cmdIdx unchanged until every thread of this command has
                                // finished.
                                Thread t = new Thread(() => ProcessCommand(conn, commands[cmdIdx]));

                                threadList.Add(t);
                                threadList[thrdIdx].Start();
                                thrdIdx++;
                            }
                            catch (Exception e)
                            {
                                logger.Error($"FAILED with ");
                                logger.Error($"{conn.port}: Exception: {e.Message}\n");
                            }
                        }
                    }
                    // Waits for all links before the next command starts, so commands never
                    // overlap on a link.
                    foreach (Thread t in threadList)
                        t.Join();

                    if (cmdIdx < commands.Length - 1)
                    {
                        Thread.Sleep(_mibeliaConfig.CommandDelay);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Entry point for the TCP server and for local callers: clears old answers, drops the call
        /// when no link is selected or the text is blank, and answers view-mode text queries
        /// without contacting the projectors.
        /// </summary>
        public void HandleCommandList(string commandList, System.Collections.ObjectModel.ObservableCollection<bool> selectedConnections)
        {
            lock (_locker)
            {
                _answers.Clear();
            }
            int barrierSize = 0;
            for (int i = 0; i < _connections.Count; i++)
                if (selectedConnections[i]) barrierSize++;
            if (barrierSize == 0) return;
            commandList=TrimNewLine(commandList);
            if (string.IsNullOrEmpty(commandList)) return;
            logger.Info($"Received command: {commandList}\n");

            switch (commandList)
            {
                case "getviewmode":
                case "getViewMode":
                case "GetViewMode":
                case "GETVIEWMODE":
                    // this seems to break our communication, therefore the command will be dropped
                    // we will answer anyway
                    lock (_locker)
                    {
                        // Answered under the key "0" instead of a port name, with _viewMode as
                        // text.
                        _answers.Add(new Tuple<string, string>("0", _viewMode.ToString()));
                    }
                    break;

                default:
                    HandleCommandListInternal(commandList, selectedConnections);
                    break;
            }
        }
        /// <summary>
        /// Selects every link and forwards the text; with no links nothing happens.
        /// </summary>
        public void HandleCommandList(string commandList)
        {
            if (_connections.Count == 0)
                return;
            var selected = new System.Collections.ObjectModel.ObservableCollection<bool>();
            for (int i = 0; i < _connections.Count; i++)
                selected.Add(true);
            if (selected.Count > 0)
                HandleCommandList(commandList, selected);
        }
        /// <summary>
        /// Returns the live list, not a copy; it is cleared when the next command list starts.
        /// </summary>
        public List<Tuple<string, string>> getAnswers()
        {
            return _answers;
        }

        /// <summary>
        /// Per-client protocol handler: a single received byte is an opcode mapped to a configured
        /// command list, a longer payload is taken as command text, and view-mode opcodes get a
        /// one-byte reply.
        /// </summary>
        private class TCPHandler : TcpConnectionHandler
        {
            private string _receivedStr;
            private List<string> _answers;
            /// <summary>
            /// Static, so the configuration set on the server's handler is shared by the clones
            /// created through Clone.
            /// </summary>
            static MIBELIAConfiguration _mibeliaConfig;

            /// <summary>
            /// Static lock, so data from different clients is processed one message at a time.
            /// </summary>
            private static readonly object locker = new object();

            public void SetMIBELIAConfig(MIBELIAConfiguration mibeliaConfig)
            {
                _mibeliaConfig = mibeliaConfig;
            }

            /// <summary>
            /// Returns a fresh handler with empty state; the configuration carries over because it
            /// is static.
            /// </summary>
            public override object Clone()
            {
                return new TCPHandler();
            }

            /// <summary>
            /// Resets the pending text and answers for a newly accepted client.
            /// </summary>
            public override void OnAcceptConnection(TCPConnectionState conn)
            {
                _answers = new List<string>();
                _receivedStr = "";
            }

            /// <summary>
            /// False for null inputs; otherwise true when each answer whose text contains the
            /// reference text equals it exactly, and true when none contains it. For example, with
            /// reference "on", answers "on" and "on" give true, while "on" and "onx" give false.
            /// </summary>
            public bool isGood(List<Tuple<string, string>> answers, Tuple<string, string> refString)
            {
                if (answers == null) return false;
                if (refString == null) return false;
                var foundIPs = answers.FindAll(s => s.Item2.Contains(refString.Item2));
                for (int i = 0; i < foundIPs.Count; i++)
                    if (!foundIPs[i].Item2.Equals(refString.Item2)) return false;
                return true;
            }

            private int _bufferSize = 1024;
            /// <summary>
            /// Drains the client's pending data in reads of up to 1024 bytes; a read returning 0
            /// bytes ends the connection.
            /// </summary>
            public override void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, Logger logger)
            {

                byte sendByte = 0;
                byte[] buffer = new byte[_bufferSize];

                while (conn.AvailableData > 0)
                {
                    int readBytes = conn.Read(buffer, 0, _bufferSize);

                    if (readBytes > 0)
                    {
                        lock (locker)
                        {
                            bool getViewMode=false, setViewMode=false;
                            // HEX value for the command sent from the server to the client
                            if (readBytes > 1)
                            {
                                // Payloads of two or more bytes are decoded as UTF-8 and passed on
                                // as command text.
                                _receivedStr = _receivedStr + System.Text.Encoding.UTF8.GetString(buffer, 0, readBytes);
                                logger.Info($"readBytes: {readBytes}\n");
                            }
                            else
                            {
                                _receivedStr = string.Empty;
                                // A single byte is an opcode; most opcodes load the configured
                                // command list joined with spaces, so ["a", "b"] becomes "a b",
                                // which HandleCommandListInternal later splits again.
                                switch (buffer[0])
                                {
                                    case 0:
                                        _receivedStr = _mibeliaConfig.CmdsPOWERON.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 1:
                                        _receivedStr = _mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                                        // After the power-off commands are prepared, waits one
                                        // second, runs shutdownscript.bat if it exists (start
                                        // failures are ignored) and asks Windows to shut down in 5
                                        // seconds; the projector commands are sent further below,
                                        // within that window.
                                        System.Threading.Thread.Sleep(1000);
                                        if (System.IO.File.Exists("shutdownscript.bat"))
                                        {
                                            try {
                                                Process.Start("shutdownscript.bat", "");
                                            }
                                            catch {}
                                        }
                                        Process.Start("Shutdown", "-s -t 5");
                                        break;
                                    case 2:
                                        // Reports whether the shutdown script exists with reply
                                        // byte 1 or 0; no projector command follows because the
                                        // text stays empty.
                                        if (System.IO.File.Exists("shutdownscript.bat")) conn.WriteByte(1);
                                        else conn.WriteByte(0);
                                        break;

                                    case 4:
                                        _receivedStr = _mibeliaConfig.CmdsHDMI.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 12:
                                        _receivedStr = _mibeliaConfig.CmdsBLANK.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 13:
                                        _receivedStr = _mibeliaConfig.CmdsUNBLANK.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 14:
                                        // Same steps as opcode 1 but without the one-second pause.
                                        _receivedStr = _mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                                        if (System.IO.File.Exists("shutdownscript.bat"))
                                        {
                                            try
                                            {
                                                Process.Start("shutdownscript.bat", "");
                                            }
                                            catch { }
                                        }
                                        Process.Start("Shutdown", "-s -t 5");
                                        break;
                                    case 18:
                                        _receivedStr = _mibeliaConfig.CmdsIMAGEREAL.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 60:
                                        _receivedStr = _mibeliaConfig.CmdsSTATUSREAD.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 100:
                                        _receivedStr = _mibeliaConfig.CmdsViewModeQuery;
                                        // View-mode queries are answered from a probe further
                                        // below, not by sending this configured text.
                                        getViewMode = true;
                                        break;
                                    case 160:
                                        _receivedStr = _mibeliaConfig.CmdsLAMPMODENORMAL.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 161:
                                        _receivedStr = _mibeliaConfig.CmdsLAMPMODEECO.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 170:
                                        _receivedStr = _mibeliaConfig.Cmds3DON.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 171:
                                        _receivedStr = _mibeliaConfig.Cmds3DNVIDIA.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 172:
                                        _receivedStr = _mibeliaConfig.Cmds3DOFF.Aggregate((a, b) => a + " " + b);
                                        break;
                                    case 200:
                                        _receivedStr = _mibeliaConfig.CmdsSTEREOREAL.Aggregate((a, b) => a + " " + b);
                                        setViewMode = true; 
                                        // Each view-mode setter replies with the opcode minus 200,
                                        // for example 202 replies 2.
                                        sendByte = 0;
                                        break;
                                    case 201:
                                        _receivedStr = _mibeliaConfig.CmdsSTEREODYNAMIC.Aggregate((a, b) => a + " " + b);
                                        setViewMode = true;
                                        sendByte = 1;
                                        break;
                                    case 202:
                                        _receivedStr = _mibeliaConfig.CmdsMONOREAL.Aggregate((a, b) => a + " " + b);
                                        setViewMode = true;
                                        sendByte = 2;
                                        break;
                                    case 203:
                                        _receivedStr = _mibeliaConfig.CmdsMONODYNAMIC.Aggregate((a, b) => a + " " + b);
                                        setViewMode = true;
                                        sendByte = 3;
                                        break;
                                    case 204:
                                        _receivedStr = _mibeliaConfig.CmdsViewModeQuery;
                                        getViewMode = true;
                                        break;
                                    case 205:
                                        _receivedStr = _mibeliaConfig.CmdsMONODEFAULT.Aggregate((a, b) => a + " " + b);
                                        setViewMode = true;
                                        sendByte = 5;
                                        break;
                                    case 206:
                                        _receivedStr = _mibeliaConfig.CmdsMONOPHOTO.Aggregate((a, b) => a + " " + b);
                                        setViewMode = true;
                                        sendByte = 6;
                                        break;
                                    case 207:
                                        _receivedStr = _mibeliaConfig.CmdsMONOPRESENTATION.Aggregate((a, b) => a + " " + b);
                                        setViewMode = true;
                                        sendByte = 7;
                                        break;
                                    // Opcode 254 does nothing: the text stays empty and nothing is
                                    // sent.
                                    case 254:
                                        break;
                                    default:
                                        // Unknown opcodes end handling of all pending data for
                                        // this call without ending the connection.
                                        logger.Info($"Received an invalid _receivedStr: {_receivedStr}\n");
                                        return;
                                }
                            }
                            // Only text of two or more characters, or text containing '!', is
                            // dispatched; opcodes 2 and 254 leave the text empty and so never
                            // reach the projectors.
                            if (_receivedStr.Length > 1 || _receivedStr.IndexOf("!") >= 0)
                            {
                                List<Tuple<string, string>> answers = new List<Tuple<string, string>>();
                                if (getViewMode)
                                {
                                    try
                                    {
                                        // Probes all projectors with "3d=?" and reads the mode
                                        // from the answer of the first configured IP: "fs" gives
                                        // 0, "100" gives 3, anything else 2, and an exception 0;
                                        // the byte is sent in every case.
                                        string refIP = _mibeliaConfig.BeamerIPs[0];
                                        processFunc("3d=?");
                                        answers = getAnswersFunc();
                                        var found = answers.Find(s => s.Item1.Equals(refIP) && s.Item2.Equals("fs"));
                                        if (found != null)
                                        {
                                            sendByte = 0;
                                        }
                                        else
                                        {
                                            var found45degree = answers.Find(s => s.Item1.Equals(refIP) && s.Item2.Equals("100"));
                                            if (found45degree != null) sendByte = 3;
                                            else
                                                sendByte = 2;
                                        }
                                    }
                                    catch
                                    {
                                        sendByte = 0;
                                    }
                                    finally
                                    {
                                        conn.WriteByte(sendByte);
                                    }
                                }
                                else if (setViewMode)
                                {
                                    try
                                    {
                                        // Sends the setter commands and replies with the mode code
                                        // chosen above, or 0 if sending threw.
                                        processFunc(_receivedStr);
                                        answers = getAnswersFunc();
                                    }
                                    catch
                                    {
                                        sendByte = 0;
                                    }
                                    finally
                                    {
                                        conn.WriteByte(sendByte);
                                    }
                                }
                                else
                                {
                                    // Other opcodes and text commands get no reply byte; failures
                                    // are only logged.
                                    try
                                    {
                                        processFunc(_receivedStr);
                                        answers = getAnswersFunc();
                                    }
                                    catch (Exception e)
                                    {
                                        logger.Info($"TCP server is unable to write to stream {conn._server.LocalIPAddress}:{conn._server.LocalPort} --> {e.Message}\n");
                                    }
                                }
                            }
                        }
                        // Cleared after each read, so the next read starts a new command.
                        _receivedStr = string.Empty;
                    }
                    else
                        conn.EndConnection();

                }
            }


            public override void OnDropConnection(TCPConnectionState conn)
            {

            }

        }
    }
}
