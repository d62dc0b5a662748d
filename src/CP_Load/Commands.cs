/*
 * Inserts a drawing from a saved folder at a picked point. The setting command checks that the
 * folder exists and saves it trimmed. CPLOAD builds the file path from that folder and a typed
 * name, and asks for the point only after the file is found.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;
using User_Functions;
using Settings = Acad_Tool.Properties.Settings;

namespace CP_Load
{
    public class Commands
    {
        // CPLOADSETTING: the folder of block drawings
        public void cmd_cp_load_setting()
        {
            if (!User_Handler.TryGetString("Please input the folder of block drawings : ", out string folder) || string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            if (!Directory.Exists(folder.Trim()))
            {
                User_Handler.WriteLine("Folder not found : " + folder);
                return;
            }

            Settings.Default.cp_load_folder = folder.Trim();
            Settings.Default.Save();
            User_Handler.WriteLine("CPLOAD folder : " + Settings.Default.cp_load_folder);
        }

        // CPLOAD: insert a drawing of that folder at a point
        public void cmd_cp_load()
        {
            string folder = Settings.Default.cp_load_folder;
            if (string.IsNullOrWhiteSpace(folder))
            {
                User_Handler.WriteLine("No folder set, run CPLOADSETTING first.");
                return;
            }

            if (!User_Handler.TryGetString("Please input the drawing name : ", out string name) || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            name = name.Trim();
            // The extension check ignores case: pump becomes pump.dwg, while PUMP.DWG stays as
            // typed.
            if (!name.EndsWith(".dwg", System.StringComparison.OrdinalIgnoreCase))
            {
                name += ".dwg";
            }

            // Path.Combine returns the second part alone when it is an absolute path, so such a
            // name bypasses the saved folder.
            FileInfo file = new FileInfo(Path.Combine(folder, name));
            if (!file.Exists)
            {
                User_Handler.WriteLine("Drawing not found : " + file.FullName);
                return;
            }

            if (!User_Handler.TryGetPoint("Please select the insertion point : ", out Point3d? point) || !point.HasValue)
            {
                return;
            }

            // A pure displacement from the origin, so the drawing is placed at the point with no
            // rotation and a scale of 1.
            Block_Handler.InsertBlock(file, HostApplicationServices.WorkingDatabase, Matrix3d.Displacement(point.Value.GetAsVector()));
        }
    }
}
