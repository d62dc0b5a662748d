/*
 * Conveyor-layout drawing commands: moving selected entities along one block's local X axis,
 * adding attribute definitions to a block's definition, numbering chained block references, moving
 * or copying groups of entities to picked points relative to a reference block, rewriting a prefix
 * in a block attribute, printing selected objects as XML or code text, and measuring the gap
 * between points on two straight conveyors. Each command prompts through the active document's
 * editor and stops when a prompt is not answered with OK. The drawing changes themselves are
 * handed to helper classes such as Entity_Handler, Block_Handler and Bravito_Attribute. Several
 * commands first call bgFunction.CheckDomain and exit with a message when it returns false. NINDEX
 * chains picks through funcNindex, which keeps the last accepted block as the base for the next
 * one.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using Block_Functions;
using Entity_Functions;
using Matrix_Functions;
using Polyline_Functions;
using Layer_Functions;
using Acad_Tool;
using UI_Functions;

using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;

namespace Acad_Tool
{
    public partial class Program
    {

        /// <summary>
        /// MPX moves each selected entity by one distance along the local X axis of the first
        /// selected entity. The distance is either typed or measured between two picked points.
        /// </summary>
        [CommandMethod("MPX")]
        public void cmdMP()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // Returns before any prompt when the check fails, so nothing is selected or changed.
            if (!bgFunction.CheckDomain())
            {
                //Check if usage is authorized
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }
            PromptSelectionOptions selOptions = new PromptSelectionOptions
            {
                SingleOnly = false,
                SinglePickInSpace = true,
                MessageForAdding = "\nPlease Select Entity to Polar X Move : "
            };
            PromptDoubleOptions distanceOption = new PromptDoubleOptions("\nInput the Move distance :")
            {
                AllowArbitraryInput = false,
                AllowNone = false
            };
            // Any status other than OK here, such as a cancel or an empty reply, switches to the
            // two-point path below.
            PromptDoubleResult distanceResult = ed.GetDouble(distanceOption);
            Point3d firstPoint = new Point3d();
            Point3d secondPoint = new Point3d();
            if (!(distanceResult.Status == PromptStatus.OK))
            {
                PromptPointOptions fromPointOptions = new PromptPointOptions("Please Select First Point : ")
                {
                    AllowArbitraryInput = false,
                    AllowNone = false
                };
                PromptPointResult fromPointResult = ed.GetPoint(fromPointOptions);
                if (!(fromPointResult.Status == PromptStatus.OK)) return;
                firstPoint = fromPointResult.Value;

                // Get Second Point
                fromPointOptions.Message = "Please Select Second Point : ";
                // Setting BasePoint draws a rubber-band line from the first point while the second
                // point is picked.
                fromPointOptions.BasePoint = firstPoint;
                PromptPointResult fromPointResult2 = ed.GetPoint(fromPointOptions);
                if (!(fromPointResult2.Status == PromptStatus.OK)) return;
                secondPoint = fromPointResult2.Value;
            }
            try
            {
                PromptSelectionResult selResult = ed.GetSelection(selOptions);
                if (selResult.Status != PromptStatus.OK) return;
                ObjectId[] targetIds = selResult.Value.GetObjectIds();
                // Only the first selected entity's matrix is read; every other entity moves in
                // that same frame.
                Matrix3d transMatrix = Matrix_Handler.GetTransMatrix(targetIds[0]);
                double moveDistance;
                if (distanceResult.Status == PromptStatus.OK)
                {
                    moveDistance = distanceResult.Value;
                }
                else
                {
                    // Both points are mapped into the first entity's local frame and only their X
                    // difference is kept, so any movement across that axis is ignored. Example:
                    // for an entity rotated 90 degrees about Z, picks (0,0,0) and (3,20,0) map to
                    // local X values 0 and 20, giving a distance of 20.
                    moveDistance = secondPoint.TransformBy(transMatrix.Inverse()).X - firstPoint.TransformBy(transMatrix.Inverse()).X;
                }
                foreach (ObjectId Id in targetIds)
                {
                    Point3d basePoint = new Point3d(0, 0, 0);
                    Point3d moveDestPoint = new Point3d(moveDistance, 0, 0);
                    Vector3d distVector = basePoint.GetVectorTo(moveDestPoint);
                    // Transforming a vector applies only the matrix's linear part, not its
                    // translation, so (d,0,0) becomes the local X direction in world terms. With a
                    // 90 degree rotation about Z, d=100 gives (0,100,0).
                    distVector = distVector.TransformBy(transMatrix);
                    Matrix3d moveMatrix = Matrix3d.Displacement(distVector);
                    // Each entity is transformed on its own, using the same displacement.
                    Entity_Handler.TransformEntity(new ObjectId[] { Id }, moveMatrix);
                }
                return;
            }
            catch (System.Exception ex)
            {
                // Errors from selection or transformation are reported and the command ends.
                ed.WriteMessage($"Error : {ex.Message}");
            }
        }

        /// <summary>
        /// MAKEBESD adds the CP4 and CP2 attribute definitions to the definition of a picked block,
        /// placing the CP2 set relative to an optional exit point.
        /// </summary>
        [CommandMethod("MAKEBESD")]
        public void cmdMB()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            if (!bgFunction.CheckDomain())
            {
                //Check if usage is authorized
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }
            PromptEntityOptions selOptions = new PromptEntityOptions("Please Select an Block to Add BRAVITO Attributes : ");
            selOptions.SetRejectMessage("\nOnly Block Reference!");
            // The true argument requires an exact class match, so only BlockReference objects are
            // accepted.
            selOptions.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult selResult = ed.GetEntity(selOptions);
            if (!(selResult.Status == PromptStatus.OK)) return;
            bool exitPointDif = false;
            Point3d exitPoint = new Point3d();
            {
                PromptPointOptions promptExit = new PromptPointOptions("\nPlase Select the Exit Point of the Block (CP2) : ");
                PromptPointResult promptExitResult = ed.GetPoint(promptExit);
                // A cancelled or empty exit-point reply does not end the command. It only sets
                // exitPointDif, and the CP2 set is then placed from the definition origin.
                if (!(promptExitResult.Status == PromptStatus.OK))
                {
                    exitPointDif = true;
                }
                else
                {
                    exitPoint = promptExitResult.Value;
                }
            }
            ObjectId selObjId = selResult.ObjectId;
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockReference br = tr.GetObject(selObjId, OpenMode.ForRead) as BlockReference;
                Point3d exitPointLocal = new Point3d();
                if (!exitPointDif)
                {
                    // The world exit point is mapped into the block definition's coordinates
                    // through the inverse of the reference's BlockTransform. Example: a reference
                    // inserted at (100,50,0) with no rotation or scale, and an exit pick at
                    // (130,50,0), gives (30,0,0).
                    var brmtx = br.BlockTransform;
                    var inv = brmtx.Inverse();
                    var localpt = exitPoint.TransformBy(inv);
                    exitPointLocal = localpt;

                }
                if (br == null) return;
                // The definition is opened for write because new attribute definitions are
                // appended to it, so the change belongs to the block definition rather than to
                // this one reference.
                BlockTableRecord btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;

                // Always Append CP4 Block based on its definition
                List<AttributeDefinition> cp4def = Acad_Attribute.GetCP4Attributes();
                foreach (AttributeDefinition entry in cp4def)
                {
                    // Each new definition is appended and then registered with the transaction, so
                    // it is kept when the transaction commits.
                    btr.AppendEntity(entry);
                    tr.AddNewlyCreatedDBObject(entry, true);  // Notify transaction manager
                }

                List<AttributeDefinition> cp2def = Acad_Attribute.GetCP2Attributes();
                foreach (AttributeDefinition entry in cp2def)
                {
                    // CP2 definition positions are treated as offsets from the exit point. With a
                    // local exit of (30,0,0), a position of (0,5,0) becomes (30,5,0).
                    entry.Position = exitPointLocal.Add(entry.Position.GetAsVector());
                    btr.AppendEntity(entry);
                    tr.AddNewlyCreatedDBObject(entry, true);  // Notify transaction manager
                }
                // Nothing is written unless this commit runs; leaving the using block without it
                // discards the appended definitions.
                tr.Commit();
            }
        }
        /// <summary>
        /// MVOLUME opens the MVolume window modally over the main application window, with a new
        /// vm_MVolume as its model.
        /// </summary>
        [CommandMethod("MVOLUME")]
        public void cmdMVolume()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            if (!bgFunction.CheckDomain())
            {
                //Check if usage is authorized
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }
            vm_MVolume p = new vm_MVolume();
            MVolume dialog = new MVolume(p);
            Application.ShowModalWindow(Application.MainWindow.Handle, dialog);
        }
        /// <summary>
        /// NINDEX numbers a chain of block references, starting from a picked block and passing the
        /// step value to each indexing step.
        /// </summary>
        [CommandMethod("NINDEX")]
        public void cmdNIndex()
        {
            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            Database acCurDb = acDoc.Database;
            Editor ed = acDoc.Editor;
            Entity_Functions.Entity_Handler ent = new Entity_Functions.Entity_Handler();
            ObjectId preId = bgFunction.GetOneBlkRefId("\nPlease Select the Start Conveyor : ");
            // ObjectId.Null from the pick helper means no block was chosen.
            if (preId == ObjectId.Null) return;

            Entity_Functions.Entity_Handler.HightlightEntity(new ObjectId[] { preId });
            PromptIntegerOptions stepOptions = new PromptIntegerOptions("\nPlease Specify the Step value : ");
            PromptIntegerResult stepResult = ed.GetInteger(stepOptions);
            if(stepResult.Status != PromptStatus.OK) return;
            // stepNum is passed unchanged to every IndexConveyorBasedOnPrevious call in the chain.
            int stepNum = stepResult.Value;
            funcNindex(preId, stepNum, ed);
        }
        /// <summary>
        /// funcNindex keeps asking for the next block and indexes each one from the last accepted
        /// block, until the user picks nothing or indexing fails. It then offers to continue with
        /// funcRindex.
        /// </summary>
        private void funcNindex(ObjectId preId, int stepNum, Editor ed)
        {
            ObjectId nextId = ObjectId.Null;
            Entity_Functions.Entity_Handler ent = new Entity_Functions.Entity_Handler();
            if(preId == ObjectId.Null) return;
            Entity_Functions.Entity_Handler.HightlightEntity(new ObjectId[] { preId });

            do
            {
                nextId = bgFunction.GetOneBlkRefId("\nContitnue to Select Next : ");
                if (nextId == ObjectId.Null)
                {
                    break;
                }
                // The next block is indexed from preId, and only on success does it become the
                // base for the following pick, so the chain advances one accepted block at a time.
                bool flag = Bravito_Attribute.IndexConveyorBasedOnPrevious(nextId, preId, stepNum);
                if (flag)
                {
                    Entity_Functions.Entity_Handler.HightlightEntity(new ObjectId[] { nextId });
                    preId = nextId;
                }
                else
                {
                    // A failed index clears nextId, which ends the loop the same way an empty pick
                    // does.
                    nextId = ObjectId.Null;
                }
            }
            while (nextId != ObjectId.Null);

            // After Exit Index loop, check if need to continue at next point
            PromptKeywordOptions pkeyOpt = new PromptKeywordOptions("Exit Here ?");
            pkeyOpt.Keywords.Add("RINDEX");

            PromptResult selResult = ed.GetKeywords(pkeyOpt);
            // Only the RINDEX keyword hands over to funcRindex, with a null start id and the same
            // step value; any other reply skips it.
            if (selResult.Status == PromptStatus.OK && selResult.StringResult == "RINDEX")
            {
                funcRindex(ObjectId.Null,stepNum,ed);
            }
            // Regen runs whether or not funcRindex was called.
            ed.Regen();

        }
        /// <summary>
        /// OMXY moves a reference block, together with any extra selected entities, so that the
        /// block's insertion point lands in X and Y on a picked point or on the midpoint of two
        /// picked points.
        /// </summary>
        [CommandMethod("OMXY")]
        public void cmd_om_xy()
        {
            // Have Multiple var to Save the User Inputs
            ObjectId[] targetEnts;
            ObjectId targetId;
            // Setting a container to save all the items have been selected
            List<ObjectId> itemCol = new List<ObjectId>();
            try
            {
                // Get Node from User
                if (!User_Functions.User_Handler.TryGetEntity("Please select block to move from : ", typeof(BlockReference), out targetId) || targetId == ObjectId.Null) return;
                itemCol.Add(targetId);
                Entity_Functions.Entity_Handler.HightlightEntity(itemCol.ToArray());
                // Get Block to Move from User
                if (User_Functions.User_Handler.TrySelectEntities("Please select blocks to move : ", out targetEnts) && targetEnts != null && targetEnts.Count() > 0) 
                {
                    itemCol.AddRange(targetEnts);
                }
                Entity_Functions.Entity_Handler.HightlightEntity(itemCol.ToArray());
                // Get Destnation Point
                // Get Position
                if (!User_Functions.User_Handler.TryGetPoint("Please select first dest point", out Point3d? firstPt) || !firstPt.HasValue) return;
                Point3d gotPoint = firstPt.Value;  // Set this will be the position, then may updated if a second point provide

                // The second point is optional; skipping it keeps the first point as the target.
                if (User_Functions.User_Handler.TryGetPoint("Please select second point for center or ignore it", out Point3d? secondPt) && secondPt.HasValue)
                {
                    // If second point available,, then calcluate the center point of these two values
                    // this will help to calculate the angle when aligning a conveyor to a dest postion
                    gotPoint = firstPt.Value + (firstPt.Value.GetVectorTo(secondPt.Value) / 2);
                }

                // Calculate the position since the Insertion point may not be the block 0,0 position
                // then calculate the move dist on x and y directions per user's selection
                // Get Source Obj Insertion Point
                // Unable to read the position, quit
                if (!Block_Functions.Block_Handler.GetBlockPosition(targetId).HasValue) return;
                Point3d preBlkPos = Block_Functions.Block_Handler.GetBlockPosition(targetId).Value;

                Vector3d planeVec = preBlkPos.GetVectorTo(gotPoint);
                // The Z component is dropped, so the group keeps its elevation. Example: a block
                // at (10,10,5) and a target of (40,40,0) give a move of (30,30,0).
                Vector3d moveVec = new Vector3d(planeVec.X, planeVec.Y, 0);

                // Apply transform to itemCol entities
                Entity_Functions.Entity_Handler.MoveEntity(itemCol.ToArray(), moveVec);
            }
            catch (System.Exception ex)
            {
                User_Functions.User_Handler.WriteLine($"Error : {ex.Message}");
            }
            finally
            {
                // The finally block also runs on the early returns inside try, so unhighlighting
                // happens on every exit path.
                Entity_Functions.Entity_Handler.UnhighlightEntity(itemCol.ToArray());
            }
        }

        /// <summary>
        /// OCXY copies the reference block and the extra entities rather than moving them. It
        /// repeats for each new destination until the first-point prompt is not answered.
        /// </summary>
        [CommandMethod("OCXY")]
        public void cmd_oc_xy()
        {
            // Have Multiple var to Save the User Inputs
            ObjectId[] targetEnts;
            ObjectId targetId;
            // Setting a container to save all the items have been selected
            List<ObjectId> itemCol = new List<ObjectId>();
            try
            {
                // Get Node from User
                if (!User_Functions.User_Handler.TryGetEntity("Please select block to move from : ", typeof(BlockReference), out targetId) || targetId == ObjectId.Null) return;
                itemCol.Add(targetId);
                Entity_Functions.Entity_Handler.HightlightEntity(itemCol.ToArray());
                // Get Block to Move from User
                if (User_Functions.User_Handler.TrySelectEntities("Please select blocks to move : ", out targetEnts) && targetEnts != null && targetEnts.Count() > 0)
                {
                    itemCol.AddRange(targetEnts);
                }
                Entity_Functions.Entity_Handler.HightlightEntity(itemCol.ToArray());
                // The loop ends only through break or an exception; declining the first point is
                // the normal way out.
                while (true)
                {
                    // Get Destnation Point
                    // Get Position
                    if (!User_Functions.User_Handler.TryGetPoint("Please select first dest point", out Point3d? firstPt) || !firstPt.HasValue) break;
                    Point3d gotPoint = firstPt.Value;  // Set this will be the position, then may updated if a second point provide

                    if (User_Functions.User_Handler.TryGetPoint("Please select second point for center or ignore it", out Point3d? secondPt) && secondPt.HasValue)
                    {
                        // If second point available,, then calcluate the center point of these two values
                        // this will help to calculate the angle when aligning a conveyor to a dest postion
                        gotPoint = firstPt.Value + (firstPt.Value.GetVectorTo(secondPt.Value) / 2);
                    }

                    // Calculate the position since the Insertion point may not be the block 0,0 position
                    // then calculate the move dist on x and y directions per user's selection
                    // Get Source Obj Insertion Point
                    // Unable to read the position, quit
                    if (!Block_Functions.Block_Handler.GetBlockPosition(targetId).HasValue) break;
                    // The originals never move, so each destination is measured from the same
                    // reference position and each pass places an independent copy.
                    Point3d preBlkPos = Block_Functions.Block_Handler.GetBlockPosition(targetId).Value;

                    Vector3d planeVec = preBlkPos.GetVectorTo(gotPoint);
                    Vector3d moveVec = new Vector3d(planeVec.X, planeVec.Y, 0);
                    // One displacement matrix is built per destination and applied to every item's
                    // clone.
                    Matrix3d tfMatrix = Matrix3d.Displacement(moveVec);
                    // Clone itemCol entities with the transform applied

                    foreach (ObjectId Id in itemCol)
                    {
                        // Each item is cloned separately with the same matrix, including the
                        // reference block itself.
                        Block_Functions.Block_Handler.CloneBlockReferencesInSpace(Id, tfMatrix);
                    }
                }
            }
            catch (System.Exception ex)
            {
                User_Functions.User_Handler.WriteLine($"Error : {ex.Message}");
            }
            finally
            {
                Entity_Functions.Entity_Handler.UnhighlightEntity(itemCol.ToArray());
            }
        }
        /// <summary>
        /// PINDEX either refreshes descriptions on all model-space block references or writes a new
        /// prefix into the Area_Function_Index attribute of selected blocks. UsePickSet lets a
        /// selection made before the command be used.
        /// </summary>
        [CommandMethod("PINDEX", CommandFlags.UsePickSet)]
        public void cmdPindex()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            if (!bgFunction.CheckDomain())
            {
                //Check if usage is authorized
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }
            string _SyncName = "Refresh";
            PromptKeywordOptions pkeyOpt = new PromptKeywordOptions("Please Enter Prefix to Select Entity");
            pkeyOpt.Keywords.Add(_SyncName);
            pkeyOpt.AllowArbitraryInput = true;
            // Typed text other than the keyword is allowed; that text becomes the new prefix.
            pkeyOpt.AppendKeywordsToMessage = true;
            PromptResult selResult = ed.GetKeywords(pkeyOpt);
            // The pattern matches the first run of three characters, each a letter or a space,
            // anywhere in the value.
            string pat = @"[A-Z a-z]{3}";
            Regex re = new Regex(pat);
            if (selResult.Status == PromptStatus.OK)
            {
                string curAttribute = selResult.StringResult;
                if (curAttribute == _SyncName)
                {
                    using (Transaction tr = doc.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                        foreach (ObjectId entId in btr)
                        {
                            // The DXF name INSERT identifies block references, so other
                            // model-space objects are skipped without being opened.
                            if (entId.ObjectClass.DxfName == "INSERT")
                            {
                                // Passes true on this refresh path; after a prefix change below,
                                // false is passed instead.
                                Bravito_Attribute.syncRefDesc(entId, true);
                            }
                        }
                        tr.Commit();

                    }
                }
                else
                {
                    PromptSelectionOptions pSelOpt = new PromptSelectionOptions();
                    pSelOpt.MessageForAdding = "Please Select Entity : ";
                    TypedValue[] tvs = new TypedValue[1];
                    // The filter limits the selection to block references.
                    tvs.SetValue(new TypedValue((int)DxfCode.Start, "INSERT"), 0);
                    SelectionFilter ssFilter = new SelectionFilter(tvs);
                    PromptSelectionResult pSelResult = doc.Editor.GetSelection(pSelOpt, ssFilter);
                    if (pSelResult.Status == PromptStatus.OK)
                    {
                        using (Transaction tr = doc.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId Id in pSelResult.Value.GetObjectIds())
                            {
                                string Index = Block_Handler.GetAttribute(Id, Bravito_Attribute.Area_Function).ToString();
                                string IndexS = Block_Handler.GetAttribute(Id, Bravito_Attribute.Area_Function_Index).ToString();

                                if (re.IsMatch(IndexS))
                                {
                                    // The matched text is replaced by the prefix, and Replace
                                    // changes every occurrence of that text. Example: "ABC12" with
                                    // the prefix "XYZ" becomes "XYZ12".
                                    Attribute_Handler.SetAttribute(Id, Bravito_Attribute.Area_Function_Index, IndexS.Replace(re.Match(IndexS).Value, curAttribute));
                                }
                                else
                                {
                                    // Without a match, the prefix is placed in front, so "12" with
                                    // "XYZ" becomes "XYZ12".
                                    Attribute_Handler.SetAttribute(Id, Bravito_Attribute.Area_Function_Index, curAttribute + IndexS);
                                }
                                // The description is re-synced right after each attribute change.
                                Bravito_Attribute.syncRefDesc(Id,false);
                            }

                            tr.Commit();
                        }
                    }
                    else
                    {
                        // Any selection status other than OK, including a cancel, reaches this
                        // message.
                        doc.Editor.WriteMessage("\nError In Apply Values");
                    }
                }
            }
        }
        /// <summary>
        /// cmdParseAttributes collects the selected attribute definitions relative to a base point
        /// and prints them as XML.
        /// </summary>
        public void cmdParseAttributes()
        {
            Database db = HostApplicationServices.WorkingDatabase;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptSelectionOptions pselOpts = new PromptSelectionOptions();
            pselOpts.MessageForAdding = "\nSelect Attributes to Parse : ";
            PromptSelectionResult pSelRes = ed.GetSelection(pselOpts);
            if (pSelRes.Status != PromptStatus.OK)
            {
                return;
            }
            PromptPointOptions pPtOpts = new PromptPointOptions("Please Select the Base Point : ");
            PromptPointResult pPtRes = ed.GetPoint(pPtOpts);
            if (pPtRes.Status != PromptStatus.OK)
            {
                return;
            }
            // Every collected definition is measured against this one base point by addAttribute.
            var BasePoint = pPtRes.Value;
            ObjectId[] AtdIds = pSelRes.Value.GetObjectIds();
            Serializable_Attribute_Definition avedef = new Serializable_Attribute_Definition();
            // The transaction is only used to open objects for reading and ends without a commit.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId tDbObject in AtdIds)
                {
                    // Open the selected attribute definition
                    AttributeDefinition atd = tr.GetObject(tDbObject, OpenMode.ForRead) as AttributeDefinition;
                    // Selected objects that are not attribute definitions are skipped.
                    if (atd == null)
                    {
                        continue;
                    }
                    avedef.addAttribute(atd,BasePoint);
                }
            }
            // Only attlist is serialized, and the XML text goes to the command line.
            string xml = XMLSerializationTool.SerializeObjectToString(avedef.attlist);
            ed.WriteMessage($"\n{xml}");
        }

        /// <summary>
        /// cmdParsePolyline prints, for each selected object, the text that
        /// Polyline2dParser.GenerateCode returns for it.
        /// </summary>
        public void cmdParsePolyline()
        {
            Database db = HostApplicationServices.WorkingDatabase;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptSelectionOptions pselOpts = new PromptSelectionOptions();
            pselOpts.MessageForAdding = "\nSelect Polylines to Parse : ";
            PromptSelectionResult pSelRes = ed.GetSelection(pselOpts);
            if (pSelRes.Status != PromptStatus.OK)
            {
                return;
            }
            ObjectId[] AtdIds = pSelRes.Value.GetObjectIds();
            foreach(ObjectId objectId in AtdIds)
            {
                string code = Polyline2dParser.GenerateCode(objectId);
                ed.WriteMessage(code);
            }
        }
        /// <summary>
        /// cmdParseBravitoXml prints, for each selected object, the FullXML text from the
        /// bravitoInfo that getBravitoInfo builds for it.
        /// </summary>
        public void cmdParseBravitoXml()
        {
            Database db = HostApplicationServices.WorkingDatabase;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptSelectionOptions pselOpts = new PromptSelectionOptions();
            pselOpts.MessageForAdding = "\nSelect Conveyors to Parse : ";
            PromptSelectionResult pSelRes = ed.GetSelection(pselOpts);
            if (pSelRes.Status != PromptStatus.OK)
            {
                return;
            }
            ObjectId[] AtdIds = pSelRes.Value.GetObjectIds();
            foreach (ObjectId objectId in AtdIds)
            {
                string code = bravitoInfo.getBravitoInfo(objectId).FullXML;
                ed.WriteMessage(code);
            }
        }
        /// <summary>
        /// cmdPD prints the distance between a point at the delivery end of one straight conveyor
        /// and a point at the return end of a second one.
        /// </summary>
        public void cmdPD()
        {
            Document dwg = Application.DocumentManager.MdiActiveDocument;
            Editor ed = dwg.Editor;
            // Check user's lincense
            if (!bgFunction.CheckDomain())
            {
                //Check if usage is authorized
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }
            // Define an option object to select a block reference specifically
            PromptEntityOptions pSelOpt = new PromptEntityOptions("\nPlease Select The First Conveyor : ");
            pSelOpt.SetRejectMessage("\nOnly Block Reference is Supported for this function.");
            pSelOpt.AddAllowedClass(typeof(BlockReference), true);
            pSelOpt.AllowNone = false;

            // use try-catch to break out when any error occurred
            try
            {
                PromptEntityResult pSelRes = ed.GetEntity(pSelOpt);
                // Throwing here and below jumps to the empty catch, so a cancelled pick or a block
                // without info ends the command with no message.
                if (pSelRes.Status != PromptStatus.OK) throw new System.Exception();
                // If 1st selection successed, move to 2nd selection
                ObjectId Id1 = pSelRes.ObjectId;
                bravitoInfo bBravitoInfo1 = bravitoInfo.getBravitoInfo(Id1);
                if (bBravitoInfo1 == null) throw new System.Exception();
                ed.WriteMessage("\nType : {0}", bBravitoInfo1.Name);

                pSelOpt.Message = "\nPlease Select The Second Conveyor : ";
                pSelRes = ed.GetEntity(pSelOpt);
                if (pSelRes.Status != PromptStatus.OK) throw new System.Exception();
                ObjectId Id2 = pSelRes.ObjectId;
                bravitoInfo bBravitoInfo2 = bravitoInfo.getBravitoInfo(Id2);
                if (bBravitoInfo2 == null) throw new System.Exception();
                ed.WriteMessage("\nType : {0}", bBravitoInfo2.Name);
                // Both blocks must be straight models; any other pair only gets a message.
                if(bBravitoInfo1.BravitoType == (string)Bravito_T.ConveyorModelStraight
                    && bBravitoInfo2.BravitoType == (string)Bravito_T.ConveyorModelStraight)
                {
                    // The first conveyor's Length places its delivery point 86 units short of its
                    // length along local X, at local Z -55. The second conveyor's return point
                    // sits 86 units along its own local X. Example: a Length of 1000 gives local
                    // (914,0,-55).
                    double pitch = bBravitoInfo1.Length;
                    Point3d deliverEnd = new Point3d((pitch - 86), 0, -55);
                    Point3d returnEnd = new Point3d(86, 0, -55);

                    Matrix3d trans1 = Matrix_Handler.GetTransMatrix(Id1);
                    Matrix3d trans2 = Matrix_Handler.GetTransMatrix(Id2);

                    // Each local point is mapped to world coordinates with its own conveyor's
                    // matrix before measuring, so the distance holds for any placement and
                    // rotation of the two blocks.
                    Point3d globalDeliver = deliverEnd.TransformBy(trans1);
                    Point3d globalReturn = returnEnd.TransformBy(trans2);

                    double pulleyDist = Math.Abs(globalDeliver.DistanceTo(globalReturn));
                    ed.WriteMessage($"\nPulley Distance is : {pulleyDist}");
                }
                else
                {
                    ed.WriteMessage($"\nOnly supports straight conveyro currently");
                }
            }
            catch (System.Exception)
            {
            }
        }


    }
}
