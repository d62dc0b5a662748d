using Acad_Tool;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Block_Functions
{
    public class Block_Handler : OldLib.Block_Handler
    {
        /// <summary>
        /// With effective set, the base lookup is used. Otherwise the reference's own Name is read,
        /// which for dynamic blocks can be an anonymous definition name. Returns "" when the id is
        /// not a block reference.
        /// </summary>
        public static string GetBlockName(ObjectId id, bool effective)
        {
            if (effective)
            {
                return GetBlockName(id);
            }
            using (Transaction tr = id.Database.TransactionManager.StartTransaction())
            {
                BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                string name = br == null ? "" : br.Name;
                tr.Commit();
                return name;
            }
        }

        public static bool TryGetBlockRefHandle(ObjectId id, out string handle)
        {
            return try_get_block_handle(id, out handle);
        }

        public static void AddAttributeFromBlockRec(ObjectId id, string tagName, string layerName = "0")
        {
            addAttributeFromBlockRec(id, tagName, layerName);
        }

        public static ObjectId[] GetBlocksInModelSpace()
        {
            // Never null; returns an empty array when there are no references.
            return Get_MS_Blk_Refs() ?? new ObjectId[0];
        }

        /// <summary>
        /// Searches only the working database.
        /// </summary>
        public static ObjectId GetBlockDefinition(string name)
        {
            search_block_definition(HostApplicationServices.WorkingDatabase, name, out ObjectId id);
            return id;
        }

        public static void CloneBlockReferencesInSpace(ObjectId id, Matrix3d transform)
        {
            bgFunction.DoDatabaseDeepClone(id, transform);
        }
    }
}
