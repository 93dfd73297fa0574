/*
 * Runs a loopback-only HTTP panel that serves an embedded page and a JSON API for online orders,
 * notification sounds per ordering platform, receipt printing settings, the customer display and
 * the till database connection. Baslat extracts the embedded sounds into a data folder, loads the
 * page and starts the listener with Isle as its single request handler; Ac then waits for the port
 * and opens a browser window on it. Sound choices live in ses-secim.json inside the sound folder,
 * and each sound endpoint answers with the refreshed SesAyar view. The printer list and test-print
 * requests sit in static fields that the page posts and reads back through FisAyar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Management;
using System.Threading;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Net.Sockets;
using Alfa;

namespace EldaTix
{
    // ----------------------------------------------------------------------
    // Sipariş paneli - http://127.0.0.1:7480
    // ----------------------------------------------------------------------
    public static class Panel
    {
        /// <summary>
        /// Used when the "panelport" option is missing, not a number, or not above zero.
        /// </summary>
        public const int DefaultPort = 7480;
        /// <summary>
        /// Set once by Baslat; it stays null if startup failed, which is why Durdur checks it.
        /// </summary>
        static LocalHost _host;
        /// <summary>
        /// Bytes of the embedded panel page, read in Baslat before the listener starts so that
        /// requests for "/" always find them.
        /// </summary>
        static byte[] _sayfa;
        /// <summary>
        /// Time in milliseconds of the last printer list posted by the page to /api/yazicilar;
        /// FisAyar returns it so the page can tell whether the list is fresh.
        /// </summary>
        static long _yaziciZaman;
        /// <summary>
        /// A non-zero value is a pending test-print request: FisAyar sets it to the current time
        /// when "dene" is true, and /api/yazdirildi resets it to 0 when the page reports the test
        /// as done.
        /// </summary>
        static long _denemeIstek;

        public static int Port {
            // The option is read again on every access, so Baslat, Ac and the logged URL all use
            // whatever value is current at that moment.
            get { int v; return int.TryParse(Program.Opt("panelport"), out v) && v > 0 ? v : DefaultPort; }
        }

        // Ses klasörü - kullanıcı panelden seçer; buraya yazılanlar da listeye girer
        public static string SesKlasoru { get { return Path.Combine(App.Veri, "sesler"); } }

        // Bilinen dosyalara anlamlı etiketler; kullanıcının kendi dosyası kendi adıyla görünür
        static readonly Dictionary<string, string> SesEtiket = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"ty.wav","Trendyol"},{"t.wav","Trendyol 2"},{"ys.wav","Yemeksepeti"},{"y.wav","Yemeksepeti 2"},
            {"Yemeksepeti-Yanında_-Aklındaysa-Kapında_.wav","Yemeksepeti (uzun müzik)"},{"migros.wav","Migros"},
            {"getir.wav","Getir"},{"i.wav","Uyarı 1"},{".ö.wav","Uyarı 2"}};
        /// <summary>
        /// Picks the label a sound file shows in the panel, in three steps: a fixed label for known
        /// names, then a numbered label, then the bare file name.
        /// </summary>
        static string Etiket(string dosya)
        {
            string a;
            if (SesEtiket.TryGetValue(dosya, out a)) return a;
            // A name such as "ses3.wav" (case-insensitive, any extension) gets "Zil 3"; a user
            // file such as "bell.mp3" falls through and shows as "bell".
            var m = Regex.Match(dosya, @"^ses(\d+)\.\w+$", RegexOptions.IgnoreCase);
            if (m.Success) return "Zil " + m.Groups[1].Value;
            return Path.GetFileNameWithoutExtension(dosya);
        }
        /// <summary>
        /// Each entry pairs the lowercase code used as a key in ses-secim.json with the display
        /// name shown in the panel; only these codes can be given a chosen sound.
        /// </summary>
        public static readonly string[][] Platformlar = new[] {
            new[] { "trendyol", "Trendyol" }, new[] { "yemeksepeti", "Yemeksepeti" }, new[] { "migros", "Migros" },
            new[] { "getir", "Getir" }, new[] { "siparis", "Diğer / genel" }};
        // Kodun baktığı ad adayları; sonda her platform "siparis"in de sesine düşer
        static readonly Dictionary<string, string[]> SesAdlari = new Dictionary<string, string[]> {
            {"trendyol", new[]{"trendyol","ty"}}, {"yemeksepeti", new[]{"yemeksepeti","ys"}}, {"migros", new[]{"migros","mg"}},
            {"getir", new[]{"getir"}}, {"getiryemek", new[]{"getir","getiryemek"}}, {"siparis", new[]{"siparis","sipariş","yeni"}}};
        /// <summary>
        /// Extensions that count as sounds; SesBul also compares against this exact array instance
        /// to decide whether a panel choice may apply.
        /// </summary>
        static readonly string[] SesUzanti = new[] { ".wav", ".mp3", ".ogg" };
        /// <summary>
        /// Image extensions, looked up through the same name chain by the /resim/ route and also
        /// included in the folder listing made by Sesler.
        /// </summary>
        static readonly string[] ResimUzanti = new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" };

        /// <summary>
        /// Names of the sounds built into the program, without the "ses/" prefix, built on first
        /// use and compared without regard to case; these files cannot be deleted and are listed
        /// first.
        /// </summary>
        private static HashSet<string> _gomuluSesler;
        static HashSet<string> GomuluSesler {
            get {
                var s = _gomuluSesler;
                // Substring(4) strips the four-character "ses/" resource prefix, so "ses/ty.wav"
                // becomes "ty.wav".
                if (s == null) { _gomuluSesler = s = new HashSet<string>(Gomulu.Adlar("ses/").Select(n => n.Substring(4)), StringComparer.OrdinalIgnoreCase); }
                return s;
            }
        }
        /// <summary>
        /// Copies each embedded sound into the sound folder unless a file with that name already
        /// exists, then rewrites the readme; every failure is swallowed so a bad folder never stops
        /// the panel from starting.
        /// </summary>
        static void SesKlasoruHazirla()
        {
            try {
                Directory.CreateDirectory(SesKlasoru);
                int eklenen = 0;
                foreach (var ad in Gomulu.Adlar("ses/")) {
                    var hedef = Path.Combine(SesKlasoru, ad.Substring(4));
                    if (File.Exists(hedef)) continue; // kullanıcının düzenlediği dosyanın üstüne yazmayız; silerse geri gelir
                    // A failed extraction skips only that one file; the counter counts only files
                    // that Gomulu.Cikar reports as written.
                    try { if (Gomulu.Cikar(ad, hedef)) eklenen++; } catch { }
                }
                if (eklenen > 0) Log.Write("Sipariş sesleri hazırlandı (" + eklenen + " dosya programın içinden çıkarıldı): " + SesKlasoru);
                // The readme is rewritten on every start, with a UTF-8 byte-order mark.
                File.WriteAllText(Path.Combine(SesKlasoru, "OKU-BENI.txt"),
                    "MimeroPOS - sipariş sesleri\r\n\r\nSesler programla birlikte gelir; hiçbir şey yapmanız gerekmez.\r\n" +
                    "Her platform (Trendyol, Yemeksepeti, Migros, Getir) için hangi sesin çalacağını \"MimeroPOS Siparişler\" panelinde\r\n" +
                    "⚙ Ayarlar → Platform sesleri bölümünden seçin. Kendi sesinizi de oradan \"Ses yükle\" ile ekleyebilirsiniz.\r\n" +
                    "Bu klasöre elle .wav / .mp3 / .ogg dosyası koyarsanız o da listede görünür.\r\n", new UTF8Encoding(true));
            } catch { }
        }

        // Bu klasördeki tüm ses dosyaları (panel listesi için)
        static List<object> Sesler()
        {
            try {
                // Lists sound and image files by extension, checked in lowercase; an unreadable or
                // missing folder gives an empty list instead of an error.
                return Directory.GetFiles(SesKlasoru).Where(f => SesUzanti.Contains(Path.GetExtension(f).ToLowerInvariant()) || ResimUzanti.Contains(Path.GetExtension(f).ToLowerInvariant())).Select(f => (object)Path.GetFileName(f)).ToList();
            } catch { return new List<object>(); }
        }

        // ----- platform ses ayarı (SesKlasoru/ses-secim.json) -----
        public static Dictionary<string, string> SesSecimi()
        {
            // Reads the platform-to-file choices; keys are lowercased so they match the codes in
            // Platformlar, and any read or parse exception leaves the map empty, so having no
            // choices and a damaged file look the same.
            var s = new Dictionary<string, string>();
            try {
                foreach (var kv in J.ParseObj(Files.Read(Path.Combine(SesKlasoru, "ses-secim.json"))))
                    s[kv.Key.ToLowerInvariant()] = J.S(kv.Value);
            } catch { }
            return s;
        }
        static bool GecerliDosya(string ad)
        {
            // Accepts only a bare file name that exists in the sound folder: invalid file name
            // characters, which include the path separators, and any ".." are rejected before the
            // disk is checked.
            return !string.IsNullOrEmpty(ad) && ad.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !ad.Contains("..") && File.Exists(Path.Combine(SesKlasoru, ad));
        }
        /// <summary>
        /// Resolves the file for a channel: first the choice made in the panel, then a chain of
        /// candidate names tried with each extension in order; null means nothing matched and the
        /// page falls back to its own sound.
        /// </summary>
        public static string SesBul(string kanal, string[] uzantilar = null, bool secimKullan = true)
        {
            string k = (kanal ?? "").ToLowerInvariant(); if (k == "getiryemek") k = "getir";
            // seçimin sesi (panelden) asıl: otomatik aday zinciri ancak seçim yoksa/geçersizse devreye girer
            var adaylar = new List<string>();
            // The panel choice applies only when secimKullan is true and the extension list is the
            // default sound list; the /resim/ route passes the image list, so images come from the
            // candidate names alone. A choice that no longer exists on disk is ignored.
            string sec; if (secimKullan && (uzantilar == null || uzantilar == SesUzanti) && SesSecimi().TryGetValue(k, out sec) && GecerliDosya(sec)) return Path.Combine(SesKlasoru, sec);
            string[] dizi; if (SesAdlari.TryGetValue(k, out dizi)) adaylar.AddRange(dizi); adaylar.AddRange(SesAdlari["siparis"]);
            // Names are tried before extensions, so for "getiryemek", which is read as "getir",
            // the order is getir.wav, getir.mp3, getir.ogg, then siparis.wav and onward through
            // "sipariş" and "yeni".
            foreach (var ad in adaylar) foreach (var uz in uzantilar ?? SesUzanti) { string p = Path.Combine(SesKlasoru, ad + uz); if (File.Exists(p)) return p; }
            return null;
        }

        // GET /ses/{kanal}?f={dosya}
        public static Tuple<byte[], string> SesVeri(string kanal, string f)
        {
            // With an explicit file name the choice and the candidate chain are skipped, and the
            // name must pass GecerliDosya and carry a sound extension; without one the channel is
            // resolved through SesBul.
            string yol = !string.IsNullOrEmpty(f)
                ? (GecerliDosya(f) && SesUzanti.Contains(Path.GetExtension(f).ToLowerInvariant()) ? Path.Combine(SesKlasoru, f) : null)
                : SesBul(kanal, null, true);
            // Null tells Isle to answer 404.
            if (yol == null) return null;
            return Tuple.Create(File.ReadAllBytes(yol), Mime(yol));
        }

        /// <summary>
        /// Builds the settings view used by every sound endpoint: the sound files with label,
        /// embedded flag and size in KB, plus for each platform its valid choice and the file the
        /// candidate chain would pick.
        /// </summary>
        public static Dictionary<string, object> SesAyar()
        {
            var secim = SesSecimi();
            var sesler = new List<object>();
            // Embedded sounds sort first, then each group by label using Turkish, case-insensitive
            // ordering; a listing failure leaves the sound list empty but the platform part is
            // still built.
            try { foreach (string f in Directory.GetFiles(SesKlasoru).Where(x => SesUzanti.Contains(Path.GetExtension(x).ToLowerInvariant())).OrderBy(x => GomuluSesler.Contains(Path.GetFileName(x)) ? 0 : 1).ThenBy(x => Etiket(Path.GetFileName(x)), StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"), true))) {
                string d = Path.GetFileName(f); sesler.Add(J.Obj("dosya", d, "ad", Etiket(d), "gomulu", GomuluSesler.Contains(d), "kb", new FileInfo(f).Length / 1024)); } } catch { }
            // A choice whose file is gone is shown as empty, and "otomatik" is resolved with
            // secimKullan false so it always shows what would play without any choice.
            var platformlar = Platformlar.Select(p => { string sec; secim.TryGetValue(p[0], out sec); if (!GecerliDosya(sec)) sec = ""; string oto = SesBul(p[0], null, false); return (object)J.Obj("kod", p[0], "ad", p[1], "secim", sec, "otomatik", oto == null ? "" : Path.GetFileName(oto), "otomatikAd", oto == null ? "Panelin kendi sesi (dıt dıt)" : Etiket(Path.GetFileName(oto))); }).ToList();
            return J.Obj("platformlar", platformlar, "sesler", sesler, "klasor", SesKlasoru);
        }
        // Secim: {platform: dosya}; dosya "" ise o platformun seçimi kaldırılır (otomatik çalar)
        public static Dictionary<string, object> SesSec(Dictionary<string, object> secim)
        {
            // Works on a copy of the saved choices, so platforms missing from the request keep
            // their current file.
            var mevcut = SesSecimi(); var yeni = new Dictionary<string, string>(mevcut);
            foreach (string[] p in Platformlar) { if (!secim.ContainsKey(p[0])) continue;
                // Keys that are not platform codes are ignored; an empty value removes that
                // platform's choice, and an unknown file throws before anything is written, so a
                // request with one bad name saves nothing.
                string d = J.S(J.Get(secim, p[0])).Trim(); if (d.Length == 0) yeni.Remove(p[0]);
                else if (GecerliDosya(d)) yeni[p[0]] = d; else throw new Exception("Ses dosyası bulunamadı: " + d); }
            // The whole map is written back in one atomic write, then the refreshed view is
            // returned.
            Files.WriteAtomic(Path.Combine(SesKlasoru, "ses-secim.json"), J.Str(yeni.ToDictionary(x => x.Key, x => (object)x.Value)));
            return SesAyar();
        }
        // Panelden yüklenen ses, ses klasörüne yazılır.
        // İstenen platforma hemen atanır (boşsa yalnız listeye eklenir).
        public static Dictionary<string, object> SesYukle(string ad, string platform, byte[] veri)
        {
            // The 64-byte minimum also guarantees the header bytes read below exist; the upper
            // limit is 8 MB.
            if (veri == null || veri.Length < 64) throw new Exception("Ses dosyası boş.");
            if (veri.Length > 8 * 1024 * 1024) throw new Exception("Ses dosyası en çok 8 MB olabilir.");
            // The extension comes from the leading bytes compared with the WAV, MP3 and OGG
            // signatures, not from the uploaded name, so a renamed file is still saved under its
            // real type.
            string uz = veri[0] == 0x52 && veri[1] == 0x49 && veri[2] == 0x46 && veri[3] == 0x46 && veri[8] == 0x57 && veri[9] == 0x41 && veri[10] == 0x56 && veri[11] == 0x45 ? ".wav"
                : veri[0] == 0x49 && veri[1] == 0x44 && veri[2] == 0x33 || (veri[0] == 0xFF && (veri[1] & 0xE0) == 0xE0) ? ".mp3"
                : veri[0] == 0x4F && veri[1] == 0x67 && veri[2] == 0x67 && veri[3] == 0x53 ? ".ogg" : null;
            if (uz == null) throw new Exception("Bu bir ses dosyası değil. .wav, .mp3 ya da .ogg yükleyin.");
            // Keeps only letters, digits, spaces, underscores and hyphens of the name without its
            // extension; for example "My bell!!.mp3" becomes "My bell", which is then saved with
            // the detected extension.
            string t = Regex.Replace(Path.GetFileNameWithoutExtension(ad ?? "") ?? "", @"[^\p{L}\p{Nd} _-]+", "").Trim();
            // Runs of whitespace collapse to one space and the result is cut to 40 characters; a
            // name left empty becomes "Kendi sesim".
            t = Regex.Replace(t, @"\s+", " "); if (t.Length > 40) t = t.Substring(0, 40).Trim(); if (t.Length == 0) t = "Kendi sesim";
            string hedef = t + uz; int sayi = 2;
            // A number is appended only while the target name exists and belongs to an embedded
            // sound, giving "name 2", "name 3" and so on; an existing user file with the same name
            // is overwritten.
            while (File.Exists(Path.Combine(SesKlasoru, hedef)) && GomuluSesler.Contains(hedef)) { hedef = t + " " + sayi + uz; sayi++; }
            Directory.CreateDirectory(SesKlasoru);
            File.WriteAllBytes(Path.Combine(SesKlasoru, hedef), veri);
            Log.Write("Panelden ses yüklendi: " + hedef + " (" + (veri.Length / 1024) + " KB)");
            // A known platform code assigns the new file at once through SesSec; any other value
            // only adds it to the list.
            if (!string.IsNullOrEmpty(platform) && Platformlar.Any(p => p[0] == platform)) return SesSec(J.Obj(platform, hedef));
            return SesAyar();
        }
        /// <summary>
        /// Deletes a user-added sound and removes every platform choice that pointed to it, so
        /// those platforms fall back to the candidate chain.
        /// </summary>
        public static Dictionary<string, object> SesSil(string dosya)
        {
            if (!GecerliDosya(dosya)) throw new Exception("Ses dosyası bulunamadı.");
            if (GomuluSesler.Contains(dosya)) throw new Exception("Programla gelen sesler silinemez (istemiyorsanız başka bir ses seçin).");
            File.Delete(Path.Combine(SesKlasoru, dosya));
            // The file name is compared without regard to case, matching how choices are checked
            // on disk.
            var secim = SesSecimi().Where(x => !string.Equals(x.Value, dosya, StringComparison.OrdinalIgnoreCase)).ToDictionary(x => x.Key, x => (object)x.Value);
            Files.WriteAtomic(Path.Combine(SesKlasoru, "ses-secim.json"), J.Str(secim));
            return SesAyar();
        }

        // ----- Panel uçları -----
        static string Mime(string f) { string u = Path.GetExtension(f).ToLowerInvariant();
            // Any other extension, including .jpg and .jpeg, is served as image/jpeg.
            return u == ".mp3" ? "audio/mpeg" : u == ".ogg" ? "audio/ogg" : u == ".wav" ? "audio/wav" : u == ".png" ? "image/png" : u == ".gif" ? "image/gif" : u == ".webp" ? "image/webp" : "image/jpeg"; }
        /// <summary>
        /// Saves the receipt settings when given a body and always returns the current state
        /// together with printer data posted by the page; a null body only reads.
        /// </summary>
        public static Dictionary<string, object> FisAyar(Dictionary<string, object> yaz)
        {
            if (yaz != null) { Cfg.Update(c => {
                if (yaz.ContainsKey("oto")) c["fisOto"] = J.IsTrue(yaz, "oto");
                if (yaz.ContainsKey("yazici")) { string y = J.Clip(J.S(yaz, "yazici").Trim(), 200); if (y.Length > 0) c["fisYazici"] = y; else c.Remove("fisYazici"); }
                // The copy count is clamped to 1–3: a missing or non-numeric value gives 1 and 5
                // gives 3.
                if (yaz.ContainsKey("kopya")) c["fisKopya"] = (long)Math.Max(1, Math.Min(3, J.NumOr(J.Get(yaz, "kopya"), 1)));
                if (yaz.ContainsKey("hatirlat")) c["hatirlat"] = J.IsTrue(yaz, "hatirlat");
            }); if (J.IsTrue(yaz, "dene")) _denemeIstek = J.NowMs(); }
            var ayar = Cfg.Read();
            // Until automatic printing has been saved as a boolean, it defaults to whether Online
            // reports that there is no till.
            bool oto = J.Get(ayar, "fisOto") is bool ? (bool)J.Get(ayar, "fisOto") : Online.KasaYok;
            // The reminder defaults to on unless a boolean has been stored for it.
            return J.Obj("oto", oto, "yazici", J.S(ayar, "fisYazici"), "kopya", (long)J.NumOr(J.Get(ayar, "fisKopya"), 1), "hatirlat", !(J.Get(ayar, "hatirlat") is bool) || (bool)J.Get(ayar, "hatirlat"),
                "yazicilar", _yazicilar, "varsayilan", _varsayilanYazici, "bildirim", Bildirim.Canli, "yaziciZaman", _yaziciZaman, "dene", _denemeIstek, "kasaYok", Online.KasaYok);
        }
        public static Dictionary<string, object> IslemAyar(Dictionary<string, object> yaz)
        {
            // Splits one request into the receipt, automatic status and product sections, each
            // handled by its own method; a null body reads all three.
            return J.Obj("fis", FisAyar(yaz == null ? null : J.D(J.Get(yaz, "fis"))), "oto", Online.OtoDurumAyar(yaz == null ? null : J.D(J.Get(yaz, "oto"))), "urun", Online.UrunAyar(yaz == null ? null : J.D(J.Get(yaz, "urun"))), "kasaYok", Online.KasaYok);
        }
        public static Dictionary<string, object> BulutIstekDis(string yontem, string yol, object govde) { return BulutIstek(yontem, yol, govde); }

        /// <summary>
        /// Calls the cloud service and returns its JSON only when "ok" is true; every other outcome
        /// becomes an exception whose message reaches the page through Isle's 400 answer.
        /// </summary>
        static Dictionary<string, object> BulutIstek(string yontem, string yol, object govde)
        {
            if (App.Anahtar.Length == 0) throw new Exception("Aktivasyon anahtarı girilmemiş.");
            HttpResult http;
            // GET appends the key as a query parameter, using "&" when the path already has a
            // query; POST sends the body as given, so callers put the key in it. Timeouts are 15
            // and 20 seconds.
            try { http = yontem == "GET" ? Web.Get(App.BulutUrl + yol + (yol.Contains("?") ? "&" : "?") + "key=" + Uri.EscapeDataString(App.Anahtar), 15000) : Web.PostJson(App.BulutUrl + yol, govde, 20000, null); }
            catch (Exception e) { throw new Exception("Buluta ulaşılamadı (internet bağlantısını denetleyin): " + e.Message); }
            Dictionary<string, object> j;
            // A body that is not a JSON object is treated as unreachable and reported with its
            // HTTP status.
            try { j = J.DD(J.Parse(http.Text)); } catch { j = null; }
            if (j == null) throw new Exception("Buluta ulaşılamadı (HTTP " + http.Status + ").");
            // The message is taken from "error", then "hata", then a generic text.
            if (!J.IsTrue(j, "ok")) throw new Exception(J.S(j, "error").Length > 0 ? J.S(j, "error") : (J.S(j, "hata").Length > 0 ? J.S(j, "hata") : "İşlem yapılamadı."));
            return j;
        }

        // müşteri ekranı sayfası ilk istekte okunur ve önbellekte tutulur
        static byte[] _musteriSayfa;
        /// <summary>
        /// Loaded from the embedded resource on first request and kept for the life of the process,
        /// so changes need a restart.
        /// </summary>
        static byte[] MusteriSayfa()
        {
            if (_musteriSayfa != null) return _musteriSayfa;
            using (var s = typeof(Panel).Assembly.GetManifestResourceStream("musteri-ekrani.html"))
            using (var m = new System.IO.MemoryStream()) { s.CopyTo(m); _musteriSayfa = m.ToArray(); }
            return _musteriSayfa;
        }

        /// <summary>
        /// The sound folder is prepared first, before any request can ask for sounds; a failure to
        /// load the page or bind the port is only logged, so the program keeps running without the
        /// panel.
        /// </summary>
        public static void Baslat()
        {
            SesKlasoruHazirla();
            try {
                using (var s = typeof(Panel).Assembly.GetManifestResourceStream("panel.html"))
                using (var m = new MemoryStream()) { s.CopyTo(m); _sayfa = m.ToArray(); }
                _host = new LocalHost(Port, Isle, "127.0.0.1");
                _host.Start();
                Log.Write("Sipariş paneli: http://127.0.0.1:" + Port);
            } catch (Exception e) { Log.Write("Sipariş paneli açılamadı: " + e.Message); }
        }
        /// <summary>
        /// Safe to call when Baslat failed, since the host is still null then; errors while
        /// stopping are swallowed.
        /// </summary>
        public static void Durdur() { try { if (_host != null) _host.Stop(); } catch { } }

        // Paneli aç: önce bildirim başlatılır, sonra uygulama modunda Edge/Chrome penceresi ya da varsayılan tarayıcı
        public static void Ac()
        {
            // Notifications are started before the window opens.
            Bildirim.Baslat();
            // yerel sunucu bağlantı kabul edene dek kısa süre beklenir
            for (int i = 0; i < 40; i++) {
                // Up to 40 attempts, each waiting up to 250 ms for a connection and then sleeping
                // 250 ms, so the wait is capped near 20 seconds; a successful connect leaves the
                // loop before the sleep.
                try { using (var c = new System.Net.Sockets.TcpClient()) { var ar = c.BeginConnect("127.0.0.1", Port, null, null); if (ar.AsyncWaitHandle.WaitOne(250) && c.Connected) break; } }
                catch { }
                Thread.Sleep(250);
            }
            string url = "http://127.0.0.1:" + Port + "/";
            // Browser paths are tried in this order; environment variables are expanded on each
            // try and the first existing executable wins.
            string[] edgeler = { @"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe", @"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe",
                @"%ProgramFiles%\Google\Chrome\Application\chrome.exe", @"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe",
                @"%LocalAppData%\Google\Chrome\Application\chrome.exe" };
            foreach (string e in edgeler) {
                string p = Environment.ExpandEnvironmentVariables(e);
                // A separate profile folder keeps these flags and the autoplay permission apart
                // from the user's normal browser profile.
                string profil = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MimeroPOS", "SiparisPaneli");
                // autoplay + bildirim + bağımsız profil: ses, panel daha önce açılmamış olsa da çalsın ve tarayıcı bildirimi gelmesin
                if (System.IO.File.Exists(p)) { Process.Start(p, "--app=" + url + " --window-size=1280,860 --autoplay-policy=no-user-gesture-required --disable-notifications --no-first-run --no-default-browser-check --user-data-dir=\"" + profil + "\""); return; }
            }
            // With no known browser found the URL goes to the system default handler, and xdg-open
            // is the fallback when the shell cannot start it.
            try { Process.Start(url); }
            catch (System.ComponentModel.Win32Exception) { Process.Start("xdg-open", url); }   // Mono adresi kabukla açamıyor
        }

        // ---------- Panel API ----------
        public static Dictionary<string, object> Siparisler(int sinir)
        {
            // With sinir above zero the list is halved while its JSON exceeds that many UTF-8
            // bytes and it has more than 10 entries; for example 80 entries shrink to 40, 20 and
            // then 10, where halving stops. Zero, as /api/siparisler passes, means no limit.
            var liste = Online.Liste();
            var nedenler = TrendyolApi.IptalNedenleri.Select(n => (object)J.Obj("kod", n[0], "ad", n[1])).ToList();
            // Yemeksepeti reasons take their label from the third column.
            var nedenlerYs = YsMigros.YsNedenleri.Select(n => (object)J.Obj("kod", n[0], "ad", n[2])).ToList(); // yalnız yemeksepeti
            while (sinir > 0 && liste.Count > 10 && Encoding.UTF8.GetByteCount(J.Str(liste)) > sinir) liste = liste.Take(liste.Count / 2).ToList();
            return J.Obj("liste", liste, "nedenler", nedenler, "nedenlerYs", nedenlerYs);
        }

        /// <summary>
        /// Filled only by /api/yazicilar with at most 50 names of up to 200 characters each, and
        /// echoed back through FisAyar.
        /// </summary>
        static List<object> _yazicilar = new List<object>();
        static string _varsayilanYazici = "";

        /// <summary>
        /// Dispatches each request by exact path, with some routes limited to POST, in the order
        /// written; any exception becomes a 400 with its message and an unmatched path gets 404.
        /// </summary>
        internal static void Isle(Req q, Res s)
        {
            try {
                if (q.Path == "/" || q.Path == "/index.html") { s.Send(200, "text/html; charset=utf-8", _sayfa, "no-cache"); return; }
                if (q.Path == "/api/durum") { s.Json(200, J.Obj("isletme", Bulut.Isletme, "bagli", Bulut.Bagli, "bulutHata", Bulut.SonHata,
                    "surum", App.Surum, "online", Online.Calisiyor ? Online.Durum() : null, "kasa", J.Obj("ok", Samba.SqlOk, "hata", Samba.SqlHata), "sesKlasoru", SesKlasoru, "sesler", Sesler(), "kasaAdi", Samba.KasaAdi, "masaustuBildirim", Bildirim.Canli, "qrmenu", Urunler.Istendi("qrmenu"))); return; }
                if (q.Path == "/api/ses-ayar" || q.Path == "/api/ses-liste") { s.Json(200, SesAyar()); return; }
                // The choices may arrive wrapped in "secim" or as the bare object.
                if (q.Path == "/api/ses-sec" && q.Method == "POST") { var g = q.JsonBody(1000000); s.Json(200, SesSec(J.D(J.Get(g, "secim")) ?? g)); return; }
                // The 12 MB body limit leaves room for the base64 form of an 8 MB sound, which is
                // about a third larger.
                if (q.Path == "/api/ses-yukle" && q.Method == "POST") { var g = q.JsonBody(12 * 1024 * 1024); s.Json(200, SesYukle(J.S(g, "ad"), J.S(g, "platform"), Convert.FromBase64String(J.S(g, "veri")))); return; }
                if (q.Path == "/api/ses-sil" && q.Method == "POST") { var g = q.JsonBody(1000000); s.Json(200, SesSil(J.S(g, "dosya"))); return; }
                // The rest of the path is the channel, unescaped; the optional "f" query asks for
                // one exact file instead.
                if (q.Path.StartsWith("/ses/")) { var v = SesVeri(Uri.UnescapeDataString(q.Path.Substring(5)), q.Q("f")); if (v == null) { s.Json(404, J.Obj("hata", "Ses dosyası yok")); return; } s.Send(200, v.Item2, v.Item1, "no-cache"); return; }
                if (q.Path.StartsWith("/resim/")) {
                    // Passing the image list means panel choices are ignored here, so /resim/getir
                    // finds getir.png and the like through the candidate chain.
                    string rp = SesBul(Uri.UnescapeDataString(q.Path.Substring(7)), ResimUzanti, true);
                    if (rp == null) { s.Json(404, J.Obj("hata", "Resim yok")); return; }
                    s.Send(200, Mime(rp), File.ReadAllBytes(rp), "no-cache"); return; }
                if (q.Path == "/musteri-ekrani" || q.Path == "/musteri-ekrani/") { s.Send(200, "text/html; charset=utf-8", MusteriSayfa(), "no-cache"); return; }
                if (q.Path.StartsWith("/medya/")) { CiftEkran.Sun(q, s); return; }
                if (q.Path == "/api/musteri-ekrani") { s.Json(200, q.Method == "POST" ? CiftEkran.AyarKaydet(q.JsonBody(1000000)) : CiftEkran.Durum()); return; }
                if (q.Path == "/api/musteri-ekrani/liste") { s.Json(200, CiftEkran.Liste()); return; }
                if (q.Path == "/api/musteri-ekrani/durum") { s.Json(200, CiftEkran.OturumYokla(q)); return; }
                if (q.Path == "/api/musteri-ekrani/klasor-ac" && q.Method == "POST") { s.Json(200, CiftEkran.KlasorAc(J.S(q.JsonBody(1000000), "tur"))); return; }
                if (q.Path == "/api/musteri-ekrani/yeniden" && q.Method == "POST") { s.Json(200, CiftEkran.YenidenAc()); return; }
                // A "bildirim" query parameter signals Bildirim.Nabiz before the list is returned.
                if (q.Path == "/api/siparisler") { if (q.Q("bildirim") != null) Bildirim.Nabiz(); s.Json(200, Siparisler(0)); return; }
                if (q.Path == "/api/islem" && q.Method == "POST") { var g = q.JsonBody(1000000); s.Json(200, Online.Islem(J.S(g, "anahtar"), J.S(g, "islem"), (int)J.NumOr(J.Get(g, "neden"), 0))); return; }
                if (q.Path == "/api/test" && q.Method == "POST") { var g = q.JsonBody(1000000); s.Json(200, Online.TestSiparis(J.S(g, "magaza"))); return; }
                if (q.Path == "/api/magazalar") { s.Json(200, J.Obj("magazalar", Online.Magazalar())); return; }
                if (q.Path == "/api/magaza" && q.Method == "POST") { var g = q.JsonBody(1000000); s.Json(200, Online.MagazaCalisma(J.S(g, "id"), J.S(g, "mod"), (int)J.NumOr(J.Get(g, "dakika"), 30))); return; }
                if (q.Path == "/api/magaza-oto" && q.Method == "POST") { var g = q.JsonBody(1000000); s.Json(200, Online.MagazaOto(J.S(g, "id"), J.IsTrue(g, "acik"))); return; }
                if (q.Path == "/api/iptal-ayar") { s.Json(200, Online.IptalAyar(q.Method == "POST" ? q.JsonBody(1000000) : null)); return; }
                if (q.Path == "/api/kasa-durum") { s.Json(200, Kasa.Durum()); return; }
                if (q.Path == "/api/islem-ayar") { s.Json(200, IslemAyar(q.Method == "POST" ? q.JsonBody(1000000) : null)); return; }
                if (q.Path == "/api/fis-ayar") { s.Json(200, FisAyar(null)); return; }
                if (q.Path == "/api/yazicilar" && q.Method == "POST") {
                    var g = q.JsonBody(1000000); _yazicilar = J.LL(J.Get(g, "liste")).Select(x => (object)J.Clip(J.S(x), 200)).Take(50).ToList();
                    // The time is recorded so FisAyar can report when the list last arrived.
                    _varsayilanYazici = J.Clip(J.S(g, "varsayilan"), 200); _yaziciZaman = J.NowMs(); s.Json(200, J.Obj("ok", true)); return;
                }
                if (q.Path == "/api/yazdirildi" && q.Method == "POST") {
                    var g = q.JsonBody(1000000);
                    // A test print only clears the pending request; a real one marks the order
                    // with that key as printed.
                    if (J.IsTrue(g, "deneme")) _denemeIstek = 0; else Online.YazdirildiIsaretle(J.S(g, "anahtar"));
                    if (J.S(g, "hata").Length > 0) Log.Write("[fiş] yazdırılamadı: " + J.Clip(J.S(g, "hata"), 300));
                    s.Json(200, J.Obj("ok", true)); return;
                }
                if (q.Path == "/api/eslesme") { if (q.Method == "POST") {
                        // Entries that are not objects are dropped; the body limit here is 2 MB.
                        var g = q.JsonBody(2097152); var liste = J.LL(J.Get(g, "liste")).Select(J.D).Where(x => x != null).ToList();
                        if (liste.Count == 0) throw new Exception("Eşleştirilecek ürün yok.");
                        // The cloud is updated first; because BulutIstek throws on failure, the
                        // local copy changes only after the cloud accepted it.
                        BulutIstek("POST", "/api/agent/eslesme", J.Obj("key", App.Anahtar, "liste", liste.Cast<object>().ToList()));
                        Online.EslesmeYerel(liste); } s.Json(200, Online.EslesmeBilgi()); return; }
                if (q.Path == "/api/qr-ad") { if (q.Method == "POST") {
                        var g = q.JsonBody(1000000); s.Json(200, BulutIstek("POST", "/api/agent/qrmenu-set-slug", J.Obj("key", App.Anahtar, "slug", J.S(g, "ad"))));
                    } else { s.Json(200, BulutIstek("GET", "/api/agent/qrmenu-slug", null)); } return; }
                if (q.Path == "/api/ayar") {
                    if (q.Method == "POST") {
                        var g = q.JsonBody(1000000);
                        Cfg.Update(c => {
                            // The key is stored upper-cased; an empty key keeps the stored one, so
                            // this endpoint cannot clear it.
                            string k = J.S(g, "anahtar").Trim().ToUpperInvariant();
                            if (k.Length > 0) c["anahtar"] = k;
                            if (g.ContainsKey("server")) { string v = J.S(g, "server").Trim(); if (v.Length > 0) c["server"] = v; else c.Remove("server"); }
                            if (g.ContainsKey("database")) { string v = J.S(g, "database").Trim(); if (v.Length > 0) c["database"] = v; else c.Remove("database"); }
                            if (g.ContainsKey("user")) { string v = J.S(g, "user").Trim(); if (v.Length > 0) c["user"] = v; else c.Remove("user"); }
                            // The password is not trimmed, unlike the other fields; for all four,
                            // an empty value removes the stored entry.
                            if (g.ContainsKey("password")) { string v = J.S(g, "password"); if (v.Length > 0) c["password"] = v; else c.Remove("password"); }
                        });
                        // The refresh calls follow the save so the new connection settings are
                        // used at once.
                        App.AyarTazele(); Db.Reset(); Samba.Denetle(); Samba.MesajAdresiTazele(); Urunler.Durt();
                        // hedefi değişen kasa için önbellek bir döngü sonrasını beklemeden hazırlansın
                        Kasa.SimdiHazirla();
                    }
                    var ayar = Cfg.Read();
                    // The answer never contains the password or the full key, only its last four
                    // characters; "otomatik" is true when no server is set.
                    s.Json(200, J.Obj("anahtarVar", App.Anahtar.Length > 0, "anahtarSon", App.Anahtar.Length >= 4 ? App.Anahtar.Substring(App.Anahtar.Length - 4) : "", "server", J.S(ayar, "server"), "database", J.S(ayar, "database"), "user", J.S(ayar, "user"), "otomatik", J.S(ayar, "server").Length == 0, "kasaOk", Samba.SqlOk, "kasaHata", Samba.SqlHata, "kaynak", Db.Source, "kasaAdi", Samba.KasaAdi, "mesajSunucusu", Samba.MesajSunucusu));
                    return; }
                if (q.Path == "/api/kasa-veritabanlari") { s.Json(200, J.Obj("liste", Samba.Veritabanlari())); return; }
                s.Json(404, J.Obj("hata", "Bulunamadı"));
            } catch (Exception e) { s.Json(400, J.Obj("hata", e.Message)); }
        }
    }
}
