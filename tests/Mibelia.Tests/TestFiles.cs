using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The serial tests use fixed /dev/ttyUSB9x names and every test binds ports: run them one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mibelia.Tests
{
    /// <summary>
    /// Configuration files, free ports, waiting and a proxy client for the tests.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// One logger for all tests: each Logger keeps a pool thread for itself.
        /// </summary>
        public static readonly mibelia.LogBase.Logger Log = new mibelia.LogBase.Logger();

        public static string WriteConfig(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to the given time for the condition; true when it became true.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Sends the bytes to the proxy on 127.0.0.1:port and returns what comes back until the
        /// "\n\r" that ends a reply, or the text so far after the given time.
        /// </summary>
        public static string SendToProxy(int port, byte[] data, int milliseconds = 10000)
        {
            return SendToProxy(port, new[] { data }, milliseconds);
        }

        /// <summary>
        /// As above, with a pause between the parts, so that each arrives in a read of its own.
        /// </summary>
        private static string SendToProxy(int port, byte[][] parts, int milliseconds)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0)
                        Thread.Sleep(300);
                    stream.Write(parts[i], 0, parts[i].Length);
                }
                StringBuilder reply = new StringBuilder();
                Until(() =>
                {
                    while (stream.DataAvailable)
                        reply.Append((char)stream.ReadByte());
                    return reply.ToString().EndsWith("\n\r");
                }, milliseconds);
                return reply.ToString();
            }
        }

        public static string SendToProxy(int port, params string[] parts)
        {
            return SendToProxy(port, Array.ConvertAll(parts, Encoding.ASCII.GetBytes), 10000);
        }
    }
}
