/*
 * Provides AutoCAD commands that edit block references in the active drawing. VROTATE tilts a
 * straight conveyor about its horizontal Y axis so that it rises or falls by a height the user
 * types in. CmdRPRP rebuilds each merge or divert block reference from its definition and keeps
 * its placement, layer and attribute texts. The remaining commands work on per-entity RDS records.
 * Each one reads a record with RdsHandler.parseRds, changes its levels and writes it back with
 * RdsHandler.overwriteXrecord, so any new command should keep that parse, modify and overwrite
 * order. Option lists for level 4 and level 5 come from a CSV mapping on the user's desktop.
 */
using uiAcad = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using System.Windows;
using Math = System.Math;
using System.IO;
using Autodesk.AutoCAD.Internal;
using System.Windows.Media.Imaging;

using System.Text.RegularExpressions;

namespace Acad_Tool
{
    public partial class Program
    {

        /// <summary>
        /// Tilts one straight conveyor so that it climbs or drops a given height over its length
        /// less or plus 172 units, and refuses slopes above 20 degrees.
        /// </summary>
        [CommandMethod("VROTATE")]

        public void cmdVROTATE()
        {
            Document doc = uiAcad.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // Every later step runs only if this domain check passes.
            if (!bgFunction.CheckDomain())
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            // A cancelled or empty pick returns ObjectId.Null and ends the command without
            // changes.
            ObjectId selectedObj = bgFunction.GetOneBlkRefId("\nPlease Select the Start Conveyor : ");
            if (selectedObj == ObjectId.Null)
                return;

            // A null result means the picked reference has no readable conveyor data, so nothing
            // further is done.
            bravitoInfo bi = bravitoInfo.getBravitoInfo(selectedObj);

            if (bi == null)
                return;

            if (bi.BravitoType != Bravito_T.ConveyorModelStraight)
            {
                ed.WriteMessage("\nThis Function Only Applies to Straght conveyors.");
                return;
            }


            double ConveyorLength = bi.Length;

            // For a rise, the effective run is the length minus 172, for example 1000 gives 828.
            double lengthThreshHold = ConveyorLength - 172.0;

            Entity_Functions.Entity_Handler.HightlightEntity(new ObjectId[] { selectedObj });
            PromptDoubleOptions pdO = new PromptDoubleOptions("\nPlease Specify Height Difference : ");

            PromptDoubleResult heightDiffResult = ed.GetDouble(pdO);
            if (heightDiffResult.Status != PromptStatus.OK)
                return;
            double heightDiff = heightDiffResult.Value;

            // For a drop, the run is the length plus 172 instead, so 1000 gives 1172.
            if (heightDiff < 0)
            {
                lengthThreshHold = ConveyorLength + 172.0;
            }


            // The height is compared with run × sin 20°. With a run of 828 the limit is about
            // 283.2, so a rise of 300 is rejected and a rise of 100 passes. If the length is 172
            // or less, a rise makes the run zero or negative, so the right-hand side is not
            // positive and the check rejects any height.
            if (Math.Abs(heightDiff) > lengthThreshHold * Math.Sin(Math_Functions.Unit_Handler.deg_to_rad(20)))
            {
                ed.WriteMessage("\nAngle exceeds 20 deg, conveyor configration not possible.");
                return;
            }


            // The tilt angle is asin(height / run). A rise of 100 over 828 gives about 0.121 rad
            // (6.9°), and a drop of 100 over 1172 gives about −0.085 rad (−4.9°).
            double angleToRot = Math.Asin(heightDiff / lengthThreshHold);
            Matrix3d mtCurrent = Matrix_Functions.Matrix_Handler.GetTransMatrix(selectedObj);

            Vector3d Xaxis = mtCurrent.CoordinateSystem3d.Xaxis;
            Vector3d Yaxis = mtCurrent.CoordinateSystem3d.Yaxis;
            Vector3d Zaxis = mtCurrent.CoordinateSystem3d.Zaxis;
            Point3d Origin = mtCurrent.CoordinateSystem3d.Origin;
            // The X and Y axes are projected onto the XY plane and Z is forced to world up, which
            // gives a level frame at the same origin and heading. Any earlier tilt is discarded
            // rather than added to.
            Xaxis = new Vector3d(Xaxis.X, Xaxis.Y, 0).GetNormal();
            Yaxis = new Vector3d(Yaxis.X, Yaxis.Y, 0).GetNormal();
            Zaxis = new Vector3d(0, 0, 1);

            Matrix3d mt1 = Matrix_Functions.Matrix_Handler.BuildMatrix(Xaxis, Yaxis, Zaxis, Origin);
            // The rotation turns about the levelled Y axis through the block origin, and its sign
            // is negated so that a positive height raises the far end along X.
            Matrix3d rotmatrix = Matrix3d.Rotation(-angleToRot, Yaxis, Origin);

            Matrix3d mt2 = mt1.PreMultiplyBy(rotmatrix);
            Matrix3d invmtcur = mtCurrent.Inverse();
            // The result is mt2 × mtCurrent⁻¹. Applied to a reference whose transform is
            // mtCurrent, it leaves the final transform equal to mt2, the levelled frame tilted by
            // the angle.
            Matrix3d mtto = invmtcur.PreMultiplyBy(mt2);

            using (Transaction trnsctn = doc.Database.TransactionManager.StartTransaction())
            {
                try
                {

                    BlockReference blk = trnsctn.GetObject(selectedObj, OpenMode.ForWrite) as BlockReference;
                    blk.TransformBy(mtto);

                }
                catch { }
                finally
                {

                    trnsctn.Commit();
                }
            }

        }

        /// <summary>
        /// Replaces every model-space reference whose base definition name contains BGH_CON_MER_ or
        /// BGH_CON_DIV_ followed by LEFT or RIGHT with a new reference built from that definition.
        /// The new reference has the same transform and layer and carries over the attribute texts
        /// by tag, then the old reference is erased.
        /// </summary>
        public static void CmdRPRP()
        {

            Document doc = uiAcad.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                // The IDs are copied into a list first, so the loop below visits only the entities
                // that existed at the start and not the references it appends to model space.
                List<ObjectId> pr = new List<ObjectId>();
                foreach (ObjectId objs in btr)
                {
                    pr.Add(objs);
                }

                foreach (ObjectId objs in pr)
                {
                    // Only INSERT objects (block references) are handled, so the cast below is
                    // applied to references only.
                    if (objs.ObjectClass.DxfName != "INSERT")
                        continue;

                    BlockReference oldBlkref = trans.GetObject(objs, OpenMode.ForRead) as BlockReference;
                    // The dynamic block record is used so that anonymous dynamic-block instances
                    // are matched and recreated by their base definition name.
                    BlockTableRecord br = trans.GetObject(oldBlkref.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    // The pattern has no anchors, so a name that merely contains one of the four
                    // MER/DIV LEFT/RIGHT forms also matches.
                    Regex regex = new Regex("BGH_CON_(MER|DIV)_(LEFT|RIGHT)");
                    if (!regex.IsMatch(br.Name))
                    {
                        continue;
                    }

                    // The reference is created at the origin and then given the old
                    // BlockTransform, which copies position, rotation and scale in a single step.
                    BlockReference newBlkRef = new BlockReference(new Point3d(), oldBlkref.DynamicBlockTableRecord);
                    newBlkRef.TransformBy(oldBlkref.BlockTransform);
                    newBlkRef.Layer = oldBlkref.Layer;
                    btr.AppendEntity(newBlkRef);
                    trans.AddNewlyCreatedDBObject(newBlkRef, true);

                    // Old attribute texts are keyed by tag. When a tag repeats, the first value
                    // found is the one kept.
                    Dictionary<string, string> pairs = new Dictionary<string, string>();

                    foreach (ObjectId item in oldBlkref.AttributeCollection)
                    {
                        AttributeReference refAtt = trans.GetObject(item, OpenMode.ForWrite) as AttributeReference;
                        if (!pairs.ContainsKey(refAtt.Tag))
                        {
                            pairs.Add(refAtt.Tag, refAtt.TextString);
                        }

                    }

                    // Attribute definitions are picked out of the definition's entities by runtime
                    // class, because a block record also holds ordinary geometry.
                    RXClass attDefClassObj = RXObject.GetClass(typeof(AttributeDefinition));

                    if (br.HasAttributeDefinitions)
                    {
                        foreach (ObjectId item in br)
                        {
                            if (item.ObjectClass.IsDerivedFrom(attDefClassObj))
                            {
                                AttributeDefinition attDef = trans.GetObject(item, OpenMode.ForRead) as AttributeDefinition;
                                // Constant definitions are skipped, so only variable attributes
                                // get references on the new insert.
                                if (!attDef.Constant)
                                {
                                    AttributeReference attributeReference = new AttributeReference();
                                    // The attribute is placed with the old reference's transform
                                    // so that it lands where the block now sits. A tag that has no
                                    // old value keeps the definition's default text.
                                    attributeReference.SetAttributeFromBlock(attDef, oldBlkref.BlockTransform);
                                    newBlkRef.AttributeCollection.AppendAttribute(attributeReference);

                                    if (pairs.ContainsKey(attributeReference.Tag))
                                    {
                                        attributeReference.TextString = pairs[attributeReference.Tag];
                                    }

                                    trans.AddNewlyCreatedDBObject(attributeReference, true);
                                }
                            }
                        }
                    }

                    // The old reference was opened for read, so it is upgraded before it is
                    // erased. Position, layer and attribute texts are all this code carries over
                    // to the replacement.
                    oldBlkref.UpgradeOpen();
                    oldBlkref.Erase();
                }
                trans.Commit();
            }

        }

        /// <summary>
        /// Selects every picked entity whose RDS record text is the same as that of at least one
        /// other picked entity. Entities without a record are ignored.
        /// </summary>
        public void cp_rds_check()
        {
            // Prompt user for input
            ObjectId[] objIds;
            bool status = User_Functions.User_Handler.TrySelectEntities("Please select the rds to check dumplicates : ", out objIds);
            if (!status || objIds == null || objIds.Count() == 0)
                return;

            // check dumplicates
            Dictionary<string, List<ObjectId>> rd_to_objIds_dic = new Dictionary<string, List<ObjectId>>();
            for (int i = 0; i < objIds.Length; i++)
            {
                RdsXrecord rds = RdsHandler.parseRds(objIds[i], false);
                if (rds == null)
                    continue;

                // The grouping key is the record's full ToString text, so two entities count as
                // duplicates only if every level they print is the same.
                string key = rds.ToString();
                if (rd_to_objIds_dic.ContainsKey(key))
                    rd_to_objIds_dic[key].Add(objIds[i]);
                else
                    rd_to_objIds_dic[key] = new List<ObjectId>() { objIds[i] };
            }

            // Only groups with two or more members are kept. For example, if three objects share
            // one key and a fourth stands alone, the three are selected and the fourth is not.
            List<ObjectId> objIds_filtered = new List<ObjectId>();
            foreach (string key in rd_to_objIds_dic.Keys)
            {
                if (rd_to_objIds_dic[key].Count() > 1)
                    objIds_filtered.AddRange(rd_to_objIds_dic[key]);
            }

            // select objects
            Utils.SelectObjects(objIds_filtered.ToArray());
        }


        /// <summary>
        /// Clears all levels from the RDS record of each picked entity and writes the emptied
        /// record back. Entities without a record are left untouched.
        /// </summary>
        [CommandMethod("CPRDSWASH")]
        public void cp_rds_wash()
        {
            // Prompt user for input
            ObjectId[] objIds;
            bool status = User_Functions.User_Handler.TrySelectEntities("Please select the objects to wash : ", out objIds);
            if (!status || objIds == null || objIds.Count() == 0)
                return;

            foreach (ObjectId id in objIds)
            {
                RdsXrecord rds = RdsHandler.parseRds(id, false);
                if (rds == null)
                    continue;

                rds.XrecordLevels.Clear();
                RdsHandler.overwriteXrecord(id, rds);
            }
        }


        /// <summary>
        /// Assigns level 4 and level 5 designations to a child block. The options come from the CSV
        /// mapping for the child's block name, and levels 1 to 3 come from the child itself when it
        /// already has a host, otherwise from the picked host.
        /// </summary>
        [CommandMethod("CPRDS")]
        public void cp_rds()
        {
            Editor ed = uiAcad.DocumentManager.MdiActiveDocument.Editor;

            // prompt for host
            ObjectId hostEntId;
            bool status = User_Functions.User_Handler.TryGetEntity("\nselect the host element : ", typeof(BlockReference), out hostEntId);
            if (!status || hostEntId == ObjectId.Null)
                return;

            // The host stays highlighted during the prompts. Every exit after this point first
            // unhighlights the entities it highlighted, so a new early return should do the same.
            Entity_Functions.Entity_Handler.HightlightEntity(new ObjectId[] { hostEntId });

            // prompt for child
            ObjectId childEntId;
            status = User_Functions.User_Handler.TryGetEntity("\nselect the child element : ", typeof(BlockReference), out childEntId);
            if (!status || childEntId == ObjectId.Null)
            {
                Entity_Functions.Entity_Handler.UnhighlightEntity(new ObjectId[] { hostEntId });
                return;
            }

            Entity_Functions.Entity_Handler.HightlightEntity(new ObjectId[] { hostEntId, childEntId });

            String childBlockName = Block_Functions.Block_Handler.GetBlockName(childEntId, true);


            // The mapping file is read from the desktop folder each time the command runs, and a
            // null result from the loader ends the command.
            String documentPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            String csvFilePath = System.IO.Path.Combine(documentPath, "T_CrisBagData.csv");
            Dictionary<string, string> mappingDict = Csv_Functions.Csv_Handler.build_mapping_dictionary(csvFilePath, 0, 1);
            if (mappingDict == null)
            {
                Entity_Functions.Entity_Handler.UnhighlightEntity(new ObjectId[] { hostEntId, childEntId });
                return;
            }

            if (!mappingDict.ContainsKey(childBlockName))
            {
                User_Functions.User_Handler.WriteLine("error : crisbag data does not contain the child name");
                Entity_Functions.Entity_Handler.UnhighlightEntity(new ObjectId[] { hostEntId, childEntId });
                return;
            }

            string mappingValue = mappingDict[childBlockName];
            User_Functions.User_Handler.WriteLine(String.Format("child name : {0}", childBlockName));
            User_Functions.User_Handler.WriteLine(String.Format("mapping found : {0}\n", mappingValue));


            // The mapped value holds options separated by '/', and each option becomes a keyword
            // offered to the user.
            HashSet<string> kws = new HashSet<string>();
            mappingValue.Split('/').ToList().ForEach(x => kws.Add(x));
            string res;
            status = User_Functions.User_Handler.TryGetKeywords("Please Select : ", kws, null, out res);
            if (!status || String.IsNullOrWhiteSpace(res))
            {
                User_Functions.User_Handler.WriteLine("invalid options");
                Entity_Functions.Entity_Handler.UnhighlightEntity(new ObjectId[] { hostEntId, childEntId });
                return;
            }
            else
                User_Functions.User_Handler.WriteLine(String.Format("option selected : {0}", res));

            // The answer is checked again against the split options, so only a listed option
            // continues.
            if (!mappingValue.Split('/').Contains(res))
            {
                User_Functions.User_Handler.WriteLine("illegal options");
                Entity_Functions.Entity_Handler.UnhighlightEntity(new ObjectId[] { hostEntId, childEntId });
                return;
            }

            // Level 4 is the run of capital letters right after a '+' followed by digits or x. For
            // example, +KA01x gives the prefix KA and the number 01x.
            Regex rxLevel4 = new Regex(@"(?<=\+)([A-Z]+)([0-9x]+)");
            // Level 5 starts after a '-' and takes capital letters and hyphens, then optional
            // digits or x. For example, -M1 gives M and 1, while -M gives M and an empty number.
            Regex rxLevel5 = new Regex(@"(?<=-)([A-Z-]+)([0-9x]*)");
            string level4Prefix = null;
            string level4Number = null;
            string level5Prefix = null;
            string level5Number = null;

            Match matchLevel4 = rxLevel4.Match(res);
            if (matchLevel4.Success)
            {
                level4Prefix = matchLevel4.Groups[1].Value;
                level4Number = matchLevel4.Groups[2].Value;
                // Any x in the number is a placeholder. A reply that parses as an integer replaces
                // each run of x characters, so 01x with 7 becomes 017 and 0xx with 5 becomes 05.
                // Any other reply keeps the x.
                if (level4Number.Contains('x'))
                {
                    string level4NumberIQ;
                    status = User_Functions.User_Handler.TryGetString(
                        String.Format("Would you like to replace x in +{0}{1} with a number ? ", level4Prefix, level4Number),
                        out level4NumberIQ);
                    int temp;
                    if (status && !String.IsNullOrWhiteSpace(level4NumberIQ) && int.TryParse(level4NumberIQ, out temp))
                    {
                        level4Number = Regex.Replace(level4Number, "x+", level4NumberIQ);
                    }
                }
                User_Functions.User_Handler.WriteLine(String.Format("L4 : {0} : {1}", level4Prefix, level4Number));
            }

            Match matchLevel5 = rxLevel5.Match(res);
            if (matchLevel5.Success)
            {
                level5Prefix = matchLevel5.Groups[1].Value;
                level5Number = matchLevel5.Groups[2].Value;
                // When level 5 has no digits, the captured letters become the number and the
                // prefix is empty, so -M is stored as prefix "" and number M.
                if (String.IsNullOrWhiteSpace(level5Number))
                {
                    level5Prefix = "";
                    level5Number = matchLevel5.Groups[1].Value;
                }
                if (level5Number.Contains('x'))
                {
                    string level5NumberIQ;
                    status = User_Functions.User_Handler.TryGetString(
                        String.Format("Would you like to replace x in -{0}{1} with a number ? ", level5Prefix, level5Number),
                        out level5NumberIQ);
                    int temp;
                    if (status && !String.IsNullOrWhiteSpace(level5NumberIQ) && int.TryParse(level5NumberIQ, out temp))
                    {
                        level5Number = Regex.Replace(level5Number, "x+", level5NumberIQ);
                    }
                }
                User_Functions.User_Handler.WriteLine(String.Format("L5 : {0} : {1}", level5Prefix, level5Number));
            }

            RdsXrecord hostRds = RdsHandler.parseRds(hostEntId, false);
            if (hostRds == null)
            {
                Entity_Functions.Entity_Handler.UnhighlightEntity(new ObjectId[] { hostEntId, childEntId });
                return;
            }

            RdsXrecord childRds = RdsHandler.parseRds(childEntId, false);
            if (childRds == null)
            {
                Entity_Functions.Entity_Handler.UnhighlightEntity(new ObjectId[] { hostEntId, childEntId });
                return;
            }

            // The record written back is either the child's own record or the host's record, which
            // is how levels 1 to 3 are inherited. Levels 4 and 5 are then replaced in that same
            // object.
            RdsXrecord res_rds = new RdsXrecord();
            if (childRds.hasHost())
            {
                res_rds = childRds;
                User_Functions.User_Handler.WriteLine("Host Info L1-L3 found, use existing host info");
            }
            else
            {
                res_rds = hostRds;
                User_Functions.User_Handler.WriteLine("Copy Info L1-L3 from new host");
            }

            if (matchLevel4.Success)
            {
                res_rds.updateLevel(4, new XrecordLevelItem(new LevelIdentification("Level4"), new RdsXrecordLevel(new RdsXrecordLevelValue(level4Prefix, level4Number, "None"))));
            }
            if (matchLevel5.Success)
            {
                res_rds.updateLevel(5, new XrecordLevelItem(new LevelIdentification("Level5"), new RdsXrecordLevel(new RdsXrecordLevelValue(level5Prefix, level5Number, "None"))));
            }

            // Nothing is written unless at least one level pattern matched the chosen option.
            if (matchLevel4.Success || matchLevel5.Success)
                RdsHandler.overwriteXrecord(childEntId, res_rds);

            Entity_Functions.Entity_Handler.UnhighlightEntity(new ObjectId[] { hostEntId, childEntId });
        }

        /// <summary>
        /// Picks one block reference and runs parseRds on it with its second argument set to true.
        /// Unlike other callers it discards the result, so anything shown comes from parseRds
        /// itself.
        /// </summary>
        [CommandMethod("CPRDSLIST")]
        public void cp_list_rds()
        {
            ObjectId entId;
            bool status = User_Functions.User_Handler.TryGetEntity("Please select an entity : ", typeof(BlockReference), out entId);
            if (!status)
                return;

            RdsHandler.parseRds(entId, true);
        }

        /// <summary>
        /// Selects visible model-space blocks that have a CSV mapping entry, are not on the ignore
        /// list and have an RDS record with fewer than four levels. It then prints how many such
        /// blocks there are for each block name.
        /// </summary>
        [CommandMethod("CPRDSFILTER")]
        public void cp_rds_filter()
        {
            string documentPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string csvFilePath = System.IO.Path.Combine(documentPath, "T_CrisBagData.csv");
            Dictionary<string, string> mappingDict = Csv_Functions.Csv_Handler.build_mapping_dictionary(csvFilePath, 0, 1);
            if (mappingDict == null)
                return;

            string csvFilePath2 = System.IO.Path.Combine(documentPath, "rds_ignore.csv");
            // The ignore file uses column 0 as both key and value, so only membership matters. A
            // missing or unreadable file becomes an empty list instead of ending the command.
            Dictionary<string, string> ignoreDict = Csv_Functions.Csv_Handler.build_mapping_dictionary(csvFilePath2, 0, 0);
            if (ignoreDict == null)
                ignoreDict = new Dictionary<string, string>();

            List<ObjectId> selectedObjects = new List<ObjectId>();
            Database db = HostApplicationServices.WorkingDatabase;

            HashSet<string> invisibleLayer = Layer_Functions.Layer_Handler.GetInvisibleLayers(db);

            // Highlights left by earlier commands are cleared from all model-space blocks before
            // the new selection is made.
            Entity_Functions.Entity_Handler.UnhighlightEntity(Block_Functions.Block_Handler.GetBlocksInModelSpace().ToArray());
            Dictionary<string, int> countDict = new Dictionary<string, int>();
            foreach (ObjectId id in Block_Functions.Block_Handler.GetBlocksInModelSpace())
            {
                var blockName = Block_Functions.Block_Handler.GetBlockName(id, true);
                var layer = Layer_Functions.Layer_Handler.GetLayer(db, id);
                if (!mappingDict.ContainsKey(blockName))
                    continue;
                if (ignoreDict.ContainsKey(blockName))
                    continue;


                RdsXrecord rds = RdsHandler.parseRds(id, false);
                if (rds == null)
                {
                    continue;
                }

                List<XrecordLevelItem> levels = rds.XrecordLevels;
                // A record with fewer than four levels has no level 4 yet. Blocks on invisible
                // layers are excluded, so that the count and the selection only cover blocks the
                // user can see.
                if (levels.Count() < 4 && !invisibleLayer.Contains(layer))
                {
                    countDict[blockName] = countDict.ContainsKey(blockName) ? countDict[blockName] + 1 : 1;
                    selectedObjects.Add(id);
                }
            }

            // The table pads the name to 35 characters and the count to 10, and rows follow the
            // dictionary's key order.
            User_Functions.User_Handler.WriteLine(String.Format("{0,-35}{1,-10}", "block name", "count"));

            foreach (string blockName in countDict.Keys)
            {
                User_Functions.User_Handler.WriteLine(String.Format("{0,-35}{1,-10}", blockName, countDict[blockName]));
            }

            Utils.SelectObjects(selectedObjects.ToArray());
        }

        /// <summary>
        /// Copies levels 1 and 2 from a source block's RDS record into the target's record and
        /// writes the target back. The target's other levels are left as they were.
        /// </summary>
        [CommandMethod("CPRDSCOPY")]
        public void cp_rds_copy()
        {
            // prompt for host
            ObjectId fromId;
            bool status = User_Functions.User_Handler.TryGetEntity("Select Object to Copy From : ", typeof(BlockReference), out fromId);
            if (!status || fromId == ObjectId.Null)
                return;

            // prompt for target
            ObjectId toId;
            status = User_Functions.User_Handler.TryGetEntity("Select Object to Copy To : ", typeof(BlockReference), out toId);
            if (!status || toId == ObjectId.Null)
                return;

            User_Functions.User_Handler.WriteLine("Copying L1 and L2 Reference Designations");

            RdsXrecord fromRds = RdsHandler.parseRds(fromId, false);
            if (fromRds == null)
            {
                User_Functions.User_Handler.WriteLine("RDS is null");
                return;
            }

            RdsXrecord toRds = RdsHandler.parseRds(toId, false);
            if (toRds == null)
            {
                User_Functions.User_Handler.WriteLine("RDS is null");
                return;
            }

            // The level objects from the source are passed straight into the target record before
            // it is written.
            toRds.updateLevel(1, fromRds.getLevel(1));
            toRds.updateLevel(2, fromRds.getLevel(2));

            RdsHandler.overwriteXrecord(toId, toRds);
        }

        /// <summary>
        /// Adds a nonzero integer offset to the level 2 or level 3 number of each picked entity's
        /// RDS record and stores the result with at least three digits.
        /// </summary>
        [CommandMethod("CPRDSPLUSN")]
        public void cmd_cprds_plusn()
        {
            ObjectId[] objIds;
            bool status = User_Functions.User_Handler.TrySelectEntities("Please select entities to add index : ", out objIds);
            if (!status || objIds == null || objIds.Count() == 0)
                return;


            // prompt for level
            HashSet<string> kws = new HashSet<string>() { "2", "3" };
            string option;
            // Only 2 or 3 is accepted, with 3 as the default, and the keyword is then parsed as
            // the level number.
            status = User_Functions.User_Handler.TryGetKeywords("L2 or L3 index ? ", kws, "3", out option);
            int option_num;
            if (!status || option == null || !int.TryParse(option, out option_num))
                return;

            // prompt for increment
            int? index;
            // A zero increment would change nothing, so it ends the command. Negative increments
            // are accepted.
            status = User_Functions.User_Handler.TryGetInt("Please specify the increment in index : ", out index, 0);
            if (!status || !index.HasValue || index.Value == 0)
                return;

            foreach (var id in objIds)
            {
                RdsXrecord rds = RdsHandler.parseRds(id, false);
                if (rds == null)
                    continue;

                var level = rds.getLevel(option_num);
                if (level == null || level.value == null || level.value.value == null || level.value.value.Number == null)
                    continue;

                // The stored Number must be an integer string for int.Parse to read it.
                int index_old = int.Parse(level.value.value.Number);
                var index_new = index_old + index.Value;
                // D3 pads to a minimum of three digits. For example, 007 plus 5 gives 012, 998
                // plus 5 gives 1003, and 002 minus 5 gives -003.
                level.value.value.Number = $"{index_new:D3}";
                RdsHandler.overwriteXrecord(id, rds);
            }
        }
    }
}
