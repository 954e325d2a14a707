/*
 * A small recursive-descent JSON reader with path lookups. Parse walks the text with one index
 * passed by ref. Value dispatches on the first non-space character, and each reader leaves the
 * index just past what it consumed. Objects become Dictionary<string, object>, arrays
 * List<object>, numbers double, and null stays null. Text and Node then step through nested
 * dictionaries by key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SoulFormula.Core
{
    public static class Json
    {
        // --- Чтение JSON, только то, что нам нужно -----------------------------------
        public static object Parse(string text)
        {
            int i = 0;
            object v = Value(text, ref i);
            Skip(text, ref i);
            // Text after the first value is rejected, so "1 2" fails at position 2.
            if (i < text.Length) throw new FormatException("JSON: лишний текст на позиции " + i);
            return v;
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON: неожиданный конец");
            char c = s[i];
            if (c == '{') return Obj(s, ref i);
            if (c == '[') return Arr(s, ref i);
            if (c == '"') return Str(s, ref i);
            // Literals are matched ordinally and case-sensitively, after the structural characters
            // have been checked.
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i) throw new FormatException("JSON: неожиданный символ на позиции " + i);
            return double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
        }

        static Dictionary<string, object> Obj(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++; Skip(s, ref i);
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                Skip(s, ref i);
                string key = Str(s, ref i);
                Skip(s, ref i);
                if (s[i] != ':') throw new FormatException("JSON: ожидалось «:» на позиции " + i);
                i++;
                // With duplicate keys, the later value overwrites the earlier one.
                d[key] = Value(s, ref i);
                Skip(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return d; }
                throw new FormatException("JSON: ожидалось «,» или «}» на позиции " + i);
            }
        }

        static List<object> Arr(string s, ref int i)
        {
            var l = new List<object>();
            i++; Skip(s, ref i);
            // An empty array returns at once, so no Value call is made for "[]".
            if (s[i] == ']') { i++; return l; }
            while (true)
            {
                l.Add(Value(s, ref i));
                Skip(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; return l; }
                throw new FormatException("JSON: ожидалось «,» или «]» на позиции " + i);
            }
        }

        static string Str(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException("JSON: ожидалась строка на позиции " + i);
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber));
                        i += 4;
                        break;
                    // Any other escape appends the character itself, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("JSON: незакрытая строка");
        }

        // --- Достать значение по пути ------------------------------------------------
        public static string Text(object node, params string[] path)
        {
            object cur = node;
            foreach (var p in path)
            {
                var d = cur as Dictionary<string, object>;
                if (d == null || !d.TryGetValue(p, out cur)) return null;
            }
            string s = cur as string;
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        /// <summary>
        /// Walks the path the same way as Text, but returns the final value only when it is an
        /// object.
        /// </summary>
        public static Dictionary<string, object> Node(object node, params string[] path)
        {
            object cur = node;
            foreach (var p in path)
            {
                var d = cur as Dictionary<string, object>;
                if (d == null || !d.TryGetValue(p, out cur)) return null;
            }
            return cur as Dictionary<string, object>;
        }
    }
}
