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
    public class MIBELIAToAVR
    {
        /// <summary>
        /// Values outside 1 and 2 leave _connections empty, so processCommand starts no threads and
        /// every answer list stays empty.
        /// </summary>
        private int _communicationMethod;

        //--------------------------------------------------
        private static readonly object _locker = new object();

        // The serial connections
        // CommunicationMethod = 1 - fixed AVR port(s)
        // CommunicationMethod = 2 - autodetection of AVR port(s)
        private List<string> _currentAVRPorts;
        /// <summary>
        /// Speed and timeout are applied to every serial connection built by setupConnections and
        /// UpdateAVRPortList, always with 8 data bits, no parity and one stop bit.
        /// </summary>
        private int      _portSpeed;
        private int      _timeout;
        /// <summary>
        /// One entry per AVR port; UpdateAVRPortList keeps it matched to _currentAVRPorts by port
        /// name rather than by index.
        /// </summary>
        private List<MIBELIAComConnection> _connections = new List<MIBELIAComConnection>();
        /// <summary>
        /// Static, so it is shared by all instances. Each processCommand replaces it, and Stop and
        /// Disconnect abort whatever threads it holds at that moment.
        /// </summary>
        private static  List<Thread>       threadList = new List<Thread>();


        /// <summary>
        /// Recreated in each processCommand with one participant per connection. The start barrier
        /// holds every port thread until all are ready to write; the end barrier holds them until
        /// all have logged their answer.
        /// </summary>
        private static Barrier _barrierStart;
        private static Barrier _barrierEnd;
        //--------------------------------------------------
        #region Logging
        private LogBase.Logger logger = null;
        #endregion
        //--------------------------------------------------


        //--------------------------------------------------
        // TCP/IP for AVR communication
        private string _localIP;
        private int    _localTCPPort;
        /// <summary>
        /// Accepts client commands and calls back into processCommand and getAnswers; it is started
        /// at the end of the constructor.
        /// </summary>
        private TcpServer _tcpServer = null;

        MIBELIAToAVR.TCPHandler _tcpHandler = null;

        #region Network
        /// <summary>
        /// Clone returns a fresh handler with empty state, so a copy does not share another
        /// handler's partially received text.
        /// </summary>
        private class TCPHandler : TcpConnectionHandler
        {
            private int _bufferSize = 1024;

            /// <summary>
            /// Collects decoded text across reads until a complete command has arrived.
            /// </summary>
            private string _receivedStr;
            private List<string> _answers;

            public TCPHandler() : base()
            {
            }

            public override object Clone()
            {
                return new TCPHandler();
            }

            /// <summary>
            /// Starts each accepted connection with an empty receive buffer.
            /// </summary>
            public override void OnAcceptConnection(TCPConnectionState conn)
            {
                _answers    = new List<string>();
                _receivedStr = "";
            }

            public override void OnReceiveData(
                TCPConnectionState  conn, 
                processCommandDelegate processFunc, 
                getAnswersDelegate getAnswersFunc,
                LogBase.Logger      extlogger)
            {
                byte[] buffer = new byte[_bufferSize];
                // Drains all pending data in chunks of _bufferSize bytes. A read that returns zero
                // bytes ends the connection.
                while (conn.AvailableData > 0)
                {
                    // MIBELIA management commands are sent in ASCII non-flow-control mode via TCP/IP
                    int nbytes = conn.Read(buffer, 0, _bufferSize);
                    if (nbytes > 0)
                    {
                        _receivedStr += Encoding.UTF8.GetString(buffer, 0, nbytes);


                        // no matter what the commands say -
                        // all projectors should answer the request with a string
                        // terminated by CR
                        if (_receivedStr.Length == 1 || _receivedStr.IndexOf("\r") >= 0 || _receivedStr.IndexOf("\n") >= 0 )
                        {
                            // now process the command
                            processFunc(_receivedStr);

                            // A command is dispatched once the buffer is a single character or
                            // contains CR or LF: "LED on\r\n" is processed at once, while "LED"
                            // waits for more data. processCommand joins every port thread before
                            // it returns, so these answers belong to this command.
                            List<Tuple<string, string>> answers = getAnswersFunc();
                            if (answers.Count > 0)
                            {
                                try {
                                    extlogger.Info($"sending {answers.Count} answers: ");

                                    foreach (Tuple<String, string> answer in answers) {

                                        // Only the reply text is sent, not the port name. The
                                        // replies are concatenated with no separator, and the
                                        // batch ends with byte 10 followed by byte 13.
                                        string answerToSend = answer.Item2;

                                        extlogger.Info(answerToSend);
                                        byte[] answerbytes  = Encoding.UTF8.GetBytes(answerToSend);

                                        conn.Write(answerbytes, 0, answerbytes.Length);
                                    }
                                    extlogger.Info("\n");
                                    conn.WriteByte(10);
                                    conn.WriteByte(13);
                                } catch (Exception e) {
                                    // A write failure is logged and not rethrown, so the receive
                                    // loop keeps running.
                                    extlogger.Error($"TCP server is unable to write to stream " +
                                                   $"{conn._server.LocalIPAddress}:{conn._server.LocalPort}" +
                                                    $" --> {e.Message}\n");
                                }
                            }
                            // The buffer is emptied after each dispatch, including any text that
                            // arrived in the same read after the terminator, because that text was
                            // already part of the string passed to processFunc.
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

        //
        // ---------------------------------------
        private List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();

        //
        // ========================================================================
        public MIBELIAToAVR(
            MIBELIAConfiguration mibeliaConfig,
            LogBase.Logger   extlogger)
        {
            logger = extlogger;

            _portSpeed = mibeliaConfig.AVRPortSpeed;
            _timeout   = mibeliaConfig.AVRTimeOut;

            _communicationMethod = mibeliaConfig.AVRCommunicationMethod;

            _localIP      = mibeliaConfig.LocalIP;
            _localTCPPort = mibeliaConfig.LocalArduinoPort;

            // 0 is disabling the MIBELIAToAVR
            // (1 is communication via RS232)
            // 0 is no AVR communication
            if (_communicationMethod >= 1 && _communicationMethod <= 2)
            {
                logger.Info("Initializing the AVR communication to VRWall projectors ...\n");

                // -----------------------------------------------------
                // CommunicationMethod = 1 - fixed AVR port(s)
                // CommunicationMethod = 2 - autodetection of AVR port(s)
                if (_communicationMethod == 1)
                {
                    // Copies the configured list, so later add and remove edits in
                    // UpdateAVRPortList do not touch the configuration object.
                    _currentAVRPorts = new List<string>(mibeliaConfig.AVRPorts);

                    logger.Info("\tAVRCommunicationMethod = 1 --> using AVR port(s) from config file: ",
                        _currentAVRPorts);
                    // setupConnections only constructs the connection objects; Connect opens them.
                    setupConnections();

                    logger.Info("Initializing the AVR communication to VRWall projectors is complete.\n");
                }
                else
                {
                    // use autodeted ones
                    _currentAVRPorts = new List<string>(mibeliaConfig.DynamicAVRPorts);

                    logger.Info("\tAVRCommunication Method = 2 --> using autodetected AVR port(s): ",
                        _currentAVRPorts);
                    setupConnections();

                    logger.Info("Initializing the AVR communication to VRWall projectors is complete.\n");
                }
                // -----------------------------------------------------
            }
            else
            {
                logger.Error("The AVR communication module is disabled.\n");
            }
            //----------------------------------

            //--------------------------------
            // TCP\IP for AVR
            _tcpHandler = new TCPHandler();

            // Built with processCommand and getAnswers as callbacks. If Start fails, Stop aborts
            // any port threads and closes the serial connections; the object is kept.
            _tcpServer = new TcpServer(
                _tcpHandler,
                _localIP,
                _localTCPPort,
                100,
                processCommand,
                getAnswers,
                logger);

            if (!_tcpServer.Start())
                Stop();
				
            //-------------------------------------------
        }

        //
        // ------------------------------------------------------------
        public void Stop()
        {
            // Aborts the threads of the last command, then closes every serial connection.
            foreach (Thread t in threadList)
                t.Abort();

            foreach (MIBELIAComConnection conn in _connections)
                conn.Close();
        }

        //
        // ------------------------------------------------------------
        ~MIBELIAToAVR()
        {
        }

        //
        // --------------------------------------
        bool _syncOnBarriers = false;

        /// <summary>
        /// Rebuilds _connections from _currentAVRPorts under the static lock and turns on barrier
        /// sync. Only the constructor calls it, and only for methods 1 and 2, so sync stays off
        /// otherwise.
        /// </summary>
        private void setupConnections()
        {
            lock (_locker)
            {
                _connections = new List<MIBELIAComConnection>();
                for (int i = 0; i < _currentAVRPorts.Count; i++)
                    _connections.Add( 
                        new MIBELIAComConnection( _currentAVRPorts[i], _portSpeed, _timeout, 
                                              Parity.None, 8, StopBits.One));

                _syncOnBarriers = true;
            }
        }

        /// <summary>
        /// Applies the difference between the current and the new port list. With current [COM3,
        /// COM4] and new [COM4, COM5], COM3 is closed and removed and COM5 is created, opened and
        /// added, leaving [COM4, COM5]. Ports present in both lists keep their open connection.
        /// </summary>
        public void UpdateAVRPortList( List<String> newPortList)
        {
            lock (_locker)
            {
                logger.Info("Updating the serial connection(s)" +
                    "\n\t --> current port(s): ", _currentAVRPorts);
                logger.Info("\t --> new autodetected AVR port(s): ", newPortList);

                // 1. kill all outdated connections
                List<string> remove = _currentAVRPorts.Except(newPortList).ToList();
                foreach (string s in remove)
                {
                    logger.Info($"\t - {s}\n");
                    _currentAVRPorts.Remove(s);

                    int idx = -1;
                    // If several connections share the name, the scan keeps the last match.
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
                List<string> add = newPortList.Except(_currentAVRPorts).ToList();
                foreach (string s in add)
                {
                    logger.Info($"\t + {s}\n");

                    _currentAVRPorts.Add(s);
                    MIBELIAComConnection conn = new MIBELIAComConnection(
                                                s, _portSpeed, _timeout,
                                                Parity.None, 8, StopBits.One);
                    // New ports are opened immediately, unlike those built by setupConnections,
                    // which wait for Connect.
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
            // Opens every connection built so far; processCommandSingle does not open them itself.
            foreach(var conn in _connections)
                conn.Open();
        }

        //
        //---------------------------------------
        public void Disconnect()
        {
            // Same shutdown as Stop: aborts the threads of the last command, then closes each
            // port.
            if (threadList.Count > 0)
            {
                foreach (Thread t in threadList)
                    t.Abort();
            }
            foreach (MIBELIAComConnection conn in _connections)
                conn.Close();
        }

        //
        //---------------------------------------
        private string TrimString(string s)
        {
            // Removes only trailing CR and LF characters; leading characters are kept, and null
            // gives an empty string.
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            
            s = s.TrimEnd('\r', '\n');

            return s;
        }

        //
        //---------------------------------------
        private void processCommandSingle(MIBELIAComConnection conn, string command)
        {
            // Runs on its own thread for one port and adds at most one answer to _answers.
            if (conn == null ||
                string.IsNullOrEmpty(command))
                return;

            string resp    = "ERR";
            
            string s = string.Empty;
            try
            {
                s += $"\t{conn.port}: {command} -->  ";

                // Every port thread waits here, so the writes to all projectors go out together.
                if (_syncOnBarriers)
                    _barrierStart.SignalAndWait();
                
                command += '\r';

                // new LES projectors are recognized by "*" answer string
                conn.WriteLine(command);

                // old projectors echo the command, the new ones do not
                resp = conn.ReadLine();
                if (resp.Contains("|"))
                {
                    // old LES projectors, read additionally the answer sent by "enter"
                    resp = conn.ReadLine();
                }

                // An empty reply is recorded as "ERR"; otherwise trailing CR/LF is stripped.
                if(string.IsNullOrEmpty(resp))
                    resp = "ERR";
                else
                    resp = TrimString(resp);

                s += $"{resp}\n";


                lock (_locker)
                {
                    // Port threads append concurrently, so the list is in completion order rather
                    // than port order.
                    _answers.Add(new Tuple<string, string>(conn.port, resp));
                }

            }
            catch (Exception e)
            {
                // On an exception no answer is added for this port, so the client receives fewer
                // answers than there are ports.
                s += $"\tException: {e.Message}\n";
            }
            finally
            {
                
            }


            logger.Info(s);

            // The thread leaves only after every port thread has logged.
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
            // The static lock spans setup and thread start. Each thread takes the same lock to
            // record its answer, so threads are joined only after the lock is released below.
            lock(_locker)
            {
                _answers.Clear();

                // Only input longer than one character is trimmed, so a single byte 10 or 13
                // survives as a one-character command: byte 10 becomes "LAMP off".
                if (command.Length > 1)
                    command = TrimString(command);
                if (string.IsNullOrEmpty(command))
                    return;

                // many commands are one-character only
                // the original ones are targeted for Cyrotix BEAMER
                if( command.Length == 1)
                {
                    // Maps one-byte codes to text commands, with 0 and 32 both giving "get ID".
                    // Byte 13 and any unlisted byte, such as "A" (65), are sent to the projectors
                    // unchanged.
                    byte first = (byte)command[0];
                    switch (first)
                    {
                        // new cmds for user generated commands

                        case 0:
                        case 32:  // GETID
                            {
                                command = "get ID";
                                break;
                            }
                        case 1:   // GETCOLORS
                            {
                                command = "get COLORS";
                                break;
                            }
                        case 2:   // GETRED
                            {
                                command = "get RED";
                                break;
                            }
                        case 3:   // GETGREEN
                            {
                                command = "get GREEN";
                                break;
                            }
                        case 4:   // GETBLUE
                            {
                                command = "get BLUE";
                                break;
                            }
                        case 5:   // GETWHITE
                            {
                                command = "get WHITE";
                                break;
                            }
                        case 6:   // LEDON
                            {
                                command = "LED on";
                                break;
                            }
                        case 7:   // LEDOFF
                            {
                                command = "LED off";
                                break;
                            }
                        case 8:   // LEDSTATUS
                            {
                                command = "LED status";
                                break;
                            }
                        case 9:   // LAMPON
                            {
                                command = "LAMP on";
                                break;
                            }
                        case 10:  // LAMPOFF
                            {
                                command = "LAMP off";
                                break;
                            }
                        case 11:  // LAMPSTATUS
                            {
                                command = "LAMP status";
                                break;
                            }
                        case 12:  // LAMPTIMER
                            {
                                command = "LAMP timer";
                                break;
                            }
                        case 13:  // ANSWERREQUEST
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
                    // Sized to the connection count, so each port thread is one participant; with
                    // no connections, no threads are started.
                    _barrierStart    = new Barrier(_connections.Count);
                    _barrierEnd      = new Barrier(_connections.Count);


                    int k = 0;
                    foreach (MIBELIAComConnection conn in _connections)
                    {
                        try
                        {

                                // The lambda captures this iteration's conn and the final command
                                // string, so each thread serves its own port.
                                Thread t = new Thread(
                                    () =>
                                    {
                                        processCommandSingle(conn, command);
                                    });

                                threadList.Add(t);
                                // The thread is added before it starts, so threadList[k] is t.
                                threadList[k].Start();
                                k++;
                        }
                        catch (Exception e)
                        {
                            logger.Error($"FAILED with {conn.port}: ", e.Message);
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
            // Returns the shared list itself; the TCP handler reads it right after processCommand
            // returns and before the next command clears it.
            return _answers;
        }
    }
}
