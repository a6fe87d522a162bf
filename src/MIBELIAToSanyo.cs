//=============================================================================
//
//  Description: Class for the MIBELIA communication
//
// ============================================================================
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Management;

namespace mibelia
{
    //
    //
    // ==========================================================================================================
    public class MIBELIAToSanyo
    {
        
        //--------------------------------------------------
        private static readonly object _locker = new object();


        /// <summary>
        /// Serial port names, set only when CommunicationMethod is 0.
        /// </summary>
        private List<string> _currentBeamerSerialPorts;
        /// <summary>
        /// One connection per serial port or per projector IP.
        /// </summary>
        private List<MIBELIASanyoConnection> _connections = new List<MIBELIASanyoConnection>();
        /// <summary>
        /// True for serial (0) and IP method 2, where all links step through each command together;
        /// false for IP method 1, where threads run without waiting on each other.
        /// </summary>
        private bool _syncOnBarriers;


        /// <summary>
        /// Static, so thread list and barriers are shared by all instances and replaced by each
        /// processCommand.
        /// </summary>
        private static List<Thread>       threadList = new List<Thread>();
        private static Barrier _barrierStart;
        private static Barrier _barrierEnd;

        #region Logging
        //--------------------------------------------------
        private LogBase.Logger logger = null;
        //--------------------------------------------------
        #endregion
        //--------------------------------------------------


        //--------------------------------------------------
        private TcpServer _tcpServer = null;
        MIBELIAToSanyo.TCPHandler _tcpHandler = null;
        /// <summary>
        /// Supplies serial speed, TCP port and address lists, plus the command lists that one-byte
        /// codes expand to.
        /// </summary>
        private MIBELIAConfiguration _mibeliaConfig;

        #region Network

        /// <summary>
        /// Handles one client connection. It differs from the AVR handler in its terminator rule
        /// and in its answer format.
        /// </summary>
        private class TCPHandler : TcpConnectionHandler
        {
            private int _bufferSize = 1024;

            private string _receivedStr;
            private List<string> _answers;

            public TCPHandler() : base()
            {
            }

            public override object Clone()
            {
                return new TCPHandler();
            }

            public override void OnAcceptConnection(TCPConnectionState conn)
            {
                _answers    = new List<string>();
                _receivedStr = "";
            }

            public override void OnReceiveData(
                TCPConnectionState  conn, 
                processCommandDelegate processFunc, 
                getAnswersDelegate getAnswersFunc,
                LogBase.Logger      logger)
            {
                byte[] buffer = new byte[_bufferSize];
                while (conn.AvailableData > 0)
                {
                    // MIBELIA management commands are sent in ASCII non-flow-control mode via TCP/IP
                    int nbytes = conn.Read(buffer, 0, _bufferSize);
                    if (nbytes > 0)
                    {
                        _receivedStr += Encoding.UTF8.GetString(buffer, 0, nbytes);


                        // either single char or \r\n or !\r\n
                        if (_receivedStr.Length == 1 || _receivedStr.IndexOf("!") >= 0)
                        {
                            // now process the command
                            processFunc(_receivedStr);

                            // A command is dispatched once the buffer is a single character or
                            // contains '!'. A CR or LF alone does not trigger it, so a lone byte 0
                            // is processed at once, while text waits for a '!'.
                            List<Tuple<string, string>> answers = getAnswersFunc();
                            if (answers.Count > 0)
                            {
                                try {
                                    logger.Info($"sending {answers.Count} answers: ");

                                    // The count is written first as decimal text. The byte cast
                                    // wraps values above 255, so 300 answers would be announced as
                                    // "44".
                                    byte nAnswers = (byte)answers.Count;
                                    conn.Write(Encoding.UTF8.GetBytes(nAnswers.ToString()), 0, nAnswers.ToString().Length);

                                    // Each answer is written as port, colon, reply and a space,
                                    // followed by bytes 10 and 13. Two answers give "2", "COM3:ERR
                                    // ", "COM4:ERR ", then the end bytes.
                                    foreach (Tuple<String, string> answer in answers) {
                                        //
                                        // single char mode answers
                                        string _answer = $"{answer.Item1}:{answer.Item2} ";

                                        logger.Info(_answer);
                                        byte[] _answerbytes  = Encoding.UTF8.GetBytes(_answer);
                                        conn.Write(_answerbytes, 0, _answerbytes.Length);
                                    }

                                    logger.Info("\n");
                                    conn.WriteByte(10);
                                    conn.WriteByte(13);
                                } catch (Exception e) {
                                    // A write failure is logged and not rethrown.
                                    logger.Error($"TCP server is unable to write to stream " +
                                                   $"{conn._server.LocalIPAddress}:{conn._server.LocalPort}" +
                                                    $" --> {e.Message}\n");
                                }
                            }
                            // Clears the buffer so the next command starts from empty text.
                            _receivedStr = "";
                        }
                    }
                    else
                        conn.EndConnection();
                }
            }

            public override void OnDropConnection(TCPConnectionState conn)
            {

                
            }
        }
        #endregion
        //--------------------------

        private void setupConnections()
        {
            // Builds one serial link per port with a 5000 ms read timeout, the configured speed
            // and 8N1 settings. Links are not opened here, because each command opens and closes
            // its link.
            lock (_locker)
            {
                _connections = new List<MIBELIASanyoConnection>();
                foreach(string comPorts in _currentBeamerSerialPorts) 
                    _connections.Add( 
                        new MIBELIASanyoConnection(
                            logger,
                            comPorts,
                            5000,
                            true,
                            _mibeliaConfig.SerialSpeed, 
                            Parity.None, 
                            8, 
                            StopBits.One));

                _syncOnBarriers = true;
            }
        }

        //
        // ---------------------------------------
        private List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();


        // ---------------------------------------------
        public MIBELIAToSanyo(MIBELIAConfiguration  mibeliaConfig, LogBase.Logger extlogger)
        {
            logger = extlogger;

            _mibeliaConfig = mibeliaConfig;

            // 0:   dynamic serial port communication
            // 1,2: ip communication
            // any other value is disabling the MIBELIAToSanyo
            if( _mibeliaConfig.CommunicationMethod == 0)
            {
                logger.Info("Initializing the communication to VRWall projectors ...\n");

                // Copies the configured list, so UpdateSanyoPortList edits do not change the
                // configuration.
                _currentBeamerSerialPorts = new List<string>(mibeliaConfig.DynamicBeamerSerialPorts);

                logger.Info(    $"\tCyrotixCommunication Method = 1 --> using autodetected projector port(s): ",
                                 _currentBeamerSerialPorts);
                setupConnections();

                logger.Info("Initializing the communication to VRWall projectors is complete.\n");
                _syncOnBarriers = true;
            }
            else if( _mibeliaConfig.CommunicationMethod == 1 ||
                     _mibeliaConfig.CommunicationMethod == 2)
            {
                logger.Info("Initializing the IP communication to VRWall version 1 projectors...\n");


                // One TCP link per configured projector IP, all on BeamerTCPPort.
                _connections = new List<MIBELIASanyoConnection>();
                foreach(string ip in mibeliaConfig.BeamerIPs) 
                    _connections.Add( 
                        new MIBELIASanyoConnection(
                            logger,
                            _mibeliaConfig.BeamerTCPPort, 
                            ip,
                            true));

                // Method 1 runs the links independently; method 2 synchronizes them at the
                // barriers.
                _syncOnBarriers = false;
                if(_mibeliaConfig.CommunicationMethod == 1)
                    _syncOnBarriers = false;
                else
                    _syncOnBarriers = true;


                logger.Info("Initializing the communication to VRWall projectors is complete.\n");
            }
            else
            {
                logger.Info("The projector communication module is disabled.\n");
            }


            // ---------------------------------- TCP\IP for projectors
            _tcpHandler = new TCPHandler();

            // The server is only built here; StartTCPServer starts it.
            _tcpServer = new TcpServer(
                _tcpHandler,
                _mibeliaConfig.LocalIP,
                _mibeliaConfig.LocalPort,
                100,
                processCommand,
                getAnswers,
                logger);
            // -----------------------------------
        }

        //
        // -----------------------------------
        public bool StartTCPServer()
        {
            // Returns whether TcpServer.Start succeeded.
            return _tcpServer.Start();
        }
        //
        // -----------------------------------
        public void Stop()
        {
            // Aborts the threads of the last command and closes every link.
            foreach (Thread t in threadList)
                t.Abort();

            foreach (MIBELIASanyoConnection conn in _connections)
                conn.Close();
        }

        //
        // ------------------------------------------------------------
        ~MIBELIAToSanyo()
        {
        }
        //
        // ----------------------------------------------------
        public void UpdateSanyoPortList( List<String> newPortList )
        {
            // Same add and remove difference as in MIBELIAToAVR: vanished ports are closed and
            // dropped, and new ports are created and opened immediately.
            lock (_locker)
            {
                logger.Info("Updating the serial connection(s)" +
                    "\n\t --> current port(s): ", _currentBeamerSerialPorts);
                logger.Info("\t --> new autodetected projector port(s): ", newPortList);

                // 1. kill all outdated connections
                List<string> remove = _currentBeamerSerialPorts.Except(newPortList).ToList();
                foreach (string s in remove)
                {
                    logger.Info($"\t - {s}\n");
                    _currentBeamerSerialPorts.Remove(s);

                    int idx = -1;
                    for (int i = 0; i < _connections.Count; i++)
                        if (_connections[i].port == s)
                            idx = i;

                    if (idx >= 0)
                    {
                        _connections[idx].Close();
                        _connections.Remove(_connections[idx]);
                    }
                }
                // 2. generate all new connections
                List<string> add = newPortList.Except(_currentBeamerSerialPorts).ToList();
                foreach (string s in add)
                {
                    logger.Info($"\t + {s}\n");

                    _currentBeamerSerialPorts.Add(s);
                    MIBELIASanyoConnection conn = new MIBELIASanyoConnection( 
                                                logger,
                                                s,
                                                5000,
                                                true,
                                                _mibeliaConfig.SerialSpeed,
                                                Parity.None, 8, StopBits.One);
                    conn.Open();
                    _connections.Add(conn);
                }


                logger.Info("Updating the serial connection(s) ist complete.\n");
            }
        }

        //
        //---------------------------------------
        public void Connect()
        {
            // Opens every link, although each command also opens and closes its link itself.
            foreach(var conn in _connections)
                conn.Open();
        }

        //
        //---------------------------------------
        public void Disconnect()
        {
            // Aborts the threads of the last command, then closes every link.
            if (threadList.Count > 0)
            {
                foreach (Thread t in threadList)
                    t.Abort();
            }
            foreach (MIBELIASanyoConnection conn in _connections)
                conn.Close();
        }
        //
        // --------------------------------------------
        private string TrimNewLine(string s)
        {
            // Strips CR and LF at both ends: "\r\nCR0\r\n" becomes "CR0"; null gives an empty
            // string.
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            s = s.Trim('\r', '\n');

            return s;
        }

        //
        //---------------------------------------
        private string TrimAnswer(string s)
        {
            // Gives the same result as TrimNewLine: CR/LF removed at both ends, and an empty
            // string for null or empty input.
            s = TrimNewLine(s);

            if (string.IsNullOrEmpty(s))
                return string.Empty;
            
            s = s.TrimEnd('\r', '\n');

            return s;
        }
            
        //
        //---------------------------------------
        private void processCommandSequenceSingle( MIBELIASanyoConnection conn, string commandSequence )
        {
            // Runs on one thread per link. Because processCommand joins configured commands with
            // spaces, splitting on spaces turns "A B" back into "A" then "B", each sent in turn;
            // empty pieces from repeated spaces are skipped.
            if (conn == null ||
                string.IsNullOrEmpty(commandSequence))
                return;

            try{
                // split commandsequence in commands again ...
                char splitCharacter     = ' ';
                string[] commandArray   = commandSequence.Split(splitCharacter);
                foreach( string command in commandArray) {
                    if(!string.IsNullOrEmpty(command)) {
                        processSingleCommandSingleConnection(conn, command);
                    }
                }
            } catch (Exception e) {
                // An exception skips the rest of the sequence for this link only.
                logger.Error($"\t{conn.port}: Exception: {e.Message}\n");
                // the other links' threads must not wait at the barriers for this one
                if (_syncOnBarriers)
                {
                    _barrierStart.RemoveParticipant();
                    _barrierEnd.RemoveParticipant();
                }
            }
        }
        //
        //---------------------------------------
        private void processSingleCommandSingleConnection(MIBELIASanyoConnection conn, string command)
        {
            // Each command is a full open, write, read and close cycle. For TCP links this repeats
            // the PIN login every time.
            if (conn == null ||
                string.IsNullOrEmpty(command))
                return;

            conn.Open();

            string resp    = "ERR";
            
            string s = string.Empty;
            try
            {
                s += $"\t{conn.port}: {command} -->  ";

                // Every thread gets the same sequence, so each passes both barriers the same
                // number of times and all links advance command by command together.
                if (_syncOnBarriers)
                    _barrierStart.SignalAndWait();

                // Appends CR LF unless the command already ends with it.
                if(!command.EndsWith("\r\n"))
                    command += "\r\n";

                conn.Write(command);

                // Read returns an empty string on failure or on a link that did not connect, for
                // example a TCP login without "Hello"; that becomes "ERR".
                resp = conn.Read();

                if(string.IsNullOrEmpty(resp))
                    resp = "ERR";
                else
                    resp = TrimAnswer(resp);

                s += $"{resp}\n";

            }
            catch (Exception e)
            {
                s += $"\tException: {e.Message}\n";
            } finally {
                // Recorded in finally, so every command that gets past Open adds exactly one
                // entry, "ERR" if it failed: three commands on two links give six answers.
                lock (_locker) {
                    _answers.Add(new Tuple<string, string>(conn.port, resp));
                }
                // The link is closed after each command, whatever the outcome.
                conn.Close();
            }


            logger.Info(s);

            // The thread leaves only after every link has finished this command.
            if (_syncOnBarriers)
                _barrierEnd.SignalAndWait();
        }


        // 
        //-----------------------------------------
        private void StartProcess(string fn, string args)
        {
            if (File.Exists(fn))
            {
                Process p = new Process();
                p.StartInfo.FileName = fn;
                p.StartInfo.Arguments = args;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                p.Start();

                int to = 0;
                while (!p.WaitForExit(1000) && to < 30)
                    to++;

                if (!p.HasExited)
                    p.Kill();
                else
                    p.Close();
            }
        }

        // 
        //-----------------------------------------
        public void processCommand( string command )
        {
            // The static lock spans setup and thread start. Threads take the same lock in finally,
            // so they are joined only after it is released.
            lock(_locker)
            {
                _answers.Clear();

                // Only multi-character input is trimmed, so a single byte 10 or 13 stays a
                // one-byte code; 13 selects CmdsUNBLANK.
                if (command.Length > 1)
                    command = TrimNewLine(command);
                if (string.IsNullOrEmpty(command))
                    return;

                // many commands are one-character only
                // the original ones are targeted for Cyrotix BEAMER
                if(command.Length == 1)
                {
                    // Maps one-byte codes to configured command lists joined by spaces; codes 1
                    // and 14 both select CmdsPOWEROFF. Codes 2, 204 and unlisted ones keep the raw
                    // character, which is then sent as a single command.
                    byte first = (byte)command[0];
                    switch (first)
                    {
                        case 0:   // BTN_POWERON (0)
                        {
                            command = string.Join(" ", _mibeliaConfig.CmdsPOWERON);
                            break;
                        }
                        case 1:   //(1)
                        {
                            command = string.Join(" ", _mibeliaConfig.CmdsPOWEROFF);
                            break;
                        }
                        case 2:
                            {
                                break;
                            }
                        case 4:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsHDMI);
                                break;
                            }
                        case 12:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsBLANK);
                                break;
                            }
                        case 13:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsUNBLANK);
                                break;
                            }
                        case 14:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsPOWEROFF);
                                break;
                            }
                        case 18:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsIMAGEREAL);
                                break;
                            }
                        case 60:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsSTATUSREAD);
                                break;
                            }
                        // BTN_SWITCHLAMPMODE
                        case 160:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsLAMPMODENORMAL);
                                break;
                            }
                        // BTN_SETREALTIME
                        case 170:
                            {
                                command = string.Join(" ", _mibeliaConfig.Cmds3DON);
                                break;
                            }
                        case 171:
                            {
                                command = string.Join(" ", _mibeliaConfig.Cmds3DNVIDIA);
                                break;
                            }
                        case 172:
                            {
                                command = string.Join(" ", _mibeliaConfig.Cmds3DOFF);
                                break;
                            }
                        // BTN_TOMONODYNAMIC
                        case 200:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsMONODYNAMIC);
                                break;
                            }
                        case 201:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsSTEREOREAL);
                                break;
                            }
                        case 202:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsSTEREODYNAMIC);
                                break;
                            }
                        case 203:
                            {
                                command = string.Join(" ", _mibeliaConfig.CmdsMONOREAL);
                                break;
                            }
                        case 204:
                            {
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }

                logger.Info($"Received command: {command}\n");
                //--------

                threadList       = new List<Thread>();
                // One participant per link; a thread that fails takes itself out of both barriers.
                _barrierStart    = new Barrier(_connections.Count);
                _barrierEnd      = new Barrier(_connections.Count);


                int k = 0;
                foreach (MIBELIASanyoConnection conn in _connections)
                {
                    try
                        {

                            // Each thread gets this iteration's link and the final command string.
                            Thread t = new Thread(
                                () =>
                                        {
                                            processCommandSequenceSingle(conn, command);
                                        });

                            threadList.Add(t);
                            threadList[k].Start();
                            k++;
                        }
                        catch (Exception e)
                        {
                            logger.Error($"FAILED with ");
                            logger.Error($"{conn.port}: Exception: {e.Message}\n");
                        }
                    }
            }
            // wait for all threads to terminate
            foreach (Thread t in threadList)
                t.Join();

        }

        //
        //-----------------------------------------------------------------
        public List<Tuple<string, string>> getAnswers()
        {
            // Returns the shared list itself, which the next processCommand clears.
            return _answers;
        }
    }


}
