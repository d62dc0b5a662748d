// Stand-in for AutoCAD's managed API (not Autodesk's code): Region and Solid3d, kept as planar loops and extruded prisms.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A closed planar boundary: vertices with bulges taken counter-clockwise about Normal.
    [Serializable]
    internal sealed class PlanarLoop
    {
        internal List<Point3d> Points = new List<Point3d>();
        internal List<double> Bulges = new List<double>();
        internal Vector3d Normal = Vector3d.ZAxis;
        internal bool IsCircle;

        internal static PlanarLoop FromSegments(IList<CurveSeg> segs, Vector3d? normal)
        {
            PlanarLoop loop = new PlanarLoop();
            foreach (CurveSeg s in segs)
            {
                loop.Points.Add(s.Start);
            }
            Vector3d n = normal ?? Vector3d.ZAxis;
            if (!normal.HasValue)
            {
                CurveSeg arc = new List<CurveSeg>(segs).Find(s => s.IsArc);
                n = arc.IsArc ? arc.Axis : Newell(loop.Points);
            }
            if (n.IsZeroLength())
            {
                throw new Runtime.Exception(ErrorStatus.DegenerateGeometry);
            }
            loop.Normal = n.GetNormal();
            foreach (CurveSeg s in segs)
            {
                loop.Bulges.Add(s.Bulge(loop.Normal));
            }
            return loop;
        }

        internal static PlanarLoop FromCircle(Point3d center, Vector3d normal, double radius)
        {
            Vector3d u = EntGeom.OcsDirection(0, normal) * radius;
            PlanarLoop loop = new PlanarLoop { Normal = normal.GetNormal(), IsCircle = true };
            loop.Points.Add(center + u);
            loop.Points.Add(center - u);
            loop.Bulges.Add(1);
            loop.Bulges.Add(1);
            return loop;
        }

        private static Vector3d Newell(List<Point3d> pts)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d a = pts[i];
                Point3d b = pts[(i + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }

        internal CurveSeg[] Segments()
        {
            CurveSeg[] segs = new CurveSeg[Points.Count];
            for (int i = 0; i < Points.Count; i++)
            {
                segs[i] = CurveSeg.FromBulge(Points[i], Points[(i + 1) % Points.Count], Bulges[i], Normal);
            }
            return segs;
        }

        // Area counted positive when the loop runs counter-clockwise about Normal.
        internal double SignedArea()
        {
            Matrix3d toPlane = Matrix3d.WorldToPlane(Normal);
            double area = 0;
            for (int i = 0; i < Points.Count; i++)
            {
                Point3d a = Points[i].TransformBy(toPlane);
                Point3d b = Points[(i + 1) % Points.Count].TransformBy(toPlane);
                area += (a.X * b.Y - b.X * a.Y) / 2;
                double bulge = Bulges[i];
                if (bulge != 0)
                {
                    double sweep = 4 * Math.Atan(Math.Abs(bulge));
                    double chord = new Vector2d(b.X - a.X, b.Y - a.Y).Length;
                    double r = chord / (2 * Math.Sin(sweep / 2));
                    area += Math.Sign(bulge) * r * r * (sweep - Math.Sin(sweep)) / 2;
                }
            }
            return area;
        }

        internal PlanarLoop TransformBy(Matrix3d m)
        {
            bool mirror = EntGeom.Det(m) < 0;
            PlanarLoop loop = new PlanarLoop { Normal = EntGeom.TransformNormal(Normal, m), IsCircle = IsCircle };
            for (int i = 0; i < Points.Count; i++)
            {
                loop.Points.Add(Points[i].TransformBy(m));
                loop.Bulges.Add(mirror ? -Bulges[i] : Bulges[i]);
            }
            return loop;
        }

        internal Extents3d AddTo(Extents3d? ext)
        {
            foreach (CurveSeg s in Segments())
            {
                ext = s.AddTo(ext);
            }
            return ext.Value;
        }

        internal void Explode(Entity source, DBObjectCollection entitySet)
        {
            if (IsCircle)
            {
                Point3d center = Points[0] + Points[0].GetVectorTo(Points[1]) / 2;
                Circle c = new Circle(center, Normal, Points[0].DistanceTo(Points[1]) / 2);
                source.CopyPropertiesTo(c);
                entitySet.Add(c);
                return;
            }
            foreach (CurveSeg s in Segments())
            {
                Curve c = s.ToCurve(Normal);
                source.CopyPropertiesTo(c);
                entitySet.Add(c);
            }
        }
    }

    [Serializable]
    public partial class Region : Entity
    {
        private PlanarLoop loop;

        public Region()
        {
        }

        internal Region(PlanarLoop loop)
        {
            this.loop = loop;
        }

        internal PlanarLoop Loop => loop;

        public double Area => loop == null ? 0 : Math.Abs(loop.SignedArea());

        // One region for every closed loop the curves make, alone (closed curves) or joined end to end.
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            DBObjectCollection result = new DBObjectCollection();
            List<List<CurveSeg>> open = new List<List<CurveSeg>>();
            List<Curve> openSources = new List<Curve>();
            foreach (DBObject obj in curveSegments)
            {
                Curve curve = obj as Curve;
                if (curve == null)
                {
                    continue;
                }
                if (curve is Circle circle)
                {
                    result.Add(MakeRegion(PlanarLoop.FromCircle(circle.Center, circle.Normal, circle.Radius), curve));
                    continue;
                }
                CurveSeg[] segs = curve.Segments();
                if (segs.Length == 0)
                {
                    continue;
                }
                Vector3d? normal = curve is Polyline pl ? pl.Normal : (Vector3d?)null;
                if (curve.Closed || Near(segs[0].Start, segs[segs.Length - 1].End))
                {
                    result.Add(MakeRegion(PlanarLoop.FromSegments(segs, normal), curve));
                }
                else
                {
                    open.Add(new List<CurveSeg>(segs));
                    openSources.Add(curve);
                }
            }
            bool[] used = new bool[open.Count];
            for (int i = 0; i < open.Count; i++)
            {
                if (used[i])
                {
                    continue;
                }
                used[i] = true;
                List<CurveSeg> chain = new List<CurveSeg>(open[i]);
                bool grew = true;
                while (grew && !Near(chain[0].Start, chain[chain.Count - 1].End))
                {
                    grew = false;
                    Point3d end = chain[chain.Count - 1].End;
                    for (int j = 0; j < open.Count && !grew; j++)
                    {
                        if (used[j])
                        {
                            continue;
                        }
                        List<CurveSeg> piece = open[j];
                        if (Near(piece[0].Start, end))
                        {
                            chain.AddRange(piece);
                            used[j] = grew = true;
                        }
                        else if (Near(piece[piece.Count - 1].End, end))
                        {
                            for (int k = piece.Count - 1; k >= 0; k--)
                            {
                                chain.Add(piece[k].Reversed());
                            }
                            used[j] = grew = true;
                        }
                    }
                }
                if (Near(chain[0].Start, chain[chain.Count - 1].End))
                {
                    result.Add(MakeRegion(PlanarLoop.FromSegments(chain, null), openSources[i]));
                }
            }
            if (result.Count == 0)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            }
            return result;
        }

        private static bool Near(Point3d a, Point3d b)
        {
            return a.DistanceTo(b) <= 1e-6 * Math.Max(1, a.GetAsVector().Length);
        }

        private static Region MakeRegion(PlanarLoop loop, Entity source)
        {
            Region region = new Region(loop);
            source.CopyPropertiesTo(region);
            return region;
        }

        public override void TransformBy(Matrix3d transform)
        {
            loop = loop?.TransformBy(transform);
        }

        public override Extents3d GeometricExtents => loop == null
            ? throw new Runtime.Exception(ErrorStatus.InvalidExtents)
            : loop.AddTo(null);

        public override void Explode(DBObjectCollection entitySet)
        {
            loop?.Explode(this, entitySet);
        }
    }

    /// <summary>
    /// Only the volume is carried in this stub; AutoCAD's Solid3d mass properties also give the
    /// centroid, moments of inertia and further values.
    /// </summary>
    public struct Solid3dMassProperties
    {
        internal Solid3dMassProperties(double volume)
        {
            Volume = volume;
        }

        public double Volume { get; }
    }

    // A solid kept as one prism: a planar base loop swept along a straight vector.
    [Serializable]
    public partial class Solid3d : Entity
    {
        private PlanarLoop profile;
        private Vector3d extrusion;
        private bool recordHistory;

        public Solid3d()
        {
        }

        public bool RecordHistory
        {
            get => recordHistory;
            set => recordHistory = value;
        }

        // A box of the given sizes centred on the origin, edges along the world axes.
        public void CreateBox(double xLen, double yLen, double zLen)
        {
            PlanarLoop loop = new PlanarLoop();
            loop.Points.Add(new Point3d(-xLen / 2, -yLen / 2, -zLen / 2));
            loop.Points.Add(new Point3d(xLen / 2, -yLen / 2, -zLen / 2));
            loop.Points.Add(new Point3d(xLen / 2, yLen / 2, -zLen / 2));
            loop.Points.Add(new Point3d(-xLen / 2, yLen / 2, -zLen / 2));
            loop.Bulges.AddRange(new double[] { 0, 0, 0, 0 });
            profile = loop;
            extrusion = new Vector3d(0, 0, zLen);
        }

        public void Extrude(Region region, double height, double taperAngle)
        {
            if (region == null || region.Loop == null || height == 0)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            }
            // Any non-zero taper angle throws in this stub, whereas AutoCAD extrudes the region
            // with the taper applied.
            if (taperAngle != 0)
            {
                throw new Runtime.Exception(ErrorStatus.NotImplementedYet);
            }
            profile = region.Loop.TransformBy(Matrix3d.Identity);
            extrusion = region.Loop.Normal * height;
        }

        public Solid3dMassProperties MassProperties => new Solid3dMassProperties(
            profile == null ? 0 : Math.Abs(profile.SignedArea() * extrusion.DotProduct(profile.Normal)));

        public override void TransformBy(Matrix3d transform)
        {
            if (profile == null)
            {
                return;
            }
            profile = profile.TransformBy(transform);
            extrusion = extrusion.TransformBy(transform);
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                if (profile == null)
                {
                    throw new Runtime.Exception(ErrorStatus.InvalidExtents);
                }
                Extents3d ext = profile.AddTo(null);
                return Top().AddTo(ext);
            }
        }

        private PlanarLoop Top() => profile.TransformBy(Matrix3d.Displacement(extrusion));

        // The faces: the base, the top and a region for every straight side (curved sides are surfaces in AutoCAD).
        public override void Explode(DBObjectCollection entitySet)
        {
            if (profile == null)
            {
                return;
            }
            entitySet.Add(MakeFace(profile));
            entitySet.Add(MakeFace(Top()));
            foreach (CurveSeg s in profile.Segments())
            {
                if (s.IsArc)
                {
                    continue;
                }
                PlanarLoop side = new PlanarLoop();
                side.Points.AddRange(new[] { s.Start, s.End, s.End + extrusion, s.Start + extrusion });
                side.Bulges.AddRange(new double[] { 0, 0, 0, 0 });
                side.Normal = s.Start.GetVectorTo(s.End).CrossProduct(extrusion).GetNormal();
                entitySet.Add(MakeFace(side));
            }
        }

        private Region MakeFace(PlanarLoop loop)
        {
            Region face = new Region(loop);
            CopyPropertiesTo(face);
            return face;
        }
    }
}
