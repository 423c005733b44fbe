/*
 * Parses the first flat JSON object in a string into a key-to-text dictionary. ParseFlat walks the
 * characters with one index that it shares with ReadString, which moves that index past the
 * closing quote. Unquoted values are kept as trimmed text, with true, false and null turned into
 * "1", "0" and "".
 */
using System;
using System.Collections.Generic;
using System.Text;

// Lecteur JSON minimal. On ne lit qu'un objet plat dont toutes les valeurs
// sont des chaînes, des nombres, des booléens ou null.
namespace DiskCloner
{
    internal static class MiniJson
    {
        public static Dictionary<string, string> ParseFlat(string s)
        {
            Dictionary<string, string> vals = new Dictionary<string, string>();
            int i = 0;
            // Text before the first brace is skipped. With no brace, i ends past the end and an
            // empty dictionary is returned.
            while (i < s.Length && s[i] != '{') { i++; }
            i++;
            while (i < s.Length)
            {
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ',')) { i++; }
                if (i >= s.Length || s[i] == '}') { break; }
                // Parsing stops at the first key that is not quoted and keeps the pairs already
                // read.
                if (s[i] != '"') { break; }
                string key = ReadString(s, ref i);
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ':')) { i++; }
                string value;
                if (i < s.Length && s[i] == '"') { value = ReadString(s, ref i); }
                else
                {
                    int start = i;
                    while (i < s.Length && s[i] != ',' && s[i] != '}') { i++; }
                    value = s.Substring(start, i - start).Trim();
                    if (value == "true") { value = "1"; }
                    else if (value == "false") { value = "0"; }
                    else if (value == "null") { value = ""; }
                }
                // A repeated key keeps its last value.
                vals[key] = value;
            }
            return vals;
        }
        private static string ReadString(string s, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') { break; }
                if (c == '\\')
                {
                    if (i >= s.Length) { break; }
                    char e = s[i++];
                    if (e == 'n') { sb.Append('\n'); }
                    else if (e == 'r') { sb.Append('\r'); }
                    else if (e == 't') { sb.Append('\t'); }
                    else if (e == 'b') { sb.Append('\b'); }
                    else if (e == 'f') { sb.Append('\f'); }
                    else if (e == 'u') { if (i + 4 <= s.Length) { sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; } }
                    else { sb.Append(e); }
                }
                else { sb.Append(c); }
            }
            return sb.ToString();
        }
    }
}
