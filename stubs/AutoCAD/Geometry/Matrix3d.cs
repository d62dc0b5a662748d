// Stand-in for AutoCAD's managed API (not Autodesk's code): Matrix3d (4x4, column vectors, row-major storage).
using System;
using System.Text;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public partial struct Matrix3d : IEquatable<Matrix3d>
    {
        private readonly double[] _m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16)
            {
                throw new ArgumentException("Matrix3d needs 16 values.");
            }
            _m = (double[])data.Clone();
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public double this[int row, int column] => _m == null ? 0.0 : _m[row * 4 + column];

        public Vector3d Translation => new Vector3d(this[0, 3], this[1, 3], this[2, 3]);

        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(
            new Point3d(this[0, 3], this[1, 3], this[2, 3]),
            new Vector3d(this[0, 0], this[1, 0], this[2, 0]),
            new Vector3d(this[0, 1], this[1, 1], this[2, 1]),
            new Vector3d(this[0, 2], this[1, 2], this[2, 2]));

        public double[] ToArray()
        {
            double[] a = new double[16];
            for (int i = 0; i < 16; i++)
            {
                a[i] = this[i / 4, i % 4];
            }
            return a;
        }

        public Matrix3d PreMultiplyBy(Matrix3d left) => Multiply(left, this);

        public Matrix3d PostMultiplyBy(Matrix3d right) => Multiply(this, right);

        public Matrix3d Inverse()
        {
            double[] a = ToArray();
            double[] inv = Identity.ToArray();
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                {
                    if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[pivot * 4 + col]))
                    {
                        pivot = r;
                    }
                }
                if (Math.Abs(a[pivot * 4 + col]) < 1e-300)
                {
                    throw new InvalidOperationException("Matrix3d is singular.");
                }
                if (pivot != col)
                {
                    SwapRows(a, pivot, col);
                    SwapRows(inv, pivot, col);
                }
                double p = a[col * 4 + col];
                for (int c = 0; c < 4; c++)
                {
                    a[col * 4 + c] /= p;
                    inv[col * 4 + c] /= p;
                }
                for (int r = 0; r < 4; r++)
                {
                    if (r == col)
                    {
                        continue;
                    }
                    double f = a[r * 4 + col];
                    if (f == 0.0)
                    {
                        continue;
                    }
                    for (int c = 0; c < 4; c++)
                    {
                        a[r * 4 + c] -= f * a[col * 4 + c];
                        inv[r * 4 + c] -= f * inv[col * 4 + c];
                    }
                }
            }
            return new Matrix3d(inv);
        }

        public bool IsEqualTo(Matrix3d m) => IsEqualTo(m, Tolerance.Global);

        public bool IsEqualTo(Matrix3d m, Tolerance tol)
        {
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    if (Math.Abs(this[r, c] - m[r, c]) > tol.EqualVector)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        }

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d k = axis.GetNormal();
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            double t = 1.0 - c;
            double x = k.X, y = k.Y, z = k.Z;
            double r00 = c + t * x * x, r01 = t * x * y - s * z, r02 = t * x * z + s * y;
            double r10 = t * x * y + s * z, r11 = c + t * y * y, r12 = t * y * z - s * x;
            double r20 = t * x * z - s * y, r21 = t * y * z + s * x, r22 = c + t * z * z;
            return FromAxes(r00, r01, r02, r10, r11, r12, r20, r21, r22, center);
        }

        public static Matrix3d Mirroring(Plane plane)
        {
            Vector3d n = plane.Normal;
            double x = n.X, y = n.Y, z = n.Z;
            return FromAxes(
                1 - 2 * x * x, -2 * x * y, -2 * x * z,
                -2 * x * y, 1 - 2 * y * y, -2 * y * z,
                -2 * x * z, -2 * y * z, 1 - 2 * z * z,
                plane.PointOnPlane);
        }

        public static Matrix3d AlignCoordinateSystem(
            Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            Matrix3d from = FromColumns(fromXAxis, fromYAxis, fromZAxis, fromOrigin);
            Matrix3d to = FromColumns(toXAxis, toYAxis, toZAxis, toOrigin);
            return to * from.Inverse();
        }

        public static Matrix3d PlaneToWorld(Plane plane)
        {
            CoordinateSystem3d cs = plane.GetCoordinateSystem();
            return FromColumns(cs.Xaxis, cs.Yaxis, cs.Zaxis, cs.Origin);
        }

        public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));

        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();

        public static Matrix3d operator *(Matrix3d a, Matrix3d b) => Multiply(a, b);

        public static bool operator ==(Matrix3d a, Matrix3d b) => a.IsEqualTo(b);

        public static bool operator !=(Matrix3d a, Matrix3d b) => !a.IsEqualTo(b);

        public bool Equals(Matrix3d m)
        {
            for (int i = 0; i < 16; i++)
            {
                if (this[i / 4, i % 4] != m[i / 4, i % 4])
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj) => obj is Matrix3d m && Equals(m);

        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < 16; i++)
            {
                h = h * 31 + this[i / 4, i % 4].GetHashCode();
            }
            return h;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("(");
            for (int r = 0; r < 4; r++)
            {
                sb.Append(r == 0 ? "(" : ",(");
                for (int c = 0; c < 4; c++)
                {
                    sb.Append(c == 0 ? "" : ",").Append(Fmt.D(this[r, c]));
                }
                sb.Append(")");
            }
            return sb.Append(")").ToString();
        }

        internal static Matrix3d FromColumns(Vector3d x, Vector3d y, Vector3d z, Point3d origin)
        {
            return new Matrix3d(new double[]
            {
                x.X, y.X, z.X, origin.X,
                x.Y, y.Y, z.Y, origin.Y,
                x.Z, y.Z, z.Z, origin.Z,
                0, 0, 0, 1
            });
        }

        // Linear part r fixed about center: translation = center - r * center.
        private static Matrix3d FromAxes(
            double r00, double r01, double r02,
            double r10, double r11, double r12,
            double r20, double r21, double r22, Point3d center)
        {
            double cx = center.X, cy = center.Y, cz = center.Z;
            return new Matrix3d(new double[]
            {
                r00, r01, r02, cx - (r00 * cx + r01 * cy + r02 * cz),
                r10, r11, r12, cy - (r10 * cx + r11 * cy + r12 * cz),
                r20, r21, r22, cz - (r20 * cx + r21 * cy + r22 * cz),
                0, 0, 0, 1
            });
        }

        private static Matrix3d Multiply(Matrix3d a, Matrix3d b)
        {
            double[] m = new double[16];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    double s = 0.0;
                    for (int k = 0; k < 4; k++)
                    {
                        s += a[r, k] * b[k, c];
                    }
                    m[r * 4 + c] = s;
                }
            }
            return new Matrix3d(m);
        }

        private static void SwapRows(double[] a, int r1, int r2)
        {
            for (int c = 0; c < 4; c++)
            {
                double t = a[r1 * 4 + c];
                a[r1 * 4 + c] = a[r2 * 4 + c];
                a[r2 * 4 + c] = t;
            }
        }
    }
}
