/*
 * Registers AutoCAD commands. Most of them add or remove pairs of slope-marking lines inside the
 * block definitions of model-space inserts. INCA works out the lines from bravitoInfo data and
 * INCASTA from numbers parsed out of block names, while INCD erases them. All three keep a Boolean
 * "Inclined" xrecord on each insert as the record of whether marks were drawn, and work on a layer
 * name returned by Layer_Handler.GetLayer. The other commands report on a picked block, create and
 * open or load an index configuration text file, delegate a block search, and hide layers through
 * a one-line layer script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using UI_Functions;

[assembly: CommandClass(typeof(Acad_Tool.Program))]
namespace Acad_Tool
{
    public partial class Program
    {
        /// <summary>
        /// Draws two converging lines inside the definition of each model-space insert that
        /// bravitoInfo.getBravitoInfo recognises as a nose-over or straight conveyor and that is
        /// not already flagged. The lines go into the shared block definition, not model space, so
        /// every reference to that definition shows them, while the flag is written per reference.
        /// Nothing is kept unless the loop finishes and the transaction commits.
        /// </summary>
        [CommandMethod("INCA")]
        public void cmdINCA()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // Gate used by most commands: when CheckDomain returns false the command prints a
            // message and does nothing else.
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                // The returned layer name is used both for the colour change and as the Layer of
                // every new line, and lt[device_layer] requires that layer to exist in the table
                // by this point.
                string device_layer = Layer_Functions.Layer_Handler.GetLayer(db, "BGH_BLK_DET_Incline-Mark");

                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                LayerTableRecord device_layer_record = tr.GetObject(lt[device_layer], OpenMode.ForWrite) as LayerTableRecord;
                // The layer colour is reset to a fixed RGB value on every run, whether or not any
                // line gets drawn.
                device_layer_record.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(91, 91, 91);

                // Holds the block definition ids given marks during this run. A later reference to
                // one of them only receives the flag, so the definition never gets a second pair
                // of lines in the same run. The list starts empty each time the command runs.
                List<ObjectId> inclineMarkList = new List<ObjectId>();

                foreach (ObjectId id in ms)
                {
                    // An object whose "Inclined" record holds true as its first value is skipped,
                    // while one with no record or a false value goes on. This check runs before
                    // the INSERT test, so it is made for every model-space object.
                    ResultBuffer xrecord = Xrecord_Functions.Xrecord_Handler.GetXrecord(id, "Inclined");
                    if (xrecord != null)
                    {
                        TypedValue[] tv_array = xrecord.AsArray();
                        TypedValue tv = tv_array[0];
                        if (System.Convert.ToBoolean(tv.Value))
                        {
                            continue;
                        }
                    }

                    // Only block references are processed; any other object is passed over without
                    // a flag.
                    if (id.ObjectClass.DxfName == "INSERT")
                    {
                        // check if the block is a bravito powered block, for non bravito powered block, don't do anything
                        bravitoInfo b_info = bravitoInfo.getBravitoInfo(id);
                        if (b_info == null)
                        {
                            continue;
                        }

                        double width = b_info.Width;             // the width of curve block
                        double backward_vec_len = 10;          // distance from the center of the block to the hypothetical center of the slope line
                        // Starting offset straight up the block's Z axis. The straight branch uses
                        // it unchanged, while the nose-over branch replaces it with a vector of
                        // the same length tilted by the slope angle.
                        Vector3d backward_vec = new Vector3d(0, 0, backward_vec_len);

                        BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;

                        // the definition is shared: its slope lines are already there
                        if (inclineMarkList.Contains(br.BlockTableRecord))
                        {
                            // The flag is set to true even though nothing new is drawn, so the
                            // next INCA run skips this reference and INCD treats it as marked.
                            ResultBuffer mark_result = new ResultBuffer();
                            mark_result.Add(new TypedValue((int)DxfCode.Bool, true));
                            Xrecord_Functions.Xrecord_Handler.SetXrecord(id, "Inclined", mark_result);
                            continue;
                        }

                        // Nose-over geometry is built in the block's own coordinates from the
                        // origin along X, with Z as height. Slope is read in degrees and made
                        // positive for the trigonometry, and only its sign picks the branch, so a
                        // slope of exactly 0 takes the tilt-down branch.
                        if (b_info.BravitoType == Bravito_T.ConveyorModelNoseOver)
                        {
                            // get the slope length, the slope line start from 0 to this point
                            // angle in rad
                            double angle = Math.Abs(b_info.Slope * Math.PI / 180);
                            Point3d right_point, left_point, middle_point, straight_bell_end, bell_end;

                            if (b_info.Slope > 0) // conveyor tilt up
                            {
                                // Tilt up: the apex lies on the slope at StartStation +
                                // FixedSlopeLength + AdjustSlopeLength from the origin, and the
                                // base lies 145 along it. For Slope 30, slope_vec is (0.866, 0,
                                // 0.5), so the base is (125.6, 0, 72.5), and backward_vec becomes
                                // (-5, 0, 8.66), which is perpendicular to the slope and lifts the
                                // marks 10 units off it.
                                Vector3d slope_vec = new Vector3d(1, 0, Math.Tan(angle)).GetNormal();
                                straight_bell_end = (new Point3d()).Add(slope_vec.MultiplyBy(145));
                                bell_end = (new Point3d()).Add(slope_vec.MultiplyBy(b_info.StartStation + b_info.FixedSlopeLength + b_info.AdjustSlopeLength));
                                backward_vec = new Vector3d(-Math.Sin(angle) * backward_vec_len, 0, Math.Cos(angle) * backward_vec_len);
                            }
                            else // conveyor tilt down
                            {
                                // Tilt down: the horizontal run ends at StartStation plus the
                                // fixed, adjusted and extra-bend horizontal lengths. The next line
                                // then adds the end point of a circular bend of Radius swept
                                // through the slope angle, which for Radius 1000 and Slope -10 is
                                // (173.6, 0, -15.2).
                                bell_end = (new Point3d()).Add(new Vector3d(b_info.StartStation + b_info.FixedHorizontalLength + b_info.AdjustHorizontalLength + b_info.XtraBendLengthHorizontal, 0, 0));
                                bell_end = bell_end.Add(new Vector3d(b_info.Radius * Math.Sin(angle), 0, -b_info.Radius + b_info.Radius * Math.Cos(angle)));
                                Vector3d slope_vec = new Vector3d(1, 0, -Math.Tan(angle)).GetNormal();
                                // From the bend end, the base is carried down the slope by the
                                // extra-bend elevation, fixed and adjusted slope lengths plus
                                // EndStation, less 145. The apex moves only by
                                // XtraBendLengthElevation, so the lines run from far down the
                                // slope back up toward the bend.
                                straight_bell_end = bell_end.Add(slope_vec.MultiplyBy(b_info.XtraBendLengthElevation + b_info.FixedSlopeLength + b_info.AdjustSlopeLength + b_info.EndStation - 145));
                                bell_end = bell_end.Add(slope_vec.MultiplyBy(b_info.XtraBendLengthElevation));
                                // X is positive here because the slope descends. This keeps the
                                // offset perpendicular to the downward slope and above it; its dot
                                // product with slope_vec is sin·cos − sin·cos = 0.
                                backward_vec = new Vector3d(Math.Sin(angle) * backward_vec_len, 0, Math.Cos(angle) * backward_vec_len);
                            }

                            // right_point is reused. It is first the +Y edge at the base, giving
                            // left_point, then the −Y edge, giving middle_point. Both edges are
                            // half the width off centre and shifted by backward_vec, and both
                            // lines end at the shifted apex, forming a V toward bell_end.
                            right_point = straight_bell_end.Add(new Vector3d(0, width / 2, 0));
                            left_point = right_point.Add(backward_vec);
                            right_point = straight_bell_end.Add(new Vector3d(0, -width / 2, 0));
                            middle_point = right_point.Add(backward_vec);
                            Point3d right_end_point = bell_end.Add(backward_vec);

                            // set up the return buffer
                            ResultBuffer result = new ResultBuffer();
                            result.Add(new TypedValue((int)DxfCode.Bool, true));
                            Xrecord_Functions.Xrecord_Handler.SetXrecord(id, "Inclined", result);

                            Line right_slope_line = new Line(left_point, right_end_point);
                            Line middle_slope_line = new Line(middle_point, right_end_point);
                            right_slope_line.Layer = device_layer;
                            middle_slope_line.Layer = device_layer;

                            // Opening the definition for write and appending the lines puts them
                            // in every insert of this block; AddNewlyCreatedDBObject binds each
                            // new line to the transaction.
                            BlockTableRecord block = tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;
                            block.AppendEntity(right_slope_line);
                            block.AppendEntity(middle_slope_line);
                            tr.AddNewlyCreatedDBObject(right_slope_line, true);
                            tr.AddNewlyCreatedDBObject(middle_slope_line, true);
                            // Recorded so that other references to this definition met later in
                            // the loop only get the flag.
                            inclineMarkList.Add(br.BlockTableRecord);
                        }
                        else if (b_info.BravitoType == Bravito_T.ConveyorModelStraight)
                        {
                            // The block's X axis in world coordinates sets the direction. A
                            // positive Z component puts the width edges at x=145 and the apex at
                            // Length−145, and a negative one swaps them. For Length 2000 and width
                            // 600 with X rising, the lines run from (145, ±300, 10) to (1855, 0,
                            // 10).
                            Vector3d xAxis = br.BlockTransform.CoordinateSystem3d.Xaxis;
                            double epsilon = 0.0001;
                            Point3d right_point, left_point;
                            if (xAxis.Z > epsilon)
                            {
                                right_point = new Point3d(145, 0, 0);
                                left_point = new Point3d(b_info.Length - 145, 0, 0);
                            }
                            else if (xAxis.Z < -epsilon)
                            {
                                left_point = new Point3d(145, 0, 0);
                                right_point = new Point3d(b_info.Length - 145, 0, 0);
                            }
                            else
                            {
                                // A level block, with |Z| within 0.0001, gets no lines and no
                                // flag, so it is examined again on the next run.
                                continue;
                            }

                            Point3d middle_point = right_point.Add(new Vector3d(0, width / 2, 0)).Add(backward_vec);
                            Point3d right_end_point = right_point.Add(new Vector3d(0, -width / 2, 0)).Add(backward_vec);
                            Point3d backward_point = left_point.Add(backward_vec);

                            ResultBuffer result = new ResultBuffer();
                            result.Add(new TypedValue((int)DxfCode.Bool, true));
                            Xrecord_Functions.Xrecord_Handler.SetXrecord(id, "Inclined", result);

                            Line right_slope_line = new Line(middle_point, backward_point);
                            Line middle_slope_line = new Line(right_end_point, backward_point);
                            right_slope_line.Layer = device_layer;
                            middle_slope_line.Layer = device_layer;

                            BlockTableRecord block = tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;
                            block.AppendEntity(right_slope_line);
                            block.AppendEntity(middle_slope_line);
                            tr.AddNewlyCreatedDBObject(right_slope_line, true);
                            tr.AddNewlyCreatedDBObject(middle_slope_line, true);
                            inclineMarkList.Add(br.BlockTableRecord);
                        }
                        else
                        {
                            // Other conveyor types are left untouched and unflagged.
                            continue;
                        }

                    }
                }
                // Commit keeps all flags and lines together, and Regen redraws the drawing so
                // inserts show their changed definitions.
                tr.Commit();
                ed.Regen();
            }
        }

        /// <summary>
        /// Removes the marks. For each model-space insert whose "Inclined" record exists and does
        /// not begin with false, every entity on the mark layer inside its block definition is
        /// erased and the flag is set to false. A record with no values is treated like a true
        /// flag, since the false check only runs when there is at least one value.
        /// </summary>
        [CommandMethod("INCD")]
        public void cmdINCD()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                string device_layer = Layer_Functions.Layer_Handler.GetLayer(db, "BGH_BLK_DET_INCLINE-MARK");

                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                LayerTableRecord device_layer_record = tr.GetObject(lt[device_layer], OpenMode.ForWrite) as LayerTableRecord;
                device_layer_record.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(91, 91, 91);

                foreach (ObjectId id in ms)
                {
                    ResultBuffer xrecord = Xrecord_Functions.Xrecord_Handler.GetXrecord(id, "Inclined");
                    if (xrecord == null)
                    {
                        continue;
                    }

                    TypedValue[] tv_array = xrecord.AsArray();
                    if (tv_array.Length >= 1)
                    {
                        TypedValue tv = tv_array[0];
                        if (!System.Convert.ToBoolean(tv.Value))
                        {
                            continue;
                        }
                    }

                    if (id.ObjectClass.DxfName == "INSERT")
                    {
                        BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        // Because the definition is shared, the first flagged reference erases the
                        // marks for all of its inserts. Later references to the same definition
                        // find nothing left on the layer but still have their flag reset.
                        BlockTableRecord block = tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;
                        foreach (ObjectId entId in block)
                        {
                            Entity ent = tr.GetObject(entId, OpenMode.ForWrite) as Entity;
                            // Layer names are compared ignoring case and surrounding spaces, and
                            // anything on that layer inside the definition is erased, whether or
                            // not these commands drew it.
                            if (ent.Layer.Trim().ToUpper() == device_layer.Trim().ToUpper())
                            {
                                ent.Erase();
                            }
                        }

                        // set up the return buffer
                        ResultBuffer result = new ResultBuffer();
                        // Writing false instead of removing the record lets the drawing commands
                        // run again: INCA goes on when it reads false, and
                        // relabel_sta_inclination_record returns false for it.
                        result.Add(new TypedValue((int)DxfCode.Bool, false));
                        Xrecord_Functions.Xrecord_Handler.SetXrecord(id, "Inclined", result);
                    }
                }
                tr.Commit();
                ed.Regen();
            }
        }

        // this command is used to create the slope when the model space block have gone throught the process of RENAMINDEX, (which does not store a bravito info for more)
        [CommandMethod("INCASTA")]
        public void cmdINCASTA()
        {
            // Stair inserts are found by name alone, and the slope lines come from the height,
            // angle and width encoded in that name.
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                string device_layer = Layer_Functions.Layer_Handler.GetLayer(db, "BGH_BLK_DET_Incline-Mark");

                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                LayerTableRecord device_layer_record = tr.GetObject(lt[device_layer], OpenMode.ForWrite) as LayerTableRecord;
                device_layer_record.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(91, 91, 91);

                // Holds the block names given marks in this run. Unlike INCA, it keys on the name
                // rather than the definition id.
                List<string> inclineMarkList = new List<string>();

                foreach (ObjectId id in ms)
                {
                    if (id.ObjectClass.DxfName == "INSERT")
                    {
                        BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        // The pattern is not anchored, so extra text around it still matches.
                        // Because \d* allows the numbers to be missing, such names get through
                        // here and are rejected by the parse step below.
                        var regex = new System.Text.RegularExpressions.Regex(@"Steel-Stair_H\d*_Angle\d*_W\d*");
                        if (!regex.IsMatch(br.Name))
                        {
                            continue;
                        }

                        if (inclineMarkList.Contains(br.Name))
                        {
                            ResultBuffer mark_result = new ResultBuffer();
                            mark_result.Add(new TypedValue((int)DxfCode.Bool, true));
                            Xrecord_Functions.Xrecord_Handler.SetXrecord(id, "Inclined", mark_result);
                            continue;
                        }

                        // Skips a reference that is already flagged true. It also skips one with
                        // no record whose definition already holds a mark-layer entity, in which
                        // case the helper writes the true flag first. A false flag returns false,
                        // so the lines are drawn again.
                        if (relabel_sta_inclination_record(id))
                        {
                            continue;
                        }

                        // With a zero offset the lines lie directly on the stair geometry, and the
                        // Add calls below leave the points unchanged.
                        double backward_vec_len = 0;          // distance from the center of the block to the hypothetical center of the slope line
                        Vector3d backward_vec = new Vector3d(0, 0, backward_vec_len);

                        var hexp = new System.Text.RegularExpressions.Regex(@"(?<=H)\d*");
                        var angGexp = new System.Text.RegularExpressions.Regex(@"(?<=Angle)\d*");
                        var wexp = new System.Text.RegularExpressions.Regex(@"(?<=W)\d*");
                        // Each lookbehind takes the digits right after the first H, Angle or W in
                        // the name; for Steel-Stair_H3000_Angle45_W900 this gives 3000, 45 and
                        // 900.
                        string hmatch = hexp.Match(br.Name).Value;
                        string angGmatch = angGexp.Match(br.Name).Value;
                        string wmatch = wexp.Match(br.Name).Value;

                        // see if the angular height, angle, width are successfully captured
                        bool res_H = double.TryParse(hmatch, out double height);
                        bool res_ANGG = double.TryParse(angGmatch, out double angleG);
                        bool res_W = double.TryParse(wmatch, out double width);
                        // An empty or unparsable value skips the insert with no flag and before
                        // its name is recorded, so another reference with the same name is tried
                        // again.
                        if (!(res_H && res_ANGG && res_W))
                        {
                            continue;
                        }

                        inclineMarkList.Add(br.Name);

                        // Both base points sit at the origin, half the width either side of the
                        // centre line.
                        Point3d right_point = (new Point3d(0, width / 2, 0)).Add(new Vector3d(0, 0, backward_vec_len));
                        Point3d middle_point = (new Point3d(0, -width / 2, 0)).Add(new Vector3d(0, 0, backward_vec_len));

                        double rad = Math_Functions.Unit_Handler.deg_to_rad(angleG);
                        // The apex is at the top of the flight, with a horizontal run of height /
                        // tan(angle). Height 3000 at 45 degrees gives (3000, 0, 3000), and at 30
                        // degrees it gives about (5196, 0, 3000).
                        Point3d last_point = (new Point3d(height / Math.Tan(rad), 0, height)).Add(new Vector3d(0, 0, backward_vec_len));

                        // set up the return buffer
                        ResultBuffer result = new ResultBuffer();
                        result.Add(new TypedValue((int)DxfCode.Bool, true));
                        Xrecord_Functions.Xrecord_Handler.SetXrecord(id, "Inclined", result);

                        Line right_slope_line = new Line(right_point, last_point);
                        Line middle_slope_line = new Line(middle_point, last_point);
                        right_slope_line.Layer = device_layer;
                        middle_slope_line.Layer = device_layer;

                        // As in INCA, the lines go into the shared definition, so every insert of
                        // this name shows them.
                        BlockTableRecord block = tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;
                        block.AppendEntity(right_slope_line);
                        block.AppendEntity(middle_slope_line);
                        tr.AddNewlyCreatedDBObject(right_slope_line, true);
                        tr.AddNewlyCreatedDBObject(middle_slope_line, true);
                    }
                }
                tr.Commit();
                ed.Regen();
            }
        }

        // return true if successfully fixed, return false if there is no need to fix
        public bool relabel_sta_inclination_record(ObjectId id)
        {
            // Starts false, so a non-insert with no record, or an insert whose definition has no
            // mark-layer entity, returns false with nothing written.
            bool ret = false;
            Database db = HostApplicationServices.WorkingDatabase;

            // Runs in a transaction of its own, started while the calling command's transaction is
            // still open, and commits it before returning the result.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                string device_layer = Layer_Functions.Layer_Handler.GetLayer(db, "BGH_BLK_DET_Incline-Mark");
                ResultBuffer xrecord = Xrecord_Functions.Xrecord_Handler.GetXrecord(id, "Inclined");
                if (xrecord == null)
                {
                    bool detect_existence = false;
                    // Recovers a missing flag: an unflagged insert whose definition already
                    // contains something on the mark layer is treated as marked, and the search
                    // stops at the first such entity.
                    if (id.ObjectClass.DxfName == "INSERT")
                    {
                        BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        BlockTableRecord block = tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;
                        foreach (ObjectId entId in block)
                        {
                            Entity ent = tr.GetObject(entId, OpenMode.ForWrite) as Entity;
                            if (ent.Layer.Trim().ToUpper() == device_layer.Trim().ToUpper())
                            {
                                detect_existence = true;
                                break;
                            }
                        }
                    }
                    if (detect_existence)
                    {
                        // set up the return buffer
                        ResultBuffer result = new ResultBuffer();
                        result.Add(new TypedValue((int)DxfCode.Bool, true));
                        Xrecord_Functions.Xrecord_Handler.SetXrecord(id, "Inclined", result);
                        ret = true;
                    }
                }
                else
                {
                    TypedValue[] tv_array = xrecord.AsArray();
                    // Only the first value of an existing record counts; true means already
                    // marked, and false means draw again.
                    TypedValue tv = tv_array[0];
                    if (System.Convert.ToBoolean(tv.Value))
                    {
                        ret = true;
                    }
                    else
                    {
                        ret = false;
                    }
                }
                tr.Commit();
                return ret;
            }
        }

        /// <summary>
        /// Reports on one picked object. Once a selection is made, it prints the DXF class name.
        /// Then, for a block reference, it says whether the definition is an overlay or an attached
        /// external reference, or otherwise prints the name from Block_Handler.GetBlockName.
        /// </summary>
        [CommandMethod("INFO")]
        public void cmdINFO()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Database db = HostApplicationServices.WorkingDatabase;
            ObjectId ObjectIdSel = ObjectId.Null;

            PromptSelectionOptions Options_User = new PromptSelectionOptions();
            // SingleOnly ends the selection after one pick, and only the first id is used.
            Options_User.SingleOnly = true;
            PromptSelectionResult Selection_Result = ed.GetSelection(Options_User);

            if (Selection_Result.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nInvalid Selection");
                return;
            }

            ObjectId[] ObjSet = Selection_Result.Value.GetObjectIds();
            if (ObjSet.Count() == 0)
            {
                ed.WriteMessage("\nNo Selection");
                return;
            }

            ObjectIdSel = ObjSet[0];

            if (ObjectIdSel == ObjectId.Null)
            {
                User_Functions.User_Handler.WriteLine("Invalid Id");
                return;
            }

            // for debug purposes
            User_Functions.User_Handler.WriteLine($"Dxf Code : {ObjectIdSel.ObjectClass.DxfName}");

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // block ref
                BlockReference ObjModelReference = tr.GetObject(ObjectIdSel, OpenMode.ForRead) as BlockReference;
                // A non-block object ends the command here; the transaction is committed even
                // though only reads were made.
                if (ObjModelReference == null)
                {
                    tr.Commit();
                    return;
                }

                // block table record
                BlockTableRecord BlockDef = tr.GetObject(ObjModelReference.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (BlockDef == null)
                {
                    tr.Commit();
                    return;
                }

                // External references are described as overlay or attachment only, and a name
                // lookup is done only for local blocks.
                if (BlockDef.IsFromExternalReference)
                {
                    if (BlockDef.IsFromOverlayReference)
                    {
                        ed.WriteMessage(BlockDef.Name + " is a overlay reference\n");
                    }
                    else
                    {
                        ed.WriteMessage(BlockDef.Name + " is a attacment reference\n");
                    }
                }
                else
                {
                    string tempBlkName = Block_Functions.Block_Handler.GetBlockName(ObjectIdSel, true);
                    ed.WriteMessage("\nName : " + tempBlkName);
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Makes sure the configuration folder and index file exist, and writes default prefix
        /// lines only when the file is new, so existing edits are never overwritten. It then opens
        /// the file through Process.Start with the program Windows associates with it.
        /// </summary>
        [CommandMethod("INDEXCONFIG")]
        public void cmdIndexconfig()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            DirectoryInfo cfg_direc = new DirectoryInfo("C:\\CPConfiguration");
            if (!cfg_direc.Exists)
            {
                // A failure to create the folder is reported and ends the command before any file
                // is touched.
                try
                {
                    cfg_direc.Create();
                }
                catch
                {
                    ed.WriteMessage("\nError Creating Configuration Directory.");
                    return;
                }
            }

            FileInfo index_file = new FileInfo(cfg_direc.FullName + "\\index.config.txt");
            if (!index_file.Exists)
            {
                try
                {
                    // Create returns an open stream, which is closed at once so File.WriteAllText
                    // can reopen the path.
                    FileStream fs = index_file.Create();
                    fs.Close();

                    // The default text tells the user to run LOADINDEXCONFIG to apply changes.
                    // Lines starting with // are notes for the reader, and the prefix lines give
                    // one default prefix per block kind.
                    var file_content = new StringBuilder();
                    file_content.AppendLine("// This is a comment ignored by the computer");
                    file_content.AppendLine("// This setting will be applied to command rindex and nindex");
                    file_content.AppendLine("// You need to run LOADINDEXCONFIG in AutoCAD to apply the changes");
                    file_content.AppendLine("");
                    file_content.AppendLine("");
                    file_content.AppendLine("// default values for bravito tool");
                    file_content.AppendLine("prefix bravito-conveyor = CON");
                    file_content.AppendLine("prefix bravito-curve = CRV");
                    file_content.AppendLine("prefix bravito-vsu = VSU");
                    file_content.AppendLine("prefix bravito-merge = MER");
                    file_content.AppendLine("prefix bravito-divert = DIV");
                    file_content.AppendLine("");
                    file_content.AppendLine("// customized block prefix");
                    file_content.AppendLine("// map-name-to-prefix VSU = VSU");
                    file_content.AppendLine("// map-name-to-prefix DIV = DIV");
                    File.WriteAllText(index_file.FullName, file_content.ToString());

                }
                catch
                {
                    ed.WriteMessage("\nError Creating Confiuration Files.");
                    return;
                }
            }

            // Reached both for a new file and an existing one, so the command always ends by
            // opening the file when no earlier step failed.
            System.Diagnostics.Process.Start(index_file.FullName);
        }
        /// <summary>
        /// Reads the index file, turns it into one string with Configuration_Parser.Parse_File,
        /// stores that under the index_config user setting and echoes it. An ArgumentNullException
        /// from parsing is printed and ends the command before the setting changes.
        /// </summary>
        [CommandMethod("LOADINDEXCONFIG")]
        public void cmdLOADINDEXCONFIG()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }
            DirectoryInfo cfg_direc = new DirectoryInfo("C:\\CPConfiguration");
            FileInfo index_file = new FileInfo(cfg_direc.FullName + "\\index.config.txt");
            Configuration_Parser parser = new Configuration_Parser();
            string index_config;
            try
            {
                index_config = parser.Parse_File(index_file);
            }
            catch (ArgumentNullException ex)
            {
                ed.WriteMessage(ex.Message);
                return;
            }
            // Save writes the user settings to disk so the value is still there in later sessions.
            Properties.Settings.Default["index_config"] = index_config;
            Properties.Settings.Default.Save();
            ed.WriteMessage(index_config);
        }
        /// <summary>
        /// Delegates to cmdLF on a new Find_Block.Commands instance; unlike most commands here it
        /// has no CheckDomain gate.
        /// </summary>
        [CommandMethod("LF", CommandFlags.Redraw)]
        public void CmdLF()
        {
            Find_Block.Commands F_B = new Find_Block.Commands();
            F_B.cmdLF();
        }
        [CommandMethod("LAYF")]
        public void CmdLAYF()
        {
            // A cancelled or failed prompt ends the command without running any script.
            bool got_pattern = User_Functions.User_Handler.TryGetString("\nInput the layer pattern to freeze the layer : ", out string pattern);
            if (!got_pattern) return;

            // The pattern goes into the script text exactly as typed, so any spaces or extra words
            // become part of what the layer-script compiler parses.
            string script = $"hide layer {pattern}";

            var compiler = Layer_Script.CompilerSettings.SetupCompiler();
            var pc = new Layer_Script.LayerScriptProcessor();

            // This static setting stays true after the command ends, for any later script run
            // through ScriptingFramework.
            Scripting_Framework.ScriptingFramework.ExecuteOnlyOnCurrentDocument = true;

            Scripting_Framework.ScriptingFramework.ExecuteScript(compiler, pc, script);
        }




    }
}
