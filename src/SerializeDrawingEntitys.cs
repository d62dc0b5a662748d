/*
 * Reads DWG files from disk and writes the circles, lines and regions of each one's model space to
 * an XML file named after the drawing. It also gives a base class that extrudes a closed 2D
 * outline into a 3D solid and inserts copies into the working drawing, plus generic XmlSerializer
 * helpers. SerializeDrawingEntitys adds into Collects on every call until ResetHandler replaces
 * it, so each file written holds the entities of every drawing handled since the last reset.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.IO;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace Acad_Tool
{
    public class SerializeDrawingEntitys
    {
        /// <summary>
        /// Joined directly with the file name, so it must end with a path separator, and the folder
        /// must already exist for StreamWriter to open the file.
        /// </summary>
        public string saveAddress { get; set; }
        public Serializable_Entity_Collection Collects { get; set; }


        public SerializeDrawingEntitys()
        {
            saveAddress = @"D:\TELVOTRO_Fence_Data\Xmls\";
            Collects = new Serializable_Entity_Collection();
        }

        /// <summary>
        /// The drawing is loaded into a side database with no document, so the editor's open
        /// drawing is not touched.
        /// </summary>
        public void HandleCADFile(FileInfo file)
        {
            //进入一个CAD图纸
            using (Database db = new Database(false, true))
            {
                // ReadDwgFile with no code page conversion and an empty password; FileShare.Read
                // lets other readers keep the file open.
                try
                {
                    //通过路径读取CAD图纸
                    db.ReadDwgFile(file.FullName, FileShare.Read, false, "");
                }
                catch (Exception ex)
                {
                    throw;
                }

                //当导入的CAD图纸中，出现某个对象，则根据这个对象，转换为一个xml文件，存储到文件夹中
                //创建并启动一个事务，随后在图块表READ模式打开模型空间块表记录
                using (Transaction tran = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tran.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord btr = tran.GetObject(bt[BlockTableRecord.ModelSpace],
                        OpenMode.ForRead) as BlockTableRecord;

                    //枚举块表记录，获得当前向量层所有点，视情况而定，准备借口转换他们为xml
                    foreach (ObjectId id in btr)
                    {
                        //若实体是一个圆
                        if (id.ObjectClass.DxfName == "CIRCLE")
                        {
                            // Matching on the ObjectId's class DXF name avoids opening entities of
                            // any other kind.
                            Circle circle = tran.GetObject(id, OpenMode.ForRead) as Circle;
                            Collects.Circles.Add(new Serializable_Circle(circle));
                        }
                        //若实体是一条线
                        else if (id.ObjectClass.DxfName == "LINE")
                        {
                            Line line = tran.GetObject(id, OpenMode.ForRead) as Line;
                            Collects.Lines.Add(new Serializable_Line(line));
                        }
                        //若实体是区域
                        else if (id.ObjectClass.DxfName == "REGION")
                        {
                            Region region = tran.GetObject(id, OpenMode.ForRead) as Region;
                            Collects.Regions.Add(new Serializable_Region(region));
                        }
                    }

                    //文件序列化
                    XmlSerializer XmlSer = new XmlSerializer(typeof(Serializable_Entity_Collection));

                    // E.g. "Plan.dwg" is written to saveAddress + "Plan.xml", replacing an
                    // existing file.
                    string name = Path.GetFileNameWithoutExtension(file.Name);

                    using (TextWriter w = new StreamWriter(saveAddress + name + ".xml"))
                    {
                        // Serializes the whole Collects, including entities kept from earlier
                        // drawings.
                        XmlSer.Serialize(w, Collects);
                    }

                    tran.Commit();
                }

            }
        }

        /// <summary>
        /// Call between drawings so that each XML file holds only one drawing's entities.
        /// </summary>
        public void ResetHandler()
        {
            Collects = new Serializable_Entity_Collection();
        }


    }

    /// <summary>
    /// Protected helpers for derived classes that build solids and place them in the working
    /// drawing.
    /// </summary>
    public class SolidCreator
    {

        /// <summary>
        /// Each tuple is a vertex and the bulge of the segment to the next vertex, the last
        /// wrapping back to the first; e.g. four square corners with bulge 0 and height 10 make a
        /// box 10 high. Fewer than two points, or any failure, returns null.
        /// </summary>
        protected Solid3d CreateSolidFromPoints(double height, List<Tuple<Point2d, Double>> points_and_bulges)
        {
            if (points_and_bulges.Count < 2)
                return null;
            else
            {
                Polyline poly = new Polyline();
                try
                {

                    for (int i = 0; i < points_and_bulges.Count; i++)
                    {
                        poly.AddVertexAt(i, points_and_bulges[i].Item1, points_and_bulges[i].Item2, 0, 0);
                    }
                    poly.Closed = true;


                    DBObjectCollection curves = new DBObjectCollection();
                    curves.Add(poly);
                    // Only the first region made from the polyline is used.
                    Region region = Region.CreateFromCurves(curves)[0] as Region;


                    Solid3d solid = new Solid3d();

                    // Taper angle 0 gives straight sides; the region is disposed next because the
                    // solid holds its own geometry.
                    solid.Extrude(region, height, 0);
                    region.Dispose();


                    return solid;

                }
                catch
                {
                    return null;
                }
                finally
                {
                    // Runs on every path, so the temporary polyline never leaks.
                    poly.Dispose();
                }
            }
        }

        /// <summary>
        /// Inserts a transformed clone, so the caller keeps ownership of solid and can insert it
        /// again with other matrices; returns false on any exception.
        /// </summary>
        protected bool SolidInsert(Solid3d solid, Matrix3d transMatrix)
        {

            // Started before the try so the finally can dispose it; disposing without Commit
            // discards the changes.
            Transaction tran = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction();
            try
            {
                Database db = HostApplicationServices.WorkingDatabase;
                BlockTable bt = tran.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tran.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                Solid3d solidClone = solid.Clone() as Solid3d;
                solidClone.TransformBy(transMatrix);

                // Model space was opened ForRead, so it must be upgraded before AppendEntity.
                btr.UpgradeOpen();
                btr.AppendEntity(solidClone);
                tran.AddNewlyCreatedDBObject(solidClone, true);
                tran.Commit();
            }
            catch
            {
                return false;
            }
            finally
            {
                tran.Dispose();
            }
            return true;
        }
    }









    public static class XMLSerializationTool
    {
        /// <summary>
        /// Uses the runtime type, so a derived object is written with all its own fields.
        /// </summary>
        public static string SerializeObjectToString<T>(this T toSerialize)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());
            using (TextWriter textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, toSerialize);
                return textWriter.ToString();
            }
        }

        /// <summary>
        /// A missing file or any read or parse error surfaces as ArgumentNullException with a
        /// message, not the underlying exception.
        /// </summary>
        public static T DeserializeXMLFileToObject<T>(FileInfo XmlFile)
        {
            T returnObject = default(T);
            if (XmlFile.Exists == false) throw new ArgumentNullException("File not exists");

            string xmlFileName = XmlFile.FullName;
            try
            {
                using (StreamReader ReadFileStream = new StreamReader(xmlFileName))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    returnObject = (T)serializer.Deserialize(ReadFileStream);
                }
            }
            catch
            {
                throw new ArgumentNullException("XML file correupted, not able to deserialize.");
            }
            return returnObject;
        }

        // 序列化到文件
        public static void SerializeToFile<T>(this T toSerialize, FileInfo file)
        {
            // StreamWriter replaces any existing file at this path.
            XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());
            using (TextWriter textWriter = new StreamWriter(file.FullName))
            {
                xmlSerializer.Serialize(textWriter, toSerialize);
            }
        }
    }

}
