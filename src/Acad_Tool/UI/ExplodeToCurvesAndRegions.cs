/*
 * Opens a DWG file into a side database, replaces each 3D solid in model space with the objects
 * its Explode call returns, and saves the result back over the same file. Other entities are left
 * as they are.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Block_Functions;
using System.IO;

namespace Acad_Tool
{
    internal class ExplodeToCurvesAndRegions
    {
        public void HandleCADFile(FileInfo file)
        {
            // The arguments ask for no default drawing contents and no attached document, since
            // the file is read in right after.
            using (var db = new Database(false, true))
            {
                try
                {
                    db.ReadDwgFile(file.FullName, FileShare.ReadWrite, allowCPConversion: false, password: "");
                }
                catch (System.Exception)
                {
                    throw;
                }

                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    BlockTable acBlkTbl = trans.GetObject(db.BlockTableId,OpenMode.ForRead) as BlockTable;
                    BlockTableRecord modelSpace = trans.GetObject(acBlkTbl[BlockTableRecord.ModelSpace],
                                                OpenMode.ForWrite) as BlockTableRecord;
                    List<Entity> entities = new List<Entity>(); 
                    foreach (ObjectId id in modelSpace)
                    {
                        // Circles, lines and regions are skipped by class name without opening
                        // them.
                        if(id.ObjectClass.DxfName == "CIRCLE")
                        {
                            continue;
                        }
                        if (id.ObjectClass.DxfName == "LINE")
                        {
                            continue;
                        }
                        if (id.ObjectClass.DxfName == "REGION")
                        {                          
                            continue;
                        }
                        Solid3d s = trans.GetObject(id, OpenMode.ForRead) as Solid3d;
                        if(s == null)
                        {
                            continue;
                        }

                        DBObjectCollection col = new DBObjectCollection();
                        // Explode fills col with new objects not yet in the database; the solid
                        // itself stays until it is erased below.
                        s.Explode(col);

                        // The solid was opened for read, so it has to be upgraded before Erase.
                        s.UpgradeOpen();
                        s.Erase();
                        foreach (DBObject dBObject in col)
                        {
                            Entity e = dBObject as Entity; 
                            entities.Add(e);
                        }
                    }
                    // Pieces are appended after the loop, since adding to modelSpace while
                    // enumerating it would change the collection being walked.
                    foreach (var ent in entities)
                    {
                        modelSpace.AppendEntity(ent);
                        trans.AddNewlyCreatedDBObject(ent, true);
                    }
                    trans.Commit();
                }
                
                // Overwrites the source file in the current DWG format.
                db.SaveAs(file.FullName, DwgVersion.Current); // save to another path if you need
            }
        }
        public void ResetHandler()
        {
        }
    }

}
