/*
 * Applies highlighting, unhighlighting and geometric transforms to lists of entities given by
 * object id. Each id gets its own transaction, started on that id's own database, so ids from
 * different databases can be mixed in one call. Highlighting and unhighlighting share one private
 * loop, and a move is a transform by a pure displacement matrix.
 */
using Acad_Tool;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Entity_Functions
{
    public class Entity_Handler
    {
        public static void HightlightEntity(ObjectId[] ids)
        {
            SetHighlight(ids, true);
        }

        public static void UnhighlightEntity(ObjectId[] ids)
        {
            SetHighlight(ids, false);
        }

        public static void TransformEntity(ObjectId[] ids, Matrix3d transform, bool copy = false)
        {
            foreach (ObjectId id in ids)
            {
                // With copy set, the id and transform go to bgFunction.DoDatabaseDeepClone
                // instead, and this loop never opens the original.
                if (copy)
                {
                    bgFunction.DoDatabaseDeepClone(id, transform);
                    continue;
                }
                using (Transaction tr = id.Database.TransactionManager.StartTransaction())
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    // An object that is not an entity comes back null from the cast and is left
                    // alone, but the transaction still commits.
                    ent?.TransformBy(transform);
                    tr.Commit();
                }
            }
        }

        public static void MoveEntity(ObjectId[] ids, Vector3d offset)
        {
            TransformEntity(ids, Matrix3d.Displacement(offset));
        }

        private static void SetHighlight(ObjectId[] ids, bool on)
        {
            foreach (ObjectId id in ids)
            {
                // Null and erased ids are skipped before anything is opened.
                if (id.IsNull || id.IsErased)
                {
                    continue;
                }
                using (Transaction tr = id.Database.TransactionManager.StartTransaction())
                {
                    // Opening for read is enough because highlighting only changes how the entity
                    // is shown, not what is stored.
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (on)
                    {
                        ent?.Highlight();
                    }
                    else
                    {
                        ent?.Unhighlight();
                    }
                    tr.Commit();
                }
            }
        }
    }
}
