/*
 * Two fence commands. The first reads a polyline, a post height and a largest panel length. It
 * places posts at the vertices and at evenly stepped parameters inside long segments, then makes a
 * post box for every post and, between consecutive posts, a raised panel box and a text label
 * giving the panel length. All of these go into model space in one call. The second asks for a
 * door width, height, hinge side, lock type, insertion point and direction, builds a flat
 * transform from them, and inserts the door and lock definitions from Fence_Door on the fence
 * layer.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Acad_Tool;
using Block_Functions;
using Layer_Functions;
using Matrix_Functions;
using User_Functions;

namespace Fence_Creator
{
    public class Commands
    {
        /// <summary>
        /// Layer for posts, panels and doors; Layer_Handler.GetLayer creates it if the drawing
        /// lacks it.
        /// </summary>
        private const string FenceLayer = "TELROLOR_DET_FEN";
        /// <summary>
        /// Posts are square, this wide on each side, and each panel is shortened by this width so
        /// it fits between post faces.
        /// </summary>
        private const double PostWidth = 60;
        private const double PanelThickness = 20;
        /// <summary>
        /// Gap between the ground and a panel's underside; the post height must exceed it so the
        /// panel height, height - PanelClearance, stays positive.
        /// </summary>
        private const double PanelClearance = 100;
        private const double TextHeight = 100;

        // CPFEN: posts at every vertex and between them so no panel is longer than asked
        public void Cmd_fen()
        {
            if (!User_Handler.TryGetEntity("\nSelect the fence polyline : ", typeof(Polyline), out ObjectId pathId)) return;
            // !(height > PanelClearance) is also true for a null height, so a missing value falls
            // into the same message.
            if (!User_Handler.TryGetDouble("\nInput the post height : ", out double? height) || !(height > PanelClearance))
            {
                User_Handler.WriteLine($"The post height must be larger than {PanelClearance}.");
                return;
            }
            if (!User_Handler.TryGetDouble("\nInput the largest panel length : ", out double? maxLength) || !(maxLength > PostWidth))
            {
                User_Handler.WriteLine($"The panel length must be larger than {PostWidth}.");
                return;
            }

            Database db = pathId.Database;
            List<Point3d> posts = new List<Point3d>();
            bool closed;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Polyline path = (Polyline)tr.GetObject(pathId, OpenMode.ForRead);
                closed = path.Closed;
                // A closed polyline has an extra segment from the last vertex back to the first,
                // so it has as many segments as vertices.
                int segments = closed ? path.NumberOfVertices : path.NumberOfVertices - 1;
                for (int i = 0; i < segments; i++)
                {
                    double length = path.GetDistanceAtParameter(i + 1) - path.GetDistanceAtParameter(i);
                    // A zero-length segment from coincident vertices adds no post, so two posts
                    // never stack at that vertex.
                    if (length < Tolerance.Global.EqualPoint) continue;

                    // Number of parts for this segment, with one post at the start of each part;
                    // the tiny subtraction stops exact multiples from rounding up. Example: length
                    // 5000 with max 2000 gives ceil(2.5) = 3 posts at parameters i, i+1/3 and
                    // i+2/3, while 4000 gives exactly 2.
                    int count = (int)Math.Ceiling(length / maxLength.Value - 1e-9);
                    for (int k = 0; k < count; k++)
                    {
                        posts.Add(path.GetPointAtParameter(i + (double)k / count));
                    }
                }
                // An open path ends at its last vertex, which no segment start covers, so it gets
                // its own post; on a closed path that point is the first post.
                if (!closed)
                {
                    posts.Add(path.GetPoint3dAt(path.NumberOfVertices - 1));
                }
                tr.Commit();
            }

            string fenceLayer = Layer_Handler.GetLayer(db, FenceLayer);
            string textLayer = Layer_Handler.GetLayer(db, NameManager.fen_txt_layer);
            // Panels join consecutive posts, and a closed fence also joins the last post back to
            // the first; fewer than two posts give no panel. Example: 4 posts give 3 panels when
            // open and 4 when closed.
            int panels = posts.Count < 2 ? 0 : closed ? posts.Count : posts.Count - 1;
            List<Entity> entities = new List<Entity>();
            // Starts along +X so that a post with no panel before it still has an orientation.
            Vector3d direction = Vector3d.XAxis;

            for (int j = 0; j < posts.Count; j++)
            {
                Point3d from = posts[j];
                // The modulo wraps the last post back to the first, which only a closed fence's
                // closing panel uses.
                Point3d to = posts[(j + 1) % posts.Count];
                // Posts past the last panel keep the previous panel's direction, so the end post
                // of an open fence lines up with it.
                if (j < panels)
                {
                    direction = from.GetVectorTo(to).GetNormal();
                }
                entities.Add(CreateBox(PostWidth, PostWidth, height.Value, 0, from, direction, fenceLayer));

                if (j >= panels) continue;

                // The panel spans the gap between post faces, half a post width off each end.
                // Example: posts 2000 apart give a 1940 panel.
                double length = from.DistanceTo(to) - PostWidth;
                Point3d mid = from + (to - from) / 2;
                // The panel is centred between the posts, with its underside at PanelClearance and
                // its top at the post height.
                entities.Add(CreateBox(length, PanelThickness, height.Value - PanelClearance, PanelClearance, mid, direction, fenceLayer));

                DBText label = new DBText();
                label.SetDatabaseDefaults();
                label.Position = mid;
                label.Height = TextHeight;
                // The label's rotation is the panel direction's angle in the XY plane.
                label.Rotation = Math.Atan2(direction.Y, direction.X);
                label.TextString = Math.Round(length).ToString();
                label.Layer = textLayer;
                entities.Add(label);
            }

            bgFunction.InsertModelSpace(entities.ToArray());
            User_Handler.WriteLine($"Fence created : {posts.Count} posts, {panels} panels.");
        }

        // FE: a fence door with its lock, inserted at a picked point and direction
        public void CmdFE()
        {
            // A null or non-positive width or height ends the command without a message.
            if (!User_Handler.TryGetInt("\nInput the door width : ", out int? width) || !(width > 0)) return;
            if (!User_Handler.TryGetInt("\nInput the post height : ", out int? height) || !(height > 0)) return;

            HashSet<string> sides = new HashSet<string> { "CW", "CCW" };
            if (!User_Handler.TryGetKeywords("\nHinge side, clockwise or counter-clockwise", sides, "CCW", out string side)) return;

            HashSet<string> locks = new HashSet<string> { Lock_T.XLOCK, Lock_T.XIT_PANIC };
            if (!User_Handler.TryGetKeywords("\nLock type", locks, Lock_T.XLOCK, out string lockType)) return;

            if (!User_Handler.TryGetPoint("\nPick the insertion point : ", out Point3d? origin)) return;
            if (!User_Handler.TryGetPoint("\nPick the direction : ", out Point3d? target)) return;

            Vector3d x = origin.Value.GetVectorTo(target.Value);
            // The direction is flattened onto the XY plane so the door stays upright; a point
            // straight above the origin, or equal to it, gives a zero vector and ends the command.
            x = new Vector3d(x.X, x.Y, 0);
            if (x.IsZeroLength()) return;
            x = x.GetNormal();
            // Local X points toward the picked direction, local Y is Z × X (X turned a quarter
            // turn counter-clockwise), Z stays up, and the origin is the insertion point.
            Matrix3d transform = Matrix_Handler.BuildMatrix(x, Vector3d.ZAxis.CrossProduct(x), Vector3d.ZAxis, origin.Value);

            Fence_Door door = new Fence_Door(width.Value, height.Value, side == "CW");
            string layer = Layer_Handler.GetLayer(HostApplicationServices.WorkingDatabase, FenceLayer);
            // The door and lock definitions are inserted in turn with the same transform; the bool
            // passed for the lock is true when the XLOCK keyword was chosen.
            foreach (ObjectId definition in new[] { door.Load_Door_Definition(), door.Load_Lock_Definition(lockType == Lock_T.XLOCK.ToString()) })
            {
                // A null definition is not inserted; it, like a failed insertion, prints a message
                // and moves on to the next block without ending the command.
                ObjectId id = definition.IsNull ? ObjectId.Null : Block_Handler.InsertBlockReference(definition, transform);
                if (id.IsNull)
                {
                    User_Handler.WriteLine("Fence door block not found.");
                    continue;
                }
                Layer_Handler.SetLayer(id, layer);
            }
        }

        // box standing on its base at point, its length along direction
        private static Solid3d CreateBox(double length, double width, double height, double bottom, Point3d point, Vector3d direction, string layer)
        {
            Solid3d box = new Solid3d();
            box.SetDatabaseDefaults();
            box.CreateBox(length, width, height);
            box.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, bottom + height / 2)));
            box.TransformBy(Matrix_Handler.BuildMatrix(direction, Vector3d.ZAxis.CrossProduct(direction), Vector3d.ZAxis, point));
            box.Layer = layer;
            return box;
        }
    }
}
