/*
 * Stores a 2x2 matrix of doubles and supports computing the determinant, scaling, inversion and
 * multiplication by a 2-vector. A matrix counts as singular when the determinant's absolute value
 * is below 1e-5.
 */
namespace Acad_Tool
{
    public class SquareMatrix
    {
        /// <summary>
        /// Row indexes are taken modulo 2, so row 2 overwrites row 0.
        /// </summary>
        public void add_row(int row, double value1, double value2)
        {
            this.values[row % 2, 0] = value1;
            this.values[row % 2, 1] = value2;
        }

        public bool is_singular(out double determinate)
        {
            determinate = this.values[0, 0] * this.values[1, 1]
                - this.values[0, 1] * this.values[1, 0];
            return (System.Math.Abs(determinate) < 1e-5);
        }

        public void scaling(double factor)
        {
            for (int i = 0; i < 2; ++ i)
            {
                for (int j = 0; j < 2; ++ j)
                {
                    this.values[i, j] = factor * this.values[i, j];
                }
            }
        }

        /// <summary>
        /// Builds the adjugate, swapping the diagonal and negating the off-diagonal, then scales it
        /// by 1/det; for [[2,0],[0,4]] this gives [[0.5,0],[0,0.25]]. matrix stays null when false
        /// is returned.
        /// </summary>
        public bool try_get_inverse(out SquareMatrix matrix)
        {
            matrix = null;
            double determinate;
            if (this.is_singular(out determinate))
                return false;
            matrix = new SquareMatrix();
            matrix.add_row(0, this.values[1, 1], - this.values[0, 1]);
            matrix.add_row(1, - this.values[1, 0], this.values[0, 0]);
            matrix.scaling(1.0 / determinate);
            return true;
        }

        public System.Tuple<double, double> multiply(double x, double y)
        {
            double x_res = this.values[0, 0] * x + this.values[0, 1] * y;
            double y_res = this.values[1, 0] * x + this.values[1, 1] * y;
            return new System.Tuple<double, double>(x_res, y_res);
        }

        double[,] values = new double[2, 2];
    }
}
