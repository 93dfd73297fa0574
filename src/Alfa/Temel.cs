/*
 * Wraps UTF-8 file I/O and builds on it a lock-guarded config.json store and a daily log. Cfg
 * serializes reads and read-modify-write updates through one lock, writes updates through
 * Files.WriteAtomic, and reports read failures through Log. Log writes each line to the console,
 * and also to a dated file once Init has set a folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Alfa
{
    /// <summary>Metin dosyaları (UTF-8).</summary>
    public static class Files
    {
        public static string Read(string yol) { return File.ReadAllText(yol, Encoding.UTF8); }

        public static void Write(string yol, string metin)
        {
            string k = Path.GetDirectoryName(yol);
            if (!string.IsNullOrEmpty(k)) Directory.CreateDirectory(k);
            // Written without a byte-order mark; missing parent folders are created first.
            File.WriteAllText(yol, metin ?? "", new UTF8Encoding(false));
        }

        /// <summary>Önce geçici dosyaya yazar, sonra hedefin yerine koyar (yarım dosya kalmaz).</summary>
        public static void WriteAtomic(string yol, string metin)
        {
            // The temporary file sits beside the target so File.Replace and File.Move work within
            // one folder.
            string gecici = yol + ".yaziliyor";
            Write(gecici, metin);
            // File.Replace swaps in the new content without keeping a backup; Move is used when
            // there is no target yet, because Replace needs one.
            if (File.Exists(yol)) File.Replace(gecici, yol, null); else File.Move(gecici, yol);
        }
    }

    /// <summary>config.json: okuma ve kilitli oku-değiştir-yaz.</summary>
    public static class Cfg
    {
        public static string PathFile;
        static readonly object _kilit = new object();

        public static Dictionary<string, object> Read()
        {
            lock (_kilit)
            {
                // A null path, a missing file, or unreadable or non-object JSON all yield an empty
                // dictionary; only a read or parse failure is logged.
                try { if (PathFile != null && File.Exists(PathFile)) return J.ParseObj(Files.Read(PathFile)) ?? new Dictionary<string, object>(); }
                catch (Exception e) { Log.Write("config.json okunamadı: " + e.Message); }
                return new Dictionary<string, object>();
            }
        }

        public static void Update(Action<Dictionary<string, object>> degistir)
        {
            lock (_kilit)
            {
                // okunamayan dosyanın üzerine boş ayar yazılmaz: hata çağırana gider
                var c = File.Exists(PathFile) ? J.ParseObj(Files.Read(PathFile)) ?? new Dictionary<string, object>() : new Dictionary<string, object>();
                degistir(c);
                // Written indented so the file stays readable for hand edits. Holding the lock
                // across read and write keeps concurrent updates in this process from losing each
                // other's changes.
                Files.WriteAtomic(PathFile, J.Str(c, true));
            }
        }
    }

    /// <summary>Günlük: Veri/logs altında günlük dosya + konsol.</summary>
    public static class Log
    {
        static string _klasor;
        static readonly object _kilit = new object();

        public static void Init(string klasor) { _klasor = klasor; Directory.CreateDirectory(klasor); }

        public static void Write(string m)
        {
            var simdi = DateTime.Now;
            string satir = simdi.ToString("yyyy-MM-dd HH:mm:ss") + " " + m;
            lock (_kilit)
            {
                try { Console.WriteLine(satir); } catch { }
                // Before Init, only the console receives lines.
                if (_klasor == null) return;
                // One file per local day, named in yyyy-MM-dd form; write errors are ignored so
                // logging never throws.
                try { File.AppendAllText(Path.Combine(_klasor, simdi.ToString("yyyy-MM-dd") + ".log"), satir + Environment.NewLine, new UTF8Encoding(false)); }
                catch { }
            }
        }
    }
}
