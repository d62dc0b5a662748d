// Stand-in for AutoCAD's managed API (not Autodesk's code): Point2d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public partial struct Point2d : IEquatable<Point2d>
    {
        private readonly double _x;
        private readonly double _y;

        public Point2d(double x, double y)
        {
            _x = x;
            _y = y;
        }

        public Point2d(double[] xy)
            : this(xy[0], xy[1])
        {
        }

        public double X => _x;

        public double Y => _y;

        public Point2d Add(Vector2d v) => new Point2d(_x + v.X, _y + v.Y);

        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - _x, p.Y - _y);

        public double GetDistanceTo(Point2d p) => GetVectorTo(p).Length;

        public double[] ToArray() => new[] { _x, _y };

        public static Point2d operator +(Point2d p, Vector2d v) => p.Add(v);

        public bool Equals(Point2d p) => _x == p.X && _y == p.Y;

        public override bool Equals(object obj) => obj is Point2d p && Equals(p);

        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397);

        public override string ToString() => "(" + Fmt.D(_x) + "," + Fmt.D(_y) + ")";
    }
}
