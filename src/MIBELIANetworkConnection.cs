using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace mibelia
{
    /// <summary>
    /// TCP link to one projector. The constructor does not connect; Connect never throws, so
    /// callers check isConnected(). After Disconnect the object can Connect again.
    /// </summary>
    public class MIBELIANetworkConnection
    {
        private readonly string _ip;
        private readonly int _port;
        private readonly int _readTimeout;

        private TcpClient _client;
        private NetworkStream _stream;
        private Stopwatch _stopWatch;
        private readonly object _locker = new object();

        public MIBELIANetworkConnection(string ip, int port, int readTimeoutMs)
        {
            _ip = ip;
            _port = port;
            _readTimeout = readTimeoutMs;
        }

        /// <summary>
        /// Tries to connect up to the given number of times; a failure leaves it disconnected
        /// </summary>
        public void Connect(int tries)
        {
            lock (_locker)
            {
                for (int i = 0; i < tries && _stream == null; i++)
                {
                    TcpClient client = new TcpClient();
                    try
                    {
                        client.Connect(_ip, _port);
                        _client = client;
                        _stream = client.GetStream();
                    }
                    catch (Exception)
                    {
                        client.Close();
                    }
                }
            }
        }

        public bool isConnected()
        {
            lock (_locker)
            {
                return _client != null && _client.Connected;
            }
        }

        public void Disconnect()
        {
            lock (_locker)
            {
                if (_stream != null)
                    _stream.Close();
                if (_client != null)
                    _client.Close();
                _stream = null;
                _client = null;
            }
        }

        /// <summary>
        /// Sends the text as ASCII
        /// </summary>
        public void Write(string text)
        {
            Write(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// Sends the bytes; does nothing when not connected
        /// </summary>
        public void Write(byte[] data)
        {
            lock (_locker)
            {
                if (_stream == null)
                    return;
                _stream.Write(data, 0, data.Length);
            }
        }

        public bool DataAvailable()
        {
            lock (_locker)
            {
                return _stream != null && _stream.DataAvailable;
            }
        }

        /// <summary>
        /// Returns the bytes that have arrived, without waiting (empty when none)
        /// </summary>
        public byte[] ReadBytes()
        {
            lock (_locker)
            {
                List<byte> data = new List<byte>();
                byte[] buffer = new byte[1024];
                while (_stream != null && _stream.DataAvailable)
                {
                    int count = _stream.Read(buffer, 0, buffer.Length);
                    if (count <= 0)
                        break;
                    for (int i = 0; i < count; i++)
                        data.Add(buffer[i]);
                }
                return data.ToArray();
            }
        }

        /// <summary>
        /// Waits up to the read timeout for data and returns the ASCII text that has arrived by
        /// then, or "timeout" when nothing did
        /// </summary>
        public string Read()
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!DataAvailable())
            {
                if (watch.ElapsedMilliseconds >= _readTimeout)
                    return "timeout";
                Thread.Sleep(10);
            }
            return Encoding.ASCII.GetString(ReadBytes());
        }

        /// <summary>
        /// Kept for timing; nothing reads it here
        /// </summary>
        public void SetStopWatch(Stopwatch stopwatch)
        {
            _stopWatch = stopwatch;
        }
    }
}
