/*
 * Parses the command line into a shared option table and runs the first mode that matches. The
 * modes are installing or removing the Windows service through sc.exe, saving an activation key,
 * running the notification or receipt-preview task, running as a service, opening the order panel,
 * or running the same workload in a console. Both the service path and the console path end in
 * App.Start. App.Start prepares the data folder, log and config file, loads the key and cloud
 * address, then starts the cloud, panel, till and second-screen components and the updater.
 * App.Hazirla must run before anything reads Cfg or writes the log, because it sets the config
 * path and the log folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.ServiceProcess;
using Alfa;

namespace EldaTix
{
    /// <summary>MimeroPOS Client — kasa programına (SambaPOS/AlfaPOS) bağlı Windows hizmeti ve konsol giriş noktası.
    /// Komut satırı: -kur / -kaldir (hizmet), -anahtar:..., -bildirim, -fisonizle:..., -panel, -console.</summary>
    public static class Program
    {
        /// <summary>Hizmet adı (sc.exe / services.msc)</summary>
        public const string HizmetAdi = "EltaTec";

        /// <summary>
        /// Main fills this before any other code runs. Keys ignore letter case, so -Panel and
        /// -panel are the same switch, and a switch without a colon is stored with an empty value.
        /// </summary>
        public static Dictionary<string, string> Opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string Opt(string k)
        {
            string v;
            // Returns null both for a missing option and for one given without a value, so a bare
            // -anahtar counts as absent; bare switches are tested with Opts.ContainsKey instead.
            return Opts.TryGetValue(k, out v) && v.Length > 0 ? v : null;
        }

        public static int Main(string[] args)
        {
            foreach (string raw in args)
            {
                var a = raw.TrimStart('/', '-');
                int p = a.IndexOf(':');
                if (p > 0) Opts[a.Substring(0, p)] = a.Substring(p + 1); else Opts[a] = "";
            }

            // The checks run in priority order and the first match returns, so -kur together with
            // -console installs the service and never reaches console mode.
            if (Opts.ContainsKey("kur")) return Hizmet(true);
            if (Opts.ContainsKey("kaldir")) return Hizmet(false);

            // Saving the key needs only Hazirla (config path and log). With -console the key is
            // saved inside App.Start instead and the program keeps running.
            if (Opt("anahtar") != null && !Opts.ContainsKey("console"))
            {
                App.Hazirla(); App.AnahtarYaz(Opt("anahtar"));
                Console.WriteLine("Anahtar kaydedildi.");
                return 0;
            }

            if (Opts.ContainsKey("bildirim"))
            {
                // Any failure of the notification task is swallowed and the exit code is still 0.
                try { Bildirim.Calistir(); } catch { }
                return 0;
            }

            if (Opt("fisonizle") != null)
            {
                try { Fis.Onizle(Opt("fisonizle")); Console.WriteLine("Fiş önizlemesi: " + Opt("fisonizle")); return 0; }
                catch (Exception e) { Console.WriteLine("Fiş önizlenemedi: " + e.Message); return 1; }
            }

            // A non-interactive session without -console is treated as the service control manager
            // starting the program.
            if (!Opts.ContainsKey("console") && !Environment.UserInteractive)
            { ServiceBase.Run(new Svc()); return 0; }

            // Hizmet zaten kuruluysa ikinci örnek başlatılmaz, sipariş paneli açılır;
            // “-console” ile yine de konsolda çalıştırılabilir.
            if (Opts.ContainsKey("panel") || (!Opts.ContainsKey("console") && HizmetKurulu()))
            {
                try { Panel.Ac(); } catch (Exception e) { Console.WriteLine("Sipariş paneli açılamadı: " + e.Message); return 1; }
                return 0;
            }

            // A start failure prints the whole exception and returns 1. On success the main thread
            // sleeps forever while the started components keep working on their own threads.
            try { App.Start(); }
            catch (Exception e) { Console.WriteLine("BAŞLATILAMADI: " + e); return 1; }
            Console.WriteLine("MimeroPOS Client " + App.Surum + " (konsol) — Ctrl+C ile durdurun");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Any error while listing services counts as not installed, which leads to console mode
        /// rather than the panel.
        /// </summary>
        private static bool HizmetKurulu()
        {
            try { foreach (var s in ServiceController.GetServices()) if (s.ServiceName == HizmetAdi) return true; }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns 0 on success; otherwise returns the sc.exe exit code, or 1 when removal fails.
        /// </summary>
        private static int Hizmet(bool kur)
        {
            var exe = System.Reflection.Assembly.GetEntryAssembly().Location;
            // Runs sc.exe without a window, prints its output only when the exit code is non-zero,
            // and returns that exit code.
            Func<string, int> sc = args =>
            {
                var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sc.exe", args)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
                var io = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) Console.WriteLine(io.Trim());
                return p.ExitCode;
            };

            // The result of stop is ignored, so a service that is already stopped is still
            // deleted; the pause gives a running service time to stop before the delete.
            if (!kur) { sc("stop " + HizmetAdi); Thread.Sleep(1500); return sc("delete " + HizmetAdi) == 0 ? 0 : 1; }

            // The executable path is wrapped in escaped quotes so a path with spaces stays one
            // argument, and sc.exe needs the space after binPath=, start= and DisplayName=.
            int code = sc("create " + HizmetAdi + " binPath= \"\\\"" + exe + "\\\"\" start= delayed-auto DisplayName= \"MimeroPOS Client\"");
            switch (code)
            {
                case 0:
                case 1073: /* zaten kurulu */
                case 1073 & 0xFF: /* Unix'te çıkış kodu 8 bit: 1073 → 49 */
                    // These steps also run when the service already existed, so running -kur again
                    // refreshes the description, failure policy and start. The policy restarts
                    // after 5, 10 and 30 seconds and resets the failure count after one day.
                    sc("description " + HizmetAdi + " \"MimeroPOS Client - kasa programi modulleri (Online Siparisler ...). Panel: pos-bulut.example/client\"");
                    sc("failure " + HizmetAdi + " reset= 86400 actions= restart/5000/restart/10000/restart/30000");
                    sc("start " + HizmetAdi);
                    return 0;
                default:
                    return code;
            }
        }
    }

    /// <summary>Windows hizmeti (program -kur ile gecikmeli otomatik kurulur); asıl işi paylaşılan App yapar.</summary>
    public class Svc : ServiceBase
    {
        /// <summary>
        /// Uses the same name as the sc.exe install so the service control manager can match this
        /// class to the installed service.
        /// </summary>
        public Svc() { ServiceName = Program.HizmetAdi; CanStop = true; CanShutdown = true; }
        protected override void OnStart(string[] args) { App.Start(); }
        protected override void OnStop() { App.Stop(); }
        protected override void OnShutdown() { App.Stop(); }
    }

    /// <summary>Paylaşılan uygulama hazırlığı/durdurma; hem hizmet hem konsol (-console) kullanır.</summary>
    public static class App
    {
        /// <summary>surum.txt okunamazsa kullanılan sürüm; güncelleyicinin varsayılan sürümü de budur.</summary>
        public const string VarsayilanSurum = "0.9.9";

        /// <summary>
        /// Set from config.json by Start and refreshed by AyarTazele; it is always kept trimmed and
        /// upper-cased.
        /// </summary>
        public static string Anahtar = "";
        public static string BulutUrl = "https://pos-bulut.example/client";
        public static string Root;
        public static string Veri;
        public static string Surum = VarsayilanSurum;

        public static void Hazirla()
        {
            Root = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            // Without PROGRAMDATA the program folder is used as the base, and -veri replaces the
            // whole data path.
            string pd = Environment.GetEnvironmentVariable("PROGRAMDATA") ?? Root;
            Veri = Program.Opt("veri") ?? Path.Combine(pd, "MimeroPOS", "Client");
            Directory.CreateDirectory(Veri);
            Log.Init(Path.Combine(Veri, "logs"));
            Cfg.PathFile = Path.Combine(Veri, "config.json");
            // An empty JSON object is written on first run so later Cfg reads find a file.
            if (!File.Exists(Cfg.PathFile)) Files.Write(Cfg.PathFile, "{}");
            // A missing, unreadable or empty surum.txt leaves the default version in place.
            try { string v = File.ReadAllText(Path.Combine(Root, "surum.txt")).Trim(); if (v.Length > 0) Surum = v; }
            catch { }
        }

        /// <summary>
        /// Null is stored as empty; for example " ab-12 " is stored as AB-12.
        /// </summary>
        public static void AnahtarYaz(string a) { Cfg.Update(c => { c["anahtar"] = (a ?? "").Trim().ToUpperInvariant(); }); }

        /// <summary>config.json'daki anahtarı ve bulut adresini yeniden oku; -bulut komut satırı seçeneği önceliklidir.</summary>
        public static void AyarTazele()
        {
            var c = Cfg.Read();
            string a = J.S(c, "anahtar").Trim().ToUpperInvariant();
            // An empty key in the file never clears the key in memory. The log line appears only
            // when a new key replaces an earlier non-empty one.
            if (a.Length > 0 && a != Anahtar) { if (Anahtar.Length > 0) Log.Write("Yeni aktivasyon anahtarı okundu."); Anahtar = a; }
            // The order of precedence is the -bulut option, then a non-empty bulutUrl in config,
            // then the current value, with trailing slashes removed.
            BulutUrl = (Program.Opt("bulut") ?? (J.S(c, "bulutUrl").Length > 0 ? J.S(c, "bulutUrl") : BulutUrl)).TrimEnd('/');
        }

        public static void Start()
        {
            Hazirla();
            Web.Init();

            // In console mode a -anahtar option is saved before the config is read, so it takes
            // precedence over the stored key.
            if (Program.Opt("anahtar") != null) AnahtarYaz(Program.Opt("anahtar"));
            var cfg = Cfg.Read();
            // Unlike AyarTazele, this assigns the key even when the file holds an empty one.
            Anahtar = J.S(cfg, "anahtar").Trim().ToUpperInvariant();

            // Komut satırı: -bulut:https://... — bulut adresini config.json'dakinin yerine kullanır
            BulutUrl = (Program.Opt("bulut") ?? (J.S(cfg, "bulutUrl").Length > 0 ? J.S(cfg, "bulutUrl") : BulutUrl)).TrimEnd('/');

            Log.Write("MimeroPOS Client " + Surum + " başladı. Veri: " + Veri + (Anahtar.Length == 0 ? "  (ANAHTAR GİRİLMEMİŞ)" : ""));

            // The SQL check runs on a pool thread so a slow or unreachable database does not hold
            // up start-up; its outcome goes only to the log and to the status fields in Samba.
            ThreadPool.QueueUserWorkItem(_ => { Samba.Denetle();
                Log.Write(Samba.SqlOk ? "Kasa programı veritabanı: " + Db.Source + " · sipariş sunucusu: " + Samba.MesajSunucusu
                                      : "UYARI - kasa programı veritabanına bağlanılamadı: " + Samba.SqlHata); });

            Bulut.Baslat();

            if (!Program.Opts.ContainsKey("panelyok")) Panel.Baslat();
            Kasa.Baslat();
            CiftEkran.Baslat();

            // Licensing and updater settings are applied after the other components start. The
            // updater receives the program folder, channel, default version and config.json in its
            // Never list, and -noupdate skips starting it.
            Alfa.License.CloudUrl = BulutUrl;

            Alfa.Updater.Root = Root;
            Alfa.Updater.Channel = "guncelleme";
            Alfa.Updater.DefaultVersion = VarsayilanSurum;
            Alfa.Updater.Never = new[] { "config.json" };
            if (!Program.Opts.ContainsKey("noupdate")) Alfa.Updater.Start(false);
        }

        public static void Stop()
        {
            // All three stops share one try block, so an exception ends the sequence early; the
            // stop message is logged either way.
            try { Bulut.Durdur(); Moduller.HepsiniDurdur(); Panel.Durdur(); } catch { }
            Log.Write("MimeroPOS Client durduruldu.");
        }
    }
}
