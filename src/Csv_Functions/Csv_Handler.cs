/*
 * Reads simple comma-separated text files. Blank lines are dropped, every comma starts a new cell
 * regardless of quotes, and cells are trimmed. The three public methods shape those rows as a
 * two-column map, a header list, or one dictionary per row.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Csv_Functions
{
    public static class Csv_Handler
    {
        public static Dictionary<string, string> build_mapping_dictionary(string path, int keyColumn, int valueColumn)
        {
            // A missing file gives null here, while the other readers let File.ReadAllLines throw.
            if (!File.Exists(path))
            {
                return null;
            }
            Dictionary<string, string> mapping = new Dictionary<string, string>();
            foreach (string[] row in read_rows(path))
            {
                // Rows too short for either column are skipped, and the first row with a given key
                // wins over later duplicates.
                if (row.Length > keyColumn && row.Length > valueColumn && !mapping.ContainsKey(row[keyColumn]))
                {
                    mapping.Add(row[keyColumn], row[valueColumn]);
                }
            }
            return mapping;
        }

        public static List<string> get_headers(string path)
        {
            string[] header = read_rows(path).FirstOrDefault();
            return header == null ? new List<string>() : header.ToList();
        }

        public static List<Dictionary<string, string>> build_dictionary_on_header(string path)
        {
            List<string[]> rows = read_rows(path);
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
            if (rows.Count == 0)
            {
                return result;
            }
            // Headers are trimmed and upper-cased, so "id, Name" gives the keys ID and NAME. A row
            // holding only 7 then maps to ID=7 and an empty NAME, and cells beyond the headers are
            // dropped.
            string[] headers = rows[0].Select(h => h.Trim().ToUpper()).ToArray();
            foreach (string[] row in rows.Skip(1))
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                for (int i = 0; i < headers.Length; i++)
                {
                    dict[headers[i]] = i < row.Length ? row[i] : "";
                }
                result.Add(dict);
            }
            return result;
        }

        private static List<string[]> read_rows(string path)
        {
            return File.ReadAllLines(path)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => line.Split(',').Select(cell => cell.Trim()).ToArray())
                .ToList();
        }
    }
}
