/*
 * Turns a stream of serial bytes into live ZedGraph line curves. ProcessData appends each incoming
 * chunk to a growable buffer and cuts out frames that start with the 0xAA55 marker, carry one or
 * more 4-byte floats, and end with 0x55AA at a 4-byte step from the header. ProcessBinaryPacket
 * creates curves on demand, up to eight, and AddDataPoints appends one value per channel at a
 * shared x position that advances by 0.005 per frame. UpdateGraphDisplay then slides the x window
 * over the last 5 units and rescales y if enabled. Clear resets everything except the stored
 * channel names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZedGraph;

namespace Serial_project.Models
{
    public class GraphController
    {
        private readonly GraphPane _pane;
        /// <summary>
        /// Each curve keeps the newest 1000 points, and at 0.005 per frame that is exactly the
        /// 5-unit x window shown by UpdateGraphDisplay.
        /// </summary>
        private const int MaxPoints = 1000;
        private const int MaxAutoChannels = 8;
        /// <summary>
        /// Both markers are compared with BitConverter.ToUInt16, so in machine byte order: on a
        /// little-endian machine the header arrives as bytes 0x55, 0xAA and the end marker as 0xAA,
        /// 0x55.
        /// </summary>
        private const ushort HeaderMarker = 0xAA55;
        private const ushort EndMarker = 0x55AA;

        /// <summary>
        /// Index i is channel i and matches curve i in the pane, since AddNewChannel adds both
        /// together and Clear empties both together.
        /// </summary>
        private readonly List<RollingPointPairList> _dataLines = new List<RollingPointPairList>();
        private double _time = 0;
        private bool _autoScaleY = true;
        /// <summary>
        /// Fraction of the data range added as padding below and above the auto-scaled y range.
        /// </summary>
        private double _yMargin = 0.1;

        /// <summary>
        /// Unparsed bytes sit in [0, _bufferPosition); the array grows to fit input but never
        /// shrinks.
        /// </summary>
        private byte[] _buffer = new byte[1024];
        private int _bufferPosition = 0;

        /// <summary>
        /// Indexed by channel; it survives Clear and may be longer than _dataLines.
        /// </summary>
        private List<string> _channelNames = new List<string>();
        /// <summary>
        /// Only AddNewChannel and RenameCurve take this lock.
        /// </summary>
        private readonly object _graphLock = new object();

        public GraphController(GraphPane pane)
        {
            _pane = pane;
            InitializeGraph();
        }

        public void SetAutoScale(bool autoScale)
        {
            // Turning auto-scale off leaves the last y range in place, because UpdateGraphDisplay
            // then stops touching the y axis.
            _autoScaleY = autoScale;
            if (_autoScaleY)
            {
                AutoScaleYAxis();
            }
        }

        private void InitializeGraph()
        {
            _pane.Title.Text = "Serial Plotter";
            _pane.XAxis.Title.Text = "Samples";
            _pane.YAxis.Title.Text = "Value";
            _pane.Legend.IsVisible = true;
            _pane.Legend.Border.IsVisible = false;
            // Existing curves are removed so the first channel's curve is at index 0, matching
            // _dataLines[0].
            _pane.CurveList.Clear();
            AddNewChannel();
            ConfigureGraphAxes();
        }

        public void ProcessData(byte[] newData)
        {
            // For example, with 1024 bytes allocated, 1000 held and 100 arriving, the buffer is
            // resized to 1100.
            if (_bufferPosition + newData.Length > _buffer.Length)
            {
                Array.Resize(ref _buffer, _bufferPosition + newData.Length);
            }

            Array.Copy(newData, 0, _buffer, _bufferPosition, newData.Length);
            _bufferPosition += newData.Length;

            // A whole frame needs at least 8 bytes (header, one float, end marker), so shorter
            // content is left for the next call.
            while (_bufferPosition >= 4)
            {
                int headerPosition = -1;
                // The header is searched byte by byte, so it may start at any offset.
                for (int i = 0; i <= _bufferPosition - 2; i++)
                {
                    if (BitConverter.ToUInt16(_buffer, i) == HeaderMarker)
                    {
                        headerPosition = i;
                        break;
                    }
                }

                if (headerPosition < 0)
                {
                    // If there is no header anywhere, the buffered bytes are dropped, all but a
                    // trailing 0x55 that could have started a header split across two reads.
                    _buffer[0] = _buffer[_bufferPosition - 1];
                    _bufferPosition = _buffer[0] == 0x55 ? 1 : 0;
                    return;
                }

                if (headerPosition > 0)
                {
                    // Bytes before the header cannot belong to a frame and are discarded.
                    Array.Copy(_buffer, headerPosition, _buffer, 0, _bufferPosition - headerPosition);
                    _bufferPosition -= headerPosition;
                }

                bool foundCompletePacket = false;
                int packetEndPosition = -1;

                // The search starts at 6 (header plus one float) and steps by 4, so float bytes at
                // other offsets are never taken as the end. With two channels it checks 6, then
                // 10, and the frame ends at 12.
                for (int i = 6; i <= _bufferPosition - 2; i += 4)
                {
                    if (BitConverter.ToUInt16(_buffer, i) == EndMarker)
                    {
                        packetEndPosition = i + 2;
                        foundCompletePacket = true;
                        break;
                    }
                }

                if (!foundCompletePacket || packetEndPosition > _bufferPosition)
                {
                    // The packet is not complete yet, so the header is kept and the loop waits for
                    // more bytes. But an end marker off the 4-byte grid with a header right after it
                    // means bytes were lost: that broken packet is dropped and parsing goes on from
                    // the header after it.
                    int nextHeader = -1;
                    // The search starts after the current header, and the bound keeps both 2-byte
                    // markers inside the buffered bytes.
                    for (int i = 2; i <= _bufferPosition - 4; i++)
                    {
                        if (BitConverter.ToUInt16(_buffer, i) == EndMarker && BitConverter.ToUInt16(_buffer, i + 2) == HeaderMarker)
                        {
                            nextHeader = i + 2;
                            break;
                        }
                    }
                    if (nextHeader < 0)
                    {
                        // The partial frame stays buffered and the next ProcessData call resumes
                        // the scan.
                        break;
                    }
                    Array.Copy(_buffer, nextHeader, _buffer, 0, _bufferPosition - nextHeader);
                    _bufferPosition -= nextHeader;
                    continue;
                }

                byte[] packet = new byte[packetEndPosition];
                Array.Copy(_buffer, 0, packet, 0, packetEndPosition);

                ProcessBinaryPacket(packet, packetEndPosition);

                // Bytes after the frame move to the front and the loop tries the next frame.
                int remainingBytes = _bufferPosition - packetEndPosition;
                if (remainingBytes > 0)
                {
                    Array.Copy(_buffer, packetEndPosition, _buffer, 0, remainingBytes);
                }
                _bufferPosition = remainingBytes;
            }
        }

        private void ProcessBinaryPacket(byte[] packet, int length)
        {
            if (length < 4) return;

            int dataLength = length - 4;
            // Header and end marker take 4 bytes; a 12-byte frame gives 8 data bytes and so 2
            // channels.
            int channelCount = dataLength / 4;

            if (channelCount <= 0) return;

            List<double> values = new List<double>(channelCount);

            for (int i = 0; i < channelCount; i++)
            {
                int valueOffset = 2 + i * 4;
                // Because length equals packet.Length here, the last offset plus 4 equals length
                // minus 2, so this guard does not cut a frame from ProcessData short.
                if (valueOffset + 4 > packet.Length - 2)
                {
                    break;
                }

                values.Add(BitConverter.ToSingle(packet, valueOffset));
            }

            if (values.Count > 0)
            {
                // Curves are created before values are added; values beyond the eighth are dropped
                // by the Math.Min in AddDataPoints.
                AutoAdjustChannels(values.Count);
                AddDataPoints(values);
            }
        }

        private void AddDataPoints(List<double> values)
        {
            for (int i = 0; i < Math.Min(values.Count, _dataLines.Count); i++)
            {
                _dataLines[i].Add(_time, values[i]);
            }

            // Time advances once per frame, not per value: 200 frames move x by 1.0.
            _time += 0.005;
        }

        private void AutoAdjustChannels(int requiredChannels)
        {
            // The count is clamped to 1 through 8: 12 becomes 8, 0 becomes 1.
            requiredChannels = Math.Min(Math.Max(requiredChannels, 1), MaxAutoChannels);

            while (_dataLines.Count < requiredChannels)
            {
                AddNewChannel();
            }
        }

        private void AddNewChannel()
        {
            lock (_graphLock)
            {
                // This cap is what ends the while loop in AutoAdjustChannels once eight channels
                // exist.
                if (_dataLines.Count >= MaxAutoChannels) return;

                // When full, the rolling list overwrites its oldest point with each new one.
                RollingPointPairList data = new RollingPointPairList(MaxPoints);
                _dataLines.Add(data);

                // Use stored channel name if available; otherwise, generate default "ChN".
                string channelLabel;
                if (_channelNames.Count >= _dataLines.Count && !string.IsNullOrEmpty(_channelNames[_dataLines.Count - 1]))
                    channelLabel = _channelNames[_dataLines.Count - 1];
                else
                {
                    channelLabel = $"Ch{_dataLines.Count}";
                    // The generated name is stored so the name list stays aligned with channel
                    // indexes.
                    if (_channelNames.Count < _dataLines.Count)
                        _channelNames.Add(channelLabel);
                    else
                        _channelNames[_dataLines.Count - 1] = channelLabel;
                }

                // The colour follows the channel index, so channel N always gets the Nth palette
                // colour.
                LineItem curve = _pane.AddCurve(channelLabel, data, GetChannelColor(_dataLines.Count - 1), SymbolType.None);
                curve.Line.Width = 2.0F;
            }
        }


        private Color GetChannelColor(int index)
        {
            Color[] colors = {
                Color.Red, Color.Green, Color.Blue, Color.Orange,
                Color.Purple, Color.Cyan, Color.Magenta, Color.DarkGreen
            };
            return colors[index % colors.Length];
        }

        public void UpdateGraphDisplay()
        {
            // Nothing is scaled until the first channel has a point.
            if (_dataLines.Count == 0 || _dataLines[0].Count == 0) return;

            // At _time 2.0 the window is 0 to 2; at 12.0 it is 7 to 12.
            double startTime = Math.Max(0, _time - 5.0);

            _pane.XAxis.Scale.Min = startTime;
            _pane.XAxis.Scale.Max = _time;

            if (_autoScaleY)
            {
                AutoScaleYAxis();
            }

            // AxisChange recomputes the axis layout from the new scale values.
            _pane.AxisChange();
        }

        public void AutoScaleYAxis()
        {
            // If no valid point exists, these sentinels survive and the y scale is left unchanged.
            double min = double.MaxValue;
            double max = double.MinValue;

            foreach (var data in _dataLines)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    var point = data[i];
                    if (!point.IsInvalid)
                    {
                        min = Math.Min(min, point.Y);
                        max = Math.Max(max, point.Y);
                    }
                }
            }

            if (min != double.MaxValue && max != double.MinValue)
            {
                double range = max - min;
                // Flat data still gets a visible range: all values 50 give range 5 and a y axis of
                // 49.5 to 50.5.
                if (range == 0) range = Math.Max(1, Math.Abs(max * 0.1));

                // For data from 0 to 10 the margin of 0.1 gives a y axis of -1 to 11.
                _pane.YAxis.Scale.Min = min - range * _yMargin;
                _pane.YAxis.Scale.Max = max + range * _yMargin;
            }
        }

        public void Clear()
        {
            _time = 0;
            _pane.CurveList.Clear();
            _dataLines.Clear();
            // Resetting the position drops any partial frame still buffered.
            _bufferPosition = 0;
            // Curves and lines are emptied first, so the new channel is index 0 and reuses a
            // stored name for it.
            AddNewChannel();
            ConfigureGraphAxes();
        }

        // Clear legend information
        public void ClearLegend()
        {
            // Curve labels already shown keep their text; only channels created afterwards fall
            // back to ChN names.
            _channelNames.Clear();
        }

        // Update the label (legend entry) for a specific channel.
        public void RenameCurve(int channelIndex, string newName)
        {
            lock (_graphLock)
            {
                // The bound is the pane's curve count, not the length of the name list.
                if (channelIndex < 0 || channelIndex >= _pane.CurveList.Count)
                    return;

                // Ensure our _channelNames list is long enough.
                while (_channelNames.Count <= channelIndex)
                    _channelNames.Add($"Ch{_channelNames.Count + 1}");

                // Stored so the name is reused when the channel is recreated after Clear.
                _channelNames[channelIndex] = newName;

                // Update the actual curve's label.
                if (_pane.CurveList[channelIndex] is LineItem lineItem)
                {
                    lineItem.Label.Text = newName;
                }
            }
        }

        // Update the graph title.
        public void RenameTitle(string newName)
        {
            _pane.Title.Text = newName;
            // AxisChange recomputes the layout so it accounts for the new title text.
            _pane.AxisChange();
        }

        private void ConfigureGraphAxes()
        {
            // These fixed ranges hold until UpdateGraphDisplay sets the sliding x window.
            _pane.XAxis.Scale.Min = 0;
            _pane.XAxis.Scale.Max = 10;
            _pane.XAxis.Scale.MinorStep = 1;
            _pane.XAxis.Scale.MajorStep = 2;
            _pane.YAxis.Scale.Min = 0;
            _pane.YAxis.Scale.Max = 1;
        }
    }


}
