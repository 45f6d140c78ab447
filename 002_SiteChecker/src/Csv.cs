/*
 * Writes single CSV cells and parses whole CSV text into rows of cells, with quoting that follows
 * RFC 4180.
 */
namespace SiteChecker;

/// <summary>Small RFC-style CSV reader/writer.</summary>
public static class Csv
{
    public static string Cell(string s)
    {
        // Text starting with =, +, - or @ (after leading spaces) gets an apostrophe, so
        // spreadsheets show it as text. For example, =1+1 is written as "'=1+1".
        if (s.TrimStart().StartsWith('=') || s.TrimStart().StartsWith('+') || s.TrimStart().StartsWith('-') || s.TrimStart().StartsWith('@')) s = "'" + s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
        /// <summary>
        /// A quote opens a quoted cell only at the start of a cell. Inside a quoted cell, a doubled
        /// quote gives one literal quote.
        /// </summary>
        public static List<List<string>> Read(string s)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '"')
            {
                if (quoted && i + 1 < s.Length && s[i + 1] == '"') { cell.Append('"'); i++; }
                else if (quoted || cell.Length == 0) quoted = !quoted;
                else throw new InvalidDataException("Malformed CSV quote.");
            }
            else if (ch == ',' && !quoted) { row.Add(cell.ToString()); cell.Clear(); }
            else if ((ch == '\r' || ch == '\n') && !quoted)
            {
                // CRLF counts as a single row break.
                if (ch == '\r' && i + 1 < s.Length && s[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = new();
            }
            else cell.Append(ch);
        }
        if (quoted) throw new InvalidDataException("CSV contains an unclosed quote.");
        // A last row is kept only if it has content, so empty input returns an empty list and a
        // final newline adds no blank row.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }}
