// Stand-in for AutoCAD's managed API (not Autodesk's code): Point3d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public partial struct Point3d : IEquatable<Point3d>
    {
        private readonly double _x;
        private readonly double _y;
        private readonly double _z;

        public Point3d(double x, double y, double z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X => _x;

        public double Y => _y;

        public double Z => _z;

        public Point3d Add(Vector3d v) => new Point3d(_x + v.X, _y + v.Y, _z + v.Z);

        public Point3d Subtract(Vector3d v) => new Point3d(_x - v.X, _y - v.Y, _z - v.Z);

        public Vector3d GetVectorTo(Point3d p) => new Vector3d(p.X - _x, p.Y - _y, p.Z - _z);

        public Vector3d GetAsVector() => new Vector3d(_x, _y, _z);

        public double DistanceTo(Point3d p) => GetVectorTo(p).Length;

        public Point3d TransformBy(Matrix3d m)
        {
            double x = m[0, 0] * _x + m[0, 1] * _y + m[0, 2] * _z + m[0, 3];
            double y = m[1, 0] * _x + m[1, 1] * _y + m[1, 2] * _z + m[1, 3];
            double z = m[2, 0] * _x + m[2, 1] * _y + m[2, 2] * _z + m[2, 3];
            double w = m[3, 0] * _x + m[3, 1] * _y + m[3, 2] * _z + m[3, 3];
            if (w != 1.0 && w != 0.0)
            {
                return new Point3d(x / w, y / w, z / w);
            }
            return new Point3d(x, y, z);
        }

        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);

        public bool IsEqualTo(Point3d p, Tolerance tol) => DistanceTo(p) <= tol.EqualPoint;

        public static Point3d operator +(Point3d p, Vector3d v) => p.Add(v);

        public static Point3d operator -(Point3d p, Vector3d v) => p.Subtract(v);

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public bool Equals(Point3d p) => _x == p.X && _y == p.Y && _z == p.Z;

        public override bool Equals(object obj) => obj is Point3d p && Equals(p);

        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397) ^ (_z.GetHashCode() * 7919);

        public override string ToString() => "(" + Fmt.D(_x) + "," + Fmt.D(_y) + "," + Fmt.D(_z) + ")";
    }
}
