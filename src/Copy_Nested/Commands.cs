/*
 * Copies the block references found directly in each selected block's definition into the space
 * that owns that block, placing them where they appear inside it. The selected blocks stay
 * unchanged.
 */
using Autodesk.AutoCAD.DatabaseServices;
using User_Functions;

namespace Copy_Nested
{
    public class Commands
    {
        // UNPACKCB: copy the nested blocks of each selected reference into its space, keeping the host
        public void cmd_copy_nested()
        {
            if (!User_Handler.TrySelectEntities("Please select blocks to unpack : ", out ObjectId[] ids) || ids == null)
            {
                return;
            }

            int count = 0;
            using (Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    if (id.ObjectClass.DxfName != "INSERT")
                    {
                        continue;
                    }

                    BlockReference host = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                    BlockTableRecord definition = (BlockTableRecord)tr.GetObject(host.BlockTableRecord, OpenMode.ForRead);
                    ObjectIdCollection nested = new ObjectIdCollection();
                    // Only first-level INSERTs are collected; deeper ones come along inside their
                    // own definitions.
                    foreach (ObjectId entId in definition)
                    {
                        if (entId.ObjectClass.DxfName == "INSERT")
                        {
                            nested.Add(entId);
                        }
                    }

                    IdMapping map = new IdMapping();
                    // Cloning into host.OwnerId puts the copies in the host's space, still
                    // carrying the coordinates they had inside the definition.
                    id.Database.DeepCloneObjects(nested, host.OwnerId, map, false);
                    foreach (IdPair pair in map)
                    {
                        // IsPrimary keeps only the objects that were asked for, not the objects
                        // cloned along with them, so each copy is transformed exactly once.
                        if (pair.IsCloned && pair.IsPrimary)
                        {
                            Entity copy = (Entity)tr.GetObject(pair.Value, OpenMode.ForWrite);
                            // The host's block transform maps definition coordinates into the
                            // space, putting each copy where it appeared inside the host.
                            copy.TransformBy(host.BlockTransform);
                        }
                    }
                    count++;
                }

                tr.Commit();
            }

            User_Handler.WriteLine($"{count} block(s) unpacked.");
        }
    }
}
