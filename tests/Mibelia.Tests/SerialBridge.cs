using System;
using System.Diagnostics;
using System.IO;
using StandIns;

namespace Mibelia.Tests
{
    /// <summary>
    /// A device stand-in made a serial port: socat links a pseudo-terminal at /dev/ttyUSB9x to
    /// the stand-in's TCP port, so SerialPort.GetPortNames lists it. Dispose removes the link.
    /// Needs root (for /dev) and the ptyshim preloaded (the README's test command).
    /// </summary>
    internal sealed class SerialBridge : IDisposable
    {
        public readonly ProjectorStandIn Device;
        public readonly string Port;
        private readonly Process _socat;

        public SerialBridge(string family, string port)
        {
            Port = port;
            Device = new ProjectorStandIn(family, 0) { Serial = true };
            Device.Start();
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={port} tcp:127.0.0.1:{Device.Port}") { UseShellExecute = false });
            if (!TestFiles.Until(() => File.Exists(port), 5000))
                throw new InvalidOperationException($"socat did not create {port}");
        }

        /// <summary>
        /// Unplugs the device: the port leaves the OS list.
        /// </summary>
        public void Dispose()
        {
            if (!_socat.HasExited)
            {
                _socat.Kill();
                _socat.WaitForExit();
            }
            if (File.Exists(Port))
                File.Delete(Port);
            Device.Stop();
        }
    }
}
