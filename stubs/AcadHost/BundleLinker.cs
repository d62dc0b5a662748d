// Runner standing in for AutoCAD's host program (not Autodesk's code): links the bundle under its Windows names.
using System.IO;
using System.Runtime.InteropServices;

namespace AcadHost
{
    // AutoCAD finds the bundle under C:\ProgramData\Autodesk\ApplicationPlugins\. On Linux such a path is a plain
    // file name (backslashes included) in the working folder, so each bundle file is linked there under that name,
    // and also as <Windows folder name>/<file> for paths built with Path.Combine.
    internal static class BundleLinker
    {
        public const string BundleName = "TELVOTRO_Acad_Tool.bundle";
        private const string WindowsRoot = @"C:\ProgramData\Autodesk\ApplicationPlugins\" + BundleName;

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlink(string path);

        public static void Link(string bundleFolder, string workFolder)
        {
            if (Path.DirectorySeparatorChar != '/' || !Directory.Exists(bundleFolder))
            {
                return;
            }
            bundleFolder = Path.GetFullPath(bundleFolder);
            foreach (var file in Directory.GetFiles(bundleFolder, "*", SearchOption.AllDirectories))
            {
                var windowsPath = WindowsRoot + "\\" + file.Substring(bundleFolder.Length + 1).Replace('/', '\\');
                LinkFile(file, Path.Combine(workFolder, windowsPath));
                var windowsFolder = Path.Combine(workFolder, windowsPath.Substring(0, windowsPath.LastIndexOf('\\')));
                Directory.CreateDirectory(windowsFolder);
                LinkFile(file, Path.Combine(windowsFolder, Path.GetFileName(file)));
            }
        }

        private static void LinkFile(string target, string link)
        {
            unlink(link);
            if (symlink(target, link) != 0)
            {
                File.Copy(target, link, true);
            }
        }
    }
}
