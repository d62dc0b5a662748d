// Stand-in for AutoCAD's managed API (not Autodesk's code): saving and reading a Database in the stand-in's own file format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion
    {
        AC1015 = 23,
        AC1018 = 25,
        AC1021 = 27,
        AC1024 = 29,
        AC1027 = 31,
        AC1032 = 33,
        Current = 33,
        Newest = 33,
    }

    public enum FileOpenMode
    {
        OpenForReadAndReadShare = 1,
        OpenForReadAndWriteNoShare = 2,
        OpenForReadAndAllShare = 3,
        OpenTryForReadShare = 4,
    }

    public partial class Database
    {
        // File layout: the magic line, then a BinaryFormatter graph of DrawingFile; ObjectIds are stored as handles.
        private static readonly byte[] magic = Encoding.ASCII.GetBytes("ACADSTANDIN 1\n");

        [Serializable]
        private sealed partial class DrawingFile
        {
            internal long NextHandle;
            internal DbHeader Header;
            internal long[] Handles;
            internal DBObject[] Objects;
        }

        private sealed partial class FileIdContext : IIdSerializationContext
        {
            private readonly Database database;

            internal FileIdContext(Database database)
            {
                this.database = database;
            }

            public void Write(SerializationInfo info, DbSlot slot)
            {
                info.AddValue("h", slot == null || slot.Database != database ? 0L : slot.Handle);
            }

            public DbSlot Read(SerializationInfo info)
            {
                long handle = info.GetInt64("h");
                return handle == 0 ? null : database.SlotFor(handle);
            }
        }

        /// <summary>
        /// The version argument is ignored and the file holds this stub's own format, so AutoCAD
        /// cannot open it. In AutoCAD, SaveAs writes a DWG file of the requested version.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            List<long> handles = new List<long>();
            List<DBObject> objects = new List<DBObject>();
            foreach (DBObject obj in Objects(false))
            {
                handles.Add(obj.slot.Handle);
                objects.Add(obj);
            }
            DrawingFile file = new DrawingFile
            {
                NextHandle = nextHandle,
                Header = header,
                Handles = handles.ToArray(),
                Objects = objects.ToArray(),
            };
            BinaryFormatter formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.File, new FileIdContext(this)));
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(magic, 0, magic.Length);
                formatter.Serialize(stream, file);
                File.WriteAllBytes(fileName, stream.ToArray());
            }
            Filename = fileName;
        }

        /// <summary>
        /// The open mode is dropped, and every mode reads the file with FileShare.Read. In AutoCAD,
        /// the mode chosen sets how the drawing file is opened and shared.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            ReadDwgFile(fileName, FileShare.Read, allowCPConversion, password);
        }

        // Reads a drawing saved by SaveAs; an empty (0-byte) file reads as an empty default drawing.
        public void ReadDwgFile(string fileName, FileShare shareOption, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName))
            {
                throw new Runtime.Exception(ErrorStatus.FileNotFound);
            }
            byte[] bytes = File.ReadAllBytes(fileName);
            Reset();
            Filename = fileName;
            if (bytes.Length == 0)
            {
                BuildDefaultDrawing();
                return;
            }
            for (int i = 0; i < magic.Length; i++)
            {
                if (bytes.Length <= i || bytes[i] != magic[i])
                {
                    throw new Runtime.Exception(ErrorStatus.NotThatKindOfClass, "eNotThatKindOfClass: " + fileName + " is not a drawing of this stand-in");
                }
            }
            BinaryFormatter formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.File, new FileIdContext(this)));
            DrawingFile file;
            using (MemoryStream stream = new MemoryStream(bytes, magic.Length, bytes.Length - magic.Length))
            {
                file = (DrawingFile)formatter.Deserialize(stream);
            }
            for (int i = 0; i < file.Objects.Length; i++)
            {
                DbSlot slot = SlotFor(file.Handles[i]);
                slot.Object = file.Objects[i];
                file.Objects[i].slot = slot;
            }
            header = file.Header;
            nextHandle = Math.Max(nextHandle, file.NextHandle);
        }

        /// <summary>
        /// Does nothing in this stub, since ReadDwgFile copies the whole file into memory and keeps
        /// no file open. In AutoCAD, CloseInput loads any objects not yet read and lets go of the
        /// drawing file.
        /// </summary>
        public void CloseInput(bool closeFile)
        {
        }
    }
}
