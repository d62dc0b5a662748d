// Stand-in for AutoCAD's managed API (not Autodesk's code): DBObject, the base of every database object.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2,
    }

    [Serializable]
    public partial class DBObject : RXObject, IDisposable
    {
        [NonSerialized]
        internal DbSlot slot;

        [NonSerialized]
        internal bool writeEnabled;

        private ObjectId ownerId;
        private ObjectId extensionDictionary;
        private List<TypedValue> xdata;

        public ObjectId ObjectId => slot == null ? ObjectId.Null : new ObjectId(slot);

        public Handle Handle => new Handle(slot == null ? 0 : slot.Handle);

        public Database Database => slot?.Database;

        public ObjectId OwnerId
        {
            get => ownerId;
            internal set => ownerId = value;
        }

        public bool IsErased => slot != null && slot.Erased;

        public void UpgradeOpen()
        {
            if (!writeEnabled && slot != null)
            {
                writeEnabled = true;
                slot.Database.TransactionManager.TopTransaction?.Opened.Add(this);
            }
        }

        public void DowngradeOpen()
        {
            writeEnabled = false;
        }

        public void Erase()
        {
            Erase(true);
        }

        public void Erase(bool erasing)
        {
            // Erasing does not check that the object is open for write, unlike AutoCAD, which
            // throws NotOpenForWrite for an object opened for read.
            if (slot == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            if (slot.Erased == erasing)
            {
                if (erasing)
                {
                    throw new Runtime.Exception(ErrorStatus.WasErased);
                }
                return;
            }
            slot.Erased = erasing;
            // owned objects (attributes, extension dictionary, dictionary entries, block contents) follow their owner
            foreach (DBObject owned in slot.Database.OwnedObjects(slot, !erasing))
            {
                if (owned.slot.Erased != erasing)
                {
                    owned.Erase(erasing);
                }
            }
        }

        public ObjectId ExtensionDictionary => extensionDictionary.IsErased ? ObjectId.Null : extensionDictionary;

        public void CreateExtensionDictionary()
        {
            // Here the object need not be open for write, unlike AutoCAD, which requires it.
            if (slot == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            if (!ExtensionDictionary.IsNull)
            {
                return;
            }
            DBDictionary dict = new DBDictionary();
            dict.OwnerId = ObjectId;
            extensionDictionary = slot.Database.AddDBObject(dict);
        }

        public ResultBuffer XData
        {
            get => xdata == null || xdata.Count == 0 ? null : new ResultBuffer(xdata.ToArray());
            set
            {
                // the new value replaces the data of every application it names; an application given alone is removed
                if (value == null)
                {
                    return;
                }
                // The application names are not checked against the RegAppTable, unlike AutoCAD,
                // which throws RegappIdNotFound for a name that is not registered.
                TypedValue[] items = value.AsArray();
                List<TypedValue> result = new List<TypedValue>();
                HashSet<string> apps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (TypedValue tv in items)
                {
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        apps.Add(Convert.ToString(tv.Value));
                    }
                }
                if (xdata != null)
                {
                    bool keep = true;
                    foreach (TypedValue tv in xdata)
                    {
                        if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                        {
                            keep = !apps.Contains(Convert.ToString(tv.Value));
                        }
                        if (keep)
                        {
                            result.Add(tv);
                        }
                    }
                }
                for (int i = 0; i < items.Length; i++)
                {
                    bool alone = items[i].TypeCode == (short)DxfCode.ExtendedDataRegAppName
                        && (i + 1 == items.Length || items[i + 1].TypeCode == (short)DxfCode.ExtendedDataRegAppName);
                    if (!alone)
                    {
                        result.Add(items[i]);
                    }
                }
                xdata = result;
            }
        }

        // A copy that is not in any database (no owner, no extension dictionary).
        public virtual object Clone()
        {
            DBObject copy = DbCloner.Copy(this);
            copy.ownerId = ObjectId.Null;
            copy.extensionDictionary = ObjectId.Null;
            return copy;
        }
    }
}
