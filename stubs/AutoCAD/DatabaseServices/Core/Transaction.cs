// Stand-in for AutoCAD's managed API (not Autodesk's code): Transaction and TransactionManager.
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Transaction : DisposableWrapper
    {
        private readonly TransactionManager manager;
        private bool ended;

        // objects added to the database while this transaction was on top (erased again on abort)
        internal readonly List<DbSlot> Added = new List<DbSlot>();

        // objects opened for write while this transaction was on top (their open state ends with it)
        internal readonly List<DBObject> Opened = new List<DBObject>();

        internal Transaction(TransactionManager manager)
        {
            this.manager = manager;
        }

        public TransactionManager TransactionManager => manager;

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false, false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return GetObject(id, mode, openErased, false);
        }

        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            return TransactionManager.Open(id, mode, openErased, forceOpenOnLockedLayer);
        }

        /// <summary>
        /// When add is false the object stays in Added in this stub, whereas AutoCAD takes it back
        /// out of the transaction.
        /// </summary>
        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null)
            {
                throw new Exception(ErrorStatus.NullObjectPointer);
            }
            if (add && obj.slot != null && !Added.Contains(obj.slot))
            {
                Added.Add(obj.slot);
            }
        }

        public virtual void Commit()
        {
            if (ended)
            {
                throw new Exception(ErrorStatus.InvalidInput);
            }
            ended = true;
            Transaction outer = manager.Pop(this);
            if (outer != null)
            {
                outer.Added.AddRange(Added);
                outer.Opened.AddRange(Opened);
                return;
            }
            Finish();
        }

        public virtual void Abort()
        {
            if (ended)
            {
                return;
            }
            ended = true;
            manager.Pop(this);
            for (int i = Added.Count - 1; i >= 0; i--)
            {
                DbSlot slot = Added[i];
                if (!slot.Erased && slot.Object != null)
                {
                    slot.Object.Erase();
                }
            }
            Finish();
        }

        private void Finish()
        {
            foreach (DbSlot slot in Added)
            {
                if (slot.Object != null)
                {
                    slot.Object.writeEnabled = false;
                }
            }
            foreach (DBObject obj in Opened)
            {
                obj.writeEnabled = false;
            }
        }

        protected override void DeleteUnmanagedObject()
        {
            Abort();
        }
    }

    public partial class TransactionManager : RXObject
    {
        private readonly Database database;

        protected internal TransactionManager(Database database)
        {
            this.database = database;
        }

        public Transaction TopTransaction
        {
            get
            {
                List<Transaction> stack = database.Transactions;
                return stack.Count == 0 ? null : stack[stack.Count - 1];
            }
        }

        public virtual Transaction StartTransaction()
        {
            Transaction tr = new Transaction(this);
            database.Transactions.Add(tr);
            return tr;
        }

        /// <summary>
        /// This is empty in this stub, unlike AutoCAD, which queues the entities the transaction
        /// changed for a screen update.
        /// </summary>
        public void QueueForGraphicsFlush()
        {
        }

        internal Transaction Pop(Transaction tr)
        {
            List<Transaction> stack = database.Transactions;
            int at = stack.LastIndexOf(tr);
            if (at >= 0)
            {
                stack.RemoveAt(at);
            }
            return stack.Count == 0 ? null : stack[stack.Count - 1];
        }

        // The one live instance behind an id (the stand-in hands out no copies).
        internal static DBObject Open(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer = false)
        {
            if (id.IsNull)
            {
                throw new Exception(ErrorStatus.NullObjectId);
            }
            DBObject obj = id.Slot.Object;
            if (obj == null)
            {
                throw new Exception(ErrorStatus.PermanentlyErased);
            }
            if (id.Slot.Erased && !openErased)
            {
                throw new Exception(ErrorStatus.WasErased);
            }
            if (mode == OpenMode.ForWrite && !obj.writeEnabled)
            {
                // as AutoCAD: an entity on a locked layer opens for write only when forced
                if (!forceOpenOnLockedLayer && obj is Entity entity && entity.LayerId.DBObject is LayerTableRecord layer && layer.IsLocked)
                {
                    throw new Exception(ErrorStatus.OnLockedLayer);
                }
                obj.writeEnabled = true;
                id.Slot.Database.TransactionManager.TopTransaction?.Opened.Add(obj);
            }
            return obj;
        }
    }
}
