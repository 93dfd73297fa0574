/*
 * Polls a cloud update channel and replaces the program's own files when a newer version is
 * announced. Start runs a background loop that calls Guncelle every ten minutes. Guncelle compares
 * the announced version with the installed one, downloads the selected files into a staging
 * folder, swaps them into Root and records the version. YenidenBaslat then ends the process. Root,
 * Channel, DefaultVersion, Never and License.CloudUrl must be set before Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Alfa
{
    public static class License
    {
        /// <summary>Bulut adresi (güncelleme kanalı bunun altındadır).</summary>
        public static string CloudUrl;
    }

    /// <summary>Buluttaki güncelleme kanalından kendini güncelleme: {CloudUrl}/{Channel}/surum.json sürümü ve dosyaları
    /// bildirir, dosyalar {CloudUrl}/{Channel}/dosya/{ad} adresinden iner. Yeni sürümde Root'taki dosyalar (Never'dakiler hariç)
    /// değiştirilir, surum.txt yazılır ve program yeniden başlar (hizmet hata koduyla çıkar, hizmet yöneticisi yeniden başlatır).</summary>
    public static class Updater
    {
        public static string Root, Channel, DefaultVersion;
        public static string[] Never = new string[0];
        static Thread _th;

        public static void Start(bool hemen)
        {
            // Only the first call starts the loop.
            if (_th != null) return;
            _th = new Thread(() =>
            {
                // Waits 30 seconds unless an immediate check is requested, then checks every
                // 600000 ms, i.e. ten minutes; errors are logged and the loop keeps going.
                Thread.Sleep(hemen ? 0 : 30000);
                while (true)
                {
                    try { if (Guncelle()) { YenidenBaslat(); return; } }
                    catch (Exception e) { Log.Write("Güncelleme denetlenemedi: " + e.Message); }
                    Thread.Sleep(600000);
                }
            }) { IsBackground = true, Name = "guncelleme" };
            _th.Start();
        }

        public static string Kurulu()
        {
            // A missing, unreadable or empty surum.txt falls back to DefaultVersion.
            try { string v = File.ReadAllText(Path.Combine(Root, "surum.txt")).Trim(); if (v.Length > 0) return v; } catch { }
            return DefaultVersion;
        }

        /// <summary>a, b'den yeniyse true (1.10 &gt; 1.9).</summary>
        static bool Yeni(string a, string b)
        {
            Version x, y;
            // An unparsable announced version never counts as newer, and Version needs two to four
            // parts, so "2" fails. When the installed version does not parse, any parsable
            // announced one wins. Comparison is part by part, so 1.10 > 1.9.
            if (!Version.TryParse(a ?? "", out x)) return false;
            return !Version.TryParse(b ?? "", out y) || x > y;
        }

        /// <summary>Değiştirilecek dosyalar: Never'dakiler ve Root dışına çıkanlar hariç.</summary>
        static List<string> Secilen(IEnumerable<string> adlar)
        {
            // Drops empty names, names containing "..", and rooted paths. A name is compared to
            // Never case-insensitively after its backslashes become '/', so Never entries must use
            // '/'.
            return adlar.Where(a => a.Length > 0 && !a.Contains("..") && !Path.IsPathRooted(a)
                && !Never.Any(n => string.Equals(n, a.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>Yeni sürüm varsa indirip kurar; kurulduysa true.</summary>
        public static bool Guncelle()
        {
            string kanal = License.CloudUrl.TrimEnd('/') + "/" + Channel;
            var r = Web.Get(kanal + "/surum.json", 20000);
            if (!r.Ok) throw new Exception("HTTP " + r.Status);
            var j = J.ParseObj(r.Text);
            string surum = J.S(j, "surum");
            // A missing or non-object surum.json gives an empty version, which never counts as
            // newer.
            if (!Yeni(surum, Kurulu())) return false;
            var adlar = Secilen(J.LL(J.Get(j, "dosyalar")).Select(J.S));
            string gecici = Path.Combine(Root, ".guncelleme");
            // Every file is downloaded before anything in Root is touched, so a failed download
            // leaves the installed files as they were; a leftover staging folder is wiped first.
            if (Directory.Exists(gecici)) Directory.Delete(gecici, true);
            using (var wc = new WebClient())
                foreach (string ad in adlar)
                {
                    string hedef = Path.Combine(gecici, ad);
                    Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                    // Each path segment is escaped separately so '/' survives, e.g. "alt/a b.dll"
                    // becomes "alt/a%20b.dll".
                    wc.DownloadFile(kanal + "/dosya/" + string.Join("/", ad.Split('/').Select(Uri.EscapeDataString)), hedef);
                }
            foreach (string ad in adlar)
            {
                string hedef = Path.Combine(Root, ad), eski = hedef + ".eski";
                Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                // Only one .eski copy is kept per file.
                if (File.Exists(eski)) File.Delete(eski);
                if (File.Exists(hedef)) File.Move(hedef, eski);   // çalışan dosya silinemez ama adı değiştirilebilir
                File.Move(Path.Combine(gecici, ad), hedef);
            }
            Directory.Delete(gecici, true);
            // The version is recorded last, so a swap that fails partway keeps the old version
            // number and the next check tries again.
            File.WriteAllText(Path.Combine(Root, "surum.txt"), surum);
            Log.Write("Güncellendi: " + Kurulu() + " (" + adlar.Count + " dosya); yeniden başlatılıyor.");
            return true;
        }

        static void YenidenBaslat()
        {
            var a = Environment.GetCommandLineArgs();
            // Console mode is recognized from a "console" argument with optional leading '-' or
            // '/'.
            bool konsol = a.Any(x => x.TrimStart('-', '/').Equals("console", StringComparison.OrdinalIgnoreCase));
            // In console mode the program relaunches itself with each argument quoted and exits 0.
            // Otherwise it exits with 1 and the service manager is relied on to restart it.
            if (konsol)
                Process.Start(new ProcessStartInfo(a[0], string.Join(" ", a.Skip(1).Select(x => "\"" + x + "\""))) { UseShellExecute = false });
            Environment.Exit(konsol ? 0 : 1);
        }
    }
}
