// ProjectorStandIn: a stand-in for the projector and AVR (Arduino) devices MIBELIA drives, for tests
// and trials. It plays one device of a family on 127.0.0.1:<port> over TCP (socat turns it into a
// serial device) and answers every command from the state it keeps; one state is shared by all
// connections. Usage: mono ProjectorStandIn.exe <family> <port>, or new ProjectorStandIn(family, port)
// in-process (port 0 picks a free one: read Port after Start()).
//
// Wire behaviour (the answers to one received chunk go out in one write):
//   benq      "*key=?#" answers "*KEY=VALUE#\r\n"; "*key=value#" sets the key and answers
//             "*KEY=VALUE#\r\n" with the new value ("+"/"-" step a number within 0..100). An unknown
//             key, a bad number, "+"/"-" on a word or no "=" answers "*Illegal format#\r\n". Text
//             outside "*...#" (CR/LF, garbage) is dropped without an answer.
//   seemile   as benq, and also "key=?!" / "key=value!", answered "key=value!\r\n" (lower case).
//   sanyo     on connect "PASSWORD:\r"; the PIN line "0000" answers "Hello\r" (another line: the
//             prompt again); with Serial set, no PIN is asked (RS-232); then commands end at CR, LF or "!", empty ones are ignored: C00 (on)
//             and C01 (off) answer "000\r", CR0 answers "00\r" (on) or "80\r" (standby), others "?\r".
//   viewsonic binary frames: write 06 14 00 04 00 34 C2 C3 DD CK answers 03 14 00 00 00 14; read
//             07 14 00 05 00 34 00 00 C2 C3 CK answers 05 14 00 03 00 00 00 VV CK (VV = 0 when never
//             set). Power (11 00) is kept in read form: pow=on (DD 00) reads 01, pow=off (DD 01)
//             reads 00. A bad checksum or a byte that cannot start a frame gets no answer.
//   avr       text lines ending at CR or LF, or at a 200 ms pause (as Arduino's readStringUntil on
//             its timeout); each non-empty line gets one answer line ending "\r\n": "get ID" the id,
//             "LAMP on|off|status" and "LED on|off|status" the state ("LAMP on"), others "ERR".
// A command split over reads must be complete within 200 ms: a pause drops an unfinished command
// (the AVR answers it as a line instead), so garbage from a probe cannot spoil the next command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
    public class ProjectorStandIn
    {
        // A pause this long without bytes ends an AVR line and drops any other unfinished command.
        public const int PauseMs = 200;

        private static readonly Encoding _latin1 = Encoding.GetEncoding(28591);
        // ViewSonic function codes whose data byte steps the value (01 up, 00 down).
        private static readonly string[] _viewsonicSteps = { "1203", "1202", "120E", "1212", "1211" };

        private readonly string _family;
        private readonly int _requestedPort;
        private readonly Dictionary<string, string> _state = new Dictionary<string, string>();
        private readonly object _lock = new object();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private volatile bool _running;

        public ProjectorStandIn(string family, int port)
        {
            _family = (family ?? string.Empty).ToLowerInvariant();
            _requestedPort = port;
            switch (_family)
            {
                case "benq":
                case "seemile":
                    Seed("pow=off blank=off 3d=off appmod=preset bri=50 con=50 sharp=8 saturation=50 hue=50 "
                        + "color=50 tint=50 gain=50 rgain=50 ggain=50 bgain=50 white=50 gamma=2.2 ct=normal bc=on "
                        + "sour=hdmi lampm=lnor lampcustom=100 qas=off vol=5 mute=off modelname=standin");
                    break;
                case "sanyo":
                    Seed("pow=off pin=0000");
                    break;
                case "viewsonic":
                    // Power (11 00) is kept in read form: 01 = on, 00 = off. The steps start at 50 (0x32).
                    Seed("1100=00 1203=32 1202=32 120E=32 1212=32 1211=32");
                    break;
                case "avr":
                    Seed("lamp=off led=off");
                    _state["id"] = "AVR 1";
                    break;
                default:
                    throw new ArgumentException("family must be benq, seemile, sanyo, viewsonic or avr");
            }
        }

        public string Family { get { return _family; } }

        /// <summary>The bound port (the requested one, or the one the system chose for port 0).</summary>
        public int Port { get; private set; }

        /// <summary>Print each command and answer to the console.</summary>
        public bool Verbose { get; set; }

        /// <summary>Played over a serial line: a Sanyo then asks for no PIN.</summary>
        public bool Serial { get; set; }

        /// <summary>Kept state: benq/seemile keys as sent ("pow", "3d", ...), sanyo "pow", viewsonic
        /// the function bytes in hex ("1100" -> "01"), avr "id", "lamp", "led".</summary>
        public string Get(string key)
        {
            lock (_lock)
            {
                string value;
                bool found = _state.TryGetValue(key.ToLowerInvariant(), out value)
                    || _state.TryGetValue(key.ToUpperInvariant(), out value);
                return found ? value : null;
            }
        }

        /// <summary>Power (for the AVR: the lamp) as the device reports it.</summary>
        public bool PowerOn
        {
            get
            {
                if (_family == "viewsonic") return Get("1100") == "01";
                if (_family == "avr") return Get("lamp") == "on";
                return Get("pow") == "on";
            }
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "standin-accept" }.Start();
        }

        public void Stop()
        {
            _running = false;
            try
            {
                _listener?.Stop();
            }
            catch (SocketException)
            {
            }
            lock (_clients)
            {
                foreach (TcpClient c in _clients) c.Close();
                _clients.Clear();
            }
        }

        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("usage: mono ProjectorStandIn.exe <family> <port>");
                Console.Error.WriteLine("family: benq, seemile, sanyo, viewsonic or avr");
                return 2;
            }
            var standIn = new ProjectorStandIn(args[0], port) { Verbose = true };
            standIn.Start();
            Console.WriteLine($"{standIn.Family} stand-in listening on 127.0.0.1:{standIn.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private void Seed(string pairs)
        {
            foreach (string pair in pairs.Split(' '))
            {
                string[] kv = pair.Split('=');
                _state[kv[0]] = kv[1];
            }
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break; // Stop() closed the listener
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "standin-client" }.Start();
            }
        }

        // Bytes received but not yet used, and whether the Sanyo PIN was given, per connection.
        private class Session
        {
            public readonly List<byte> Pending = new List<byte>();
            public bool PinAccepted;
        }

        private void Serve(TcpClient client)
        {
            var session = new Session { PinAccepted = _family != "sanyo" || Serial };
            var buffer = new byte[1024];
            try
            {
                NetworkStream stream = client.GetStream();
                if (!session.PinAccepted) Send(stream, _latin1.GetBytes("PASSWORD:\r"));
                while (_running)
                {
                    if (!client.Client.Poll(PauseMs * 1000, SelectMode.SelectRead))
                    {
                        if (session.Pending.Count > 0) Send(stream, OnPause(session));
                        continue;
                    }
                    int n = stream.Read(buffer, 0, buffer.Length);
                    if (n <= 0) break;
                    session.Pending.AddRange(buffer.Take(n));
                    Send(stream, _family == "viewsonic" ? ViewsonicFrames(session) : TextCommands(session));
                }
            }
            catch (Exception)
            {
                // The client went away or Stop() closed it.
            }
            finally
            {
                lock (_clients)
                {
                    _clients.Remove(client);
                }
                client.Close();
            }
        }

        private void Send(NetworkStream stream, byte[] answer)
        {
            if (answer.Length > 0) stream.Write(answer, 0, answer.Length);
        }

        private void Log(string command, string answer)
        {
            if (Verbose) Console.WriteLine($"{_family}: {Show(command)} -> {Show(answer)}");
        }

        private static string Show(string s)
        {
            return string.Concat(s.Select(c => c >= ' ' && c < 127 ? c.ToString() : $"<{(int)c:X2}>"));
        }

        // A pause ends an AVR line (as Arduino's readStringUntil does on its timeout); the other
        // families drop an unfinished command, so garbage from a probe cannot spoil the next one.
        private byte[] OnPause(Session session)
        {
            string line = _latin1.GetString(session.Pending.ToArray());
            session.Pending.Clear();
            return _family == "avr" ? _latin1.GetBytes(Answer(line)) : new byte[0];
        }

        // Splits the pending text into complete commands, answers them and keeps the remainder.
        private byte[] TextCommands(Session session)
        {
            string text = _latin1.GetString(session.Pending.ToArray());
            var answers = new StringBuilder();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool lineEnd = c == '\r' || c == '\n';
                if (_family == "benq" || _family == "seemile")
                {
                    if (lineEnd)
                    {
                        start = i + 1; // text outside a frame is dropped
                    }
                    else if (c == '#' || (c == '!' && _family == "seemile"))
                    {
                        string token = text.Substring(start, i - start);
                        int star = token.LastIndexOf('*');
                        start = i + 1;
                        if (c == '#' && star < 0) continue;
                        if (c == '#') answers.Append(Answer(token.Substring(star + 1), true));
                        else answers.Append(Answer(token.TrimStart('*'), false));
                    }
                }
                else if (lineEnd || (c == '!' && _family != "avr"))
                {
                    string line = text.Substring(start, i - start);
                    start = i + 1;
                    if (line.Length == 0) continue;
                    if (session.PinAccepted) answers.Append(Answer(line));
                    else answers.Append(PinAnswer(session, line));
                }
            }
            session.Pending.RemoveRange(0, start);
            if (session.Pending.Count > 256) session.Pending.Clear();
            return _latin1.GetBytes(answers.ToString());
        }

        private string PinAnswer(Session session, string line)
        {
            session.PinAccepted = line.Trim() == Get("pin");
            string answer = session.PinAccepted ? "Hello\r" : "PASSWORD:\r";
            Log(line, answer);
            return answer;
        }

        // BenQ / Seemile: one "key=value" command, in the "*...#" framing or the "...!" framing.
        private string Answer(string command, bool starFraming)
        {
            string cmd = command.Trim().ToLowerInvariant();
            int eq = cmd.IndexOf('=');
            string answer = "*Illegal format#\r\n";
            lock (_lock)
            {
                string key = eq > 0 ? cmd.Substring(0, eq).Trim() : string.Empty;
                string value = eq > 0 ? cmd.Substring(eq + 1).Trim() : string.Empty;
                string old;
                int number = 0;
                bool numeric = _state.TryGetValue(key, out old) && int.TryParse(old, out number);
                bool valid = old != null && value.Length > 0;
                if (valid && value != "?")
                {
                    bool step = value == "+" || value == "-";
                    if (numeric && step) value = Step(number, value == "+").ToString(CultureInfo.InvariantCulture);
                    else if (step || (numeric && !int.TryParse(value, out number))) valid = false;
                    if (valid) _state[key] = value;
                }
                if (valid)
                {
                    answer = starFraming
                        ? $"*{key.ToUpperInvariant()}={_state[key].ToUpperInvariant()}#\r\n"
                        : $"{key}={_state[key]}!\r\n";
                }
            }
            Log(command, answer);
            return answer;
        }

        // Sanyo and AVR: one line (CR, LF, "!" or a pause already removed).
        private string Answer(string line)
        {
            string answer;
            lock (_lock)
            {
                if (_family == "avr") answer = AvrAnswer(line.Trim()) + "\r\n";
                else answer = SanyoAnswer(line.Trim().ToUpperInvariant()) + "\r";
            }
            Log(line, answer);
            return answer;
        }

        private string SanyoAnswer(string command)
        {
            switch (command)
            {
                case "C00": _state["pow"] = "on"; return "000";
                case "C01": _state["pow"] = "off"; return "000";
                case "CR0": return _state["pow"] == "on" ? "00" : "80";
                default: return "?";
            }
        }

        private string AvrAnswer(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 2)
                return "ERR";
            string first = words[0].ToUpperInvariant();
            string second = words[1].ToUpperInvariant();
            if (first == "GET" && second == "ID")
                return _state["id"];
            if ((first != "LAMP" && first != "LED") || (second != "ON" && second != "OFF" && second != "STATUS"))
                return "ERR";
            string key = first.ToLowerInvariant();
            if (second != "STATUS")
                _state[key] = second.ToLowerInvariant();
            return first + " " + _state[key];
        }

        // ViewSonic: takes whole frames off the front of the pending bytes; a byte that cannot start
        // a frame, and a frame with a wrong checksum, are dropped without an answer.
        private byte[] ViewsonicFrames(Session session)
        {
            var answers = new List<byte>();
            List<byte> p = session.Pending;
            while (p.Count > 0)
            {
                if ((p[0] != 0x06 && p[0] != 0x07) || (p.Count > 1 && p[1] != 0x14) || (p.Count > 2 && p[2] != 0x00)
                    || (p.Count > 3 && (p[3] < 4 || p[3] > 5)))
                {
                    p.RemoveAt(0);
                    continue;
                }
                if (p.Count < 4 || p.Count < p[3] + 6) break;
                byte[] frame = p.Take(p[3] + 6).ToArray();
                p.RemoveRange(0, frame.Length);
                if (Checksum(frame, frame.Length - 1) != frame[frame.Length - 1] || frame[5] != 0x34) continue;
                byte[] answer = ViewsonicAnswer(frame);
                Log(BitConverter.ToString(frame), BitConverter.ToString(answer));
                answers.AddRange(answer);
            }
            return answers.ToArray();
        }

        private byte[] ViewsonicAnswer(byte[] frame)
        {
            byte[] ack = { 0x03, 0x14, 0x00, 0x00, 0x00, 0x14 };
            lock (_lock)
            {
                if (frame[0] == 0x07 && frame[3] == 5)
                {
                    string value;
                    bool kept = _state.TryGetValue($"{frame[8]:X2}{frame[9]:X2}", out value);
                    byte vv = kept ? byte.Parse(value, NumberStyles.HexNumber) : (byte)0; // never set: 0
                    byte[] reply = { 0x05, 0x14, 0x00, 0x03, 0x00, 0x00, 0x00, vv, 0x00 };
                    reply[8] = Checksum(reply, 8);
                    return reply;
                }
                if (frame[0] != 0x06 || frame[3] != 4) return new byte[0];
                string key = $"{frame[6]:X2}{frame[7]:X2}";
                int old = _state.ContainsKey(key) ? int.Parse(_state[key], NumberStyles.HexNumber) : 0;
                int data = frame[8];
                int now;
                if (key == "1100")
                {
                    now = data == 0 ? 1 : 0; // pow=on writes 00 and reads back 01; pow=off writes 01, reads 00
                }
                else if (_viewsonicSteps.Contains(key))
                {
                    now = Step(old, data != 0);
                }
                else
                {
                    now = data;
                }
                _state[key] = now.ToString("X2");
                return ack;
            }
        }

        // One step up or down, kept within 0..100.
        private static int Step(int value, bool up)
        {
            return Math.Max(0, Math.Min(100, value + (up ? 1 : -1)));
        }

        // Low 8 bits of the sum of every byte after the first, up to (not including) index end.
        private static byte Checksum(byte[] frame, int end)
        {
            int sum = 0;
            for (int i = 1; i < end; i++) sum += frame[i];
            return (byte)sum;
        }
    }
}
