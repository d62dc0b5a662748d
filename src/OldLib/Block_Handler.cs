/*
 * Static AutoCAD helpers that build, insert, inspect and rewrite block definitions and block
 * references. They create definitions from entities or DWG files, place references with a
 * transform, keep attribute references in step with attribute definitions, read and set dynamic
 * properties and units, and flatten nested or scaled blocks. Each method takes its database from
 * the ObjectId or entity it is given and opens its own transaction there. Many call one another
 * while that transaction is still open, so the inner transactions nest and an outer abort discards
 * whatever the inner ones committed. Methods that print to the editor, select, or lock a document
 * use the MDI active document, so one must be open.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Acad_Tool;
using Layer_Functions;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Matrix_Functions;
using Autodesk.AutoCAD.EditorInput;
using System.Text.RegularExpressions;
using String_Handler = Acad_Tool.String_Handler;



using Vector_Handler = Acad_Tool.Vector_Handler;

namespace OldLib
{
    /// <summary>
    /// Has no fields and only static members, so calls share nothing but the drawing databases they
    /// touch.
    /// </summary>
    public  class Block_Handler
    {
        //Note: at least one entity is needed in order for the method to work
        public static ObjectId CreateBlockTableRecord(Database db, string name, Entity[] entities,UnitsValue unit)
        {
            // An empty array returns ObjectId.Null before any transaction starts, so no empty
            // definition is ever created.
            ObjectId new_btr_id = ObjectId.Null;
            if (entities.Length == 0) return new_btr_id;
            using (Transaction tr=db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;    //Open the Block table for read

                // When the name is taken, the existing definition id is returned and the passed
                // entities are appended nowhere, so they stay outside the database and the caller
                // still owns them.
                if (bt.Has(name))               // this Block already there
                {
                    BlockTableRecord btr = (tr.GetObject(bt[name], OpenMode.ForRead) as BlockTableRecord);
                    new_btr_id = btr.ObjectId;
                }
                else
                {
                    // Units are stored on the definition; InsertBlockReference later turns them
                    // into a scale through the reference's UnitFactor.
                    BlockTableRecord btr = new BlockTableRecord();    //Create new block table record
                    btr.Name = name;
                    btr.Units = unit;
                    // The table is upgraded to write only on this branch, because checking a name
                    // needs only read access.
                    bt.UpgradeOpen();                               //Upgrade the Block table for write
                    new_btr_id = bt.Add(btr);                   //Add the new block to the block table, get the id 
                    // Entities are appended only after the record is in the table and the
                    // transaction, so each one gets an id and is registered with this same
                    // transaction.
                    tr.AddNewlyCreatedDBObject(btr, true);           //Add the new block table record to the transaction 

                    //Create and add new entities to the block table record
                    foreach (Entity entity in entities)
                    {
                        // Each entity must be newly created and not yet in a database; it is
                        // appended and then handed to the transaction.
                        btr.AppendEntity(entity);
                        tr.AddNewlyCreatedDBObject(entity, true);
                    }
                }
                tr.Commit();
                return new_btr_id;
            }
        }




        /// <summary>
        /// Follows the same flow as the overload above, but sets no units and adds one attribute
        /// definition per string in attributes. For an existing name it returns that definition's
        /// id at once, and the uncommitted transaction only ends a read. Each attribute definition
        /// gets the given text height, the string as its tag, and a layer from
        /// Layer_Handler.GetLayer for the fixed prefix plus the tag. For example, tag "ID" asks for
        /// the prefix followed by "ID".
        /// </summary>
        public static ObjectId CreateBlockTableRecord(Database db, string name, Entity[] entities, string[] attributes, int text_height = 5)
        {
            ObjectId new_btr_id = ObjectId.Null;
            if (entities.Length == 0) return new_btr_id;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;    //Open the Block table for read

                if (bt.Has(name))               // this Block already there
                {
                    BlockTableRecord btr = (tr.GetObject(bt[name], OpenMode.ForRead) as BlockTableRecord);
                    return btr.ObjectId;
                }

                BlockTableRecord block = new BlockTableRecord();    //Create new block table record
                block.Name = name;
                bt.UpgradeOpen();                               //Upgrade the Block table for write
                new_btr_id = bt.Add(block);                   //Add the new block to the block table, get the id 
                tr.AddNewlyCreatedDBObject(block, true);           //Add the new block table record to the transaction 

                //Create and add new entities to the block table record
                foreach (Entity entity in entities)
                {
                    block.AppendEntity(entity);
                    tr.AddNewlyCreatedDBObject(entity, true);
                }

                //Create and add attributes, if any
                foreach (string att in attributes)
                {
                    // Attribute definitions are appended after the entities, so they follow the
                    // geometry when the record is iterated.
                    AttributeDefinition attrDefn = new AttributeDefinition();
                    attrDefn.Height = text_height;
                    attrDefn.Tag = att;
                    attrDefn.Layer = Layer_Handler.GetLayer(db, "TELROLOR_BLK_ATT_" + att);
                    block.AppendEntity(attrDefn);
                    tr.AddNewlyCreatedDBObject(attrDefn, true);
                }
                tr.Commit();
                return new_btr_id;
            }
        }


        /// <summary>
        /// Places a reference to btrId in model space of btrId's database, not in the current
        /// space, and returns its id. The reference starts at the origin with a uniform scale equal
        /// to its UnitFactor, the ratio between the definition's units and the drawing's insertion
        /// units; transMat is applied on top. A millimetre definition in a metre drawing starts at
        /// 0.001 before transMat. Any exception returns ObjectId.Null.
        /// </summary>
        public static ObjectId InsertBlockReference(ObjectId btrId, Autodesk.AutoCAD.Geometry.Matrix3d transMat)
        {
            ObjectId blkRefId = ObjectId.Null;
            Database db = btrId.Database;
            // The transaction is disposed in finally rather than by using, so the catch can return
            // ObjectId.Null while disposal still rolls back anything appended before the failure.
            Transaction tr = db.TransactionManager.StartTransaction();

            try
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btrec = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                BlockReference blkRef = new BlockReference(Point3d.Origin, btrId);
                // The scale is set before TransformBy, so transMat multiplies the unit scale
                // instead of replacing it.
                blkRef.ScaleFactors = new Scale3d(blkRef.UnitFactor);
                blkRef.TransformBy(transMat);
                btrec.UpgradeOpen();
                blkRefId = btrec.AppendEntity(blkRef);
                tr.AddNewlyCreatedDBObject(blkRef, true);
                // Runs only after the reference is appended and registered, because
                // SyncAttributeReferences reopens it by id in its own transaction, nested inside
                // this one.
                SyncAttributeReferences(blkRefId);                         //Sync attributes from the BlockTableRecord definition
                tr.Commit();
            }
            catch
            {
                return ObjectId.Null;
            }

            finally
            {
                tr.Dispose();                                              // aborts the insertion when it failed
            }

            return blkRefId;
        }



        /// <summary>
        /// Appends a fresh AttributeReference for every non-constant attribute definition in the
        /// reference's definition, without looking at attribute references already present. That
        /// suits a newly inserted reference; SyncAttributeReference is the variant that compares
        /// tags.
        /// </summary>
        public static void SyncAttributeReferences(ObjectId brfId)
        {
            Database db = brfId.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The reference is opened for write at once because attributes are appended to its
                // collection. A non-reference id makes the cast null, and the method returns
                // without committing.
                BlockReference blkRef = tr.GetObject(brfId, OpenMode.ForWrite) as BlockReference;

                // Get all Attributes from the BlockReference
                if (blkRef == null)
                {
                    return;
                }


                // Limit to AttributeDefinitions
                RXClass attDef =
                    RXObject.GetClass(typeof(AttributeDefinition));
                BlockTableRecord blkRec =
                    tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId id in blkRec)
                {
                    // The class test on the id avoids opening unrelated entities; the is-test
                    // below guards the cast.
                    if (id.ObjectClass.IsDerivedFrom(attDef))
                    {
                        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                        if (obj is AttributeDefinition)
                        {
                            AttributeDefinition ad =
                                obj as AttributeDefinition;
                            // Constant attributes are skipped because their text is shown from the
                            // definition itself and has no per-reference copy.
                            if (!ad.Constant)
                            {
                                using (AttributeReference ar = new AttributeReference())
                                {
                                    // SetAttributeFromBlock copies the definition's properties
                                    // through the block transform, and Position is then set from
                                    // the definition position mapped by the same transform. A
                                    // definition at (1,0,0) in a reference at (100,50,0) with no
                                    // rotation or scaling lands at (101,50,0).
                                    ar.SetAttributeFromBlock(ad, blkRef.BlockTransform);
                                    ar.Position = ad.Position.TransformBy(blkRef.BlockTransform);
                                    ar.TextString = ad.TextString;
                                    // The attribute joins the reference's collection before being
                                    // added to the transaction.
                                    blkRef.AttributeCollection.AppendAttribute(ar);
                                    tr.AddNewlyCreatedDBObject(ar, true);
                                }
                            }
                        }
                    }
                }
                tr.Commit();
            }
        }


        /// <summary>
        /// Copies attribute values by tag from the reference fromid to the reference toid; tags
        /// present on only one side are left alone. A source that is not an INSERT or cannot be
        /// read leaves the target untouched.
        /// </summary>
        public static void CopyAttributeValue(ObjectId fromid, ObjectId toid)
        {
            Dictionary<string, string> attDict = GetAttDict(fromid);
            if (attDict == null) return;
            OverWriteAttDict(toid, attDict);
        }



        private static void OverWriteAttDict(ObjectId id, Dictionary<string, string> attDict)
        {
            Database db = id.Database;
            // A target that is not an INSERT is ignored silently, with no transaction opened.
            if (id.ObjectClass.DxfName != "INSERT") { return; }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;

                AttributeCollection attCol = blkRef.AttributeCollection;
                foreach (ObjectId attId in attCol)
                {

                    AttributeReference attRef = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                    // Only tags present in the dictionary are written. Each attribute reference is
                    // upgraded just for the write and downgraded again, so the loop keeps opening
                    // the next one for read.
                    if (attDict.ContainsKey(attRef.Tag.Trim()))
                    {
                        attRef.UpgradeOpen();
                        attRef.TextString = attDict[attRef.Tag];
                        attRef.DowngradeOpen();
                    }
                }
                tr.Commit();
            }
        }





        /// <summary>
        /// Builds a tag-to-text map from a reference's attribute references. It returns null for a
        /// non-INSERT id or for any exception while reading, and an empty map for a reference
        /// without attributes, so callers must tell null from empty. If two attribute references
        /// share a tag, the later one in the collection wins because the indexer overwrites.
        /// </summary>
        private static Dictionary<string, string> GetAttDict(ObjectId id)
        {
            Dictionary<string, string> output = new Dictionary<string, string>();
            Database db = id.Database;
            if (id.ObjectClass.DxfName != "INSERT") { return null; }

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;

                    AttributeCollection attCol = blkRef.AttributeCollection;
                    foreach (ObjectId attId in attCol)
                    {

                        AttributeReference attRef = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        if (attRef != null)
                        {
                            // Keys are the tags exactly as stored, with no trimming or case
                            // folding.
                            output[attRef.Tag] = attRef.TextString;
                        }
                    }
                    tr.Commit();
                }
            }
            catch
            {
                return null;
            }

            return output;
        }

        /// <summary>
        /// Produces an order-independent fingerprint of a dynamic reference's writable dynamic
        /// properties, so two references with the same property names and values give the same
        /// number. Null or non-dynamic input throws an AutoCAD runtime exception.
        /// </summary>
        public static int GetDynamicBlockHashCode(BlockReference br)
        {
            List<Tuple<string, string>> pList = new List<Tuple<string, string>>();
            if (br != null && br.IsDynamicBlock)
            {
                DynamicBlockReferencePropertyCollection pc =
                    br.DynamicBlockReferencePropertyCollection;
                foreach (DynamicBlockReferenceProperty prop in pc)
                {
                    if (prop.ReadOnly)
                        continue;
                    // Values are compared through their ToString text, so values of different
                    // types that print alike count as equal.
                    Tuple<string, string> item = new Tuple<string, string>(prop.PropertyName, prop.Value.ToString());
                    pList.Add(item);
                }
            }
            else
            {
                throw new Autodesk.AutoCAD.Runtime.Exception();
            }

            // Sorting by name, then by value text, removes any dependence on the order the
            // collection returns properties in.
            pList.Sort();
            // Each string hash is folded in turn with the 17 and 23 scheme. Properties ("A","1")
            // and ("B","2") give ((((17*23+h(A))*23+h(1))*23+h(B))*23+h(2)), with overflow
            // wrapping in the default unchecked context. Null strings add 0.
            int hash = 17;
            foreach (Tuple<string, string> item in pList)
            {
                hash = hash * 23 + (item.Item1 != null ? item.Item1.GetHashCode() : 0);
                hash = hash * 23 + (item.Item2 != null ? item.Item2.GetHashCode() : 0);
            }
            return hash;
        }




        /// <summary>
        /// Returns the name users see. For a dynamic reference, or one whose own name starts with
        /// "*", the name comes from DynamicBlockTableRecord, so a reference named "*U12" made from
        /// dynamic block "Door" reports "Door". Other references report their own definition's
        /// name, and an empty string comes back if no record was found.
        /// </summary>
        public static string GetBlockName(ObjectId id)
        {
            Database db = id.Database;
            string name = string.Empty;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                BlockTableRecord btr = null;
                if (blkRef.IsDynamicBlock || blkRef.Name[0] == '*')
                {
                    btr = tr.GetObject(blkRef.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                }
                else
                {
                    btr = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                }
                name = btr == null ? "" : btr.Name;
                tr.Commit();
            }
            return name;
        }



        /// <summary>
        /// Returns the insertion point in world coordinates, or null for ObjectId.Null or any id
        /// that is not a block reference.
        /// </summary>
        public static Point3d? GetBlockPosition(ObjectId id)
        {
            Point3d? pt = null;
            if (id == ObjectId.Null) return pt;
            Database db = id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (blkRef != null) pt = blkRef.Position;
                tr.Commit();
            }
            return pt;
        }



        /// <summary>
        /// Rounds each coordinate with Math.Round's default to-even rule and joins them with
        /// commas. For example, (12.5, 3.49, -0.6) gives "12,3,-1", since 12.5 rounds to the even
        /// 12. Returns "" when no position is available.
        /// </summary>
        public static string GetBlockPositionString(ObjectId id)
        {
            var rawpt = GetBlockPosition(id);
            if (!rawpt.HasValue) return "";
            var pt = rawpt.Value;
            return $"{Math.Round(pt.X)},{Math.Round(pt.Y)},{Math.Round(pt.Z)}";
        }


        //This method is used to sync AttributeReferences with the Attribute Definitions after a block has been inserted.
        public static void SyncAttributeReference(ObjectId id)
        {
            // Brings a reference's attribute references in line with its definition. Tags in both
            // keep their current text, definition tags missing on the reference are added with the
            // default text, and reference tags with no non-constant definition are erased. With
            // attribute references A and B and definitions B and C, C is added, A is erased and B
            // is untouched.
            if (id.ObjectClass.DxfName != "INSERT") { return; }

            Database db = id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;

                // Get all Attributes from the BlockReference
                if (blkRef == null)
                {
                    return;
                }

                List<string> blkRef_att_tags = new List<string>();
                // Erased ids are skipped, since erased attribute references can still be listed in
                // the collection.
                foreach (ObjectId attId in blkRef.AttributeCollection)
                {
                    if (attId.IsErased) continue;
                    AttributeReference attRef =
                    tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                    if (attRef == null)
                    {
                        continue;
                    }

                    blkRef_att_tags.Add(attRef.Tag);
                }


                // Limit to AttributeDefinitions
                List<string> blkRec_att_tags = new List<string>();
                BlockTableRecord blkRec =
                    tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                // If the definition has no attribute definitions, the tag list stays empty, so the
                // erase loop below removes every remaining attribute reference.
                if (blkRec.HasAttributeDefinitions)
                {
                    foreach (ObjectId id1 in blkRec)
                    {
                        AttributeDefinition ad2 =
                        tr.GetObject(id1, OpenMode.ForRead) as AttributeDefinition;
                        if (ad2 == null)
                        {
                            continue;
                        }
                        if (ad2.Constant)
                        {
                            continue;
                        }

                        // if the att_def is not in the blkref yet 
                        if (blkRef_att_tags.Contains(ad2.Tag))
                        {
                            blkRec_att_tags.Add(ad2.Tag);
                            continue;
                        }
                        // Tags are recorded whether or not an attribute reference already exists,
                        // because this list decides which attribute references survive the erase
                        // loop.
                        blkRec_att_tags.Add(ad2.Tag);
                        // add new att 
                        using (AttributeReference ar2 = new AttributeReference())
                        {
                            ar2.SetAttributeFromBlock(ad2, blkRef.BlockTransform);
                            ar2.TextString = ad2.TextString;
                            // The reference was opened for read and is upgraded only once an
                            // attribute actually has to be appended.
                            blkRef.UpgradeOpen();
                            blkRef.AttributeCollection.AppendAttribute(ar2);
                            tr.AddNewlyCreatedDBObject(ar2, true);
                        }

                    }
                }
                // delete the extra attr_ref 
                foreach (ObjectId attId in blkRef.AttributeCollection)
                {
                    // This pass runs after the appends, so new attribute references are checked
                    // too and survive because their tags were recorded. The comparison is exact,
                    // including case and spaces.
                    if (attId.IsErased) continue;
                    AttributeReference attRef = (AttributeReference)tr.GetObject(attId, OpenMode.ForRead);

                    if (!blkRec_att_tags.Contains(attRef.Tag))
                    {
                        attRef.UpgradeOpen();
                        attRef.Erase();
                    }
                }


                tr.Commit();
            }
        }




        // adding an attribute definition to the attribute collection
        public static void addAttributeFromBlockRef(ObjectId id, string tagName, string layername = "0")
        {
            // Adds an attribute definition tagged tagName to the reference's definition, then
            // syncs this one reference so it gains a matching attribute reference. Other
            // references to the same definition are not synced here. Errors, including a null
            // reference, are printed to the active editor rather than thrown.
            Database db = id.Database;
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (blkRef == null) throw new ArgumentNullException("block in null");
                    addAttributeFromBlockRec(blkRef.BlockTableRecord, tagName, layername);
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n" + ex.Message);
                }
                finally
                {
                    // Runs in finally, so the reference is synced even when adding failed, and the
                    // commit then keeps whatever the nested calls committed.
                    SyncAttributeReference(id);
                    tr.Commit();
                }
            }
        }




        // adding an attribute definition to the attribute collection
        public static void addAttributeFromBlockRec(ObjectId id, string tagName, string layername = "0")
        {
            // Appends a new attribute definition to a definition record unless one with the same
            // tag already exists. Tags are compared upper-cased and trimmed, so "id " and "ID"
            // clash. The new definition gets only a tag and the layer from Layer_Handler.GetLayer;
            // height and position keep their defaults.
            Database db = id.Database;
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTableRecord blkTblRec = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (blkTblRec == null) throw new ArgumentNullException("block rec is null");



                    // check whether the tag is exisited already
                    foreach (ObjectId Obj in blkTblRec)
                    {
                        AttributeDefinition ad = tr.GetObject(Obj, OpenMode.ForRead) as AttributeDefinition;
                        if (ad == null)
                        {
                            continue;
                        }

                        // A duplicate is reported by throwing ArgumentNullException, the one type
                        // caught below, which prints the message; the transaction still commits
                        // with nothing added.
                        if (ad.Tag.ToUpper().Trim() == tagName.ToUpper().Trim()) throw new ArgumentNullException("tag is existed in block rec");

                    }


                    AttributeDefinition attrDefn = new AttributeDefinition();
                    attrDefn.Tag = tagName;
                    attrDefn.Layer = Layer_Handler.GetLayer(db, layername);
                    blkTblRec.UpgradeOpen();
                    blkTblRec.AppendEntity(attrDefn);
                    tr.AddNewlyCreatedDBObject(attrDefn, true);
                }
                catch (ArgumentNullException ae)
                {
                    ed.WriteMessage("\n" + ae.Message);
                }

                finally
                {
                    // Commits in finally, so an exception other than ArgumentNullException leaves
                    // the method only after the commit has run.
                    tr.Commit();
                }
            }


        }


        /// <summary>
        /// Removes every attribute definition matching tagName from the reference's definition,
        /// then syncs this reference, which erases its attribute reference for that tag. Both steps
        /// run inside one outer transaction, so an exception from the sync also rolls back the
        /// removed definitions.
        /// </summary>
        public static void delAttributeFromBlockRef(ObjectId id, string tagName)
        {
            Database db = id.Database;
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (blkRef == null) throw new ArgumentNullException("blk ref is null");
                    delAttributeFromBlockRec(blkRef.BlockTableRecord, tagName);
                    SyncAttributeReference(id);
                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n" + ex.Message);           // not committed: the deletion is undone
                }
            }
        }

        /// <summary>
        /// Erases every attribute definition whose upper-cased, trimmed tag equals tagName's, not
        /// just the first. A tag that is missing changes nothing.
        /// </summary>
        public static void delAttributeFromBlockRec(ObjectId id, string tagName)
        {
            Database db = id.Database;
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {

                    BlockTableRecord blkTblRec = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (blkTblRec == null) throw new ArgumentNullException("block rec is null");
                    foreach (ObjectId Obj in blkTblRec)
                    {
                        AttributeDefinition ad = tr.GetObject(Obj, OpenMode.ForRead) as AttributeDefinition;
                        if (ad == null)
                        {
                            continue;
                        }

                        if (ad.Tag.ToUpper().Trim() == tagName.ToUpper().Trim())
                        {
                            // The record is upgraded along with the definition, and both are
                            // downgraded after each erase, so the loop's later reads stay in read
                            // mode.
                            blkTblRec.UpgradeOpen();
                            ad.UpgradeOpen();
                            ad.Erase();
                            ad.DowngradeOpen();
                            blkTblRec.DowngradeOpen();

                        }
                    }
                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n" + ex.Message);           // not committed: the erasing is undone
                }
            }
        }



        // find the transformation matrix for the given block reference id 
        public static Matrix3d? GetTransformationMatrix(ObjectId id)
        {
            // get the transformation matrix for the blockreference 
            Matrix3d? matrix = null;
            // Returns the reference's BlockTransform, which maps definition coordinates to world
            // coordinates, or null when the id is not an INSERT.
            if (id.ObjectClass.DxfName != "INSERT") return matrix;
            Database db = id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br != null)
                {
                    matrix = br.BlockTransform;
                }
                tr.Commit();
            }
            return matrix;
        }


        // return the rotation matrix in the x-y plane 
        // newx =dot(oldx,p)
        // newy= dot(oldy,p')
        // newz=dot(oldz,p'')
        public static Matrix3d? find_xy_rotation_transformation(ObjectId id)
        {
            // Derives a rotation about world Z only from a reference's orientation. The
            // reference's X axis is flattened into the XY plane and normalized to give the new X,
            // and the new Y is Z cross new X. For example, (1,1,0) gives X (0.7071,0.7071,0) and Y
            // (-0.7071,0.7071,0). Returns null when the id is not an INSERT.
            Matrix3d? matrix = null;
            Matrix3d? oldmat = GetTransformationMatrix(id);
            if (!oldmat.HasValue) return matrix;
            Vector3d oldx = oldmat.Value.CoordinateSystem3d.Xaxis;
            Vector3d oldy = oldmat.Value.CoordinateSystem3d.Yaxis;

            double tol = 0.0001;
            Vector3d newx, newy, newz = new Vector3d(0, 0, 1);
            // When Vector_Handler.check_coincidence reports the X axis as coinciding with Z within
            // 0.0001, X has no usable XY part. The reference's Y axis is then flattened instead,
            // and the new X is new Y cross Z, so Y (0,1,0) gives X (1,0,0).
            if (!Vector_Handler.check_coincidence(tol, oldx, newz))
            {
                newx = new Vector3d(oldx.X, oldx.Y, 0).GetNormal();
                newy = newz.CrossProduct(newx).GetNormal();

            }
            else
            {
                newy = new Vector3d(oldy.X, oldy.Y, 0).GetNormal();
                newx = newy.CrossProduct(newz).GetNormal();
            }


            matrix = Matrix_Handler.BuildMatrix(newx, newy, newz, new Point3d(0, 0, 0));
            return matrix;
        }



        /// <summary>
        /// Erases a block reference; an id of any other kind is left alone, and the transaction
        /// still commits.
        /// </summary>
        public static void EraseBlockReference(ObjectId id)
        {
            Database db = id.Database;
            // erase the block reference
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {

                BlockReference br = tr.GetObject(id, OpenMode.ForWrite) as BlockReference;
                if (br != null)
                {
                    br.Erase(true);
                }
                tr.Commit();
            }
        }



        // Get the Attribute based on the block reference and the attribute tag name
        public static string GetAttribute(ObjectId blkRefId, string attName)
        {
            // Returns the text of the attribute whose trimmed tag matches the trimmed attName,
            // ignoring case under the current culture. If several match, the last in the
            // collection wins. Returns null when none match or the id is ObjectId.Null.
            string attValue = null;
            if (blkRefId == ObjectId.Null) { return attValue; }

            Database db = blkRefId.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;

                foreach (ObjectId attRefId in blkRef.AttributeCollection)
                {
                    AttributeReference attRef = tr.GetObject(attRefId, OpenMode.ForRead) as AttributeReference;
                    if (string.Equals(attRef.Tag.Trim(), attName.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    {
                        attValue = attRef.TextString;
                    }
                }
                tr.Commit();
            }
            return attValue;
        }




        /// <summary>
        /// Selects the INSERT entities in the active document whose layout name is "model" and
        /// whose visibility group code is 0, meaning visible. Returns null rather than an empty
        /// array whenever the selection status is not OK.
        /// </summary>
        public static ObjectId[] Get_MS_Blk_Refs()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            Autodesk.AutoCAD.DatabaseServices.TypedValue[] tvs = new Autodesk.AutoCAD.DatabaseServices.TypedValue[3]
            {
               new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)DxfCode.Start,"INSERT"),
               new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)DxfCode.Visibility,0),
               new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)DxfCode.LayoutName,"model")
            };
            SelectionFilter sf = new SelectionFilter(tvs);
            PromptSelectionResult psr = ed.SelectAll(sf);
            if (psr.Status == PromptStatus.OK)
            {
                return psr.Value.GetObjectIds(); ;
            }
            return null;
        }




        /// <summary>
        /// Inserts one reference of the DWG file's block into the working database for each point
        /// and tangent pair. Each transform uses the tangent as X, world Z as Z and Z cross tangent
        /// as Y, placed at the point; tangent (0,1,0) gives Y (-1,0,0). The file is read only for
        /// the first insert, and later ones reuse the definition named after the file. A missing
        /// file puts ObjectId.Null in each slot.
        /// </summary>
        public static ObjectId[] Insert_MS_Blk_Instances(Tuple<Point3d, Vector3d>[] pts, string fileName)
        {
            FileInfo file = new FileInfo(fileName);
            List<ObjectId> objlist = new List<ObjectId>();
            foreach (var tuple in pts)            // insert the nested  blocks
            {
                var p1 = tuple.Item1;
                var tvctor = tuple.Item2; // get the unit tangent vector of curve for the given paraed

                var oldx = tvctor;
                var oldz = new Vector3d(0, 0, 1);
                var oldy = oldz.CrossProduct(oldx);
                Matrix3d transMat = Matrix_Handler.BuildMatrix(oldx, oldy, oldz, p1);

                //Get ObjectId from Block Table
                ObjectId id = InsertBlock(file, HostApplicationServices.WorkingDatabase, transMat);
                objlist.Add(id);

            }
            return objlist.ToArray();
        }



        /// <summary>
        /// Uses the same placement rule as the file overload, but every reference uses the given
        /// definition id through InsertBlockReference. Failed inserts appear as ObjectId.Null in
        /// the list.
        /// </summary>
        public static List<ObjectId> Insert_MS_Blk_Instances(Tuple<Point3d, Vector3d>[] pts, ObjectId id)
        {
            List<ObjectId> objlist = new List<ObjectId>();

            foreach (var tuple in pts)            // insert the nested  blocks
            {
                var p1 = tuple.Item1;
                var tvctor = tuple.Item2; // get the unit tangent vector of curve for the given paraed

                var oldz = new Vector3d(0, 0, 1);
                var oldx = tvctor;
                var oldy = oldz.CrossProduct(oldx);

                Matrix3d transMat = Matrix_Handler.BuildMatrix(oldx, oldy, oldz, p1);

                ObjectId id1 = InsertBlockReference(id, transMat);
                objlist.Add(id1);
            }
            return objlist;
        }


        /// <summary>
        /// Inserts a reference to the block named after the file, without its extension, and places
        /// it with transMat in model space. When the destination has no definition of that name,
        /// the whole drawing is loaded as that block; a same-named definition is reused as it
        /// stands. Returns ObjectId.Null if the file does not exist.
        /// </summary>
        public static ObjectId InsertBlock(FileInfo file, Database destDb, Matrix3d transMat)
        {
            ObjectId blkRefId;

            // The source database is built empty and without a document, and it is disposed when
            // the method ends, after Insert has copied from it.
            using (Database sourceDb = new Database(false, true))
            {
                if (file.Exists)
                {
                    using (Transaction trans = destDb.TransactionManager.StartTransaction())
                    {
                        string blkName = Path.GetFileNameWithoutExtension(file.FullName);

                        BlockTable bt = trans.GetObject(destDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        ObjectId blkDefId;
                        if (bt.Has(blkName))        // the block rec has already been imported to the memory 
                        {
                            blkDefId = bt[blkName];
                        }
                        else
                        {
                            sourceDb.ReadDwgFile(file.FullName, FileShare.Read, true, null);
                            blkDefId = destDb.Insert(Path.GetFileNameWithoutExtension(file.FullName), sourceDb, true);
                        }
                        // InsertBlockReference opens its own transaction on the same database,
                        // nested in trans, so the commit of trans is what makes the reference
                        // final.
                        blkRefId = InsertBlockReference(blkDefId, transMat);
                        trans.Commit();
                    }
                }
                else
                {
                    return ObjectId.Null;
                }
            }

            return blkRefId;
        }




        // dedid--> btrid--> bt
        public static ObjectId LoadBlockDefinition(FileInfo file)
        {
            // Makes sure a definition named after the file exists in the active document's
            // database and returns its id, without inserting any reference. The document lock lets
            // this run from contexts where AutoCAD does not lock the document itself. Returns
            // ObjectId.Null when the file is missing.
            if (file.Exists)
            {
                ObjectId blkDefId;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                using (doc.LockDocument())
                {
                    Database destDb = doc.Database;
                    using (Database sourceDb = new Database(false, true))
                    {
                        using (Transaction trans = destDb.TransactionManager.StartTransaction())
                        {
                            string blkName = Path.GetFileNameWithoutExtension(file.FullName);

                            BlockTable bt = trans.GetObject(destDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                            if (bt.Has(blkName))
                            {
                                blkDefId = bt[blkName];
                            }
                            else
                            {
                                sourceDb.ReadDwgFile(file.FullName, FileOpenMode.OpenForReadAndAllShare, true, null);   // it does not import the def into the static memory 
                                sourceDb.CloseInput(true);   // the block def has been imported into the static memory 
                                blkDefId = destDb.Insert(blkName, sourceDb, true);                 // get btrId
                            }
                            trans.Commit();
                        }
                    }
                }
                return blkDefId;
            }

            return ObjectId.Null;
        }




        // get block units 
        public static bool try_get_block_units(ObjectId id, out UnitsValue units)
        {
            // Reads the units of the definition behind a reference. The out value defaults to
            // millimetres, and the result is false when the id is not a block reference, so
            // callers should check the return before using the units.
            units = UnitsValue.Millimeters;

            Database db = id.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (blkRef != null)
                {
                    BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord msbtr = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    units = msbtr.Units;
                    tr.Commit();
                    return true;
                }
                tr.Commit();
                return false;
            }
        }




        // search through the whole db, adapt the scaling factors of the blockrefs 
        public static void sync_ms_blockref_units(Database db, UnitsValue unit)
        {
            // Sets the definition units of each model-space reference to unit while keeping every
            // reference's scale factors as they were. The scale factors are saved first, the
            // definitions are updated once per reference name, and the saved factors are written
            // back last.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord msbtr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                Dictionary<ObjectId, Scale3d> dict = new Dictionary<ObjectId, Scale3d>();
                foreach (ObjectId id in msbtr)
                {
                    if (id.ObjectClass.DxfName != "INSERT") { continue; }
                    BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (blkRef == null)
                    {
                        continue;
                    }
                    // The scale is saved before any definition changes, so the last loop can
                    // restore it exactly.
                    dict.Add(id, blkRef.ScaleFactors);
                }

                List<string> blkrefnames = new List<string>();
                foreach (var id in dict.Keys)
                {
                    BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    // Only the first reference with each name is passed on, so two references
                    // named "Door" trigger one call.
                    if (blkrefnames.Contains(blkRef.Name)) continue;
                    sync_blockref_units(id, unit);

                    blkrefnames.Add(blkRef.Name);
                }

                // Writing the saved scales back after the definitions change leaves every
                // reference with its previous scale factors.
                foreach (var id in dict.Keys)
                {
                    BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (blkRef == null)
                    {
                        continue;
                    }
                    blkRef.UpgradeOpen();
                    blkRef.ScaleFactors = dict[id];
                }


                tr.Commit();
            }
        }


        // sync the block units according to the unit object
        public static void sync_blockref_units(ObjectId id, UnitsValue unit)
        {
            // get valid transaction
            // get the block scaling factors = unit conversion factor

            UnitsValue blkunit;
            // Stops silently when the id is not a block reference.
            if (!try_get_block_units(id, out blkunit)) return;
            double sc = UnitsConverter.GetConversionFactor(blkunit, unit);
            if (blkunit == UnitsValue.Undefined) sc = 1;
            Database db = id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;

                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btrec = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;  // open as write so that no need to down grade ..
                // Only the definition's Units change here; sync_ms_blockref_units restores the
                // references' scales afterwards.
                btrec.Units = unit;
                tr.Commit();
            }
        }

        // explode block ref, but keep the attribute refs
        // bool type keeps track whether the button execution is successful or not 
        public static bool explode_nest_block_reference(List<ObjectId> ref_ids, Database host_db, out string err_ms)
        {
            // For each distinct definition behind the given references, erases its invisible
            // entities and recursively explodes every nested reference inside it into that
            // definition. An empty list succeeds at once. If any nested explode throws, the outer
            // transaction is aborted, undoing the nested commits. err_ms then lists the failing
            // definition names one per line, and false is returned.
            err_ms = "";
            if (ref_ids.Count == 0) return true;

            HashSet<ObjectId> explodedBlockRecs = new HashSet<ObjectId>();
            HashSet<string> fail_names = new HashSet<string>();
            using (Transaction tr = host_db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ref_ids)
                {
                    BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (blkRef == null) continue;

                    BlockTableRecord btr = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    // The set ensures that a definition shared by several references in ref_ids is
                    // processed once.
                    if (explodedBlockRecs.Contains(btr.ObjectId)) continue;         // avoid repeated explodation of the same blockref within the same transaction 
                    explodedBlockRecs.Add(btr.ObjectId);

                    // Always delete the invisable entities firs
                    delete_invisible_entity_from_btr(btr.ObjectId);

                    // delete_invisible_entity_from_btr ran first in a nested transaction, so
                    // hidden entities are gone before nested references are exploded.
                    foreach (ObjectId refId in btr)
                    {
                        if (refId.ObjectClass.DxfName != "INSERT")
                        {
                            continue;
                        }
                        else
                        {
                            try
                            {
                                explode_block_reference_recursively(refId, btr.ObjectId);

                            }
                            catch
                            {
                                // The failure is recorded under the host definition's name and the
                                // loop goes on, so every failing definition is listed before the
                                // abort.
                                fail_names.Add(btr.Name);
                            }
                        }
                    }
                }

                if (fail_names.Count == 0)
                {
                    tr.Commit();
                    return true;
                }
                err_ms = String.Join("\n", fail_names);
                tr.Abort();
                return false;
            }
        }

        // has attribute def and att ref checker
        public static void explode_block_reference_to_owner(Transaction tr, ObjectId id, bool erase_host, bool erase_att)
        {
            // Explodes a reference into the space that owns it, then recursively explodes whatever
            // that produced, all inside the caller's transaction. erase_att erases the attribute
            // definitions the explode produced, and erase_host erases the reference itself
            // afterwards. Invisible entities of its definition are erased first so they are not
            // copied out.
            Database db = id.Database;
            BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            if (blkRef == null) return;
            delete_invisible_entity_from_btr(blkRef.BlockTableRecord);

            ObjectIdCollection toExplode = new ObjectIdCollection();
            // ExplodeToOwnerSpace returns nothing, so ObjectAppended handlers capture the ids it
            // creates. handler1 records every appended object, and handler2 records only attribute
            // definitions.
            ObjectEventHandler handler1 = (s, e) => { toExplode.Add(e.DBObject.ObjectId); };
            ObjectIdCollection toDelete = new ObjectIdCollection();
            ObjectEventHandler handler2 = (s, e) =>
            {
                if (e.DBObject is AttributeDefinition)
                {
                    toDelete.Add(e.DBObject.ObjectId);
                }
            };

            db.ObjectAppended += handler1;
            db.ObjectAppended += handler2;
            // The handlers are detached in finally, so a failed explode does not leave them
            // attached to the database.
            try
            {
                blkRef.ExplodeToOwnerSpace();
            }
            finally
            {
                db.ObjectAppended -= handler1;
                db.ObjectAppended -= handler2;
            }

            // Every new object is passed back in; those that are not block references return at
            // the null check, so only nested references go deeper. This recursion runs before any
            // attribute definitions are erased.
            foreach (ObjectId newId in toExplode)
            {
                explode_block_reference_to_owner(tr, newId, erase_host, erase_att);
            }

            if (erase_att)
            {
                foreach (ObjectId delId in toDelete)
                {
                    AttributeDefinition attDef = tr.GetObject(delId, OpenMode.ForWrite) as AttributeDefinition;
                    attDef.Erase();
                }
            }
            toExplode.Clear();
            toDelete.Clear();

            if (erase_host)
            {
                blkRef.UpgradeOpen();
                blkRef.Erase();
                blkRef.DowngradeOpen();
            }
        }



        // note block_ref_id is within the blockrec associated with host_id 
        public static void explode_block_reference_recursively(ObjectId block_ref_id, ObjectId host_id)
        {
            // Flattens a reference that lives inside host_id's definition. Its exploded parts are
            // appended to the host definition and the reference is erased. Any reference among
            // those parts is then flattened the same way, until only non-reference entities
            // remain. Does nothing when the two ids belong to different databases.
            Database block_ref_db = block_ref_id.Database;
            Database host_db = host_id.Database;
            if (block_ref_db != host_db) return;

            List<ObjectId> exploded_ids = new List<ObjectId>();


            // swap the block ref 
            using (Transaction tr = block_ref_db.TransactionManager.StartTransaction())
            {
                BlockReference block_ref = tr.GetObject(block_ref_id, OpenMode.ForRead) as BlockReference;
                if (block_ref != null)
                {
                    BlockTableRecord host_btr = tr.GetObject(host_id, OpenMode.ForRead) as BlockTableRecord;
                    DBObjectCollection colBblkRef = new DBObjectCollection();

                    // Explode creates new entities outside any database and leaves the reference
                    // unchanged; the parts join the drawing only when appended below.
                    block_ref.Explode(colBblkRef);
                    List<ObjectId> host_ent_ids = new List<ObjectId>();
                    host_btr.UpgradeOpen();
                    foreach (DBObject obj in colBblkRef)
                    {
                        Entity blkRefSubEnt = obj as Entity;
                        if (blkRefSubEnt == null) continue;

                        blkRefSubEnt.SetDatabaseDefaults(block_ref_db);
                        ObjectId host_ent_id = host_btr.AppendEntity(blkRefSubEnt);
                        exploded_ids.Add(host_ent_id);
                        tr.AddNewlyCreatedDBObject(blkRefSubEnt, true);
                    }

                    block_ref.UpgradeOpen();
                    block_ref.Erase();
                }
                // The first transaction commits before the recursion, so nested calls see the
                // appended parts and the erased reference.
                tr.Commit();
            }

            // explode 

            using (Transaction tr = block_ref_id.Database.TransactionManager.StartTransaction())
            {
                // The reference is opened with openErased true because the first transaction has
                // already erased it; the check only confirms it was a block reference.
                BlockReference block_ref = tr.GetObject(block_ref_id, OpenMode.ForRead, true) as BlockReference;
                if (block_ref != null)
                {
                    foreach (ObjectId ex_id in exploded_ids)
                    {
                        if (ex_id.ObjectClass.DxfName == "INSERT")
                        {
                            explode_block_reference_recursively(ex_id, host_id);
                        }
                    }
                }
                tr.Commit();
            }

        }



        // anoymous block always has "*" 
        public static bool is_anonymous_block(string blockname)
        {
            // Returns true for any name containing "*", not only at its start. "*U5" and "A*B"
            // match; "Door" does not. A null name throws.
            Regex pattern = new Regex(@"\*.*");
            return pattern.IsMatch(blockname);
        }



        /// <summary>
        /// Returns a GUID-based name from String_Handler that is not yet in the block table,
        /// drawing a new one by recursion when the first is taken.
        /// </summary>
        public static string get_unique_block_name(Database db)
        {
            string name = String_Handler.get_guid_string();
            // 2021-01-11 Note that, if check by accessing the BlockTableRecord (catched in symboltable), this needs a transaction to open the table to read, an infinite loop will be triggered. 
            // so it is better to use transaction for block table instead of transaction table record
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt.Has(name))
                {
                    tr.Commit();
                    name = get_unique_block_name(db);
                }


                tr.Commit();
            }
            return name;
        }


        // find all the blockrefs within ms, check whether their scaling factors are not 1, if it is not the case, register the blockname and return the block names
        // rename the block name by adding a postfix 
        public static List<ObjectId> rename_irregular_blocks(Database db)
        {
            // Finds model-space references whose scale differs from exactly 1 on any axis and
            // converts each to a static block, returning their ids. The new name is the current
            // name plus "-" and a unique name, so "Door" at scale (2,2,1) becomes "Door-" followed
            // by the GUID string. Anonymous names contribute nothing, leaving just "-" and the
            // GUID.
            List<ObjectId> ids = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord msbtr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId id in msbtr)
                {
                    if (id.ObjectClass.DxfName != "INSERT") continue;

                    BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    string blkRefName = is_anonymous_block(blkRef.Name) ? "" : blkRef.Name;
                    if (blkRef == null)
                    {
                        continue;
                    }
                    Scale3d blkScale = blkRef.ScaleFactors;
                    // The comparison is exact, so 0.9999999 counts as not 1.
                    if (blkScale.X != 1 || blkScale.Y != 1 || blkScale.Z != 1)
                    {
                        var new_blk_name = get_unique_block_name(db);

                        blkRef.UpgradeOpen();
                        blkRef.ConvertToStaticBlock(blkRefName + "-" + new_blk_name);
                        ids.Add(blkRef.ObjectId);
                    }



                }
                tr.Commit();
            }

            return ids;
        }


        // For the given block  reference_id, create memory safe block and erase all the invisable entities within in the block 
        // Make sure all the block ref id are in only a single block
        // 1. check whether there are blocks in block during this operation 
        // 2. perform the block creation and saving scaling factors 
        // 3. rename the block 
        public static bool fix_isolated_irregular_blocks(Database db, List<ObjectId> ids, out string error_msg)
        {
            // First wraps every loose entity in the given references' definitions into its own
            // block, leaving those definitions holding references and attribute definitions. Then
            // each reference's scale is reset to 1 and its old scale is pushed into every nested
            // reference, keeping the drawn size. An exception stops the loops and returns false,
            // with error_msg naming the block in progress plus the message. Work done before the
            // error is still committed in finally.
            error_msg = string.Empty;
            var b = true;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    foreach (ObjectId id in ids)
                    {
                        BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (blkRef == null)
                        {
                            continue;
                        }

                        // The wrapping pass runs for all ids before any scaling, so the second
                        // pass finds the loose geometry already inside nested references and
                        // scales it with them.
                        block_nonblock_in_block(blkRef.BlockTableRecord);
                    }

                    foreach (ObjectId id in ids)
                    {
                        BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (blkRef == null)
                        {
                            continue;
                        }

                        var sc0 = blkRef.ScaleFactors;
                        // error_msg is set before the risky steps so the catch can report the
                        // block being processed; on success it still holds the last name.
                        error_msg = blkRef.Name;
                        blkRef.UpgradeOpen();
                        blkRef.ScaleFactors = new Scale3d(1, 1, 1);
                        BlockTableRecord btr = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        foreach (ObjectId id2 in btr)
                        {
                            BlockReference subblk = tr.GetObject(id2, OpenMode.ForRead) as BlockReference;
                            if (subblk == null)
                            {
                                continue;
                            }

                            subblk.UpgradeOpen();
                            Point3d o = btr.Origin;         // scale about the block's base point, as the reference's own scale did
                            // For a transform x*s + offset, the offset o - o*s keeps o fixed. With
                            // s (2,2,1) and o (10,0,0) the offset is (-10,0,0), so x=10 stays 10
                            // and x=15 becomes 20.
                            subblk.TransformBy(Matrix_Handler.BuildMatrix(Vector3d.XAxis * sc0.X, Vector3d.YAxis * sc0.Y, Vector3d.ZAxis * sc0.Z,
                                new Point3d(o.X - o.X * sc0.X, o.Y - o.Y * sc0.Y, o.Z - o.Z * sc0.Z)));
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    error_msg = error_msg + "\n" + ex.Message;
                    b = false;
                }
                finally
                {
                    tr.Commit();
                }
            }

            return b;
        }


        // explode the blockreference as a block; (just equal the blockrecord), rename the block, if the subblocks 
        // fix the irregular blocks without explode
        public static bool set_scaling_factors(ObjectId id, Scale3d sc)
        {
            // Sets a reference's scale factors directly. Returns false, with nothing changed, if
            // the id is not a block reference.
            Database db = id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(id, OpenMode.ForWrite) as BlockReference;
                if (blkRef == null)
                {
                    return false;
                }

                blkRef.ScaleFactors = sc;
                tr.Commit();
            }
            return true;
        }



        /// <summary>
        /// Sets to attValue the first writable dynamic property whose name equals attName exactly,
        /// case included. Non-dynamic references and unknown names leave the drawing unchanged,
        /// though the transaction still commits.
        /// </summary>
        public static void SetDynamicProperty(ObjectId blkRefId, string attName, double attValue)
        {
            Database db = blkRefId.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;

                if (blkRef.IsDynamicBlock)
                {

                    DynamicBlockReferencePropertyCollection pc =
                            blkRef.DynamicBlockReferencePropertyCollection;
                    foreach (DynamicBlockReferenceProperty prop in pc)
                    {
                        if (prop.ReadOnly)
                            continue;

                        if (prop.PropertyName == attName)
                        {
                            // The reference is upgraded before the write because the property
                            // value is stored on the reference.
                            blkRef.UpgradeOpen();
                            prop.Value = attValue;
                            break;
                        }
                    }
                }
                tr.Commit();
            }
        }



        /// <summary>
        /// Reads a dynamic property's value as text, including read-only properties. With several
        /// matches the last wins, and an empty string comes back for non-dynamic references or when
        /// no name matches.
        /// </summary>
        public static string GetDynamicProperty(ObjectId blkRefId, string attName)
        {
            Database db = blkRefId.Database;
            string attValue = string.Empty;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;

                if (blkRef.IsDynamicBlock)
                {

                    DynamicBlockReferencePropertyCollection pc =
                            blkRef.DynamicBlockReferencePropertyCollection;
                    foreach (DynamicBlockReferenceProperty prop in pc)
                    {
                        if (prop.PropertyName == attName)
                        {
                            // Convert.ToString turns a null value into an empty string.
                            attValue = Convert.ToString(prop.Value);
                        }
                    }
                }
                tr.Commit();
            }
            return attValue;
        }



        /// <summary>
        /// Gives the reference's handle as text. Returns false and null when the id is
        /// ObjectId.Null or not a block reference.
        /// </summary>
        public static bool try_get_block_handle(ObjectId id, out string output)
        {
            Database db = id.Database;
            output = null;
            if (id == ObjectId.Null) return false;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br != null)
                {
                    output = br.Handle.ToString();
                }
                tr.Commit();
            }
            return output != null;
        }


        /// <summary>
        /// Erases every entity whose Visible is false from a definition record. Null ids and ids
        /// without a database are ignored.
        /// </summary>
        public static void delete_invisible_entity_from_btr(ObjectId btr_id)
        {
            if (btr_id == ObjectId.Null) return;
            if (btr_id.Database == null) return;
            Database db = btr_id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = tr.GetObject(btr_id, OpenMode.ForWrite) as BlockTableRecord;
                if (btr != null)
                {
                    foreach (ObjectId id in btr)
                    {
                        // Non-entities are skipped, and each hidden entity is upgraded only when
                        // it has to be erased.
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        if (!ent.Visible)
                        {
                            ent.UpgradeOpen();
                            ent.Erase();
                        }
                    }
                }
                tr.Commit();

            }
        }




        /// <summary>
        /// Converts a dynamic reference to a static block named new_block_name, then erases
        /// invisible entities from the block it now refers to. Non-dynamic references are left
        /// unchanged.
        /// </summary>
        public static void normalize_dynamic_block(ObjectId block_reference_id, string new_block_name)           // dynamic blocks are uniquely created, so it is not shared
        {
            if (block_reference_id == ObjectId.Null) return;
            if (block_reference_id.Database == null) return;
            Database db = block_reference_id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(block_reference_id, OpenMode.ForRead) as BlockReference;
                if (blkRef != null)
                {
                    if (blkRef.IsDynamicBlock)
                    {
                        blkRef.UpgradeOpen();       // must upgrade to write, otherwise an exception would be thrown
                        blkRef.ConvertToStaticBlock(new_block_name);
                        // btr is unique within the database and belongs to the block_ref, the check can be skipped 

                        delete_invisible_entity_from_btr(blkRef.BlockTableRecord);

                    }
                }

                tr.Commit();
            }

        }



        /// <summary>
        /// Marks the definition behind a reference as explodable, which affects every reference to
        /// that definition.
        /// </summary>
        public static void set_block_explodable(ObjectId block_reference_id)
        {
            if (block_reference_id == ObjectId.Null) return;
            if (block_reference_id.Database == null) return;
            Database db = block_reference_id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(block_reference_id, OpenMode.ForRead) as BlockReference;
                if (blkRef != null)
                {
                    BlockTableRecord btr = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForWrite) as BlockTableRecord;
                    btr.Explodable = true;
                }

                tr.Commit();
            }
        }



        /// <summary>
        /// Returns one of the three definition ids a reference carries, chosen by btype. Any other
        /// btype value, a Null id, or a non-reference gives ObjectId.Null.
        /// </summary>
        public static ObjectId get_bt_record_id(ObjectId block_reference_id, bt_record_type btype)
        {
            ObjectId id = ObjectId.Null;
            if (block_reference_id == ObjectId.Null) return id;
            if (block_reference_id.Database == null) return id;
            Database db = block_reference_id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(block_reference_id, OpenMode.ForRead) as BlockReference;
                if (blkRef != null)
                {
                    if (btype == bt_record_type.btr) id = blkRef.BlockTableRecord;
                    else if (btype == bt_record_type.anonymous_btr) id = blkRef.AnonymousBlockTableRecord;
                    else if (btype == bt_record_type.dynamic_btr) id = blkRef.DynamicBlockTableRecord;

                }
                tr.Commit();
                return id;
            }
        }


        /// <summary>
        /// Tells whether the block a reference comes from is dynamic. DynamicBlockTableRecord
        /// points at the original dynamic definition rather than the anonymous copy held in
        /// BlockTableRecord; for a plain reference both are the same record.
        /// </summary>
        public static bool is_block_table_record_dynamic(ObjectId block_reference_id)
        {
            if (block_reference_id == ObjectId.Null) return false;
            if (block_reference_id.Database == null) return false;
            Database db = block_reference_id.Database;
            bool b = false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = tr.GetObject(block_reference_id, OpenMode.ForRead) as BlockReference;
                if (blkRef != null)
                {
                    BlockTableRecord dbtr = tr.GetObject(blkRef.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;      // this is very important!!! 
                    b = dbtr.IsDynamicBlock;
                }

                tr.Commit();
                return b;
            }
        }


        /// <summary>
        /// Copies the entity into a new definition under a unique name and returns its id; the
        /// original entity is not touched.
        /// </summary>
        public static ObjectId wrap_entity_in_block(Entity ent)
        {
            Database db = ent.Database;
            Entity clone = ent.Clone() as Entity;

            ObjectId new_btr_id = ObjectId.Null;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord new_btr = new BlockTableRecord();
                new_btr.Name = get_unique_block_name(db);
                new_btr.AppendEntity(clone);

                bt.UpgradeOpen();
                new_btr_id = bt.Add(new_btr);
                tr.AddNewlyCreatedDBObject(new_btr, true);

                tr.Commit();
            }
            return new_btr_id;
        }


        /// <summary>
        /// Replaces ent with a reference to a new one-entity definition, inserted at the origin in
        /// space, then erases ent. Both the definition's base point and the insertion point are the
        /// origin, with no rotation or scale, so the copy appears where ent was.
        /// </summary>
        public static void replace_ent_with_block_wrapper(Entity ent, BlockTableRecord space)
        {
            Database db = ent.Database;

            ObjectId new_btr_id = wrap_entity_in_block(ent);
            BlockReference block = new BlockReference(new Point3d(), new_btr_id);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                space.UpgradeOpen();
                space.AppendEntity(block);
                tr.AddNewlyCreatedDBObject(block, true);

                ent.UpgradeOpen();
                ent.Erase();

                tr.Commit();
            }
        }

        // save points inside a block 
        // create block_created from non_block 
        // try to avoid to replace the borcan block 
        public static void block_nonblock_in_block(ObjectId btr_id)
        {
            // Wraps each entity in a definition that is neither a block reference nor an attribute
            // definition into its own block through replace_ent_with_block_wrapper. The definition
            // then holds references and attribute definitions.
            Database db = btr_id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = tr.GetObject(btr_id, OpenMode.ForRead) as BlockTableRecord;
                if (btr != null)
                {
                    foreach (ObjectId id in btr)
                    {
                        if (id.ObjectClass.DxfName != "INSERT")
                        {
                            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;

                            // Attribute definitions stay in place so the definition keeps the
                            // attributes its references use.
                            if (ent is AttributeDefinition)
                            {
                                continue;
                            }

                            replace_ent_with_block_wrapper(ent, btr);      // ent and the block reference are not inside the same transaciton

                        }
                    }
                }
                tr.Commit();
            }
        }



        /// <summary>
        /// Looks a definition up by name. Returns true with its id when present, otherwise false
        /// with ObjectId.Null.
        /// </summary>
        public static bool search_block_definition(Database db, string name, out ObjectId id)
        {
            bool b = false;
            id = ObjectId.Null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt.Has(name))
                {
                    b = true;
                    id = bt[name];
                }
                tr.Commit();
            }

            return b;
        }




    }
}
