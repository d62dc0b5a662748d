/*
 * AutoCAD command handlers that align and place block references, build solid braces from lines,
 * group entities into an anonymous block, and hand other commands to helper classes. Several
 * handlers first call bgFunction.CheckDomain and stop with a message when it returns false. Each
 * command gathers input through the Editor or the User_Handler helpers, then opens its own
 * transaction to change entities. AX and AY share CalcMergingPoint. The train and Crisbag commands
 * compute new block placements by composing block transform matrices.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

using Entity_Functions;
using UI_Functions;
using BOM_List_Generator;
using Block_Flip;
using CB_Bottom_Cover;
using User_Functions;
using Fence_Creator;
using CP_Bag;

using acApp = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Linq;

namespace Acad_Tool
{
    public partial class Program
    {
        /// <summary>
        /// AX slides the selected blocks along world X until the picked point lands on the line
        /// through the reference block's insertion point along that block's own X axis. Every
        /// selected block moves by the same vector.
        /// </summary>
        [CommandMethod("AX", CommandFlags.UsePickSet)]
        public void cmdAX()
        {
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            // The UCS is switched to world so the picked point comes back in world coordinates,
            // matching the Position and axes read in CalcMergingPoint. Every exit path below
            // restores the saved matrix.
            Matrix3d tempWCS = ed.CurrentUserCoordinateSystem;
            ed.CurrentUserCoordinateSystem = Matrix3d.Identity;

            // The DXF start code "INSERT" limits both the move set and the reference pick to block
            // references.
            TypedValue[] selValues = new TypedValue[] { new TypedValue((int)DxfCode.Start, "INSERT") };
            SelectionFilter selFilter = new SelectionFilter(selValues);
            PromptSelectionOptions selOptions = new PromptSelectionOptions
            {
                MessageForAdding = "\nPlease Select Entities to Move : "
            };

            var selectionRes = ed.GetSelection(selOptions, selFilter);
            if (selectionRes.Status != PromptStatus.OK)
            {
                ed.CurrentUserCoordinateSystem = tempWCS;
                return;
            }
            var foundIds = selectionRes.Value.GetObjectIds();

            PromptPointOptions optPnt1 = new PromptPointOptions("Please Select Point to Allign : ");
            optPnt1.AllowArbitraryInput = false;
            optPnt1.AllowArbitraryInput = false;

            // mp is both the point that must end up on the reference line and the start of the
            // displacement vector.
            var mergeRes = ed.GetPoint(optPnt1);
            if (mergeRes.Status != PromptStatus.OK)
            {
                ed.CurrentUserCoordinateSystem = tempWCS;
                return;
            }
            var mp = mergeRes.Value;

            // The same options object is reused, now limited to a single pick, so the reference
            // block is chosen with one click.
            selOptions.MessageForAdding = "\nPlease Select Entity to Reference : ";
            selOptions.SingleOnly = true;
            selOptions.SinglePickInSpace = true;

            var refEntRes = ed.GetSelection(selOptions, selFilter);
            if (refEntRes.Status != PromptStatus.OK)
            {
                ed.CurrentUserCoordinateSystem = tempWCS;
                return;
            }

            var refEntId = refEntRes.Value.GetObjectIds()[0];

            // (1,0) is the world X direction despite the variable name; it is the direction the
            // blocks slide along.
            Vector2d yAxis = new Vector2d(1, 0);

            try
            {
                // Throws "Lines are Parallel" when the reference block's X axis runs parallel to
                // the move direction; the catch below reports it.
                var finalPnt = CalcMergingPoint(mp, refEntId, yAxis);

                using (Transaction tm = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in foundIds)
                    {
                        var refEnt = tm.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (refEnt == null)
                        {
                            // Committing before the throw keeps the moves already applied to
                            // earlier blocks in this loop.
                            tm.Commit();
                            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidExtents, "BlockReference is Null");
                        }
                        // The vector is the same on every pass, so all selected blocks shift
                        // together by one displacement.
                        Vector3d disVector = mp.GetVectorTo(finalPnt);
                        refEnt.UpgradeOpen();
                        refEnt.TransformBy(Matrix3d.Displacement(disVector));
                    }

                    tm.Commit();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Only AutoCAD runtime exceptions are caught here; control then falls through, so
                // the UCS is still restored.
                ed.WriteMessage("\nUnable to Resolve Move Distance : " + ex.Message);
            }

            ed.CurrentUserCoordinateSystem = tempWCS;
        }

        /// <summary>
        /// Same flow as AX, but the move direction is world Y, so the blocks shift vertically onto
        /// the reference line.
        /// </summary>
        [CommandMethod("AY", CommandFlags.UsePickSet)]
        public void cmdAY()
        {
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Matrix3d tempWCS = ed.CurrentUserCoordinateSystem;
            ed.CurrentUserCoordinateSystem = Matrix3d.Identity;

            TypedValue[] selValues = new TypedValue[] { new TypedValue((int)DxfCode.Start, "INSERT") };
            SelectionFilter selFilter = new SelectionFilter(selValues);
            PromptSelectionOptions selOptions = new PromptSelectionOptions
            {
                MessageForAdding = "\nPlease Select Entities to Move : "
            };

            var selectionRes = ed.GetSelection(selOptions, selFilter);
            if (selectionRes.Status != PromptStatus.OK)
            {
                ed.CurrentUserCoordinateSystem = tempWCS;
                return;
            }
            var foundIds = selectionRes.Value.GetObjectIds();

            PromptPointOptions optPnt1 = new PromptPointOptions("Please Select Point to Allign : ");
            optPnt1.AllowArbitraryInput = false;
            optPnt1.AllowArbitraryInput = false;

            var mergeRes = ed.GetPoint(optPnt1);
            if (mergeRes.Status != PromptStatus.OK)
            {
                ed.CurrentUserCoordinateSystem = tempWCS;
                return;
            }
            var mp = mergeRes.Value;

            selOptions.MessageForAdding = "\nPlease Select Entity to Reference : ";
            selOptions.SingleOnly = true;
            selOptions.SinglePickInSpace = true;

            var refEntRes = ed.GetSelection(selOptions, selFilter);
            if (refEntRes.Status != PromptStatus.OK)
            {
                ed.CurrentUserCoordinateSystem = tempWCS;
                return;
            }

            var refEntId = refEntRes.Value.GetObjectIds()[0];

            // (0,1) makes the move direction world Y.
            Vector2d yAxis = new Vector2d(0, 1);

            try
            {
                var finalPnt = CalcMergingPoint(mp, refEntId, yAxis);

                using (Transaction tm = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in foundIds)
                    {
                        var refEnt = tm.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (refEnt == null)
                        {
                            tm.Commit();
                            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidExtents, "BlockReference is Null");
                        }
                        Vector3d disVector = mp.GetVectorTo(finalPnt);
                        refEnt.UpgradeOpen();
                        refEnt.TransformBy(Matrix3d.Displacement(disVector));
                    }

                    tm.Commit();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage("\nUnable to Resolve Move Distance : " + ex.Message);
            }

            ed.CurrentUserCoordinateSystem = tempWCS;
        }

        /// <summary>
        /// Intersects two lines in the XY plane: one through mp along moveVector, the other through
        /// the reference block's insertion point along its X axis. Each line is written as dir.Y*x
        /// - dir.X*y = dir.Y*px - dir.X*py, and the 2x2 system is solved through the inverse
        /// matrix. Example: moveVector (1,0) and mp (5,3) give -y = -3. A block at (10,0) rotated
        /// 90° has X axis (0,1), giving x = 10. The result is (10,3), with Z taken from mp.
        /// </summary>
        private Point3d CalcMergingPoint(Point3d mp, ObjectId refId, Vector2d moveVector)
        {
            //Aline Move
            Vector2d a1 = moveVector.GetNormal();

            // Filled inside the transaction below and used after it closes, so only plain values
            // leave the transaction.
            Vector3d refX = new Vector3d();
            Point3d refPnt = new Point3d();
            using (Transaction tm = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                BlockReference refEnt = tm.GetObject(refId, OpenMode.ForRead) as BlockReference;
                // The axis may carry block scale and need not be unit length. Scaling a line's
                // coefficients and its constant together leaves its solution unchanged, so only
                // the direction matters.
                refX = refEnt.BlockTransform.CoordinateSystem3d.Xaxis;
                refPnt = refEnt.Position;

                tm.Commit();
            }

            // lc1 and lc2 are the right-hand constants of the two line equations, each evaluated
            // at a known point on its line.
            double lc1 = a1.Y * mp.X - a1.X * mp.Y;
            double lc2 = refX.Y * refPnt.X - refX.X * refPnt.Y;

            // Each row holds the x and y coefficients of one line equation. A zero determinant
            // means the two directions are parallel.
            var a1matrix = new Basic2DMatrice(a1.Y, -a1.X, refX.Y, -refX.X);

            var isInversable = a1matrix.GetInverse(out Basic2DMatrice inversematrix);

            if (!isInversable)
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Lines are Parallel");
            }

            // Multiplying the inverse by the constants gives the (x, y) of the intersection.
            var finalPos = inversematrix.Multiply(new Vector2d(lc1, lc2));
            return new Point3d(finalPos.X, finalPos.Y, mp.Z);
        }

        /// <summary>
        /// Adds underguards to each selected block reference. One BottomCoverCreator is reused, and
        /// init_conveyor must run for each id before create_bottom_cover. The whole batch sits
        /// inside one outer transaction that is committed after the loop. Cancelling the selection
        /// returns without changes.
        /// </summary>
        public void cmdCover()
        {
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if(! bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            PromptSelectionOptions selOptions = new PromptSelectionOptions();
            selOptions.MessageForAdding = "\nSelect Conveyors to Add Underguards :\n ";

            TypedValue[] selValues = new TypedValue[] { new TypedValue((int)DxfCode.Start, "INSERT")};
            SelectionFilter selFilter = new SelectionFilter(selValues);

            PromptSelectionResult sel = ed.GetSelection(selOptions, selFilter);

            if (sel.Status != PromptStatus.OK)
                return;

            using (Transaction tm = doc.Database.TransactionManager.StartTransaction())
            {
                BottomCoverCreator bottomCp = new BottomCoverCreator();

                foreach (var id in sel.Value.GetObjectIds())
                {
                    bottomCp.init_conveyor(id);
                    bottomCp.create_bottom_cover();
                }

                tm.Commit();
            }
        }

        /// <summary>
        /// Turns each selected LINE into a solid cylinder of radius 20 running from its start point
        /// to its end point. The cylinder is placed on the line's layer in model space. Other
        /// object types are skipped.
        /// </summary>
        public void cmdBrace()
        {
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Database db = doc.Database;

            ObjectId[] lin_ids;

            // SelectImplied returns the pickfirst set, so objects selected before the command are
            // used without prompting.
            PromptSelectionResult res = ed.SelectImplied();
            if (res.Status == PromptStatus.OK)
            {
                lin_ids = res.Value.GetObjectIds();
            }
            else
            {
                PromptSelectionOptions selOptions = new PromptSelectionOptions
                {
                    SingleOnly = false,
                    SinglePickInSpace = true,
                    MessageForAdding = "\nPlease Select lines to create braces : "
                };

                res = ed.GetSelection(selOptions);
                if (res.Status != PromptStatus.OK)
                    return;
                lin_ids = res.Value.GetObjectIds();
            }

            foreach (var id in lin_ids)
            {
                // Checking the class DXF name on the ObjectId skips non-lines without opening
                // them.
                if (id.ObjectClass.DxfName == "LINE")
                {
                    // Each line gets its own transaction, so the braces already committed stay
                    // even if a later line stops the loop.
                    using (Transaction tm = db.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = tm.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord btr = tm.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                        Line lin = tm.GetObject(id, OpenMode.ForRead) as Line;

                        Point3d stPnt = lin.StartPoint;
                        Point3d edPnt = lin.EndPoint;

                        // The normal is the line direction, so the circle lies in the plane
                        // perpendicular to the line at its start point.
                        Circle circ = new Circle(stPnt, stPnt.GetVectorTo(edPnt), 20);

                        DBObjectCollection dbc = new DBObjectCollection();
                        dbc.Add(circ);

                        DBObjectCollection reco = new DBObjectCollection();

                        // Replaces the empty collection created above. A single closed circle
                        // yields one region.
                        reco = Region.CreateFromCurves(dbc);

                        // This is break, not continue: one failed region stops all remaining
                        // lines. This line's transaction is disposed without a commit, so nothing
                        // is added for it.
                        if (reco.Count == 0)
                            break;

                        Region reg = reco[0] as Region;

                        Solid3d solid3D = new Solid3d();
                        solid3D.RecordHistory = true;

                        // The region is extruded along its normal by the line length with zero
                        // taper, so the solid ends at the line's end point. Example: a line from
                        // (0,0,0) to (0,0,100) gives a cylinder of radius 20 and height 100 along
                        // Z.
                        solid3D.Extrude(reg, lin.Length, 0);
                        // The circle and region were never added to the database, so they are
                        // disposed here; only the solid is appended.
                        circ.Dispose();
                        reg.Dispose();
                        solid3D.Layer = lin.Layer;

                        btr.UpgradeOpen();
                        btr.AppendEntity(solid3D);
                        tm.AddNewlyCreatedDBObject(solid3D, true);

                        tm.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the domain check, then hands control to the BOM_List_Generator extract command.
        /// </summary>
        [CommandMethod("CPEXTRACT")]
        public void cmd_extract()
        {
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            BOM_List_Generator.Commands cmd = new BOM_List_Generator.Commands();
            cmd.cmd_extract();
        }

        /// <summary>
        /// Runs the domain check, then hands control to the BOM_List_Generator generate command.
        /// </summary>
        [CommandMethod("CPGENERATE")]
        public void cmd_generate()
        {
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            BOM_List_Generator.Commands cmd = new BOM_List_Generator.Commands();
            cmd.cmd_generate();
        }

        /// <summary>
        /// Replaces the selected entities with one reference to a new anonymous block whose base
        /// point is the picked point. Each entity is copied into the definition shifted by minus
        /// that point and given ByBlock color, and the original is erased. The reference is then
        /// placed at the point, so the geometry appears where it was. Example: point (100,50) and a
        /// line end at (105,52) give a stored end of (5,2), shown again at (105,52).
        /// </summary>
        public void cmd_bb()
        {
            bool state = false;
            //Get the elements to en-block
            state = User_Functions.User_Handler.TrySelectEntities("Select elements to en-block : ", out ObjectId[] ids);

            if (!state)
                return;

            //Get the insertion Point
            state = User_Functions.User_Handler.TryGetPoint("Please select the insetion point : ", out Point3d? iPoint);

            if (!state)
                return;

            if (! iPoint.HasValue)
                return;

            Matrix3d disMatrix = Matrix3d.Displacement(iPoint.Value.GetAsVector());
            Matrix3d reverseMatrix = Matrix3d.Displacement(-iPoint.Value.GetAsVector());

            // Ends up as the layer of the last entity processed, or stays "0" if none are
            // processed.
            string entLayer = "0";

            using (Transaction tm = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                BlockTable bt = tm.GetObject(HostApplicationServices.WorkingDatabase.BlockTableId, OpenMode.ForRead) as BlockTable;

                BlockTableRecord blockTableRecord = new BlockTableRecord();
                // "*U" marks the definition as anonymous, so the database gives it a unique name
                // when it is added to the block table.
                blockTableRecord.Name = "*U";

                //Appending to the database after moving the select geometry to 0,0,0
                foreach (ObjectId id in ids)
                {
                    // Opened for write because the original is erased after it is copied.
                    Entity ent = tm.GetObject(id, OpenMode.ForWrite) as Entity;
                    entLayer = ent.Layer;

                    Entity newEnt = ent.GetTransformedCopy(reverseMatrix);
                    // Color index 0 with ByBlock makes the copies take the color set on the block
                    // reference.
                    newEnt.Color = Color.FromColorIndex(ColorMethod.ByBlock, 000);

                    blockTableRecord.AppendEntity(newEnt);
                    ent.Erase();
                }

                // The entities are appended to the new record before the record is added to the
                // table, so they enter the database together with it.
                bt.UpgradeOpen();
                ObjectId blockTableRecordId = bt.Add(blockTableRecord);
                tm.AddNewlyCreatedDBObject(blockTableRecord, true);

                // The reference is created at the origin and then displaced, so its insertion
                // point equals the picked point.
                BlockReference blockRef = new BlockReference(new Point3d(), blockTableRecordId);
                blockRef.SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
                blockRef.TransformBy(disMatrix);
                blockRef.Layer = entLayer;

                // The reference always goes to model space, whatever the current space is.
                BlockTableRecord currentSpace = tm.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                currentSpace.UpgradeOpen();
                currentSpace.AppendEntity(blockRef);
                tm.AddNewlyCreatedDBObject(blockRef, true);
                tm.Commit();
            }
        }

        /// <summary>
        /// These four block flip and swap commands only forward to a new Block_Flip.Commands
        /// instance. The last three also request a redraw.
        /// </summary>
        [CommandMethod("BLOCKFLIPSETTING")]
        public void cmd_block_flip_setting()
        {
            Block_Flip.Commands cmd = new Block_Flip.Commands();
            cmd.cmdBlockFlipSetting();
        }

        [CommandMethod("BLOCKFLIP", CommandFlags.Redraw)]
        public void cmd_block_flip()
        {
            Block_Flip.Commands cmd = new Block_Flip.Commands();
            cmd.cmdBlockFlip();
        }

        [CommandMethod("BLOCKSWAP", CommandFlags.Redraw)]
        public void cmd_block_swap()
        {
            Block_Flip.Commands cmd = new Block_Flip.Commands();
            cmd.cmdBlockSwap();
        }

        [CommandMethod("BLOCKSWAPSETTING", CommandFlags.Redraw)]
        public void cmd_block_swap_setting()
        {
            Block_Flip.Commands cmd = new Block_Flip.Commands();
            cmd.cmdBlockSwapSetting();
        }

        #region Train Commands
        /// <summary>
        /// Moves the first picked block so it takes exactly the position, rotation and scale of the
        /// second. Both picks are highlighted while the command runs and unhighlighted on exit.
        /// </summary>
        [CommandMethod("CPOVERLAPMOVE")]
        public void cmd_cp_overlap()
        {
            bool state;
            //Select Block to Move : string
            state = User_Functions.User_Handler.TryGetEntity("Please select block to move : ", typeof(BlockReference), out ObjectId objMove);

            List<ObjectId> selected = new List<ObjectId>();

            if (!state || objMove == ObjectId.Null)
                return;

            selected.Add(objMove);
            Entity_Functions.Entity_Handler.HightlightEntity(selected.ToArray());

            //Select Attaching Block
            state = User_Functions.User_Handler.TryGetEntity("Please select block to attach to : ", typeof(BlockReference), out ObjectId objRef);

            selected.Add(objRef);
            Entity_Functions.Entity_Handler.HightlightEntity(selected.ToArray());

            if (!state || objRef == ObjectId.Null)
            {
                Entity_Functions.Entity_Handler.UnhighlightEntity(selected.ToArray());
                return;
            }

            // .Value throws if the helper returns no matrix for either block.
            Matrix3d mv = Block_Functions.Block_Handler.GetTransformationMatrix(objMove).Value;
            Matrix3d mf = Block_Functions.Block_Handler.GetTransformationMatrix(objRef).Value;

            // PreMultiplyBy puts mf on the left, so moveMatrix = mf · mv⁻¹. Applied to a block
            // whose transform is mv, the new transform becomes mf · mv⁻¹ · mv = mf.
            Matrix3d moveMatrix = mv.Inverse().PreMultiplyBy(mf);

            using (Transaction tm = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                BlockReference bMove = tm.GetObject(objMove, OpenMode.ForWrite) as BlockReference;

                bMove.TransformBy(moveMatrix);

                tm.Commit();
            }
            Entity_Functions.Entity_Handler.UnhighlightEntity(selected.ToArray());
        }

        /// <summary>
        /// Copies the first block next to each target block. Each copy keeps the same offset and
        /// orientation relative to its target that the original has relative to the base block.
        /// </summary>
        [CommandMethod("CPREFCOPY")]
        public void cmd_cp_attach()
        {
            bool state;

            //Select Block to Move : string
            state = User_Functions.User_Handler.TryGetEntity("Please select block to move : ", typeof(BlockReference), out ObjectId objMove);

            List<ObjectId> selected = new List<ObjectId>();

            if (!state || objMove == ObjectId.Null)
                return;

            selected.Add(objMove);
            Entity_Functions.Entity_Handler.HightlightEntity(selected.ToArray());

            state = User_Functions.User_Handler.TryGetEntity("Please select block to copy from : ", typeof(BlockReference), out ObjectId objBaseRef);

            if (!state || objBaseRef == ObjectId.Null)
            {
                Entity_Functions.Entity_Handler.UnhighlightEntity(selected.ToArray());
                return;
            }

            selected.Add(objBaseRef);
            Entity_Functions.Entity_Handler.HightlightEntity(selected.ToArray());

            //Select Block to Copy : Multiple Selection
            state = User_Functions.User_Handler.TrySelectEntities("Please select block to copy to : ", out ObjectId[] objAttachs);

            // An empty or cancelled target selection clears the highlights and stops before any
            // copy is made.
            if (!state || objAttachs == null || objAttachs.Count() == 0)
            {
                Entity_Functions.Entity_Handler.UnhighlightEntity(selected.ToArray());
                return;
            }

            // mr, the base block's transform, does not change between targets, so it is read once
            // outside the loop.
            Matrix3d mr = Block_Functions.Block_Handler.GetTransformationMatrix(objBaseRef).Value;
            var db = HostApplicationServices.WorkingDatabase;

            foreach (ObjectId objAt in objAttachs)
            {
                Matrix3d mv = Matrix_Functions.Matrix_Handler.GetTransMatrix(objMove);
                Matrix3d ma = Matrix_Functions.Matrix_Handler.GetTransMatrix(objAt);
                // With ma as the target's transform, ms = ma · mr⁻¹ maps the base block's frame
                // onto the target's frame. A copy of the moving block transformed by ms sits
                // relative to the target as the original sits relative to the base. Example with
                // pure translations: base at (0,0), target at (50,0) and moving block at (10,5)
                // give a copy at (60,5).
                Matrix3d ms = mr.Inverse().PreMultiplyBy(ma);

                Block_Functions.Block_Handler.CloneBlockReferencesInSpace(objMove, ms);
            }
            Entity_Functions.Entity_Handler.UnhighlightEntity(selected.ToArray());
        }
        #endregion

        #region Crisbag
        /// <summary>
        /// Forwards to cmdHello on a new CB_Tool.Commands instance.
        /// </summary>
        [CommandMethod("CBB")]
        public void cmd_cbb()
        {
            CB_Tool.Commands cmd = new CB_Tool.Commands();
            cmd.cmdHello();
        }

        /// <summary>
        /// Inserts another reference of the selected block's definition, placed by the matrix from
        /// getNextMatrix, on the same layer as the selected block. Each failed step prints a
        /// message and stops before anything is inserted.
        /// </summary>
        [CommandMethod("CBP")]
        public void cmd_cbp()
        {
            User_Functions.User_Handler.WriteLine("Crisbag Previous");
            ObjectId selectId = ObjectId.Null;

            if (!User_Functions.User_Handler.TryGetEntity("Please select Crisbag element to go before : ", typeof(BlockReference), out selectId)
                ||
                selectId == ObjectId.Null)
            {
                User_Functions.User_Handler.WriteLine("Invalid Selection.");
                return;
            }

            string blkName = Block_Functions.Block_Handler.GetBlockName(selectId, true);
            string layName = Layer_Functions.Layer_Handler.GetLayer(selectId.Database, selectId);

            if (string.IsNullOrWhiteSpace(blkName))
            {
                User_Functions.User_Handler.WriteLine("Fail to Retrieve Block Name");
                return;
            }

            Matrix3d newMatrix = getNextMatrix(selectId, true);

            // Identity is treated as the failure result of getNextMatrix, so a true zero offset
            // would be rejected as well.
            if (newMatrix == Matrix3d.Identity)
            {
                User_Functions.User_Handler.WriteLine("Fail to Retrieve Next Block Position");
                return;
            }

            // The definition is looked up by the name read above, not taken directly from the
            // selected reference.
            ObjectId blkDefId = Block_Functions.Block_Handler.GetBlockDefinition(blkName);

            if (blkDefId == ObjectId.Null)
            {
                User_Functions.User_Handler.WriteLine("Fail to Retrieve Block Defintion");
                return;
            }

            var curMatrix = Block_Functions.Block_Handler.GetTransformationMatrix(selectId);

            if (! curMatrix.HasValue)
            {
                User_Functions.User_Handler.WriteLine("Fail to Retrieve Block Matrix");
                return;
            }

            // PreMultiplyBy gives cur · newMatrix, so newMatrix is applied in the selected block's
            // own frame. The offset therefore follows that block's rotation and scale before it is
            // placed in the world.
            ObjectId id = Block_Functions.Block_Handler.InsertBlockReference(blkDefId, newMatrix.PreMultiplyBy(curMatrix.Value));
            // The new reference goes on the layer read from the selected block.
            Layer_Functions.Layer_Handler.SetLayer(id, layName);
        }
        #endregion
    }
}
