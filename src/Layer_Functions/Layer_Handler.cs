/*
 * Layer table helpers. GetLayer by name creates a missing layer and returns the name, and SetLayer
 * goes through it, so assigning a layer works even when the name is new. The other methods either
 * collect the names of layers that pass a test or apply a change to every layer whose name matches
 * a regular expression, each in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Layer_Functions
{
    public static class Layer_Handler
    {
        /// <summary>
        /// Returns the name unchanged, whether the layer already existed or was just added with
        /// default properties; the table is opened for write only when a layer has to be added.
        /// </summary>
        public static string GetLayer(Database db, string name)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!lt.Has(name))
                {
                    LayerTableRecord ltr = new LayerTableRecord();
                    ltr.Name = name;
                    lt.UpgradeOpen();
                    lt.Add(ltr);
                    tr.AddNewlyCreatedDBObject(ltr, true);
                }
                tr.Commit();
            }
            return name;
        }

        /// <summary>
        /// Reads an entity's layer name; the cast throws if the id is not an entity.
        /// </summary>
        public static string GetLayer(Database db, ObjectId id)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                tr.Commit();
                return ent.Layer;
            }
        }

        public static void SetLayer(ObjectId id, string layer)
        {
            string name = GetLayer(id.Database, layer);
            using (Transaction tr = id.Database.TransactionManager.StartTransaction())
            {
                Entity ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                ent.Layer = name;
                tr.Commit();
            }
        }

        /// <summary>
        /// A layer that is off and a layer that is frozen both count as invisible.
        /// </summary>
        public static HashSet<string> GetInvisibleLayers(Database db)
        {
            return CollectLayers(db, ltr => ltr.IsOff || ltr.IsFrozen);
        }

        public static HashSet<string> GetLockedLayers(Database db)
        {
            return CollectLayers(db, ltr => ltr.IsLocked);
        }

        public static void FreezeLayers(Database db, Regex filter)
        {
            ForEachLayer(db, filter, ltr =>
            {
                // The current layer is left as it is, since AutoCAD does not allow freezing it.
                if (ltr.ObjectId != db.Clayer)
                {
                    ltr.IsFrozen = true;
                }
            });
        }

        public static void ThawLayers(Database db, Regex filter)
        {
            ForEachLayer(db, filter, ltr =>
            {
                // Showing undoes both ways a layer can be hidden, so it clears frozen and off
                // together.
                ltr.IsFrozen = false;
                ltr.IsOff = false;
            });
        }

        public static void UnlockAllLayers(Database db)
        {
            // .* matches every name, so every layer is unlocked.
            ForEachLayer(db, new Regex(".*"), ltr => ltr.IsLocked = false);
        }

        public static void PaintAllLayers(Database db, Regex filter, Color color)
        {
            ForEachLayer(db, filter, ltr => ltr.Color = color);
        }

        /// <summary>
        /// Opens each layer record for read and keeps the names for which test returns true.
        /// </summary>
        private static HashSet<string> CollectLayers(Database db, Func<LayerTableRecord, bool> test)
        {
            HashSet<string> names = new HashSet<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in lt)
                {
                    LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (test(ltr))
                    {
                        names.Add(ltr.Name);
                    }
                }
                tr.Commit();
            }
            return names;
        }

        private static void ForEachLayer(Database db, Regex filter, Action<LayerTableRecord> change)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in lt)
                {
                    LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // IsMatch finds the pattern anywhere in the name unless it is anchored with ^
                    // and $, so WALL also matches A-WALL-1.
                    if (filter.IsMatch(ltr.Name))
                    {
                        // Only matching records are upgraded to write, and all the changes commit
                        // together at the end.
                        ltr.UpgradeOpen();
                        change(ltr);
                    }
                }
                tr.Commit();
            }
        }
    }
}
