// Stand-in for the maker's Snakes image library (Snakes.ImageHandling), which is not available.
// It holds only what MIBELIA uses: a contour as an ordered list of integer points.
using System.Collections.Generic;
using System.Drawing;

namespace Snakes.ImageHandling
{
    public class Contour
    {
        /// <summary>
        /// The points in the order they were added.
        /// </summary>
        public List<Point> Points { get; } = new List<Point>();

        public void Clear()
        {
            Points.Clear();
        }

        public void AddPoint(int x, int y)
        {
            Points.Add(new Point(x, y));
        }
    }
}
