/*
 * Parses JSON text into plain .NET values by recursive descent over a string with a shared index.
 * TryParse drives Value, which dispatches on the first character to objects, arrays, Text,
 * literals or numbers; each step advances the index it was given. Str and Int then read fields
 * from the parsed dictionaries tolerantly, turning missing or mistyped values into defaults
 * instead of errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ValriNo.Core
{
    /// <summary>
    /// 小型 JSON 解析: 对象 -> Dictionary&lt;string, object&gt;, 数组 -> List&lt;object&gt;,
    /// 字符串, 数字(整数 long, 其余 double), true/false, null。
    /// </summary>
    public static class KmJson
    {
        /// <summary>解析失败(含空文本、多余字符)返回 null。</summary>
        public static object TryParse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            try
            {
                int i = 0;
                object v = Value(s, ref i);
                Ws(s, ref i);
                // Only trailing whitespace may follow the value: "{}  " parses, but "{} x" gives
                // null. Truncated input throws index errors inside Value, which the catch also
                // turns into null.
                return i == s.Length ? v : null;
            }
            catch { return null; }
        }

        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }

        public static List<object> Arr(object o) { return o as List<object>; }

        /// <summary>取字符串; 缺失或 null 时为 ""。数字/布尔按文本返回。</summary>
        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
            if (v is string) return (string)v;
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is long) return ((long)v).ToString(CultureInfo.InvariantCulture);
            if (v is double) return ((double)v).ToString(CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>取整数; 布尔按 1/0, 数字文本也认; 其余返回 def。</summary>
        public static long Int(Dictionary<string, object> d, string key, long def)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return def;
            if (v is long) return (long)v;
            // Doubles are truncated toward zero, so 3.9 gives 3; strings are trimmed first, so "
            // 42 " gives 42.
            if (v is double) return (long)(double)v;
            if (v is bool) return (bool)v ? 1 : 0;
            long n;
            if (v is string && long.TryParse(((string)v).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return def;
        }

        static void Ws(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    string k = Text(s, ref i);
                    Ws(s, ref i);
                    if (s[i++] != ':') throw new FormatException();
                    // A repeated key keeps its last value.
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    // A trailing comma fails: after "," the next Text call finds "}" instead of a
                    // quote and throws.
                    if (s[i] == ',') { i++; continue; }
                    if (s[i++] != '}') throw new FormatException();
                    return d;
                }
            }
            if (c == '[')
            {
                List<object> a = new List<object>();
                i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i++] != ']') throw new FormatException();
                    return a;
                }
            }
            if (c == '"') return Text(s, ref i);
            // Literals are matched by exact ordinal text, so True or NULL fall through to the
            // number scan and are rejected there.
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string num = s.Substring(st, i - st);
            long l;
            // Whole numbers that fit a long stay long, as with "12". "1.5e3", or a value too large
            // for a long, falls to double (1500 here). An unexpected character leaves num empty,
            // and double.Parse throws.
            if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            return double.Parse(num, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static string Text(string s, ref int i)
        {
            if (s[i++] != '"') throw new FormatException();
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                // Running off the end without a closing quote throws, which TryParse reports as
                // null.
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                c = s[i++];
                switch (c)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    // Covers \" \\ and \/ by appending the char itself; unknown escapes are
                    // accepted the same way.
                    default: sb.Append(c); break;
                }
            }
        }
    }
}
