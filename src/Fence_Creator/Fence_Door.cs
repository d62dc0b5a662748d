// Fence Creator
using System;
using System.Collections.Generic;

// CAD References
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.IO;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Layer_Functions;
using Block_Functions;
using Autodesk.AutoCAD.Runtime;

namespace Acad_Tool
{
    /// <summary>
    /// Builds AutoCAD block definitions for a fence door from the width, post height and swing
    /// direction set in the constructor. Load_Door_Definition looks up a block named by GetName and
    /// reuses it if present; otherwise it adds a block holding two mirrored end solids, a long bar
    /// solid and a closed swing outline, all inside one transaction. Load_Lock_Definition chooses
    /// one of four lock drawings by lock type and swing direction and loads it from a fixed folder.
    /// </summary>
    public class Fence_Door
    {
        /// <summary>
        /// Door width; sets the name suffix, the mirror plane position, the bar length (_width +
        /// 120) and the size of the swing outline.
        /// </summary>
        private int _width;
        /// <summary>
        /// Post height; the end profiles start at this Z, the bar profile 15 above it, and the name
        /// encodes it minus 100.
        /// </summary>
        private int _post_height;
        /// <summary>
        /// True gives the _L name and lock files and moves the outline's arc to the far side.
        /// </summary>
        private bool _isClockWise;

        public Fence_Door(int Width, int Post_Height, bool isClockWise)
        {
            _width = Width;
            _post_height = Post_Height;
            _isClockWise = isClockWise;
        }

        /// <summary>
        /// Returns the id of the existing or newly built block; ObjectId.Null is returned only when
        /// GetName yields null.
        /// </summary>
        public ObjectId Load_Door_Definition()
        {
            // Get the current database
            ObjectId MyBlock = ObjectId.Null;

            Database acCurDb = Autodesk.AutoCAD.ApplicationServices.Core.
                Application.DocumentManager.MdiActiveDocument.Database;

            // Start a transaction
            using (Transaction acTrans = Autodesk.AutoCAD.ApplicationServices.Core.
              Application.DocumentManager.MdiActiveDocument.
              TransactionManager.StartTransaction())
            {
                //Get Block Table Records
                BlockTable acBlkTbl;
                // Opened for read so a lookup alone writes nothing; it is upgraded only when a
                // record must be added.
                acBlkTbl = acTrans.GetObject(acCurDb.
                                                BlockTableId,
                                                OpenMode.
                                                ForRead) as BlockTable;

                string name = GetName();

                if (name != null)
                {
                    if (acBlkTbl.Has(name))
                    {
                        MyBlock = acBlkTbl[name];
                    }
                    else
                    {
                        List<Entity> entities = new List<Entity>();

                        // Add the new block to the block table
                        BlockTableRecord acBlkTblRec =
                            new BlockTableRecord();
                        acBlkTblRec.Name = name;

                        // Add requires the table to be open for write.
                        acBlkTbl.UpgradeOpen();
                        MyBlock = acBlkTbl.Add(acBlkTblRec);
                        acTrans.AddNewlyCreatedDBObject(acBlkTblRec, true);

                        Point3D_Collector collector1 = new Point3D_Collector();

                        // In X,Z at y = -22 the profile runs (-20,h), (5,h+35), (-20,h+70),
                        // (15,h+70), (40,h+35), (15,h), a chevron band 35 wide.
                        Point3d end_a = collector1.Add(new Point3d(-20, -22, _post_height));
                        Point3d end_b = collector1.Add(end_a.Add(new Vector3d(25, 0, 35)));
                        Point3d end_c = collector1.Add(end_b.Add(new Vector3d(-25, 0, 35)));
                        Point3d end_d = collector1.Add(end_c.Add(new Vector3d(35, 0, 0)));
                        Point3d end_e = collector1.Add(end_d.Add(new Vector3d(25, 0, -35)));
                        Point3d end_f = collector1.Add(end_e.Add(new Vector3d(-25, 0, -35)));


                        Solid3d frame = bgFunction.CreateSolidFromPoints(44, collector1.toArray());
                        entities.Add(frame);

                        // Plane x = _width/2 + 40 with X normal maps x to _width + 80 - x; for
                        // width 1000, x = -20 becomes 1100. Integer division drops the half of odd
                        // widths.
                        Plane plane = new Plane(new Point3d((_width / 2 + 40), 0, 0), new Vector3d(1, 0, 0));
                        Matrix3d matx = Matrix3d.Mirroring(plane);

                        Solid3d cpy = frame.GetTransformedCopy(matx) as Solid3d;
                        entities.Add(cpy);

                        Point3D_Collector collector2 = new Point3D_Collector();

                        // A 20 by 40 rectangle at x = -20, spanning y -10..10 and z h+15..h+55.
                        Point3d base_end_a = collector2.Add(new Point3d(-20, -10, _post_height + 15));
                        Point3d base_end_b = collector2.Add(base_end_a.Add(new Vector3d(0, 20, 0)));
                        Point3d base_end_c = collector2.Add(base_end_b.Add(new Vector3d(0, 0, 40)));
                        Point3d base_end_d = collector2.Add(base_end_c.Add(new Vector3d(0, -20, 0)));

                        // _width + 120 equals the distance from x = -20 to its mirrored position
                        // _width + 100.
                        Solid3d base_solid = bgFunction.CreateSolidFromPoints(_width + 120, collector2.toArray());
                        entities.Add(base_solid);

                        Polyline arc = new Polyline();
                        arc.SetDatabaseDefaults();
                        arc.Closed = true;

                        Point2d arc_start = new Point2d(40, 25);

                        // Bulge tan(22.5°) is tan of a quarter of 90°, so the segment leaving that
                        // vertex is a counterclockwise quarter circle of radius _width. Here it
                        // runs from (40+w,25) to (40,25+w) around (40,25).
                        if (!_isClockWise)
                        {
                            Point2d arc_start_1 = arc_start;
                            Point2d arc_end_2 = arc_start_1 + new Vector2d(_width, 0);
                            Point2d arc_start_3 = arc_start_1 + new Vector2d(0, _width);

                            arc.AddVertexAt(0, arc_start_1, 0, 0, 0);
                            arc.AddVertexAt(1, arc_end_2, Math.Tan(22.5 * (Math.PI / 180) ), 0, 0);
                            arc.AddVertexAt(2, arc_start_3, 0, 0, 0);
                        }
                        else
                        {
                            // The bulge sits on the last vertex, so the closing segment from
                            // (40+w,25+w) back to (40,25) is the arc, centred on (40+w,25).
                            Point2d arc_start_1 = arc_start;
                            Point2d arc_end_2 = arc_start_1 + new Vector2d(_width, 0);
                            Point2d arc_start_3 = arc_end_2 + new Vector2d(0, _width);

                            arc.AddVertexAt(0, arc_start_1, 0, 0, 0);
                            arc.AddVertexAt(1, arc_end_2, 0, 0, 0);
                            arc.AddVertexAt(2, arc_start_3, Math.Tan(22.5 * (Math.PI / 180)), 0, 0);
                        }


                        // Layer 0 with colour index 0 (ByBlock) lets the solids take the block
                        // reference's layer and colour; the outline is added afterwards so it is
                        // excluded.
                        foreach (Entity ent in entities)
                        {
                            if (ent != null)
                            {
                                ent.Layer = "0";
                                ent.Color = Color.FromColorIndex(ColorMethod.ByAci, 0);
                            }
                        }

                        // The outline goes on the layer named by Layer_Handler.GetLayer, with
                        // colour 256 (ByLayer).
                        string layerName = Layer_Handler.GetLayer(acCurDb, "TELROLOR_DET_FEN_ACCESS");
                        arc.Layer = layerName;

                        
                        arc.Color = Color.FromColorIndex(ColorMethod.ByAci, 256);

                        entities.Add(arc);

                        // The null check skips a mirrored copy whose cast to Solid3d failed.
                        foreach (Entity ent in entities)
                        {
                            if (ent != null)
                            {
                                acBlkTblRec.AppendEntity(ent);
                                acTrans.AddNewlyCreatedDBObject(ent, true);
                            }
                        }
                    }
                }
                // Committed on both paths; only the new-block path has changes to save.
                acTrans.Commit();
            }
            return MyBlock;
        }

        public ObjectId Load_Lock_Definition(bool isXlock)
        {
            ObjectId MyBlock = ObjectId.Null;

            // Fixed folder from which lock drawings are loaded.
            string file = @"C:\ProgramData\Autodesk\ApplicationPlugins\TELVOTRO_Acad_Tool.bundle\Contents\Resources\Fencing";

            string name; 
                // Counterclockwise doors get the R drawings and clockwise doors the L drawings.
                if (isXlock)
                {
                    if (!_isClockWise)
                    {
                    name = @"L66-21-R-Axelent";
                }
                else
                {
                    name = @"L66-21-L-Axelent";
                }
            }
            else
            {
                if (!_isClockWise)
                {
                    name = @"XIT-R02-101-Axelent";
                }
                else
                {
                    name = @"XIT-L02-101-Axelent";
                }
            }
             
            // Full path is folder, backslash, name and ".dwg".
            FileInfo fileInfo = new FileInfo(file + @"\" + name + ".dwg");
            if (fileInfo != null)
            {
                MyBlock = Block_Handler.LoadBlockDefinition(fileInfo);
            }

            return MyBlock;
        }

        /// <summary>
        /// Width 1000, post height 1100, clockwise gives "D10-XXX150A_L1000_H1000"; equal
        /// parameters yield equal names, which is what lets Load_Door_Definition reuse a block.
        /// </summary>
        private string GetName()
        {
            string block_name = "D10-XXX150A";

            // Suffix for dynnamic block
            string door = _isClockWise ? "_L" : "_R";

            // Set width suffix
            string width_suffix = door + _width.ToString();

            // Suffix for dynnamic block
            string height = "_H" + (_post_height - 100).ToString();

            string suffix = width_suffix + height;

            return block_name + suffix;
        }
    }
}
