/*
 * Holds a 2×2 matrix as four doubles and offers determinant, scaling, inversion and multiplication
 * of a vector; each operation returns a new object and leaves the original unchanged.
 */
using Autodesk.AutoCAD.Geometry;
using System;

namespace Acad_Tool
{
    /// <summary>
    ///  Basic2dMatrice 
    ///  [m11, m12]
    ///  [m21, m22]
    /// </summary>
    public class Basic2DMatrice
    {
        private double _m11, _m12, _m21, _m22;

        public Basic2DMatrice(double m11, double m12, double m21, double m22)
        {
            _m11 = m11;
            _m12 = m12;
            _m21 = m21;
            _m22 = m22;
        }

        /// <summary>
        /// Computes m11·m22 − m12·m21.
        /// </summary>
        public double Determinate()
        {
            return _m11 * _m22 - _m12 * _m21;
        }

        public Basic2DMatrice Scale(double factor)
        {
            return new Basic2DMatrice(factor * _m11, factor * _m12, factor * _m21, factor * _m22);
        }

        /// <summary>
        /// Builds the adjugate [m22, −m12; −m21, m11] and scales it by 1/determinant. For example,
        /// [2,1;1,1] has determinant 1, so its inverse is [1,−1;−1,2]. When |det| &lt; 1e-6 it
        /// returns false and leaves the output null.
        /// </summary>
        public bool GetInverse(out Basic2DMatrice InverseMatrice)
        {
            InverseMatrice = null;
            if (Math.Abs(Determinate()) < 1e-6) { return false; }
            InverseMatrice = new Basic2DMatrice(_m22, -_m12, -_m21, _m11).Scale(1 / Determinate());
            return true;
        }

        /// <summary>
        /// Treats v as a column vector, so each output component is the dot product of one matrix
        /// row with (x, y).
        /// </summary>
        public Vector2d Multiply(Vector2d v)
        {
            Double x = v.X;
            Double y = v.Y;
            Double x1 = _m11 * x + _m12 * y;
            Double y1 = _m21 * x + _m22 * y;
            return new Vector2d(x1, y1);
        }
    }
}
