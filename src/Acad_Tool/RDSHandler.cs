/*
 * Reads and rewrites an XML payload stored as an Xrecord named "RDS" in an entity's extension
 * dictionary. parseRds joins the binary chunks of the record's result buffer and deserializes them
 * into an RdsXrecord. overwriteXrecord does the reverse: it serializes an RdsXrecord to UTF-8 XML,
 * cuts it into 127-byte chunks with type code 310, and replaces the data of the existing record.
 * splitBytes and combineXrecord are inverses, so a written payload reads back byte for byte.
 * Writing needs an RDS entry to exist already; this code never creates the dictionary or the
 * entry.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using User_Functions;

namespace Acad_Tool
{
    public class RdsHandler
    {
        /// <summary>
        /// Returns null when the id is null, the entity has no extension dictionary, or no "RDS"
        /// entry exists. It also returns null when the bytes are empty or fail to deserialize, and
        /// those two failures are reported on the active document's editor.
        /// </summary>
        public static RdsXrecord parseRds(ObjectId id, Boolean showOutput = false)
        {
            if (id == ObjectId.Null) return null;
            Database db = id.Database;
            if (db == null) return null;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                Entity entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (!(entity == null || entity.ExtensionDictionary == ObjectId.Null))
                {
                    DBDictionary dbDic = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead, false);
                    if (dbDic != null)
                    {
                        try
                        {
                            foreach (var pair in dbDic)
                            {
                                // Only the entry keyed exactly "RDS" is read, and the method
                                // returns as soon as it is found.
                                if (pair.Key != "RDS") continue;
                                ObjectId rdsId = pair.Value;
                                Xrecord rdsRecord = transaction.GetObject(rdsId, OpenMode.ForRead) as Xrecord;
                                // xrecord to bytes
                                byte[] xmlBytes = combineXrecord(rdsRecord, showOutput);
                                // Empty data is turned into an InvalidOperationException so that
                                // it lands in the same catch as malformed XML, which XmlSerializer
                                // reports with the same exception type.
                                if (xmlBytes == null || xmlBytes.Count() == 0) throw new InvalidOperationException("xml bytes is null");
                                // deserialize xrecord
                                RdsXrecord rdsResult = deserializeRds(xmlBytes);
                                if (rdsResult == null) throw new InvalidOperationException("xrecord is null");
                                // The raw XML is printed only after deserialization succeeds.
                                if (showOutput)
                                {
                                    User_Handler.WriteLine("String Output : ");
                                    User_Handler.WriteLine(Encoding.UTF8.GetString(xmlBytes));
                                }
                                return rdsResult;
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            ed.WriteMessage("\nError " + ex.Message);
                        }
                        finally
                        {
                            // Runs on return, on success and after a caught error alike; nothing
                            // here was opened for write.
                            transaction.Commit();
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Does nothing, with no message, when the database, payload, entity, extension dictionary
        /// or existing RDS entry is missing. Other exceptions are caught and printed.
        /// </summary>
        public static void overwriteXrecord(ObjectId id, RdsXrecord x)
        {
            Database db = id.Database;
            if (db == null) return;
            byte[] xmlBytes = serializeRds(x); // serialize x   
            if (xmlBytes == null) return;
            // Type code 310 is the DXF binary-chunk code. With 127-byte chunks, a 300-byte payload
            // becomes three values of 127, 127 and 46 bytes.
            TypedValue[] typedValues = splitBytes(xmlBytes, 127, 310);
            if (typedValues == null) return;
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                String rdsName = "RDS";
                try
                {
                    Entity entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                    // Early returns still go through the finally block, so the transaction is
                    // committed in every case.
                    if (entity == null) return;
                    if (entity.ExtensionDictionary.IsNull) return;
                    DBDictionary xrecord_dic = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
                    if (!xrecord_dic.Contains(rdsName)) return;
                    Xrecord xrecord = (Xrecord)transaction.GetObject(xrecord_dic.GetAt(rdsName), OpenMode.ForWrite);
                    xrecord_dic.UpgradeOpen();
                    // Create result Buffer and assign data to XRecord object
                    ResultBuffer resBuf = new ResultBuffer(typedValues);
                    // Assigning Data replaces the whole previous buffer, so a shorter payload
                    // leaves no stale trailing chunks behind.
                    xrecord.Data = resBuf;
                    User_Handler.WriteLine("xrecord overwritten successful.");
                }
                catch (System.Exception ex)
                {
                    User_Handler.WriteLine("Error " + ex.Message);
                }
                finally
                {
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Serializes into memory as indented UTF-8 XML; these bytes are what splitBytes cuts up
        /// and what combineXrecord later reassembles.
        /// </summary>
        private static byte[] serializeRds(RdsXrecord r)
        {
            // Serialize
            using (MemoryStream ms = new MemoryStream())
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(RdsXrecord));
                XmlWriterSettings xmlWriterSettings = new XmlWriterSettings
                {
                    Encoding = Encoding.UTF8,
                    Indent = true
                };
                using (XmlWriter xmlWriter = XmlWriter.Create(ms, xmlWriterSettings))
                {
                    xmlSerializer.Serialize(xmlWriter, r);
                    byte[] xmlBytes = ms.ToArray();
                    return xmlBytes;
                }
            }
        }

        /// <summary>
        /// Joins the bytes of every typed value in buffer order. Each value is cast to byte[], so
        /// the record is expected to hold only binary chunks. It returns null, after printing a
        /// message, when the record or its data is missing.
        /// </summary>
        private static byte[] combineXrecord(Xrecord x, Boolean showOutput = false)
        {
            if (x == null)
            {
                User_Handler.WriteLine("xrecords for rds is null");
                return null;
            }
            ResultBuffer buff = x.Data;
            if (buff == null)
            {
                User_Handler.WriteLine("xrecords result buffer for rds is null");
                return null;
            }
            // Read each buffer
            List<byte> xmlBytesList = new List<byte>();
            int count = 0;
            foreach (TypedValue value in buff)
            {
                byte[] bytes = (byte[])value.Value;
                xmlBytesList.AddRange(bytes);
                // The counter advances only while printing, since it is used only to number the
                // printed lines.
                if (showOutput)
                    User_Handler.WriteLine(String.Format("typed value : {0} : {1} : {2}", count++, value.TypeCode, bytes.Length));
            }
            return xmlBytesList.ToArray();
        }

        /// <summary>
        /// XmlSerializer reports malformed XML as InvalidOperationException, which parseRds catches
        /// and reports.
        /// </summary>
        private static RdsXrecord deserializeRds(byte[] xmlBytes)
        {
            using (MemoryStream mStream = new MemoryStream(xmlBytes))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(RdsXrecord));
                RdsXrecord result = (RdsXrecord)xmlSerializer.Deserialize(mStream);
                return result;
            }
        }

        /// <summary>
        /// Chunk i covers bytes i to i+chunk−1, and the last chunk holds whatever remains. An empty
        /// input gives an empty array, not null.
        /// </summary>
        private static TypedValue[] splitBytes(byte[] xmlBytes, int chunk, int tCode)
        {
            List<TypedValue> typeValues = new List<TypedValue>();
            for (int i = 0; i < xmlBytes.Length; i += chunk)
            {
                typeValues.Add(new TypedValue(tCode, xmlBytes.Skip(i).Take(chunk).ToArray()));
            }
            return typeValues.ToArray();
        }
    }
}
