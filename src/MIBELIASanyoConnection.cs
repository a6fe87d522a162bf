//=============================================================================
//
//  Description: Class for the MIBELIA communication
//
// ============================================================================
using System;
using System.IO.Ports;
using System.Management;
using System.Net.Sockets;

namespace mibelia
{
    /// <summary>
    /// Wraps one projector link, either a serial port or a TCP socket, chosen by which constructor
    /// ran. _communicationMethod then selects the branch in Open, Close, Write and Read. Every
    /// public operation takes _locker, so calls on one instance from several threads run one after
    /// another.
    /// </summary>
    public class MIBELIASanyoConnection
    {
        /// <summary>
        /// Holds the serial port name or the IP address, whichever the constructor received.
        /// </summary>
        public string Peer { get; }


        /// <summary>
        /// Built only by the serial constructor and null for TCP instances; nothing dereferences it
        /// on that path because method 1 never reaches the serial branches.
        /// </summary>
        private MIBELIAComConnection    _comConnection = null;
        private string              _comPort;
        private int                 _boudrate;
        private Parity              _parity;
        private int                 _databits;
        private StopBits            _stopBits;
        private int                 _timeout;


        private MIBELIANetworkConnection _netConnection = null;
        private string              _ip;
        private int                 _tcpPort;


        /// <summary>
        /// Only the constructors assign this: 0 for serial, 1 for TCP. The default branches of the
        /// switches log an error but are not reached through the shown constructors.
        /// </summary>
        private int     _communicationMethod;
        private readonly object  _locker = new Object();
        /// <summary>
        /// Gates all I/O: while false, Write does nothing and Read returns an empty string, so
        /// callers must call Open first.
        /// </summary>
        private bool    _isConnected;

        /// <summary>
        /// Sent as the first line after the TCP socket connects in Open, followed by CR LF.
        /// </summary>
        private string _PIN = "0000";

        /// <summary>
        /// Returns _comPort when it is set, otherwise _ip, so TCP instances report their address.
        /// The manager classes match and label connections by this value.
        /// </summary>
        public string port
        {
            get
            {
                if (string.IsNullOrEmpty(_comPort))
                    return _ip;
                else
                    return _comPort;
            }
        }

        private bool _synced;

        #region Logging
        //--------------------------------------------------
        private LogBase.Logger logger = null;
        //--------------------------------------------------
        #endregion

        //--------------------------------------------------
        public MIBELIASanyoConnection(
            LogBase.Logger  extlogger,
            string comPort, 
            int    timeout       = 3000,
            bool   synced        = true,
            int    boudrate      = 19200, 
            Parity parity        = Parity.None, 
            int    databits      = 8,
            StopBits stopbits    = StopBits.One)
        {

            lock (_locker)
            {
                logger = extlogger;

                Peer = comPort;
                _comPort = comPort;
                _synced = synced;

                // 2. serial connection
                _boudrate = boudrate;
                _parity = parity;
                _databits = databits;
                _stopBits = stopbits;
                _timeout = timeout;
                _communicationMethod = 0;
                // Only the connection object is built here; the port is opened later by Open
                // through _comConnection.Open().
                _comConnection = new MIBELIAComConnection( _comPort, _boudrate, _timeout, _parity, _databits, stopbits);


                _isConnected = false;
                logger.Info($"   + using port {_comPort}\n");
            }
        }
        //--------------------------------------------------
        public MIBELIASanyoConnection(
            LogBase.Logger  extlogger,
            int   tcpPort,
            string ip,
            bool   synced = true)
        {
            lock (_locker)
            {
                logger = extlogger;
                Peer = ip;

                _ip   = ip;
                _tcpPort = tcpPort;
                _synced = synced;


                _communicationMethod = 1;
                _timeout = 3000; // the serial constructor's default read timeout; left at 0, a LAN read would not wait for the answer
                // Only the connection object is created; the socket and its login exchange happen
                // in Open.
                _netConnection = new MIBELIANetworkConnection(_ip, _tcpPort, _timeout);

                _isConnected = false;
            }
        }

        /// <summary>
        /// Finalizer closes a link that was left open.
        /// </summary>
        ~MIBELIASanyoConnection()
        {
            if (this == null)
                return;

            // 1. serial connection
            if (_isConnected)
                Close();
        }

        public void Open()
        {
            lock (_locker)
            {
                if (this == null)
                    return;

                // A repeated Open on a connected instance returns without reopening.
                if (_isConnected)
                    return;

                switch (_communicationMethod)
                {
                    case 0:
                        {
                            _comConnection.Open();
                            _isConnected = true;
                            break;
                        }

                    case 1:
                    {
                        // Reads the greeting, sends the PIN line, and reads the reply. The link
                        // counts as connected only if that reply contains "Hello"; otherwise the
                        // socket is dropped and _isConnected stays false, so later Write and Read
                        // are no-ops.
                        _netConnection.Connect(1);
                        string response = _netConnection.Read();
                        _netConnection.Write($"{_PIN}\r\n");
                        response = _netConnection.Read();
                        if (response.Contains("Hello"))
                            _isConnected = true;
                        else
                            _netConnection.Disconnect();
                        break;
                    }
                    default:
                        logger.Error($"Error connecting to Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                        break;
                }
            }
        }

        public void Close()
        {
            lock (_locker)
            {
                if (this == null)
                    return;



                // Closing an instance that is not connected does nothing.
                if (!_isConnected)
                    return;

                switch (_communicationMethod)
                {
                    case 0:
                        {
                            _comConnection.Close();
                            break;
                        }

                    case 1:
                        {
                            _netConnection.Disconnect();
                            break;
                        }

                    default:
                             logger.Error($"Error disconnecting from Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                             break;
                }


                // Cleared after every branch, the error branch included, so a later Open tries
                // again.
                _isConnected = false;
            }
        }
        //-------------------------------------------------------------
        public bool CheckIfConnectedToSanyo()
        {
            lock (_locker)
            {
                if (this == null)
                    return false;

                if (!_isConnected)
                    return false;


                // Sends CR0 (Write adds the CR) and reads one reply. The result is true only if
                // the reply is exactly one of the eleven two-character codes below; an empty reply
                // from a failed read gives false.
                Write("CR0");
                string ans = Read();
                return ( ans.Equals("80") || ans.Equals("00") || ans.Equals("40") ||
                         ans.Equals("20") || ans.Equals("10") || ans.Equals("28") ||
                         ans.Equals("88") || ans.Equals("24") || ans.Equals("04") ||
                         ans.Equals("21") || ans.Equals("81"));
            }
        }
        public void Write(string command)
        {
            lock (_locker)
            {
                if (this == null)
                    return;

                if (!_isConnected)
                    return;

                // Adds a single CR unless the command already ends in one: "CR0" goes out as
                // "CR0\r", while "CR0\r" is sent unchanged.
                if (!command.EndsWith("\r"))
                    command += '\r';
                switch (_communicationMethod)
                {
                    case 0:
                        _comConnection.Write(command);
                        break;

                    case 1:
                        _netConnection.Write(command);
                        break;

                    default:
                        logger.Error($"Error writing to Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                        break;
                }
            }
        }

        public string Read()
        {
            string ret = string.Empty;

            lock (_locker)
            {
                if (this == null)
                    return ret;

                if (!_isConnected)
                    return ret;

                try {
                    switch (_communicationMethod) {
                        case 0:
                            // The serial branch reads up to the carriage return, while the TCP
                            // branch returns whatever one network read yields; the trim below
                            // removes trailing CRs in both cases.
                            ret += _comConnection.ReadTo("\r");
                            break;

                        case 1:
                            ret += _netConnection.Read();
                            break;

                        default:
                            logger.Error($"Error reading from Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                            break;
                    }
                    if (ret.EndsWith("\r"))
                        ret = ret.TrimEnd('\r');
                }
                catch (Exception) {
                    // Any exception from the underlying read is turned into an empty string.
                    // MIBELIAToSanyo records an empty reply as "ERR".
                    ret = string.Empty;                  
                }
            }

            return ret;
        }

    }
}
