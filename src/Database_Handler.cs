/*
 * Removes unreferenced records from a drawing's symbol tables and reports how many were removed.
 * PurgeAll gathers record ids from seven tables and hands them to PurgeUnreferencedSymbolTable,
 * which filters and erases them. PurgeAll repeats these passes until one removes nothing.
 */
using Autodesk.AutoCAD.DatabaseServices;

// Contains the functions handling the change of drawings, mainly including the function retrieving and changing drawings' contents

namespace Acad_Tool
{
    public class Database_Handler
    {

        // Purges all unreferenced data until no more data can be purged
        public static int PurgeAll(Database db)
        {
            int recordPurged = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectIdCollection idCollection = new ObjectIdCollection();

                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                RegAppTable rt = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
                DimStyleTable dst = tr.GetObject(db.DimStyleTableId, OpenMode.ForRead) as DimStyleTable;
                LinetypeTable ltt = tr.GetObject(db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;
                TextStyleTable tst = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
                UcsTable ut = tr.GetObject(db.UcsTableId, OpenMode.ForRead) as UcsTable;

                // Every record of every table is added here, and Database.Purge decides later
                // which of them can actually go.
                foreach (ObjectId objID in bt) { idCollection.Add(objID); }
                foreach (ObjectId objID in lt) { idCollection.Add(objID); }
                foreach (ObjectId objID in rt) { idCollection.Add(objID); }
                foreach (ObjectId objID in dst) { idCollection.Add(objID); }
                foreach (ObjectId objID in ltt) { idCollection.Add(objID); }
                foreach (ObjectId objID in tst) { idCollection.Add(objID); }
                foreach (ObjectId objID in ut) { idCollection.Add(objID); }

                recordPurged = PurgeUnreferencedSymbolTable(idCollection);

                tr.Commit();
            }
            if (recordPurged == 0)
            {
                return 0;
            }
            // Erasing records can leave other records unreferenced, so another pass runs; for
            // example, passes removing 3, 1 and then 0 records return 4.
            return (recordPurged + PurgeAll(db));
        }

        // Purges those unreferenced data given an ObjectIdCollection
        private static int PurgeUnreferencedSymbolTable(ObjectIdCollection idcollect)
        {
            // An empty collection returns 0 here, before idcollect[0] would be read.
            if (idcollect.Count == 0) return 0;
            // The database is taken from the first id, so the collection is expected to hold ids
            // from one database only.
            Database db = idcollect[0].Database;
            int recordpurged = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Purge takes referenced ids out of the collection in place, so the count on the
                // next line covers only the records left to erase.
                db.Purge(idcollect);
                recordpurged = idcollect.Count;
                foreach (ObjectId id in idcollect)
                {
                    SymbolTableRecord acSymTblRec = tr.GetObject(id, OpenMode.ForWrite) as SymbolTableRecord;
                    try
                    {
                        // Erase(true) marks each remaining record as erased within this
                        // transaction, and the change takes effect at Commit.
                        acSymTblRec.Erase(true);
                    }
                    catch { }
                }
                tr.Commit();
            }
            return recordpurged;
        }
    }

}
