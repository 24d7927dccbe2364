/*
 * Holds CSV data in memory as a header row plus content rows of strings, escapes each value, and
 * writes the whole table as UTF-8 to a file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace RALRAREX.Logging
{
    public class CSVRow
    {
        public CSVRow()
        {
            Values = new List<string>();
        }
        public List<string> Values { get; private set; }
        public string GetRow()
        {
            string row = "";
            bool first = true;
            foreach (var s in Values)
            {
                // Fields are joined with commas after escaping; e.g. values a and b,c give the row
                // a,"b,c".
                row += (first ? "" : ",") + CSV.ToCSV(s);
                first = false;
            }
            
            return row;
        }

        /// <summary>
        /// Not written to the output.
        /// </summary>
        public object Tag { get; set; }
    }
    public class CSV
    {
        public CSVRow Header { get; private set; }

        public List<CSVRow> Contents { get; private set; }

        public CSV()
        {
            Header = new CSVRow();
            Contents = new List<CSVRow>();
        }
        public static string ToCSV(string text)
        {
            if(text == null)
            {
                // A null value becomes an empty field.
                return "";
            }

            // A value is quoted only when it contains a quote, comma, CR or LF, and inner quotes
            // are doubled; e.g. say "hi" becomes "say ""hi""".
            if (text.IndexOfAny(new char[] { '\"', ',', '\x000d', '\x000a' }) >= 0)
            {
                return string.Format("\"{0}\"", text.Replace("\"", "\"\""));
            }
            else
            {
                return text;
            }
        }
        public void SaveToFile(string filename)
        {
            // FileMode.Create overwrites any existing file.
            using (var fs = File.Open(filename,FileMode.Create))
            {
                // GetBytes emits no byte-order mark, and the header row is written even when it
                // has no values.
                var headerRowBytes = Encoding.UTF8.GetBytes(Header.GetRow());

                fs.Write(headerRowBytes, 0, headerRowBytes.Length);

                foreach (var row in Contents)
                {
                    // The line break goes before each row, so the file has no trailing newline.
                    var arBytes = Encoding.UTF8.GetBytes(Environment.NewLine + row.GetRow());
                    fs.Write(arBytes, 0, arBytes.Length);
                }

                fs.Close();
            }
        }
    }
}
