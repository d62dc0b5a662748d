// Stand-in for AutoCAD's managed API (not Autodesk's code): HostApplicationServices (the working database).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }
}
