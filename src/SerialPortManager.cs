using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace mibelia
{
    /// <summary>
    /// Watches the serial port names the OS offers. DiscoverSerialDevices raises Changed at once
    /// and then re-reads the names every second, raising Changed whenever the set differs from the
    /// last one read.
    /// </summary>
    internal class SerialPortManager
    {
        public event SerManagerChangedEventHandler Changed;

        private readonly object _locker = new object();
        private string[] _serialPorts = new string[0];
        // Thread pool timer: its callbacks run on background threads, so the program can exit
        private Timer _watchTimer;

        /// <summary>
        /// Port names as read at the last check
        /// </summary>
        public string[] SerialPorts
        {
            get { lock (_locker) { return _serialPorts; } }
        }

        /// <summary>
        /// Reads the port names and raises Changed before returning, then keeps watching
        /// </summary>
        public void DiscoverSerialDevices()
        {
            lock (_locker)
            {
                _serialPorts = SerialPort.GetPortNames();
            }
            FireChanged();

            lock (_locker)
            {
                if (_watchTimer == null)
                    _watchTimer = new Timer(checkPorts, null, 1000, 1000);
            }
        }

        /// <summary>
        /// Timer tick: raises Changed when a port was plugged in or out
        /// </summary>
        private void checkPorts(object state)
        {
            lock (_locker)
            {
                string[] ports = SerialPort.GetPortNames();
                if (new HashSet<string>(ports).SetEquals(_serialPorts))
                    return;
                _serialPorts = ports;
            }
            FireChanged();
        }

        private void FireChanged()
        {
            // Check if anyone is listening and invoke event.
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }
}
