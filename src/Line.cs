using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace nanoRoverMath
{
    /// <summary>
    /// One equation y = f(x) of the graph and the points that the robots draw.
    /// </summary>
    public class Line : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        // The graph's field reaches from -FIELD_RANGE to FIELD_RANGE mm on both axes.
        public const double FIELD_RANGE = 100;

        // Edited by the user in the grid.
        public string equation { get; set; } = "";
        public bool isDraw { get; set; } = true;
        public Color rgb { get; set; } = Colors.Blue;
        public DrawDirectionEnum drawDirection { get; set; } = DrawDirectionEnum.CW;
        public double xMin { get; set; } = -40;
        public double xMax { get; set; } = 40;

        // True only when the equation could be computed.
        public bool isEnable { get; private set; }

        // Read by the robots; fields, so the grid makes no columns of them.
        public int robotStartIndex = 0;
        public PutPoint[] geometry = new PutPoint[0];
        public List<PutPoint> scarpoint = new List<PutPoint>();

        public class PutPoint
        {
            public Point p;
            public bool penUp;
            public Dictionary<string, object> variables = new Dictionary<string, object>();

            public PutPoint Clone()
            {
                return new PutPoint() { p = p, penUp = penUp, variables = new Dictionary<string, object>(variables) };
            }
        }

        /// <summary>
        /// Computes the points from xMin to xMax every stepX. A point is pen up where y is not a
        /// finite number or lies outside the field.
        /// </summary>
        public bool calc(double stepX)
        {
            var points = new List<PutPoint>();
            // At least the point at xMin is computed, so a bad equation is found even when xMax < xMin.
            int count = Math.Max(0, (int)Math.Floor((xMax - xMin) / stepX + 1e-9));
            bool isOk = true;
            for (int i = 0; i <= count; i++)
            {
                double x = xMin + i * stepX;
                double y;
                isOk = MyMath.calcEquation(equation, x, out y);
                if (!isOk)
                {
                    break;
                }
                var pt = new PutPoint() { p = new Point(x, y) };
                pt.penUp = !double.IsFinite(y) || Math.Abs(x) > FIELD_RANGE || Math.Abs(y) > FIELD_RANGE;
                pt.variables["x"] = x;
                pt.variables["y"] = y;
                points.Add(pt);
            }
            robotStartIndex = 0;
            geometry = isOk ? points.ToArray() : new PutPoint[0];
            isEnable = isOk;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isEnable"));
            return isOk;
        }
    }
}
