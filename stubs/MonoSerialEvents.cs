// Stand-in for the DataReceived events that Mono's SerialPort never raises on Linux. It runs the
// plotter's own entry point and, on a worker thread, every 20 ms calls the private
// SerialDataReceived handler of the open MainForm's SerialPortManager while it is connected, as the
// .NET Framework's event thread does on Windows. On Windows the plotter runs as it is.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Serial_project;
using Serial_project.Models;

namespace MonoSerialEvents
{
    internal static class Launcher
    {
        private const BindingFlags PrivateMember = BindingFlags.NonPublic | BindingFlags.Instance;

        [STAThread]
        private static void Main()
        {
            new Thread(RaiseDataReceived) { IsBackground = true }.Start();
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
        }

        private static void RaiseDataReceived()
        {
            MainForm form = null;
            while (form == null)
            {
                Thread.Sleep(20);
                form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            }

            var manager = (SerialPortManager)typeof(MainForm).GetField("_serialPortManager", PrivateMember).GetValue(form);
            MethodInfo handler = typeof(SerialPortManager).GetMethod("SerialDataReceived", PrivateMember);
            while (true)
            {
                Thread.Sleep(20);
                if (manager.IsConnected) handler.Invoke(manager, new object[] { null, null });
            }
        }
    }
}
