// Stand-in for AutoCAD's managed API (not Autodesk's code): Polyline (lightweight, with bulges and widths), Polyline3d and Poly3dType.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly3dType
    {
        SimplePoly = 0,
        QuadSplinePoly = 1,
        CubicSplinePoly = 2,
    }

    [Serializable]
    public partial class Polyline : Curve
    {
        private List<Point2d> points = new List<Point2d>();
        private List<double> bulges = new List<double>();
        private List<double> startWidths = new List<double>();
        private List<double> endWidths = new List<double>();
        private bool closed;
        private double elevation;
        private double thickness;
        private Vector3d normal = Vector3d.ZAxis;

        public Polyline()
        {
        }

        public Polyline(int vertices)
        {
        }

        public int NumberOfVertices => points.Count;

        public new bool Closed
        {
            get => closed;
            set => closed = value;
        }

        internal override bool IsClosedCurve => closed;

        public double Elevation
        {
            get => elevation;
            set => elevation = value;
        }

        public double Thickness
        {
            get => thickness;
            set => thickness = value;
        }

        public Vector3d Normal
        {
            get => normal;
            set => normal = value.GetNormal();
        }

        public Matrix3d Ecs => Matrix3d.PlaneToWorld(normal);

        public double Length => CurveLength;

        public bool HasWidth
        {
            get
            {
                for (int i = 0; i < points.Count; i++)
                {
                    if (startWidths[i] != 0 || endWidths[i] != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public double ConstantWidth
        {
            get
            {
                double w = points.Count == 0 ? 0 : startWidths[0];
                for (int i = 0; i < points.Count; i++)
                {
                    if (startWidths[i] != w || endWidths[i] != w)
                    {
                        throw new Runtime.Exception(ErrorStatus.NotApplicable);
                    }
                }
                return w;
            }
            set
            {
                for (int i = 0; i < points.Count; i++)
                {
                    startWidths[i] = value;
                    endWidths[i] = value;
                }
            }
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            points.Insert(index, pt);
            bulges.Insert(index, bulge);
            startWidths.Insert(index, startWidth);
            endWidths.Insert(index, endWidth);
        }

        public Point2d GetPoint2dAt(int index) => points[index];

        public Point3d GetPoint3dAt(int index)
        {
            Point2d p = points[index];
            return new Point3d(p.X, p.Y, elevation).TransformBy(Ecs);
        }

        public double GetBulgeAt(int index) => bulges[index];

        public override Point3d StartPoint => GetPoint3dAt(0);

        public override Point3d EndPoint => closed ? GetPoint3dAt(0) : GetPoint3dAt(points.Count - 1);

        internal override CurveSeg[] Segments()
        {
            int n = points.Count;
            if (n == 0)
            {
                return new CurveSeg[0];
            }
            if (n == 1)
            {
                return new[] { CurveSeg.Straight(GetPoint3dAt(0), GetPoint3dAt(0)) };
            }
            int count = closed ? n : n - 1;
            CurveSeg[] segs = new CurveSeg[count];
            for (int i = 0; i < count; i++)
            {
                segs[i] = CurveSeg.FromBulge(GetPoint3dAt(i), GetPoint3dAt((i + 1) % n), bulges[i], normal);
            }
            return segs;
        }

        public override void TransformBy(Matrix3d transform)
        {
            Matrix3d ecs = Ecs;
            double scale = EntGeom.PlaneScale(normal, transform);
            bool mirror = EntGeom.Det(transform) < 0;
            Vector3d newNormal = EntGeom.TransformNormal(normal, transform);
            Matrix3d toPlane = Matrix3d.WorldToPlane(newNormal);
            for (int i = 0; i < points.Count; i++)
            {
                Point3d q = new Point3d(points[i].X, points[i].Y, elevation).TransformBy(ecs).TransformBy(transform).TransformBy(toPlane);
                points[i] = new Point2d(q.X, q.Y);
                startWidths[i] *= scale;
                endWidths[i] *= scale;
                if (mirror)
                {
                    bulges[i] = -bulges[i];
                }
            }
            elevation = new Point3d(0, 0, elevation).TransformBy(ecs).TransformBy(transform).TransformBy(toPlane).Z;
            thickness *= scale;
            normal = newNormal;
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (CurveSeg s in Segments())
            {
                Curve c = s.ToCurve(normal);
                CopyPropertiesTo(c);
                entitySet.Add(c);
            }
        }
    }

    [Serializable]
    public partial class Polyline3d : Curve
    {
        private List<Point3d> points = new List<Point3d>();
        private bool closed;

        public Polyline3d()
        {
        }

        /// <summary>
        /// The type argument is ignored, so every Polyline3d here is made of straight segments
        /// through the given points. AutoCAD keeps the type and fits a spline for QuadSplinePoly
        /// and CubicSplinePoly.
        /// </summary>
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            foreach (Point3d p in vertices)
            {
                points.Add(p);
            }
            this.closed = closed;
        }

        public new bool Closed
        {
            get => closed;
            set => closed = value;
        }

        internal override bool IsClosedCurve => closed;

        public double Length => CurveLength;

        internal override CurveSeg[] Segments()
        {
            int n = points.Count;
            if (n < 2)
            {
                return n == 0 ? new CurveSeg[0] : new[] { CurveSeg.Straight(points[0], points[0]) };
            }
            int count = closed ? n : n - 1;
            CurveSeg[] segs = new CurveSeg[count];
            for (int i = 0; i < count; i++)
            {
                segs[i] = CurveSeg.Straight(points[i], points[(i + 1) % n]);
            }
            return segs;
        }

        public override void TransformBy(Matrix3d transform)
        {
            for (int i = 0; i < points.Count; i++)
            {
                points[i] = points[i].TransformBy(transform);
            }
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (CurveSeg s in Segments())
            {
                Line l = new Line(s.Start, s.End);
                CopyPropertiesTo(l);
                entitySet.Add(l);
            }
        }
    }
}
