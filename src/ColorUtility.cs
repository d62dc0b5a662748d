/*
 * Recolors every model-space entity that a caller-supplied predicate accepts, giving it an AutoCAD
 * Color Index colour; the predicate receives each ObjectId along with the same transaction.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using System;
namespace Acad_Tool
{
    public static class ColorUtility
    {
        public static void colorEntityByIndex(Database db, Transaction tr, Func<ObjectId, Transaction, bool> p, int colorIndex)
        {
            BlockTable rec = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            BlockTableRecord modelSpace = tr.GetObject(rec[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
            foreach (ObjectId id in modelSpace)
            {
                try
                {
                    // A failure for one entity, in the predicate or in the write, is reported, and
                    // the loop moves on to the next entity.
                    if (p(id, tr))
                    {
                        Entity en = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        en.Color = Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)colorIndex);
                    }
                }
                catch(System.Exception e)
                {
                    User_Functions.User_Handler.WriteLine(e.Message);
                }
            }
            // Commits the caller's transaction, so the caller must not commit it again.
            tr.Commit();
        }
    }
}
