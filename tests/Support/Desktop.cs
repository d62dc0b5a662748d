/*
 * Writes a named file into a temporary folder and points the desktop variable there, so commands
 * reading desktop files find it; Dispose deletes only that file.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Acad_Tool.Tests
{
    // A file on the desktop the jobs read (Environment.SpecialFolder.Desktop follows XDG_DESKTOP_DIR under Mono).
    public sealed class Desktop : IDisposable
    {
        private readonly string path;

        public Desktop(string name, string content)
        {
            string folder = Path.Combine(Path.GetTempPath(), "acad_tool_desktop");
            Directory.CreateDirectory(folder);
            // The variable is process-wide, hence the assembly attribute that turns off parallel
            // tests.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", folder);
            path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
        }

        public void Dispose()
        {
            File.Delete(path);
        }
    }
}
