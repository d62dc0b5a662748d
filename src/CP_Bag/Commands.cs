/*
 * Places mapped drawings over selected block references. The setting command checks and saves a
 * folder. CPBAG maps each selected block's name through CB_Volume_Name_Mapper to a drawing base
 * name, inserts that drawing from the folder with the block's transformation matrix, and copies
 * the block's layer onto it. The selected block stays in place, and each missing mapping or file
 * is reported and skipped.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Acad_Tool;
using Block_Functions;
using Layer_Functions;
using User_Functions;
using Settings = Acad_Tool.Properties.Settings;

namespace CP_Bag
{
    public class Commands
    {
        // CPBAGSETTING: the folder of BAG-BOX volume drawings
        public void cmd_cpbagsetting()
        {
            if (!User_Handler.TryGetString("Please input the folder of BAG-BOX drawings : ", out string folder) || string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            // The folder must exist when it is saved, but CPBAG does not check it again, so a
            // folder removed later shows up as missing files.
            if (!Directory.Exists(folder.Trim()))
            {
                User_Handler.WriteLine("Folder not found : " + folder);
                return;
            }

            Settings.Default.cp_bag_folder = folder.Trim();
            Settings.Default.Save();
            User_Handler.WriteLine("CPBAG folder : " + Settings.Default.cp_bag_folder);
        }

        // CPBAG: the mapped BAG-BOX volume on each selected Crisbag block
        public void cmd_cpbag()
        {
            string folder = Settings.Default.cp_bag_folder;
            if (string.IsNullOrWhiteSpace(folder))
            {
                User_Handler.WriteLine("No folder set, run CPBAGSETTING first.");
                return;
            }

            if (!User_Handler.TrySelectEntities("Please select Crisbag elements : ", out ObjectId[] ids) || ids == null)
            {
                return;
            }

            // The map is built once per run, not once per block.
            Dictionary<string, string> mapper = CB_Volume_Name_Mapper.getMapperDict();
            Database db = HostApplicationServices.WorkingDatabase;
            int count = 0;
            foreach (ObjectId id in ids)
            {
                // Entities that are not blocks are skipped before their names are read.
                if (id.ObjectClass.DxfName != "INSERT")
                {
                    continue;
                }

                string name = Block_Handler.GetBlockName(id, true);
                if (!mapper.TryGetValue(name, out string volume))
                {
                    User_Handler.WriteLine("No BAG-BOX for " + name);
                    continue;
                }

                // A block mapped to V12 is looked for as V12.dwg inside the saved folder.
                FileInfo file = new FileInfo(Path.Combine(folder, volume + ".dwg"));
                if (!file.Exists)
                {
                    User_Handler.WriteLine("Drawing not found : " + file.FullName);
                    continue;
                }

                ObjectId bag = Block_Handler.InsertBlock(file, db, Block_Handler.GetTransformationMatrix(id).Value);
                Layer_Handler.SetLayer(bag, Layer_Handler.GetLayer(db, id));
                count++;
            }

            User_Handler.WriteLine($"{count} BAG-BOX volume(s) inserted.");
        }
    }
}
