using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Serial_project.Models;
using Xunit;

namespace Serial_project.Tests
{
    /// <summary>
    /// Runs through stubs/device.py, the device's stand-in, with stubs/modemlines.so preloaded.
    /// </summary>
    public class SerialPortManagerTests
    {
        private readonly SerialPortManager _manager = new SerialPortManager();
        private readonly List<string> _errors = new List<string>();
        private readonly List<byte> _received = new List<byte>();

        public SerialPortManagerTests()
        {
            _manager.ErrorOccurred += (s, message) => _errors.Add(message);
            _manager.DataReceived += (s, data) => _received.AddRange(data);
        }

        private static byte[] ReadDevice(Stream output, int count)
        {
            byte[] buffer = new byte[count];
            // A read may return fewer bytes than asked, so it loops; the 5 s wait fails the test
            // instead of hanging.
            for (int read = 0; read < count;)
            {
                var reading = output.ReadAsync(buffer, read, count - read);
                Assert.True(reading.Wait(5000), "the device got nothing");
                read += reading.Result;
            }
            return buffer;
        }

        [Fact]
        public void LinkSendsAndReceivesThroughTheDevice()
        {
            // A unique path per run so runs do not collide; the finally block deletes it.
            string path = Path.Combine(Path.GetTempPath(), "ttyPLOT" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("python3", $"device.py {path}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process device = Process.Start(start))
            {
                try
                {
                    // The device prints its path once ready, so reading it first waits until the
                    // port exists.
                    Assert.Equal(path, device.StandardOutput.ReadLine());
                    Stream output = device.StandardOutput.BaseStream;

                    _manager.Connect(path, 115200);
                    Assert.Empty(_errors);
                    Assert.True(_manager.IsConnected);

                    _manager.SendData("hello");
                    // "hello" gets "\r\n" added, 7 bytes; "line\n" below is sent as it is.
                    Assert.Equal("hello\r\n", Encoding.ASCII.GetString(ReadDevice(output, 7)));
                    _manager.SendData("line\n");
                    _manager.SendData(new byte[] { 0x00, 0xFF, 0x7F });
                    Assert.Equal("line\n", Encoding.ASCII.GetString(ReadDevice(output, 5)));
                    // The three sends arrive in the order they were made.
                    Assert.Equal(new byte[] { 0x00, 0xFF, 0x7F }, ReadDevice(output, 3));

                    // The device turns a line of numbers into one frame of floats, as the expected
                    // bytes below show.
                    device.StandardInput.Write("1 2 3\n");
                    device.StandardInput.Flush();
                    // Mono never raises DataReceived, so the handler is called as stubs/MonoSerialEvents.cs does.
                    MethodInfo handler = typeof(SerialPortManager).GetMethod("SerialDataReceived", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Up to 250 × 20 ms = 5 s, stopping at 14 bytes: 2 header, 12 for three
                    // floats, 2 trailer.
                    for (int i = 0; i < 250 && _received.Count < 14; i++)
                    {
                        Thread.Sleep(20);
                        handler.Invoke(_manager, new object[] { null, null });
                    }
                    byte[] frame = new byte[] { 0x55, 0xAA }
                        .Concat(new[] { 1f, 2f, 3f }.SelectMany(BitConverter.GetBytes))
                        .Concat(new byte[] { 0xAA, 0x55 }).ToArray();
                    Assert.Equal(frame, _received);

                    _manager.Disconnect();
                    Assert.Empty(_errors);
                    Assert.False(_manager.IsConnected);
                }
                finally
                {
                    // Run in finally so the device never outlives a failed assertion.
                    device.Kill();
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void ConnectToAMissingPortReportsAndSendsNothing()
        {
            _manager.Connect("/dev/no-such-port", 9600);
            Assert.StartsWith("Failed to connect: ", Assert.Single(_errors));
            Assert.False(_manager.IsConnected);

            // While not connected, sends add no further error.
            _manager.SendData("hello");
            _manager.SendData(new byte[] { 1 });
            Assert.Single(_errors);
        }
    }
}
