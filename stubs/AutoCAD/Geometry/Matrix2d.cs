// Stand-in for AutoCAD's managed API (not Autodesk's code): Matrix2d (3x3, column vectors).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public partial struct Matrix2d
    {
        private readonly double[] _m;

        public Matrix2d(double[] data)
        {
            if (data == null || data.Length != 9)
            {
                throw new ArgumentException("Matrix2d needs 9 values.");
            }
            _m = (double[])data.Clone();
        }

        public double this[int row, int column] => _m == null ? 0.0 : _m[row * 3 + column];

        public static Matrix2d Rotation(double angle, Point2d center)
        {
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            return new Matrix2d(new double[]
            {
                c, -s, center.X - (c * center.X - s * center.Y),
                s, c, center.Y - (s * center.X + c * center.Y),
                0, 0, 1
            });
        }
    }
}
