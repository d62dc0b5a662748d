/*
 * Contract for acting on one compiled script clause against one drawing database.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Compiler_Functions;

namespace Scripting_Framework
{
    public interface IClauseProcessor
    {
        void Process(Database db, Clause clause);
    }
}
