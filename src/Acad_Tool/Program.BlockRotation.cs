/*
 * Provides AutoCAD commands that reposition block references and report or check data read from
 * blocks in model space. RX, RY and RZ each gather a selection and an angle, then hand off to
 * rotate_blocks, which turns every block about a fixed world axis through its own insertion point
 * inside one transaction. SM, SR and UCSALIGNXY move, rotate or re-orient selected entities. The
 * show and test methods walk model space, read bravitoInfo for each block, and then color, list or
 * select the blocks by its Encoder, BottomCover or Radius values. Several registered commands
 * first call bgFunction.CheckDomain and stop with a message when it returns false.
 */
using System;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Linq;
using User_Functions;
using System.Collections.Generic;
using Entity_Functions;
using Block_Functions;
using Math_Functions;
using Layer_Functions;
using Matrix_Functions;
using Scripting_Framework;

namespace Acad_Tool
{
    public partial class Program
    {
        /// <summary>
        /// Rotates the selected blocks about the world X axis. For example, entering 90 turns a
        /// block whose local Y axis lies along world Y so that it lies along world Z, pivoting on
        /// the insertion point.
        /// </summary>
        [CommandMethod("RX")]
        public void cmd_rx()
        {
            //Authority
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            // Gate shared by several commands: when CheckDomain returns false, the command prints
            // a message and does nothing else.
            if (!bgFunction.CheckDomain())
            {
                editor.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            User_Handler.WriteLine("Rotate block around WCS x axis.");


            ObjectId[] ids;
            // A failed prompt, a null array and an empty selection are all treated the same way,
            // as a cancel.
            bool result = User_Handler.TrySelectEntities("Please select symbols to rotate : ", out ids);

            if (!result || ids == null || ids.Count() == 0)
            {
                User_Handler.WriteLine("Operation Canceled");
                return;
            }

            // The starting value is overwritten through the out parameter, so it is the null check
            // below that guards angle.Value.
            double? angle = 0.0;
            result = User_Handler.TryGetDouble("Please insert the rotation angle in degrees : ", out angle);
            if (!result || angle == null)
            {
                User_Handler.WriteLine("Operation Canceled");
                return;
            }

            // A unit X vector. rotate_blocks uses it as the rotation axis, passing through each
            // block's position.
            this.rotate_blocks(ids, angle.Value, new Vector3d(1.0, 0.0, 0.0));
        }

        /// <summary>
        /// Same flow as RX, but the rotation axis is world Y.
        /// </summary>
        [CommandMethod("RY")]
        public void cmd_ry()
        {
            //Authority
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                editor.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }


            User_Handler.WriteLine("Rotate block around WCS y axis.");

            ObjectId[] ids;
            bool result = User_Handler.TrySelectEntities("Please select symbols to rotate : ", out ids);

            if (!result || ids == null || ids.Count() == 0)
            {
                User_Handler.WriteLine("Operation Canceled");
                return;
            }

            double? angle = 0.0;
            result = User_Handler.TryGetDouble("Please insert the rotation angle in degrees : ", out angle);
            if (!result || angle == null)
            {
                User_Handler.WriteLine("Operation Canceled");
                return;
            }

            // A unit Y vector, so entering 90 carries a block's local Z axis toward world X.
            this.rotate_blocks(ids, angle.Value, new Vector3d(0.0, 1.0, 0.0));
        }

        /// <summary>
        /// Same flow as RX, but the rotation axis is world Z. This is a turn in the world XY plane,
        /// as seen from above.
        /// </summary>
        [CommandMethod("RZ")]
        public void cmd_rz()
        {
            //Authority
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                editor.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            User_Handler.WriteLine("Rotate block around WCS z axis.");

            ObjectId[] ids;
            bool result = User_Handler.TrySelectEntities("Please select symbols to rotate : ", out ids);

            if (!result || ids == null || ids.Count() == 0)
            {
                User_Handler.WriteLine("Operation Canceled");
                return;
            }

            double? angle = 0.0;
            result = User_Handler.TryGetDouble("Please insert the rotation angle in degrees : ", out angle);
            if (!result || angle == null)
            {
                User_Handler.WriteLine("Operation Canceled");
                return;
            }

            // A unit Z vector. A positive angle turns blocks counterclockwise when viewed looking
            // down the Z axis.
            this.rotate_blocks(ids, angle.Value, new Vector3d(0.0, 0.0, 1.0));
        }

        /// <summary>
        /// Converts degrees to radians with Unit_Handler, then rotates each block reference in ids
        /// by that angle about axis_vector, through the block's insertion point, so the insertion
        /// point itself does not move. All blocks are changed in one transaction with one Commit at
        /// the end. An exception escaping the loop disposes the transaction without Commit, and
        /// then none of the rotations are kept.
        /// </summary>
        public void rotate_blocks(ObjectId[] ids, double degrees, Vector3d axis_vector)
        {
            double radians = Unit_Handler.deg_to_rad(degrees);
            using (Transaction transaction = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (ObjectId objectId in ids)
                {
                    // Objects whose DXF class is not INSERT are skipped without being opened, so
                    // lines, text and other entities in the selection are left as they are.
                    if (objectId.ObjectClass.DxfName == "INSERT")
                    {
                        BlockReference blockReference = transaction.GetObject(objectId, OpenMode.ForRead, false) as BlockReference;
                        if (blockReference != null)
                        {
                            // The returned matrix is not used for the rotation. A non-null result
                            // only acts as the condition that lets this block be rotated.
                            Matrix3d? transformationMatrix = Block_Handler.GetTransformationMatrix(objectId);
                            if (transformationMatrix != null)
                            {
                                Point3d position = blockReference.Position;
                                // Matrix3d.Rotation(angle, axis, center) follows the right-hand
                                // rule about the axis through center. Using Position as the center
                                // keeps the insertion point fixed.
                                Matrix3d matrix3d = Matrix3d.Rotation(radians, axis_vector, position);
                                // The block was opened ForRead, and TransformBy needs it open for
                                // write, so it is upgraded just before the change.
                                blockReference.UpgradeOpen();
                                blockReference.TransformBy(matrix3d);
                            }
                        }
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// After the registration check, hands control to a fresh Stair_Creator.Commands instance.
        /// </summary>
        [CommandMethod("STA")]
        public static void cmdSTA()
        {
            //Authority
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                editor.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Stair_Creator.Commands C = new Stair_Creator.Commands();
            C.cmd_sta();
        }

        /// <summary>
        /// Moves the selected entities by the vector between two picked points. UsePickSet lets
        /// entities that were selected before the command started feed into the GetSelection call
        /// below.
        /// </summary>
        [CommandMethod("SM", CommandFlags.UsePickSet)]
        public static void cmdSM()
        {
            //Authority
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                editor.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            // The current UCS is saved so that it can be restored on every exit path that follows.
            Matrix3d ucs = editor.CurrentUserCoordinateSystem;
            // With the UCS set to identity, GetPoint returns world coordinates, so the
            // displacement is measured in WCS.
            editor.CurrentUserCoordinateSystem = Matrix3d.Identity;

            PromptSelectionOptions PSO = new PromptSelectionOptions()
            {
                SingleOnly = false,
                SinglePickInSpace = true,
                MessageForAdding = "\nPlease Select Entity to Move : "
            };

            Matrix3d matrix = Matrix3d.Identity;


            PromptPointResult result1 = editor.GetPoint("Select First Point :");
            if (result1.Status != PromptStatus.OK)
            {
                // Restores the user's UCS before leaving when the first pick is cancelled.
                editor.CurrentUserCoordinateSystem = ucs;
                return;
            }

            PromptPointResult result2 = editor.GetPoint("Select Second Point :");
            // Restored before the second result is checked, so the UCS is back in place whether or
            // not the second pick succeeded.
            editor.CurrentUserCoordinateSystem = ucs;
            if (result2.Status != PromptStatus.OK) return;

            Point3d pt_i = result1.Value;
            Point3d pt_f = result2.Value;
            // For example, picking (0,0,0) and then (10,5,0) gives a displacement of (10,5,0).
            Vector3d transPath = pt_i.GetVectorTo(pt_f);
            matrix = Matrix3d.Displacement(transPath);

            // The entities are selected only after both points are picked. Cancelling at this step
            // leaves the drawing unchanged.
            PromptSelectionResult psr = editor.GetSelection(PSO);
            if (psr.Status != PromptStatus.OK) return;
            ObjectId[] ids = psr.Value.GetObjectIds();

            Entity_Handler.TransformEntity(ids, matrix, false);
        }

        /// <summary>
        /// Rotates the selected block references about world Z by a whole number of degrees,
        /// pivoting on each block's insertion point.
        /// </summary>
        [CommandMethod("SR", CommandFlags.UsePickSet)]
        public void cmdSR()
        {
            string msg = "\nPlease Select Blocks to Rotate : ";
            ObjectId[] ids = null;
            if (!User_Handler.TrySelectEntities(msg, out ids) || ids == null || ids.Count() == 0)
            {
                User_Handler.WriteLine("invalid selection");
                return;
            }

            int? iAngle = null;
            bool flag = User_Handler.TryGetInt("Please Input Rotation Angle : ", out iAngle);
            // Zero is rejected along with a failed or null input, because a zero rotation would
            // change nothing.
            if (!flag || iAngle == null || iAngle.Value == 0)
            {
                User_Handler.WriteLine("invalid input");
                return;
            }

            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId handle in ids)
                {
                    // Opened ForRead. Entities that are not block references come back as null and
                    // are skipped inside the try.
                    BlockReference blockReference = trans.GetObject(handle, OpenMode.ForRead, false) as BlockReference;
                    try
                    {
                        if (blockReference == null)
                        {
                            continue;
                        }

                        // The origin of BlockTransform is the block's insertion point in world
                        // coordinates.
                        Point3d ptRotation = blockReference.BlockTransform.CoordinateSystem3d.Origin;
                        // Degrees are converted to radians as value × 2π/360. For example, 45
                        // gives π/4, about 0.785.
                        Matrix3d matrix = Matrix3d.Rotation(iAngle.Value * ((Math.PI * 2) / 360), new Vector3d(0, 0, 1), ptRotation);

                        blockReference.UpgradeOpen();
                        blockReference.TransformBy(matrix);
                        // Returns the object to read state once it has been transformed.
                        blockReference.DowngradeOpen();

                    }
                    catch (System.Exception e)
                    {
                        // A failure on one block is reported with its name, and the loop moves on.
                        // The transaction is still committed, so the rotations that succeeded are
                        // kept.
                        User_Handler.WriteLine(string.Format("Error in rotating {0} : {1} ", 
                            blockReference.Name, e.Message));

                        continue;
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Colors every block reference in model space by its Encoder value and prints one
        /// CSV-style line per block with its handle, REF_DESC and the value. Blocks with the value
        /// Yes get ACI 1 (red). Blocks with any other value, or with no bravitoInfo, get ACI 7.
        /// </summary>
        public void cmdShowEncoder()
        {
            User_Handler.WriteLine("color blocks with encoder information");
            Database db = HostApplicationServices.WorkingDatabase;
            // All layers are unlocked first, so that the color changes below can be written to
            // blocks on locked layers.
            Layer_Handler.UnlockAllLayers(db);
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr_model = trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                User_Handler.WriteLine("Handle, REF_DESC, Encoder");
                // Enumerating the model space record yields every entity in it, not just blocks.
                // Non-block entities are filtered out right below.
                foreach (ObjectId id in btr_model)
                {
                    try
                    {
                        BlockReference blockRef = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (blockRef == null)
                        {
                            continue;
                        }

                        // Upgraded before bravitoInfo is read, because every block reference gets
                        // a color whether or not it has info.
                        blockRef.UpgradeOpen();

                        string ref_desc = Block_Handler.GetAttribute(id, "REF_DESC");
                        bravitoInfo information = bravitoInfo.getBravitoInfo(id);
                        if (information == null)
                        {
                            blockRef.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
                            // Blocks without bravitoInfo are listed with "No" in quotes in place
                            // of a value.
                            User_Handler.WriteLine(string.Format("{0}, {1},\"No\"", blockRef.Handle, ref_desc));
                            continue;
                        }

                        // Equals is an exact, case-sensitive comparison. Only the exact string Yes
                        // leads to red.
                        if (information.Encoder.Equals("Yes"))
                        {
                            blockRef.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1);
                        }
                        else
                        {
                            blockRef.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
                        }
                        User_Handler.WriteLine(string.Format("{0}, {1}, {2}", blockRef.Handle, ref_desc, information.Encoder));
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception e)
                    {
                        User_Handler.WriteLine(e.Message);
                        continue;
                    }

                }
                trans.Commit();
            }

        }

        /// <summary>
        /// Same procedure as cmdShowEncoder, but driven by the BottomCover field: Yes gives ACI 1,
        /// and anything else or missing info gives ACI 7.
        /// </summary>
        public void cmdShowBcv()
        {
            User_Handler.WriteLine("color blocks with bottom cover information");
            Database db = HostApplicationServices.WorkingDatabase;
            Layer_Handler.UnlockAllLayers(db);
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr_model = trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                User_Handler.WriteLine("Handle, REF_DESC, BottomCover");
                foreach (ObjectId id in btr_model)
                {
                    try
                    {
                        BlockReference blockRef = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (blockRef == null)
                        {
                            continue;
                        }

                        blockRef.UpgradeOpen();

                        string ref_desc = Block_Handler.GetAttribute(id, "REF_DESC");
                        bravitoInfo information = bravitoInfo.getBravitoInfo(id);
                        if (information == null)
                        {
                            blockRef.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
                            User_Handler.WriteLine(string.Format("{0}, {1},\"No\"", blockRef.Handle, ref_desc));
                            continue;
                        }

                        // An exact, case-sensitive match on Yes, as in the encoder version.
                        if (information.BottomCover.Equals("Yes"))
                        {
                            blockRef.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1);
                        }
                        else
                        {
                            blockRef.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
                        }
                        User_Handler.WriteLine(string.Format("{0}, {1}, {2}", blockRef.Handle, ref_desc, information.BottomCover));

                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception e)
                    {
                        User_Handler.WriteLine(e.Message);
                        continue;
                    }

                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Asks for a radius and scans the model-space blocks returned by
        /// Block_Handler.GetBlocksInModelSpace. It reports each ConveyorModelNoseOver block whose
        /// Radius differs from the input by more than 0.1, and then makes those blocks the implied
        /// selection so they are highlighted for the next command.
        /// </summary>
        public static void cmdTESTNOSE()
        {
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            List<string> errorlist = new List<string>();
            List<ObjectId> idlist = new List<ObjectId>();

            double? radius;
            bool flag = User_Handler.TryGetDouble("Testing NoseOver for certain radius : ", out radius);
            // Only the success flag is checked here before radius.Value is used below.
            if (!flag)
            {
                User_Handler.WriteLine("not a valid number.");
                return;
            }

            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in Block_Handler.GetBlocksInModelSpace())
                {
                    bravitoInfo information = bravitoInfo.getBravitoInfo(id);
                    if (information == null)
                    {
                        continue;
                    }

                    if (information.BravitoType == Bravito_T.ConveyorModelNoseOver)
                    {
                        // Tolerance is 0.1 in drawing units. For example, with input 500, a radius
                        // of 500.05 passes and a radius of 500.2 is reported.
                        if (Math.Abs(information.Radius - radius.Value) > 0.1)
                        {
                            BlockReference blockRef = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                            // Handles are collected as text for the report, and the ObjectIds are
                            // collected separately for the selection.
                            errorlist.Add(blockRef.Handle.ToString());
                            idlist.Add(id);
                        }
                    }

                }
                trans.Commit();
            }

            if (errorlist.Count == 0)
            {
                User_Handler.WriteLine("all noseovers are of the given radius.");
            }
            else
            {
                User_Handler.WriteLine("nose over with different radius : " + String.Join(", ", errorlist.ToArray()));
                Entity_Handler EH = new Entity_Handler();
                // Sets the pickfirst selection, so the mismatched blocks are selected once the
                // method returns.
                editor.SetImpliedSelection(idlist.ToArray());
            }
        }

        /// <summary>
        /// Same check as cmdTESTNOSE, applied to blocks whose BravitoType is ConveyorModelCurve.
        /// </summary>
        public static void cmdTESTCURVE()
        {
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            List<string> errorlist = new List<string>();
            List<ObjectId> idlist = new List<ObjectId>();

            double? radius;
            bool flag = User_Handler.TryGetDouble("Testing Curve for certain radius : ", out radius);
            if (!flag)
            {
                User_Handler.WriteLine("not a valid number.");
                return;
            }

            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in Block_Handler.GetBlocksInModelSpace())
                {
                    bravitoInfo information = bravitoInfo.getBravitoInfo(id);
                    if (information == null)
                    {
                        continue;
                    }

                    if (information.BravitoType == Bravito_T.ConveyorModelCurve)
                    {
                        // The same 0.1 tolerance as the nose-over check.
                        if (Math.Abs(information.Radius - radius.Value) > 0.1)
                        {
                            BlockReference blockRef = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                            errorlist.Add(blockRef.Handle.ToString());
                            idlist.Add(id);
                        }
                    }

                }
                trans.Commit();
            }

            if (errorlist.Count == 0)
            {
                User_Handler.WriteLine("all curves are of the given radius.");
            }
            else
            {
                User_Handler.WriteLine("curves with different radius : " + String.Join(", ", errorlist.ToArray()));
                Entity_Handler EH = new Entity_Handler();
                editor.SetImpliedSelection(idlist.ToArray());
            }
        }

        /// <summary>
        /// Prompts for a single block reference and prints the result of BB_Parser.ToString, or a
        /// message when parseBB returns false.
        /// </summary>
        public static void cmd_test_bb()
        {
            ObjectId id = ObjectId.Null;
            if (!User_Handler.TryGetEntity("Select covneyor : ", typeof(BlockReference), out id) || id == ObjectId.Null)
            {
                return;
            }

            BB_Parser parser = new BB_Parser();
            if (!parser.parseBB(id))
            {
                User_Handler.WriteLine("Invalid BB Info");
                return;
            }
            User_Handler.WriteLine(parser.ToString());
            return;
        }

        /// <summary>
        /// Prompts for a block reference and prints the handle string returned by
        /// Block_Handler.TryGetBlockRefHandle. Either step failing ends the command silently.
        /// </summary>
        public void cmdTest()
        {
            ObjectId id = ObjectId.Null;
            bool flag = User_Handler.TryGetEntity("please select a bravito conveyor.", typeof(BlockReference), out id);
            if (!flag || id == ObjectId.Null)
            {
                return;
            }

            string conveyorHandle = string.Empty;
            flag = Block_Handler.TryGetBlockRefHandle(id, out conveyorHandle);
            if (!flag)
            {
                return;
            }

            User_Handler.WriteLine(string.Format("conveyor handle is {0}", conveyorHandle));
        }

        /// <summary>
        /// For every model-space entity that has both AREA_FUNCTION and AREA_FUNCTION_INDEX
        /// attributes, writes them joined by a dot into REF_DESC and REFERENCE_DESIGNATION. For
        /// example, CV and 12 become CV.12.
        /// </summary>
        [CommandMethod("UPDATEREFDESC")]
        public static void cmdUpdateREFDESC()
        {
            //Authority
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                editor.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            List<ObjectId> objIDs = new List<ObjectId>();
            using (Transaction acTrans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                BlockTable acBlkTbl;
                acBlkTbl = acTrans.GetObject(HostApplicationServices.WorkingDatabase.BlockTableId, OpenMode.ForRead) as BlockTable;

                BlockTableRecord acBlkTblRec;
                acBlkTblRec = acTrans.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                try
                {
                    // Every entity in model space is visited, and the attribute lookups decide
                    // which ones are affected.
                    foreach (ObjectId handle in acBlkTblRec)
                    {
                        string areaFunction = null;
                        string areaFunctionIndex = null;

                        bool tryGetAtt = false;
                        tryGetAtt = Attribute_Handler.TryGetAttribute(handle, "AREA_FUNCTION", out areaFunction);

                        // Entities lacking either source attribute are skipped and keep their
                        // current designations.
                        if (!tryGetAtt)
                        {
                            continue;
                        }


                        tryGetAtt = Attribute_Handler.TryGetAttribute(handle, "AREA_FUNCTION_INDEX", out areaFunctionIndex);

                        if (!tryGetAtt)
                        {
                            continue;
                        }


                        // The results of both set calls are not checked, so a block without one of
                        // the target attributes is passed over without any message.
                        tryGetAtt = Attribute_Handler.TrySetAttribute(handle, "REF_DESC", areaFunction + "." + areaFunctionIndex);

                        tryGetAtt = Attribute_Handler.TrySetAttribute(handle, "REFERENCE_DESIGNATION", areaFunction + "." + areaFunctionIndex);

                    }
                    // Commit sits inside the try. A runtime exception raised during the loop skips
                    // it, and the message below is printed.
                    acTrans.Commit();
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    editor.WriteMessage("\nError : " + ex.Message);
                }
            }

        }

        /// <summary>
        /// Hands control to a new Copy_Nested.Commands instance. No registration check runs before
        /// it.
        /// </summary>
        [CommandMethod("UNPACKCB")]
        public static void cmd_UnpackCB()
        {
            Copy_Nested.Commands C = new Copy_Nested.Commands();
            C.cmd_copy_nested();
        }

        /// <summary>
        /// Re-orients each selected block so that its axes match the current UCS, while its
        /// insertion point stays at the same world position.
        /// </summary>
        [CommandMethod("UCSALIGNXY")]
        public static void cmd_ucsAlign()
        {
            ObjectId[] ids;
            bool result = User_Handler.TrySelectEntities("Please Select Elements To Align Current UCS : ", out ids);

            if (!result || ids == null || ids.Count() == 0) return;

            Editor editor = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            Matrix3d cUcs = editor.CurrentUserCoordinateSystem;

            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    // Opened ForWrite directly. Entities in the selection that are not block
                    // references are skipped.
                    BlockReference blockRef = trans.GetObject(id, OpenMode.ForWrite) as BlockReference;
                    if (blockRef == null)
                    {
                        continue;
                    }

                    // Records the insertion point in UCS coordinates before the block is reset.
                    Point3d oldOrigin = blockRef.Position.TransformBy(cUcs.Inverse());
                    // Applying the inverse of BlockTransform resets the block to identity: origin,
                    // world axes and unit scale. Any previous scale is therefore replaced by 1.
                    blockRef.TransformBy(blockRef.BlockTransform.Inverse());
                    // Moves the reset block so that, in world coordinates, it sits at the
                    // UCS-coordinate values saved above.
                    blockRef.TransformBy(Matrix3d.Displacement(oldOrigin.GetAsVector()));
                    // Mapping through the UCS matrix carries that point back to the original world
                    // position and lines the block's axes up with the UCS axes.
                    blockRef.TransformBy(cUcs);
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Prints the name and vertical inclination of one picked block. When BB_Parser can parse
        /// the block, its slope is printed. Otherwise the angle is derived from the block's own X
        /// axis.
        /// </summary>
        [CommandMethod("VA")]
        public void cmdVA()
        {
            //Authority
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain())
            {
                editor.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            PromptEntityOptions peo = new PromptEntityOptions("\nPlease Select Block to Calc Vertical Angle : ");
            peo.SetRejectMessage("\nBlock Reference Only.");
            peo.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult per = editor.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
            {
                return;
            }

            ObjectId id = per.ObjectId;
            // Object ids whose DXF class is not INSERT end the command without a message.
            if (id.ObjectClass.DxfName != "INSERT")
            {
                return;
            }

            User_Handler.WriteLine(string.Format("{0}", Block_Handler.GetBlockName(id, true)));

            BB_Parser parser = new BB_Parser();
            try
            {
                // A parse result of false falls through to the geometric calculation rather than
                // ending the command.
                if (parser.parseBB(id))
                {
                    User_Handler.WriteLine(string.Format("Inclination : {0}", parser.slope));
                }
                else
                {
                    var transMat = Matrix_Handler.GetTransMatrix(id);
                    Vector3d unitVector = transMat.CoordinateSystem3d.Xaxis;
                    // Projects the X axis onto the world XY plane by dropping its Z component.
                    Vector3d horizontalVector = new Vector3d(unitVector.X, unitVector.Y, 0.0);
                    // GetAngleTo returns the unsigned angle between the axis and its projection.
                    // For example, an axis of (0.866, 0, 0.5) against (0.866, 0, 0) gives π/6.
                    double eA = unitVector.GetAngleTo(horizontalVector);

                    // The sign comes from Z, so an axis pointing downward gives a negative
                    // inclination.
                    eA = unitVector.Z > 0 ? eA : -eA;
                    // Converts radians to degrees and rounds to one decimal, so π/6 prints as 30.
                    eA = Math.Round(eA / Math.PI * 180, 1);

                    User_Handler.WriteLine(string.Format("Inclination : {0}", eA));
                }

            }
            catch
            {
                // Any exception from parsing or from the matrix calculation is reported with this
                // single generic message.
                User_Handler.WriteLine("error : not recognize the block");
            }
        }
    }
}
