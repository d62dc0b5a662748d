// Stand-in for AutoCAD's managed API (not Autodesk's code): Database, its object table, header and default drawing.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public partial class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject)
        {
            DBObject = dbObject;
        }

        public DBObject DBObject { get; }
    }

    // The drawing's header: table ids and system variables (saved with the drawing).
    [Serializable]
    internal sealed partial class DbHeader
    {
        internal ObjectId BlockTable;
        internal ObjectId LayerTable;
        internal ObjectId LinetypeTable;
        internal ObjectId TextStyleTable;
        internal ObjectId DimStyleTable;
        internal ObjectId RegAppTable;
        internal ObjectId UcsTable;
        internal ObjectId ViewportTable;
        internal ObjectId ViewTable;
        internal ObjectId NamedObjects;
        internal ObjectId LayerZero;
        internal ObjectId ByLayerLinetype;
        internal ObjectId ByBlockLinetype;
        internal ObjectId ContinuousLinetype;
        internal ObjectId Clayer;
        internal ObjectId Celtype;
        internal ObjectId Textstyle;
        internal ObjectId Dimstyle;
        internal ObjectId CurrentSpace;
        internal ObjectId RegAppAcad;
        internal UnitsValue Insunits = UnitsValue.Millimeters;
    }

    public partial class Database : DisposableWrapper
    {
        private readonly Dictionary<long, DbSlot> slots = new Dictionary<long, DbSlot>();
        private long nextHandle = 1;
        private DbHeader header = new DbHeader();
        private TransactionManager transactionManager;

        internal readonly List<Transaction> Transactions = new List<Transaction>();

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            // noDocument is ignored, unlike AutoCAD, where false ties the new database to the
            // current document.
            if (buildDefaultDrawing)
            {
                BuildDefaultDrawing();
            }
        }

        public event ObjectEventHandler ObjectAppended;

        public TransactionManager TransactionManager => transactionManager ?? (transactionManager = new TransactionManager(this));

        public string Filename { get; private set; } = "";

        public ObjectId BlockTableId => header.BlockTable;

        public ObjectId LayerTableId => header.LayerTable;

        public ObjectId LinetypeTableId => header.LinetypeTable;

        public ObjectId TextStyleTableId => header.TextStyleTable;

        public ObjectId DimStyleTableId => header.DimStyleTable;

        public ObjectId RegAppTableId => header.RegAppTable;

        public ObjectId UcsTableId => header.UcsTable;

        public ObjectId ViewportTableId => header.ViewportTable;

        public ObjectId LayerZero => header.LayerZero;

        public ObjectId Clayer
        {
            get => header.Clayer;
            set => header.Clayer = CheckRecord<LayerTableRecord>(value);
        }

        public ObjectId Textstyle
        {
            get => header.Textstyle;
            set => header.Textstyle = CheckRecord<TextStyleTableRecord>(value);
        }

        public ObjectId CurrentSpaceId
        {
            get => header.CurrentSpace;
            internal set => header.CurrentSpace = value;
        }

        public UnitsValue Insunits
        {
            get => header.Insunits;
            set => header.Insunits = value;
        }

        // Adds a new object to the object table: gives it the next handle and an ObjectId.
        public ObjectId AddDBObject(DBObject obj)
        {
            if (obj == null)
            {
                throw new Runtime.Exception(ErrorStatus.NullObjectPointer);
            }
            if (obj.slot != null)
            {
                throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
            }
            DbSlot slot = NewSlot();
            Attach(slot, obj);
            return new ObjectId(slot);
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            ObjectId id;
            if (TryGetObjectId(objHandle, out id))
            {
                return id;
            }
            if (!createIfNotFound || objHandle.Value <= 0)
            {
                throw new Runtime.Exception(ErrorStatus.UnknownHandle);
            }
            return new ObjectId(SlotFor(objHandle.Value));
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            DbSlot slot;
            if (slots.TryGetValue(handle.Value, out slot) && slot.Object != null)
            {
                id = new ObjectId(slot);
                return true;
            }
            id = ObjectId.Null;
            return false;
        }

        internal DbSlot NewSlot()
        {
            DbSlot slot = new DbSlot(this, nextHandle++);
            slots.Add(slot.Handle, slot);
            return slot;
        }

        // The slot of a handle, made empty when the handle is unknown (ids read from a file).
        internal DbSlot SlotFor(long handle)
        {
            DbSlot slot;
            if (!slots.TryGetValue(handle, out slot))
            {
                slot = new DbSlot(this, handle);
                slots.Add(handle, slot);
                if (handle >= nextHandle)
                {
                    nextHandle = handle + 1;
                }
            }
            return slot;
        }

        // Puts a new object in an allocated slot, as AddDBObject does.
        internal void Attach(DbSlot slot, DBObject obj)
        {
            slot.Object = obj;
            obj.slot = slot;
            obj.writeEnabled = true;
            Transaction top = TransactionManager.TopTransaction;
            if (top != null)
            {
                top.Added.Add(slot);
            }
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        }

        internal IEnumerable<DBObject> Objects(bool includeErased)
        {
            List<DBObject> list = new List<DBObject>();
            foreach (DbSlot slot in slots.Values)
            {
                if (slot.Object != null && (includeErased || !slot.Erased))
                {
                    list.Add(slot.Object);
                }
            }
            list.Sort((a, b) => a.slot.Handle.CompareTo(b.slot.Handle));
            return list;
        }

        // Objects whose owner is the given one.
        internal List<DBObject> OwnedObjects(DbSlot owner, bool includeErased)
        {
            List<DBObject> list = new List<DBObject>();
            foreach (DbSlot slot in slots.Values)
            {
                DBObject obj = slot.Object;
                if (obj != null && (includeErased || !slot.Erased) && obj.OwnerId.Slot == owner && slot != owner)
                {
                    list.Add(obj);
                }
            }
            return list;
        }

        private ObjectId CheckRecord<T>(ObjectId id) where T : SymbolTableRecord
        {
            if (!(id.DBObject is T) || id.Database != this)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            }
            return id;
        }

        private T AddTable<T>() where T : DBObject, new()
        {
            T table = new T();
            AddDBObject(table);
            table.OwnerId = table.ObjectId;
            return table;
        }

        private void BuildDefaultDrawing()
        {
            BlockTable blocks = AddTable<BlockTable>();
            LayerTable layers = AddTable<LayerTable>();
            LinetypeTable linetypes = AddTable<LinetypeTable>();
            TextStyleTable textStyles = AddTable<TextStyleTable>();
            DimStyleTable dimStyles = AddTable<DimStyleTable>();
            RegAppTable regApps = AddTable<RegAppTable>();
            UcsTable ucs = AddTable<UcsTable>();
            ViewportTable viewports = AddTable<ViewportTable>();
            ViewTable views = AddTable<ViewTable>();
            DBDictionary nod = AddTable<DBDictionary>();
            header.BlockTable = blocks.ObjectId;
            header.LayerTable = layers.ObjectId;
            header.LinetypeTable = linetypes.ObjectId;
            header.TextStyleTable = textStyles.ObjectId;
            header.DimStyleTable = dimStyles.ObjectId;
            header.RegAppTable = regApps.ObjectId;
            header.UcsTable = ucs.ObjectId;
            header.ViewportTable = viewports.ObjectId;
            header.ViewTable = views.ObjectId;
            header.NamedObjects = nod.ObjectId;
            // The named objects dictionary gets only these two empty dictionaries and no Layout
            // objects, unlike AutoCAD's default drawing, whose ACAD_LAYOUT already holds the model
            // and paper space layouts, alongside further dictionaries.
            nod.SetAt("ACAD_GROUP", new DBDictionary());
            nod.SetAt("ACAD_LAYOUT", new DBDictionary());

            header.ByBlockLinetype = linetypes.Add(new LinetypeTableRecord { Name = "ByBlock" });
            header.ByLayerLinetype = linetypes.Add(new LinetypeTableRecord { Name = "ByLayer" });
            header.ContinuousLinetype = linetypes.Add(new LinetypeTableRecord { Name = "Continuous" });
            header.Celtype = header.ByLayerLinetype;
            header.LayerZero = layers.Add(new LayerTableRecord { Name = "0", LinetypeObjectId = header.ContinuousLinetype });
            header.Clayer = header.LayerZero;
            header.Textstyle = textStyles.Add(new TextStyleTableRecord { Name = "Standard" });
            header.Dimstyle = dimStyles.Add(new DimStyleTableRecord { Name = "Standard" });
            header.RegAppAcad = regApps.Add(new RegAppTableRecord { Name = "ACAD" });
            viewports.Add(new ViewportTableRecord { Name = "*Active" });
            header.CurrentSpace = blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });

            foreach (DBObject obj in Objects(false))
            {
                obj.writeEnabled = false;
            }
        }

        // Replaces the whole content (used when a drawing is read).
        private void Reset()
        {
            foreach (DbSlot slot in slots.Values)
            {
                if (slot.Object != null)
                {
                    slot.Object.slot = null;
                }
            }
            slots.Clear();
            nextHandle = 1;
            header = new DbHeader();
        }
    }
}
