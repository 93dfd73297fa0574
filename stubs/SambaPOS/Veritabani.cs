// STAND-IN (part of stubs/SambaPOS): the POS program's SQL Server database, kept in a SQLite file
// (Mono.Data.Sqlite, loaded from Mono's GAC). Turns the T-SQL that MimeroPOS sends into SQLite:
// TOP, GETDATE, CONVERT(date, ..), DATEADD, N'..', CAST(.. AS nvarchar(max)), string +, FOR XML PATH(''),
// IF [NOT] EXISTS (..) .. ELSE .., sys.databases, SET statements, and T-SQL's LIKE patterns ([0-9], [%]).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace SambaPOS
{
    /// <summary>Bir sonuç kümesi (sütunlar + satırlar) ya da etkilenen satır sayısı.</summary>
    public class Sonuc
    {
        public string[] Sutunlar;
        public List<object[]> Satirlar = new List<object[]>();
        public int Etkilenen = -1;
    }

    public class Veritabani
    {
        public readonly string Ad;
        readonly DbConnection _c;
        public readonly object Kilit = new object();

        public Veritabani(string dosya, string ad)
        {
            Ad = ad;
            bool yeni = !File.Exists(dosya);
            var asm = Assembly.Load("Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            _c = (DbConnection)Activator.CreateInstance(asm.GetType("Mono.Data.Sqlite.SqliteConnection"), "Data Source=" + dosya);
            _c.Open();
            if (yeni)
                using (var s = typeof(Veritabani).Assembly.GetManifestResourceStream("restoran.sql"))
                using (var r = new StreamReader(s, Encoding.UTF8))
                    Yurut(r.ReadToEnd(), null);
            Yurut("DELETE FROM sys_databases; INSERT INTO sys_databases (name, database_id, state) VALUES ('master',1,0),('tempdb',2,0),('model',3,0),('msdb',4,0),('" + ad.Replace("'", "''") + "',5,0)", null);
        }

        /// <summary>SQLite'a doğrudan (T-SQL çevirisi olmadan).</summary>
        public List<Sonuc> Yurut(string sql, Dictionary<string, object> prm)
        {
            lock (Kilit)
                using (var cmd = _c.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (prm != null)
                        foreach (var kv in prm) { var p = cmd.CreateParameter(); p.ParameterName = kv.Key; p.Value = kv.Value ?? DBNull.Value; cmd.Parameters.Add(p); }
                    var l = new List<Sonuc>();
                    using (var r = cmd.ExecuteReader())
                    {
                        do
                        {
                            var s = new Sonuc();
                            if (r.FieldCount > 0)
                            {
                                s.Sutunlar = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
                                while (r.Read()) { var v = new object[r.FieldCount]; r.GetValues(v); s.Satirlar.Add(v); }
                            }
                            l.Add(s);
                        } while (r.NextResult());
                    }
                    if (l.Count == 1 && l[0].Sutunlar == null)
                        using (var c2 = _c.CreateCommand()) { c2.CommandText = "SELECT changes()"; l[0].Etkilenen = Convert.ToInt32(c2.ExecuteScalar()); }
                    return l;
                }
        }

        public List<object[]> Sorgu(string sql, params object[] prm)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < prm.Length; i++) d["@p" + i] = prm[i];
            return Yurut(sql, d).Where(x => x.Sutunlar != null).SelectMany(x => x.Satirlar).ToList();
        }

        public object Tek(string sql, params object[] prm) { var r = Sorgu(sql, prm); return r.Count > 0 ? r[0][0] : null; }

        // ------------------------------------------------------------------ T-SQL
        /// <summary>T-SQL toplu işini deyim deyim çalıştırır.</summary>
        public List<Sonuc> TSql(string batch, Dictionary<string, object> prm)
        {
            var l = new List<Sonuc>();
            // Statements are split only at semicolons outside quotes; SQL Server needs no
            // semicolon between statements, so two statements written without one reach SQLite as
            // a single text.
            foreach (string d in Bol(batch))
            {
                string s = d.Trim();
                // SET statements are dropped without effect, while SQL Server would apply them to
                // the session.
                if (s.Length == 0 || Regex.IsMatch(s, @"^SET\s", RegexOptions.IgnoreCase)) continue;
                var m = Regex.Match(s, @"^IF\s+(NOT\s+)?EXISTS\s*", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    int i = m.Length, bas = i;
                    Kapanis(s, ref i);
                    string kosul = s.Substring(bas + 1, i - bas - 2), geri = s.Substring(i).Trim();
                    int e = UstDuzey(geri, "ELSE");
                    bool var = Convert.ToInt64(Yurut("SELECT EXISTS(" + Cevir(kosul) + ")", null)[0].Satirlar[0][0]) == 1;
                    string sec = var != m.Groups[1].Success ? (e < 0 ? geri : geri.Substring(0, e)) : (e < 0 ? "" : geri.Substring(e + 4));
                    if (sec.Trim().Length > 0) l.AddRange(TSql(sec, prm));
                    continue;
                }
                l.AddRange(Yurut(Cevir(s), prm));
            }
            return l;
        }

        static void Kapanis(string s, ref int i)
        {
            int derin = 0; bool tirnak = false;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\'') tirnak = !tirnak;
                else if (!tirnak && c == '(') derin++;
                else if (!tirnak && c == ')' && --derin == 0) { i++; return; }
            }
        }

        /// <summary>Tırnak ve parantez dışındaki anahtar sözcüğün yeri; yoksa -1.</summary>
        static int UstDuzey(string s, string soz)
        {
            int derin = 0; bool tirnak = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\'') tirnak = !tirnak;
                else if (tirnak) continue;
                else if (c == '(') derin++;
                else if (c == ')') derin--;
                else if (derin == 0 && string.Compare(s, i, soz, 0, soz.Length, true) == 0 && (i == 0 || !char.IsLetter(s[i - 1]))
                    && (i + soz.Length >= s.Length || !char.IsLetter(s[i + soz.Length]))) return i;
            }
            return -1;
        }

        static IEnumerable<string> Bol(string s)
        {
            var sb = new StringBuilder(); bool tirnak = false;
            foreach (char c in s)
            {
                if (c == '\'') tirnak = !tirnak;
                if (c == ';' && !tirnak) { yield return sb.ToString(); sb.Clear(); } else sb.Append(c);
            }
            yield return sb.ToString();
        }

        /// <summary>T-SQL LIKE kalıbı → SQLite GLOB kalıbı.</summary>
        static string Glob(string k)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < k.Length; i++)
            {
                char c = k[i];
                if (c == '[') { int j = k.IndexOf(']', i + 2); if (j < 0) j = k.Length - 1; sb.Append(k, i, j - i + 1); i = j; }
                else sb.Append(c == '%' ? "*" : c == '_' ? "?" : c == '*' ? "[*]" : c == '?' ? "[?]" : c.ToString());
            }
            return sb.ToString();
        }

        public static string Cevir(string s)
        {
            const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            s = Regex.Replace(s, @"\bN'", "'");
            // GETDATE becomes SQLite's local time as text to the whole second, not a datetime
            // value with fractions as SQL Server returns.
            s = Regex.Replace(s, @"CONVERT\s*\(\s*date\s*,\s*GETDATE\s*\(\s*\)\s*\)", "date('now','localtime')", I);
            s = Regex.Replace(s, @"DATEADD\s*\(\s*(day|hour|minute)\s*,\s*(-?\d+)\s*,\s*GETDATE\s*\(\s*\)\s*\)", m => "datetime('now','localtime','" + m.Groups[2].Value + " " + m.Groups[1].Value + "')", I);
            s = Regex.Replace(s, @"GETDATE\s*\(\s*\)", "datetime('now','localtime')", I);
            s = Regex.Replace(s, @"\bAS\s+n?varchar\s*\(\s*(max|\d+)\s*\)", "AS TEXT", I);
            s = Regex.Replace(s, @"\(\s*SELECT\s+(?:TOP\s+(\d+)\s+)?((?:(?!\(\s*SELECT).)+?)\s+FROM\s+((?:(?!\(\s*SELECT).)+?)\s+FOR\s+XML\s+PATH\s*\(\s*''\s*\)\s*\)",
                m => "(SELECT group_concat(x, '') FROM (SELECT " + m.Groups[2].Value + " AS x FROM " + m.Groups[3].Value + (m.Groups[1].Success ? " LIMIT " + m.Groups[1].Value : "") + "))", I);
            s = Regex.Replace(s, @"'\s*\+\s*", "' || ");
            s = Regex.Replace(s, @"\s*\+\s*'", " || '");
            s = Regex.Replace(s, @"\)\s*\+\s*(?=COALESCE)", ") || ", I);
            // GLOB matches case-sensitively, so a LIKE that a case-insensitive SQL Server
            // collation would satisfy can miss here.
            s = Regex.Replace(s, @"\bLIKE\s+'((?:[^']|'')*)'", m => "GLOB '" + Glob(m.Groups[1].Value) + "'", I);
            s = Regex.Replace(s, @"\bsys\.databases\b", "sys_databases", I);
            // TOP is rewritten only at the very start of a statement or inside the FOR XML
            // subquery form; a TOP anywhere else reaches SQLite unchanged.
            var t = Regex.Match(s, @"^\s*SELECT\s+TOP\s+(\d+)\s+", I);
            if (t.Success) s = "SELECT " + s.Substring(t.Length) + " LIMIT " + t.Groups[1].Value;
            return s;
        }
    }
}
