/*
 * Holds one compiled script clause as three read-only strings.
 */
namespace Compiler_Functions
{
    public class Clause
    {
        public string Verb { get; }
        public string Noun { get; }
        public string Argument { get; }

        public Clause(string verb, string noun, string argument)
        {
            Verb = verb;
            Noun = noun;
            Argument = argument;
        }

        public override string ToString()
        {
            // A null part prints as empty, so a clause with a null argument ends in a trailing
            // space.
            return $"{Verb} {Noun} {Argument}";
        }
    }
}
