/*
 * Maps an index to one of eight line colours, wrapping by modulo so index 8 gives red again.
 */
using System.Drawing;
using ZedGraph;

namespace Serial_project.Models
{
    public class GraphManager
    {
        public Color GetColor(int index)
        {
            Color[] colors = { Color.Red, Color.Green, Color.Blue, Color.Orange,
                              Color.Purple, Color.Cyan, Color.Magenta, Color.DarkGreen };
            return colors[index % colors.Length];
        }
    }
}
