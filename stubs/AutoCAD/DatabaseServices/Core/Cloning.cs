// Stand-in for AutoCAD's managed API (not Autodesk's code): deep clone, wblock clone, Insert and Purge of a Database.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        // Clones objects of this database into an owner of the same database (with what they own).
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            if (id.Database != this)
            {
                throw new Runtime.Exception(ErrorStatus.WrongDatabase);
            }
            // deferXlation is ignored, so references are translated within this call, unlike
            // AutoCAD, where true leaves translation for a later call that shares the same
            // mapping.
            CloneObjects(identifiers, id, mapping, DuplicateRecordCloning.Ignore);
        }

        // Makes (or redefines) block blockName from the model space of another database.
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            // preserveSourceDatabase is ignored here, unlike AutoCAD, where false allows the call
            // to change the source database and leave it unusable.
            if (dataBase == null || dataBase == this)
            {
                throw new Runtime.Exception(ErrorStatus.SelfReference);
            }
            BlockTable table = (BlockTable)BlockTableId.DBObject;
            ObjectId blockId = table.Find(blockName);
            if (blockId.IsNull)
            {
                blockId = table.Add(new BlockTableRecord { Name = blockName });
            }
            LoadBlock((BlockTableRecord)blockId.DBObject, dataBase);
            return blockId;
        }

        // Fills a block with copies of the model space of another database (its old content is erased).
        private void LoadBlock(BlockTableRecord block, Database source)
        {
            foreach (ObjectId old in block)
            {
                old.DBObject.Erase();
            }
            block.ClearEntities();
            block.Units = source.Insunits;
            BlockTableRecord space = (BlockTableRecord)((BlockTable)source.BlockTableId.DBObject)[BlockTableRecord.ModelSpace].DBObject;
            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (ObjectId entityId in space)
            {
                ids.Add(entityId);
            }
            source.CloneObjects(ids, block.ObjectId, new IdMapping(), DuplicateRecordCloning.Ignore);
        }

        // Leaves in the collection only the ids nothing refers to (so they can be erased).
        public void Purge(ObjectIdCollection ids)
        {
            HashSet<DbSlot> used = new HashSet<DbSlot>();
            foreach (ObjectId id in DbReferences.Of(header))
            {
                used.Add(id.Slot);
            }
            RegAppTable regApps = RegAppTableId.DBObject as RegAppTable;
            LinetypeTable linetypes = LinetypeTableId.DBObject as LinetypeTable;
            foreach (DBObject obj in Objects(false))
            {
                foreach (ObjectId id in DbReferences.Of(obj))
                {
                    used.Add(id.Slot);
                }
                Entity entity = obj as Entity;
                if (entity != null)
                {
                    used.Add(entity.LayerId.Slot);
                    if (linetypes != null)
                    {
                        used.Add(linetypes.Find(entity.Linetype).Slot);
                    }
                }
                ResultBuffer xdata = obj.XData;
                if (xdata != null && regApps != null)
                {
                    foreach (TypedValue tv in xdata)
                    {
                        if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                        {
                            used.Add(regApps.Find(Convert.ToString(tv.Value)).Slot);
                        }
                    }
                }
            }
            for (int i = ids.Count - 1; i >= 0; i--)
            {
                ObjectId id = ids[i];
                BlockTableRecord block = id.DBObject as BlockTableRecord;
                if (id.Database == this && (used.Contains(id.Slot) || (block != null && block.IsLayout)))
                {
                    ids.RemoveAt(i);
                }
            }
        }

        private void CloneObjects(ObjectIdCollection identifiers, ObjectId ownerId, IdMapping mapping, DuplicateRecordCloning cloning)
        {
            Database dest = ownerId.Database;
            if (dest == null || ownerId.IsErased)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidOwnerObject);
            }
            bool cross = dest != this;

            Dictionary<DbSlot, List<DBObject>> owned = new Dictionary<DbSlot, List<DBObject>>();
            foreach (DBObject obj in Objects(false))
            {
                DbSlot owner = obj.OwnerId.Slot;
                if (owner != null && owner != obj.slot)
                {
                    List<DBObject> list;
                    if (!owned.TryGetValue(owner, out list))
                    {
                        owned[owner] = list = new List<DBObject>();
                    }
                    list.Add(obj);
                }
            }

            Dictionary<DbSlot, DbSlot> map = new Dictionary<DbSlot, DbSlot>();
            List<DbSlot> order = new List<DbSlot>();
            HashSet<DbSlot> primaries = new HashSet<DbSlot>();
            Action<DbSlot, DbSlot> include = null;
            include = (source, target) =>
            {
                if (map.ContainsKey(source))
                {
                    return;
                }
                map[source] = target ?? dest.NewSlot();
                order.Add(source);
                List<DBObject> children;
                if (owned.TryGetValue(source, out children))
                {
                    foreach (DBObject child in children)
                    {
                        include(child.slot, null);
                    }
                }
            };

            if (cross)
            {
                // the tables and the named objects dictionary stand for their counterparts
                DbSlot[] mine = { header.BlockTable.Slot, header.LayerTable.Slot, header.LinetypeTable.Slot, header.TextStyleTable.Slot,
                    header.DimStyleTable.Slot, header.RegAppTable.Slot, header.UcsTable.Slot, header.ViewportTable.Slot, header.ViewTable.Slot, header.NamedObjects.Slot };
                DbSlot[] theirs = { dest.header.BlockTable.Slot, dest.header.LayerTable.Slot, dest.header.LinetypeTable.Slot, dest.header.TextStyleTable.Slot,
                    dest.header.DimStyleTable.Slot, dest.header.RegAppTable.Slot, dest.header.UcsTable.Slot, dest.header.ViewportTable.Slot, dest.header.ViewTable.Slot, dest.header.NamedObjects.Slot };
                for (int i = 0; i < mine.Length; i++)
                {
                    if (mine[i] != null && theirs[i] != null)
                    {
                        map[mine[i]] = theirs[i];
                    }
                }
            }

            List<DbSlot> replaced = new List<DbSlot>();
            foreach (ObjectId id in identifiers)
            {
                if (id.Database != this || id.IsErased)
                {
                    throw new Runtime.Exception(id.IsErased ? ErrorStatus.WasErased : ErrorStatus.WrongDatabase);
                }
                SymbolTableRecord record = id.DBObject as SymbolTableRecord;
                SymbolTable destTable = ownerId.DBObject as SymbolTable;
                ObjectId existing = record != null && destTable != null ? destTable.Find(record.Name) : ObjectId.Null;
                // Only Replace and MangleName differ from Ignore here, so Xrefmangle and
                // UnmangleName also keep the destination's record of the same name, unlike
                // AutoCAD, where Xrefmangle gives the incoming record a name prefixed with the
                // xref's name.
                if (cross && !existing.IsNull && cloning != DuplicateRecordCloning.Replace && cloning != DuplicateRecordCloning.MangleName)
                {
                    map[id.Slot] = existing.Slot;
                    mapping.Add(new IdPair(id, existing, false, true, true));
                    continue;
                }
                if (cross && !existing.IsNull && cloning == DuplicateRecordCloning.Replace)
                {
                    replaced.Add(existing.Slot);
                    include(id.Slot, existing.Slot);
                }
                else
                {
                    include(id.Slot, null);
                }
                primaries.Add(id.Slot);
            }

            if (cross)
            {
                // what the clones refer to: records found by name in the destination, or cloned along
                SymbolTable layers = (SymbolTable)LayerTableId.DBObject;
                SymbolTable linetypes = (SymbolTable)LinetypeTableId.DBObject;
                for (int i = 0; i < order.Count; i++)
                {
                    DBObject obj = order[i].Object;
                    List<ObjectId> refs = DbReferences.Of(obj);
                    Entity entity = obj as Entity;
                    if (entity != null)
                    {
                        refs.Add(layers.Find(entity.Layer));
                        refs.Add(linetypes.Find(entity.Linetype));
                    }
                    foreach (ObjectId r in refs)
                    {
                        if (r.IsNull || r.Database != this || map.ContainsKey(r.Slot))
                        {
                            continue;
                        }
                        SymbolTableRecord record = r.DBObject as SymbolTableRecord;
                        DbSlot destTable;
                        if (record == null || !map.TryGetValue(record.OwnerId.Slot, out destTable))
                        {
                            continue;
                        }
                        ObjectId existing = ((SymbolTable)destTable.Object).Find(record.Name);
                        if (existing.IsNull)
                        {
                            include(r.Slot, null);
                        }
                        else
                        {
                            map[r.Slot] = existing.Slot;
                            mapping.Add(new IdPair(r, existing, false, false, true));
                        }
                    }
                }
            }

            List<DBObject> sources = new List<DBObject>();
            foreach (DbSlot s in order)
            {
                sources.Add(s.Object);
            }
            DBObject[] copies = DbCloner.CopyAll(sources, s =>
            {
                DbSlot t;
                return map.TryGetValue(s, out t) ? t : cross ? null : s;
            });

            foreach (DbSlot target in replaced)
            {
                DBObject old = target.Object;
                foreach (DBObject child in dest.OwnedObjects(target, false))
                {
                    child.Erase();
                }
                old.slot = null;
                target.Object = null;
            }
            for (int i = 0; i < order.Count; i++)
            {
                DbSlot source = order[i];
                DbSlot target = map[source];
                DBObject copy = copies[i];
                bool primary = primaries.Contains(source);
                if (primary)
                {
                    copy.OwnerId = ownerId;
                }
                dest.Attach(target, copy);
                mapping.Add(new IdPair(new ObjectId(source), new ObjectId(target), true, primary, true));
            }
            for (int i = 0; i < order.Count; i++)
            {
                DbSlot source = order[i];
                DBObject copy = copies[i];
                DBObject owner = copy.OwnerId.DBObject;
                SymbolTableRecord record = copy as SymbolTableRecord;
                if (owner is SymbolTable)
                {
                    if (record != null && !replaced.Contains(copy.slot))
                    {
                        record.Name = UniqueRecordName((SymbolTable)owner, record.Name, copy.slot, cloning == DuplicateRecordCloning.MangleName);
                    }
                    ((SymbolTable)owner).Adopt(copy.ObjectId);
                }
                else if (owner is BlockTableRecord)
                {
                    ((BlockTableRecord)owner).Adopt(copy.ObjectId);
                }
                else if (owner is DBDictionary)
                {
                    DBDictionary sourceOwner = source.Object.OwnerId.DBObject as DBDictionary;
                    string key = sourceOwner != null && sourceOwner.Contains(new ObjectId(source))
                        ? sourceOwner.NameAt(new ObjectId(source)) : copy.Handle.ToString();
                    ((DBDictionary)owner).Adopt(key, copy.ObjectId);
                }
            }
        }

        private static string UniqueRecordName(SymbolTable table, string name, DbSlot self, bool mangle)
        {
            ObjectId existing = table.Find(name);
            if (existing.IsNull || existing.Slot == self)
            {
                return name;
            }
            for (int n = mangle ? 0 : 1; ; n++)
            {
                string candidate = mangle ? "$" + n + "$" + name : name + n;
                if (table.Find(candidate).IsNull)
                {
                    return candidate;
                }
            }
        }
    }
}
