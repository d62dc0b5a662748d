/*
 * Provides static string helpers: a random identifier from a GUID, renaming names found in a
 * blocked list by adding a numeric suffix, and joining two sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Runtime;
using System.Runtime.InteropServices;

namespace Acad_Tool
{
    public class String_Handler
    {
        public static string get_guid_string()
        {
            Guid guid = Guid.NewGuid();
            // The 16 GUID bytes become 24 Base64 characters ending in "=="; removing '=', '+' and
            // '/' leaves at most 22 characters, and the length can vary.
            string base_guid = Convert.ToBase64String(guid.ToByteArray());
            base_guid = base_guid.Replace("=", "");
            base_guid = base_guid.Replace("+", "");
            base_guid = base_guid.Replace("/", "");
            return base_guid;
        }

        /// <summary>
        /// With no illegals, data is copied unchanged; with null data, the result is empty.
        /// </summary>
        public static List<string> fix_illegal_with_postfix(string[] data, string[] illegals = null)
        {
            List<string> res = new List<string>();
            if (illegals == null)
                return data == null ? res : data.ToList<string>();

            if (data == null)
                return res;

            foreach (string item in data)
            {
                if (!illegals.Contains(item))
                {
                    res.Add(item);
                }
                else
                {
                    string name = item;
                    int name_post = 0;
                    name = string.Format("{0}_{1}", item, name_post);
                    // A suffix is accepted only when it is not illegal, not already in the output
                    // and not anywhere in the input. For data ["a","a_0"] with illegals ["a"],
                    // "a_0" is skipped because it is in data, so the result is ["a_1","a_0"].
                    while (illegals.Contains(name) || res.Contains(name) || data.Contains(name))
                    {
                        name_post++;
                        name = string.Format("{0}_{1}", item, name_post);
                    } 
                    // Name has to be fixed
                    res.Add(name); 
                }   
            }
            return res;
        }

        /// <summary>
        /// Items keep their order, ls1 first, and duplicates are kept.
        /// </summary>
        public static List<string> combine_string_list(IEnumerable<string> ls1, IEnumerable<string> ls2)
        {
            List<string> res = new List<string>();
            foreach (string item in ls1) res.Add(item);
            foreach (string item in ls2) res.Add(item);
            return res;
        }
    }
}
