using System;
using System.Collections.Generic;
using System.Linq;
using Serial_project.Models;
using Xunit;
using ZedGraph;

namespace Serial_project.Tests
{
    public class GraphControllerTests
    {
        private readonly GraphPane _pane = new GraphPane();
        private readonly GraphController _controller;

        public GraphControllerTests()
        {
            _controller = new GraphController(_pane);
        }

        // 0x55 0xAA, one little-endian float a value, 0xAA 0x55.
        private static byte[] Frame(params float[] values)
        {
            var bytes = new List<byte> { 0x55, 0xAA };
            foreach (float value in values) bytes.AddRange(BitConverter.GetBytes(value));
            bytes.AddRange(new byte[] { 0xAA, 0x55 });
            return bytes.ToArray();
        }

        private string[] Labels() => _pane.CurveList.Select(c => c.Label.Text).ToArray();

        [Fact]
        public void FramesBecomeCurvesEvenWhenSplitAcrossReads()
        {
            byte[] first = Frame(1.5f, -2f, 3f);
            // Bytes 1, 2, 3 are noise before the header, and the header's first byte is split from
            // the rest across two calls.
            _controller.ProcessData(new byte[] { 1, 2, 3, first[0] });
            _controller.ProcessData(first.Skip(1).Concat(Frame(4f, 5f, 6f)).ToArray());

            Assert.Equal(new[] { "Ch1", "Ch2", "Ch3" }, Labels());
            double[][] expected = { new[] { 1.5, 4 }, new[] { -2.0, 5 }, new[] { 3.0, 6 } };
            for (int i = 0; i < 3; i++)
            {
                IPointList points = _pane.CurveList[i].Points;
                Assert.Equal(2, points.Count);
                // X is the frame count times 0.005, starting at 0.
                Assert.Equal(new[] { 0, 0.005 }, new[] { points[0].X, points[1].X });
                Assert.Equal(expected[i], new[] { points[0].Y, points[1].Y });
            }

            // A byte lost from one frame must not stall the frames after it.
            _controller.ProcessData(Frame(7f, 8f, 9f).Where((b, i) => i != 3).Concat(Frame(4f, 5f, 6f)).ToArray());
            // The damaged 7, 8, 9 frame is dropped and the 4, 5, 6 after it kept: two earlier
            // points plus one.
            Assert.Equal(3, _pane.CurveList[0].Points.Count);

            _controller.ProcessData(Frame(Enumerable.Range(1, 10).Select(v => (float)v).ToArray()));
            // Ten values give only 8 curves, the same limit as the form's channel box.
            Assert.Equal(8, _pane.CurveList.Count);
        }

        [Fact]
        public void DisplayScrollsAndScalesTheLastPoints()
        {
            for (int i = 0; i < 1200; i++) _controller.ProcessData(Frame(i % 2 == 0 ? 0f : 10f, 5f));
            _controller.UpdateGraphDisplay();

            // Only the last 1000 of 1200 points are kept.
            Assert.All(_pane.CurveList, c => Assert.Equal(1000, c.Points.Count));
            // The first kept point is frame 200, X = 200 × 0.005 = 1, and the axis spans 5 units
            // to 6.
            Assert.Equal(1, _pane.XAxis.Scale.Min, 6);
            Assert.Equal(6, _pane.XAxis.Scale.Max, 6);
            // Values 0 to 10 get 10% of the span, 1, added on each side.
            Assert.Equal(-1, _pane.YAxis.Scale.Min, 6);
            Assert.Equal(11, _pane.YAxis.Scale.Max, 6);

            _controller.Clear();
            _controller.ProcessData(Frame(50f));
            _controller.UpdateGraphDisplay();
            // A single value has no span, so the axis is 50 ± 0.5.
            Assert.Equal(49.5, _pane.YAxis.Scale.Min, 6);
            Assert.Equal(50.5, _pane.YAxis.Scale.Max, 6);

            _controller.SetAutoScale(false);
            _controller.ProcessData(Frame(500f));
            _controller.UpdateGraphDisplay();
            // With auto scale off, 500 leaves the axis where it was.
            Assert.Equal(49.5, _pane.YAxis.Scale.Min, 6);
            Assert.Equal(50.5, _pane.YAxis.Scale.Max, 6);
        }

        [Fact]
        public void NamesSurviveClearUntilTheLegendIsCleared()
        {
            _controller.RenameCurve(0, "Temp");
            // Channel 5 has no curve yet, so its name is not kept; the data below names it Ch6.
            _controller.RenameCurve(5, "Ignored");
            Assert.Equal(new[] { "Temp" }, Labels());
            _controller.ProcessData(Frame(1, 2, 3, 4, 5, 6));
            Assert.Equal("Ch6", Labels()[5]);

            _controller.Clear();
            // Clear leaves one curve, still carrying its custom name.
            Assert.Equal(new[] { "Temp" }, Labels());
            _controller.ClearLegend();
            _controller.Clear();
            Assert.Equal(new[] { "Ch1" }, Labels());

            _controller.RenameTitle("Motor");
            Assert.Equal("Motor", _pane.Title.Text);
        }
    }
}
