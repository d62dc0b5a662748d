/*
 * Implements AutoCAD commands as part of the partial Program class: viewing, deleting and syncing
 * measurement lists kept in a block attribute and xrecord, turning thick or wide polylines into 3D
 * solids, and replacing block references while carrying over transform, layer, attribute values
 * and dynamic properties. Most commands take the active editor, prompt the user, open one
 * transaction on the working database and commit once after looping over the selection. The
 * polyline conversion recurses through block definitions reached from model space, each level in
 * its own nested transaction. Other commands pass a domain check and then hand off to separate
 * Commands classes, or recolor and reload xrefs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using System.Xml.Linq;

using Autodesk.AutoCAD.ApplicationServices.Core;
using ac = Autodesk.AutoCAD.ApplicationServices.Application;
using Acad = Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using ENT = Entity_Functions.Entity_Handler;


using Microsoft.Win32;

using Color = Autodesk.AutoCAD.Colors.Color;
using BlockReference = Autodesk.AutoCAD.DatabaseServices.BlockReference;
using BlockTableRecord = Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
using BlockTable = Autodesk.AutoCAD.DatabaseServices.BlockTable;
using System.Windows.Media.Animation;
using System.ComponentModel;
using Autodesk.AutoCAD.Colors;

using Block_Functions;
using BF = Block_Functions.Block_Handler;
using static System.Windows.Forms.LinkLabel;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
using static Block_Functions.Block_Handler;
using Header = System.Collections.Generic.KeyValuePair<string, string>;
using static User_Functions.User_Handler;
using System.Windows.Forms;
using System.Media;
using System.Dynamic;
using static Xrecord_Functions.Xrecord_Handler;
using static Layer_Functions.Layer_Handler;
using Math_Functions;
using USR = User_Functions.User_Handler;
using XREC = Xrecord_Functions.Xrecord_Handler;

using CS = Acad_Tool.bravitoInfo;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using PromptResult = Autodesk.AutoCAD.EditorInput.PromptResult;
using PromptStatus = Autodesk.AutoCAD.EditorInput.PromptStatus;
using DLR = System.Windows.Forms.DialogResult;
using DynamicBlockReferenceProperty = Autodesk.AutoCAD.DatabaseServices.DynamicBlockReferenceProperty;
using Exception = System.Exception;

namespace Acad_Tool
{
    public partial class Program
    {
       
        // pec 측정값 조회
        public void cmdpec_view()
        {
            // Prints the stored values for every selected block, one editor line per block, and
            // warns when the stored list no longer matches the attribute so the user knows to run
            // the sync command.
            Editor ed = Acad.Application.
                DocumentManager.MdiActiveDocument.Editor;

            // 사용자 선택 블럭 검토
            if (!pec.try_get_user_selection(
                out ObjectId[] obj_selected))
                return;               

            // pec to string
            using (Transaction tr = HostApplicationServices.
                WorkingDatabase.TransactionManager.StartTransaction())
            {
                // The loop only reads each block reference to print its handle, yet the
                // transaction is still committed at the end.
                foreach (ObjectId pid in obj_selected)
                {
                    BlockReference br = tr.GetObject(pid,
                        OpenMode.ForRead) as BlockReference;

                    // A block whose list cannot be read is reported and skipped, and the rest of
                    // the selection is still processed.
                    if (!pec.try_get_pec_list(pid,
                        out List<int> pec_list))
                    {
                        ed.WriteMessage("\npec list failed, check peccount.");
                        continue;
                    }

                    string st = string.Join(", ", pec_list);
                    // An empty list would join to an empty string, so a readable placeholder is
                    // printed instead; a list of 100 and 250 prints as "100, 250".
                    if (pec_list.Count == 0)
                        st = "no pec info";
                    ed.WriteMessage(string.Format(
                        "\nhandle : {0}, pec distance : {1}",
                        br.Handle, st));

                    // 경과 불일치 확인
                    if (pec.is_pec_changed(pid))
                    {
                        // The change check runs even after the values printed fine, so a stale
                        // attribute is flagged next to its values.
                        ed.WriteMessage(
                            "\npeccount is changed, run pecsync.");
                    }
                }

                tr.Commit();
            }
        }

        // pec 측정값 삭제
        public void cmdpec_del()
        {
            // Removes one distance from the list of every selected block, writing the shortened
            // list to the PECCOUNT attribute and then to the xrecord. The distance is asked for
            // before the selection, and cancelling either prompt ends the command with no changes.
            Editor ed = Acad.Application.
                DocumentManager.MdiActiveDocument.Editor;

            // 사용자 경과 구하기
            if (!pec.try_get_user_distance(out int user_distance))
                return;


            // 사용자 선택 블럭 검토
            if (!pec.try_get_user_selection(
                out ObjectId[] obj_selected))
                return;

            // pec to string
            using (Transaction tr = HostApplicationServices.
                WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (ObjectId pid in obj_selected)
                {
                    BlockReference br = tr.GetObject(
                        pid, OpenMode.ForRead)
                        as BlockReference;

                    // When the list cannot be read, only the handle is reported and the block is
                    // left as it was.
                    if (!pec.try_get_pec_list(pid,
                        out List<int> pec_list))
                    {
                        ed.WriteMessage(
                            "\npec list failed, " +
                            string.Format(
                            "check peccount : {0}",
                            br.Handle));
                    }
                    else
                    {
                        // pec 리스트에 존재하는 경우, 삭제
                        if (pec_list.Contains(user_distance))
                        {
                            // List.Remove drops only the first match, so removing 100 from
                            // 100,200,100 leaves 200,100. The rejoined string uses a bare comma
                            // with no space, and removing the only value leaves an empty string.
                            pec_list.Remove(user_distance);
                            string newpec = string.Join(",", pec_list);

                            // The xrecord is written only after the attribute update succeeds, so
                            // a block missing the attribute keeps its xrecord and the two stores
                            // are not split apart by this command.
                            bool success_try = Attribute_Handler.TrySetAttribute(
                                pid, "PECCOUNT", newpec);
                            
                            // 속성 설정 실패
                            if (!success_try)
                            {
                                ed.WriteMessage(
                                    "\ninsert error, " +
                                    "missing attribute : " +
                                    string.Format(
                                        "{0}", br.Handle));
                            }
                            else
                            {
                                // xrecord insert
                                pec.pec_xrecord_attach(pid, newpec);

                                ed.WriteMessage(
                                    "\ndelete successful : " + 
                                    string.Format(
                                        "{0}", br.Handle));
                            }
                        }
                        else
                        {
                            
                            // A distance not in a block's list leaves that block unchanged, and
                            // later blocks in the selection are still processed.
                            ed.WriteMessage(
                                    "\ndelete error, " +
                                    "distance not exist : " +
                                    string.Format(
                                        "{0}", br.Handle));
                        }
                    }
                }

                tr.Commit();
            }
        }


        // pec 삭제 목록 동기화
        public void cmdpec_sync()
        {
            // 사용자 선택 블럭 검토
            if (!pec.try_get_user_selection(
                out ObjectId[] obj_selected))
                return;

            // Runs pec_sync on each selected block and reports the result by handle; no
            // transaction is opened here, and after the loop every selected reference is
            // regenerated, including those that failed.
            foreach (ObjectId pid in obj_selected)
            {
                // 핸들 읽기
                if(
                    !Block_Handler.TryGetBlockRefHandle(
                        pid, out string handle))
                {
                    // A block whose handle cannot be read is skipped before syncing, since the
                    // handle is needed for the report line.
                    USR.WriteLine(
                        "Failed to fetch handle of object");
                    continue;
                }

                if (pec.pec_sync(pid))
                {
                    USR.WriteLine(
                        "\nsync successful : " + handle);
                }
                else
                {
                    USR.WriteLine(
                        "\nsync failed: check PECCOUNT : " +
                        string.Format("{0}", handle));
                }
            }

            // regen
            bgFunction.regen_block_refs(obj_selected);
        }


        /// <summary>
        /// 폴리라인을 벽 혹은 리밋스위치 선으로 만드는 함수
        /// </summary>
        [CommandMethod("PROCESSPOLYLINE")]
        public void cmd_process_pline()
        {
            // The outer transaction only opens the block table to find the model space record; the
            // recursive worker opens its own nested transaction for each record it visits, and
            // this commit closes the whole operation.
            Database currentDatabase = 
                HostApplicationServices.WorkingDatabase;

            List <ObjectId> ignoreList = new List<ObjectId>();

            using (Transaction transaction = currentDatabase.
                TransactionManager.StartTransaction())
            {
                BlockTable blockTable =
                    transaction.GetObject(currentDatabase.BlockTableId,
                                            OpenMode.ForRead) as BlockTable;

                process_blkrec(
                    blockTable[BlockTableRecord.ModelSpace], ignoreList);

                transaction.Commit();
            }
        }

        /// <summary>
        /// 입력된 블럭 레코드에서 폴리라인을 고체로 만드는 함수
        /// </summary>
        /// <param name="btrId">블럭레코드 ID</param>
        /// <param name="ignoreIds">무시할 객체 ID 목록</param>
        public void process_blkrec(ObjectId btrId, List<ObjectId> ignoreIds)
        {
            // Each call starts a transaction nested in the caller's, so a visit to a nested block
            // definition commits its own changes before the parent continues its loop. If an
            // exception is thrown, its message is written out and the using block disposes the
            // uncommitted transaction, discarding that record's conversions.
            using (Transaction transaction = HostApplicationServices.
                WorkingDatabase.TransactionManager.StartTransaction())
            {
                try
                {
                    // An id that does not open as a block table record ends this level silently.
                    if (!(transaction.GetObject(btrId, OpenMode.ForRead) is BlockTableRecord blockTableRecord))
                    {
                        return;
                    }
                    foreach (ObjectId objectId in blockTableRecord)
                    {
                        // 블럭 레퍼런스는 재귀 호출을 이용하여 내부 엔티티를 확인
                        // 블럭이 아닌 다른 객체는 폴리라인으로 형변환 시도
                        // 폴리라인으로 형변환이 가능한경우 높이를 계산하여 solid객체 생성
                        if (objectId.ObjectClass.DxfName == "INSERT")
                        {
                            //블럭 레퍼런스는 재귀 호출
                            if (!(transaction.GetObject(objectId, OpenMode.ForRead) is BlockReference blockReference))
                            {
                                continue;
                            }
                            // Recursing on the reference's definition visits a block once per
                            // insert; polylines converted on an earlier visit have been erased and
                            // replaced by solids, which the polyline cast below skips.
                            process_blkrec(blockReference.BlockTableRecord, ignoreIds);
                            
                        }
                        //블럭이 아닌 다른 객체들은 폴리라인으로 변환 시도
                        else
                        {
                            // Only objects that cast to Polyline qualify; every other entity falls
                            // through to the next one.
                            if (!(transaction.GetObject(objectId, OpenMode.ForRead) is Polyline polyline))
                            {
                                continue;
                            }
                            // Together these filters accept two shapes: a closed polyline with
                            // non-zero thickness and any vertex count, or an open polyline of at
                            // most two vertices that has both thickness and width. Zero thickness
                            // is rejected first, since the thickness becomes the solid's height.
                            if (polyline.Thickness == 0)
                            {
                                continue;
                            }
                            if (polyline.NumberOfVertices > 2 && !polyline.Closed)
                            {
                                continue;
                            }
                            if (!polyline.HasWidth && !polyline.Closed)
                            {
                                continue;
                            }
                            // The first segment's endpoints and bulge are read up front because
                            // the open branch builds its outline from that one segment; the closed
                            // branch rereads every vertex instead.
                            Matrix3d ecsMatrix = polyline.Ecs;
                            Point2d pt1 = polyline.GetPoint2dAt(0);
                            Point2d pt2 = polyline.GetPoint2dAt(1);
                            double plineZ = polyline.Elevation;
                            double bulge = polyline.GetBulgeAt(0);

                            double[] bulges = new double[4];

                            var pointList = new List<Tuple<Point2d, double>>();
                            if (polyline.Closed)
                            {
                                // Each vertex is kept with the bulge of the segment that starts at
                                // it, so the outline, arcs included, follows the polyline in its
                                // own plane.
                                for (int i = 0; i < polyline.NumberOfVertices; i++)
                                {
                                    pointList.Add(new Tuple<Point2d, double>(polyline.GetPoint2dAt(i), polyline.GetBulgeAt(i)));

                                }
                            }
                            //선인 경우 (시작점과 끝점)
                            else
                            {
                                //직선인 경우
                                if (Math.Abs(bulge) < double.Epsilon)
                                {
                                    //direction 벡터 법선방향
                                    Vector2d vec = pt1.GetVectorTo(pt2); 
                                    // Turning the segment vector (x, y) into (y, -x) gives the
                                    // clockwise perpendicular. Example: pt1 (0,0), pt2 (10,0),
                                    // ConstantWidth 2 gives dir (0,-1), so p1 (0,-1), p2 (10,-1),
                                    // p3 (10,1), p4 (0,1), a 10 by 2 rectangle centred on the
                                    // line.
                                    Vector2d dir = new Vector2d(vec.Y, -vec.X).GetNormal();
                                    //pt1 좌측 상단부터 시계방향으로 4점 계산
                                    //90도 회전한 notmal vector 연산
                                    Point2d p1 = pt1.Add(dir * (polyline.ConstantWidth / 2));
                                    Point2d p2 = pt2.Add(dir * (polyline.ConstantWidth / 2));
                                    Point2d p3 = pt2.Add(dir * -(polyline.ConstantWidth / 2));
                                    Point2d p4 = pt1.Add(dir * -(polyline.ConstantWidth / 2));
                                    // All four edges of the straight band are lines, so every
                                    // bulge is zero.
                                    bulges[0] = 0;
                                    bulges[1] = 0;
                                    bulges[2] = 0;
                                    bulges[3] = 0;
                                    pointList = new List<Tuple<Point2d, double>>() {
                                    new Tuple<Point2d, double>(p1, bulges[0]),
                                    new Tuple<Point2d, double>(p2, bulges[1]),
                                    new Tuple<Point2d, double>(p3, bulges[2]),
                                    new Tuple<Point2d, double>(p4, bulges[3])
                                    };
                                }
                                //호인 경우
                                else
                                {
                                    // The center lets each endpoint move along its radius: toward
                                    // the center for p1 and p2, away from it for p3 and p4, giving
                                    // an inner and an outer arc each half the width from the
                                    // centerline.
                                    Point2d arcCenter = getArcCenter(pt1, pt2, bulge);

                                    //좌측상단부터 시계방향으로 4점 계산

                                    Point2d p1 = pt1.Add((pt1.GetVectorTo(arcCenter).GetNormal() * (polyline.ConstantWidth / 2)));
                                    Point2d p2 = pt2.Add((pt2.GetVectorTo(arcCenter).GetNormal() * (polyline.ConstantWidth / 2)));
                                    Point2d p3 = pt2.Add(-(pt2.GetVectorTo(arcCenter).GetNormal() * (polyline.ConstantWidth / 2)));
                                    Point2d p4 = pt1.Add(-(pt1.GetVectorTo(arcCenter).GetNormal() * (polyline.ConstantWidth / 2)));
                                    // Both arcs span the same included angle, so they share the
                                    // bulge magnitude; the second arc runs from p3 back to p4,
                                    // opposite to the first, so its sign flips. The edges p2 to p3
                                    // and p4 to p1 are straight.
                                    bulges[0] = bulge;
                                    bulges[1] = 0;
                                    bulges[2] = -(bulge);
                                    bulges[3] = 0;
                                    pointList = new List<Tuple<Point2d, double>>() {
                                    new Tuple<Point2d, double>(p1, bulges[0]),
                                    new Tuple<Point2d, double>(p2, bulges[1]),
                                    new Tuple<Point2d, double>(p3, bulges[2]),
                                    new Tuple<Point2d, double>(p4, bulges[3])
                                    };
                                }
                            }
                            
                            //polyline.Thickness => 고체의 높이, pointList => solid을 생성할 점
                            Solid3d solidObject = Entity_Functions.Solid_Handler.CreateSolidFromPoints(polyline.Thickness, pointList);
                            // Defaults are applied first so the layer and color copied from the
                            // polyline next are not overwritten.
                            solidObject.SetDatabaseDefaults();
                            solidObject.Layer = polyline.Layer;
                            solidObject.ColorIndex = polyline.ColorIndex;
                            // The outline points are 2D coordinates in the polyline's own plane,
                            // so the solid is first raised by the elevation along that plane's Z
                            // axis and only then mapped to world coordinates by the ECS matrix; in
                            // the other order it would be lifted along world Z instead.
                            solidObject.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, polyline.Elevation)));
                            solidObject.TransformBy(ecsMatrix);

                            // The record and polyline are upgraded to write only once a solid is
                            // ready, and the solid is registered with the transaction after it has
                            // been appended to the record.
                            blockTableRecord.UpgradeOpen();
                            blockTableRecord.AppendEntity(solidObject);
                            polyline.UpgradeOpen();
                            // The source polyline is erased, so running the command again finds
                            // nothing left to convert for that shape.
                            polyline.Erase();

                            transaction.AddNewlyCreatedDBObject(solidObject, true);
                        }
                    }
                    transaction.Commit();
                }
                catch (System.Exception ex)
                {
                    USR.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// 두점과 돌출 계수를 받아서 원의 중심 좌표를 반환하는 함수
        /// </summary>
        /// <param name="pt1">시작 점</param>
        /// <param name="pt2">끝 점</param>
        /// <param name="bulge">돌출 계수</param>
        /// <returns>원의 중심 Point2d</returns>
        public Point2d getArcCenter(Point2d pt1, Point2d pt2, double bulge)
        {
            // 0이면 Arc가 아님.
            if (bulge == 0) throw new ArgumentException("bulge cannot be zero when calculating arc center.");
            // The center lies on the chord's perpendicular through its midpoint. crossProd1 works
            // out to the squared chord length, positive for distinct points, so a positive bulge
            // (a counter-clockwise arc) picks the left normal and a negative bulge the right one.
            Vector2d line = pt1.GetVectorTo(pt2);
            Point2d midpt = pt1 + (line / 2d);
            Vector2d leftNormal = new Vector2d(-line.Y, line.X);
            Vector2d rightNormal = new Vector2d(line.Y, -line.X);

            double crossProd1 = (line.X * leftNormal.Y) - (line.Y * leftNormal.X);
            double crossProd2 = (line.X * rightNormal.Y) - (line.Y * rightNormal.X);

            Vector2d normalDir = bulge * crossProd1 > 0 ? leftNormal : rightNormal;
            // 4·atan(bulge) is the arc's included angle, and half the chord divided by the tangent
            // of half that angle is the offset from the midpoint to the center, held here in
            // radius. Example: pt1 (0,0), pt2 (2,0), bulge tan(22.5°) ≈ 0.414 gives 90°, offset 1,
            // center (1,1). A bulge of 1 gives an offset near zero, so the center is the midpoint;
            // a bulge above 1 gives a negative offset, putting the center across the chord for
            // arcs over 180°.
            double maxAngle = 4 * Math.Atan(bulge);
            double radius = (pt1.GetDistanceTo(pt2) / 2) / Math.Tan(Math.Abs(maxAngle) / 2);
            Point2d center = midpt + (normalDir.GetNormal() * radius);
            return center;
        }



        [CommandMethod("PLUSNSETTING")]
        public void cmd_plus_n_setting()
        {
            // Each of these wrappers builds a fresh Attribute_Incrementor.Commands instance per
            // run and forwards to it, so no state is kept on that instance between runs.
            Attribute_Incrementor.Commands app =
                new Attribute_Incrementor.Commands();
            app.cmdPlusNSetting();
        }

        [CommandMethod("PLUSN",
            CommandFlags.Redraw)]
        public void cmd_plus_n()
        {
            Attribute_Incrementor.Commands app =
                new Attribute_Incrementor.Commands();
            app.cmdPlusN();
        }

        [CommandMethod("PLUSNFIND",
            CommandFlags.Redraw)]
        public void cmd_plus_n_find()
        {
            Attribute_Incrementor.Commands app =
                new Attribute_Incrementor.Commands();
            app.cmdPlusNFind();
        }




        /// <summary>
        /// Replaces each selected block reference with a new reference to the block of one picked
        /// reference, keeping the original's position, rotation, scale, layer, matching attribute
        /// values and dynamic properties, then erases the original. UsePickSet lets an existing
        /// pickfirst selection answer the first prompt.
        /// </summary>
        [CommandMethod("RB",
                CommandFlags.UsePickSet)]
        public void CmdRB()
        {

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database acCurDb = doc.Database;
            Editor ed = doc.Editor;

            // TELRARO 도메인 체크
            if (!bgFunction.CheckDomain())
            {
                // Without a registered domain the command stops before any prompt.
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            // 사용자 입력  -- 교체 대상
            PromptSelectionOptions pso =
                new PromptSelectionOptions();
            pso.MessageForAdding =
                "\nPlease Select Entity to be replaced : ";
            PromptSelectionResult psr = ed.GetSelection(pso);


            if (psr.Status != PromptStatus.OK)
                return;

            var orgIds = psr.Value.GetObjectIds();

            // 사용자 입력 -- 대상 객체
            PromptEntityOptions peo =
                new PromptEntityOptions(
                    "\nPlease Select Entity to Replace the orginal Entity : ");

            PromptEntityResult per = ed.GetEntity(peo);

            // 선택에 실패하면 종료
            if (per.Status != PromptStatus.OK)
                return;

            ObjectId targetId = per.ObjectId;


            // 객체 교체
            using (Transaction tr = acCurDb.TransactionManager.StartTransaction())
            {
                // All replacements run in one transaction committed after the loop, so an
                // exception part way through leaves the drawing unchanged.
                foreach (ObjectId orgId in orgIds)
                {
                    // INSERT 객체가 아닌 경우 skip
                    if (orgId.ObjectClass.DxfName != "INSERT")
                    { continue; }

                    // The target check sits inside the loop, so if the picked entity is not a
                    // block reference, every iteration skips and nothing changes.
                    if (targetId.ObjectClass.DxfName != "INSERT")
                    { continue; }

                    BlockReference orgBlkRef = (BlockReference)tr.GetObject(orgId, OpenMode.ForWrite);
                    // The new reference uses the target's DynamicBlockTableRecord and starts at
                    // the origin, so applying the original's BlockTransform gives it the
                    // original's insertion point, rotation and scale in one step.
                    BlockReference targetBlkRef = (BlockReference)tr.GetObject(targetId, OpenMode.ForRead);

                    // 선택될 블럭 객체 생성
                    BlockReference repl = new BlockReference(new Point3d(), targetBlkRef.DynamicBlockTableRecord);

                    // 블럭 essential properties
                    repl.TransformBy(orgBlkRef.BlockTransform);
                    repl.Layer = orgBlkRef.Layer;

                    //Adding the Block Reference in Model Space. This can also be added in any other user created Block.
                    {
                        // The replacement always goes into model space, wherever the original
                        // reference was.
                        BlockTable acBlkTbl = tr.GetObject(
                        acCurDb.BlockTableId, OpenMode.ForRead) as BlockTable;

                        using (BlockTableRecord acBlkTblRec =
                            tr.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord)
                        { acBlkTblRec.AppendEntity(repl); tr.AddNewlyCreatedDBObject(repl, true); }
                    }

                    // 속성 정보 'ATT_COPY'하기
                    Dictionary<string, string> attribute_collections = new Dictionary<string, string>();

                    // 원본 블럭 속성 추출
                    foreach (ObjectId id in orgBlkRef.AttributeCollection)
                    {
                        AttributeReference atrf = (AttributeReference)tr.GetObject(id, OpenMode.ForWrite);
                        // Only the first value per tag is kept, so if the original has two
                        // attributes with the same tag, the second one's text is not carried over.
                        if (!attribute_collections.ContainsKey(atrf.Tag))
                        {
                            attribute_collections.Add(atrf.Tag, atrf.TextString);
                        }

                    }

                    // 대상 블럭 속성 정의 확인
                    var isAttDef = RXObject.GetClass(typeof(AttributeDefinition));
                    // Attribute definitions are read from the target reference's BlockTableRecord,
                    // while the new reference points at its DynamicBlockTableRecord; for a
                    // non-dynamic block these are the same record.
                    BlockTableRecord targetTblRec = tr.GetObject(targetBlkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                    if (targetTblRec.HasAttributeDefinitions)
                    {

                        foreach (ObjectId aid in targetTblRec)
                        {
                            if (aid.ObjectClass.IsDerivedFrom(isAttDef))
                            {

                                AttributeDefinition ad = tr.GetObject(aid, OpenMode.ForRead) as AttributeDefinition;

                                // Constant attributes are skipped because their value is held in
                                // the definition; every other definition becomes a reference
                                // placed with the original's transform and filled with the
                                // original's text for the same tag, or left at the definition's
                                // default when no tag matches.
                                if (!ad.Constant)
                                {
                                    AttributeReference ar = new AttributeReference();
                                    ar.SetAttributeFromBlock(ad, orgBlkRef.BlockTransform);
                                    // The attribute is appended to the new reference before it is
                                    // registered with the transaction.
                                    repl.AttributeCollection.AppendAttribute(ar);

                                    // add value
                                    if (attribute_collections.ContainsKey(ar.Tag))
                                    {
                                        ar.TextString = attribute_collections[ar.Tag];
                                    }

                                    tr.AddNewlyCreatedDBObject(ar, true);
                                }
                            }

                        }
                    }


                    // sync dynamic properties
                    bgFunction.SyncDynamicBlockProps(orgId, repl.ObjectId);

                    // sync xrecord 
                    Xrecord_Functions.Xrecord_Handler.CopyXrecord(
                         targetBlkRef.ObjectId, repl.ObjectId, bravitoInfo.bravito_key);

                    // erase original block
                    orgBlkRef.Erase();
                }

                // Before this commit each iteration copies dynamic property values from the
                // original but copies the keyed xrecord from the picked target, so the new block
                // carries the target's stored data rather than the original's.
                tr.Commit();
            }
        }

        [CommandMethod("RAIL")]
        public static void cmdRAIL()
        {
            // Runs the handrail creation command only when the domain check passes; otherwise it
            // prints the message and ends.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // TELRARO 도메인 체크
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
            }
            else
            {
                Handrail_Creator.Commands commands = new Handrail_Creator.Commands();
                commands.cmd_rail();
            }
        }


        [CommandMethod("RAILEDIT")]
        public static void cmdRAILEDIT()
        {
            // Same domain gate as RAIL, handing off to the handrail edit command.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            // TELRARO 도메인 체크
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
            }
            else
            {
                Handrail_Creator.Commands commands = new Handrail_Creator.Commands();
                commands.cmd_rail_edit();
            }
        }




        // RindexN 새로운 스타트 포인트 잡기
        [CommandMethod("RINDEX")]
        public void CmdRindex()
        {
            // Asks for starting conveyors and a positive step, remembers the step in user
            // settings, then indexes from each start in turn.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.Editor;

            // TELRARO 도메인 체크
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            // 사용자 선택 박스
            string msg =
                "Please Select Conveyors To Start : ";


            // Cancelling, or an empty or null selection, ends the command before the step prompt.
            if (!(USR.TrySelectEntities(msg,
                out ObjectId[] obj_found) && obj_found != null &&
                obj_found.Count() != 0))
                return;

            // A saved step of 0 or less gives no default, so a value must be typed; otherwise
            // pressing Enter accepts the saved step.
            int stepsize =
                Acad_Tool.Properties.Settings.Default.rindex_jump;
            PromptIntegerOptions pio =
                new PromptIntegerOptions("Numbers to Jump : ");
            pio.AllowNegative = false;
            pio.AllowArbitraryInput = false;
            pio.AllowNone = false;
            pio.AllowZero = false;
            if (stepsize > 0)
            {
                pio.DefaultValue = stepsize;
                pio.UseDefaultValue = true;
            }

            PromptIntegerResult pir = ed.GetInteger(pio);
            if (pir.Status != PromptStatus.OK) return;

            int stepNum = pir.Value;
            // The step is saved before any indexing, so it becomes the next default even if
            // indexing fails.
            Acad_Tool.Properties.Settings.Default.rindex_jump = stepNum;
            Acad_Tool.Properties.Settings.Default.Save();


            // funcRindex runs once per selected conveyor, so its continue prompt appears once for
            // each.
            foreach (ObjectId id in obj_found)
            {
                funcRindex(id, stepNum, ed);
            }
        }

        // rindex
        private void funcRindex(ObjectId id, int stepNum, Editor ed)
        {
            // Indexes from one start with the given step, highlights the result, then offers the
            // NINDEX keyword to continue from a newly picked start through funcNindex with the
            // same step. A null id makes it prompt for a single start first.
            ObjectId start_id = id;

            // selection 예외 처리
            if (id == ObjectId.Null)
            {
                start_id = bgFunction.GetOneBlkRefId(
                    "Please Select Conveyor to Start : ");
            }

            // selection이 유효시 로직 실행
            List<ObjectId> filteredIds =
                Bravito_Attribute.RapidIndexing(start_id, stepNum);

            // 입력값 유효성 검토:: null일경우
            if (filteredIds == null)
            {
                // When RapidIndexing returns null, nothing is highlighted and the regen below is
                // skipped.
                User_Functions.User_Handler.WriteLine("starting elements not valid for indexing");
                return;
            }

            ENT.HightlightEntity(filteredIds.ToArray());

            // 작업 중지여부 검토
            PromptKeywordOptions pko_q =
                new PromptKeywordOptions("\nExit Here ?");

            // 작업 중지 키워드
            pko_q.Keywords.Add("NINDEX");

            // Escape or any answer other than NINDEX skips the continuation, but the regen below
            // still runs.
            PromptResult pr_q = ed.GetKeywords(pko_q);

            // 선택이 유효한경우 새로운 컨베이어 입력 받기
            if (pr_q.Status == PromptStatus.OK &&
                pr_q.StringResult == "NINDEX")
            {
                // 새로운 시작점
                ObjectId newId =
                    bgFunction.GetOneBlkRefId(
                        "\n Select a New Start to Continue : ");

                // Nindex 실행
                funcNindex(newId, stepNum, ed);
            }

            // Regen
            ed.Regen();
        }


        // REFC selection color
        [CommandMethod("REFC")]
        public void CmdREFC()
        {
            // Recolors every layer that belongs to a picked xref with one ACI color typed by the
            // user.
            string qst = "\nPlease Select XREF : ";
            bool selected = USR.TrySelectXREF(
                qst, out ObjectId selId);
            if (!selected) return;
            string blkName = Block_Handler.GetBlockName(selId, true);

            // 색상 코드 입력
            selected = USR.TryGetInt(
                "\nPlease Input the Color Code : ",
                out int? colorCode, 0);           

            // The code is wrapped with the remainder operator, so 300 becomes 44 and 256 becomes
            // 0.
            if (!selected) return;

            // 256 이상인 경우 상대적인 값으로 변환
            colorCode = colorCode.Value % 256;

            // 선택된 xref 색상 변경
            Regex regx = new Regex("^" + Regex.Escape(blkName) + @"\|");
            // The pattern matches layer names that start with the block name followed by a pipe,
            // the form xref-dependent layers take; escaping keeps characters such as dots literal,
            // so for a block named A.1 the pattern matches A.1|WALL but not AB1|WALL.
            Color new_color = Color.FromColorIndex(
                ColorMethod.ByAci, (short)colorCode.Value);

            // Layers are painted in the database that owns the picked xref reference.
            Layer_Functions.Layer_Handler.PaintAllLayers(
                selId.Database, regx, new_color);
        }


        // XREF reload
        [CommandMethod("REFR")]
        public void CmdRX()
        {
            // Reloads only the xrefs the host graph marks as resolved with an update available,
            // leaving the rest alone.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.
                Core.Application.DocumentManager.MdiActiveDocument.Editor;
            Database db = 
                Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;

            // TELRARO 도메인 체크
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
            }
            else
            {
                XrefGraph xg = db.GetHostDwgXrefGraph(true);
                GraphNode rootNode = xg.RootNode;
                ObjectIdCollection ids = new ObjectIdCollection();

                // Only the root node's direct outgoing nodes are checked; qualifying block table
                // record ids are gathered so every reload happens in one ReloadXrefs call, which
                // is skipped when none qualify.
                for (int i = 0; i < rootNode.NumOut; i++)
                {
                    XrefGraphNode xrgn = rootNode.Out(i) as XrefGraphNode;
                    if (xrgn.XrefNotificationStatus ==
                        XrefNotificationStatus.XrefNotifyResolvedUpdateAvailable)
                    {
                        // Reload
                        ids.Add(xrgn.BlockTableRecordId);
                    }
                }

                // Reload Xrefs
                if (ids.Count > 0)
                { db.ReloadXrefs(ids); }

            }
        }





        [CommandMethod("ROUTE")]
        public void Cmd_route()
        {
            // Checks the domain and then hands control to the route planner's own command.
            Editor ed = Autodesk.AutoCAD.
                ApplicationServices.Core.Application.
                DocumentManager.MdiActiveDocument.Editor;

            // TELRARO 도메인 체크
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            // 루트 플래너 초기화
            var planner = new Route_Planner.Commands();
            planner.cmd_route();
        }


    }
}
