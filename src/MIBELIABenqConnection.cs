/*
 * Wraps one projector link, either a serial port (method 8) or a TCP socket (method 9), behind one
 * set of Open, Write, Read and Close calls that dispatch on the method chosen by the constructor.
 * Most members take the per-instance lock, so calls from several threads on one object run one at
 * a time. Write and Read do nothing and return nothing while the object is not marked connected.
 * The shared static stopwatch, when set, is handed to the network link on Open and sampled after
 * each network write, so callers can read the send time through GetTimeElapsed.
 */
using mibelia.LogBase;
using System;
using System.IO.Ports;
using System.Diagnostics;
using System.Linq;

namespace mibelia
{
    public class MIBELIABenqConnection
    {
        /// <summary>
        /// Created only by the serial constructor and null for network instances, so every use sits
        /// behind a method-8 branch.
        /// </summary>
        private MIBELIAComConnection _comConnection;
        private string _comPort;
        private int _boudrate;
        private Parity _parity;
        private int _databits;
        private StopBits _stopBits;

        /// <summary>
        /// Created only by the network constructor and null for serial instances, so every use sits
        /// behind a method-9 branch.
        /// </summary>
        private MIBELIANetworkConnection _netConnection;
        private string _ip;
        private int _tcpPort;
        private int _readTimeout;

        /// <summary>
        /// 8 selects the serial path and 9 the TCP path; any other value only reaches the default
        /// branches, which log an error.
        /// </summary>
        private int _communicationMethod;
        /// <summary>
        /// Set by Open only after the underlying link opened and cleared by Close; Write and Read
        /// check it and silently do nothing when it is false.
        /// </summary>
        private bool _isConnected;
        private bool _synced;
        private Logger logger;
        private readonly object _locker = new object();
        /// <summary>
        /// Static, so SetStopWatch on any instance changes the stopwatch seen by every instance of
        /// this class.
        /// </summary>
        private static Stopwatch sw;
        /// <summary>
        /// Stopwatch reading in milliseconds taken right after the last network write; it stays 0
        /// on the serial path or while no stopwatch is set.
        /// </summary>
        private long te=0;
        public string Peer { get; }
        /// <summary>
        /// Identifies the link by serial port name, or by IP address when no serial port was given;
        /// the connection manager matches port lists and labels answers with this value.
        /// </summary>
        public string port 
        { 
            get 
            { 
                if (string.IsNullOrEmpty(_comPort)) return _ip;
                else return _comPort;
            } 
        }
        public bool IsConnected()
        {
            return _isConnected;
        }
        /// <summary>
        /// Only the network path asks the link for pending data; the serial case and any exception
        /// leave the result false, and exceptions are logged instead of thrown.
        /// </summary>
        public bool DataAvailable()
        {
            bool retval = false;
            try
            {
                switch (_communicationMethod)
                {
                    case 8:
                        break;
                    case 9:
                        retval = _netConnection.DataAvailable();
                        break;
                    default:
                        logger.Error($"Error reading from Benq projector due to wrong CommunicationMethod.\n");
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error($"Error checking for data from {Peer}: {e.Message}\n");
            }
            finally
            {
            }
            return retval;

        }
        public void SetStopWatch(Stopwatch stopwatch)
        {
            sw = stopwatch;
        }
        /// <summary>
        /// Returns the time of the last network write, which lets a caller report when a command
        /// left after Write has returned.
        /// </summary>
        public long GetTimeElapsed()
        {
            return te;
        }

        //serial connection Benq Projector
        public MIBELIABenqConnection(Logger extlogger,string comPort,
            int timeout = 3000,
            bool synced = true,
            int boudrate = 19200,
            Parity parity = Parity.None,
            int databits = 8,
            StopBits stopbits = StopBits.One)
        {
            lock (_locker)
            {
                logger = extlogger;
                Peer = comPort;
                _comPort = comPort;
                _synced = synced;
                _boudrate = boudrate;
                _parity = parity;
                _databits = databits;
                _stopBits = stopbits;
                _readTimeout = timeout;
                _communicationMethod = 8;
                // The port object is only built here; opening happens in Open, which is why
                // _isConnected starts false.
                _comConnection = new MIBELIAComConnection(_comPort, _boudrate, _readTimeout, _parity, _databits, stopbits);
                _isConnected = false;
                logger.Info($"   + using port {_comPort}\n");
            }
        }

        // network connection Benq Projector
        public MIBELIABenqConnection(Logger extlogger, int tcpPort, string ip, int readTimeout, bool synced = true)
        {
            lock (_locker)
            {
                logger = extlogger;
                Peer = ip;
                _ip = ip;
                _tcpPort = tcpPort;
                _synced = synced;
                _readTimeout = readTimeout;
                _communicationMethod = 9;
                // The socket object is only built here; Open connects it, so _isConnected starts
                // false.
                _netConnection = new MIBELIANetworkConnection(_ip, _tcpPort, _readTimeout);
                _isConnected = false;
            }
        }


        ~MIBELIABenqConnection()
        {
            if (this == null) return;
            // Releases the port or socket when the object is collected while still open.
            if (_isConnected) Close();
        }

        /// <summary>
        /// Does nothing when already open, so callers can call it before every command without
        /// checking first.
        /// </summary>
        public void Open()
        {
            lock (_locker)
            {
                if (this == null) return;
                if (_isConnected) return;

                switch (_communicationMethod)
                {
                    case 8: // serial
                        _comConnection.Open();
                        _isConnected = true;
                        break;

                    case 9: // network, TCP
                        // On failure the method returns without setting _isConnected, so callers
                        // see IsConnected() false and can treat the projector as unreachable.
                        _netConnection.Connect(1);
                        if (!_netConnection.isConnected()) 
                        {
                            logger.Error($"Failed to connect to {_ip}:{_tcpPort}");
                            return;
                        }
                        _isConnected = true;
                        // The stopwatch is attached on each connect, so a stopwatch set after Open
                        // reaches the network link only at the next Open.
                        if (sw != null)
                            _netConnection.SetStopWatch(sw);
                        break;

                    default:
                        logger.Error($"Error connecting to Benq/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                        break;
                }
            }
        }

        public void Close()
        {
            lock (_locker)
            {
                if (this == null) return;
                if (!_isConnected) return;

                switch (_communicationMethod)
                {
                    case 8: // serial
                        _comConnection.Close();
                        break;

                    case 9: // network, TCP
                        _netConnection.Disconnect();
                        break;

                    default:
                        logger.Error($"Error disconnecting from Benq/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                        break;
                }
                // Cleared even in the default branch, so the next Open always tries to open the
                // link again.
                _isConnected = false;
            }
        }

        public bool CheckIfConnectedToBenq()
        {
            lock (_locker)
            {
                if (this == null) return false;

                if (!_isConnected)
                    return false;

                string status = "";

                if (status.Equals("80") || status.Equals("00") || status.Equals("40") || status.Equals("20") || status.Equals("10") ||
                    status.Equals("28") || status.Equals("88") || status.Equals("24") || status.Equals("04") || status.Equals("21") ||
                    status.Equals("81"))
                {
                    return true;
                }
            }
            return false;
        }

        public void Write(string command)
        {
            lock (_locker)
            {
                if (this == null) return;

                if (!_isConnected)
                    return;

                // Null or empty text is rejected with a log entry instead of being sent.
                if (command != null && command != String.Empty)
                {
                    switch (_communicationMethod)
                    {
                        case 8: // serial
                            _comConnection.Write(command);
                            break;

                        case 9: // network, TCP
                            _netConnection.Write(command);
                            if (sw!=null)
                            {
                                // Records the send time so the caller can report it after Write
                                // returns.
                                te = sw.ElapsedMilliseconds;
                            }
                            break;

                        default:
                            logger.Error($"Error writing to Benq projector due to wrong CommunicationMethod.\n");
                            break;
                    }
                }
                else
                {
                    logger.Error($"Error: Unknown command specified: {command}.\n");
                }
            }
        }
        /// <summary>
        /// Byte-array variant with the same rules, except that an empty array is still passed on;
        /// only null is rejected.
        /// </summary>
        public void Write(byte[] command)
        {
            lock (_locker)
            {
                if (this == null) return;

                if (!_isConnected)
                    return;

                if (command != null)
                {
                    switch (_communicationMethod)
                    {
                        case 8: // serial
                            _comConnection.Write(command);
                            break;

                        case 9: // network, TCP
                            _netConnection.Write(command);
                            if (sw != null)
                            {
                                te = sw.ElapsedMilliseconds;
                            }
                            break;
                        default:
                            logger.Error($"Error writing to Benq projector due to wrong CommunicationMethod.\n");
                            break;
                    }
                }

                else
                {
                    logger.Error($"Error: Unknown command specified: {command}.\n");
                }
            }
        }

        /// <summary>
        /// Returns one reply with trailing carriage returns removed, or an empty string when not
        /// connected or when reading throws.
        /// </summary>
        public string Read()
        {
            string s = string.Empty;

            lock (_locker)
            {
                if (this == null) return s;
                if (!_isConnected) return s;
                
                try
                {
                    switch (_communicationMethod)
                    {
                        case 8: // serial                            
                            // Serial replies are read up to the next carriage return, so one call
                            // returns one reply line.
                            s+=_comConnection.ReadTo("\r");
                            break;

                        case 9: // network, TCP
                            s+=_netConnection.Read();
                            break;

                        default:
                            logger.Error($"Error reading from Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                            break;
                    }
                    // Strips carriage returns at the end, so for example "OK\r\r" becomes "OK".
                    if (s.EndsWith("\r"))
                        s = s.TrimEnd(new char[] { '\r' });
                }
                catch (Exception)
                {
                    // Any read failure, a timeout included, yields an empty string, which callers
                    // treat as no answer.
                    s=string.Empty;
                }
            }
            return s;
        }
    }
}
