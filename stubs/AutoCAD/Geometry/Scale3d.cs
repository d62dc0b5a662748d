// Stand-in for AutoCAD's managed API (not Autodesk's code): Scale3d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public partial struct Scale3d : IEquatable<Scale3d>
    {
        private readonly double _x;
        private readonly double _y;
        private readonly double _z;

        public Scale3d(double factor)
            : this(factor, factor, factor)
        {
        }

        public Scale3d(double x, double y, double z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        public double X => _x;

        public double Y => _y;

        public double Z => _z;

        public bool Equals(Scale3d s) => _x == s.X && _y == s.Y && _z == s.Z;

        public override bool Equals(object obj) => obj is Scale3d s && Equals(s);

        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397) ^ (_z.GetHashCode() * 7919);

        public override string ToString() => "(" + Fmt.D(_x) + "," + Fmt.D(_y) + "," + Fmt.D(_z) + ")";
    }
}
