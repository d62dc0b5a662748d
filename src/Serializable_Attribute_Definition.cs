/*
 * Captures attribute definitions from a drawing into plain public fields that XML can hold, and
 * rebuilds AutoCAD AttributeDefinition objects from them in the working database. addAttribute
 * copies one definition's properties into a new instance appended to attlist, storing its position
 * relative to a base point and the ACI color of its layer. ReconstructAttribute turns a single
 * instance back into an AttributeDefinition, creating the layer with the stored color when the
 * working database lacks it. Each method opens and commits its own transaction on
 * HostApplicationServices.WorkingDatabase.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;


namespace Acad_Tool
{
    [Serializable()]
    public class Serializable_Attribute_Definition
    {
        public string layer;
        /// <summary>
        /// X, Y and Z offsets from the base point given to addAttribute; e.g. an attribute at (105,
        /// 20, 0) with base (100, 0, 0) stores {5, 20, 0}.
        /// </summary>
        public double[] position = new double[3];
        public double height;
        public bool isconstant;
        public double rotation;
        public string tag;
        public string text_style;
        public double width_factor;

        /// <summary>
        /// ACI index of the attribute's layer, not of the attribute itself; it is used only when
        /// ReconstructAttribute must create a missing layer.
        /// </summary>
        public short layer_color; //layercolor number

        /// <summary>
        /// An instance can act as a container: addAttribute fills this list with new child
        /// instances and leaves the container's own fields unset.
        /// </summary>
        public List<Serializable_Attribute_Definition> attlist = new List<Serializable_Attribute_Definition>();
        public Serializable_Attribute_Definition()
        {

        }

        /// <summary>
        /// The layer is looked up by name in the working database, not in the database att belongs
        /// to.
        /// </summary>
        public void addAttribute(AttributeDefinition att, Point3d basePt)
        {
            Serializable_Attribute_Definition temp = new Serializable_Attribute_Definition();

            temp.layer = att.Layer;
            temp.position[0] = att.Position.X - basePt.X;
            temp.position[1] = att.Position.Y - basePt.Y;
            temp.position[2] = att.Position.Z - basePt.Z;
            temp.height = att.Height;
            temp.isconstant = att.Constant;
            temp.rotation = att.Rotation;
            temp.text_style = att.TextStyleName;
            temp.tag = att.Tag;
            temp.width_factor = att.WidthFactor;

            Database acCurDb = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = acCurDb.TransactionManager.StartTransaction())
            {
                LayerTable acLyrTbl;
                acLyrTbl = tr.GetObject(acCurDb.LayerTableId, OpenMode.ForRead) as LayerTable;
               

                LayerTableRecord LyrTblRec;
                LyrTblRec = tr.GetObject(acLyrTbl[att.Layer], OpenMode.ForRead) as LayerTableRecord;
                // Only the index is kept, so a layer colored by true color or color book comes
                // back as whatever ColorIndex reports.
                temp.layer_color = LyrTblRec.Color.ColorIndex;
                tr.Commit();
            }

            attlist.Add(temp);
        }

        /// <summary>
        /// Rebuilds from this instance's own fields only; attlist is not read.
        /// </summary>
        public AttributeDefinition ReconstructAttribute()
        {

                AttributeDefinition temp = new AttributeDefinition();

                temp.Height = height;
                // The stored offsets are used as they are, so the result stays relative to the
                // capture base point until the caller moves it.
                temp.Position = new Point3d(position[0], position[1], position[2]);
                temp.Constant = isconstant;
                temp.Rotation = rotation;

                temp.Tag = tag;
                temp.WidthFactor = width_factor;


                Database acCurDb = HostApplicationServices.WorkingDatabase;
                using (Transaction tr = acCurDb.TransactionManager.StartTransaction())
                {
                    LayerTable acLyrTbl;
                    acLyrTbl = tr.GetObject(acCurDb.LayerTableId,
                                                    OpenMode.ForRead) as LayerTable;

                    // A missing layer is created here so that setting temp.Layer below refers to a
                    // layer that exists.
                    if (!acLyrTbl.Has(layer)) //if the target layer is not found
                    {
                        LayerTableRecord LayerTblRec = new LayerTableRecord();
                      
                        LayerTblRec.Name = layer;//设置图层名
                        LayerTblRec.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, layer_color);
                        // The table was opened ForRead, so it must be upgraded before Add.
                        acLyrTbl.UpgradeOpen();
                        ObjectId LayerId = acLyrTbl.Add(LayerTblRec); //把图层加入图层表
                        // Registering the record with the transaction makes the commit below keep
                        // it.
                        tr.AddNewlyCreatedDBObject(LayerTblRec, true);// 写图层表  
                    }

                    temp.Layer = layer;

                    TextStyleTable acTextStyleTbl;
                    acTextStyleTbl = tr.GetObject(acCurDb.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;

                    // When the style is missing, TextStyleId keeps the value a new
                    // AttributeDefinition starts with.
                    if (acTextStyleTbl.Has(text_style))
                    {
                        temp.TextStyleId = acTextStyleTbl[text_style];
                    }

                    tr.Commit();
                }

            
            // The returned object belongs to no database; the caller must append it.
            return temp;
        }
    }
}
