/*
 * Commands that build a handrail from a polyline and later rebuild it at a new height. BuildRail
 * reads the path, places posts at points no more than MaxPostSpacing apart, adds a rail box at the
 * top of each span, and wraps all the solids into a new, uniquely named block inserted in place.
 * The path's handle and the height are stored in an Xrecord under the key Handrail on the block
 * reference. The edit command reads them back, builds a new rail on the old rail's layer, and
 * erases the old block only after that.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;
using Layer_Functions;
using Matrix_Functions;
using Xrecord_Functions;
using USR = User_Functions.User_Handler;

namespace Handrail_Creator
{
    public class Commands
    {
        private const string XrecordKey = "Handrail";
        private const string LayerName = "TELROLOR_DET_HANDRAIL";
        private const double MaxPostSpacing = 1500;
        private const double PostSize = 50;
        private const double RailSize = 50;

        public void cmd_rail()
        {
            // Cancelling or selecting nothing ends the command quietly.
            if (!USR.TryGetEntity("\nPlease select the handrail path polyline : ", typeof(Polyline), out ObjectId pathId) || pathId.IsNull)
            {
                return;
            }

            if (!USR.TryGetDouble("\nPlease input the handrail height : ", out double? height) || !height.HasValue || height.Value <= 0)
            {
                return;
            }

            BuildRail(pathId, height.Value, LayerName);
        }

        public void cmd_rail_edit()
        {
            if (!USR.TryGetEntity("\nPlease select the handrail : ", typeof(BlockReference), out ObjectId railId) || railId.IsNull)
            {
                return;
            }

            ResultBuffer data = Xrecord_Handler.GetXrecord(railId, XrecordKey);
            if (data == null)
            {
                USR.WriteLine("The selected block is not a handrail.");
                return;
            }

            TypedValue[] values = data.AsArray();
            Database db = railId.Database;
            // The first stored value is the path's handle as a hexadecimal string, parsed back to
            // a handle to find the path in the same database; if the lookup fails, pathId stays
            // null.
            db.TryGetObjectId(new Handle(Convert.ToInt64((string)values[0].Value, 16)), out ObjectId pathId);
            if (pathId.IsNull || pathId.IsErased)
            {
                USR.WriteLine("The handrail path no longer exists.");
                return;
            }

            // The second stored value, the old height, is shown in the prompt.
            if (!USR.TryGetDouble($"\nPlease input the new handrail height <{values[1].Value}> : ", out double? height) || !height.HasValue || height.Value <= 0)
            {
                return;
            }

            string layer = Layer_Handler.GetLayer(db, railId);
            // The old block is erased only after the new one is inserted, so a failed build keeps
            // the existing handrail.
            if (BuildRail(pathId, height.Value, layer).IsNull)
            {
                return;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                tr.GetObject(railId, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
        }

        private static ObjectId BuildRail(ObjectId pathId, double height, string layer)
        {
            Database db = pathId.Database;
            List<Entity> solids = new List<Entity>();
            string handle;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Polyline path = (Polyline)tr.GetObject(pathId, OpenMode.ForRead);
                handle = path.Handle.ToString();
                List<Point3d> points = GetPathPoints(path);
                // GetPathPoints repeats the start point at the end of a closed path, so that last
                // point gets no post and no two posts stand in one place.
                int postCount = path.Closed ? points.Count - 1 : points.Count;
                for (int i = 0; i < postCount; i++)
                {
                    Point3d pt = points[i];
                    Solid3d post = new Solid3d();
                    post.CreateBox(PostSize, PostSize, height);
                    // CreateBox centres the box on the origin, so the post is lifted by half its
                    // height to stand on the path point.
                    post.TransformBy(Matrix3d.Displacement(pt.GetAsVector() + new Vector3d(0, 0, height / 2)));
                    solids.Add(post);
                }

                // One rail for each consecutive pair of points, which on a closed path includes
                // the closing span, because its last point equals the first.
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    Vector3d along = points[i].GetVectorTo(points[i + 1]);
                    // A zero-length span gives no rail.
                    if (along.Length < Tolerance.Global.EqualPoint)
                    {
                        continue;
                    }

                    Vector3d x = along.GetNormal();
                    // Y is horizontal and across the span, so x × y is the direction perpendicular
                    // to the span in its vertical plane; the rail tilts with a sloped span.
                    Vector3d y = Vector3d.ZAxis.CrossProduct(x).GetNormal();
                    // The centre is the span's midpoint raised by height - RailSize/2, so a level
                    // rail's top face sits at the handrail height.
                    Point3d centre = points[i] + along / 2 + new Vector3d(0, 0, height - RailSize / 2);
                    Solid3d rail = new Solid3d();
                    rail.CreateBox(along.Length, RailSize, RailSize);
                    rail.TransformBy(Matrix_Handler.BuildMatrix(x, y, x.CrossProduct(y), centre));
                    solids.Add(rail);
                }

                tr.Commit();
            }

            // Each build gets a new definition name with a suffix from
            // Block_Handler.get_unique_block_name.
            string name = "HANDRAIL_" + Block_Handler.get_unique_block_name(db);
            ObjectId btrId = Block_Handler.CreateBlockTableRecord(db, name, solids.ToArray(), new string[0]);
            ObjectId railId = Block_Handler.InsertBlockReference(btrId, Matrix3d.Identity);
            // A failed insertion returns the null id, which cmd_rail_edit treats as failure, and
            // it then keeps the old rail.
            if (railId.IsNull)
            {
                return railId;
            }

            Layer_Handler.SetLayer(railId, Layer_Handler.GetLayer(db, layer));
            Xrecord_Handler.SetXrecord(railId, XrecordKey, new ResultBuffer(
                new TypedValue((int)DxfCode.Text, handle),
                new TypedValue((int)DxfCode.Real, height)));
            USR.WriteLine($"Handrail created : {solids.Count} solid(s), height {height}.");
            return railId;
        }

        private static List<Point3d> GetPathPoints(Polyline path)
        {
            List<Point3d> points = new List<Point3d>();
            int segments = path.Closed ? path.NumberOfVertices : path.NumberOfVertices - 1;
            for (int i = 0; i < segments; i++)
            {
                double length = path.GetDistanceAtParameter(i + 1) - path.GetDistanceAtParameter(i);
                // Each segment gets at least one part, so even a zero-length segment gives a
                // point; the tiny subtraction keeps exact multiples of MaxPostSpacing from
                // rounding up. Example: 3200 gives ceil(2.13) = 3 parts.
                int parts = Math.Max(1, (int)Math.Ceiling(length / MaxPostSpacing - 1e-9));
                for (int j = 0; j < parts; j++)
                {
                    points.Add(path.GetPointAtParameter(i + (double)j / parts));
                }
            }

            // The point at parameter segments ends the list: the last vertex of an open path, or
            // the start point again on a closed one.
            points.Add(path.GetPointAtParameter(segments));
            return points;
        }
    }
}
