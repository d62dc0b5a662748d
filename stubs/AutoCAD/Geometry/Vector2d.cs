// Stand-in for AutoCAD's managed API (not Autodesk's code): Vector2d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public partial struct Vector2d : IEquatable<Vector2d>
    {
        private readonly double _x;
        private readonly double _y;

        public Vector2d(double x, double y)
        {
            _x = x;
            _y = y;
        }

        public double X => _x;

        public double Y => _y;

        public double Length => Math.Sqrt(_x * _x + _y * _y);

        public Vector2d GetNormal() => GetNormal(Tolerance.Global);

        public Vector2d GetNormal(Tolerance tol)
        {
            double len = Length;
            return len <= tol.EqualVector ? this : DivideBy(len);
        }

        public Vector2d Negate() => new Vector2d(-_x, -_y);

        public Vector2d Subtract(Vector2d v) => new Vector2d(_x - v.X, _y - v.Y);

        public Vector2d MultiplyBy(double s) => new Vector2d(_x * s, _y * s);

        public Vector2d DivideBy(double s) => new Vector2d(_x / s, _y / s);

        public Vector2d TransformBy(Matrix2d m)
        {
            return new Vector2d(m[0, 0] * _x + m[0, 1] * _y, m[1, 0] * _x + m[1, 1] * _y);
        }

        public static Vector2d operator -(Vector2d v) => v.Negate();

        public static Vector2d operator *(Vector2d v, double s) => v.MultiplyBy(s);

        public static Vector2d operator /(Vector2d v, double s) => v.DivideBy(s);

        public bool Equals(Vector2d v) => _x == v.X && _y == v.Y;

        public override bool Equals(object obj) => obj is Vector2d v && Equals(v);

        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397);

        public override string ToString() => "(" + Fmt.D(_x) + "," + Fmt.D(_y) + ")";
    }
}
