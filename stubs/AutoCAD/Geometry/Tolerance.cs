// Stand-in for AutoCAD's managed API (not Autodesk's code): Tolerance.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public partial struct Tolerance
    {
        private readonly double _equalVector;
        private readonly double _equalPoint;

        public Tolerance(double equalVector, double equalPoint)
        {
            _equalVector = equalVector;
            _equalPoint = equalPoint;
        }

        public static Tolerance Global => new Tolerance(1e-12, 1e-10);

        public double EqualVector => _equalVector;

        public double EqualPoint => _equalPoint;

        public override string ToString()
        {
            return "(" + Fmt.D(_equalVector) + "," + Fmt.D(_equalPoint) + ")";
        }
    }

    internal static class Fmt
    {
        public static string D(double d)
        {
            return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
