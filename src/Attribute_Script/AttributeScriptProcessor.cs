/*
 * Applies SET clauses from a script to a fixed list of block references and counts each attribute
 * actually written.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Block_Functions;
using Compiler_Functions;
using Scripting_Framework;

namespace Attribute_Script
{
    // SET <TAG> <value>: sets the attribute on the given blocks
    public class AttributeScriptProcessor : IClauseProcessor
    {
        private readonly List<ObjectId> _blocks;

        /// <summary>
        /// Accumulates over every Process call and is never reset.
        /// </summary>
        public int Count { get; private set; }

        public AttributeScriptProcessor(List<ObjectId> blocks)
        {
            _blocks = blocks;
        }

        public void Process(Database db, Clause clause)
        {
            if (clause.Verb != "SET") return;

            foreach (ObjectId id in _blocks)
            {
                // Blocks from a database other than the one being processed are skipped. A block
                // without the tag fails TrySetAttribute and is not counted.
                if (id.Database == db && Attribute_Handler.TrySetAttribute(id, clause.Noun, clause.Argument))
                {
                    Count++;
                }
            }
        }
    }
}
