/*
 * Defines two named lock values, XLOCK and XIT_PANIC, as static instances with a protected
 * constructor. Each one converts to its name through ToString or implicitly to string, so it can
 * be passed wherever a string is expected.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;


namespace Acad_Tool
{
    public class Lock_T
    {
        public static Lock_T XLOCK { get; } = new Lock_T("XLOCK");
        public static Lock_T XIT_PANIC { get; } = new Lock_T("XIT_PANIC");
        protected readonly string Name;
        protected Lock_T(string name)
        {
            Name = name;
        }
        public override string ToString()
        {
            return Name;
        }
        public static implicit operator string(Lock_T @enum)
        {
            return @enum.Name;
        }
    }
}
