/*
 * Builds the layer-script compiler, registering the verbs SHOW and HIDE, each with the noun LAYER.
 */
using Compiler_Functions;

namespace Layer_Script
{
    public static class CompilerSettings
    {
        public static ClauseCompiler SetupCompiler()
        {
            ClauseCompiler compiler = new ClauseCompiler();
            compiler.AddClause("SHOW", "LAYER");
            compiler.AddClause("HIDE", "LAYER");
            return compiler;
        }
    }
}
