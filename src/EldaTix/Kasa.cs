/*
 * Keeps the local POS messaging server running and configured from one background thread. Baslat
 * starts Dongu, which waits 20 seconds, removes messaging services that this program's own log
 * files record as installed, and then loops once a minute. Every 30 minutes, or soon after
 * SimdiHazirla, Hazirla picks the product with Bizim and reads the server address from its
 * settings file. When that address is local, it sets up the service, the settings file and a
 * firewall rule; in every case it checks the API client row when Samba.SqlOk holds. Each minute
 * Bekci starts the service when it is stopped, or restarts it when its port stops answering, using
 * the static fields Hazirla sets; Durum reports the same fields. Bekci does nothing until Hazirla
 * has found an installed service at a local address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Security;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using Microsoft.Win32;

namespace EldaTix
{
    /// <summary>
    /// Kasa programının (SambaPOS ya da AlfaPOS) mesaj sunucusunun otomatik hazırlanması. Ayardaki mesaj sunucusu adresi yerelse
    /// hizmeti otomatik başlangıca ve hata sonrası yeniden başlatmaya alır, ayar dosyasında adres/port/mesaj istemcisini tamamlar,
    /// güvenlik duvarında portu açar; hizmet durmuşsa başlatır, çalışırken portu cevap vermezse yeniden başlatır. Adres başka
    /// bilgisayardaysa (terminal) hizmete dokunulmaz. Kasa veritabanına erişilebiliyorsa API uygulama kaydını denetler.
    /// Açılışta önceki sürümün yanlışlıkla kurduğu mesaj sunucusu hizmetlerini kaldırıp ayar dosyasını yedeğinden geri koyar.
    /// </summary>
    public static class Kasa
    {
        /// <summary>
        /// Set only once by Baslat; non-null means the loop is running, and Durum reports that as
        /// "calisiyor".
        /// </summary>
        private static Thread _th;
        /// <summary>
        /// True when YerelMi accepts the settings file's server address; Bekci only acts when this
        /// is true.
        /// </summary>
        private static bool _yerel;
        private static bool _bulundu;
        /// <summary>
        /// Port read from MessagingServerPort.dat by SunucuPortu; used for probing, for the
        /// firewall rule and as the target value in the settings file.
        /// </summary>
        private static int _port;
        /// <summary>
        /// Port found in the settings file, or the target port when the file holds none or 0; set
        /// to the target after a write. Only Durum reads it.
        /// </summary>
        private static int _ayarPort;
        /// <summary>
        /// Consecutive failed port probes while the service reports Running; with the one-minute
        /// loop, three failures take about three minutes.
        /// </summary>
        private static int _cevapsiz;
        /// <summary>
        /// Set by Bizim when both products' settings files exist; Hazirla then leaves every
        /// settings file unchanged.
        /// </summary>
        private static bool _belirsiz;
        //HizmetBul önbelleği (hangi ürün için bulunduğuyla birlikte)
        private static string _hizmetOnbellek;
        /// <summary>
        /// Product Ad the cached service name belongs to, so a lookup for the other product ignores
        /// the cache.
        /// </summary>
        private static string _hizmetOnbellekPos;
        /// <summary>
        /// Times Bekci started the service; entries older than 30 minutes are dropped before
        /// counting.
        /// </summary>
        private static readonly List<DateTime> _baslatmalar = new List<DateTime>();
        /// <summary>
        /// Until this UTC time Bekci does not start a stopped service; it is set 6 hours ahead
        /// after repeated starts.
        /// </summary>
        private static DateTime _zorlamaBitis = DateTime.MinValue;
        /// <summary>
        /// Last time a start was reported through Bulut.Olay; limits those reports to one per 60
        /// minutes.
        /// </summary>
        private static DateTime _sonBaslatOlay = DateTime.MinValue;

        /// <summary>
        /// Paths and names for one supported product, used to find its settings file, its messaging
        /// service and the service executables.
        /// </summary>
        private class Pos
        {
            public string Ad;            //ürün adı
            public string Kok;           //veri klasörü (ProgramData)
            public string AyarAdi;       //ayar dosyasının adı
            public string Hizmet;        //mesaj sunucusu hizmet adı (yaygın olanı)
            public string Gorunen;       //hizmetin görünür adı
            public string[] Exeler;      //hizmet yolunda aranan EXE adları
            public string[] Klasorler;   //kurulum klasörü denemeleri
            /// <summary>
            /// Settings file full path, the data folder joined with the file name; Bizim,
            /// YerelSunucuPortu and the cleanup match products by it.
            /// </summary>
            public string AyarYolu { get { return Path.Combine(Kok, AyarAdi); } }
        }

        /// <summary>
        /// Falls back to the fixed folder when the PROGRAMDATA variable is unset.
        /// </summary>
        private static string PD
        {
            get { return Environment.GetEnvironmentVariable("PROGRAMDATA") ?? @"C:\ProgramData"; }
        }

        //Desteklenen ürünler sırayla denenir: SambaPOS, AlfaPOS.
        private static Pos[] Poslar()
        {
            // Index order matters: Bizim returns poslar[1] or poslar[0] by position. A new array
            // is built on every call, so products are compared by Ad and never by reference.
            return new Pos[]
            {
                new Pos { Ad = "SambaPOS", Kok = Path.Combine(PD, "SambaPOS", "SambaPOS5"), AyarAdi = "SambaSettings.txt",
                          Hizmet = "SambaPOS-MessagingServer", Gorunen = "SambaPOS MessagingServer",
                          Exeler = new[] { "Samba.MessagingServer.WindowsService64.exe", "Samba.MessagingServer.WindowsService.exe" },
                          Klasorler = new[] { @"%ProgramFiles(x86)%\SambaPOS5", @"%ProgramFiles%\SambaPOS5", @"C:\SambaPOS5", @"C:\SambaPOS" } },
                new Pos { Ad = "AlfaPOS", Kok = Path.Combine(PD, "AlfaPOS", "AlfaPOS5"), AyarAdi = "AlfaSettings.txt",
                          Hizmet = "AlfaPos-MessagingServer", Gorunen = "AlfaPos MessagingServer",
                          Exeler = new[] { "Alfa.MessagingServer.WindowsService64.exe", "Alfa.MessagingServer.WindowsService.exe" },
                          Klasorler = new[] { @"C:\alfapos", @"C:\AlfaPOS5", @"%ProgramFiles(x86)%\AlfaPOS5", @"%ProgramFiles%\AlfaPOS5", @"%ProgramFiles(x86)%\AlfaPOS", @"%ProgramFiles%\AlfaPOS" } },
            };
        }

        /// <summary>
        /// Guards only _son; the other status fields are written by the loop thread and read by
        /// Durum without a lock.
        /// </summary>
        private static readonly object _kilit = new object();
        private static string _posAd = "";
        private static string _ayarYolu = "";
        private static string _hizmet = "";
        /// <summary>
        /// Service status text from the last Bekci pass, or "yok" when the service has vanished.
        /// </summary>
        private static string _hizmetDurum = "";
        /// <summary>
        /// Warning text shown by Durum; empty once Hazirla has found a product.
        /// </summary>
        private static string _uyari = "";
        /// <summary>
        /// Newest entry first, at most 10 entries, each with time and text.
        /// </summary>
        private static readonly List<object> _son = new List<object>();
        /// <summary>
        /// With the "kuru" option, actions are only written to the log with a "[kuru]" prefix and
        /// never performed; Bekci and the cleanup skip everything.
        /// </summary>
        private static bool Kuru { get { return Program.Opts.ContainsKey("kuru"); } }
        /// <summary>
        /// A port-unresponsive restart is done at most once every 15 minutes.
        /// </summary>
        private static DateTime _sonYenidenBaslatma = DateTime.MinValue;
        /// <summary>
        /// MinValue makes the 30-minute check in Dongu pass on the next pass; SimdiHazirla and
        /// Bekci reset it to this value.
        /// </summary>
        private static DateTime _sonHazirlik = DateTime.MinValue;
        //Aynı anahtarla son yazılanın aynısı tekrar günlüğe yazılmaz.
        private static readonly Dictionary<string, string> _sonLog = new Dictionary<string, string>();

        /// <summary>
        /// Logs m under key k unless the last message logged under the same key was identical. For
        /// example, the "bekci" error is written once and then again only when its text changes.
        /// The log write is done after the lock is released.
        /// </summary>
        private static void LogBir(string k, string m)
        {
            lock (_sonLog)
            {
                // The dictionary is updated before the write, so a message is remembered even if
                // the log write fails.
                string eski; if (_sonLog.TryGetValue(k, out eski) && eski == m) return; _sonLog[k] = m;
            }
            Alfa.Log.Write(m);
        }

        /// <summary>
        /// In a non-interactive session, such as running as a service, the thread always starts;
        /// interactively only with the "kasa" option. A second call returns early because _th is
        /// already set.
        /// </summary>
        public static void Baslat()
        {
            if (_th != null) return;
            // Environment.UserInteractive is false when the process runs without a desktop
            // session, for example as a Windows service.
            if (Environment.UserInteractive && !Program.Opts.ContainsKey("kasa")) return;   //etkileşimli oturumda yalnız "kasa" seçeneğiyle
            // A background thread, so it does not keep the process alive at exit.
            _th = new Thread(Dongu) { IsBackground = true, Name = "kasa" };
            _th.Start();
        }

        //elle istek: bir sonraki turda hemen yapılandırılır
        public static void SimdiHazirla() { _sonHazirlik = DateTime.MinValue; }

        //Günlüğe ve son 10 işlem listesine yazar; olay ise buluta da bildirilir.
        private static void Yapildi(string metin, bool olay)
        {
            // Every action is logged; the list trim keeps only the newest 10 entries.
            Alfa.Log.Write("[kasa] " + metin);
            lock (_kilit) { _son.Insert(0, Alfa.J.Obj("zaman", Alfa.J.NowMs(), "metin", metin)); while (_son.Count > 10) _son.RemoveAt(_son.Count - 1); }
            // Reported events are prefixed with the product name once Hazirla has set it.
            if (olay) Bulut.Olay("samba", (_posAd.Length > 0 ? _posAd + ": " : "") + metin);
        }

        private static void Dongu()
        {
            // Nothing is checked for the first 20 seconds after start.
            Thread.Sleep(20000);
            //önceki sürümün yanlışlıkla kurduğu mesaj sunucusu hizmetleri temizlenir
            try { YanlisKurulanlariTemizle(); } catch (Exception ex) { Alfa.Log.Write("[kasa] 0.9.2 temizliği: " + ex.Message); }
            // Hazirla and Bekci are in separate try blocks, so an exception in one never skips the
            // other, and the loop never exits.
            while (true)
            {
                // The timestamp is set before Hazirla runs, so a Hazirla that throws is retried
                // after 30 minutes and not every minute.
                try { if ((DateTime.UtcNow - _sonHazirlik).TotalMinutes >= 30) { _sonHazirlik = DateTime.UtcNow; Hazirla(); } }
                catch (Exception ex) { Alfa.Log.Write("[kasa] otomatik hazırlık: " + ex.Message); }
                try { Bekci(); }
                catch (Exception ex) { LogBir("bekci", "[kasa] mesaj sunucusu denetimi: " + ex.Message); }
                // One pass a minute; SimdiHazirla therefore takes effect within about 60 seconds.
                Thread.Sleep(60000);
            }
        }

        /// <summary>
        /// Returns false for a missing service or any error while reading the status, not only when
        /// it is stopped.
        /// </summary>
        private static bool Calisiyor(string hizmet)
        {
            try { using (var s = new ServiceController(hizmet)) return s.Status == ServiceControllerStatus.Running; }
            catch { return false; }
        }

        //Bilgisayardaki kasa programı: iki ürünün de ayar dosyası varsa önce hizmeti çalışan, sonra hizmeti kurulu olan tek ürün;
        //değilse kasa programının kullandığı ayar dosyasının ürünü; o da yoksa ayar dosyası bulunan tek ürün.
        private static Pos Bizim()
        {
            // Path returned by Samba.AyarDosyasi; used only when the two-file case does not settle
            // the product.
            string ayar = Samba.AyarDosyasi();
            Pos[] poslar = Poslar();
            List<Pos> adli = poslar.Where(x => File.Exists(x.AyarYolu)).ToList();
            // A side effect that Hazirla reads after this call to decide whether settings files
            // may be edited.
            _belirsiz = adli.Count > 1;
            if (_belirsiz)
            {
                // A running service decides first. If both or neither are running, an installed
                // service decides; if that is still not one product, the path rules below apply.
                List<Pos> canli = adli.Where(x => { string h = HizmetBul(x); return h != null && Calisiyor(h); }).ToList();
                if (canli.Count == 1) return canli[0];
                List<Pos> kurulu = adli.Where(x => HizmetBul(x) != null).ToList();
                if (kurulu.Count == 1) return kurulu[0];
            }
            if (!string.IsNullOrEmpty(ayar))
            {
                // GetFullPath normalises both paths so relative or differently written paths
                // compare equal, ignoring case.
                Pos p = poslar.FirstOrDefault(x => string.Equals(Path.GetFullPath(x.AyarYolu), Path.GetFullPath(ayar), StringComparison.OrdinalIgnoreCase));
                if (p != null) return p;
                //ayar dosyası bilinen yolda değilse yolundaki ürün adına bakılır
                if (ayar.IndexOf("AlfaPOS", StringComparison.OrdinalIgnoreCase) >= 0) return poslar[1];
                if (ayar.IndexOf("SambaPOS", StringComparison.OrdinalIgnoreCase) >= 0) return poslar[0];
            }
            // With two settings files and no decision above, this returns null, because the count
            // is not 1.
            return adli.Count == 1 ? adli[0] : null;
        }

        //Ayar dosyası desteklenen bir ürüne aitse ve hizmeti kuruluysa mesaj sunucusunun portu; değilse 0.
        public static int YerelSunucuPortu(string ayarDosyasi)
        {
            try
            {
                // A null argument becomes "", for which GetFullPath throws ArgumentException; the
                // catch then returns 0.
                Pos p = Poslar().FirstOrDefault(x => string.Equals(Path.GetFullPath(x.AyarYolu), Path.GetFullPath(ayarDosyasi ?? ""), StringComparison.OrdinalIgnoreCase));
                // Returns 0 when the file belongs to no product or that product has no messaging
                // service installed.
                return (p == null || HizmetBul(p) == null) ? 0 : SunucuPortu(p);
            }
            catch { return 0; }
        }

        //Mesaj sunucusunun port dosyası; okunamazsa 9000
        private static int SunucuPortu(Pos p)
        {
            try
            {
                // The .dat file sits in the product's data folder next to the settings file.
                string dat = Path.Combine(p.Kok, "MessagingServerPort.dat");
                if (File.Exists(dat))
                {
                    // Looks for "Port": followed by 2 to 5 digits. "Port": 9001 gives 9001;
                    // "Port": 70000 matches but fails the range check below, and a single digit
                    // never matches.
                    Match m = Regex.Match(File.ReadAllText(dat), "\"Port\"\\s*:\\s*(\\d{2,5})");
                    if (m.Success) { int v = int.Parse(m.Groups[1].Value); if (v > 0 && v < 65536) return v; }
                }
            }
            catch { }
            // Used when the file is missing, unreadable, has no match or holds an out-of-range
            // value.
            return 9000;
        }

        public static bool YerelMi(string ad)
        {
            // An empty address counts as local, so a settings file with no server name is treated
            // as this machine.
            if (string.IsNullOrWhiteSpace(ad)) return true;
            string a = Regex.Replace(ad.Trim(), "^[a-z]+://", "", RegexOptions.IgnoreCase).Split('/')[0];
            // Brackets are trimmed after the port is removed, so "[::1]:9000" becomes "::1" and
            // counts as local.
            a = Regex.Replace(a, ":\\d+$", "").Trim('[', ']');
            if (a.Length == 0 || a == "127.0.0.1" || a == "::1" || a == "." || a.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
            if (a.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
            // Compares against every address DNS gives for this host name; a DNS failure leaves
            // the address treated as remote.
            try { foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName())) if (ip.ToString() == a) return true; } catch { }
            return false;
        }

        //---- Windows hizmeti
        //hizmet adı: önce kasa programının bilinen adı, sonra yolunda ürünün EXE'si bulunan hizmet
        private static string HizmetBul(Pos p)
        {
            // The cache is used only for the same product, a non-null name and a service that
            // still exists.
            if (_hizmetOnbellekPos == p.Ad && _hizmetOnbellek != null && Urunler.HizmetVar(_hizmetOnbellek)) return _hizmetOnbellek;
            string bulunan = null;
            // The product's usual service name is tried before any registry scan.
            if (Urunler.HizmetVar(p.Hizmet)) bulunan = p.Hizmet;
            else
            {
                try
                {
                    // Scans every service key for an ImagePath containing one of the product's
                    // executable names; the first match in registry order wins, and errors leave
                    // the result null.
                    using (RegistryKey srv = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                    {
                        foreach (string ad in srv.GetSubKeyNames())
                        {
                            using (RegistryKey k = srv.OpenSubKey(ad))
                            {
                                string img = k == null ? "" : Convert.ToString(k.GetValue("ImagePath") ?? "");
                                if (p.Exeler.Any(e => img.IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0) && Urunler.HizmetVar(ad)) { bulunan = ad; break; }
                            }
                        }
                    }
                }
                catch { }
            }
            // A null result is stored too, but the check at the top never serves a null, so a
            // missing service is searched for again on each call.
            _hizmetOnbellek = bulunan;
            _hizmetOnbellekPos = p.Ad;
            return bulunan;
        }

        //kurulum klasöründeki mesaj sunucusu EXE'si (bilinen klasörler ve kaldırma kayıtlarındaki kurulum yerleri)
        private static string ExeBul(Pos p)
        {
            List<string> klasorler = p.Klasorler.Select(Environment.ExpandEnvironmentVariables).ToList();
            try
            {
                foreach (string kok in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                    using (RegistryKey un = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(kok))
                    {
                        if (un == null) continue;
                        foreach (string ad in un.GetSubKeyNames())
                            using (RegistryKey k = un.OpenSubKey(ad))
                            {
                                if (k == null) continue;
                                string isim = Convert.ToString(k.GetValue("DisplayName") ?? "");
                                string yol = Convert.ToString(k.GetValue("InstallLocation") ?? "");
                                if (isim.IndexOf(p.Ad, StringComparison.OrdinalIgnoreCase) >= 0 && yol.Length > 0) klasorler.Add(yol);
                            }
                    }
            }
            catch { }
            foreach (string k in klasorler.Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (string exe in p.Exeler)
                    if (exe.Contains("64") && !Environment.Is64BitOperatingSystem) continue;  //64 bitlik EXE 32 bit sistemde atlanır
                    else { string yol = Path.Combine(k, exe); if (File.Exists(yol)) return yol; }
            return null;
        }

        private static int Sc(string arg)
        {
            // The output is redirected and read to the end before waiting, so the child is not
            // left blocked on a full pipe.
            var psi = new ProcessStartInfo("sc.exe", arg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            Process pr = Process.Start(psi); pr.StandardOutput.ReadToEnd(); pr.WaitForExit(30000);
            // The sc.exe exit code; the cleanup treats anything other than 0 as a failed delete.
            return pr.ExitCode;
        }

        //Mono'da ServiceController.StartType yok; okunamazsa otomatik sayılır (ayrı yöntemde: yoksa çağıranın derlenmesi düşer)
        private static ServiceStartMode BaslangicTuru(ServiceController s) { try { return StartType(s); } catch (MissingMethodException) { return ServiceStartMode.Automatic; } }
        /// <summary>
        /// Kept as its own method so a missing property only fails when this method is compiled,
        /// which BaslangicTuru catches.
        /// </summary>
        private static ServiceStartMode StartType(ServiceController s) { return s.StartType; }

        //---- port yoklaması (soket)
        private static bool PortCevapVeriyor(int port)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    IAsyncResult r = c.BeginConnect("127.0.0.1", port, null, null);
                    // True only when the connect finishes within 2.5 seconds and the socket is
                    // connected.
                    bool bagli = r.AsyncWaitHandle.WaitOne(2500) && c.Connected;
                    // EndConnect completes the pending operation; its refused or timeout exception
                    // is ignored because bagli already holds the result.
                    try { c.EndConnect(r); } catch { }
                    return bagli;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds the product's service, stores its name in _hizmet and makes it start automatically
        /// and restart after failures; then runs Bekci at once, so a stopped service is handled in
        /// the same pass.
        /// </summary>
        private static void HizmetHazirla(Pos p, int port)
        {
            string ad = HizmetBul(p);
            if (ad == null)
            {
                // An empty _hizmet makes Bekci, the settings-file step and the firewall step skip
                // this product.
                _hizmet = "";
                _uyari = p.Ad + " Mesaj Sunucusu bu bilgisayarda hizmet olarak kurulu değil. Kasa programının kurulumundan Mesaj Sunucusunu kurun (terminal bilgisayarıysa gerekmez).";
                LogBir("hizmetyok", "[kasa] " + _uyari);
                return;
            }
            _hizmet = ad;
            if (Kuru) { Alfa.Log.Write("[kuru] " + ad + " otomatik başlangıç + yeniden başlatma ayarı"); return; }
            using (var svc = new ServiceController(ad))
            {
                // Only a running service set to Manual is switched to auto start; Disabled and
                // other modes are left as they are.
                if (svc.Status == ServiceControllerStatus.Running && BaslangicTuru(svc) == ServiceStartMode.Manual)
                {
                    Sc("config \"" + ad + "\" start= auto");
                    Yapildi("Mesaj Sunucusu otomatik başlangıca alındı.", true);
                }
                // Failure actions restart after 5, 10 and 30 seconds; the failure count resets
                // after 86400 seconds, one day.
                if (svc.Status == ServiceControllerStatus.Running)
                    Sc("failure \"" + ad + "\" reset= 86400 actions= restart/5000/restart/10000/restart/30000");
            }
            Bekci();
        }

        private static void Bekci()
        {
            // Bekci needs a found product, a local address and a service name, and never acts in
            // dry-run mode.
            if (!_bulundu || !_yerel || string.IsNullOrEmpty(_hizmet) || Kuru) return;
            // The service has vanished: the MinValue makes Hazirla run on the next loop pass and
            // search for it again.
            if (!Urunler.HizmetVar(_hizmet)) { _hizmetDurum = "yok"; _sonHazirlik = DateTime.MinValue; return; }   //hizmet silinmiş; sonraki hazırlık turunda yeniden aranır
            using (var svc = new ServiceController(_hizmet))
            {
                _hizmetDurum = svc.Status.ToString();
                // A Disabled start type is left alone; this is logged once per message text.
                if (BaslangicTuru(svc) == ServiceStartMode.Disabled) { LogBir("devredisi", "[kasa] " + _hizmet + " devre dışı bırakılmış; dokunulmadı."); return; }   //yönetici öyle istemiş
                if (svc.Status == ServiceControllerStatus.Stopped || svc.Status == ServiceControllerStatus.Paused)
                {
                    //port başka bir sunucuda cevap veriyorsa başlatılmaz
                    if (PortCevapVeriyor(_port)) { LogBir("portdolu", "[kasa] " + _hizmet + " durmuş ama " + _port + " portunda başka bir sunucu çalışıyor; başlatılmadı."); return; }
                    // While the 6-hour back-off runs, the stopped service is silently left
                    // stopped.
                    if (DateTime.UtcNow < _zorlamaBitis) return;
                    _baslatmalar.RemoveAll(x => (DateTime.UtcNow - x).TotalMinutes > 30);
                    // Example: starts at 10:00, 10:05 and 10:10 all fall within 30 minutes, so the
                    // attempt at 10:15 sees 3, sets the back-off until 16:15 and clears the list.
                    if (_baslatmalar.Count >= 3)
                    { _zorlamaBitis = DateTime.UtcNow.AddHours(6); _baslatmalar.Clear(); Yapildi("Mesaj Sunucusu başlatılınca tekrar tekrar duruyor; 6 saat zorlanmayacak. Kasa programının Mesaj Sunucusu ayarını denetleyin.", true); return; }   //döngü olmasın
                    _baslatmalar.Add(DateTime.UtcNow);
                    // A paused service is resumed with Continue; a stopped one is started.
                    if (svc.Status == ServiceControllerStatus.Paused) svc.Continue(); else svc.Start();
                    // Waits at most 45 seconds; a timeout is ignored, and the refreshed status
                    // below reports the outcome.
                    try { svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(45)); } catch { }
                    svc.Refresh(); _hizmetDurum = svc.Status.ToString(); _cevapsiz = 0;
                    //hizmetin düş-başlat döngüsü gürültü olmasın: olay 60 dakikada bir
                    bool olay = (DateTime.UtcNow - _sonBaslatOlay).TotalMinutes >= 60; if (olay) _sonBaslatOlay = DateTime.UtcNow;
                    Yapildi("Mesaj Sunucusu kapalıydı, " + (svc.Status == ServiceControllerStatus.Running ? "başlatıldı." : "başlatılamadı (" + svc.Status + ")."), olay);
                }
                else if (svc.Status == ServiceControllerStatus.Running)
                {
                    // A successful probe clears the failure count.
                    if (PortCevapVeriyor(_port)) { _cevapsiz = 0; return; }
                    _cevapsiz++;
                    // A restart needs at least 3 consecutive failures and 15 minutes since the
                    // last one. Failures at minutes 1, 2 and 3 restart at minute 3; later failures
                    // keep counting until 15 minutes have passed.
                    if (_cevapsiz < 3 || (DateTime.UtcNow - _sonYenidenBaslatma).TotalMinutes < 15) return;
                    _cevapsiz = 0; _sonYenidenBaslatma = DateTime.UtcNow;
                    // Stop and start are each capped by a wait; start is only tried when the
                    // service has really stopped.
                    try { svc.Stop(); svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60)); } catch { }
                    try { svc.Refresh(); if (svc.Status == ServiceControllerStatus.Stopped) { svc.Start(); svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(45)); } } catch { }
                    svc.Refresh(); _hizmetDurum = svc.Status.ToString();
                    Yapildi("Mesaj Sunucusu " + _port + " portundan cevap vermiyordu; yeniden başlatıldı.", true);
                }
            }
        }

        //---- ayar dosyası (SettingsObject XML'i; biçimi korumak için metin üzerinde değiştirilir)
        private static string Oge(string t, string ad)
        {
            // Returns the first element of that name whose text contains no '<', HTML-decoded and
            // trimmed; a missing or self-closing element gives "".
            Match m = Regex.Match(t, "<" + ad + ">([^<]*)</" + ad + ">");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
        }

        private static string OgeYaz(string t, string ad, string deger)
        {
            // The value is XML-escaped before it goes into the text.
            string d = SecurityElement.Escape(deger);
            // Matches either the filled form or the self-closing form, and only the first
            // occurrence is replaced.
            var rx = new Regex("<" + ad + ">[^<]*</" + ad + ">|<" + ad + "\\s*/>");
            if (rx.IsMatch(t)) return rx.Replace(t, "<" + ad + ">" + d + "</" + ad + ">", 1);
            int son = t.LastIndexOf("</SettingsObject>", StringComparison.Ordinal);
            // Returns null when the element is missing and there is no closing root tag to insert
            // before; callers treat null as a failed edit.
            if (son < 0) return null;
            return t.Substring(0, son) + "<" + ad + ">" + d + "</" + ad + ">" + t.Substring(son);
        }

        private static bool XmlGecerli(string t)
        {
            try
            {
                // A null XmlResolver means no external resources are resolved while loading.
                var x = new XmlDocument { XmlResolver = null };
                x.LoadXml(t);
                // Parsing alone is not enough: the root element must be SettingsObject.
                return x.DocumentElement != null && x.DocumentElement.Name == "SettingsObject";
            }
            catch { return false; }
        }

        /// <summary>
        /// Edits the settings file as text, keeping its layout. It fills in the server name, sets
        /// the port and turns on the messaging client, and writes only when something changed; a
        /// backup is taken before each write.
        /// </summary>
        private static void AyarDosyasiHazirla(Pos p, int port)
        {
            string yol = p.AyarYolu;
            if (!File.Exists(yol)) return;
            byte[] ham = File.ReadAllBytes(yol);
            // The raw bytes are read so a UTF-8 BOM can be detected here and written back at the
            // end.
            bool bom = ham.Length >= 3 && ham[0] == 0xEF && ham[1] == 0xBB && ham[2] == 0xBF;
            string eski = new UTF8Encoding(false).GetString(ham, bom ? 3 : 0, ham.Length - (bom ? 3 : 0));
            if (!XmlGecerli(eski)) { LogBir("xml", "[kasa] " + yol + " beklenen XML biçiminde değil; dokunulmadı."); return; }
            var degisen = new List<string>();
            string yeni = eski;
            // The address is filled in only when empty; any existing value, local or remote, is
            // kept.
            if (Oge(eski, "MessagingServerName").Length == 0)
            {
                yeni = OgeYaz(yeni, "MessagingServerName", "http://127.0.0.1");
                degisen.Add("adres 127.0.0.1");
            }
            int eskiPort;
            // A missing or non-numeric port parses to 0, which differs from any target and is
            // therefore written.
            int.TryParse(Oge(eski, "MessagingServerPort"), out eskiPort);
            // Once any OgeYaz has returned null, the later edits are skipped.
            if (yeni != null && eskiPort != port)
            {
                yeni = OgeYaz(yeni, "MessagingServerPort", port.ToString());
                // Example: the file holds 9000 and the .dat file gives 9001, so 9001 is written
                // and "port 9000 → 9001" is logged.
                degisen.Add("port " + (eskiPort > 0 ? eskiPort + " → " : "") + port);
            }
            if (yeni != null && !Oge(eski, "StartMessagingClient").Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                yeni = OgeYaz(yeni, "StartMessagingClient", "true");
                degisen.Add("mesaj istemcisi açık");
            }
            // Durum sees the file's current port until a write succeeds.
            _ayarPort = eskiPort > 0 ? eskiPort : port;
            // With no change there is no backup and no write.
            if (degisen.Count == 0) return;
            // The edited text must still parse with a SettingsObject root before it is written.
            if (yeni == null || !XmlGecerli(yeni)) { LogBir("xml2", "[kasa] " + yol + " güncellenemedi (biçim tanınmadı); dokunulmadı."); return; }
            if (Kuru) { Alfa.Log.Write("[kuru] " + yol + ": " + string.Join(", ", degisen)); return; }
            // The timestamp in the backup name sorts in time order; the cleanup restores the
            // earliest of these backups.
            File.Copy(yol, yol + ".mimero-yedek-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
            byte[] yaz = new UTF8Encoding(false).GetBytes(yeni);
            if (bom) yaz = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(yaz).ToArray();
            string gecici = yol + ".mimero-yaziliyor";
            // The new content is written in full to a side file and then copied over the settings
            // file, so the file is never written in place byte by byte.
            File.WriteAllBytes(gecici, yaz);
            File.Copy(gecici, yol, true);
            File.Delete(gecici);
            _ayarPort = port;
            Yapildi(p.AyarAdi + " ayarlandı: " + string.Join(", ", degisen) + ". (" + p.Ad + " bir sonraki açılışta okur; yedek alındı.)", true);
            // Samba.MesajAdresiTazele is called only after the file has actually changed.
            Samba.MesajAdresiTazele();
        }

        //---- güvenlik duvarı: mesaj sunucusu portu için gelen TCP kuralı
        private static void GuvenlikDuvari(int port)
        {
            // The rule name contains the port, so a new port gets its own rule name.
            string kural = "MimeroPOS Mesaj Sunucusu " + port;
            try
            {
                Process goster = Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"" + kural + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
                goster.StandardOutput.ReadToEnd(); goster.WaitForExit(10000);
                // An exit code of 0 from "show rule" means a rule with this name exists, so
                // nothing is added.
                if (goster.ExitCode == 0) return;
                if (Kuru) { Alfa.Log.Write("[kuru] güvenlik duvarında TCP " + port + " açılır"); return; }
                // Adds an inbound allow rule for TCP on this port, for every profile.
                var psi = new ProcessStartInfo("netsh", "advfirewall firewall add rule name=\"" + kural + "\" dir=in action=allow protocol=TCP localport=" + port + " profile=any") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                Process ekle = Process.Start(psi); ekle.StandardOutput.ReadToEnd(); ekle.WaitForExit(10000);
                // Logged locally only; a firewall change is not sent through Bulut.Olay.
                if (ekle.ExitCode == 0) Yapildi("Güvenlik duvarında Mesaj Sunucusu portu açıldı (TCP " + port + ").", false);
            }
            catch (Exception ex) { LogBir("fw", "[kasa] güvenlik duvarı ayarlanamadı: " + ex.Message); }
        }

        //---- kasa programında etkin API uygulama kaydı yoksa eklenir
        private static void ApiKaydi()
        {
            try
            {
                // If Samba.Q returns any active client row, nothing is done.
                if (Samba.Q("SELECT TOP 1 1 FROM GraphqlClients WHERE Active = 1").Count > 0) return;
                if (Kuru) { Alfa.Log.Write("[kuru] kasa programına 'ensaripos' API uygulama kaydı eklenir"); return; }
                // Inserts a row with the fixed identifier, or re-activates it when it already
                // exists but is inactive.
                Alfa.Db.Query("IF NOT EXISTS (SELECT 1 FROM GraphqlClients WHERE Identifier='ensaripos') INSERT INTO GraphqlClients (Identifier,Name,Secret,ApplicationType,Active,RefreshTokenLifeTime,AuthorizationType,AllowedOrigin) VALUES ('ensaripos','MimeroPOS Client','',0,1,43200,0,'*') ELSE UPDATE GraphqlClients SET Active = 1 WHERE Identifier = 'ensaripos'");
                Yapildi("Kasa programına API uygulama kaydı eklendi (siparişlerin adisyona düşmesi için).", true);
            }
            catch (Exception ex) { LogBir("api", "[kasa] API uygulama kaydı denetlenemedi: " + ex.Message); }
        }

        //Önceki sürümün günlükte "kuruldu" diye kaydettiği mesaj sunucusu hizmetleri: çalışan ve cevap veren tek hizmet kalır,
        //öbürleri durdurulup silinir ve ayar dosyası ilk yedeğinden geri konur. İşlenenler kayıt dosyasında tutulur.
        private static void YanlisKurulanlariTemizle()
        {
            // The cleanup never runs in dry-run mode; it is retried on a later start.
            if (Kuru) return;
            // Names already handled are stored here, so each logged service is handled once across
            // restarts.
            string kayit = Path.Combine(App.Veri, "kasa-temizlik.json");
            var islenen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A missing or unreadable record leaves the set empty, so every logged name is looked
            // at again.
            try { foreach (object o in Alfa.J.LL(Alfa.J.Get(Alfa.J.ParseObj(Alfa.Files.Read(kayit)), "hizmetler"))) islenen.Add(Alfa.J.S(o)); }
            catch { }
            var kurulanlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Every log file is scanned for the install line, and the service name in
                // parentheses is collected.
                foreach (string dosya in Directory.GetFiles(Path.Combine(App.Veri, "logs")))
                    foreach (Match m in Regex.Matches(File.ReadAllText(dosya), "\\[kasa\\] Mesaj Sunucusu Windows hizmeti kuruldu \\(([^)]+)\\)"))
                        kurulanlar.Add(m.Groups[1].Value.Trim());
            }
            catch { }
            foreach (string h in kurulanlar)
            {
                if (islenen.Contains(h)) continue;
                // The product is found by its usual service name first, then by the service
                // HizmetBul finds for it.
                Pos p = Poslar().FirstOrDefault(x => x.Hizmet.Equals(h, StringComparison.OrdinalIgnoreCase)) ?? Poslar().FirstOrDefault(x => HizmetBul(x) == h);
                if (p == null) continue;
                Pos diger = Poslar().FirstOrDefault(x => x.Ad != p.Ad);
                bool digerKurulu = diger != null && HizmetBul(diger) != null;
                bool kurulu = Urunler.HizmetVar(h);
                bool ikiAyar = Poslar().Count(x => File.Exists(x.AyarYolu)) > 1;
                // The service is kept and marked handled only when it is installed, the other
                // product has no service, a single settings file exists, and it is running and
                // answering on its port.
                if (kurulu && !digerKurulu && !ikiAyar && Calisiyor(h) && PortCevapVeriyor(SunucuPortu(p))) { islenen.Add(h); continue; }
                if (kurulu)
                {
                    try
                    {
                        using (var s = new ServiceController(h))
                            if (s.Status != ServiceControllerStatus.Stopped) { s.Stop(); s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
                    }
                    catch { }
                    // When the delete fails, the name is not marked handled and the settings file
                    // is not restored, so the next start tries again.
                    if (Sc("delete \"" + h + "\"") != 0) { Alfa.Log.Write("[kasa] " + h + " hizmeti kaldırılamadı; sonraki açılışta yeniden denenecek."); continue; }
                    // The cache is cleared so later HizmetBul calls search again.
                    _hizmetOnbellek = null;
                    Yapildi("Önceki sürümün yanlışlıkla kurduğu " + p.Ad + " Mesaj Sunucusu hizmeti (" + h + ") kaldırıldı.", true);
                }
                try
                {
                    // Picks the earliest timestamped backup by name order; the restore also runs
                    // when the service was already gone.
                    string yedek = Directory.GetFiles(p.Kok, p.AyarAdi + ".mimero-yedek-*").OrderBy(x => x).FirstOrDefault();
                    if (yedek != null && File.Exists(p.AyarYolu))
                    {
                        // The current file is kept under a timestamped name before the backup is
                        // copied over it.
                        File.Copy(p.AyarYolu, p.AyarYolu + ".mimero-geri-alindi-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
                        File.Copy(yedek, p.AyarYolu, true);
                        Yapildi(p.AyarAdi + " önceki haline döndürüldü (" + Path.GetFileName(yedek) + ").", true);
                        Samba.MesajAdresiTazele();
                    }
                }
                catch (Exception ex) { Alfa.Log.Write("[kasa] " + p.AyarAdi + " geri konamadı: " + ex.Message); }
                islenen.Add(h);
            }
            // The record is rewritten only when the logs named at least one service.
            if (kurulanlar.Count > 0)
            {
                try { Alfa.Files.WriteAtomic(kayit, Alfa.J.Str(Alfa.J.Obj("hizmetler", islenen.Cast<object>().ToList(), "zaman", Alfa.J.NowMs()))); }
                catch { }
            }
        }

        private static void Hazirla()
        {
            // When Online.KasaYok holds, the product is marked not found and nothing is
            // configured, but the API check below is skipped too.
            if (Online.KasaYok)
            {
                _bulundu = false; _posAd = "";
                _uyari = "Bu işletme \"Kasa programı yok\" olarak işaretli; kasa ayarı yapılmaz.";
                return;
            }
            Pos p = Bizim();
            if (p == null)
            {
                _bulundu = false; _posAd = "";
                _uyari = "Bu bilgisayarda kasa programı (SambaPOS / AlfaPOS) ayarı bulunamadı.";
                return;
            }
            _bulundu = true;
            _posAd = p.Ad;
            _ayarYolu = p.AyarYolu;
            _uyari = "";
            string adres = "";
            // Read errors leave the address empty, which YerelMi counts as local.
            try { if (File.Exists(p.AyarYolu)) adres = Oge(File.ReadAllText(p.AyarYolu), "MessagingServerName"); } catch { }
            _yerel = YerelMi(adres);
            _port = SunucuPortu(p);
            if (_yerel)
            {
                HizmetHazirla(p, _port);
                // Settings files are edited only when a single product was found and its service
                // exists.
                if (!_belirsiz && !string.IsNullOrEmpty(_hizmet))
                {
                    try { AyarDosyasiHazirla(p, _port); }
                    catch (Exception ex) { LogBir("ayar", "[kasa] " + p.AyarAdi + " ayarlanamadı: " + ex.Message); }
                }
                else LogBir("belirsiz", "[kasa] bilgisayarda iki kasa programı ayarı var (ya da Mesaj Sunucusu hizmeti yok): ayar dosyalarına dokunulmadı, kullanılan: " + p.Ad + ".");
                // The firewall rule is added only when the local service exists.
                if (!string.IsNullOrEmpty(_hizmet)) GuvenlikDuvari(_port);
            }
            else LogBir("terminal", "[kasa] Mesaj Sunucusu başka bilgisayarda (" + adres + "); bu bilgisayar terminal — hizmete dokunulmadı.");
            // Runs for local and remote addresses alike, whenever Samba.SqlOk holds.
            if (Samba.SqlOk) ApiKaydi();
        }

        public static Dictionary<string, object> Durum()
        {
            List<object> son;
            // Only the action list is copied under the lock; the other fields are read as they
            // stand.
            lock (_kilit) son = _son.ToList();
            return Alfa.J.Obj("bulundu", _bulundu, "pos", _posAd, "ayarDosyasi", _ayarYolu, "yerel", _yerel, "hizmet", _hizmet,
                "hizmetDurum", _hizmetDurum, "port", _port, "ayarPort", _ayarPort, "mesajSunucusu", Samba.MesajSunucusu, "uyari", _uyari,
                "son", son, "kasaOk", Samba.SqlOk, "kasaHata", Samba.SqlHata, "calisiyor", _th != null);
        }
    }
}
