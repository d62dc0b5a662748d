/*
 * Reads a DWG file from disk into a separate in-memory database and collects every lightweight
 * polyline in its model space. For each polyline it stores the 2D vertices, the bulge at each
 * vertex, the entity coordinate system matrix as a flat array, and the elevation, in four lists
 * that stay index-aligned. It then wraps these lists in an ExternalPolyline and serializes that
 * object to an XML file named after the drawing, inside the folder held by saveAddress.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Acad_Tool
{
    internal class ExtractPolylineInfo
    {
        /// <summary>
        /// Output folder; file names are appended to it by plain string concatenation, so it must
        /// end with a path separator.
        /// </summary>
        public string saveAddress { get; set; }
        public ExtractPolylineInfo()
        {
            saveAddress = @"D:\TELVOTRO_BRILAREX_Data\Volume_XML\";
        }

        public void HandleCADFile(FileInfo file)
        {
            // The database has no default drawing and no document, so the file is read without
            // opening it in the editor.
            using (Database db = new Database(false, true))
            {
                try
                {
                    // The file is opened allowing other readers; any read failure propagates to
                    // the caller before a transaction is started.
                    db.ReadDwgFile(file.FullName,
                                FileShare.Read, false, "");
                }
                catch (System.Exception)
                {
                    throw;
                }

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Open the Block table for read
                    BlockTable acBlkTbl;
                    acBlkTbl = tr.GetObject(db.BlockTableId,
                                                    OpenMode.ForRead) as BlockTable;

                    // Open the Block table record Model space for read
                    BlockTableRecord acBlkTblRec;
                    // Only model space is scanned; polylines inside block definitions or paper
                    // space are not collected.
                    acBlkTblRec = tr.GetObject(acBlkTbl[BlockTableRecord.ModelSpace],
                                                    OpenMode.ForRead) as BlockTableRecord;
                    // These four lists are parallel: entry k of each describes the k-th matching
                    // polyline, so they must always be appended together.
                    List<List<Point2d>> vertices = new List<List<Point2d>>();
                    List<List<double>> bulges = new List<List<double>>();
                    List<double[]> ecs = new List<double[]>();
                    List<double> elevs = new List<double>();
                    // Read all polyline to array
                    foreach (ObjectId objid in acBlkTblRec)
                    {
                        // Matching on the DXF class name keeps old-style 2D and 3D polylines out;
                        // only lightweight polylines get through.
                        if (objid.ObjectClass.DxfName == "LWPOLYLINE")
                        {
                            List<Point2d> ptlist = new List<Point2d>();
                            List<double> buglist = new List<double>();
                            List<double> extralist = new List<double>();


                            Polyline pl = tr.GetObject(objid, OpenMode.ForRead) as Polyline;
                            // The ECS matrix together with the elevation lets a reader turn the 2D
                            // vertices back into world coordinates.
                            Matrix3d mat = pl.Ecs;
                            elevs.Add(pl.Elevation);
                            int numOfVert = pl.NumberOfVertices;
                            for (int i = 0; i < numOfVert; i++)
                            {
                                Point2d pt = pl.GetPoint2dAt(i);
                                ptlist.Add(pt);
                            }
                            // Bulge k describes the arc from vertex k to vertex k+1, so the bulge
                            // list has the same length as the point list.
                            for (int i = 0; i < numOfVert; i++)
                            {
                                double bulge = pl.GetBulgeAt(i);
                                buglist.Add(bulge);
                            }
                            vertices.Add(ptlist);
                            bulges.Add(buglist);
                            ecs.Add(mat.ToArray());
                        }
                    }
                    // file.Name keeps the extension, while the XML file name below drops it; a
                    // drawing named "a.dwg" gives "a.xml".
                    ExternalPolyline lexpol = new ExternalPolyline(file.Name, vertices, bulges, ecs, elevs);
                    XmlSerializer ser = new XmlSerializer(typeof(ExternalPolyline));
                    string filename = Path.GetFileNameWithoutExtension(file.Name);
                    // An existing XML file with the same name is overwritten.
                    using (TextWriter writer = new StreamWriter(saveAddress + filename + ".xml"))
                    {
                        ser.Serialize(writer, lexpol);
                    }
                    // Nothing is modified, so committing only ends the transaction; if
                    // serialization throws, the transaction is disposed without a commit.
                    tr.Commit();
                }
            }
        }

        public void ResetHandler()
        {

        }



    }
}
