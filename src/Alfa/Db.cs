/*
 * Builds a SQL Server connection string once, lazily and under a lock, then runs queries with it
 * and converts the loose values they return. Hazirla fills the three cached fields the first time
 * ConnectionString, Source or DetectedFile is read. Reset clears them so the next read rebuilds
 * from the current config.json. Query opens a fresh connection per call and returns every row of
 * every result set as object arrays, which I, N and S then coerce.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Alfa
{
    /// <summary>Kasa programının SQL Server veritabanı. Bağlantı: config.json server/database/user/password;
    /// server yoksa %PROGRAMDATA% altındaki SambaSettings.txt / AlfaSettings.txt içindeki ConnectionString.</summary>
    public static class Db
    {
        static readonly object _kilit = new object();
        static string _cs, _kaynak, _dosya;

        /// <summary>
        /// Candidate settings files, tried in this order; PROGRAMDATA falls back to C:\ProgramData
        /// when the variable is unset.
        /// </summary>
        static string[] AyarDosyalari()
        {
            string pd = Environment.GetEnvironmentVariable("PROGRAMDATA") ?? @"C:\ProgramData";
            return new[] { Path.Combine(pd, "SambaPOS", "SambaPOS5", "SambaSettings.txt"), Path.Combine(pd, "AlfaPOS", "AlfaPOS5", "AlfaSettings.txt") };
        }

        static void Hazirla()
        {
            lock (_kilit)
            {
                // Checked inside the lock, so only the first caller after startup or Reset builds
                // the string; later callers return at once.
                if (_cs != null) return;
                var cfg = Cfg.Read();
                var b = new SqlConnectionStringBuilder();
                string dosya = null;
                // A settings file is consulted only when config.json has no server. The first file
                // holding a non-empty ConnectionString element wins, and read or parse errors just
                // move on to the next file.
                if (J.S(cfg, "server").Trim().Length == 0)
                    foreach (string f in AyarDosyalari())
                    {
                        try
                        {
                            if (!File.Exists(f)) continue;
                            var m = Regex.Match(File.ReadAllText(f), @"<ConnectionString>\s*([^<]*?)\s*</ConnectionString>");
                            if (!m.Success || m.Groups[1].Value.Length == 0) continue;
                            // The element text is HTML-decoded before parsing, so entities such as
                            // &amp; in the stored string become plain characters.
                            b = new SqlConnectionStringBuilder(WebUtility.HtmlDecode(m.Groups[1].Value));
                            dosya = f; break;
                        }
                        catch { }
                    }
                else b.DataSource = J.S(cfg, "server").Trim();
                // config.json's database overrides the file's catalog; the defaults below apply
                // only when both leave a value empty.
                if (J.S(cfg, "database").Trim().Length > 0) b.InitialCatalog = J.S(cfg, "database").Trim();
                if (b.InitialCatalog.Length == 0) b.InitialCatalog = "SambaPOS5";
                if (b.DataSource.Length == 0) b.DataSource = @".\SQLEXPRESS";
                // A config user switches to SQL login with the untrimmed password. Otherwise a
                // login from the file is kept, and Windows authentication is used only when there
                // is neither.
                if (J.S(cfg, "user").Trim().Length > 0)
                {
                    b.IntegratedSecurity = false; b.UserID = J.S(cfg, "user").Trim(); b.Password = J.S(cfg, "password");
                }
                else if (b.UserID.Length == 0) b.IntegratedSecurity = true;
                // Always 8 seconds, replacing any timeout from the settings file.
                b.ConnectTimeout = 8;
                _cs = b.ConnectionString; _dosya = dosya;
                // Display label, e.g. ".\SQLEXPRESS / Kasa" when no file was used, or the same
                // with the file's name appended in parentheses.
                _kaynak = b.DataSource + " / " + b.InitialCatalog + (dosya != null ? " (" + Path.GetFileName(dosya) + ")" : "");
            }
        }

        public static string ConnectionString { get { Hazirla(); return _cs; } }
        public static string Source { get { Hazirla(); return _kaynak; } }
        /// <summary>Bağlantının okunduğu ayar dosyası; config.json'daki server kullanılıyorsa null.</summary>
        public static string DetectedFile { get { Hazirla(); return _dosya; } }

        public static void Reset() { lock (_kilit) { _cs = null; _kaynak = null; _dosya = null; } }

        /// <summary>
        /// Each row is one object array, and rows from later result sets are appended to the same
        /// list, so their column counts may differ. DBNull cells become null. The SQL runs as
        /// given, with a 60-second command timeout.
        /// </summary>
        public static List<object[]> Query(string sql)
        {
            var l = new List<object[]>();
            using (var cn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, cn) { CommandTimeout = 60 })
            {
                cn.Open();
                using (var r = cmd.ExecuteReader())
                    do
                        while (r.Read())
                        {
                            var satir = new object[r.FieldCount];
                            r.GetValues(satir);
                            for (int i = 0; i < satir.Length; i++) if (satir[i] is DBNull) satir[i] = null;
                            l.Add(satir);
                        }
                    while (r.NextResult());
            }
            return l;
        }

        /// <summary>
        /// Convert.ToInt64 rounds fractional values to the nearest even number, so 2.5 gives 2 and
        /// 3.5 gives 4. Null and DBNull give 0, and true gives 1.
        /// </summary>
        public static long I(object o) { return o == null || o is DBNull ? 0 : o is bool ? ((bool)o ? 1 : 0) : Convert.ToInt64(o); }
        public static double N(object o) { return o == null || o is DBNull ? 0 : Convert.ToDouble(o); }
        public static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Doubles single quotes for use inside a SQL string literal, e.g. a'b becomes a''b; null
        /// gives an empty string.
        /// </summary>
        public static string Esc(string s) { return (s ?? "").Replace("'", "''"); }
    }
}
