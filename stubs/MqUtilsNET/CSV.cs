// Stand-in for the host product's MqUtilsNET CSV reader: comma-separated text with
// double-quoted cells ("" inside quotes is one quote; quoted cells may hold commas and line breaks).
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace MqUtilsNET
{
    public static class CSV
    {
        public static DataTable CSVFileToDataSet(string path, bool firstRowHasNames)
        {
            List<List<string>> lines = Parse(File.ReadAllText(path));
            DataTable table = new DataTable(Path.GetFileNameWithoutExtension(path));
            if (lines.Count == 0) return table;
            int width = 0;
            foreach (var line in lines) width = System.Math.Max(width, line.Count);
            for (int i = 0; i < width; i++)
            {
                string name = firstRowHasNames && i < lines[0].Count && lines[0][i] != "" ? lines[0][i] : "Column" + (i + 1);
                table.Columns.Add(table.Columns.Contains(name) ? name + (i + 1) : name, typeof(string));
            }
            for (int l = firstRowHasNames ? 1 : 0; l < lines.Count; l++)
                table.Rows.Add(lines[l].ToArray());
            return table;
        }

        private static List<List<string>> Parse(string text)
        {
            var lines = new List<List<string>>();
            var line = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cell.Append(c);
                }
                else if (c == '"') { quoted = true; any = true; }
                else if (c == ',') { line.Add(cell.ToString()); cell.Clear(); any = true; }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    if (any || cell.Length > 0) { line.Add(cell.ToString()); lines.Add(line); }
                    line = new List<string>(); cell.Clear(); any = false;
                }
                else { cell.Append(c); any = true; }
            }
            if (any || cell.Length > 0) { line.Add(cell.ToString()); lines.Add(line); }
            return lines;
        }
    }
}
