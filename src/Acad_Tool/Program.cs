/*
 * Defines AutoCAD commands that act on block references in the working drawing. They continue a
 * chain of blocks along the center line drawn inside the block definition, sum center-line lengths
 * and erase stray center-line segments. They also place leader labels from block attributes,
 * create a paper-space viewport and replace supports. Some commands only forward to command
 * classes in other namespaces. Each command prompts through User_Handler or the Editor, opens its
 * own transaction, reads or edits entities and commits. The continuation and length commands work
 * only on blocks whose definitions keep their path polyline on the expected center-line layer.
 */
using System;
using User_Functions;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Block_Functions;
using Math_Functions;
using CB_Tool;
using Layer_Functions;
using CP_Load;

namespace Acad_Tool
{
    public partial class Program
    {
        /// <summary>
        /// Places a copy of the selected block at the end of its own center line, so repeated use
        /// extends a run of blocks. Both the block name and the layer are read from the selection,
        /// and the new reference gets the same layer.
        /// </summary>
        [CommandMethod("CBC")]
        public void cmd_cbc()
        {
            User_Handler.WriteLine("Crisbag Continue");

            ObjectId id = ObjectId.Null;

            if (!User_Handler.TryGetEntity("Please select Crisbag element to continue : ", typeof(BlockReference), out id) || id == ObjectId.Null )
            {
                User_Handler.WriteLine("Invalid Selection.");
                return;
            }

            // The layer is captured here, before any other lookups, and is applied to the new
            // reference only after insertion succeeds.
            string block_name = Block_Handler.GetBlockName(id, true);
            string layerName = Layer_Handler.GetLayer(id.Database, id);

            if (string.IsNullOrWhiteSpace(block_name))
            {
                User_Handler.WriteLine("Fail to Retrieve Block Name");
                return;
            }

            // getNextMatrix signals failure by returning identity, so a block whose center line
            // produces an exact identity offset is also reported as a failure here.
            Matrix3d next_matrix = getNextMatrix(id);

            if (next_matrix == Matrix3d.Identity)
            {
                User_Handler.WriteLine("Fail to Retrieve Next Block Position");
                return;
            }

            ObjectId block_def = Block_Handler.GetBlockDefinition(block_name);

            if ( block_def == ObjectId.Null)
            {
                User_Handler.WriteLine("Fail to Retrieve Block Defintion");
                return;
            }

            Matrix3d? mat_ref = Block_Handler.GetTransformationMatrix(id);

            if (! mat_ref.HasValue)
            {
                User_Handler.WriteLine("Fail to Retrieve Block Matrix");
                return;
            }

            // PreMultiplyBy gives mat_ref × next_matrix. The block-local step along the center
            // line is applied first, then the selected block's placement. For example, a center
            // line from (0,0) to (1000,0) inside a block inserted at (5000,200) and unrotated puts
            // the new block at (5000+1000, 200), aligned with the end tangent.
            Matrix3d mat = next_matrix.PreMultiplyBy(mat_ref.Value);

            ObjectId new_block_id = Block_Handler.InsertBlockReference(block_def, mat);

            Layer_Handler.SetLayer(new_block_id, layerName);
        }

        /// <summary>
        /// Builds a block-local transform from the first polyline in the block definition that lies
        /// on the center-line layer and is at least 900 long. The transform rotates by the end
        /// tangent's angle and then moves by the start-to-end vector. With reverse set, it returns
        /// the inverse, which steps backwards instead. Returns identity if the entity is not a
        /// block reference, no polyline qualifies, or anything throws.
        /// </summary>
        private Matrix3d getNextMatrix(ObjectId id, bool reverse = false)
        {
            HashSet<string> centerLayerNames = new HashSet<string> { "TELROLOR_BLK_DET_C-LINE" };
            using (Transaction txn = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockReference blockRef = txn.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (blockRef == null)
                        return Matrix3d.Identity;

                    BlockTableRecord blockDefn = txn.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (blockDefn == null)
                        return Matrix3d.Identity;

                    foreach (ObjectId subEnt in blockDefn)
                    {
                        Polyline pl = txn.GetObject(subEnt, OpenMode.ForRead) as Polyline;
                        if (pl == null)
                            continue;
                        // Center-line polylines shorter than 900 drawing units are ignored, which
                        // keeps short marks on the same layer from being taken as the path.
                        if (pl.Length < 900)
                            continue;
                        // The layer test here is case-sensitive, unlike the ToUpper comparison in
                        // cmd_cplen.
                        if (!centerLayerNames.Contains(pl.Layer))
                            continue;
                        Point3d start = pl.StartPoint;
                        Point3d end = pl.EndPoint;
                        double param = pl.GetParameterAtPoint(end);
                        Vector3d direction = pl.GetFirstDerivative(param);
                        // The angle is measured counterclockwise about +Z from +X, in the range 0
                        // to 2π. A line that ends heading +Y gives π/2, so the next block is
                        // turned a quarter turn.
                        double angle = new Vector3d(1, 0, 0).GetAngleTo(direction, new Vector3d(0, 0, 1));
                        Matrix3d rotMat = Matrix3d.Rotation(angle, new Vector3d(0, 0, 1), new Point3d(0, 0, 0));
                        Matrix3d disMat = Matrix3d.Displacement(start.GetVectorTo(end));
                        // rotMat.PreMultiplyBy(disMat) equals disMat × rotMat, so the rotation
                        // about the block origin happens before the move to the end point.
                        Matrix3d forward = rotMat.PreMultiplyBy(disMat);
                        return reverse ? forward.Inverse() : forward;
                    }

                    return Matrix3d.Identity;
                }
                catch
                {
                    return Matrix3d.Identity;
                }
                finally
                {
                    // The commit runs in finally, even after the early returns inside try. Only
                    // reads happen, so committing just ends the transaction.
                    txn.Commit();
                }
            }
        }
        /// <summary>
        /// Forwards to the CB_Tool command class. A new instance is created on every call, so no
        /// state carries over between runs.
        /// </summary>
        [CommandMethod("CBS")]
        public void cmd_cbs()
        {
            CB_Tool.Commands cmd = new CB_Tool.Commands();
            cmd.cmdCbs();
        }

        /// <summary>
        /// Adds up the length of one center-line polyline per selected block reference and prints
        /// the total. Two selected blocks whose center lines are 1200 and 800 long print 2000.
        /// </summary>
        [CommandMethod("CPLEN")]
        public void cmd_cplen()
        {
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor acEd = acDoc.Editor;

            Database db = HostApplicationServices.WorkingDatabase;

            ObjectId[] ids;
            
            var success = User_Handler.TrySelectEntities("Please Select CrisBag elements to measure length : ", out ids);

            if ( !success || ids == null || ids.Count() == 0)
            {
                User_Handler.WriteLine("Invalid Selection.");
                return;
            }

            string centerLayer = "TELROLOR_BLK_DET_C-LINE";
            // With batchSize at 1, the inner loop stops after the first matching polyline, so a
            // definition holding several center-line polylines contributes only the first one
            // found. batchCounter is reset for each block.
            int batchSize = 1;
            int batchCounter = 0;
            double centerLineSum = 0;

            using (Autodesk.AutoCAD.DatabaseServices.Transaction tx = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    // Checking the DXF class name before opening skips entities that are not
                    // inserts without the cost of opening them.
                    if ( "INSERT" != id.ObjectClass.DxfName)
                    {
                        continue;
                    }
                    BlockReference blkRef = tx.GetObject(id, OpenMode.ForRead) as BlockReference;

                    if ( blkRef == null)
                    {
                        continue;
                    }

                    BlockTableRecord blkRecord = tx.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                    batchCounter = 0;

                    foreach (ObjectId entId in blkRecord)
                    {
                        Polyline pl = tx.GetObject(entId, OpenMode.ForRead) as Polyline;
                        if (pl != null)
                        {
                            // The name is upper-cased before comparing against an upper-case
                            // constant, so layer names match regardless of case.
                            if (pl.Layer.ToUpper() == centerLayer)
                            {
                                centerLineSum = centerLineSum + pl.Length;
                                batchCounter++;
                            }

                            // This check runs after every polyline, matching or not, but it can
                            // only trigger once a matching line has raised batchCounter.
                            if ( batchCounter >= batchSize)
                            {
                                break;
                            }
                        }
                    }
                }
                
                tx.Commit();
            }

            User_Handler.WriteLine("center line sum : " + centerLineSum + ".");
        }

        /// <summary>
        /// Both CP_Load commands create a fresh CP_Load.Commands object, so nothing is shared
        /// between the load and settings commands through this class.
        /// </summary>
        [CommandMethod("CPLOAD")]
        public void cmd_cp_load()
        {
            CP_Load.Commands cmd = new CP_Load.Commands();
            cmd.cmd_cp_load();            
        }
        [CommandMethod("CPLOADSETTING")]
        public void cmd_cp_load_setting()
        {
            CP_Load.Commands cmd = new CP_Load.Commands();
            cmd.cmd_cp_load_setting();
        }

        /// <summary>
        /// Returns the X coordinate of checkId's insertion point, expressed in ocsId's block
        /// coordinate system and truncated toward zero. Returns null if either id is not a block
        /// reference or if anything throws. For example, an OCS block at (100,0) with no rotation
        /// and a checked block at (250.7,0) give 150.
        /// </summary>
        private int? xInOcs(ObjectId checkId, ObjectId ocsId)
        {
            using (Transaction txn = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockReference checkRef = txn.GetObject(checkId, OpenMode.ForRead) as BlockReference;
                    if (checkRef == null)
                        return null;

                    BlockReference ocsRef = txn.GetObject(ocsId, OpenMode.ForRead) as BlockReference;
                    if (ocsRef == null)
                        return null;

                    Point3d checkPt = checkRef.Position;
                    // Inverting BlockTransform maps world points into the reference block's local
                    // axes, including its rotation and scale.
                    Matrix3d ocsMat = ocsRef.BlockTransform.Inverse();
                    Point3d ptInOcs = checkPt.TransformBy(ocsMat);
                    return (int)ptInOcs.X;
                }
                catch
                {
                    return null;
                }
                finally
                {
                    txn.Commit();
                }
            }
        }

        /// <summary>
        /// Erases two-vertex polylines and lines on the center-lines layer inside the definition of
        /// every block referenced in model space, when both of their ends lie more than 50 units
        /// from the definition origin. A segment touching the origin at either end is kept. Because
        /// block definitions are edited, every reference to the same block changes.
        /// </summary>
        public void cmdCPCLEAN()
        {
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor acEd = acDoc.Editor;

            // Both the clean and help commands stop before touching the drawing if
            // bgFunction.CheckDomain returns false.
            if (!bgFunction.CheckDomain())
            {
                acEd.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Database db = HostApplicationServices.WorkingDatabase;

            using (Transaction txn = db.TransactionManager.StartTransaction())
            {
                ObjectId id = db.BlockTableId;
                BlockTable blkTable = txn.GetObject(id, OpenMode.ForRead) as BlockTable;

                ObjectId modelSpaceId = blkTable[BlockTableRecord.ModelSpace];
                BlockTableRecord btr = txn.GetObject(modelSpaceId, OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId eid in btr)
                {
                    if ("INSERT" != eid.ObjectClass.DxfName)
                    {
                        continue;
                    }
                    BlockReference blkRef = txn.GetObject(eid, OpenMode.ForRead) as BlockReference;

                    if (blkRef == null)
                    {
                        continue;
                    }

                    BlockTableRecord blkRecord = txn.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                    foreach (ObjectId entId in blkRecord)
                    {
                        Polyline pl = txn.GetObject(entId, OpenMode.ForRead) as Polyline;
                        if (pl != null)
                        {
                            if (pl.Layer.ToUpper() == "TELROLOR_BLK_DET_CENTER LINES")
                            {
                                // Polylines with more than two vertices are never erased here;
                                // only straight two-point segments are candidates.
                                if (pl.NumberOfVertices == 2)
                                {
                                    Point3d start = pl.GetPoint3dAt(0);
                                    Point3d p = new Point3d();
                                    if ( start.DistanceTo(p) > 50)
                                    {
                                        start = pl.GetPoint3dAt(pl.NumberOfVertices - 1);
                                        p = new Point3d();
                                        if (start.DistanceTo(p) > 50)
                                        {
                                            // Entities are opened for read while scanning and
                                            // upgraded only when they will be erased, which keeps
                                            // write locks to the ones removed.
                                            pl.UpgradeOpen();
                                            pl.Erase();
                                        }

                                    }
                                }
                            }
                            
                        }
                        else
                        {
                            Line ll = txn.GetObject(entId, OpenMode.ForRead) as Line;
                            if (ll != null)
                            {
                                if (ll.Layer.ToUpper() == "TELROLOR_BLK_DET_CENTER LINES")
                                {
                                    Point3d start = ll.StartPoint;
                                    Point3d p = new Point3d();
                                    if ( start.DistanceTo(p) > 50)
                                    {
                                        start = ll.EndPoint;
                                        p = new Point3d();
                                        if (start.DistanceTo(p) > 50)
                                        {
                                            ll.UpgradeOpen();
                                            ll.Erase();
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                txn.Commit();
            }
        }       

        /// <summary>
        /// Opens the bundled HTML help file with the system's default handler for that file type.
        /// If the file cannot be opened, the exception text is printed after a fixed notice.
        /// </summary>
        [CommandMethod("CPHELP")]
        public void cmdCPHELP()
        {
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor acEd = acDoc.Editor;

            if (!bgFunction.CheckDomain())
            {
                acEd.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }
            string htmlFilePath = @"C:\ProgramData\Autodesk\ApplicationPlugins\TELVOTRO_Acad_Tool.bundle\Help\acad_tool.html";

            try
            {
                System.Diagnostics.Process.Start(htmlFilePath);
            }
            catch (System.Exception ex)
            {
                User_Handler.WriteLine("You do not have access to Help document, consult helpdesk@support.example ");
                User_Handler.WriteLine(ex.Message);
                
            }
        }

        /// <summary>
        /// Adds a multileader to model space for each selected block reference that has a non-blank
        /// REF_DESC attribute, falling back to REFERENCE_DESIGNATION. The leader's text is that
        /// attribute's value. Blocks with neither attribute or with no bounds are skipped silently.
        /// </summary>
        [CommandMethod("CPLABEL")]
        public void cmdcplabel()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            ObjectId[] ids;
            var success = User_Handler.TrySelectEntities("Please select blocks to label : ", out ids);

            if (!success || ids == null || ids.Count() == 0)
            {
                User_Handler.WriteLine("Invalid selection, program terminated.");
                return;
            }

            Database db = HostApplicationServices.WorkingDatabase;

            using (Transaction txn = db.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = txn.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace = txn.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId id in ids)
                {
                    if ("INSERT" != id.ObjectClass.DxfName)
                    {
                        continue;
                    }
                    BlockReference blkRef = txn.GetObject(id, OpenMode.ForRead) as BlockReference;

                    if (blkRef == null)
                    {
                        continue;
                    }


                    string reference = Block_Handler.GetAttribute(id, "REF_DESC");

                    if ( reference == null || string.IsNullOrWhiteSpace(reference))
                    {
                        reference = Block_Handler.GetAttribute(id, "REFERENCE_DESIGNATION");
                    }

                    if ( reference == null || string.IsNullOrWhiteSpace(reference))
                    {
                        continue;
                    }

                    Extents3d? extents = blkRef.Bounds;
                    if (!extents.HasValue)
                        continue;
                    Point3d min = extents.Value.MinPoint;
                    Point3d max = extents.Value.MaxPoint;

                    // The leader starts at the center of the block's world bounding box, with Z
                    // forced to 0.
                    Point3d blkMid = new Point3d((min.X + max.X) / 2, (min.Y + max.Y) / 2, 0);

                    // retrieve the user coordinate system
                    Matrix3d ucsMat = ed.CurrentUserCoordinateSystem;

                    // The offset is applied in UCS space so that the slash runs at 45 degrees on
                    // screen in the current UCS. A center at UCS (10,10) puts the text end at UCS
                    // (2010,2010), which is then mapped back to world coordinates.
                    Matrix3d wcsMat = ucsMat.Inverse();
                    Point3d tempPt = blkMid.TransformBy(wcsMat).Add(new Vector3d(2000, 2000, 0));
                    tempPt = tempPt.TransformBy(ucsMat);

                    // create a multiple leader, with the start point being the midpoint of the bounding box,
                    //  the end point being end of a 45 degree direction slash
                    MLeader mleader = new MLeader();
                    int leaderIndex = mleader.AddLeader();
                    int lineIndex = mleader.AddLeaderLine(leaderIndex);
                    mleader.AddFirstVertex(lineIndex, blkMid);
                    mleader.AddLastVertex(lineIndex, tempPt);
                    // Now add MText to our MLeader object
                    MText contents = new MText();
                    contents.Contents = reference;
                    // transform the contents to the UCS
                    contents.TransformBy(ucsMat);
                    contents.Location = tempPt;
                    mleader.ContentType = ContentType.MTextContent;
                    mleader.MText = contents;

                    // Model space is upgraded only for the append and downgraded again, because it
                    // was opened for read at the start of the transaction.
                    modelSpace.UpgradeOpen();
                    modelSpace.AppendEntity(mleader);
                    txn.AddNewlyCreatedDBObject(mleader, true);

                    modelSpace.DowngradeOpen();

                }
                txn.Commit();
            }
        }

        /// <summary>
        /// Switches to paper space and adds a 100 by 100 viewport at the paper origin. The
        /// viewport's view direction is taken from the selected block's X axis. If the chosen
        /// entity is not a block reference, the transaction commits without changes.
        /// </summary>
        [CommandMethod("CPVIEW")]
        public void cmdCPVIEW()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            ObjectId id = ObjectId.Null;
            var success = User_Handler.TryGetEntity("Please select the direction block : ",
                typeof(BlockReference), out id);
            if (!success)
                return;

            using (Transaction txn = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = txn.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (blkRef != null)
                {
                    BlockTable bt = (BlockTable)txn.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord btr = (BlockTableRecord)txn.GetObject(bt[BlockTableRecord.PaperSpace], OpenMode.ForWrite);

                    // Ensure we're in paperspace
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("TILEMODE", 0);
                    doc.Editor.SwitchToPaperSpace();

                    // Create a viewport centered at (0, 0) with size 100x100
                    using (Viewport vp = new Viewport())
                    {
                        vp.CenterPoint = new Point3d(0, 0, 0);  // Center
                        vp.Width = 100;                         // Viewport width
                        vp.Height = 100;                        // Viewport height
                        vp.ViewDirection = blkRef.BlockTransform.CoordinateSystem3d.Xaxis;

                        // Add the viewport to the paperspace
                        btr.AppendEntity(vp);
                        txn.AddNewlyCreatedDBObject(vp, true);
                        vp.On = true;
                    }
                }
                txn.Commit();
            }
        }

        /// <summary>
        /// Replaces each selected support block with new support blocks built for the entered floor
        /// level, then erases the original. A support is left in place when parser.init fails or no
        /// definitions are built for it.
        /// </summary>
        [CommandMethod("CPRP")]
        public void cmdCPRPX()
        {
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = acDoc.Editor;

            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }
            List<ObjectId> ids;
            var success = User_Input_Handler.select_block_references(ed, "Please Select the Suppports to be Replaced : ", out ids);
            if (!success) return;
            if (ids.Count == 0) return;

            PromptDoubleOptions pDblOpts = new PromptDoubleOptions("Please Input Floor Level : ");
            pDblOpts.AllowArbitraryInput = false;
            pDblOpts.AllowNone = false;
            PromptDoubleResult pDblRes = ed.GetDouble(pDblOpts);

            if (pDblRes.Status != PromptStatus.OK) return;

            // The floor level is truncated to an integer, so 3.9 becomes 3 and -2.5 becomes -2.
            int floorLevel = (int)pDblRes.Value;
            Database db = ids[0].Database;

            using (Transaction txn = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                try
                {
                    SupportParser parser = new SupportParser();
                    foreach (ObjectId id in ids)
                    {
                        if (!parser.init(id))
                            continue;

                        // For each support, parser.init must succeed before construct_builder,
                        // get_singlon_pt and mat are used, because they read state that the parser
                        // set up from the current support id.
                        SupportBuilder builder = parser.construct_builder(db);

                        Dictionary<Point3d, int> singlon = parser.get_singlon_pt(floorLevel);
                        Dictionary<Point3d, ObjectId> defs = builder.build_support_definition(db, singlon);
                        if (defs == null || defs.Count == 0)
                            continue;
                        // New references are placed using the parser's matrix for the original
                        // support, so replacements keep its position and orientation.
                        builder.place_support_references(defs, parser.mat);

                        BlockReference support = txn.GetObject(id, OpenMode.ForWrite) as BlockReference;
                        support.Erase();
                    }
                    txn.Commit();
                }
                catch (System.Exception e)
                {
                    User_Handler.WriteLine(e.Message);
                }
            }
        }
    }
}
