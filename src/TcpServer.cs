using mibelia.LogBase;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace mibelia
{
    /// <summary>
    /// TCP server for the commands of the presentation software. Every accepted client gets its
    /// own clone of the prototype handler and its own background thread.
    /// </summary>
    public class TcpServer
    {
        private readonly TcpConnectionHandler _prototype;
        private readonly string _ip;
        private readonly int _port;
        private readonly int _maxConnections;
        private readonly processCommandDelegate _processFunc;
        private readonly getAnswersDelegate _getAnswersFunc;
        private readonly Logger _logger;

        private readonly object _locker = new object();
        private TcpListener _listener;
        private int _connectionCount;

        private IPAddress _localIPAddress;
        private int _localPort;

        /// <summary>
        /// Ctor; nothing is bound before Start.
        /// </summary>
        public TcpServer(TcpConnectionHandler prototype, string ip, int port, int maxConnections,
            processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, Logger logger)
        {
            _prototype = prototype;
            _ip = ip;
            _port = port;
            _maxConnections = maxConnections;
            _processFunc = processFunc;
            _getAnswersFunc = getAnswersFunc;
            _logger = logger;
            _localPort = port;
        }

        /// <summary>
        /// The bound address; null before a successful Start.
        /// </summary>
        public IPAddress LocalIPAddress
        {
            get { lock (_locker) { return _localIPAddress; } }
        }

        /// <summary>
        /// The bound port; the configured port before a successful Start.
        /// </summary>
        public int LocalPort
        {
            get { lock (_locker) { return _localPort; } }
        }

        /// <summary>
        /// Binds ip:port ("0.0.0.0" is every address) and accepts clients on a background thread.
        /// Returns false, after logging the reason, if the address is invalid or cannot be bound.
        /// </summary>
        public bool Start()
        {
            lock (_locker)
            {
                IPAddress address;
                if (!IPAddress.TryParse(_ip, out address))
                {
                    _logger.Info($"TCP server: '{_ip}' is not a valid IP address.\n");
                    return false;
                }

                try
                {
                    _listener = new TcpListener(address, _port);
                    _listener.Start();
                }
                catch (Exception e)
                {
                    _listener = null;
                    _logger.Info($"TCP server is unable to listen on {_ip}:{_port} --> {e.Message}\n");
                    return false;
                }

                IPEndPoint endPoint = (IPEndPoint)_listener.LocalEndpoint;
                _localIPAddress = endPoint.Address;
                _localPort = endPoint.Port;

                Thread acceptThread = new Thread(AcceptLoop);
                acceptThread.IsBackground = true;
                acceptThread.Start();
                return true;
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException e)
                {
                    // A failed accept concerns only that client.
                    _logger.Info($"TCP server {LocalIPAddress}:{LocalPort} failed to accept a client --> {e.Message}\n");
                    continue;
                }

                lock (_locker)
                {
                    if (_connectionCount >= _maxConnections)
                    {
                        _logger.Info($"TCP server {_localIPAddress}:{_localPort} refused a client: {_maxConnections} clients are connected.\n");
                        client.Close();
                        continue;
                    }
                    _connectionCount++;
                }

                TCPConnectionState conn = new TCPConnectionState(this, client);
                Thread clientThread = new Thread(() => ServeClient(conn));
                clientThread.IsBackground = true;
                clientThread.Start();
            }
        }

        /// <summary>
        /// Runs one client from accept to drop. A handler exception ends only this client.
        /// </summary>
        private void ServeClient(TCPConnectionState conn)
        {
            TcpConnectionHandler handler = null;
            try
            {
                handler = (TcpConnectionHandler)_prototype.Clone();
                handler.OnAcceptConnection(conn);
                while (conn.WaitForData())
                    handler.OnReceiveData(conn, _processFunc, _getAnswersFunc, _logger);
            }
            catch (Exception e)
            {
                _logger.Info($"TCP server {LocalIPAddress}:{LocalPort} dropped a client after a handler error --> {e.Message}\n");
            }

            if (handler != null)
            {
                try
                {
                    handler.OnDropConnection(conn);
                }
                catch (Exception e)
                {
                    _logger.Info($"TCP server {LocalIPAddress}:{LocalPort}: error while dropping a client --> {e.Message}\n");
                }
            }

            conn.Close();
            lock (_locker)
            {
                _connectionCount--;
            }
        }
    }

    /// <summary>
    /// One connected client as seen by its handler. Used only on the client's own thread.
    /// </summary>
    public class TCPConnectionState
    {
        /// <summary>
        /// The server this client belongs to
        /// </summary>
        public TcpServer _server;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private bool _ended;

        internal TCPConnectionState(TcpServer server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        /// <summary>
        /// Number of received bytes that can be read without blocking; 0 after EndConnection.
        /// </summary>
        public int AvailableData
        {
            get { return _ended ? 0 : _client.Available; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        public void WriteByte(byte value)
        {
            _stream.WriteByte(value);
        }

        /// <summary>
        /// Asks the server to drop this client once the running OnReceiveData returns.
        /// </summary>
        public void EndConnection()
        {
            _ended = true;
        }

        /// <summary>
        /// Blocks until data waits (true) or the client closed or EndConnection was called (false).
        /// </summary>
        internal bool WaitForData()
        {
            // A socket that turns readable with nothing to read was closed by the client.
            return !_ended && _client.Client.Poll(-1, SelectMode.SelectRead) && _client.Available > 0;
        }

        internal void Close()
        {
            _client.Close();
        }
    }
}
