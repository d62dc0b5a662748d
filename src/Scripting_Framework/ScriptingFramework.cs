/*
 * Compiles a script with the given compiler and passes every clause, in order, to a processor for
 * each target document, locking each document while its clauses run.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Compiler_Functions;
using User_Functions;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Scripting_Framework
{
    public static class ScriptingFramework
    {
        // true: run on the active document only; false: on every open document
        public static bool ExecuteOnlyOnCurrentDocument { get; set; } = true;

        public static bool ExecuteScript(ClauseCompiler compiler, IClauseProcessor processor, string script)
        {
            // A compile error is printed and no clause runs.
            if (!compiler.TryCompile(script, out List<Clause> clauses, out string error))
            {
                User_Handler.WriteLine(error);
                return false;
            }

            List<Document> documents = new List<Document>();
            if (ExecuteOnlyOnCurrentDocument)
            {
                documents.Add(Application.DocumentManager.MdiActiveDocument);
            }
            else
            {
                foreach (Document doc in Application.DocumentManager)
                {
                    documents.Add(doc);
                }
            }

            foreach (Document doc in documents)
            {
                // The lock is needed to change a document's database from outside that document's
                // own command, as when acting on several open documents.
                using (doc.LockDocument())
                {
                    foreach (Clause clause in clauses)
                    {
                        try
                        {
                            processor.Process(doc.Database, clause);
                        }
                        catch (System.Exception e)
                        {
                            User_Handler.WriteLine($"{clause} : {e.Message}");
                            // The first failing clause ends the whole run with false; nothing here
                            // undoes clauses already applied, including those in earlier
                            // documents.
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }
}
