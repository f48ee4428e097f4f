/*
 * Wraps one SerialPort so that connecting, disconnecting and sending never throw: failures are
 * reported as text through ErrorOccurred. Connect, Disconnect and both SendData overloads run
 * under one lock. Incoming bytes are read in the port's DataReceived handler and passed unchanged
 * to subscribers of this class's DataReceived event, and BinaryMode only decides whether they are
 * also echoed to the console.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace Serial_project.Models
{
    public class SerialPortManager : IDisposable
    {
        private readonly SerialPort _serialPort;
        private bool _isDisposed;
        /// <summary>
        /// Receive handling does not take this lock.
        /// </summary>
        private readonly object _lock = new object();
        private bool _binaryMode = false;

        public event EventHandler<byte[]> DataReceived;
        public event EventHandler<string> ErrorOccurred;

        public bool IsConnected => _serialPort.IsOpen;
        public bool BinaryMode
        {
            get => _binaryMode;
            set => _binaryMode = value;
        }

        public SerialPortManager()
        {
            // Reads and writes block for at most 5000 ms; parity, data bits and stop bits keep the
            // SerialPort defaults.
            _serialPort = new SerialPort
            {
                ReadTimeout = 5000,
                WriteTimeout = 5000,
                Handshake = Handshake.None,
                ReadBufferSize = 4096,
                WriteBufferSize = 4096
            };

            // Handlers are attached once here and detached in Dispose.
            _serialPort.DataReceived += SerialDataReceived;
            _serialPort.ErrorReceived += SerialErrorReceived;
        }

        public void Connect(string portName, int baudRate)
        {
            lock (_lock)
            {
                // An open port is left as is, so a different port name or baud rate needs
                // Disconnect first.
                if (IsConnected) return;

                try
                {
                    _serialPort.PortName = portName;
                    _serialPort.BaudRate = baudRate;
                    _serialPort.Open();
                }
                catch (Exception ex)
                {
                    // Any exception from setting the name, baud rate or opening ends here, so
                    // callers check IsConnected to learn whether Connect worked.
                    ErrorOccurred?.Invoke(this, $"Failed to connect: {ex.Message}");
                }
            }
        }

        public void Disconnect()
        {
            lock (_lock)
            {
                if (!IsConnected) return;

                try
                {
                    // Pending unread and unsent bytes are thrown away before closing.
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                    _serialPort.Close();
                }
                catch (Exception ex)
                {
                    // Errors whose message mentions "closed" are not reported.
                    if (!ex.Message.Contains("closed"))
                    {
                        ErrorOccurred?.Invoke(this, $"Error disconnecting: {ex.Message}");
                    }
                }
            }
        }

        // Method for sending binary data
        public void SendData(byte[] data)
        {
            lock (_lock)
            {
                // While disconnected, data is dropped without any error event.
                if (!IsConnected) return;

                try
                {
                    _serialPort.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, $"Send failed: {ex.Message}");
                }
            }
        }

        // Method for sending text data
        public void SendData(string data)
        {
            lock (_lock)
            {
                if (!IsConnected) return;

                try
                {
                    // Add line ending if not already present
                    if (!data.EndsWith("\r") && !data.EndsWith("\n"))
                    {
                        // For example "AT" is sent as "AT\r\n", "AT\n" is sent unchanged, and an
                        // empty string becomes "\r\n".
                        data += "\r\n";
                    }
                    _serialPort.Write(data);
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, $"Send failed: {ex.Message}");
                }
            }
        }

        public string[] GetAvailablePorts()
        {
            // Sorting by length first puts COM2 before COM10.
            return SerialPort.GetPortNames()
                .OrderBy(p => p.Length)
                .ThenBy(p => p)
                .ToArray();
        }

        private void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Only the bytes available when the event fires are read, so chunk boundaries need
                // not match message boundaries.
                int bytesToRead = _serialPort.BytesToRead;

                if (bytesToRead > 0)
                {
                    byte[] buffer = new byte[bytesToRead];
                    _serialPort.Read(buffer, 0, bytesToRead);

                    // Pass the raw bytes to the event handler first
                    DataReceived?.Invoke(this, buffer);

                    // If not in binary mode, also log as text for debugging
                    if (!_binaryMode)
                    {
                        // ASCII decoding turns bytes above 127 into '?' in this log.
                        string dataString = Encoding.ASCII.GetString(buffer);
                        if (!string.IsNullOrEmpty(dataString))
                        {
                            Console.WriteLine($"Text Received: {dataString}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown by DataReceived subscribers, which are
                // reported instead of propagated.
                ErrorOccurred?.Invoke(this, $"Data receive error: {ex.Message}");
            }
        }

        private void SerialErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // EventType names the kind of fault, such as Frame or Overrun.
            ErrorOccurred?.Invoke(this, $"Serial error: {e.EventType}");
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_isDisposed) return;

            // Handlers are removed before closing so no events are raised during shutdown.
            _serialPort.DataReceived -= SerialDataReceived;
            _serialPort.ErrorReceived -= SerialErrorReceived;
            Disconnect();
            _serialPort.Dispose();
            _isDisposed = true;
        }
    }
}
