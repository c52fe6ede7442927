/*
 * Keeps at most one open serial port, swapped under a lock so that Connect, Disconnect and the
 * background reader agree on which port is current. Connect closes any earlier port, opens the new
 * one and starts a long-running reader that decodes bytes, splits them into lines and raises
 * QrReceived on that reader's thread. TryAutoConnect tries candidate ports through Connect. A
 * failing reader raises ScannerError only while its port is still the current one.
 */
using System.IO;
using System.IO.Ports;
using System.Text;

namespace ZalreFen.Services
{
    /// <summary>
    /// Serial barcode scanner: each line it sends (CR and/or LF ended) is one code. A read or port
    /// error closes the port and raises ScannerError, so that IsOpen turns false and the caller can
    /// reconnect.
    /// </summary>
    public sealed class ScannerService : IDisposable
    {
        /// <summary>
        /// Guards only the _port reference; opening, reading and disposing happen outside it.
        /// </summary>
        private readonly object _sync = new object();
        private SerialPort? _port;

        public event Action<string>? QrReceived;
        public event Action<string>? ScannerError;

        public bool IsOpen
        {
            get { lock (_sync) return _port?.IsOpen == true; }
        }

        public static string[] ListPorts()
        {
            var ports = SerialPort.GetPortNames();
            Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
            return ports;
        }

        public void Connect(string port, int baudRate)
        {
            // Closes the old port first, so a failed open leaves no port open and IsOpen false.
            Disconnect();

            var serial = new SerialPort(port, baudRate);
            try
            {
                serial.Open();
            }
            catch
            {
                // The port never became current, so it is disposed here and the open error goes on
                // to the caller.
                serial.Dispose();
                throw;
            }
            lock (_sync) _port = serial;

            Logger.Info($"Scanner port {port} opened @ {baudRate}");
            // LongRunning hints that the blocking read should get its own thread rather than hold
            // a pool thread; the task is not awaited, so ReadLoop handles its own errors.
            _ = Task.Factory.StartNew(() => ReadLoop(serial), TaskCreationOptions.LongRunning);
        }

        public void Disconnect()
        {
            SerialPort? port;
            lock (_sync)
            {
                // Taking the port out under the lock makes the reader's identity check fail, so
                // that reader ends quietly once the port is disposed.
                port = _port;
                _port = null;
            }
            Close(port);
        }

        public void Dispose() => Disconnect();

        /// <summary>
        /// Tries the preferred port first, then every other listed port; the first that opens
        /// wins. With no port to try, error is empty; otherwise it holds the last failure.
        /// </summary>
        public bool TryAutoConnect(string? preferredPort, int baudRate, out string? usedPort, out string? error)
        {
            usedPort = null;
            error = "";

            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(preferredPort))
                candidates.Add(preferredPort.Trim());
            // Ports equal to the preferred one, ignoring case, are skipped; e.g. preferred com3
            // with listed COM1 and COM3 gives com3, then COM1.
            candidates.AddRange(ListPorts().Where(p => !candidates.Contains(p, StringComparer.OrdinalIgnoreCase)));

            foreach (var candidate in candidates)
            {
                try
                {
                    Connect(candidate, baudRate);
                    usedPort = candidate;
                    error = null;
                    return true;
                }
                catch (Exception ex)
                {
                    // Each failure overwrites the last; e.g. if COM1 and then COM3 fail, error
                    // ends as COM3 with its message.
                    error = $"{candidate}: {ex.Message}";
                }
            }
            return false;
        }

        private void ReadLoop(SerialPort serial)
        {
            var decoder = serial.Encoding.GetDecoder();
            var bytes = new byte[256];
            // Sized to the most characters 256 bytes can decode to, so GetChars cannot overrun the
            // buffer.
            var chars = new char[serial.Encoding.GetMaxCharCount(bytes.Length)];
            var line = new StringBuilder();
            try
            {
                while (true)
                {
                    var read = serial.BaseStream.Read(bytes, 0, bytes.Length);
                    // A zero-byte read is treated as a closed port and taken down the error path
                    // below.
                    if (read == 0) throw new IOException("Scanner port closed.");

                    // The decoder keeps state, so a multi-byte character split across two reads is
                    // completed on the next read.
                    var count = decoder.GetChars(bytes, 0, read, chars, 0);
                    for (var i = 0; i < count; i++)
                    {
                        // A CR LF pair yields an empty second line that the length check drops;
                        // e.g. A1B2 followed by CR LF raises one code, A1B2.
                        if (chars[i] != '\r' && chars[i] != '\n')
                        {
                            line.Append(chars[i]);
                            continue;
                        }

                        var code = line.ToString().Trim();
                        line.Clear();
                        if (code.Length > 0)
                            QrReceived?.Invoke(code);
                    }
                }
            }
            catch (Exception ex)
            {
                // A port closed by Disconnect is no longer the current one and ends quietly.
                lock (_sync)
                {
                    if (!ReferenceEquals(_port, serial)) return;
                    _port = null;
                }
                Close(serial);
                Logger.Warning("Scanner read failed", ex);
                ScannerError?.Invoke("Scanner error: " + ex.Message);
            }
        }

        private static void Close(SerialPort? port)
        {
            if (port is null) return;
            try
            {
                port.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Warning("Error closing scanner port", ex);
            }
        }
    }
}
