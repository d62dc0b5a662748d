namespace CB_Bottom_Cover
{
    public class Commands
    {
        // CPBC: bottom covers under the selected conveyors
        public void cmd_cpbc()
        {
            new Acad_Tool.Program().cmdCover();
        }
    }
}
