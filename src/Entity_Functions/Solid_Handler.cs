using System;
using System.Collections.Generic;
using Acad_Tool;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Entity_Functions
{
    public static class Solid_Handler
    {
        public static Solid3d CreateSolidFromPoints(int height, Point3d[] pts)
        {
            return bgFunction.CreateSolidFromPoints(height, pts);
        }

        public static Solid3d CreateSolidFromPoints(double height, List<Tuple<Point2d, double>> pointsAndBulges)
        {
            return new Creator().Create(height, pointsAndBulges);
        }

        /// <summary>
        /// Extrudes the circle's region. Any failure returns false with solid null. The circle
        /// remains the caller's to dispose.
        /// </summary>
        public static bool TryCreateCylinder(Circle circle, double height, double taper, out Solid3d solid)
        {
            solid = null;
            try
            {
                DBObjectCollection curves = new DBObjectCollection();
                curves.Add(circle);
                // A single circle yields one closed loop, so the first region is taken.
                Region region = (Region)Region.CreateFromCurves(curves)[0];
                solid = new Solid3d();
                solid.Extrude(region, height, taper);
                region.Dispose();
                return true;
            }
            catch (System.Exception)
            {
                solid = null;
                return false;
            }
        }

        /// <summary>
        /// Lets the static overload call SolidCreator's CreateSolidFromPoints through an instance.
        /// </summary>
        private sealed class Creator : SolidCreator
        {
            public Solid3d Create(double height, List<Tuple<Point2d, double>> pointsAndBulges)
            {
                return CreateSolidFromPoints(height, pointsAndBulges);
            }
        }
    }
}
