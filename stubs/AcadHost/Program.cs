// Runner standing in for AutoCAD's host program (not Autodesk's code): console entry point.
using System;

namespace AcadHost
{
    // The runner: `AcadHost.exe [drawing]`, commands and prompt answers on stdin, one a line.
    public static class Program
    {
        public static int Main(string[] args)
        {
            using (var session = new Session(args.Length > 0 ? args[0] : null))
            {
                Console.Write(session.Output);
                session.EchoInput = Console.IsInputRedirected;
                session.Live = Console.Out;
                session.RunLoop(Console.In.ReadLine);
                Console.WriteLine();
            }
            return 0;
        }
    }
}
