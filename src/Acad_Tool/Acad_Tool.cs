/*
 * Adds AutoCAD commands that work on the active drawing. They select mirrored block references,
 * draw a thin solid box between two picked points, purge the drawing and reset its view, start the
 * fence tool, and draw incline marks inside block definitions. Each command with a command
 * attribute first calls bgFunction.CheckDomain and stops with a message if it fails. The commands
 * read model space through a transaction on the working database and commit after their edits. Two
 * methods without a command attribute flip blocks scaled by -1 back to positive scale and replace
 * spaces in block names with dashes.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Compiler_Functions;
using Entity_Functions;
using Matrix_Functions;
using Math_Functions;
using UI_Functions;
using User_Functions;
using Xrecord_Functions;
using Layer_Functions;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;


#endregion

namespace Acad_Tool
{
    public partial class Program
    {

        /// <summary>
        /// FMB finds every block reference in model space with a negative X, Y or Z scale factor (a
        /// mirrored insert) and passes them to Utils.SelectObjects so they end up selected for the
        /// user.
        /// </summary>
        [CommandMethod("FMB")]
        public void cmdFMB()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            else
            {
                // Ids are collected first and selected once after the loop, so the whole set
                // becomes a single selection.
                List<ObjectId> ids = new();

                using (Transaction tr =
                      HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(HostApplicationServices.WorkingDatabase.BlockTableId,
                                                                     OpenMode.ForRead) as BlockTable;
                    BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace],
                                                                    OpenMode.ForRead) as BlockTableRecord;



                    try
                    {
                        foreach (ObjectId id in btr)
                        {
                            // Comparing the runtime class name filters by type without opening
                            // each object, so only block references get opened.
                            if (id.ObjectClass.Name ==
                                RXObject.GetClass(typeof(BlockReference)).Name)
                            {
                                BlockReference acBlkRef;
                                acBlkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                                Scale3d sf = acBlkRef.ScaleFactors;

                                // One negative factor is enough: scale (1, -1, 1) is collected,
                                // (1, 1, 1) is not.
                                if (sf.X < 0.00 || sf.Y < 0.00 || sf.Z < 0)
                                {
                                    ids.Add(id);
                                }
                            }

                        }

                        Utils.SelectObjects(ids.ToArray());
                        tr.Commit();
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        // Only AutoCAD runtime exceptions are caught and reported, and the
                        // transaction is then disposed without being committed.
                        ed.WriteMessage("\nError : " + ex.Message);
                    }
                }
            }

        }

        /// <summary>
        /// FPP asks for two points and adds a solid box to model space. The box is 3 units wide and
        /// 100 high, and its length is the horizontal distance between the points, laid along the
        /// line from the first point.
        /// </summary>
        [CommandMethod("FPP")]
        public static void cmdFPP()
        {
            PromptPointOptions pointSettings = new PromptPointOptions("\nPlease Select A Point : ");


            // Both prompts reuse these options, so neither accepts typed text or an empty Enter.
            pointSettings.AllowArbitraryInput = false;
            pointSettings.AllowNone = false;

            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // The user's UCS is saved so every exit path below can restore it after the command
            // has worked in world coordinates.
            Matrix3d current = ed.CurrentUserCoordinateSystem;

            // With an identity UCS, GetPoint returns world coordinates, which the box placement
            // below relies on.
            ed.CurrentUserCoordinateSystem = Matrix3d.Identity;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                ed.CurrentUserCoordinateSystem = current;
                return;
            }

            else
            {
                PromptPointResult ppr_sp = ed.GetPoint(pointSettings);

                if (ppr_sp.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nInvliad Selection, Program Exited\n");
                    ed.CurrentUserCoordinateSystem = current;
                    return;
                }

                PromptPointResult ppr_ep = ed.GetPoint(pointSettings);
                if (ppr_ep.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nInvliad Selection, Program Exited\n");
                    ed.CurrentUserCoordinateSystem = current;
                    return;
                }

                Point3d sp = ppr_sp.Value;
                Point3d ep = ppr_ep.Value;

                // The end point is moved to the start point's height so only the horizontal span
                // counts: sp (0,0,5) and ep (30,40,20) give ref_p (30,40,5) and a length of 50.
                Point3d ref_p = new Point3d(ep.X, ep.Y, sp.Z);


                var selected_dis = sp.DistanceTo(ref_p);
                // Points with the same XY position would give a zero length and a direction vector
                // that cannot be normalised, so the command stops.
                if (sp.IsEqualTo(ref_p))
                {
                    ed.WriteMessage("\nInvliad Selection, Program Exited\n");
                    ed.CurrentUserCoordinateSystem = current;
                    return;
                }

                var box = new Solid3d();

                box.SetDatabaseDefaults();

                // CreateBox centres the solid on the origin, so a 50-long box spans X -25 to 25, Y
                // -1.5 to 1.5 and Z -50 to 50.
                box.CreateBox(selected_dis, 3.00, 100.00);

                // Shifting by half of each size puts a corner at the origin: X 0 to length, Y 0 to
                // 3, Z 0 to 100.
                Matrix3d displace = Matrix3d.Displacement(new Vector3d(selected_dis / 2.00, 1.50, 50));

                Vector3d direction = sp.GetVectorTo(ref_p).GetNormal();
                Vector3d normal = new Vector3d(0, 0, 1);
                // Z crossed with the direction gives the horizontal axis a quarter turn
                // counterclockwise, so for direction (1,0,0) the box's 3-unit width extends along
                // (0,1,0), to the left of the picked line.
                Vector3d perpendicular = normal.CrossProduct(direction).GetNormal();

                Matrix3d rotation = Matrix_Handler.BuildMatrix(direction, perpendicular, normal, sp);

                // The displacement must come first, so the box is positioned in its own frame
                // before the frame built from these axes and sp places it in the drawing.
                box.TransformBy(displace);
                box.TransformBy(rotation);

                // The new solid becomes part of the drawing only after both AppendEntity and
                // AddNewlyCreatedDBObject have run inside this transaction.
                using (Transaction tr = Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
                {
                    var bt = tr.GetObject(HostApplicationServices.WorkingDatabase.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    ms.AppendEntity(box);
                    tr.AddNewlyCreatedDBObject(box, true);

                    tr.Commit();
                }

                ed.CurrentUserCoordinateSystem = current;


            }

        }

        /// <summary>
        /// FD purges the active database through Database_Handler.PurgeAll and reports the count.
        /// It then makes layer 0 current, switches to a top view and zooms to extents.
        /// </summary>
        [CommandMethod("FD")]
        public void PurgeCurrentDocument()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            // The UCS is set to world before the view is reset, and the user's UCS is not restored
            // afterwards.
            ed.CurrentUserCoordinateSystem = Matrix3d.Identity;


            var count = Database_Handler.PurgeAll(db);

            // A count of 1 prints "object"; any other count, including 0, prints "objects".
            ed.WriteMessage(
                "\nPurged {0} object{1} from the current database.",
                count, (count == 1 ? "" : "s")
            );


            db.Clayer = db.LayerZero;
            View_Handler.SetViewTop(db);
            Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication.ZoomExtents();


        }

        /// <summary>
        /// UsePickSet makes objects selected before the command starts available to it. After the
        /// domain check, all the work is handed to Fence_Creator.Commands.CmdFE.
        /// </summary>
        [CommandMethod("FE", CommandFlags.UsePickSet)]
        public void cmdFE()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Fence_Creator.Commands commands = new();
            commands.CmdFE();
        }

        /// <summary>
        /// Rebuilds selected block references that have a scale factor of exactly -1 so their scale
        /// becomes 1, 1, 1. Other negative values such as -2 are left alone.
        /// </summary>
        public void cmd_fix_mx()
        {

            User_Handler.WriteLine("This Program fix the scaling of the block with x = -1, y = -1 or z = -1");
            User_Handler.WriteLine("You have to be sure the blocks are symetric, otherwise the result will be different than the model");


            if (!User_Handler.TrySelectEntities("Please select block to fix : ", out var ids)) return;
            // An empty selection returns before any transaction is started.
            if (ids == null || ids.Count() == 0) return;

            using (var tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // The DXF name "INSERT" filters out everything but block references before any
                    // object is opened.
                    if (id.ObjectClass.DxfName != "INSERT")
                    {
                        continue;
                    }

                    var bref = tr.GetObject(id, OpenMode.ForRead) as BlockReference;

                    if (bref == null)
                    {
                        continue;
                    }

                    var sc = bref.ScaleFactors;

                    // A reference is skipped unless at least one factor is exactly -1.
                    if (sc.X != -1 && sc.Y != -1 && sc.Z != -1)
                    {
                        continue;
                    }

                    var tm = bref.BlockTransform;

                    // Each axis is normalised and multiplied by its scale factor, so a factor of
                    // -1 reverses that axis, for example sc.X -1 makes x the negated unit X axis.
                    var x = tm.CoordinateSystem3d.Xaxis.GetNormal() * sc.X;
                    var y = tm.CoordinateSystem3d.Yaxis.GetNormal() * sc.Y;
                    var z = tm.CoordinateSystem3d.Zaxis.GetNormal() * sc.Z;

                    // fix collects a half turn about the block origin for each -1 factor,
                    // pre-multiplied onto the earlier ones: the X and Y cases turn about z, the Z
                    // case about y.
                    Matrix3d fix = Matrix3d.Identity;

                    if (sc.X == -1)
                    {
                        fix = Matrix3d.Rotation(Math.PI, z, tm.CoordinateSystem3d.Origin).PreMultiplyBy(fix);
                    }
                    if (sc.Y == -1)
                    {
                        fix = Matrix3d.Rotation(Math.PI, z, tm.CoordinateSystem3d.Origin).PreMultiplyBy(fix);
                    }
                    if (sc.Z == -1)
                    {
                        fix = Matrix3d.Rotation(Math.PI, y, tm.CoordinateSystem3d.Origin).PreMultiplyBy(fix);
                    }

                    var newt = Matrix_Handler.BuildMatrix(x, y, z, tm.CoordinateSystem3d.Origin);
                    // Pre-multiplying applies the half turns after newt, rotating the rebuilt
                    // frame about its origin.
                    newt = newt.PreMultiplyBy(fix);


                    bref.UpgradeOpen();

                    // The scale is reset first. Applying the inverse of the resulting
                    // BlockTransform then returns the reference to the world origin with no
                    // rotation, so newt alone sets its final placement.
                    bref.ScaleFactors = new Scale3d(1, 1, 1);

                    bref.TransformBy(bref.BlockTransform.Inverse());

                    bref.TransformBy(newt);
                }


                // All changed references are saved together, and an exception inside the loop
                // leaves the transaction uncommitted, so none are saved.
                tr.Commit();
            }
        }

        /// <summary>
        /// Renames block definitions referenced from model space whose names contain a space,
        /// replacing each space with a dash.
        /// </summary>
        public void cmd_fix_space()
        {

            using (var tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var bt_id = HostApplicationServices.WorkingDatabase.BlockTableId;
                var bt = tr.GetObject(bt_id, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                // cache holds names already handled, so a definition used by many references is
                // processed once, including one skipped because of a name clash.
                HashSet<string> cache = new();

                foreach (var id in ms)
                {
                    if (id.ObjectClass.DxfName != "INSERT")
                    {
                        continue;
                    }

                    var bref = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (!bref.Name.Contains(" "))
                    {
                        continue;
                    }


                    if (cache.Contains(bref.Name))
                    {
                        continue;
                    }

                    cache.Add(bref.Name);
                    var def = tr.GetObject(bref.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;
                    // A rename that would duplicate an existing block name is reported and
                    // skipped: "Door A" stays as it is if "Door-A" already exists.
                    if (bt.Has(def.Name.Replace(' ', '-')))
                    {
                        User_Handler.WriteLine("Block \"" + def.Name + "\" not renamed, \"" + def.Name.Replace(' ', '-') + "\" already exists");
                        continue;
                    }
                    def.Name = def.Name.Replace(' ', '-');
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// INCA handles each model-space block reference not yet flagged "Inclined". BB_Parser
        /// reads its geometry, and for a sloped straight or nose-over piece it draws a V of two
        /// lines, raised 10 units, into the block definition on the mark layer.
        /// </summary>
        [CommandMethod("INCA")]
        public void cmd_inca_bb()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            var db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                // The returned value is used as the layer's name, both to look up the layer record
                // and to assign the lines. Each run resets that layer's colour to grey 91,91,91.
                var markLayer = Layer_Handler.GetLayer(db, "BGH_BLK_DET_INCLINE-MARK");
                var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                var ltr = tr.GetObject(lt[markLayer], OpenMode.ForWrite) as LayerTableRecord;

                ltr.Color = Color.FromRgb(91, 91, 91);

                BB_Parser parser = new();
                // marked holds the definitions that already received lines in this run, so a
                // definition shared by many references gets only one V.
                HashSet<ObjectId> marked = new();

                foreach (var id in ms)
                {
                    if (id.ObjectClass.DxfName != "INSERT")
                    {
                        continue;
                    }

                    // A reference whose "Inclined" xrecord starts with true was handled in an
                    // earlier run; a missing xrecord means it has not been handled yet.
                    var xrd = Xrecord_Handler.GetXrecord(id, "Inclined");
                    if (xrd != null)
                    {
                        var bufferArr = xrd.AsArray();
                        if (Convert.ToBoolean(bufferArr[0].Value))
                        {
                            continue;
                        }
                    }




                    double offset = 10;


                    Vector3d vertical = new Vector3d(0, 0, offset);

                    var bref = tr.GetObject(id, OpenMode.ForRead) as BlockReference;

                    // References the parser cannot read are skipped and not flagged, so later runs
                    // try them again.
                    if (!parser.parseBB(id))
                    {
                        continue;
                    }

                    // parser.slope is in degrees and is converted to radians for Math.Tan: 5
                    // degrees is about 0.0873.
                    var angle = parser.slope * Math.PI / 180;




                    Point3d left;
                    Point3d right;
                    Point3d mid;

                    Point3d p2;
                    Point3d p3;

                    // For a nose-over piece, the V's base is moved 145 units along the sloped
                    // direction, away from the start point when the slope is positive and from the
                    // end point when it is negative.
                    if (parser.isNoseOver)
                    {
                        if (parser.slope > 0)
                        {
                            // With a slope of 45 degrees, dir is about (0.707, 0, 0.707), so p2
                            // lies about 102.5 forward of and 102.5 above the start point.
                            Vector3d dir = new Vector3d(1, 0, Math.Tan(angle)).GetNormal();
                            p2 = parser.elevationChangeStart.Add(dir.MultiplyBy(145));
                            p3 = parser.elevationChangeEnd;
                        }
                        else
                        {
                            Vector3d dir = new Vector3d(-1, 0, Math.Tan(angle)).GetNormal();
                            p2 = parser.elevationChangeStart;
                            p3 = parser.elevationChangeEnd.Add(dir.MultiplyBy(145));
                        }


                    }
                    else if (!parser.isCurve)
                    {
                        double tolerance = 0.0001;
                        // A straight piece with |slope| under 0.0001 counts as flat and is skipped
                        // without being flagged.
                        if (Math.Abs(parser.slope) < tolerance)
                        {
                            continue;
                        }


                        Vector3d disLeft = new(145, 0, 0);
                        Vector3d disRight = new(-145, 0, 0);
                        // With a positive slope the V's base sits 145 units inside the start and
                        // its tip 145 units inside the end; a negative slope swaps the ends, so
                        // the tip always marks the opposite side from the base.
                        if (parser.slope > 0)
                        {
                            p2 = parser.elevationChangeStart.Add(disLeft);
                            p3 = parser.elevationChangeEnd.Add(disRight);
                        }
                        else
                        {
                            p3 = parser.elevationChangeStart.Add(disLeft);
                            p2 = parser.elevationChangeEnd.Add(disRight);
                        }


                    }
                    else
                    {
                        // Curved pieces are skipped without being flagged.
                        continue;
                    }

                    // left and right lie half of conWidth either side of p2 in Y, so a conWidth of
                    // 600 places them 300 apart from p2 on each side. Both lines meet at mid,
                    // above p3.
                    left = p2.Add(new Vector3d(0, parser.conWidth / 2, 0)).Add(vertical);
                    right = p2.Add(new Vector3d(0, -parser.conWidth / 2, 0)).Add(vertical);
                    mid = p3.Add(vertical);


                    // The flag is written before the marked check, so every reference of a
                    // definition is flagged, even the ones that add no lines.
                    Xrecord_Handler.SetXrecord(id, "Inclined", new()
                    {
                        new TypedValue((int)DxfCode.Bool, true)
                    });


                    // HashSet.Add returns false for a definition already seen in this run, which
                    // prevents a second V being drawn into it.
                    if (!marked.Add(bref.BlockTableRecord))
                    {
                        continue;
                    }

                    var l1 = new Line(left, mid);
                    var l2 = new Line(right, mid);

                    l1.Layer = markLayer;
                    l2.Layer = markLayer;

                    // The lines are added to the block definition, not to model space, so they
                    // appear in every reference to that definition.
                    var br = tr.GetObject(bref.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;

                    br.AppendEntity(l1);
                    br.AppendEntity(l2);
                    tr.AddNewlyCreatedDBObject(l1, true);
                    tr.AddNewlyCreatedDBObject(l2, true);


                }
                tr.Commit();
                // Regenerating redraws existing references so the new lines in their definitions
                // become visible.
                ed.Regen();
            }






        }

    }

}
