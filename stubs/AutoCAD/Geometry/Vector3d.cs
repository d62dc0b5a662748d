// Stand-in for AutoCAD's managed API (not Autodesk's code): Vector3d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public partial struct Vector3d : IEquatable<Vector3d>
    {
        private readonly double _x;
        private readonly double _y;
        private readonly double _z;

        public Vector3d(double x, double y, double z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);

        public static Vector3d YAxis => new Vector3d(0, 1, 0);

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double X => _x;

        public double Y => _y;

        public double Z => _z;

        public double this[int i] => i == 0 ? _x : i == 1 ? _y : i == 2 ? _z : throw new IndexOutOfRangeException();

        public double Length => Math.Sqrt(LengthSqrd);

        public double LengthSqrd => _x * _x + _y * _y + _z * _z;

        public bool IsZeroLength() => IsZeroLength(Tolerance.Global);

        public bool IsZeroLength(Tolerance tol) => Length <= tol.EqualVector;

        public Vector3d GetNormal() => GetNormal(Tolerance.Global);

        public Vector3d GetNormal(Tolerance tol)
        {
            double len = Length;
            return len <= tol.EqualVector ? this : DivideBy(len);
        }

        public Vector3d Negate() => new Vector3d(-_x, -_y, -_z);

        public Vector3d Add(Vector3d v) => new Vector3d(_x + v.X, _y + v.Y, _z + v.Z);

        public Vector3d Subtract(Vector3d v) => new Vector3d(_x - v.X, _y - v.Y, _z - v.Z);

        public Vector3d MultiplyBy(double s) => new Vector3d(_x * s, _y * s, _z * s);

        public Vector3d DivideBy(double s) => new Vector3d(_x / s, _y / s, _z / s);

        public double DotProduct(Vector3d v) => _x * v.X + _y * v.Y + _z * v.Z;

        public Vector3d CrossProduct(Vector3d v)
        {
            return new Vector3d(_y * v.Z - _z * v.Y, _z * v.X - _x * v.Z, _x * v.Y - _y * v.X);
        }

        public double GetAngleTo(Vector3d v)
        {
            return Math.Atan2(CrossProduct(v).Length, DotProduct(v));
        }

        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            double angle = GetAngleTo(v);
            if (CrossProduct(v).DotProduct(reference) < 0.0)
            {
                angle = 2.0 * Math.PI - angle;
            }
            return angle;
        }

        public Vector3d GetPerpendicularVector()
        {
            Vector3d n = GetNormal();
            Vector3d p = Math.Abs(n.X) < 1.0 / 64.0 && Math.Abs(n.Y) < 1.0 / 64.0
                ? YAxis.CrossProduct(n)
                : ZAxis.CrossProduct(n);
            return p.GetNormal();
        }

        public Vector3d TransformBy(Matrix3d m)
        {
            return new Vector3d(
                m[0, 0] * _x + m[0, 1] * _y + m[0, 2] * _z,
                m[1, 0] * _x + m[1, 1] * _y + m[1, 2] * _z,
                m[2, 0] * _x + m[2, 1] * _y + m[2, 2] * _z);
        }

        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);

        public bool IsEqualTo(Vector3d v, Tolerance tol) => Subtract(v).Length <= tol.EqualVector;

        public static Vector3d operator +(Vector3d a, Vector3d b) => a.Add(b);

        public static Vector3d operator -(Vector3d v) => v.Negate();

        public static Vector3d operator *(Vector3d v, double s) => v.MultiplyBy(s);

        public static Vector3d operator /(Vector3d v, double s) => v.DivideBy(s);

        public static bool operator ==(Vector3d a, Vector3d b) => a.IsEqualTo(b);

        public static bool operator !=(Vector3d a, Vector3d b) => !a.IsEqualTo(b);

        public bool Equals(Vector3d v) => _x == v.X && _y == v.Y && _z == v.Z;

        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);

        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397) ^ (_z.GetHashCode() * 7919);

        public override string ToString() => "(" + Fmt.D(_x) + "," + Fmt.D(_y) + "," + Fmt.D(_z) + ")";
    }
}
