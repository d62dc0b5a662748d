using Autodesk.AutoCAD.DatabaseServices;
using Block_Functions;
using User_Functions;

namespace Copy_Nested
{
    public class Commands
    {
        // UNPACKCB: copy the nested blocks of each selected reference into its space, keeping the host
        public void cmd_copy_nested()
        {
            if (!User_Handler.TrySelectEntities("Please select blocks to unpack : ", out ObjectId[] ids) || ids == null)
            {
                return;
            }

            int count = 0;
            using (Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    if (id.ObjectClass.DxfName != "INSERT")
                    {
                        continue;
                    }

                    Block_Handler.explode_block_reference_to_owner(tr, id, false, true);
                    count++;
                }

                tr.Commit();
            }

            User_Handler.WriteLine($"{count} block(s) unpacked.");
        }
    }
}
