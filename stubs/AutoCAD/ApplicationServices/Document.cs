// Stand-in for AutoCAD's managed API (not Autodesk's code): Document, DocumentCollection, DocumentLock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed partial class Document
    {
        internal Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }

        public Editor Editor { get; }

        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;

        public DocumentLock LockDocument()
        {
            // No lock is taken and disposing the result does nothing, unlike AutoCAD, which keeps
            // the document locked until the lock is disposed.
            return new DocumentLock();
        }

        public void CloseAndDiscard()
        {
            Application.DocumentManager.Remove(this);
        }
    }

    public sealed partial class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed partial class DocumentCollection : IEnumerable
    {
        private readonly List<Document> documents = new List<Document>();
        private Document active;

        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
            }
        }

        public Document CurrentDocument => active;

        public Document Add(string templateFileName)
        {
            Database db;
            if (string.IsNullOrEmpty(templateFileName))
            {
                db = new Database(true, false);
            }
            else
            {
                db = new Database(false, false);
                db.ReadDwgFile(templateFileName, FileShare.Read, true, null);
            }
            return Activate(new Document(db));
        }

        public Document Open(string fileName)
        {
            return Open(fileName, false);
        }

        public Document Open(string fileName, bool forReadOnly)
        {
            // forReadOnly is ignored in this stub, unlike AutoCAD, which opens the drawing
            // read-only when it is true.
            var db = new Database(false, false);
            db.ReadDwgFile(fileName, FileShare.Read, true, null);
            return Activate(new Document(db));
        }

        internal void Remove(Document document)
        {
            documents.Remove(document);
            if (active == document)
            {
                MdiActiveDocument = documents.Count > 0 ? documents[documents.Count - 1] : null;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return documents.GetEnumerator();
        }

        private Document Activate(Document document)
        {
            documents.Add(document);
            MdiActiveDocument = document;
            return document;
        }
    }
}
