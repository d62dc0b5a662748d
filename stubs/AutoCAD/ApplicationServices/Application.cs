// Stand-in for AutoCAD's managed API (not Autodesk's code): Application (both namespaces), system variables, main window.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        private static readonly DocumentCollection documents = new DocumentCollection();
        private static readonly Windows.Window mainWindow = new Windows.Window();
        private static readonly AcadApplication acadApplication = new AcadApplication();

        public static DocumentCollection DocumentManager => documents;

        public static Windows.Window MainWindow => mainWindow;

        public static AcadApplication AcadApplication => acadApplication;

        // Only TILEMODE is kept: the working drawing's current space (1 model space, 0 a paper space layout).
        public static void SetSystemVariable(string name, object value)
        {
            var db = HostApplicationServices.WorkingDatabase;
            if (name.Equals("TILEMODE", StringComparison.OrdinalIgnoreCase) && db != null)
            {
                db.CurrentSpaceId = SpaceId(db, Convert.ToInt32(value) == 1 ? BlockTableRecord.ModelSpace : BlockTableRecord.PaperSpace);
            }
        }

        internal static ObjectId SpaceId(Database db, string spaceName)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var id = blocks[spaceName];
                tr.Commit();
                return id;
            }
        }

        // WPF does not exist under Mono: the window is shown through reflection, so only a caller that runs gets there.
        public static bool? ShowModalWindow(IntPtr owner, object formToShow)
        {
            return ShowModalWindow(formToShow);
        }

        public static bool? ShowModalWindow(object formToShow)
        {
            var show = formToShow.GetType().GetMethod("ShowDialog", Type.EmptyTypes);
            return (bool?)show.Invoke(formToShow, null);
        }
    }

    // Stand-in for the COM application object (AcadApplication) that callers reach through Application.
    public partial class AcadApplication
    {
        public void ZoomExtents()
        {
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => ApplicationServices.Application.DocumentManager;

        public static void SetSystemVariable(string name, object value)
        {
            ApplicationServices.Application.SetSystemVariable(name, value);
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public partial class Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }
}
