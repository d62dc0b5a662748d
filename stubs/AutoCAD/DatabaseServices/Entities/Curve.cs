// Stand-in for AutoCAD's managed API (not Autodesk's code): Curve with its parameter methods, Line, Circle and Arc.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // One straight or circular piece of a curve in world coordinates; an arc turns counter-clockwise about Axis.
    internal struct CurveSeg
    {
        internal Point3d Start;
        internal Point3d End;
        internal Point3d Center;
        internal Vector3d Axis;
        internal double Sweep;

        internal bool IsArc => Sweep != 0;

        internal static CurveSeg Straight(Point3d a, Point3d b)
        {
            return new CurveSeg { Start = a, End = b };
        }

        internal static CurveSeg Circular(Point3d center, Vector3d axis, Point3d start, double sweep)
        {
            CurveSeg s = new CurveSeg { Start = start, Center = center, Axis = axis.GetNormal(), Sweep = sweep };
            s.End = s.PointAt(1);
            return s;
        }

        // A polyline piece from a to b with the given bulge, counter-clockwise about normal when the bulge is positive.
        internal static CurveSeg FromBulge(Point3d a, Point3d b, double bulge, Vector3d normal)
        {
            if (bulge == 0 || a.IsEqualTo(b))
            {
                return Straight(a, b);
            }
            double sweep = 4 * Math.Atan(Math.Abs(bulge));
            Vector3d axis = (bulge > 0 ? normal : normal.Negate()).GetNormal();
            Vector3d chord = a.GetVectorTo(b);
            double radius = chord.Length / (2 * Math.Sin(sweep / 2));
            Point3d mid = a + chord / 2;
            Point3d center = mid + axis.CrossProduct(chord.GetNormal()) * (radius * Math.Cos(sweep / 2));
            return new CurveSeg { Start = a, End = b, Center = center, Axis = axis, Sweep = sweep };
        }

        internal double Radius => Start.DistanceTo(Center);

        internal double Length => IsArc ? Radius * Sweep : Start.DistanceTo(End);

        internal double Bulge(Vector3d normal)
        {
            return IsArc ? Math.Tan(Sweep / 4) * Math.Sign(Axis.DotProduct(normal)) : 0;
        }

        internal Point3d PointAt(double t)
        {
            if (!IsArc)
            {
                return Start + Start.GetVectorTo(End) * t;
            }
            Vector3d u = Center.GetVectorTo(Start);
            Vector3d w = Axis.CrossProduct(u);
            return Center + u * Math.Cos(t * Sweep) + w * Math.Sin(t * Sweep);
        }

        internal Vector3d DerivativeAt(double t)
        {
            if (!IsArc)
            {
                return Start.GetVectorTo(End);
            }
            Vector3d u = Center.GetVectorTo(Start);
            Vector3d w = Axis.CrossProduct(u);
            return (u * -Math.Sin(t * Sweep) + w * Math.Cos(t * Sweep)) * Sweep;
        }

        internal double ClosestT(Point3d p, bool extend)
        {
            if (!IsArc)
            {
                Vector3d d = Start.GetVectorTo(End);
                double len2 = d.LengthSqrd;
                double t = len2 == 0 ? 0 : Start.GetVectorTo(p).DotProduct(d) / len2;
                return extend ? t : Math.Max(0, Math.Min(1, t));
            }
            Vector3d u = Center.GetVectorTo(Start);
            Vector3d w = Axis.CrossProduct(u);
            Vector3d q = Center.GetVectorTo(p);
            double ang = Math.Atan2(q.DotProduct(w), q.DotProduct(u));
            if (ang < 0)
            {
                ang += 2 * Math.PI;
            }
            if (ang <= Sweep + 1e-12)
            {
                return Math.Min(1, ang / Sweep);
            }
            return PointAt(0).DistanceTo(p) <= PointAt(1).DistanceTo(p) ? 0 : 1;
        }

        internal CurveSeg Reversed()
        {
            CurveSeg s = this;
            s.Start = End;
            s.End = Start;
            s.Axis = Axis.Negate();
            return s;
        }

        internal Extents3d AddTo(Extents3d? ext)
        {
            Extents3d e = EntGeom.Add(EntGeom.Add(ext, Start), End);
            if (!IsArc)
            {
                return e;
            }
            Vector3d u = Center.GetVectorTo(Start);
            Vector3d w = Axis.CrossProduct(u);
            for (int k = 0; k < 3; k++)
            {
                double phi = Math.Atan2(w[k], u[k]);
                for (int j = 0; j < 2; j++)
                {
                    double a = phi + j * Math.PI;
                    a = a - 2 * Math.PI * Math.Floor(a / (2 * Math.PI));
                    if (a <= Sweep)
                    {
                        e.AddPoint(Center + u * Math.Cos(a) + w * Math.Sin(a));
                    }
                }
            }
            return e;
        }

        internal CurveSeg TransformBy(Matrix3d m)
        {
            if (!IsArc)
            {
                return Straight(Start.TransformBy(m), End.TransformBy(m));
            }
            return new CurveSeg
            {
                Start = Start.TransformBy(m),
                End = End.TransformBy(m),
                Center = Center.TransformBy(m),
                Axis = EntGeom.Det(m) < 0 ? EntGeom.TransformNormal(Axis, m).Negate() : EntGeom.TransformNormal(Axis, m),
                Sweep = Sweep,
            };
        }

        // The piece as a stand-alone entity: a Line or an Arc.
        internal Curve ToCurve(Vector3d normal)
        {
            if (!IsArc)
            {
                return new Line(Start, End);
            }
            CurveSeg s = Axis.DotProduct(normal) < 0 ? Reversed() : this;
            Vector3d n = s.Axis;
            double a0 = EntGeom.OcsAngle(s.Center.GetVectorTo(s.Start), n);
            return new Arc(s.Center, n, Radius, a0, a0 + Sweep);
        }
    }

    [Serializable]
    public abstract partial class Curve : Entity
    {
        // The curve's pieces in world coordinates.
        internal abstract CurveSeg[] Segments();

        // The curve parameter at fraction t of piece i, and its rate of change along the piece.
        internal virtual double ToParam(int i, double t) => i + t;

        internal virtual double ParamPerPiece(int i) => 1;

        internal virtual void FromParam(double param, out int i, out double t)
        {
            int n = Segments().Length;
            i = (int)Math.Floor(param);
            i = Math.Max(0, Math.Min(n - 1, i));
            t = param - i;
        }

        internal virtual bool IsClosedCurve => false;

        public bool Closed => IsClosedCurve;

        public virtual double StartParam => ToParam(0, 0);

        public virtual double EndParam => ToParam(Segments().Length - 1, 1);

        public virtual Point3d StartPoint
        {
            get => GetPointAtParameter(StartParam);
            set => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        }

        public virtual Point3d EndPoint
        {
            get => GetPointAtParameter(EndParam);
            set => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        }

        internal double CurveLength
        {
            get
            {
                double sum = 0;
                foreach (CurveSeg s in Segments())
                {
                    sum += s.Length;
                }
                return sum;
            }
        }

        /// <summary>
        /// Nothing here checks that the parameter lies between StartParam and EndParam, so a value
        /// outside that range still becomes a point by extending or wrapping the nearest piece,
        /// whereas AutoCAD throws eInvalidInput.
        /// </summary>
        public Point3d GetPointAtParameter(double value)
        {
            CurveSeg[] segs = Segments();
            FromParam(value, out int i, out double t);
            return segs[i].PointAt(t);
        }

        public double GetParameterAtPoint(Point3d point)
        {
            CurveSeg[] segs = Segments();
            int best = 0;
            double bestT = 0;
            double bestD = double.MaxValue;
            for (int i = 0; i < segs.Length; i++)
            {
                double t = segs[i].ClosestT(point, false);
                double d = segs[i].PointAt(t).DistanceTo(point);
                if (d < bestD - 1e-12)
                {
                    best = i;
                    bestT = t;
                    bestD = d;
                }
            }
            if (bestD > 1e-6 * Math.Max(1, point.GetAsVector().Length))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            }
            return ToParam(best, bestT);
        }

        public double GetDistanceAtParameter(double value)
        {
            CurveSeg[] segs = Segments();
            FromParam(value, out int i, out double t);
            double sum = 0;
            for (int k = 0; k < i; k++)
            {
                sum += segs[k].Length;
            }
            return sum + segs[i].Length * t;
        }

        public Vector3d GetFirstDerivative(double value)
        {
            CurveSeg[] segs = Segments();
            FromParam(value, out int i, out double t);
            return segs[i].DerivativeAt(t) / ParamPerPiece(i);
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                CurveSeg[] segs = Segments();
                if (segs.Length == 0)
                {
                    throw new Runtime.Exception(ErrorStatus.InvalidExtents);
                }
                Extents3d? ext = null;
                foreach (CurveSeg s in segs)
                {
                    ext = s.AddTo(ext);
                }
                return ext.Value;
            }
        }
    }

    [Serializable]
    public partial class Line : Curve
    {
        private Point3d start;
        private Point3d end;

        public Line()
        {
        }

        public Line(Point3d pointer1, Point3d pointer2)
        {
            start = pointer1;
            end = pointer2;
        }

        public override Point3d StartPoint
        {
            get => start;
            set => start = value;
        }

        public override Point3d EndPoint
        {
            get => end;
            set => end = value;
        }

        public double Length => start.DistanceTo(end);

        internal override CurveSeg[] Segments() => new[] { CurveSeg.Straight(start, end) };

        internal override double ToParam(int i, double t) => t * Length;

        internal override double ParamPerPiece(int i) => Length == 0 ? 1 : Length;

        internal override void FromParam(double param, out int i, out double t)
        {
            i = 0;
            t = Length == 0 ? 0 : param / Length;
        }

        public override void TransformBy(Matrix3d transform)
        {
            start = start.TransformBy(transform);
            end = end.TransformBy(transform);
        }
    }

    [Serializable]
    public partial class Circle : Curve
    {
        private Point3d center;
        private Vector3d normal = Vector3d.ZAxis;
        private double radius;

        public Circle()
        {
        }

        public Circle(Point3d center, Vector3d normal, double radius)
        {
            this.center = center;
            this.normal = normal.GetNormal();
            this.radius = radius;
        }

        public Point3d Center
        {
            get => center;
            set => center = value;
        }

        public Vector3d Normal
        {
            get => normal;
            set => normal = value.GetNormal();
        }

        public double Radius
        {
            get => radius;
            set => radius = value;
        }

        internal override bool IsClosedCurve => true;

        internal override CurveSeg[] Segments()
        {
            Point3d start = center + EntGeom.OcsDirection(0, normal) * radius;
            return new[] { CurveSeg.Circular(center, normal, start, 2 * Math.PI) };
        }

        internal override double ToParam(int i, double t) => t * 2 * Math.PI;

        internal override double ParamPerPiece(int i) => 2 * Math.PI;

        internal override void FromParam(double param, out int i, out double t)
        {
            i = 0;
            t = param / (2 * Math.PI);
        }

        /// <summary>
        /// The radius is scaled by a single factor whatever the matrix is; AutoCAD throws
        /// eCannotScaleNonUniformly when the transform scales the circle's plane unevenly.
        /// </summary>
        public override void TransformBy(Matrix3d transform)
        {
            radius *= EntGeom.PlaneScale(normal, transform);
            center = center.TransformBy(transform);
            normal = EntGeom.TransformNormal(normal, transform);
        }
    }

    [Serializable]
    public partial class Arc : Curve
    {
        private Point3d center;
        private Vector3d normal = Vector3d.ZAxis;
        private double radius;
        private double startAngle;
        private double endAngle;

        public Arc()
        {
        }

        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            this.center = center;
            this.normal = normal.GetNormal();
            this.radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Point3d Center
        {
            get => center;
            set => center = value;
        }

        public Vector3d Normal
        {
            get => normal;
            set => normal = value.GetNormal();
        }

        public double Radius
        {
            get => radius;
            set => radius = value;
        }

        public double StartAngle
        {
            get => startAngle;
            set => startAngle = Normalize(value);
        }

        public double EndAngle
        {
            get => endAngle;
            set => endAngle = Normalize(value);
        }

        public double TotalAngle
        {
            get
            {
                double sweep = endAngle - startAngle;
                return sweep <= 0 ? sweep + 2 * Math.PI : sweep;
            }
        }

        private static double Normalize(double a)
        {
            return a - 2 * Math.PI * Math.Floor(a / (2 * Math.PI));
        }

        internal override CurveSeg[] Segments()
        {
            Point3d start = center + EntGeom.OcsDirection(startAngle, normal) * radius;
            return new[] { CurveSeg.Circular(center, normal, start, TotalAngle) };
        }

        internal override double ToParam(int i, double t) => startAngle + t * TotalAngle;

        internal override double ParamPerPiece(int i) => TotalAngle;

        internal override void FromParam(double param, out int i, out double t)
        {
            i = 0;
            t = (param - startAngle) / TotalAngle;
        }

        public override void TransformBy(Matrix3d transform)
        {
            CurveSeg s = Segments()[0].TransformBy(transform);
            if (EntGeom.Det(transform) < 0)
            {
                s = s.Reversed();
            }
            center = s.Center;
            normal = s.Axis;
            radius = s.Radius;
            startAngle = EntGeom.OcsAngle(center.GetVectorTo(s.Start), normal);
            endAngle = Normalize(startAngle + s.Sweep);
        }
    }
}
