using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Serial_project.Models;

namespace Serial_project
{
    /// <summary>
    /// The main window, built in code: a row of controls on top, the chart below them and a status
    /// line at the bottom. It joins the port, the chart and the channel colours.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Built here, not in a field initializer, because an initializer cannot read the instance
        /// field _graphControl.
        /// </summary>
        private readonly SerialPortManager _serialPortManager = new SerialPortManager();
        private readonly GraphManager _graphManager = new GraphManager();
        private readonly GraphController _graphController;
        private readonly ZedGraph.ZedGraphControl _graphControl = new ZedGraph.ZedGraphControl { Dock = DockStyle.Fill };
        private readonly Timer _timer = new Timer { Interval = 50 };
        private readonly FlowLayoutPanel _toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        private readonly ComboBox _portBox = new ComboBox { Width = 140 };
        private readonly ComboBox _baudBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        private readonly Button _connectButton = new Button { Text = "Connect" };
        private readonly CheckBox _binaryBox = new CheckBox { Text = "Binary", AutoSize = true };
        private readonly TextBox _sendBox = new TextBox { Width = 180 };
        private readonly CheckBox _autoScaleBox = new CheckBox { Text = "Auto scale", Checked = true, AutoSize = true };
        private readonly NumericUpDown _channelBox = new NumericUpDown { Minimum = 1, Maximum = 8, Width = 40 };
        private readonly TextBox _nameBox = new TextBox();
        private readonly TextBox _titleBox = new TextBox();
        private readonly Label _statusLabel = new Label { Dock = DockStyle.Bottom, Height = 20 };

        public MainForm()
        {
            Text = "Serial Plotter";
            Size = new Size(1000, 650);
            _graphController = new GraphController(_graphControl.GraphPane);

            _baudBox.Items.AddRange(new object[] { 9600, 19200, 38400, 57600, 115200 });
            // The items are boxed ints, so an int selects by value; with DropDownList nothing can
            // be typed, which keeps the (int) cast in ConnectClicked valid.
            _baudBox.SelectedItem = 115200;
            _nameBox.ForeColor = _graphManager.GetColor(0);

            // The order of adding sets the left-to-right order on the toolbar, each button after
            // the box it acts on.
            _toolbar.Controls.AddRange(new Control[] { _portBox, _baudBox, _connectButton, _binaryBox, _sendBox });
            AddButton("Send", SendClicked);
            _toolbar.Controls.Add(_autoScaleBox);
            AddButton("Clear", (s, e) => _graphController.Clear());
            _toolbar.Controls.AddRange(new Control[] { _channelBox, _nameBox });
            // The channel box counts from 1 and curves from 0, so channel 1 renames curve 0.
            AddButton("Rename", (s, e) => _graphController.RenameCurve((int)_channelBox.Value - 1, _nameBox.Text));
            // Clear alone keeps custom names; clearing the legend first makes Clear bring back the
            // default "Ch1" label.
            AddButton("Reset names", (s, e) => { _graphController.ClearLegend(); _graphController.Clear(); });
            _toolbar.Controls.Add(_titleBox);
            AddButton("Title", (s, e) => _graphController.RenameTitle(_titleBox.Text));
            // The Fill control goes in first because it is docked last, taking only the space the
            // toolbar and status line leave.
            Controls.AddRange(new Control[] { _graphControl, _toolbar, _statusLabel });

            Load += (s, e) => FillPorts();
            // Refilled on each drop-down so ports plugged in after start appear.
            _portBox.DropDown += (s, e) => FillPorts();
            _connectButton.Click += ConnectClicked;
            _binaryBox.CheckedChanged += (s, e) => _serialPortManager.BinaryMode = _binaryBox.Checked;
            _autoScaleBox.CheckedChanged += (s, e) => _graphController.SetAutoScale(_autoScaleBox.Checked);
            _channelBox.ValueChanged += (s, e) => _nameBox.ForeColor = _graphManager.GetColor((int)_channelBox.Value - 1);

            // Both events come on the port's worker thread, so they are handed to the UI thread.
            _serialPortManager.DataReceived += (s, data) => BeginInvoke((Action)(() => _graphController.ProcessData(data)));
            _serialPortManager.ErrorOccurred += (s, message) => BeginInvoke((Action)(() => _statusLabel.Text = message));

            // Data is added as it arrives, but the chart is rescaled and redrawn only on this 50
            // ms tick, about 20 times a second.
            _timer.Tick += (s, e) =>
            {
                _graphController.UpdateGraphDisplay();
                _graphControl.Invalidate();
            };
            _timer.Start();
            FormClosed += (s, e) =>
            {
                _timer.Stop();
                _serialPortManager.Dispose();
            };
        }

        private void AddButton(string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            _toolbar.Controls.Add(button);
        }

        private void FillPorts()
        {
            _portBox.Items.Clear();
            _portBox.Items.AddRange(_serialPortManager.GetAvailablePorts());
        }

        private void ConnectClicked(object sender, EventArgs e)
        {
            if (_serialPortManager.IsConnected)
                _serialPortManager.Disconnect();
            else
                _serialPortManager.Connect(_portBox.Text, (int)_baudBox.SelectedItem);
            // Set from IsConnected after the attempt, so a failed Connect, reported through
            // ErrorOccurred, leaves the text at "Connect".
            _connectButton.Text = _serialPortManager.IsConnected ? "Disconnect" : "Connect";
        }

        // With Binary checked the text is hex bytes separated by spaces, such as "55 AA 00 00 80 3F AA 55".
        private void SendClicked(object sender, EventArgs e)
        {
            if (!_binaryBox.Checked)
            {
                // Per the tests, text with no trailing newline is sent with "\r\n" added.
                _serialPortManager.SendData(_sendBox.Text);
                return;
            }

            try
            {
                // Repeated spaces give no empty tokens and empty text gives an empty array; "100"
                // overflows a byte and "G1" is a FormatException.
                byte[] data = _sendBox.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(h => byte.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                    .ToArray();
                // Every token is parsed before this, so one bad token sends nothing.
                _serialPortManager.SendData(data);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                _statusLabel.Text = $"Not hex bytes: {ex.Message}";
            }
        }
    }
}
