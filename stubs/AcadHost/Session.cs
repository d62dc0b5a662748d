// Runner standing in for AutoCAD's host program (not Autodesk's code): one session holding a drawing and running commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AcadHost
{
    // Does AutoCAD's part: holds one drawing as the active document, loads Acad_Tool.dll and runs typed commands.
    public partial class Session : IDisposable
    {
        private readonly StringBuilder output = new StringBuilder();
        private readonly Dictionary<string, CommandEntry> commands =
            new Dictionary<string, CommandEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Type, object> commandObjects = new Dictionary<Type, object>();
        private Func<string> nextLine = () => null;

        public Session(string drawingPath = null)
        {
            Hook();
            var folder = Path.GetDirectoryName(typeof(Session).Assembly.Location);
            BundleLinker.Link(Path.Combine(folder, BundleLinker.BundleName), Environment.CurrentDirectory);
            Document = drawingPath == null
                ? Application.DocumentManager.Add(null)
                : Application.DocumentManager.Open(drawingPath);
            LoadCommands(LoadPlugin(Path.Combine(folder, "Acad_Tool.dll")));
        }

        public Document Document { get; }

        public Database Database => Document.Database;

        public string Output => output.ToString();

        // Whether typed lines are copied into the output (the transcript); the console runner turns it off for a terminal.
        public bool EchoInput { get; set; } = true;

        // Where output also goes as it is written (the console runner).
        public TextWriter Live { get; set; }

        // Feeds the lines as typed input; when they run out, a pending prompt is cancelled. Returns the text written meanwhile.
        public string Run(params string[] lines)
        {
            var start = output.Length;
            var queue = new Queue<string>(lines);
            RunLoop(() => queue.Count > 0 ? queue.Dequeue() : null);
            return output.ToString(start, output.Length - start);
        }

        public void RunLoop(Func<string> input)
        {
            nextLine = input;
            try
            {
                while (true)
                {
                    Hook();
                    Write("\nCommand: ");
                    var line = ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    Execute(line.Trim());
                }
            }
            finally
            {
                nextLine = () => null;
            }
        }

        public void Dispose()
        {
            Document.CloseAndDiscard();
            if (Editor.Output == (Action<string>)Write)
            {
                Editor.Output = null;
                Editor.Input = null;
            }
        }

        private void Hook()
        {
            Editor.Input = ReadLine;
            Editor.Output = Write;
            if (Document != null)
            {
                Application.DocumentManager.MdiActiveDocument = Document;
            }
        }

        private string ReadLine()
        {
            var line = nextLine();
            if (line != null && EchoInput)
            {
                Write(line + "\n");
            }
            return line;
        }

        private void Write(string text)
        {
            output.Append(text);
            Live?.Write(text);
            Live?.Flush();
        }

        private void Execute(string line)
        {
            if (line.Length == 0)
            {
                return;
            }
            // In AutoCAD, a space at the command prompt ends the command name and the following
            // words answer its prompts. Here only SAVEAS and UCS read the rest of the line. LIST
            // and plugin commands are looked up by the whole line, so any trailing word makes them
            // unknown.
            var space = line.IndexOfAny(new[] { ' ', '\t' });
            var name = space < 0 ? line : line.Substring(0, space);
            var argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            var editor = Document.Editor;
            try
            {
                if (name.Equals("SAVEAS", StringComparison.OrdinalIgnoreCase))
                {
                    editor.SetImpliedSelection(new ObjectId[0]);
                    SaveAs(argument);
                }
                else if (name.Equals("UCS", StringComparison.OrdinalIgnoreCase))
                {
                    editor.CurrentUserCoordinateSystem = Ucs(argument);
                }
                else if (line.Equals("LIST", StringComparison.OrdinalIgnoreCase))
                {
                    editor.SetImpliedSelection(new ObjectId[0]);
                    Lister.List(Document);
                }
                else if (commands.TryGetValue(line, out CommandEntry command))
                {
                    if ((command.Flags & CommandFlags.UsePickSet) == 0)
                    {
                        editor.SetImpliedSelection(new ObjectId[0]);
                    }
                    var target = command.Method.IsStatic ? null : CommandObject(command.Method.DeclaringType);
                    command.Method.Invoke(target, null);
                }
                else
                {
                    Write("Unknown command \"" + line.ToUpperInvariant() + "\".  Press F1 for help.\n");
                }
            }
            catch (System.Exception e)
            {
                var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Write("\n; error: " + inner.Message + "\n");
            }
        }

        private void SaveAs(string path)
        {
            if (path.Length == 0)
            {
                var result = Document.Editor.GetString(new PromptStringOptions("\nSave drawing as: ") { AllowSpaces = true });
                if (result.Status != PromptStatus.OK || result.StringResult.Length == 0)
                {
                    return;
                }
                path = result.StringResult;
            }
            path = Path.GetFullPath(path.Trim('"'));
            Database.SaveAs(path, DwgVersion.Current);
            Write("Saved " + path + "\n");
        }

        // The host's UCS command: an origin, a point on +X and a point on the XY plane (+Y side); none for world.
        private static Matrix3d Ucs(string argument)
        {
            var words = argument.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return Matrix3d.Identity;
            }
            var points = new Point3d[3];
            for (int i = 0; i < points.Length; i++)
            {
                if (words.Length != points.Length || !Editor.TryParsePoint(words[i], out points[i]))
                {
                    throw new ArgumentException("UCS takes an origin, a point on +X and a point on the XY plane");
                }
            }
            var x = points[0].GetVectorTo(points[1]).GetNormal();
            var z = x.CrossProduct(points[0].GetVectorTo(points[2])).GetNormal();
            return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                points[0], x, z.CrossProduct(x), z);
        }

        // AutoCAD makes one object of a command class per document for its instance commands.
        private object CommandObject(Type type)
        {
            if (!commandObjects.TryGetValue(type, out object instance))
            {
                instance = Activator.CreateInstance(type);
                commandObjects[type] = instance;
            }
            return instance;
        }

        private static Assembly LoadPlugin(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(path);
        }

        // Commands of the [assembly: CommandClass] types, or of every type that loads when there is none.
        private void LoadCommands(Assembly plugin)
        {
            var types = plugin.GetCustomAttributes(typeof(CommandClassAttribute), false)
                .Cast<CommandClassAttribute>().Select(a => a.Type).ToArray();
            if (types.Length == 0)
            {
                try
                {
                    types = plugin.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
            }
            foreach (var type in types.OrderBy(t => t.MetadataToken))
            {
                MethodInfo[] methods;
                try
                {
                    methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                }
                catch (System.Exception e)
                {
                    Write("cannot read the commands of " + type.FullName + ": " + e.Message + "\n");
                    continue;
                }
                foreach (var method in methods.OrderBy(m => m.MetadataToken))
                {
                    foreach (CommandMethodAttribute attribute in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                    {
                        Register(attribute, method);
                    }
                }
            }
        }

        private void Register(CommandMethodAttribute attribute, MethodInfo method)
        {
            var name = attribute.GlobalName;
            if (commands.TryGetValue(name, out CommandEntry first))
            {
                Write("duplicate command " + name.ToUpperInvariant() + " (" + Describe(method) + ") ignored, keeping "
                    + Describe(first.Method) + "\n");
                return;
            }
            commands[name] = new CommandEntry(method, attribute.Flags);
        }

        private static string Describe(MethodInfo method)
        {
            return method.DeclaringType.FullName + "." + method.Name;
        }

        private sealed class CommandEntry
        {
            public CommandEntry(MethodInfo method, CommandFlags flags)
            {
                Method = method;
                Flags = flags;
            }

            public MethodInfo Method { get; }

            public CommandFlags Flags { get; }
        }
    }
}
