/*
 * Static helpers for AutoCAD drawings. They select block references in model space, follow chains
 * of connected conveyor blocks by their connection points, copy and transform entities, and sync
 * attributes and dynamic properties between block references. They also measure the inclination
 * between two blocks. Most methods use the active document's editor or the working database and do
 * their work inside a transaction they start and dispose themselves. FindConnectedCPElements and
 * FindNearCPElement both start from GetAllBlkRefId's model-space selection, while attribute and
 * block-type facts come from Bravito_Attribute, bravitoInfo and BB_Parser.
 */
using Acad_Tool.Properties;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

using dba = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Math_Functions;
using System.Text.RegularExpressions;



namespace Acad_Tool
{
    /// <summary>
    /// Holds only static members and keeps no state between calls, so every helper reads the
    /// current drawing afresh.
    /// </summary>
    internal class bgFunction
    {
        /// <summary>
        /// 会返回整个模型空间内所有blockreference的id
        /// </summary>
        public static ObjectId[] GetAllBlkRefId(Editor ed)
        {
            // The filter keeps entity type INSERT (block references) with visibility 0, which
            // selects visible entities, and layout name model, so paper-space inserts are left
            // out.
            TypedValue[] tvs =
            {
                new TypedValue((int)DxfCode.Start, "INSERT"),
                new TypedValue((int)DxfCode.Visibility, 0),
                new TypedValue((int)DxfCode.LayoutName, "model")
            };

            SelectionFilter sf = new SelectionFilter(tvs);

            // SelectAll searches the whole drawing without prompting the user.
            PromptSelectionResult result = ed.SelectAll(sf);


            // Any status other than OK, including no matches, yields an empty array rather than
            // null, so callers can iterate without a null check.
            if (result.Status == PromptStatus.OK)
            {
                return result.Value.GetObjectIds();
            }
            else
            {
                return new ObjectId[0];
            }
        }

        public static ObjectId GetOneBlkRefId(string message)
        {
            Editor ed = dba.DocumentManager.MdiActiveDocument.Editor;

            PromptSelectionOptions promptSelectionOptions = new PromptSelectionOptions();

            // SingleOnly together with SinglePickInSpace ends the prompt after one pick, so at
            // most one id comes back.
            promptSelectionOptions.SingleOnly = true;
            promptSelectionOptions.SinglePickInSpace = true;
            promptSelectionOptions.MessageForAdding = message;

            TypedValue[] tvs =
            {
                new TypedValue((int)DxfCode.Start, "Insert")
            };

            SelectionFilter sf = new SelectionFilter(tvs);

            // The filter limits the pick to block references; other entities are not selectable
            // during the prompt.
            PromptSelectionResult result = ed.GetSelection(promptSelectionOptions, sf);

            // Cancel or any other non-OK status returns ObjectId.Null, which callers must test
            // before use.
            if (result.Status != PromptStatus.OK)
            {
                return ObjectId.Null;
            }
            else
            {
                return result.Value.GetObjectIds()[0];
            }


        }

        /// <summary>
        /// Follows a chain outward from block id. Starting at id's CP2 point, it repeatedly finds
        /// block references whose CP4 lies closer than dist to the current point, adds them in the
        /// order found and moves the point to each one's CP2. Returns null when id has no CP2;
        /// otherwise returns the chained ids, which is an empty list if nothing connects.
        /// </summary>
        public static List<ObjectId> FindConnectedCPElements (ObjectId id, double dist)
        {
            Editor ed = dba.DocumentManager.MdiActiveDocument.Editor;
            ObjectId[] ids = GetAllBlkRefId(ed);
            List<ObjectId> blkRefList = new List<ObjectId>(ids);
            BB_Parser bb = new BB_Parser();
            // Candidates are the model-space blocks that BB_Parser accepts, minus the start block
            // itself, so it cannot connect to its own outlet.
            List<ObjectId> bravitoConnectedNode = blkRefList.FindAll(a => bb.parseBB(a) && (a != id));


            List<ObjectId> result = new List<ObjectId>();
            
            if (!Bravito_Attribute.GetCP2(id, out Point3d Point))
                return null;

            List<ObjectId> removeList = new List<ObjectId>();
            ObjectId current = id;

            Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction();
            using (trans)
            {
                // Each pass scans every remaining candidate, and the loop stops after a pass that
                // links nothing. Each linked block is removed from the candidates, so the list
                // shrinks on every productive pass and the loop always ends.
                while (current != ObjectId.Null)
                {
                    Comparer_ObjectId comparer = new Comparer_ObjectId(current);
                    // Reorders the candidates with a Comparer_ObjectId built for the most recently
                    // linked block, which sets the order in which this pass tests them.
                    bravitoConnectedNode.Sort(comparer.CompareDistance);

                    // Reset here so the loop ends unless this pass finds at least one link.
                    current = ObjectId.Null;


                    removeList.Clear();
                    foreach (ObjectId anId in bravitoConnectedNode)
                    {
                        BlockReference specificConveyor = trans.GetObject(anId, OpenMode.ForRead) as BlockReference;
                        if (!Bravito_Attribute.GetCP4(anId, out Point3d entPoint))
                        {
                            removeList.Add(id);
                            continue; 
                        }

                        double distance = Point.DistanceTo(entPoint);

                        // Example: with dist 50 and the current point at (0,0,0), a candidate
                        // whose CP4 is at (30,0,0) gives distance 30 and is linked. The point then
                        // jumps to that candidate's CP2, so later candidates in the same pass are
                        // tested against the new point and several links can be made in one pass.
                        if (distance < dist)
                        {
                            if (Bravito_Attribute.GetCP2(anId, out Point3d outPoint))
                            {
                                Point = outPoint;
                                result.Add(anId);
                                removeList.Add(anId);
                                current = anId;

                            }

                        }

                    }

                    // Removal happens after the scan because the list cannot be changed while
                    // foreach is enumerating it.
                    foreach (ObjectId remove in removeList)

                    {
                        bravitoConnectedNode.Remove(remove);

                    }
                }

            }
            return result;

        }

        /// <summary>
        /// Returns a block reference that has a bravito record and whose insertion point is closer
        /// than dist to startP, or ObjectId.Null if none qualifies. When several qualify, the last
        /// one in selection order is kept, not the nearest.
        /// </summary>
        public static ObjectId FindNearCPElement (Point3d startP, double dist)
        {
            Editor ed = dba.DocumentManager.MdiActiveDocument.Editor;
            ObjectId[] ids = GetAllBlkRefId(ed);
                
            ObjectId result = ObjectId.Null;

            Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction();

            using (trans)
            {
                foreach (ObjectId anId in ids)

                {
                    if (bravitoInfo.HasBravitoRecord(anId))
                    {
                        BlockReference specificConveyor = trans.GetObject(anId, OpenMode.ForRead) as BlockReference;

                        // Distance is measured to Position, the insertion point, not to any
                        // connection point.
                        if (startP.DistanceTo(specificConveyor.Position) < dist)

                        {
                            result = anId;
                        }


                    }

                }

                trans.Commit();
            }

            return result;

        }

        /// <summary>
        /// Tells whether the first layer whose name ends with layerSuffixIdentifier is visible,
        /// meaning neither frozen nor off. Returns false when no layer name matches.
        /// </summary>
        public static bool checkLayerStatus(string layerSuffixIdentifier)
        {
            bool b_result = false;

            // Escape makes any regex characters in the suffix literal, and the trailing $ anchors
            // the match to the end of the name; e.g. suffix "_A" matches "CONV_A" but not
            // "CONV_A2".
            Regex regex_Rule = new Regex(Regex.Escape(layerSuffixIdentifier) + "$");
            try
            {
               using (Transaction trans = dba.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
                {
                    ObjectId layerTableId = HostApplicationServices.WorkingDatabase.LayerTableId;
                    LayerTable layerTable = trans.GetObject(layerTableId, OpenMode.ForRead) as LayerTable;
                    foreach (ObjectId layerId in layerTable)
                    {
                        LayerTableRecord layer = trans.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;


                        if (regex_Rule.IsMatch(layer.Name))
                        {
                            if (layer.IsFrozen == false && layer.IsOff == false)
                            {
                                b_result = true;
                            }


                            // Stops at the first match in layer-table order, so a later layer with
                            // the same suffix never changes the result.
                            break;



                        }

                    }



                    trans.Commit();
                }

                return b_result;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // An AutoCAD runtime error returns whatever b_result held at that moment, which is
                // false unless a matching visible layer had already been found.
                return b_result;
                
            }

        }

        /// <summary>
        /// 专门用来复制+transform动态块以及属性特殊元素的函数
        /// </summary>
        /// <param name="entId">目标对象</param>
        /// <param name="transform">Transform Matrix</param>
        public static void DoDatabaseDeepClone(ObjectId entId, Matrix3d transform)
        {
            // Copies the entity into its own owner with a deep clone, so objects it owns, such as
            // attribute references, are cloned with it. The copy is then moved by transform while
            // the source stays where it is.
            using (Transaction trans = entId.Database.TransactionManager.StartTransaction())
            {
                Entity sourceEnt = (Entity)trans.GetObject(entId, OpenMode.ForRead);
                ObjectId ownerId = sourceEnt.OwnerId;

                IdMapping map = new IdMapping();
                ObjectIdCollection entIds = new ObjectIdCollection(new ObjectId[] { entId });
                // With deferTranslation false, the clone's internal references are resolved during
                // this call, so the map is complete when it is read below.
                entId.Database.DeepCloneObjects(entIds, ownerId, map, false);
                foreach (IdPair pair in map)
                {
                    // Only the primary clone, the copy of entId itself, is transformed; owned
                    // objects cloned along with it are not transformed on their own.
                    if (pair.IsCloned && pair.IsPrimary)
                    {
                        Entity cloned = trans.GetObject(pair.Value, OpenMode.ForRead) as Entity;
                        if (cloned != null)
                        {
                            // The clone is fetched for read and then upgraded, because TransformBy
                            // needs write access.
                            cloned.UpgradeOpen();
                            cloned.TransformBy(transform);
                        }
                    }
                }

                trans.Commit();
            }
        }

/// <summary>
/// 极其抽象地同步两个动态块之间的属性，采用后写更改先写的原则
/// </summary>
/// <param name="sourceId"></param>
/// <param name="targetId"></param>
        public static void SyncDynamicBlockProps (ObjectId sourceId, ObjectId targetId)
        {
            // Attribute values are copied first through Bravito_Attribute; the dynamic properties
            // below are then written in a separate transaction.
            var pairs_dict = Bravito_Attribute.GetAttDict(sourceId);

            Bravito_Attribute.OverWriteAttDict(targetId, pairs_dict);

            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var sourceBR = (BlockReference)trans.GetObject(sourceId, OpenMode.ForRead);
                var targetBR = (BlockReference)trans.GetObject(targetId, OpenMode.ForWrite);

                // Nothing beyond the attributes changes unless both ids are dynamic block
                // references.
                if (sourceBR != null && sourceBR.IsDynamicBlock && targetBR != null && targetBR.IsDynamicBlock)
                    {
                        // With the same dynamic definition, properties are paired by index. This
                        // only happens when both collections have the same count, and each pair
                        // must also share a name and be writable on both sides.
                        if (sourceBR.DynamicBlockTableRecord == targetBR.DynamicBlockTableRecord)
                        {
                            var sourceCollec = sourceBR.DynamicBlockReferencePropertyCollection;
                            var targetCollec = targetBR.DynamicBlockReferencePropertyCollection;


                            if (sourceCollec.Count == targetCollec.Count)
                            {
                                for (int ix = 0; ix < sourceCollec.Count; ix += 1)
                                {
                                    var sourceProp = sourceCollec[ix];
                                    var targetProp = targetCollec[ix];

                                    if (sourceProp.PropertyName == targetProp.PropertyName && !sourceProp.ReadOnly && !targetProp.ReadOnly)
                                    {
                                        targetProp.Value = sourceProp.Value;
                                    }
                                }
                            }


                        }
                        else
                        {
                            // 源和目标块的动态块表记录 ID 不相同，进行名称匹配
                            var sourceCollec = sourceBR.DynamicBlockReferencePropertyCollection;
                            // With different definitions, writable source properties are keyed by
                            // name, keeping the first when a name repeats. Each writable target
                            // property with a matching name and the same type code then receives
                            // the source value.
                            Dictionary<string, DynamicBlockReferenceProperty> sourceProps = new Dictionary<string, DynamicBlockReferenceProperty>();
                            foreach (DynamicBlockReferenceProperty sourceProp in sourceCollec)
                            {
                                if (!sourceProp.ReadOnly && sourceProps.ContainsKey(sourceProp.PropertyName) == false)

                                    sourceProps.Add(sourceProp.PropertyName, sourceProp);
                            }

                            var targetCollec = targetBR.DynamicBlockReferencePropertyCollection;
                            foreach (DynamicBlockReferenceProperty targetProp in targetCollec)
                            {
                                if (!targetProp.ReadOnly && sourceProps.ContainsKey(targetProp.PropertyName))
                                    
                                {
                                    // An error from a single assignment, such as a value the
                                    // target rejects, is swallowed so the remaining properties are
                                    // still copied.
                                    try
                                    {
                                        if (sourceProps.TryGetValue(targetProp.PropertyName, out DynamicBlockReferenceProperty sourceProperty))
                                        {
                                            if (targetProp.PropertyTypeCode == sourceProperty.PropertyTypeCode)
                                            {
                                                targetProp.Value = sourceProperty.Value;
                                            }

                                        }

                                    }
                                    catch { }
                                }
                            }
                        }

                    }


                trans.Commit();
            }
        }


        /// <summary>
        /// 检测网络域名
        /// </summary>
        /// <returns> true if in company network </returns>
        public static bool CheckDomain()
        {
            // Reads the domain the local computer is registered in and returns true only when it
            // equals the fixed domain name exactly, compared case-sensitively.
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;

            if (domain == "company.example") return true;
            else return false;
        }

        /// <summary>
        /// 给定点创建三维实体
        /// </summary>
        /// <param name="height">拉伸高度</param>
        /// <param name="pts">点数组（右掌坐标系九十度反顺时针拉伸高度）</param>
        public static Solid3d CreateSolidFromPoints (int height, Point3d[] pts)
        {
            // Points are copied in order and form one closed outline.
            Point3dCollection col = new Point3dCollection();

            for (int i = 0; i < pts.Length; i += 1)
            {
                col.Add(pts[i]);

            }

            try
            {

                // SimplePoly with closed set to true joins the last point back to the first, so
                // callers need not repeat the first point.
                Polyline3d poly = new Polyline3d(Poly3dType.SimplePoly, col, true);
                DBObjectCollection dBObjectColl = new DBObjectCollection();
                dBObjectColl.Add(poly);

                // Only the first region built from the curves is extruded; if none is produced,
                // the indexing throws and the catch returns null.
                Region region = Region.CreateFromCurves(dBObjectColl)[0] as Region;
                Solid3d solid = new Solid3d();
                // Extrudes by height along the region's normal with taper angle 0, so the side
                // walls are straight. The polyline and region are temporary objects outside any
                // database, so they are disposed here; the returned solid belongs to the caller.
                solid.Extrude(region, height, 0);
                region.Dispose();
                poly.Dispose();

                return solid;
            }
            catch (Exception)
            {
                // Any failure while building the polyline, region or solid returns null, so
                // callers must check the result.
                return null;
            }

        }

        public static string GetConveyorPrefix(ObjectId id)
        {

            // Prefixes come from the index_config user setting; a blank setting returns null
            // before the block is even examined.
            string setting_string = Settings.Default["index_config"].ToString();
            if (string.IsNullOrWhiteSpace(setting_string))
            {
               return null;
            }
            Configuration_Parser conf_parser = new Configuration_Parser();
            Dictionary<string, Dictionary<string, string>> configDict = conf_parser.Parse_Setting_String(setting_string);

            BB_Parser bb_parser = new BB_Parser();

            // parseBB must succeed before its isStraight, isNoseOver and isCurve flags are read
            // below; blocks it rejects return null.
            if (!bb_parser.parseBB(id)) return null;

            Dictionary<string, string> config = new Dictionary<string, string>();

            // With a prefix section, each type takes its configured prefix or else the built-in
            // default. For example, a prefix section holding only bravito-curve = C gives C for
            // curves and CON for straights. Nose-overs read the same bravito-conveyor key as
            // straights.
            if (configDict.Keys.Contains("prefix")) // 获得配置prefix就采用配置prefix
            {
                var prefix_dict = configDict["prefix"];
                config.Add((string)Bravito_T.ConveyorModelStraight, prefix_dict.Keys.Contains("bravito-conveyor") ? prefix_dict["bravito-conveyor"] : "CON");
                config.Add((string)Bravito_T.ConveyorModelCurve, prefix_dict.Keys.Contains("bravito-curve") ? prefix_dict["bravito-curve"] : "CRV");
                config.Add((string)Bravito_T.ConveyorModelNoseOver, prefix_dict.Keys.Contains("bravito-conveyor") ? prefix_dict["bravito-conveyor"] : "CON");
                config.Add((string)Bravito_T.ConveyorModelVerticalSortMerge, prefix_dict.Keys.Contains("bravito-vsu") ? prefix_dict["bravito-vsu"] : "VSU");
                config.Add((string)Bravito_T.ConveyorModelDivert, prefix_dict.Keys.Contains("bravito-divert") ? prefix_dict["bravito-divert"] : "DIV");
                config.Add((string)Bravito_T.ConveyorModelMerge, prefix_dict.Keys.Contains("bravito-merge") ? prefix_dict["bravito-merge"] : "MER");
            }
            else
            {
                config.Add((string)Bravito_T.ConveyorModelStraight, "CON");
                config.Add((string)Bravito_T.ConveyorModelCurve, "CRV");
                config.Add((string)Bravito_T.ConveyorModelNoseOver, "CON");
                config.Add((string)Bravito_T.ConveyorModelVerticalSortMerge, "VSU");
                config.Add((string)Bravito_T.ConveyorModelDivert, "DIV");
                config.Add((string)Bravito_T.ConveyorModelMerge, "MER");
            }
            // Straight and nose-over blocks both return the straight prefix and curves return the
            // curve prefix; every other type returns null.
            if (bb_parser.isStraight || bb_parser.isNoseOver) return config[(string)Bravito_T.ConveyorModelStraight];
            else if (bb_parser.isCurve) return config[(string)Bravito_T.ConveyorModelCurve];
            else return null;
        }

        /// <summary>
        /// Brings a block reference's attribute references in line with its block definition. It
        /// adds a reference for each non-constant attribute definition that is missing and erases
        /// references whose tag has no such definition.
        /// </summary>
        public static void SyncAttributeReference (ObjectId id)
        {
            // The DXF check runs before anything is opened, so non-block ids return without
            // starting a transaction.
            if (id.ObjectClass.DxfName != "INSERT") return;
            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                BlockReference br = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br is null) return;

                // Collects the tags already present on the reference, skipping erased entries.
                List<string> attrsInAttrReference = new List<string>();
                foreach (ObjectId RefId in br.AttributeCollection)
                {
                    if (RefId.IsErased) { continue; }
                    var attrRef = trans.GetObject(RefId, OpenMode.ForRead) as AttributeReference;
                    if (attrRef == null) { continue; } // Make sure it's not a null reference

                    attrsInAttrReference.Add(attrRef.Tag);
                }


                var attrsStatus = new List<string>();
                var blockdef = trans.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                // If the definition has no attribute definitions, attrsStatus stays empty and the
                // loop below erases every attribute reference.
                if (blockdef.HasAttributeDefinitions)
                {
                    foreach (ObjectId AttDefId in blockdef)
                    {
                        var attdef = trans.GetObject(AttDefId, OpenMode.ForRead) as AttributeDefinition;
                        if (attdef == null) { continue; } // Make sure it's not a null reference

                        // Constant attributes live only in the definition, so they get no
                        // reference, and any existing reference with that tag is erased below.
                        if (attdef.Constant) continue;

                        // An existing tag keeps its current value; only its presence is recorded.
                        if (attrsInAttrReference.Contains(attdef.Tag))
                        {
                            attrsStatus.Add(attdef.Tag);
                            continue;
                        }
                        // end of synced existing value

                        // new attribute introduced
                        attrsStatus.Add(attdef.Tag);
                        using (var blockAttRef = new AttributeReference())
                        {
                            // SetAttributeFromBlock places the new attribute using the reference's
                            // block transform, and the definition's default text becomes its
                            // value.
                            blockAttRef.SetAttributeFromBlock(attdef, br.BlockTransform);
                            blockAttRef.TextString = attdef.TextString;

                            // The reference is upgraded to write only when an attribute actually
                            // has to be appended.
                            br.UpgradeOpen();
                            br.AttributeCollection.AppendAttribute(blockAttRef);
                            trans.AddNewlyCreatedDBObject(blockAttRef, true);
                        }
                        // end of new attribute introduced
                    }
                }
                // whether deleted

                foreach (ObjectId AttId in br.AttributeCollection)
                {
                    if (AttId.IsErased) continue;
                    var attrRef = (AttributeReference)trans.GetObject(AttId, OpenMode.ForRead);

                    // Newly appended references are visited here too, and their tags are in
                    // attrsStatus, so they survive.
                    if (!attrsStatus.Contains(attrRef.Tag))
                    {
                        attrRef.UpgradeOpen();
                        attrRef.Erase();
                    }
                }
                trans.Commit();
            }



        }

        /// <summary>
        /// Works out the angle, in whole degrees, between two block references that turn about a
        /// shared Y axis, after cancelling nose-over slopes. A declining nose-over first block and
        /// an inclining nose-over second block are each rotated back by their slope before the
        /// frames are compared. Returns false with angle 0 when the ids are equal or the Y axes
        /// differ.
        /// </summary>
        public static bool TryGetInclinedAngle(ObjectId idfirst, ObjectId idSecond, out int angle)
        {
            bool b_result = false;
            angle = 0;

            // Ids that are not block references throw rather than returning false.
            if (idfirst.ObjectClass.DxfName != "INSERT" || idSecond.ObjectClass.DxfName != "INSERT")
            {
                throw new InvalidCastException("Inclination Calc Failed, Not Block Reference");
            }
            if (idfirst == idSecond) return b_result;
            int minusFirst = 0;
            int positiveSecond = 0;
            var sourceName = bravitoInfo.getBravitoInfo(idfirst).Name;
            var targetName = bravitoInfo.getBravitoInfo(idSecond).Name;

            if (ConveyorNames.noseover_types_decline().Contains(sourceName)) 
                minusFirst = bravitoInfo.getBravitoInfo(idfirst).Slope;

            if (ConveyorNames.noseover_types_incline().Contains(targetName))
                positiveSecond = bravitoInfo.getBravitoInfo(idSecond).Slope;

            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                BlockReference brFirst = trans.GetObject(idfirst, OpenMode.ForRead) as BlockReference;
                BlockReference brSecond = trans.GetObject(idSecond, OpenMode.ForRead) as BlockReference;

                Matrix3d bm_first = brFirst.BlockTransform;
                Matrix3d bm_second = brSecond.BlockTransform;

                // PreMultiplyBy applies the rotation after the block transform, turning the frame
                // by minus the slope about its own Y axis through its insertion point; with slope
                // 0 the frame is unchanged.
                bm_first = bm_first.PreMultiplyBy(
                    Matrix3d.Rotation(
                        Unit_Handler.deg_to_rad(-minusFirst),
                        bm_first.CoordinateSystem3d.Yaxis,
                        new Point3d(
                            bm_first.Translation.X,
                            bm_first.Translation.Y,
                            bm_first.Translation.Z)));

                bm_second = bm_second.PreMultiplyBy(
                    Matrix3d.Rotation(
                        Unit_Handler.deg_to_rad(-positiveSecond),
                        bm_second.CoordinateSystem3d.Yaxis,
                        new Point3d(
                            bm_second.Translation.X,
                            bm_second.Translation.Y,
                            bm_second.Translation.Z)));

                // Identical matrices mean the same frame, so the angle is 0.
                if (bm_first == bm_second)
                {
                    angle = 0;
                    b_result = true;
                }
                else
                {
                    if (bm_first.CoordinateSystem3d.Yaxis == bm_second.CoordinateSystem3d.Yaxis)
                    {
                        b_result = true;

                        Vector3d pt_first = bm_first.CoordinateSystem3d.Xaxis;
                        Vector3d pt_second = bm_second.CoordinateSystem3d.Xaxis;

                        double radian = pt_first.GetAngleTo(pt_second);

                        // GetAngleTo is never negative, so the sign comes from the cross product.
                        // For example, first X (1,0,0) and second X (0,0,1) give cross (0,-1,0),
                        // so the angle stays +90; swapped, the cross is (0,1,0) and the angle
                        // becomes -90.
                        radian = pt_first.CrossProduct(pt_second).Y > 0 ? -radian : radian;

                        // The int cast truncates toward zero, so 89.99 degrees becomes 89.
                        angle = (int)(radian / Math.PI * 180);


                    }
                }
                trans.Commit();
            }
            return b_result;
        }

        /// <summary>
        /// Appends each entity to model space of the working database in one transaction. The
        /// entities must be new and not yet in a database; after the commit the database owns them.
        /// </summary>
        public static void InsertModelSpace(Entity[] ents)
        {
            Database db = HostApplicationServices.WorkingDatabase;


            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Model space is opened for write because appending changes it.
                BlockTableRecord btr = trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                foreach (Entity ent in ents)
                {
                    btr.AppendEntity(ent);
                    trans.AddNewlyCreatedDBObject(ent, true);
                }
                trans.Commit();

            }



        }

        // 检测字符串是否合法
        public static bool IsFileNameInvalid(string str)
        {
            // Returns true when str contains at least one character the platform forbids in file
            // names; an empty string returns false.
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            return str.Any(c => invalidChars.Contains(c));
        }


        /// <summary>
        /// Flags each block reference's graphics as modified and queues a graphics flush so the
        /// display updates them.
        /// </summary>
        public static void regen_block_refs(ObjectId[] ids)
        {
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // The direct cast throws for an id that is not a block reference, so the null
                    // check only guards against a null result.
                    var br = (BlockReference)trans.GetObject(id, OpenMode.ForWrite);

                    if (br != null)
                    {
                        br.RecordGraphicsModified(true);
                        trans.TransactionManager.QueueForGraphicsFlush();
                    }
                }
                trans.Commit();
            }
        }
    }

}
