// Stand-in for AutoCAD's managed API (not Autodesk's code): Internal.Utils (pick-first selection, wildcard match).
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Internal
{
    public static partial class Utils
    {
        // Leaves the objects selected (the pick-first set that SelectImplied reads).
        public static void SelectObjects(ObjectId[] ids)
        {
            Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(ids);
        }

        // AutoCAD wildcards: comma-separated patterns, * ? # @ . [..] [~..], a leading ~ negates, ` escapes.
        public static bool WcMatchEx(string text, string pattern, bool ignoreCase)
        {
            text = text ?? "";
            var options = ignoreCase ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.CultureInvariant;
            return SplitPatterns(pattern).Any(p =>
            {
                var negate = p.StartsWith("~") && p.Length > 1;
                var matched = Regex.IsMatch(text, ToRegex(negate ? p.Substring(1) : p), options);
                return negate ? !matched : matched;
            });
        }

        private static string[] SplitPatterns(string pattern)
        {
            var parts = new System.Collections.Generic.List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '`' && i + 1 < pattern.Length)
                {
                    current.Append(pattern[i]).Append(pattern[++i]);
                }
                else if (pattern[i] == ',')
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(pattern[i]);
                }
            }
            parts.Add(current.ToString());
            return parts.ToArray();
        }

        private static string ToRegex(string pattern)
        {
            var regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                var c = pattern[i];
                switch (c)
                {
                    case '`':
                        regex.Append(i + 1 < pattern.Length ? Regex.Escape(pattern[++i].ToString()) : "`");
                        break;
                    case '*':
                        regex.Append(".*");
                        break;
                    case '?':
                        regex.Append('.');
                        break;
                    case '#':
                        regex.Append("[0-9]");
                        break;
                    case '@':
                        regex.Append("[A-Za-z]");
                        break;
                    case '.':
                        regex.Append("[^A-Za-z0-9]");
                        break;
                    case '[':
                        var end = pattern.IndexOf(']', i + 1);
                        if (end < 0)
                        {
                            regex.Append(@"\[");
                            break;
                        }
                        var set = pattern.Substring(i + 1, end - i - 1);
                        var negated = set.StartsWith("~");
                        if (negated)
                        {
                            set = set.Substring(1);
                        }
                        regex.Append('[').Append(negated ? "^" : "").Append(set.Replace(@"\", @"\\").Replace("^", @"\^")).Append(']');
                        i = end;
                        break;
                    default:
                        regex.Append(Regex.Escape(c.ToString()));
                        break;
                }
            }
            return regex.Append('$').ToString();
        }
    }
}
