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

        public static Point2d Origin => new Point2d(0, 0);

        public double X => _x;

        public double Y => _y;

        public double this[int i] => i == 0 ? _x : i == 1 ? _y : throw new IndexOutOfRangeException();

        public Point2d Add(Vector2d v) => new Point2d(_x + v.X, _y + v.Y);

        public Point2d Subtract(Vector2d v) => new Point2d(_x - v.X, _y - v.Y);

        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - _x, p.Y - _y);

        public Vector2d GetAsVector() => new Vector2d(_x, _y);

        public double GetDistanceTo(Point2d p) => GetVectorTo(p).Length;

        public Point2d TransformBy(Matrix2d m)
        {
            return new Point2d(
                m[0, 0] * _x + m[0, 1] * _y + m[0, 2],
                m[1, 0] * _x + m[1, 1] * _y + m[1, 2]);
        }

        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);

        public bool IsEqualTo(Point2d p, Tolerance tol) => GetDistanceTo(p) <= tol.EqualPoint;

        public double[] ToArray() => new[] { _x, _y };

        public static Point2d operator +(Point2d p, Vector2d v) => p.Add(v);

        public static Point2d operator -(Point2d p, Vector2d v) => p.Subtract(v);

        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);

        public static Point2d operator *(Matrix2d m, Point2d p) => p.TransformBy(m);

        public static bool operator ==(Point2d a, Point2d b) => a.IsEqualTo(b);

        public static bool operator !=(Point2d a, Point2d b) => !a.IsEqualTo(b);

        public bool Equals(Point2d p) => _x == p.X && _y == p.Y;

        public override bool Equals(object obj) => obj is Point2d p && Equals(p);

        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397);

        public override string ToString() => "(" + Fmt.D(_x) + "," + Fmt.D(_y) + ")";
    }
}
