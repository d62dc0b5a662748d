/*
 * Registers AutoCAD commands on the partial Program class that insert, replace and annotate
 * conveyor support blocks, report solid volumes, record PEC distances, fill CP attributes,
 * highlight entities and compare two block positions. Most handlers follow the same path: check
 * bgFunction.CheckDomain, prompt the user, open one transaction on the working database, loop over
 * the chosen object ids and commit once at the end. cmdCPRP, cmdCPSP and cmd_cpx carry no
 * CommandMethod attribute here, while CPSP is bound to cmdCPSPX. Several commands (CPBAG,
 * CPBAGSETTING, CPBC, FB, CPFEN) only create a command object from another namespace and forward
 * to it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Block_Functions;
using Entity_Functions;
using User_Functions;
using Matrix_Functions;
using Layer_Functions;
using Math_Functions;

namespace Acad_Tool
{
    public partial class Program
    {
        //Command For Replacing Conveyor Support Posts
        public void cmdCPRP()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            // The registration check comes before any prompt, so an unregistered domain prints the
            // message and ends with nothing selected or changed.
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            //Get Floor Level
            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = "Please Select the Suppports to be Replaced : ";
            PromptSelectionResult selResult = ed.GetSelection(pso);

            // floorlevel stays null when the selection fails; the && on the next test
            // short-circuits, so floorlevel.Status is read only after the selection succeeded.
            PromptDoubleResult floorlevel = null;

            if (selResult.Status == PromptStatus.OK)
            {
                PromptDoubleOptions prInt = new PromptDoubleOptions("Please Input the new Floor Level : ");
                floorlevel = ed.GetDouble(prInt);
            }

            if (selResult.Status == PromptStatus.OK && floorlevel.Status == PromptStatus.OK)
            {
                using (Transaction T = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in selResult.Value.GetObjectIds())
                    {
                        DBObject obj = T.GetObject(id, OpenMode.ForRead);

                        if (obj is BlockReference)
                        {
                            BlockReference br = obj as BlockReference;
                            // The old reference's transform is captured before it is erased so the
                            // replacement gets the same position, rotation and scale.
                            Matrix3d transform = br.BlockTransform;
                            // Height is the vertical gap from the support insertion point to the
                            // floor, e.g. Z 3500 and floor 500 give 3000; Abs keeps it positive
                            // when the floor is above the point.
                            double new_height = Math.Abs(br.Position.Z - floorlevel.Value);

                            String name = Block_Handler.GetBlockName(id, true);
                            
                            // Only references whose resolved block name starts with BGH_SUP_ are
                            // replaced; other selected blocks are left untouched.
                            Regex blockregx = new Regex(@"^BGH_SUP_.*");

                            ed.WriteMessage("\n" + name + " " + blockregx.IsMatch(name).ToString());

                            if (blockregx.IsMatch(name))
                            {
                                String val = Block_Handler.GetDynamicProperty(id, "Incline/Decline");
                                double num;
                                // If the Incline/Decline value does not parse as a number, an
                                // inclination of 0 is passed on instead.
                                bool convert = Double.TryParse(val, out num);
                                // The support file to insert is chosen from the old position, the
                                // new floor level and the inclination.
                                FileInfo blockfile = ConveyorSUP.GetSupportFileInfo(br.Position, floorlevel.Value, convert ? num : 0);

                                ObjectId new_spt = Block_Handler.InsertBlock(blockfile, HostApplicationServices.WorkingDatabase, transform);

                                // Dynamic properties are copied from old to new before Conv Length
                                // is set, so the freshly computed height is the value that
                                // remains.
                                bgFunction.SyncDynamicBlockProps(id, new_spt);

                                Block_Handler.SetDynamicProperty(new_spt, "Conv Length", new_height);                                

                                // The object was opened ForRead, so it must be upgraded before
                                // Erase; the erase only persists when the transaction commits.
                                obj.UpgradeOpen();
                                obj.Erase();
                            }
                        }
                    }

                    T.Commit();
                }
            }
            else
            {
                // This message also appears when the floor level prompt is cancelled, not only on
                // a bad selection.
                ed.WriteMessage("Invalid Selection. Program Exited.");
            }
        }

        [CommandMethod("CPSP")]
        public void cmdCPSPX() //Insert Support Post and Diagonal Brace
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            if(!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            bool status = false;
            List<ObjectId> selected_conveyors;

            // The helper returns false on a cancelled or failed selection, and the command then
            // ends before asking for the floor level.
            status = User_Input_Handler.select_block_references(ed, "\nSelect Conveyors to add Supports : ", out selected_conveyors);

            if (!status) return;

            //Initialize Support Builder

            PromptDoubleOptions pd_floor_lvl = new PromptDoubleOptions("Please Input Floor Level : ");
            pd_floor_lvl.AllowArbitraryInput = false;
            // AllowNone false means pressing Enter without a number is not accepted as an answer.
            pd_floor_lvl.AllowNone = false;

            PromptDoubleResult pr_floor_level = ed.GetDouble(pd_floor_lvl);

            if (pr_floor_level.Status != PromptStatus.OK) return;

            // The cast truncates toward zero, so 1234.9 becomes 1234 and -0.5 becomes 0 before the
            // builder sees it.
            int floor_level = (int)pr_floor_level.Value;

            // One builder serves every conveyor; it is re-initialized per id, and conveyors it
            // rejects are skipped.
            SupportBuilder builder = new SupportBuilder();

            // Both dictionaries are replaced by the builder's results on each iteration; the empty
            // instances created here are only starting values.
            Dictionary<Point3d, int> points_storage = new Dictionary<Point3d, int>();                
            Dictionary<Point3d, ObjectId> support_lib_storage = new Dictionary<Point3d, ObjectId>();

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {

                try
                {
                    foreach (ObjectId id in selected_conveyors)
                    {

                        if (!builder.initialize_conveyor(id))
                            continue;                          

                        // Support points are keyed by their Point3d; an empty or null result means
                        // this conveyor gets no supports.
                        points_storage = builder.calculate_support_points(floor_level);

                        if (points_storage == null || points_storage.Count == 0)
                        {
                            continue;
                        }

                        // Block definitions are built for the computed points and returned keyed
                        // by the same points.
                        support_lib_storage = builder.build_support_definition(db, points_storage);

                        if (support_lib_storage == null || support_lib_storage.Count == 0)
                        {
                            continue;
                        }

                        // The conveyor's own transform is passed on so the placed supports follow
                        // the conveyor's placement.
                        Matrix3d conv_transform = Matrix_Handler.GetTransMatrix(id);

                        builder.place_support_references(support_lib_storage, conv_transform);
                     
                    }
                }
                catch (System.Exception e)
                {
                    // Returning here skips Commit, and disposing the transaction aborts it, so
                    // supports placed for earlier conveyors in the same run are rolled back too.
                    ed.WriteMessage("\n" + e.Message);
                    return;
                }

                trans.Commit();
            }
        }

        /// <summary>
        /// Variant of support insertion driven by ConveyorSUP, which computes points, loads
        /// definitions and places each reference itself.
        /// </summary>
        public void cmdCPSP()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = "\nSelect Conveyors to add Supports : ";

            // The DXF start filter limits the selection to INSERT entities, that is block
            // references.
            TypedValue[] fList = new TypedValue[1] { new TypedValue((int)DxfCode.Start, "INSERT") };
            SelectionFilter selfilter = new SelectionFilter(fList);
            PromptSelectionResult prSelResult = ed.GetSelection(pso, selfilter);

            if (prSelResult.Status != PromptStatus.OK)
                return;

            PromptDoubleOptions pd_floor_lvl = new PromptDoubleOptions("Please Input Floor Level : ");
            pd_floor_lvl.AllowArbitraryInput = false;
            pd_floor_lvl.AllowNone = false;

            PromptDoubleResult pr_floor_level = ed.GetDouble(pd_floor_lvl);

            if (pr_floor_level.Status != PromptStatus.OK)
                return;

            using (Transaction T = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTable tbl_blk = T.GetObject(HostApplicationServices.WorkingDatabase.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Model space is opened for write because each new support reference is appended
                // to it.
                BlockTableRecord tbl_blk_rec = T.GetObject(tbl_blk[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                foreach (ObjectId convey in prSelResult.Value.GetObjectIds())
                {
                    // The conveyor's Ref_Desc attribute is read once and later written onto every
                    // support placed for it.
                    string convey_ID = Block_Handler.GetAttribute(convey, Bravito_Attribute.Ref_Desc);

                    ConveyorSUP csup = new ConveyorSUP(convey, pr_floor_level.Value);

                    List<CustomizedPoint3d> storage = csup.GetSupportInsertionPoints();

                    // A null point list skips this conveyor; the other selected conveyors are
                    // still processed.
                    if (storage == null)
                        continue;

                    foreach (CustomizedPoint3d temp in storage)
                    {
                        // A null id means no support definition could be loaded for this point, so
                        // that point is skipped.
                        ObjectId temp_id = csup.LoadSupportDefinition(temp.Point);

                        if (temp_id == ObjectId.Null)
                            continue;

                        //Update BlockDefinition Position Attribute
                        Block_Handler.AddAttributeFromBlockRec(temp_id, "POS", "BGH_BLK_DET_Position");

                        //Create Block reference in model space
                        BlockReference br = new BlockReference(new Point3d(), temp_id);
                        Matrix3d mat_rot = csup.GetConveyorRotationMat(T);
                        Matrix3d mat_trans = Matrix3d.Displacement(temp.Point.GetAsVector());
                        // PreMultiplyBy(mat_trans) yields mat_trans × mat_rot: the reference,
                        // created at the origin, is first rotated like the conveyor about the
                        // origin and then moved to the support point.
                        br.TransformBy(mat_rot.PreMultiplyBy(mat_trans));
                        // The reference must be appended and added to the transaction first,
                        // because br.ObjectId is null until then and the property and attribute
                        // calls below take that id.
                        tbl_blk_rec.AppendEntity(br);
                        T.AddNewlyCreatedDBObject(br, true);

                        //Update dynamic property
                        Block_Handler.SetDynamicProperty(br.ObjectId, "Conv Length", Math.Abs(temp.Point.Z - pr_floor_level.Value));

                        //Update attributes
                        bgFunction.SyncAttributeReference(br.ObjectId);
                        // The conveyor's reference description is written after the attribute
                        // references are synced on the new block.
                        Attribute_Handler.SetAttribute(br.ObjectId, Bravito_Attribute.Ref_Desc, convey_ID);

                        // Only points the ConveyorSUP marks receive the conveyor's inclination;
                        // the others keep the block's default value.
                        if (temp.isMarked) //set inclination on marked points
                        {
                            Block_Handler.SetDynamicProperty(br.ObjectId, "Incline/Decline", csup.Inclination);
                        }
                    }
                }

                T.Commit();
            }
        }

        /// <summary>
        /// UsePickSet lets GetSelection take objects already selected before the command starts.
        /// </summary>
        [CommandMethod("CHECKVOLUME", CommandFlags.UsePickSet)]
        public void cmdCheckVolume()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = "Please Select Solid to check its volume : ";
            PromptSelectionResult selResult = ed.GetSelection(pso); 
        
            if(selResult.Status != PromptStatus.OK) return;

            ObjectId[] ids = selResult.Value.GetObjectIds();

            if (ids == null || ids.Count() == 0) return;

            using(Transaction T = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach(ObjectId id in ids)
                {
                    // The as cast gives null for anything that is not a 3D solid, and such objects
                    // are skipped silently.
                    Solid3d solid = T.GetObject(id, OpenMode.ForRead) as Solid3d;

                    if (solid == null)
                        continue; 

                    // Prints each solid's handle with its volume from the solid's mass properties,
                    // in cubic drawing units.
                    User_Handler.WriteLine(String.Format("Solid : {0} has Volume {1}" ,solid .Handle ,solid .MassProperties .Volume ));
                }

                T.Commit();
            }
        }

        [CommandMethod("CPPEC", CommandFlags.UsePickSet)]
        public void cmd_cp_pec_add()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            int distance;
            // The distance is asked first; cancelling either prompt ends the command before a
            // transaction is opened.
            bool status = pec.try_get_user_distance(out distance);

            if (!status) return;

            ObjectId[] user_selection;
            status = pec.try_get_user_selection(out user_selection);

            if (!status) return;

            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach(ObjectId id in user_selection)
                {
                    BlockReference block_ref = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                    List<int> actual_list;
                    // The reference's existing PEC distances are read into a list that the new
                    // distance is appended to.
                    pec.try_get_pec_list(id, out actual_list);

                    //add user supplied distance to the actual distance list
                    actual_list.Add(distance);
                    // Sorting ascending keeps the stored text in order, e.g. existing 500,1500
                    // plus 1000 gives "500,1000,1500"; duplicates are kept, so adding 500 again
                    // gives "500,500,1500".
                    actual_list.Sort(); //do a sort to ensure consistency

                    string actual_distance = String.Join(",", actual_list);

                    // If the PECCOUNT attribute cannot be set, the xrecord is not written either,
                    // so the two stores stay consistent for that block.
                    status = Attribute_Handler.TrySetAttribute(id, "PECCOUNT", actual_distance);

                    if(!status)
                    {
                        ed.WriteMessage(String.Format("\ninsert error, missing attribute : {0}", id.Handle));
                        continue;
                    }

                    // The same joined string is also attached as an xrecord on the reference.
                    pec.pec_xrecord_attach(id, actual_distance);

                    ed.WriteMessage(String.Format("\npec added successfully : {0}", block_ref.Handle));
                }

                trans.Commit();
            }
        }

        [CommandMethod("CPFEN")]
        public void cmdCPFEN() //Command For Inserting Fences
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            //Set Layer :Text
            Fence_Creator.NameManager.fen_txt_layer = "BGH_ATT_FEN_TXT";

            //Call Command
            Fence_Creator.Commands fenCmd = new Fence_Creator.Commands();
            // The text layer name was assigned to a static field just before this call, so the
            // fence command runs with that shared setting.
            fenCmd.Cmd_fen();            
        }

        [CommandMethod("CPX", CommandFlags.UsePickSet)]
        public void cmd_bb_cpx()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            // CPX ignores any pick set and processes every block reference in model space.
            ObjectId[] ids = Block_Handler.GetBlocksInModelSpace();

            process_cpx_ids(ids); 
        }

        /// <summary>
        /// Responds to typed text during a selection prompt; "all" in any letter case, with
        /// surrounding spaces, adds every model space block to the selection.
        /// </summary>
        private void SelectionKeywordInputHandler (object sender, Autodesk.AutoCAD.EditorInput.SelectionTextInputEventArgs eSelectionInput)
        {
            if (eSelectionInput.Input.Trim().ToLower() == "all")
            {
                ObjectId[] ids = Block_Handler.GetBlocksInModelSpace();
                eSelectionInput.AddObjects(ids);
            }
        }

        private void process_cpx_ids(ObjectId [] ids)
        { 
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = HostApplicationServices.WorkingDatabase;

            // A null array ends the routine with a message; an empty array just reports zero
            // equipment.
            if (ids == null)
            {
                User_Handler.WriteLine("Invalid selection.");
                return;
            }

            BB_Parser parser = new BB_Parser();

            int processed_equipment = 0;

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                foreach(ObjectId id in ids)
                {
                    // Exceptions are swallowed per block so one failing reference does not stop
                    // the rest of the loop.
                    try
                    {
                        // Blocks the parser recognizes get full CPX data and are counted; any
                        // other block gets only its inclination angle.
                        if (parser.parseBB(id))
                        {
                            parser.fillCPX(id, 0);
                            processed_equipment++;
                        }
                        else
                        {
                            /* plain block */
                            Vector3d xaxis = Matrix_Handler.GetTransMatrix(id).CoordinateSystem3d.Xaxis;

                            // The angle between the X axis and its projection onto the XY plane is
                            // the elevation, 0 to π/2; the sign comes from Z, e.g. an axis along
                            // (1,0,1) gives +π/4.
                            double angle = xaxis.GetAngleTo(new Vector3d(xaxis.X, xaxis.Y, 0));
                            angle = xaxis.Z > 0 ? angle : -angle;
                            // Converts to degrees rounded to one decimal, so +π/4 becomes 45.0.
                            angle = Math.Round((angle / Math.PI) * 180, 1);  

                            BG_Attribute_Handler.fillCPX(id, null, null, angle, 0);
                        }
                    }
                    catch
                    {

                    }
                }

                trans.Commit();
            }

            // The count covers only parser-recognized equipment, not plain blocks that only
            // received an angle.
            User_Handler.WriteLine(String.Format("{0} Equipment updated.", processed_equipment));
        }

        /// <summary>
        /// Writes CP_4, CP_2, their elevation variants and MODULE_DATA onto every recognized block
        /// reference in model space.
        /// </summary>
        public void cmd_cpx()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Database db = HostApplicationServices.WorkingDatabase;

            using (Transaction T = db.TransactionManager.StartTransaction())
            {
                BlockTable tbl_blk = T.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Model space is only iterated here, so read access is enough; the attributes are
                // written through their own handler.
                BlockTableRecord tbl_blk_rec = T.GetObject(tbl_blk[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                double? ref_point_height;
                // The reference height prompt is optional in effect; if it fails or gives no
                // value, the _EH attributes fall back to the raw heights.
                bool status = User_Handler.TryGetDouble("What is the reference point height? ", out ref_point_height); 

                foreach (ObjectId id in tbl_blk_rec)
                {
                    // Checking the DXF class name on the id avoids opening objects that are not
                    // block references.
                    if (id.ObjectClass.DxfName == "INSERT")
                    {
                        // References with no bravitoInfo are skipped.
                        bravitoInfo bravito = bravitoInfo.getBravitoInfo(id);

                        if(bravito == null)
                        {
                            continue;
                        }

                        BlockReference block = T.GetObject(id, OpenMode.ForRead) as BlockReference;

                        Point3d cp4_point;
                        bool exit = Bravito_Attribute.GetCP4(id, out cp4_point);
                        Point3d cp2_point;
                        exit = Bravito_Attribute.GetCP2(id, out cp2_point);

                        // Heights are divided by 1000 and written with three decimals, e.g. Z
                        // 12345 gives "12.345".
                        Attribute_Handler.SetAttribute(id, "CP_4", String.Format("{0:0.000}", cp4_point.Z / 1000));
                        Attribute_Handler.SetAttribute(id, "CP_2", String.Format("{0:0.000}", cp2_point.Z / 1000));

                        if (status && ref_point_height.HasValue)
                        {
                            // With a reference height of 2000, Z 12345 gives "10.345"; the
                            // nullable subtraction is only reached when the value is present.
                            Attribute_Handler.SetAttribute(id, "CP_4_EH", String.Format("{0:0.000}", (cp4_point.Z - ref_point_height) / 1000));
                            Attribute_Handler.SetAttribute(id, "CP_2_EH", String.Format("{0:0.000}", (cp2_point.Z - ref_point_height) / 1000));
                        }
                        else
                        {
                            Attribute_Handler.SetAttribute(id, "CP_4_EH", String.Format("{0:0.000}", (cp4_point.Z) / 1000));
                            Attribute_Handler.SetAttribute(id, "CP_2_EH", String.Format("{0:0.000}", (cp2_point.Z) / 1000));
                        }

                        // Nose-over conveyors store their slope; all other types store the X axis
                        // inclination as text.
                        if (bravito.BravitoType == Bravito_T.ConveyorModelNoseOver)
                        {
                            Attribute_Handler.SetAttribute(id, "MODULE_DATA", String.Format("{0:0.000}", bravito.Slope));
                        }
                        else
                        {
                            Vector3d res = block.BlockTransform.CoordinateSystem3d.Xaxis;
                            Vector3d flat = new Vector3d(res.X, res.Y, 0);
                            // GetAngleTo against the flattened axis is never negative, so the sign
                            // is added from Z: an axis tilted 10° upward gives "A = +10.0", and a
                            // flat axis gives "A = +0.0".
                            double angle = (res.GetAngleTo(flat) * 180) / Math.PI;
                            string text = res.Z >= 0 ? String.Format("A = +{0:0.0}", angle): String.Format("A = -{0:0.0}", angle);

                            Attribute_Handler.SetAttribute(id, "MODULE_DATA", text);
                        }
                    }
                }

                T.Commit();
            }
        }

        [CommandMethod("CPH", CommandFlags.UsePickSet)]
        public void cp_cph()
        {
            ObjectId[] ids;
            bool status = User_Handler.TrySelectEntities("Please select entities to highlight", out ids);

            // Ends quietly when the selection fails or is empty.
            if (status == false || ids == null || ids.Count() == 0) return;

            Entity_Handler.HightlightEntity(ids);
        }

        //Command for CP_Bag
        [CommandMethod("CPBAG")]
        public void cmd_cp_bag()
        {
            CP_Bag.Commands cmdBag = new CP_Bag.Commands();
            cmdBag.cmd_cpbag();
        }

        //Command for CP_Bag_Setting
        [CommandMethod("CPBAGSETTING")]
        public void cmd_cp_bag_setting() 
        {
            CP_Bag.Commands cmdBag = new CP_Bag.Commands();
            cmdBag.cmd_cpbagsetting();
        }

        [CommandMethod("CPBC")]
        public void cmd_cp_bc()
        {
            CB_Bottom_Cover.Commands cmdCB = new CB_Bottom_Cover.Commands();
            cmdCB.cmd_cpbc();
        }

        [CommandMethod("DIF")]
        public void cmdDIF() //Command for Finding Difference between two block reference
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            PromptEntityOptions peo = new PromptEntityOptions("Please select First Block Reference : ");
            peo.SetRejectMessage("Please Select Block Reference Only.");
            // Passing true for exactMatch accepts BlockReference only, not classes derived from
            // it.
            peo.AddAllowedClass(typeof(BlockReference), true);
            peo.AllowNone = false;
            // The transaction is opened before the prompts so both picked references can be opened
            // and highlighted within it.
            using (Transaction T = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                BlockReference brfirst = null;
                BlockReference brsecond = null;

                try
                {
                    //First Block
                    PromptEntityResult res_1 = ed.GetEntity(peo);

                    // A cancelled pick throws so the catch prints one message, and the finally
                    // block still clears highlights and commits.
                    if (res_1.Status != PromptStatus.OK) throw new InvalidDataException();

                    brfirst = T.GetObject(res_1.ObjectId, OpenMode.ForRead) as BlockReference;
                    // Returning inside try still runs the finally block.
                    if (brfirst == null) return;
                    brfirst.Highlight();
                    // Redraws so the first highlight shows while the user picks the second block.
                    ed.UpdateScreen();

                    //Second Block
                    peo.Message = "Please select Second Block Reference : ";
                    PromptEntityResult res_2 = ed.GetEntity(peo);

                    if (res_2.Status != PromptStatus.OK) throw new InvalidDataException();

                    brsecond = T.GetObject(res_2.ObjectId, OpenMode.ForRead) as BlockReference;
                    if (brsecond == null) return;
                    brsecond.Highlight();

                    //Get Position
                    Point3d first = brfirst.Position;
                    Point3d second = brsecond.Position;

                    ed.WriteMessage("\nPosition 1 : X:{0} , Y:{1} , Z:{2}", Math.Round(first.X,2), Math.Round(first.Y,2), Math.Round(first.Z,2));
                    ed.WriteMessage("\nPosition 2 : X:{0} , Y:{1} , Z:{2}", Math.Round(second.X,2), Math.Round(second.Y,2), Math.Round(second.Z,2));
                    // The difference is first minus second, rounded to two decimals, e.g. (10,5,0)
                    // and (4,5,2) give X:6, Y:0, Z:-2.
                    ed.WriteMessage("\nDifference : X:{0} , Y:{1} , Z:{2}", Math.Round(first.X - second.X,2), Math.Round(first.Y - second.Y,2), Math.Round(first.Z - second.Z,2));
                }
                catch (InvalidDataException)
                {
                    ed.WriteMessage("\nInvalid Data.");
                }
                finally
                {
                    // Highlights are cleared on every exit path, including a cancelled second
                    // pick.
                    if (brfirst != null) brfirst.Unhighlight();
                    if (brsecond != null) brsecond.Unhighlight();
                    T.Commit();
                }
            }
        }

        [CommandMethod("FB")]
        public void cmdFB() //Command for Finding Blocks
        {
            Find_Block.Commands cmd = new Find_Block.Commands();
            cmd.cmdFB();
        }
    }
}
