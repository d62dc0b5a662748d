/*
 * Flips and swaps block references using choices saved in the application settings. The two
 * setting commands prompt for and save an axis or a pair of block names. BLOCKFLIP and BLOCKSWAP
 * read these back and stop with a message until valid values are saved. Flipping changes all
 * references in one transaction, while swapping works through helper calls for each reference.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Acad_Tool;
using Block_Functions;
using Layer_Functions;
using User_Functions;
using Settings = Acad_Tool.Properties.Settings;

namespace Block_Flip
{
    public class Commands
    {
        // BLOCKFLIPSETTING: the local axis to flip about
        public void cmdBlockFlipSetting()
        {
            HashSet<string> axes = new HashSet<string> { "X", "Y", "Z" };
            // A stored value other than X, Y or Z, such as an empty one, falls back to Z as the
            // keyword default.
            string current = axes.Contains(Settings.Default.block_flip_axis) ? Settings.Default.block_flip_axis : "Z";
            if (!User_Handler.TryGetKeywords("Please input the flip axis", axes, current, out string axis))
            {
                return;
            }

            Settings.Default.block_flip_axis = axis;
            Settings.Default.Save();
            User_Handler.WriteLine("BLOCKFLIP axis : " + axis);
        }

        // BLOCKFLIP: rotate each selected reference 180 degrees about its local axis through its insertion point
        public void cmdBlockFlip()
        {
            string axis = Settings.Default.block_flip_axis;
            // The saved value is read back as plain text, so it is checked again here.
            if (axis != "X" && axis != "Y" && axis != "Z")
            {
                User_Handler.WriteLine("No flip axis set, run BLOCKFLIPSETTING first.");
                return;
            }

            if (!User_Handler.TrySelectEntities("Please select blocks to flip : ", out ObjectId[] ids) || ids == null)
            {
                return;
            }

            int count = 0;
            using (Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    // Entities in the selection that are not blocks become null through the as
                    // cast and are skipped.
                    BlockReference br = tr.GetObject(id, OpenMode.ForWrite) as BlockReference;
                    if (br == null)
                    {
                        continue;
                    }

                    // The axes come from the reference's own transform, so the flip is about the
                    // block's local axis, not the world axis.
                    CoordinateSystem3d cs = br.BlockTransform.CoordinateSystem3d;
                    Vector3d direction = axis == "X" ? cs.Xaxis : axis == "Y" ? cs.Yaxis : cs.Zaxis;
                    // A half turn about local X reverses the local Y and Z axes. About Z it adds
                    // 180 degrees to the rotation, so 30 becomes 210.
                    br.TransformBy(Matrix3d.Rotation(Math.PI, direction, br.Position));
                    count++;
                }

                tr.Commit();
            }

            User_Handler.WriteLine($"{count} block(s) flipped about {axis}.");
        }

        // BLOCKSWAPSETTING: the two block names to swap
        public void cmdBlockSwapSetting()
        {
            if (!User_Handler.TryGetString("Please input the first block name : ", out string first) || string.IsNullOrWhiteSpace(first))
            {
                return;
            }

            if (!User_Handler.TryGetString("Please input the second block name : ", out string second) || string.IsNullOrWhiteSpace(second))
            {
                return;
            }

            // Names are stored trimmed but are not checked against the block table. A missing
            // definition is reported only when BLOCKSWAP runs.
            Settings.Default.block_swap_first = first.Trim();
            Settings.Default.block_swap_second = second.Trim();
            Settings.Default.Save();
            User_Handler.WriteLine($"BLOCKSWAP : {first.Trim()} <-> {second.Trim()}");
        }

        // BLOCKSWAP: references of either name replaced by the other, keeping transform, layer and attribute values
        public void cmdBlockSwap()
        {
            string first = Settings.Default.block_swap_first;
            string second = Settings.Default.block_swap_second;
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                User_Handler.WriteLine("No block names set, run BLOCKSWAPSETTING first.");
                return;
            }

            if (!User_Handler.TrySelectEntities("Please select blocks to swap : ", out ObjectId[] ids) || ids == null)
            {
                return;
            }

            Database db = HostApplicationServices.WorkingDatabase;
            int count = 0;
            // The ids are fixed by the selection, so new references created here are never visited
            // and cannot be swapped back in the same run.
            foreach (ObjectId id in ids)
            {
                if (id.ObjectClass.DxfName != "INSERT")
                {
                    continue;
                }

                string name = Block_Handler.GetBlockName(id, true);
                // A reference named first becomes second, and one named second becomes first. Any
                // other name is left alone.
                string other = name == first ? second : name == second ? first : null;
                if (other == null)
                {
                    continue;
                }

                ObjectId definition = Block_Handler.GetBlockDefinition(other);
                if (definition == ObjectId.Null)
                {
                    User_Handler.WriteLine("Block definition not found : " + other);
                    continue;
                }

                ObjectId swapped = Block_Handler.InsertBlockReference(definition, Block_Handler.GetTransformationMatrix(id).Value);
                Layer_Handler.SetLayer(swapped, Layer_Handler.GetLayer(db, id));
                // SyncDynamicBlockProps reads the old reference, so it must run before
                // EraseBlockReference removes it.
                bgFunction.SyncDynamicBlockProps(id, swapped);
                Block_Handler.EraseBlockReference(id);
                count++;
            }

            User_Handler.WriteLine($"{count} block(s) swapped.");
        }
    }
}
