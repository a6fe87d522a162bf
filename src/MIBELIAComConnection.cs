using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace mibelia
{
    /// <summary>
    /// RS-232 link to one device. The constructor does not open the port; reads and writes time
    /// out after the given timeout. The check...Connection probes open the port, ask, read the
    /// answer and close the port again, and set the matching Is...Connection flag.
    /// </summary>
    public class MIBELIAComConnection
    {
        /// <summary>
        /// Status codes a Sanyo/Panasonic/Canon projector answers to "CR0", as listed in
        /// MIBELIASanyoConnection.CheckIfConnectedToSanyo
        /// </summary>
        private static readonly string[] _sanyoStatusCodes =
            { "80", "00", "40", "20", "10", "28", "88", "24", "04", "21", "81" };

        private readonly SerialPort _serialPort;
        private readonly object _locker = new object();

        #region Probe results
        public bool IsAVRConnection { get; private set; }
        public bool IsSanyoConnection { get; private set; }
        public bool IsSeemileConnection { get; private set; }
        public bool IsViewsonicConnection { get; private set; }
        public bool IsVivitekConnection { get; private set; }
        #endregion

        /// <summary>
        /// Name of the serial port
        /// </summary>
        public string port
        {
            get { return _serialPort.PortName; }
        }

        public MIBELIAComConnection(string port, int baudrate, int timeoutMs, Parity parity, int dataBits, StopBits stopBits)
        {
            _serialPort = new SerialPort(port, baudrate, parity, dataBits, stopBits);
            _serialPort.ReadTimeout = timeoutMs;
            _serialPort.WriteTimeout = timeoutMs;
        }

        /// <summary>
        /// Opens the port; does nothing when it is already open
        /// </summary>
        public void Open()
        {
            lock (_locker)
            {
                if (!_serialPort.IsOpen)
                    _serialPort.Open();
            }
        }

        public void Close()
        {
            lock (_locker)
            {
                _serialPort.Close();
            }
        }

        public void Write(string text)
        {
            _serialPort.Write(text);
        }

        public void Write(byte[] data)
        {
            _serialPort.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Writes the text followed by "\n"
        /// </summary>
        public void WriteLine(string text)
        {
            _serialPort.WriteLine(text);
        }

        public bool DataAvailable()
        {
            lock (_locker)
            {
                return _serialPort.IsOpen && _serialPort.BytesToRead > 0;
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
                while (_serialPort.IsOpen && _serialPort.BytesToRead > 0)
                {
                    byte[] buffer = new byte[_serialPort.BytesToRead];
                    int count = _serialPort.Read(buffer, 0, buffer.Length);
                    for (int i = 0; i < count; i++)
                        data.Add(buffer[i]);
                }
                return data.ToArray();
            }
        }

        /// <summary>
        /// Reads up to "\n"; throws a TimeoutException when no line arrives in time
        /// </summary>
        public string ReadLine()
        {
            return _serialPort.ReadLine();
        }

        /// <summary>
        /// Reads up to the given text; throws a TimeoutException when it does not arrive in time
        /// </summary>
        public string ReadTo(string value)
        {
            return _serialPort.ReadTo(value);
        }

        #region Probes
        /// <summary>
        /// Sends "get ID" as MIBELIAToAVR sends commands; any answer line means an AVR
        /// </summary>
        public void checkForAVRConnection()
        {
            IsAVRConnection = probe(() =>
            {
                WriteLine("get ID" + '\r');
                ReadLine();
                return true;
            });
        }

        /// <summary>
        /// Sends "CR0" as MIBELIASanyoConnection writes commands; a Sanyo answers a status code
        /// </summary>
        public void checkForSanyoConnection()
        {
            IsSanyoConnection = probe(() =>
            {
                Write("CR0" + '\r');
                return Array.IndexOf(_sanyoStatusCodes, ReadTo("\r")) >= 0;
            });
        }

        /// <summary>
        /// Sends the already framed power query; the answer must name the power state
        /// </summary>
        public void checkForSeemileConnection(string powerQuery)
        {
            IsSeemileConnection = askForPowerState(powerQuery);
        }

        /// <summary>
        /// Sends the power query as a ViewSonic binary read frame; a read response starts 0x05 0x14
        /// </summary>
        public void checkForViewsonicConnection(string powerQuery)
        {
            IsViewsonicConnection = probe(() =>
            {
                byte[] frame = new MIBELIAViewsonicCMDs().ToHexCommand(powerQuery);
                if (frame == null)
                    return false;

                Write(frame);
                return answerFits(a => a.Length >= 2 && a[0] == 0x05 && a[1] == 0x14);
            });
        }

        /// <summary>
        /// Sends the power query in the "!" framing; checked like Seemile
        /// </summary>
        public void checkForVivitekConnection()
        {
            IsVivitekConnection = askForPowerState("pow=?!");
        }

        /// <summary>
        /// Writes the query; true when an answer containing "pow" (any case) arrives in time
        /// </summary>
        private bool askForPowerState(string query)
        {
            return probe(() =>
            {
                Write(query);
                return answerFits(a => Encoding.ASCII.GetString(a).IndexOf("pow", StringComparison.OrdinalIgnoreCase) >= 0);
            });
        }

        /// <summary>
        /// Opens the port, runs the question and answer check and closes the port again. Any
        /// exception (port busy or gone, no answer in time) means "not this device".
        /// </summary>
        private bool probe(Func<bool> askAndCheck)
        {
            bool found = false;
            try
            {
                Open();
                found = askAndCheck();
            }
            catch (Exception)
            {
            }

            try
            {
                Close();
            }
            catch (Exception)
            {
            }
            return found;
        }

        /// <summary>
        /// Collects the bytes that arrive until they fit or the read timeout has passed, whatever
        /// the terminator
        /// </summary>
        private bool answerFits(Func<byte[], bool> fits)
        {
            List<byte> answer = new List<byte>();
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                if (DataAvailable())
                {
                    answer.AddRange(ReadBytes());
                    if (fits(answer.ToArray()))
                        return true;
                }

                if (watch.ElapsedMilliseconds >= _serialPort.ReadTimeout)
                    return false;
                Thread.Sleep(10);
            }
        }
        #endregion
    }
}
