/*
 * Lets the user select objects in the active drawing and sets, in one transaction, the height of
 * every attribute with a given tag on each selected block reference. It can also change the
 * matching attribute definitions in that block's definition. A failed selection is reported
 * through GeneralErrorHandler, which, like InputErrorHandler, only writes text to the active
 * document's command line.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Acad_Tool
{
    public class AttRefUpdater
    {
        /// <summary>
        /// name is compared with each tag by exact, case-sensitive string equality, so "speed" does
        /// not match a SPEED tag; height is an int assigned to the double Height, so fractional
        /// heights cannot be given.
        /// </summary>
        public void UpdateAttRef(string name, int height, bool isupdate=true)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptSelectionOptions opts = new PromptSelectionOptions();
            // Default options put no filter on entity types, so non-block entities can be picked
            // and are skipped inside the loop.
            PromptSelectionResult res = ed.GetSelection(opts);
            if (res.Status != PromptStatus.OK)
            {
                GeneralErrorHandler(@"Selection Not Valid");
            }
            else
            {
                
                ObjectId[] ids = res.Value.GetObjectIds();
                // All edits share this one transaction, committed after the loop; if an exception
                // escapes before Commit, disposing the transaction discards every change to every
                // selected block.
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        //Check is Object is block
                        if (id.ObjectClass.DxfName == "INSERT")
                        {
                            // Opened for read, and only matching attributes are upgraded to write,
                            // so blocks without the tag are never opened for write.
                            BlockReference selBlk = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            foreach (ObjectId item in selBlk.AttributeCollection)
                            {
                                //Iterate through the attribute collections.
                                var attRef = tr.GetObject(item, OpenMode.ForRead) as AttributeReference;

                                if (attRef.Tag == name)
                                {
                                    attRef.UpgradeOpen();
                                    //Set Height
                                    attRef.Height = height;
                                    // Only AttributeDefinition entities in the block definition
                                    // change here; other references of the same block keep their
                                    // attribute heights unless they were also selected. If several
                                    // attributes on one reference share the tag, this scan runs
                                    // once per match.
                                    if (isupdate)
                                    {
                                        //this is to update the attribute defeinition
                                        //possibly this doesn't work when there is multiple attribute reference for 
                                        //single attribute definition
                                        BlockTableRecord blkTable = tr.GetObject(selBlk.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                                        foreach (ObjectId attDefID in blkTable)
                                        {
                                            var attDef = tr.GetObject(attDefID, OpenMode.ForRead) as AttributeDefinition;
                                            if (attDef != null)
                                            {
                                                if (attDef.Tag == name)
                                                {
                                                    attDef.UpgradeOpen();
                                                    attDef.Height = height;
                                                }

                                            }
                                        }
                                    }
                                }
                                
                            }
                            // Printed for every selected block reference, whether or not it had a
                            // matching tag.
                            ed.WriteMessage("\n" + selBlk.Name);
                        }
                    }
                    tr.Commit();
                }
            }
       
        }

        //Handles trivial input errors
        public void InputErrorHandler(string message)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // These two hint lines are printed before the message, whatever the message is.
            ed.WriteMessage("Text height needs to be integer\n");
            ed.WriteMessage("Text name needs to be alphanumeric value\n");
            ed.WriteMessage("Error : " + message + "\n");
        }

        //General errors handling, used when it fails to select multiple objects, etc..
        public void GeneralErrorHandler(string message)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            ed.WriteMessage("Error : " + message + "\n");
        }
    }
}
