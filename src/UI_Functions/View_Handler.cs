/*
 * Turns the active tiled viewport to look along +Z, so the view is from above. The viewport table
 * record is changed in a transaction, then the editor reloads its viewports from that record.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace UI_Functions
{
    public static class View_Handler
    {
        public static void SetViewTop(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ViewportTable vt = (ViewportTable)tr.GetObject(db.ViewportTableId, OpenMode.ForRead);
                ViewportTableRecord active = (ViewportTableRecord)tr.GetObject(vt["*Active"], OpenMode.ForWrite);
                active.ViewDirection = Vector3d.ZAxis;
                tr.Commit();
            }
            // The change was made only to the database record, so the on-screen viewports are
            // refreshed from it here.
            Application.DocumentManager.MdiActiveDocument.Editor.UpdateTiledViewportsFromDatabase();
        }
    }
}
