/*
 * Parses JSON text into plain dictionaries, lists, doubles, strings, bools and nulls, writes such
 * values back as compact or indented JSON, and offers forgiving accessors over them. Parsing is a
 * recursive descent: Deger dispatches on the first non-space character and advances a shared index
 * passed by ref, with Metin reading quoted strings. Malformed input throws FormatException
 * carrying the index. Writing goes through Yaz, where an indent depth of -1 means compact output.
 * The accessors return null, an empty value or NaN for a missing key or an unexpected type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Alfa
{
    /// <summary>JSON ve gevşek nesne yardımcıları: nesne Dictionary&lt;string,object&gt;, dizi List&lt;object&gt;,
    /// sayı double (koddan konanlar long/int da olabilir), string, bool, null.</summary>
    public static class J
    {
        /// <summary>
        /// Number parsing and writing use this culture so the decimal separator is '.' whatever the
        /// machine's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        // ---------------------------------------------------------------- okuma
        public static object Parse(string s)
        {
            // Null or empty input throws FormatException from Deger, since there is no value to
            // read.
            int i = 0;
            object v = Deger(s ?? "", ref i);
            Bosluk(s, ref i);
            // Non-space text after the first value is rejected, e.g. "1 2" fails at index 2.
            if (i < s.Length) throw new FormatException("JSON: fazladan karakter (" + i + ")");
            return v;
        }

        /// <summary>Nesne değilse (ya da metin boşsa) null.</summary>
        public static Dictionary<string, object> ParseObj(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // A valid array or scalar also yields null here, because only a dictionary passes the
            // cast.
            return Parse(s) as Dictionary<string, object>;
        }

        static void Bosluk(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object Deger(string s, ref int i)
        {
            Bosluk(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON: beklenmedik son");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(); i++;
                Bosluk(s, ref i);
                // Handles "{}" and "{ }" before the loop, which otherwise demands a quoted key.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Bosluk(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new FormatException("JSON: anahtar bekleniyor (" + i + ")");
                    string k = Metin(s, ref i);
                    Bosluk(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("JSON: ':' bekleniyor (" + i + ")");
                    i++;
                    // A repeated key overwrites the earlier value, so the last occurrence wins.
                    d[k] = Deger(s, ref i);
                    Bosluk(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw new FormatException("JSON: ',' ya da '}' bekleniyor (" + i + ")");
                }
            }
            if (c == '[')
            {
                var l = new List<object>(); i++;
                Bosluk(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Deger(s, ref i));
                    Bosluk(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw new FormatException("JSON: ',' ya da ']' bekleniyor (" + i + ")");
                }
            }
            if (c == '"') return Metin(s, ref i);
            // Literals are matched by prefix only; whatever follows them is left for the caller's
            // next check.
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            // Collects the run of number characters and lets double.TryParse judge it, e.g.
            // "-1.5e2" gives -150. An empty run, as for an unquoted word, throws.
            int b = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double n;
            if (i == b || !double.TryParse(s.Substring(b, i - b), NumberStyles.Float, Inv, out n)) throw new FormatException("JSON: geçersiz değer (" + b + ")");
            return n;
        }

        static string Metin(string s, ref int i)
        {
            // Skips the opening quote; on return i points just past the closing quote.
            var sb = new StringBuilder(); i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    // Reads exactly four hex digits as one UTF-16 unit, so a surrogate pair
                    // arrives as two escapes; non-hex digits make int.Parse throw.
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("JSON: eksik \\u");
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, Inv)); i += 4; break;
                    // Any other escaped character, such as '/' or '"', is kept as is.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("JSON: kapanmamış metin");
        }

        // ---------------------------------------------------------------- yazma
        /// <summary>JSON metni; girintili: elle düzenlenen dosyalar için (config.json) satır satır.</summary>
        public static string Str(object o, bool girintili = false) { var sb = new StringBuilder(); Yaz(sb, o, girintili ? 0 : -1); return sb.ToString(); }

        /// <summary>
        /// Acts only in indented mode: a newline plus two spaces per depth level.
        /// </summary>
        static void Satir(StringBuilder sb, int g) { if (g >= 0) sb.Append('\n').Append(' ', 2 * g); }

        static void Yaz(StringBuilder sb, object o, int g)
        {
            // DBNull is written as null, like a missing value.
            if (o == null || o is DBNull) { sb.Append("null"); return; }
            if (o is string) { MetinYaz(sb, (string)o); return; }
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            if (o is double || o is float)
            {
                double d = Convert.ToDouble(o, Inv);
                // "R" keeps enough digits to round-trip; NaN and infinities have no JSON form and
                // become null.
                sb.Append(Finite(d) ? d.ToString("R", Inv) : "null"); return;
            }
            // Integers, decimals and other convertible scalars are written bare in the invariant
            // culture; char and DateTime fall through to the final quoted-string case.
            if (o is IConvertible && !(o is char) && !(o is DateTime)) { sb.Append(Convert.ToString(o, Inv)); return; }
            if (o is IDictionary)
            {
                sb.Append('{'); bool ilk = true;
                foreach (DictionaryEntry kv in (IDictionary)o)
                {
                    if (!ilk) sb.Append(','); ilk = false;
                    // Each entry goes on its own line one level deeper, with its key converted to
                    // a string. An empty dictionary stays "{}" because the closing newline is
                    // written only after at least one entry.
                    Satir(sb, g < 0 ? g : g + 1);
                    MetinYaz(sb, Convert.ToString(kv.Key, Inv)); sb.Append(g < 0 ? ":" : ": "); Yaz(sb, kv.Value, g < 0 ? g : g + 1);
                }
                if (!ilk) Satir(sb, g);
                sb.Append('}'); return;
            }
            // Checked after string and dictionary, so strings are not written as character arrays
            // and dictionaries are not written as entry lists.
            if (o is IEnumerable)
            {
                sb.Append('['); bool ilk = true;
                foreach (object x in (IEnumerable)o) { if (!ilk) sb.Append(','); ilk = false; Satir(sb, g < 0 ? g : g + 1); Yaz(sb, x, g < 0 ? g : g + 1); }
                if (!ilk) Satir(sb, g);
                sb.Append(']'); return;
            }
            MetinYaz(sb, Convert.ToString(o, Inv));
        }

        static void MetinYaz(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------------------------------------------------------------- gevşek erişim
        public static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Takes alternating key and value arguments. An odd trailing key is ignored, a
            // non-string key throws on the cast, and a repeated key keeps its last value.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static object Get(object d, string k)
        {
            var x = d as Dictionary<string, object>;
            object v;
            // Returns null for a non-dictionary, a null key or a missing key, so lookups can be
            // chained without checks.
            return x != null && k != null && x.TryGetValue(k, out v) ? v : null;
        }

        public static Dictionary<string, object> D(object o) { return o as Dictionary<string, object>; }
        public static Dictionary<string, object> DD(object o) { return o as Dictionary<string, object>; }
        public static List<object> L(object o) { return o as List<object>; }
        /// <summary>
        /// Anything that is not a List&lt;object&gt; gives a new empty list, which can be iterated
        /// directly.
        /// </summary>
        public static List<object> LL(object o) { return o as List<object> ?? new List<object>(); }

        /// <summary>Hiçbir zaman null değil; sayı değişmez kültürde yazılır.</summary>
        public static string S(object o)
        {
            if (o == null || o is DBNull) return "";
            if (o is string) return (string)o;
            if (o is bool) return (bool)o ? "true" : "false";
            // Doubles use the round-trip format, so 0.1 stays "0.1"; dictionaries and lists come
            // back as compact JSON.
            if (o is double || o is float) return Convert.ToDouble(o, Inv).ToString("R", Inv);
            if (o is IDictionary || o is List<object>) return Str(o);
            return Convert.ToString(o, Inv);
        }
        public static string S(object d, string k) { return S(Get(d, k)); }

        /// <summary>Sayı değilse ya da yoksa NaN.</summary>
        public static double Num(object o)
        {
            // Booleans are not treated as numbers here, unlike Db.I.
            if (o == null || o is bool || o is DBNull) return double.NaN;
            if (o is string)
            {
                double v;
                // Strings are trimmed and parsed with the invariant culture and no thousands
                // separators, so "3.5" gives 3.5 while "3,5" gives NaN.
                return double.TryParse(((string)o).Trim(), NumberStyles.Float, Inv, out v) ? v : double.NaN;
            }
            // Values that cannot convert, such as a dictionary, give NaN instead of throwing.
            try { return Convert.ToDouble(o, Inv); } catch { return double.NaN; }
        }
        public static double Num(object d, string k) { return Num(Get(d, k)); }
        public static double NumOr(object o, double def) { double v = Num(o); return double.IsNaN(v) ? def : v; }
        public static bool Finite(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }

        /// <summary>
        /// Only an actual bool true counts; the string "true" and the number 1 do not.
        /// </summary>
        public static bool IsTrue(object d, string k) { var v = Get(d, k); return v is bool && (bool)v; }
        /// <summary>
        /// Null or a missing value is not false here; only a real bool false is.
        /// </summary>
        public static bool IsFalse(object o) { return o is bool && !(bool)o; }

        /// <summary>
        /// Null gives an empty string, and a string no longer than n is returned unchanged.
        /// </summary>
        public static string Clip(string s, int n) { s = s ?? ""; return s.Length > n ? s.Substring(0, n) : s; }
        public static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        /// <summary>
        /// Uses Turkish casing rules, so 'I' lowers to dotless 'ı' and 'İ' to 'i'.
        /// </summary>
        public static string LowerTr(string s) { return (s ?? "").ToLower(Tr); }
    }
}
