/*
 * Builds a steel stair as a block named from its rounded height, angle and width, and reuses any
 * existing definition with that name. BuildStair makes two sloped stringer plates, one on each
 * side, from a 2D outline extruded by Solid_Handler, and treads between them spaced evenly up the
 * rise. The stair rises along +X from the insertion point.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;
using Entity_Functions;
using Matrix_Functions;
using Math_Functions;
using User_Functions;

namespace Stair_Creator
{
    public class Commands
    {
        private const double MaxRiser = 200;
        private const double StringerDepth = 300;
        private const double StringerThickness = 10;
        private const double TreadThickness = 40;

        // STA: a steel stair block Steel-Stair_H{h}_Angle{a}_W{w} rising along +X, inserted at a point
        public void cmd_sta()
        {
            if (!User_Handler.TryGetDouble("Please input the stair height : ", out double? height) || !height.HasValue || height.Value <= 0)
            {
                return;
            }

            // Angles at or below 0 and at or above 90 are refused, because the run is height /
            // tan(angle).
            if (!User_Handler.TryGetDouble("Please input the stair angle (degree) : ", out double? angle) || !angle.HasValue || angle.Value <= 0 || angle.Value >= 90)
            {
                return;
            }

            // The width must leave space between the two stringer plates.
            if (!User_Handler.TryGetDouble("Please input the stair width : ", out double? width) || !width.HasValue || width.Value <= 2 * StringerThickness)
            {
                return;
            }

            if (!User_Handler.TryGetPoint("Please select the insertion point : ", out Point3d? point) || !point.HasValue)
            {
                return;
            }

            // The values are rounded for the block name, and the stair is built from the rounded
            // values, so the name matches the geometry it creates.
            int h = (int)Math.Round(height.Value);
            int a = (int)Math.Round(angle.Value);
            int w = (int)Math.Round(width.Value);
            string name = $"Steel-Stair_H{h}_Angle{a}_W{w}";

            // An existing definition with this name is reused as it is.
            ObjectId definition = Block_Handler.GetBlockDefinition(name);
            if (definition == ObjectId.Null)
            {
                definition = Block_Handler.CreateBlockTableRecord(HostApplicationServices.WorkingDatabase, name, BuildStair(h, a, w).ToArray(), UnitsValue.Millimeters);
            }

            Block_Handler.InsertBlockReference(definition, Matrix3d.Displacement(point.Value.GetAsVector()));
            User_Handler.WriteLine("Stair inserted : " + name);
        }

        private static List<Entity> BuildStair(double height, double angle, double width)
        {
            List<Entity> ents = new List<Entity>();
            // Horizontal length of the stair. Example: height 1000 at 45 degrees gives a run of
            // 1000.
            double run = height / Math.Tan(Unit_Handler.deg_to_rad(angle));
            // Half the clear width between the stringers' inner faces.
            double inner = width / 2 - StringerThickness;

            // stringers: the slope line on top, cut vertically at both ends, one on each side
            double depth = Math.Min(StringerDepth, height);
            // Outline in the stringer's own plane, X along the run and Y up, with the top slope
            // running from the last point back to the first. Example: height 1000, run 1000 and
            // depth 300 give (0,0), (300,0), (1000,700) and (1000,1000).
            List<Tuple<Point2d, double>> side = new List<Tuple<Point2d, double>>
            {
                Tuple.Create(new Point2d(0, 0), 0.0),
                Tuple.Create(new Point2d(depth * run / height, 0), 0.0),
                Tuple.Create(new Point2d(run, height - depth), 0.0),
                Tuple.Create(new Point2d(run, height), 0.0),
            };
            // When depth reaches the height, the second and third points both become (run, 0), so
            // one is removed and the outline is a triangle.
            if (depth >= height)
            {
                side.RemoveAt(2);
            }

            // Plate faces at y = width/2 and y = -inner; extruding toward -Y makes the plates
            // cover inner to width/2 and -width/2 to -inner, so both stay inside the stair width.
            foreach (double y in new[] { width / 2, -inner })
            {
                Solid3d stringer = Solid_Handler.CreateSolidFromPoints(StringerThickness, side);
                // A null solid from the helper leaves that plate out.
                if (stringer != null)
                {
                    // local X along the run, local Y up, extrusion towards -Y
                    stringer.TransformBy(Matrix_Handler.BuildMatrix(Vector3d.XAxis, Vector3d.ZAxis, -Vector3d.YAxis, new Point3d(0, y, 0)));
                    ents.Add(stringer);
                }
            }

            // treads: one a riser, the top one being the upper floor
            int steps = (int)Math.Ceiling(height / MaxRiser);
            double riser = height / steps;
            double going = run / steps;
            // Only steps - 1 treads are made, since the top step is the upper floor; each spans
            // i·going to (i+1)·going between the stringers' inner faces. Example: run 1000 with 5
            // steps gives treads from 200–400 up to 800–1000.
            for (int i = 1; i < steps; i++)
            {
                List<Tuple<Point2d, double>> tread = new List<Tuple<Point2d, double>>
                {
                    Tuple.Create(new Point2d(i * going, -inner), 0.0),
                    Tuple.Create(new Point2d((i + 1) * going, -inner), 0.0),
                    Tuple.Create(new Point2d((i + 1) * going, inner), 0.0),
                    Tuple.Create(new Point2d(i * going, inner), 0.0),
                };
                Solid3d solid = Solid_Handler.CreateSolidFromPoints(TreadThickness, tread);
                if (solid != null)
                {
                    // The tread is placed TreadThickness below i·riser, so a tread of that
                    // thickness extruded upward from z = 0 tops out at the riser height.
                    solid.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, i * riser - TreadThickness)));
                    ents.Add(solid);
                }
            }

            return ents;
        }
    }
}
