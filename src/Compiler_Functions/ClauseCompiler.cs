using System;
using System.Collections.Generic;

namespace Compiler_Functions
{
    // One clause a line: VERB NOUN argument. Verbs and nouns are case-insensitive.
    public class ClauseCompiler
    {
        private readonly List<Tuple<string, string>> _clauses = new List<Tuple<string, string>>();

        // noun null: the clause takes any noun (e.g. SET <TAG> <value>)
        public void AddClause(string verb, string noun)
        {
            // Clauses are stored in upper case to match the upper-cased script tokens.
            _clauses.Add(Tuple.Create(verb.ToUpperInvariant(), noun?.ToUpperInvariant()));
        }

        public bool TryCompile(string script, out List<Clause> clauses, out string error)
        {
            clauses = new List<Clause>();
            error = null;
            // All three line-ending styles split lines. A null script compiles to no clauses.
            string[] lines = (script ?? "").Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                // A limit of 3 keeps spaces inside the argument, so "SET TAG A B" gives the
                // argument "A B".
                string[] parts = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                // Compiling stops at the first bad line, leaving clauses with only the earlier
                // lines. Reported line numbers are 1-based and count blank lines.
                if (parts.Length < 3 || parts[2].Trim().Length == 0)
                {
                    error = $"Line {i + 1}: expected VERB NOUN argument : {line}";
                    return false;
                }

                string verb = parts[0].ToUpperInvariant();
                string noun = parts[1].ToUpperInvariant();
                // The verb must match exactly. A clause registered with a null noun accepts any
                // noun.
                if (!_clauses.Exists(c => c.Item1 == verb && (c.Item2 == null || c.Item2 == noun)))
                {
                    error = $"Line {i + 1}: unknown clause {verb} {noun}";
                    return false;
                }

                clauses.Add(new Clause(verb, noun, parts[2].Trim()));
            }

            return true;
        }
    }
}
