using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace Acad_Tool
{
#pragma warning disable CA1416
    /// <summary>
    /// Converts a config file of lines "command option=value" into one joined setting string, and
    /// converts that string back into a nested dictionary.
    /// </summary>
    class Configuration_Parser
    {
        private string comment_string = "//";
        /// <summary>
        /// Matches strings made only of ASCII letters, digits and '-', including the empty string.
        /// Names must match it, and delimiter and separator chars must not.
        /// </summary>
        private Regex legalmatch = new Regex(@"^[a-zA-Z0-9-]*$");
        private char delimiter,
                     inner_separator,
                     outer_separator;
        private List<string> legal_commands = new List<string>();
        private List<string> legal_options = new List<string>();
        public Configuration_Parser() 
        {
            inner_separator = ',';
            outer_separator = ':';
            delimiter = '=';

            legal_commands.Add("prefix");
            legal_commands.Add("map-name-to-prefix");
            legal_options.Add("bravito-conveyor");
            legal_options.Add("bravito-curve");
            legal_options.Add("bravito-vsu");
            legal_options.Add("bravito-vmu");
        }
        /// <summary>
        /// Set the delimiter char
        /// The delimiter is not allowed to be a-z or a digit
        /// </summary>
        /// <param name="c"></param>
        /// <exception cref="ArgumentException"></exception>
        public void SetDelimiter(char c)
        {
            // Any char that matches, including '-', is rejected so the delimiter can never appear
            // inside a command or option name.
            if (legalmatch.IsMatch(c.ToString()))
            {
                throw new ArgumentException();
            }
            else
            {
                delimiter = c;
            }
        }
        /// <summary>
        /// Set inner and outter separator for parse and format string
        /// Separators are not allowed to be a-z, or a digit, or the same
        /// </summary>
        /// <param name="inner_s"></param>
        /// <param name="outer_s"></param>
        /// <exception cref="ArgumentException"></exception>
        public void SetSeparator(char inner_s, char outer_s)
        {
            string chars = inner_s.ToString() + outer_s.ToString();
            if (chars.Any(ch => legalmatch.IsMatch(ch.ToString())))
            {
                throw new ArgumentException();
            }
            // Equal separators would make Parse_Setting_String unable to tell entries apart from
            // fields.
            if (inner_s == outer_s)
            {
                throw new ArgumentException();
            }
             inner_separator = inner_s;
             outer_separator = outer_s;
        }
        /// <summary>
        /// Every rejected input is raised as ArgumentNullException, with the reason in its message.
        /// Blank lines and lines starting with the comment string are skipped.
        /// </summary>
        public string Parse_File(FileInfo f)
        {
            string output = null;
             //First check if the config file is here
            if (!f.Exists)
            {
                throw new ArgumentNullException("\nConfig file missing, Action aborted.");
            }
            using (StreamReader reader = f.OpenText())
            {
                string l;
                while ((l = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(l.Trim()))  //If the line is empty
                    {
                        continue;
                    }
                    if (l.Trim().StartsWith(comment_string))
                    {
                       continue; 
                    } //skip the comment out
                    //Once we get a valid line:
                    l = l.Trim();  //remove leading and tailing white space
                    // Example: "prefix bravito-curve = AB" splits into "prefix bravito-curve " and
                    // " AB". The left part split on a space gives the command and the option. Text
                    // after a second delimiter is dropped.
                    string[] option_value = l.Split(delimiter);
                    string[] cm_op = option_value[0].Split(' ');
                    if (option_value.Length < 2 || cm_op.Length < 2)
                    {
                        throw new ArgumentNullException("\nInvalid line in Configuration file");
                    }
                    string command = cm_op[0].Trim(),
                           option = cm_op[1].Trim(),
                           value = option_value[1].Trim();
               
                    // A value holding either separator would break the split in
                    // Parse_Setting_String, so it is refused here.
                    if (!legalmatch.IsMatch(command) || !legalmatch.IsMatch(option) || value.IndexOfAny(new[] { inner_separator, outer_separator }) >= 0)
                    {
                        throw new ArgumentNullException("\nInvalid Character in Configuration file");
                    }
                    if (string.IsNullOrEmpty(command))
                    {
                        throw new ArgumentNullException("\nOption cannot be null in Configuration file");
                    }
                    // With the default separators, this gives "prefix,bravito-curve,AB", and
                    // entries are joined as "...,AB:prefix,bravito-vsu,XY".
                    string so_far = command + inner_separator + option + inner_separator + value;
                    output = output == null? so_far : output + outer_separator + so_far;
                }
            }
            // Null when the file holds no setting lines.
            return output;
        }
        /// <summary>
        /// Call this method to parse the setting string into a three-layer dictionary
        /// First layer is stored command
        /// Second layer is stored options
        /// Third layer is stored Values
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public Dictionary<string, Dictionary<string, string>> Parse_Setting_String(string settings)
        {
            var dict = new Dictionary<string, Dictionary<string, string>>();
            // Needs the same separators that built the string. Each entry must have at least three
            // fields, or arr[2] throws.
            string[] settingPerLine = settings.Split(outer_separator);
            foreach (var line in settingPerLine)
            {
                string[] arr = line.Split(inner_separator);
                string c = arr[0],
                       o = arr[1],
                       v = arr[2];
                if (!dict.Keys.Contains(c))
                {
                   dict.Add(c, new Dictionary<string, string>() { { o, v} });
                }
                else
                {
                    if (!dict[c].Keys.Contains(o))
                    {
                        dict[c].Add(o, v);

                    }else
                    {
                        // A repeated command and option pair is overwritten, so the last line of
                        // the file wins.
                        dict[c][o] = v;
                    }
                }
            }
            return dict;
        }
    }
#pragma warning restore CA1416
}
