/*
 * Reads and writes one Xrecord stored under a key in an object's extension dictionary. Each call
 * uses its own transaction on that object's database. `GetXrecord` returns null when there is no
 * dictionary or no such key. `SetXrecord` creates the dictionary and the entry as needed, or
 * replaces the data of an existing entry. `CopyXrecord` chains the two.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Xrecord_Functions
{
    public static class Xrecord_Handler
    {
        public static ResultBuffer GetXrecord(ObjectId id, string key)
        {
            using (Transaction tr = id.Database.TransactionManager.StartTransaction())
            {
                DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                if (obj.ExtensionDictionary.IsNull)
                {
                    // Leaving without commit aborts the transaction; since nothing was written,
                    // nothing is lost.
                    return null;
                }
                DBDictionary dict = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForRead);
                if (!dict.Contains(key))
                {
                    return null;
                }
                Xrecord xrec = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForRead);
                // The returned buffer outlives the transaction and belongs to the caller;
                // `CopyXrecord` disposes its copy through `using`.
                ResultBuffer data = xrec.Data;
                tr.Commit();
                return data;
            }
        }

        public static void SetXrecord(ObjectId id, string key, ResultBuffer data)
        {
            using (Transaction tr = id.Database.TransactionManager.StartTransaction())
            {
                DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                if (obj.ExtensionDictionary.IsNull)
                {
                    // The object was opened for read, and creating its extension dictionary needs
                    // write access.
                    obj.UpgradeOpen();
                    obj.CreateExtensionDictionary();
                }
                // After `CreateExtensionDictionary`, the object's `ExtensionDictionary` id is no
                // longer null, so this open succeeds on both paths.
                DBDictionary dict = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForWrite);
                if (dict.Contains(key))
                {
                    Xrecord old = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForWrite);
                    old.Data = data;
                }
                else
                {
                    Xrecord xrec = new Xrecord();
                    xrec.Data = data;
                    dict.SetAt(key, xrec);
                    // `SetAt` places the new Xrecord in the dictionary, and
                    // `AddNewlyCreatedDBObject` lets the transaction commit it.
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }
                tr.Commit();
            }
        }

        public static void CopyXrecord(ObjectId from, ObjectId to, string key)
        {
            using (ResultBuffer data = GetXrecord(from, key))
            {
                // When the source has no entry, nothing is written and any entry already on the
                // target stays as it was.
                if (data != null)
                {
                    SetXrecord(to, key, data);
                }
            }
        }
    }
}
