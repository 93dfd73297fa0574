/*
 * Shows a slideshow of images and videos to the customer on a second monitor, with the work split
 * between two processes that talk over the local panel's HTTP API. The service side keeps the
 * on/off flag, the two media folders under App.Veri and the duration and sound settings in the
 * "musteriEkrani" config section. It also lists and serves the media files and answers the desktop
 * side's polls. The nested Oturum runs in the desktop session and polls every five seconds,
 * sending the query fields ekran, tarayici and hata that OturumYokla reads. It then starts or
 * kills a full-screen browser on the non-primary screen. Requests that need the desktop, such as
 * opening a folder or restarting the browser, only travel back in a poll reply, so they take
 * effect at the next poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Alfa;

namespace EldaTix
{
    /// <summary>Müşteri ekranı (modül "ciftekran"): ikinci ekranda, müşteriye dönük, resim ve videolar.
    /// Hizmet klasörleri ve ayarı tutar; masaüstü oturumundaki Oturum (bildirim süreci) sayfayı tarayıcıda açar.</summary>
    public static class CiftEkran
    {
        /// <summary>
        /// Written by Uygula and read by Durum and the poll handler on request threads. The desktop
        /// side gets it as "acik" in the poll reply.
        /// </summary>
        public static volatile bool Acik;
        /// <summary>
        /// Listing and serving both lower-case a file's extension before comparing, so "A.JPG"
        /// still matches ".jpg".
        /// </summary>
        static readonly string[] ResimUz = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };
        static readonly string[] VideoUz = { ".mp4", ".webm", ".ogv", ".mov" };
        /// <summary>
        /// _oturumMs is the time of the last desktop poll in Unix ms, and _yeniden counts restart
        /// requests. Both are 64-bit and go through Interlocked, so a read is never torn on a
        /// 32-bit runtime.
        /// </summary>
        static long _oturumMs, _yeniden;
        static int _ekranSayisi;
        /// <summary>
        /// These hold the last values the desktop poll reported. _klasorIstek holds one pending
        /// open-folder request ("resim" or "video") and is empty when there is none.
        /// </summary>
        static string _tarayici = "", _oturumHata = "", _klasorIstek = "";

        /// <summary>
        /// Any type other than "video" maps to the image folder, so KlasorAc and Sun check the type
        /// themselves.
        /// </summary>
        static string Klasor(string tur) { return Path.Combine(App.Veri, "musteri-ekrani", tur == "video" ? "videolar" : "resimler"); }

        /// <summary>
        /// CreateDirectory does nothing for a folder that already exists, so calling this again is
        /// harmless.
        /// </summary>
        public static void Baslat()
        {
            Directory.CreateDirectory(Klasor("resim"));
            Directory.CreateDirectory(Klasor("video"));
        }

        public static void Uygula(bool acik)
        {
            // Returns early when the state is unchanged, so only real switches are logged.
            if (acik == Acik) return;
            Acik = acik;
            Log.Write("[müşteri ekranı] " + (acik ? "açıldı" : "kapatıldı"));
        }

        /// <summary>
        /// When the section is missing or J.D gives null, an empty dictionary is used, so readers
        /// fall back to their defaults of 8 seconds and no sound.
        /// </summary>
        static Dictionary<string, object> Ayar() { return J.D(J.Get(Cfg.Read(), "musteriEkrani")) ?? new Dictionary<string, object>(); }

        /// <summary>
        /// Returns bare file names filtered by extension and sorted case-insensitively. For
        /// example, "b.png", "A.jpg" and "notes.txt" give "A.jpg", "b.png". A missing or unreadable
        /// folder gives an empty list instead of an error.
        /// </summary>
        static List<object> Dosyalar(string tur)
        {
            var uz = tur == "video" ? VideoUz : ResimUz;
            try
            {
                return Directory.GetFiles(Klasor(tur)).Where(f => uz.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).Select(f => (object)Path.GetFileName(f)).ToList();
            }
            catch { return new List<object>(); }
        }

        /// <summary>
        /// "oturum" is true when the desktop side polled within the last 20 seconds, so about four
        /// missed 5-second polls mark the session as gone.
        /// </summary>
        public static Dictionary<string, object> Durum()
        {
            var a = Ayar();
            return J.Obj("acik", Acik, "sure", (long)J.NumOr(J.Get(a, "sure"), 8), "ses", J.IsTrue(a, "ses"),
                "oturum", J.NowMs() - Interlocked.Read(ref _oturumMs) < 20000, "ekranSayisi", _ekranSayisi, "tarayici", _tarayici, "oturumHata", _oturumHata,
                "resimler", Dosyalar("resim"), "videolar", Dosyalar("video"), "resimKlasoru", Klasor("resim"), "videoKlasoru", Klasor("video"));
        }

        /// <summary>sure: bir resmin ekranda kaldığı saniye (3-120); ses: videolar sesli mi.</summary>
        public static Dictionary<string, object> AyarKaydet(Dictionary<string, object> g)
        {
            // Only keys present in the request change, so a request with just "ses" keeps the
            // stored duration. The duration is clamped: 1 becomes 3, 500 becomes 120, and J.NumOr
            // falls back to 8. The method returns Durum so the caller sees the saved state.
            Cfg.Update(c =>
            {
                var a = J.D(J.Get(c, "musteriEkrani")) ?? new Dictionary<string, object>();
                if (g.ContainsKey("sure")) a["sure"] = (long)Math.Max(3, Math.Min(120, J.NumOr(J.Get(g, "sure"), 8)));
                if (g.ContainsKey("ses")) a["ses"] = J.IsTrue(g, "ses");
                c["musteriEkrani"] = a;
            });
            return Durum();
        }

        /// <summary>Sayfanın gösterdiği sıra: önce resimler, sonra videolar.</summary>
        public static Dictionary<string, object> Liste()
        {
            // File names are URL-escaped into /medya/ paths that Sun later splits and serves. For
            // example, "kampanya 1.png" becomes /medya/resim/kampanya%201.png.
            var l = Dosyalar("resim").Select(f => (object)J.Obj("tur", "resim", "url", "/medya/resim/" + Uri.EscapeDataString((string)f)))
                .Concat(Dosyalar("video").Select(f => (object)J.Obj("tur", "video", "url", "/medya/video/" + Uri.EscapeDataString((string)f)))).ToList();
            var a = Ayar();
            return J.Obj("liste", l, "sure", (long)J.NumOr(J.Get(a, "sure"), 8), "ses", J.IsTrue(a, "ses"));
        }

        /// <summary>Masaüstü oturumunun yoklaması: ekran sayısı, tarayıcı ve hatayı kaydeder; açık mı, yeniden açılsın mı, klasör açılsın mı döner.</summary>
        public static Dictionary<string, object> OturumYokla(Req q)
        {
            Interlocked.Exchange(ref _oturumMs, J.NowMs());
            // A missing or non-numeric ekran keeps the previous screen count. Browser and error,
            // by contrast, are overwritten with empty text when absent.
            int n; if (int.TryParse(q.Q("ekran"), out n)) _ekranSayisi = n;
            _tarayici = q.Q("tarayici") ?? ""; _oturumHata = q.Q("hata") ?? "";
            // Exchange reads and clears the pending folder request in one step, so each request is
            // delivered to exactly one poll. Two KlasorAc calls before a poll are delivered once.
            string k = Interlocked.Exchange(ref _klasorIstek, "");
            // yeniden is the raw counter, not a flag; Oturum compares it with the value it saw
            // last.
            return J.Obj("acik", Acik, "yeniden", Interlocked.Read(ref _yeniden), "klasor", k.Length > 0 ? Klasor(k) : "");
        }

        /// <summary>Klasörü masaüstü oturumu açar (hizmet masaüstüne pencere açamaz).</summary>
        public static Dictionary<string, object> KlasorAc(string tur)
        {
            // Only the two known types pass, because Klasor would map anything else to the image
            // folder.
            if (tur != "resim" && tur != "video") throw new Exception("Geçersiz klasör.");
            Directory.CreateDirectory(Klasor(tur));
            // The folder is queued here instead of opened; the next OturumYokla hands the path to
            // the desktop side. A later call before that poll replaces this one.
            _klasorIstek = tur;
            return J.Obj("ok", true, "klasor", Klasor(tur));
        }

        public static Dictionary<string, object> YenidenAc()
        {
            // The desktop side kills its browser when it sees the counter change, and starts a new
            // one in the same pass while the screen is on.
            Interlocked.Increment(ref _yeniden);
            return Durum();
        }

        /// <summary>GET /medya/{resim|video}/{dosya} — yalnız o klasördeki dosyalar.</summary>
        public static void Sun(Req q, Res s)
        {
            // Substring(7) drops the "/medya/" prefix, and the split keeps the rest of the name
            // whole. For example, /medya/video/a.mp4 gives tur "video" and ad "a.mp4", while
            // /medya/video gives an empty ad and a 404.
            var p = q.Path.Substring(7).Split(new[] { '/' }, 2);
            string tur = p[0], ad = p.Length > 1 ? p[1] : "";
            var uz = tur == "video" ? VideoUz : tur == "resim" ? ResimUz : null;
            // The combined path is only read after every check below passes.
            string yol = Path.Combine(Klasor(tur), ad);
            // All of these get the same 404: an unknown type, an empty name, a name with "..", a
            // slash, a backslash or a colon, an extension of the other kind (such as a .png under
            // video), or a file that does not exist.
            if (uz == null || ad.Length == 0 || ad.Contains("..") || ad.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                || !uz.Contains(Path.GetExtension(ad).ToLowerInvariant()) || !File.Exists(yol))
            { s.Json(404, J.Obj("hata", "Dosya yok")); return; }
            string u = Path.GetExtension(ad).ToLowerInvariant();
            // The content type follows the extension checked above. .mov is labelled like .mp4,
            // and .jpg and .jpeg fall to the final image/jpeg branch.
            string tip = u == ".mp4" || u == ".mov" ? "video/mp4" : u == ".webm" ? "video/webm" : u == ".ogv" ? "video/ogg"
                : u == ".png" ? "image/png" : u == ".gif" ? "image/gif" : u == ".webp" ? "image/webp" : u == ".bmp" ? "image/bmp" : "image/jpeg";
            // The whole file is read into memory for each request and sent with no-cache, so a
            // replaced file is fetched again, not taken from the browser cache.
            s.Send(200, tip, File.ReadAllBytes(yol), "no-cache");
        }

        /// <summary>Masaüstü oturumunda (bildirim süreci) çalışır: modül açıksa ve ikinci ekran varsa sayfayı
        /// o ekranda tam ekran tarayıcıda açar; kapanınca ya da ekran gidince kapatır.</summary>
        public class Oturum
        {
            /// <summary>
            /// Fires Yokla on a pool thread 2 s after construction and then every 5 s. The Oturum
            /// instance must stay referenced, or the timer can be collected and stop.
            /// </summary>
            readonly Timer _t;
            Process _p;
            /// <summary>
            /// -1 means no value seen yet, so the first poll only records the counter and is not
            /// taken as a restart request.
            /// </summary>
            long _yeniden = -1;
            /// <summary>
            /// Set to 1 while a Yokla pass runs, so a slow pass (for example an HTTP call that
            /// outlasts 5 s) makes later ticks return at once instead of overlapping.
            /// </summary>
            int _mesgul;

            public Oturum() { _t = new Timer(_ => Yokla(), null, 2000, 5000); }

            /// <summary>
            /// Edge in the fixed install paths comes before Chrome. After those, each PATH folder
            /// is searched for the listed names, and an entry that throws in Path.Combine is
            /// skipped. Empty text means nothing was found, which Yokla turns into an error
            /// message.
            /// </summary>
            static string Tarayici()
            {
                string[] yollar = { @"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe", @"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe",
                    @"%ProgramFiles%\Google\Chrome\Application\chrome.exe", @"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe" };
                foreach (string y in yollar) { string p = Environment.ExpandEnvironmentVariables(y); if (File.Exists(p)) return p; }
                foreach (string k in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                    foreach (string ad in new[] { "msedge.exe", "chrome.exe", "chromium", "chrome" })
                        try { string p = Path.Combine(k, ad); if (File.Exists(p)) return p; } catch { }
                return "";
            }

            /// <summary>
            /// HasExited can throw, for example for a process that never fully started; the catch
            /// counts that as not running.
            /// </summary>
            bool Calisiyor { get { try { return _p != null && !_p.HasExited; } catch { return false; } } }

            /// <summary>
            /// The handle is dropped whether or not Kill succeeds.
            /// </summary>
            void Kapat() { try { if (Calisiyor) _p.Kill(); } catch { } _p = null; }

            void Yokla()
            {
                // Leaves at once if another pass holds the flag. The finally clears it, also after
                // an exception.
                if (Interlocked.Exchange(ref _mesgul, 1) == 1) return;
                try
                {
                    // The screens are read on every pass, so a monitor plugged in or removed is
                    // noticed within about 5 s.
                    var ekranlar = System.Windows.Forms.Screen.AllScreens;
                    string tarayici = Tarayici(), hata = "";
                    // The error is worked out before the poll, so the service learns why nothing
                    // is shown even while the module is on.
                    if (ekranlar.Length < 2) hata = "İkinci ekran yok; müşteri ekranı açılmadı.";
                    else if (tarayici.Length == 0) hata = "Tarayıcı (Edge/Chrome) bulunamadı.";
                    // Each pass makes one GET to the local panel that both reports this session's
                    // state and fetches the reply it acts on. Any exception in the pass, such as
                    // an unreachable panel, is swallowed and leaves the browser as it is.
                    string taban = "http://127.0.0.1:" + Panel.Port;
                    Dictionary<string, object> c;
                    using (var wc = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                        c = J.ParseObj(wc.DownloadString(taban + "/api/musteri-ekrani/durum?ekran=" + ekranlar.Length
                            + "&tarayici=" + Uri.EscapeDataString(tarayici) + "&hata=" + Uri.EscapeDataString(hata)));
                    // A non-empty klasor is a folder path, which Process.Start opens through the
                    // shell in this desktop session. A failure is ignored and not retried, because
                    // the service already cleared the request.
                    if (J.S(c, "klasor").Length > 0) try { Process.Start(J.S(c, "klasor")); } catch { }
                    long yeniden = (long)J.NumOr(J.Get(c, "yeniden"), 0);
                    // yeni is true only when an earlier value exists and differs, for example 0
                    // then 1 after one YenidenAc.
                    bool yeni = _yeniden >= 0 && yeniden != _yeniden; _yeniden = yeniden;
                    // Kills the browser when the module is off, a screen or browser is missing, or
                    // a restart was asked for.
                    if (!J.IsTrue(c, "acik") || hata.Length > 0 || yeni) Kapat();
                    // After a restart kill, Calisiyor is false here, so the browser is started
                    // again in this same pass.
                    if (!J.IsTrue(c, "acik") || hata.Length > 0 || Calisiyor) return;
                    // Takes the first non-primary screen, falling back to ekranlar[1] when every
                    // screen reports primary. The length check above means that index exists.
                    var b = ekranlar.FirstOrDefault(e => !e.Primary) ?? ekranlar[1];
                    // A fixed profile folder under the temp path keeps the kiosk browser apart
                    // from the user's own browser profile and is reused across launches.
                    string profil = Path.Combine(Path.GetTempPath(), "MimeroPOS-MusteriEkrani");
                    // --kiosk with --app opens the /musteri-ekrani page full screen, without
                    // browser controls, at the second screen's top-left corner. The autoplay flag
                    // lets videos start without a click.
                    _p = Process.Start(new ProcessStartInfo(tarayici, "--kiosk --app=" + taban + "/musteri-ekrani --window-position=" + b.Bounds.X + "," + b.Bounds.Y
                        + " --autoplay-policy=no-user-gesture-required --no-first-run --no-default-browser-check --user-data-dir=\"" + profil + "\"") { UseShellExecute = false });
                }
                catch { }
                finally { Interlocked.Exchange(ref _mesgul, 0); }
            }
        }
    }
}
