using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using mibelia.LogBase;
using mibelia.ViewModels;
using Timer = System.Timers.Timer;

namespace mibelia
{
    /// <summary>
    /// UDP/OSC server for the Snake application. A request is an OSC message whose string
    /// argument is the path of an image; the image is shown in the Snake view and, after OK,
    /// the corners of NewSnake go back to the sender as int32 arguments (x0, y0, x1, y1, ...).
    /// </summary>
    public class MIBELIASnakeServer
    {
        public SnakeViewModel snakeViewModel;

        private readonly object _locker = new object();
        private readonly Logger _logger = new Logger();
        private readonly Timer _timer = new Timer(50.0);
        private UdpClient _udpClient;
        private bool _busy;

        public MIBELIASnakeServer()
        {
            _timer.Elapsed += OnTimerElapsed;
        }

        public bool CreateServer(string ip, int port)
        {
            try
            {
                // "0.0.0.0" parses to IPAddress.Any, i.e. every address
                _udpClient = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), port));
                return true;
            }
            catch (Exception ex)
            {
                _logger.Info($"Snake server cannot open UDP {ip}:{port}: {ex.Message}\n");
                return false;
            }
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
            lock (_locker)
            {
                _udpClient?.Close();
                _udpClient = null;
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Only one request at a time: the handler waits for OK
            lock (_locker)
            {
                if (_busy || _udpClient == null || _udpClient.Available == 0) return;
                _busy = true;
            }
            try
            {
                HandleRequest();
            }
            catch (Exception ex)
            {
                _logger.Info($"Snake server: {ex.Message}\n");
            }
            finally
            {
                lock (_locker)
                {
                    _busy = false;
                }
            }
        }

        private void HandleRequest()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] request = _udpClient.Receive(ref remote);

            int offset = 0;
            string address = ReadString(request, ref offset);
            string typeTags = ReadString(request, ref offset);
            if (!typeTags.StartsWith(",s"))
            {
                _logger.Info($"Snake server: ignoring {address} {typeTags} from {remote}\n");
                return;
            }
            string imagePath = ReadString(request, ref offset);
            _logger.Info($"Snake server: {address} {imagePath} from {remote}\n");

            // Join before the image is shown, so that the OK click always finds two participants
            // (this thread and the click) and waits for this thread
            snakeViewModel.SnakeBarrier.AddParticipants(2);
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    snakeViewModel.SnakeImagePath = imagePath;
                    // A path that keeps its points ("VRWall") can confirm them at once; for a new
                    // image an empty list makes the view model seed its corners and enable OK
                    if (imagePath.Contains("VRWall"))
                        snakeViewModel.ButtonEnabled = true;
                    else
                        snakeViewModel.SnakePoints = new PointCollection();
                });
                snakeViewModel.SnakeBarrier.SignalAndWait();
            }
            finally
            {
                snakeViewModel.SnakeBarrier.RemoveParticipants(2);
            }

            // OK has filled NewSnake: answer with its corners
            MemoryStream reply = new MemoryStream();
            WriteString(reply, address);
            WriteString(reply, "," + new string('i', 2 * snakeViewModel.NewSnake.Points.Count));
            foreach (var point in snakeViewModel.NewSnake.Points)
            {
                WriteInt(reply, point.X);
                WriteInt(reply, point.Y);
            }
            _udpClient.Send(reply.ToArray(), (int)reply.Length, remote);
            _logger.Info($"Snake server: sent {snakeViewModel.NewSnake.Points.Count} points to {remote}\n");
        }

        /// <summary>
        /// OSC string: ASCII, NUL terminated, padded with NULs to a multiple of 4 bytes
        /// </summary>
        private static string ReadString(byte[] data, ref int offset)
        {
            int end = Array.IndexOf(data, (byte)0, offset);
            if (end < 0) throw new FormatException("OSC string without NUL");
            string text = Encoding.UTF8.GetString(data, offset, end - offset);
            offset = (end + 4) & ~3;
            return text;
        }

        private static void WriteString(MemoryStream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(new byte[4 - bytes.Length % 4], 0, 4 - bytes.Length % 4);
        }

        /// <summary>
        /// OSC int32: big-endian
        /// </summary>
        private static void WriteInt(MemoryStream stream, int value)
        {
            stream.WriteByte((byte)(value >> 24));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }
    }
}
