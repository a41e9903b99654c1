using System.Collections.Generic;
using System.Text;

namespace Talremex.Tools
{
    /// <summary>
    /// Reads delimited text files (csv, tsv, txt, dat) whose delimiter is not known beforehand.
    /// </summary>
    public class CsvParser
    {
        private static readonly char[] candidateDelimiters = { ',', ';', '\t', '|' };

        /// <summary>
        /// Splits the file with each candidate delimiter and keeps the split whose most common
        /// column count (above 1) covers the most lines; on a tie the earlier delimiter in
        /// ", ; tab |" wins. Fields may be quoted with '"' (a doubled quote is a literal quote, and
        /// a quoted field may span lines). Blank lines are dropped. columnCount is that most common
        /// column count, or 1 when no delimiter splits the lines. A null encoding is detected from
        /// the file.
        /// </summary>
        public static List<List<string>> getCSVLinesBestGuess(string path, out int columnCount, Encoding encoding)
        {
            if (encoding == null)
            {
                encoding = FFFiles.GetEncoding(path);
            }
            string text = FFFiles.ReadAllText(path, encoding);

            List<List<string>> best = null;
            int bestColumns = 1;
            int bestScore = 0;
            foreach (char delimiter in candidateDelimiters)
            {
                List<List<string>> lines = parse(text, delimiter);
                Dictionary<int, int> counts = new Dictionary<int, int>();
                foreach (List<string> line in lines)
                {
                    if (line.Count <= 1)
                        continue;
                    int c;
                    counts.TryGetValue(line.Count, out c);
                    counts[line.Count] = c + 1;
                }
                int modeColumns = 1;
                int modeLines = 0;
                foreach (KeyValuePair<int, int> kv in counts)
                {
                    if (kv.Value > modeLines || (kv.Value == modeLines && kv.Key > modeColumns))
                    {
                        modeColumns = kv.Key;
                        modeLines = kv.Value;
                    }
                }
                if (best == null || modeLines > bestScore)
                {
                    best = lines;
                    bestColumns = modeColumns;
                    bestScore = modeLines;
                }
            }
            columnCount = bestColumns;
            return best;
        }

        private static List<List<string>> parse(string text, char delimiter)
        {
            List<List<string>> lines = new List<List<string>>();
            List<string> line = new List<string>();
            StringBuilder field = new StringBuilder();
            bool inQuotes = false;
            bool fieldQuoted = false;
            int i = 0;
            // A leading byte order mark left by the reader is not part of the first field.
            if (text.Length > 0 && text[0] == '\uFEFF')
                i = 1;
            for (; i < text.Length; i++)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            field.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"' && field.ToString().Trim().Length == 0 && !fieldQuoted)
                {
                    field.Clear();
                    inQuotes = true;
                    fieldQuoted = true;
                }
                else if (c == delimiter)
                {
                    line.Add(endField(field, fieldQuoted));
                    fieldQuoted = false;
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    line.Add(endField(field, fieldQuoted));
                    fieldQuoted = false;
                    addLine(lines, line);
                    line = new List<string>();
                }
                else
                {
                    field.Append(c);
                }
            }
            if (field.Length > 0 || line.Count > 0 || fieldQuoted)
            {
                line.Add(endField(field, fieldQuoted));
                addLine(lines, line);
            }
            return lines;
        }

        private static string endField(StringBuilder field, bool quoted)
        {
            string value = quoted ? field.ToString() : field.ToString().Trim();
            field.Clear();
            return value;
        }

        private static void addLine(List<List<string>> lines, List<string> line)
        {
            foreach (string cell in line)
            {
                if (cell.Trim().Length > 0)
                {
                    lines.Add(line);
                    return;
                }
            }
        }
    }
}
