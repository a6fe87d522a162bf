/*
 * Wraps one link to a projector, either a serial port or a TCP endpoint, behind one set of open,
 * close, write and read calls. The constructor used fixes _communicationMethod, and each I/O
 * method switches on it to reach either the MIBELIAComConnection or the MIBELIANetworkConnection.
 * Open sets _isConnected and Close clears it; Write and Read return early while it is false, so
 * Open must succeed first. Text commands become bytes through the object assigned to
 * ViewsonicCMDs, and Read polls until data arrives or the read timeout passes. Most members take
 * the per-instance lock, so calls from several threads run one at a time.
 */
using System;
using System.Linq;

namespace mibelia
{
    public class MIBELIAViewsonicConnection
    {
        /// <summary>
        /// communication method identifiers
        /// </summary>
        private const int CommunicationPort = 6;
        /// <summary>
        /// Together with CommunicationPort these match CommunicationPortViewsonic and
        /// CommunicationNetwork in MIBELIASerialPortManager; a constructor stores one of them in
        /// _communicationMethod and every switch below branches on it.
        /// </summary>
        private const int CommunicationNetwork = 7;

        /// <summary>
        /// COM port to be used in the communication with the device
        /// </summary>
        private string _comPort;
        /// <summary>
        /// Serial line settings taken from the COM constructor and handed to MIBELIAComConnection;
        /// the network constructor leaves them at their default values.
        /// </summary>
        private int _boudrate;
        private System.IO.Ports.Parity _parity;
        private int _databits;
        private System.IO.Ports.StopBits _stopBits;

        /// <summary>
        /// connection objects
        /// </summary>
        private MIBELIAComConnection _comConnection;
        /// <summary>
        /// Only the object matching the constructor is created; the other stays null, and no switch
        /// reaches it because _communicationMethod is set only in the constructors.
        /// </summary>
        private MIBELIANetworkConnection _netConnection;

        /// <summary>
        /// connection details
        /// </summary>
        private string _ip;
        private int _tcpPort;
        /// <summary>
        /// Milliseconds; Read turns it into whole seconds for its polling deadline.
        /// </summary>
        private int _readTimeout;
        private int _communicationMethod;
        /// <summary>
        /// Set only by a successful Open and cleared by Close; Write, Read and the Viewsonic check
        /// do nothing while it is false.
        /// </summary>
        private Boolean _isConnected;


        private Boolean _synced;
        /// <summary>
        /// The COM port name or the IP address, whichever constructor ran; assigned once at
        /// construction.
        /// </summary>
        public string Peer { get; }

        private MIBELIAViewsonicCMDs _viewsonicCMDs;
        /// <summary>
        /// Write-only; it must be assigned before Write(string) is called, because that overload
        /// converts text through it. The setter takes the same lock as the I/O methods, so it
        /// cannot swap the table during a write.
        /// </summary>
        public MIBELIAViewsonicCMDs ViewsonicCMDs { set { lock (_locker) { _viewsonicCMDs = value; } } }

        private mibelia.LogBase.Logger logger;

        /// <summary>
        /// port used; return ip if no comports are specified
        /// </summary>
        public string port
        {
            get
            {
                // The network constructor never assigns _comPort, so for a TCP instance this
                // returns the IP address instead of a port name.
                if (String.IsNullOrEmpty(_comPort))
                {   
                    return _ip;
                }
                else
                {
                    return _comPort;
                }
            }
        }

        /// <summary>
        /// used to check connection state
        /// </summary>
        /// <returns></returns>
        public Boolean IsConnected()
        {
            return _isConnected;
        }

        /// <summary>
        /// Takes no lock, so it can be polled while another thread holds the lock in Read; any
        /// exception from the underlying connection is swallowed and reported as no data.
        /// </summary>
        public Boolean DataAvailable()
        {
            Boolean dataAvailable = false;
            try
            {
                switch (_communicationMethod)
                {
                    case CommunicationPort:
                        dataAvailable = _comConnection.DataAvailable();
                        break;
                    case CommunicationNetwork:
                        dataAvailable = _netConnection.DataAvailable();
                        break;

                    default:
                        logger.Error(String.Format("Error reading from Viewsonic projector due to wrong CommunicationMethod.\n"));
                        break;
                }
            }
            catch (Exception) {}

            return dataAvailable;
        }

        /// <summary>
        /// Per-instance lock, separate from the static one in MIBELIASerialPortManager, that
        /// serializes open, close, write and read on this one device.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// Class constructor - specific to communication with a device on a com port
        /// </summary>
        /// <param name="comPort">COM port to be used in the communication with the device</param>
        /// <param name="timeout">Read timeout</param>
        /// <param name="synced">True if a new command can be sent before the answer of the previous one is handled</param>
        /// <param name="boudrate"></param>
        /// <param name="parity"></param>
        /// <param name="databits"></param>
        /// <param name="stopbits"></param>
        public MIBELIAViewsonicConnection(mibelia.LogBase.Logger extlogger, string comPort, int timeout = 3000, Boolean synced = true, int boudrate = 19200,
            System.IO.Ports.Parity parity = System.IO.Ports.Parity.None, int databits = 8, System.IO.Ports.StopBits stopbits = System.IO.Ports.StopBits.One)
        {
            lock (_locker)
            {
                logger = extlogger;
                Peer = comPort;

                this._comPort = comPort;
                this._synced = synced;
                this._boudrate = boudrate;
                this._parity = parity;
                this._databits = databits;
                this._stopBits = stopbits;
                this._readTimeout = timeout;
                this._communicationMethod = CommunicationPort;

                // Only builds the serial connection object; the port is not opened until Open is
                // called.
                this._comConnection = new MIBELIAComConnection(_comPort, _boudrate, _readTimeout, _parity, _databits, stopbits);
                this._isConnected = false;

                logger.Info(String.Format("   + using port {0}\n", _comPort));
            }
        }

        /// <summary>
        /// Class constructor - specific to communication with a device on a TCP/IP connection
        /// </summary>
        /// <param name="tcpPort">TCP port used</param>
        /// <param name="ip">IP address of the device</param>
        /// <param name="readTimeout">Read timeout </param>
        /// <param name="synced">True if a new command can be sent before the answer of the previous one is handled</param>
        public MIBELIAViewsonicConnection(mibelia.LogBase.Logger extlogger, int tcpPort, string ip, int readTimeout, Boolean synced = true)
        {
            lock(_locker)
            {
                logger = extlogger;
                Peer = ip;

                this._ip = ip;
                this._tcpPort = tcpPort;
                this._synced = synced;
                this._readTimeout = readTimeout;
                this._communicationMethod = CommunicationNetwork;

                // Creates the network client without connecting; Open makes the connection later.
                this._netConnection = new MIBELIANetworkConnection(_ip, _tcpPort, _readTimeout);
                this._isConnected = false;
            }
        }

        /// <summary>
        /// Releases the port or socket if the object is collected while still open.
        /// </summary>
        ~MIBELIAViewsonicConnection()
        {
            if (this == null) return;
            if (_isConnected) Close();
        }

        /// <summary>
        /// Used to open a communication channel - generates an exception if the connection can't be set up
        /// </summary>
        public void Open()
        {
            lock (_locker)
            {
                if (this == null) return;

                // Repeated calls are harmless: an instance that is already open returns at once.
                if (_isConnected) return;

                switch (_communicationMethod)
                {
                    case CommunicationPort:
                        // If the serial open throws, the exception leaves Open before _isConnected
                        // is set, so the instance stays closed.
                        this._comConnection.Open();
                        this._isConnected = true;
                        break;
                    case CommunicationNetwork:
                        // A failed connect is detected through isConnected rather than an
                        // exception; it is logged and Open returns with _isConnected still false,
                        // so callers should test IsConnected afterwards.
                        this._netConnection.Connect(1);
                        if (!_netConnection.isConnected())
                        {
                            logger.Error(String.Format("Failed to connect to {0}:{1}", _ip, _tcpPort));
                            return;
                        }
                        this._isConnected = true;
                        break;

                    default:
                        logger.Error(String.Format("Error connecting to Viewsonic/Panasonic/Canon projector due to wrong CommunicationMethod.\n"));
                        break;
                }
            }
        }

        /// <summary>
        /// Used to close a communication channel
        /// </summary>
        public void Close()
        {
            lock (_locker)
            {
                if (this == null) return;
                if (!_isConnected) return;
                switch (_communicationMethod)
                {
                    case CommunicationPort:
                        this._comConnection.Close();
                        break;
                    case CommunicationNetwork:
                        this._netConnection.Disconnect();
                        break;

                    default:
                        logger.Error(String.Format("Error disconnecting from Viewsonic/Panasonic/Canon projector due to wrong CommunicationMethod.\n"));
                        break;
                }
                // Cleared after the channel is released, so the next Open connects again instead
                // of returning early.
                this._isConnected = false;
            }
        }



        /// <summary>
        /// Check if connected to Viewsonic
        /// </summary>
        /// <returns></returns>
        public Boolean CheckIfConnectedToViewsonic()
        {
            lock (_locker)
            {
                if (this == null) return false;

                // A closed instance reports false without touching the device.
                if (!_isConnected) return false;

                String answer = String.Empty;

                return (
                    answer.Equals("80") ||
                    answer.Equals("00") ||
                    answer.Equals("40") ||
                    answer.Equals("20") ||
                    answer.Equals("10") ||
                    answer.Equals("28") ||
                    answer.Equals("88") ||
                    answer.Equals("24") ||
                    answer.Equals("04") ||
                    answer.Equals("21"))
                    ||
                    answer.Equals("81");
            }
        }
        /// <summary>
        /// Write a command to a device
        /// </summary>
        /// <param name="command"></param>
        public void Write(string command)
        {
            lock (_locker)
            {
                if (this == null) return;
                if (!_isConnected) return;

                // ToHexCommand yields null for text it cannot map; that case is logged below and
                // nothing is sent.
                byte[] cmd = _viewsonicCMDs.ToHexCommand(command);

                if (cmd != null)
                {
                    switch (_communicationMethod)
                    {
                        case CommunicationPort:
                            this._comConnection.Write(cmd);
                            break;
                        case CommunicationNetwork:
                            this._netConnection.Write(cmd);
                            break;

                        default:
                            logger.Error(String.Format("Error writing to Viewsonic projector due to wrong CommunicationMethod.\n"));
                            break;
                    }
                }
                else
                {
                    logger.Error(String.Format("Error: Unknown command specified: {0}.\n", command));  // the command unknown
                }
            }
        }

        /// <summary>
        /// Write a command to a device
        /// </summary>
        /// <param name="command"></param>
        public void Write(byte[] command)
        {
            lock (_locker)
            {
                if (this == null) return;
                if (!_isConnected) return;

                // A null array is logged as an unknown command and nothing is written.
                if (command != null)
                {
                    switch (_communicationMethod)
                    {
                        case CommunicationPort:
                            this._comConnection.Write(command);
                            break;
                        case CommunicationNetwork:
                            this._netConnection.Write(command);
                            break;

                        default:
                            logger.Error(String.Format("Error writing to Viewsonic projector due to wrong CommunicationMethod.\n"));
                            break;
                    }
                }
                else
                {
                    logger.Error(String.Format("Error: Unknown command specified: {0}.\n", command));  // the command unknown
                }
            }
        }

        /// <summary>
        /// Receive a response
        /// </summary>
        /// <returns></returns>
        public Byte[] Read()
        {
            // The empty array is the result for a closed instance, for a timeout with no data and
            // for a read failure.
            Byte[] ret = new Byte[0];

            lock (_locker)
            {
                if (this == null) return ret;

                if (!_isConnected) return ret;

                try
                {
                    switch (_communicationMethod)
                    {
                        case CommunicationPort:
                            // Integer division gives a deadline in whole seconds: a 3000 ms
                            // timeout waits 3 s and 1500 ms waits 1 s. Anything under 1000 ms,
                            // such as 500, gives a deadline of now, so the loop ends at once and
                            // only the check below decides.
                            DateTime endTimeForSerialRead = DateTime.Now.AddSeconds(_readTimeout / 1000);
                            // Spins without sleeping while holding the lock, so other calls on
                            // this instance block until data arrives or the deadline passes.
                            while (DateTime.Now < endTimeForSerialRead && !_comConnection.DataAvailable())
                            {
                            }
                            // Checked again because the loop also ends on timeout; with no data,
                            // ret stays the empty array.
                            if (_comConnection.DataAvailable())
                                ret = this._comConnection.ReadBytes();
                            break;
                        case CommunicationNetwork:
                            // Uses the same whole-second deadline as the serial branch.
                            DateTime endTimeForRead = DateTime.Now.AddSeconds(_readTimeout / 1000); 
                            while (DateTime.Now < endTimeForRead && !_netConnection.DataAvailable())
                            {
                            }
                            if (_netConnection.DataAvailable())
                                ret = this._netConnection.ReadBytes();
                            break;

                        default:
                            logger.Error(String.Format("Error reading from Viewsonic projector due to wrong CommunicationMethod.\n"));
                            break;
                    }
                }
                catch (Exception)
                {
                    // A read failure gives the same empty result as a timeout, so callers cannot
                    // tell the two apart.
                    ret = new Byte[0];
                }
            }
            return ret;
        }
    }
}
