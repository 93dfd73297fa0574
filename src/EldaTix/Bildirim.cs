/*
 * Runs a background notifier process that polls the local panel for orders, plays a sound for new
 * ones, shows small corner cards and can print receipts automatically. Baslat spawns the process
 * with /bildirim unless the named mutex already exists, and Calistir holds that mutex while
 * running a hidden Gozcu form on its own STA thread. Each poll is fetched on the thread pool:
 * FisIsle handles printing there, and Isle runs on the form thread to decide on sounds and cards.
 * Sounds pass through a single queue and one consumer thread, so they play one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Alfa;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace EldaTix
{
    /// <summary>Ayrı süreç: yeni sipariş için kart + her yeni sipariş için uyarı sesi.</summary>
    public static class Bildirim
    {
        /// <summary>
        /// Shared with Baslat, which only probes for this name; Calistir creates it with a "-port"
        /// suffix when /panelport is given.
        /// </summary>
        private const string MutexAdi = "Local\\MimeroPOSBildirim";
        /// <summary>
        /// Last heartbeat stamp, written and read through Interlocked so that any thread can use
        /// it.
        /// </summary>
        private static long _nabiz;

        // mci: mp3'ün gerçek süresini okumak ve çalmak için
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string komut, System.Text.StringBuilder donus, int uzunluk, IntPtr pencere);

        /// <summary>
        /// Records a heartbeat; Canli reports true for 15000 J.NowMs units after the most recent
        /// call.
        /// </summary>
        public static void Nabiz() { Interlocked.Exchange(ref _nabiz, J.NowMs()); }
        public static bool Canli { get { return J.NowMs() - Interlocked.Read(ref _nabiz) < 15000; } }

        /// <summary>
        /// Full path of the running executable; used for relaunching, the Run registry entry and
        /// the update check.
        /// </summary>
        private static string Exe { get { return System.Reflection.Assembly.GetEntryAssembly().Location; } }

        /// <summary>Zaten çalışmıyorsa arka planda başlat.</summary>
        public static void Baslat()
        {
            // If the mutex can be opened, a notifier already exists and nothing is started; any
            // failure to open it falls through to launching.
            try { using (Mutex.OpenExisting(MutexAdi)) { return; } } catch { }
            // Launch errors are swallowed, so a failed start goes unreported.
            try { Process.Start(new ProcessStartInfo(Exe, "/bildirim") { UseShellExecute = false }); } catch { }
        }

        public static void Calistir()
        {
            bool yeni;
            // initiallyOwned is true, so yeni is true only when this process created the mutex and
            // now owns it.
            using (var mutex = new Mutex(true, MutexAdi + (Program.Opt("panelport") != null ? "-" + Program.Opt("panelport") : ""), out yeni))
            {
                // Another instance holds the mutex; only a relaunch passing /bekle waits for it,
                // any other duplicate exits.
                if (!yeni)
                {
                    // kendini güncellerken eskisi kapanana kadar bekle, sonra yeniyi aç
                    if (!Program.Opts.ContainsKey("bekle")) return;
                    // An abandoned mutex means the old process ended without releasing it;
                    // ownership still passes to this thread, so startup goes on.
                    try { if (!mutex.WaitOne(30000)) return; } catch (AbandonedMutexException) { }
                }
                // Unless /noreg is given, registers itself under the user's Run key so the
                // notifier starts at logon; registry failures are ignored.
                if (!Program.Opts.ContainsKey("noreg"))
                    try
                    {
                        using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                            run.SetValue("MimeroPOS Bildirim", "\"" + Exe + "\" /bildirim");
                    }
                    catch { }
                // gizli pencere ana form yapılmaz: Mono'da gizli ana formun zamanlayıcıları çalışmıyor
                var th = new Thread(() => { Application.EnableVisualStyles(); var g = new Gozcu(); Application.Run(); GC.KeepAlive(g); });
                // Forms, timers and DrawToBitmap need an STA thread with its own message loop.
                th.SetApartmentState(ApartmentState.STA);
                th.Start();
                // Joining keeps the using block open, so the mutex stays owned until the message
                // loop ends through Application.Exit.
                th.Join();
            }
        }

        /// <summary>
        /// Folder holding sounds, images and ses-secim.json: /veri if given, else a fixed folder
        /// under PROGRAMDATA, with "sesler" appended in both cases.
        /// </summary>
        private static string Klasor
        {
            get
            {
                string d = Program.Opt("veri");
                if (d == null)
                    d = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA") ?? @"C:\ProgramData", "MimeroPOS", "Client");
                return Path.Combine(d, "sesler");
            }
        }
        /// <summary>
        /// Maps a lowercased channel name to the file base names tried for it, before the generic
        /// names.
        /// </summary>
        private static readonly Dictionary<string, string[]> Adlar = new Dictionary<string, string[]>
        {
            { "trendyol", new[] { "trendyol", "ty" } },
            { "yemeksepeti", new[] { "yemeksepeti", "ys" } },
            { "migros", new[] { "migros", "mg" } },
            { "getiryemek", new[] { "getir", "getiryemek" } },
            { "getir", new[] { "getir" } },
        };
        /// <summary>
        /// Returns the first existing media file for a channel, or null; it serves both sound
        /// lookup (wav/mp3/ogg) and card images.
        /// </summary>
        public static string DosyaBul(string kanal, string[] uzantilar)
        {
            // Seçilen ses varsa önce o
            if (uzantilar.Contains(".wav"))
                try
                {
                    // The chosen-sound file stores getiryemek under the "getir" key.
                    string k = (kanal ?? "").ToLowerInvariant(); if (k == "getiryemek") k = "getir";
                    // Any failure here (missing or unreadable JSON, no entry) falls through to the
                    // name search.
                    string secim = J.S(J.Get(J.ParseObj(File.ReadAllText(Path.Combine(Klasor, "ses-secim.json"))), k));
                    // Rejecting invalid file-name characters keeps the chosen name inside Klasor,
                    // since path separators are among them.
                    if (secim.Length > 0 && secim.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                        && File.Exists(Path.Combine(Klasor, secim)))
                        return Path.Combine(Klasor, secim);
                }
                catch { }
            var adlar = new List<string>();
            string[] oz;
            // Unknown channels get no specific names and only try the generic ones.
            if (Adlar.TryGetValue((kanal ?? "").ToLowerInvariant(), out oz)) adlar.AddRange(oz);
            adlar.AddRange(new[] { "siparis", "sipariş", "yeni" });
            // Names form the outer loop, so for Trendyol "trendyol.mp3" wins over "ty.wav", and a
            // sound file always wins over the generic "siparis.wav".
            foreach (string a in adlar)
                foreach (string u in uzantilar)
                {
                    var yol = Path.Combine(Klasor, a + u);
                    if (File.Exists(yol)) return yol;
                }
            // Null makes SesDongu use the built-in beep and Kart skip the image.
            return null;
        }
        // Sesler sırayla çalar — yan yana üç sipariş aynı anda gelince önceki sesi kesmesin
        private static readonly System.Collections.Concurrent.BlockingCollection<string> _sesKuyruk = new System.Collections.Concurrent.BlockingCollection<string>();
        /// <summary>
        /// Single consumer thread for _sesKuyruk, started on first use.
        /// </summary>
        private static Thread _sesTh;
        /// <summary>
        /// Only queues the request; the sound plays later, in order, on the ses thread.
        /// </summary>
        private static void SesCal(string kanal)
        {
            if (_sesTh == null)
            {
                _sesTh = new Thread(SesDongu) { IsBackground = true, Name = "ses" };
                _sesTh.Start();
            }
            // A null channel is queued as "", which then finds only the generic files.
            try { _sesKuyruk.Add(kanal ?? ""); } catch { }
        }

        /// <summary>
        /// Blocks on the queue for the life of the process; every sound plays synchronously, so the
        /// next one starts only after this one ends.
        /// </summary>
        private static void SesDongu()
        {
            foreach (string kanal in _sesKuyruk.GetConsumingEnumerable())
            {
                try
                {
                    string yol = DosyaBul(kanal, new[] { ".wav", ".mp3", ".ogg" });
                    // No file found: three beeps generated in memory, played to completion.
                    if (yol == null)
                    {
                        // Disposing the stream after PlaySync is fine because playback has already
                        // finished.
                        using (var m = new MemoryStream(Bip())) new System.Media.SoundPlayer(m).PlaySync();
                        continue;
                    }
                    if (yol.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                    {
                        new System.Media.SoundPlayer(yol).PlaySync();
                        continue;
                    }
                    // mp3 — gerçek süreyi oku, çal, en fazla 12 sn bekle
                    var buf = new System.Text.StringBuilder(64);
                    // Closes any alias left over from an earlier failed run so that "open ...
                    // alias es" can succeed.
                    mciSendString("close es", null, 0, IntPtr.Zero);
                    mciSendString("open \"" + yol + "\" type mpegvideo alias es", null, 0, IntPtr.Zero);
                    // MCI writes the length as text into buf.
                    mciSendString("status es length", buf, buf.Capacity, IntPtr.Zero);
                    // TryParse sets ms to 0 on failure, so an unreadable or zero length becomes
                    // 2500.
                    int ms = 2500; int.TryParse(buf.ToString(), out ms); if (ms <= 0) ms = 2500;
                    mciSendString("play es", null, 0, IntPtr.Zero);
                    // Waits for playback plus 300 of slack, capped at 12000; a 4000 length waits
                    // 4300, a 20000 length waits only 12000 and the close cuts it off.
                    Thread.Sleep(Math.Min(12000, ms + 300));
                    // Closing the alias stops playback and frees the file.
                    mciSendString("close es", null, 0, IntPtr.Zero);
                }
                catch { try { System.Media.SystemSounds.Exclamation.Play(); } catch { } }
            }
        }

        /// <summary>Ses dosyası yoksa: üç kısa bip (880 Hz) wav olarak.</summary>
        private static byte[] Bip()
        {
            // 22050 samples per second, mono, 16-bit; the buffer n holds 1.05 s = 23152 samples.
            const int Hz = 22050;
            int n = (int)(Hz * 1.05);
            var ses = new short[n];
            // Three 0.3 s tones (6615 samples) starting at samples 0, 7717 and 15435, leaving 0.05
            // s gaps; the last ends at 22050, inside n, so the break is only a guard.
            for (int a = 0; a < 3; a++)
            {
                for (int i = 0; i < (int)(Hz * 0.3); i++)
                {
                    int idx = (int)(Hz * 0.35 * a) + i;
                    if (idx >= n) break;
                    double t = (double)i / Hz;
                    // Exponential decay: the amplitude falls from 9000 to about 2.7% of that by
                    // the end of each tone.
                    double zarf = Math.Exp(-t * 12.0);
                    ses[idx] = (short)(Math.Sin(2 * Math.PI * 880 * t) * 9000 * zarf);
                }
            }
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Standard 44-byte PCM WAV header: RIFF size is 36 plus the data length in bytes.
                w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2);
                // fmt chunk of 16 bytes, format 1 (PCM), 1 channel.
                w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
                // Byte rate is Hz*2 and block align 2, both following from 16-bit mono.
                w.Write(Hz); w.Write(Hz * 2); w.Write((short)2); w.Write((short)16);
                // Data chunk length in bytes, then the samples themselves.
                w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
                foreach (short s in ses) w.Write(s);
                return ms.ToArray();
            }
        }

        /// <summary>Gizli pencere: siparişleri yoklar, ses çalar, kart açar, otomatik fiş basar.</summary>
        private class Gozcu : Form
        {
            /// <summary>
            /// Poll interval for the orders endpoint.
            /// </summary>
            private readonly Timer _yoklama = new Timer { Interval = 3000 };
            /// <summary>
            /// Checks every minute whether the executable on disk has changed.
            /// </summary>
            private readonly Timer _surumDenetimi = new Timer { Interval = 60000 };
            /// <summary>
            /// Open cards, oldest first; Diz stacks them in this order and KartAc trims from the
            /// front.
            /// </summary>
            private readonly List<Kart> _kartlar = new List<Kart>();
            private CiftEkran.Oturum _ekran;
            private DateTime _exeZaman;
            /// <summary>
            /// Keys already seen; null until the first Isle call, which only fills it.
            /// </summary>
            private HashSet<string> _gorulen;
            /// <summary>
            /// 1 while a poll is in flight; set and cleared through Interlocked.
            /// </summary>
            private int _mesgul;
            /// <summary>
            /// Stamps of the last receipt-settings fetch and the last printer-list upload.
            /// </summary>
            private long _fisAyarZaman, _yaziciGitti;
            /// <summary>
            /// Last handled test-print value from the settings, so that each request prints only
            /// once.
            /// </summary>
            private long _sonDene;
            private Dictionary<string, object> _fisAyar = new Dictionary<string, object>();
            private long _sonHatirlatma;
            /// <summary>
            /// Keys already printed or deliberately skipped; null until the first FisIsle call.
            /// </summary>
            private HashSet<string> _basilan;

            public Gozcu()
            {
                ShowInTaskbar = false; FormBorderStyle = FormBorderStyle.None;
                Opacity = 0; Size = new Size(1, 1); StartPosition = FormStartPosition.Manual; Location = new Point(-2000, -2000);
                // Creating the handle without showing the form lets BeginInvoke marshal results
                // back to this thread.
                CreateHandle();
                _yoklama.Tick += (s, e) => Yokla(); _yoklama.Start(); _ekran = new CiftEkran.Oturum();
                try { _exeZaman = File.GetLastWriteTimeUtc(Bildirim.Exe); } catch { }
                _surumDenetimi.Tick += (s, e) =>
                {
                    try
                    {
                        // A changed write time is taken to mean a new executable was copied over
                        // this one.
                        if (File.GetLastWriteTimeUtc(Bildirim.Exe) != _exeZaman)
                        {
                            // Gives the copy time to settle before the relaunch; the new process
                            // waits with /bekle until this one exits and releases the mutex.
                            Thread.Sleep(3000);
                            Process.Start(new ProcessStartInfo(Bildirim.Exe, "/bildirim /bekle") { UseShellExecute = false });
                            _surumDenetimi.Stop(); Application.Exit();
                        }
                    }
                    catch { }
                };
                _surumDenetimi.Start();

                // With /deneme, plays one sound and shows one sample card shortly after startup;
                // the timer stops itself after the first tick.
                if (Program.Opts.ContainsKey("deneme"))
                {
                    var t = new Timer { Interval = 800 };
                    t.Tick += (s, e) => { t.Stop(); Bildirim.SesCal("trendyol"); KartAc(J.Obj("kanal", "Trendyol", "platform", "ty", "musteri", "Örnek bildirim", "kod", "DENEME", "teslimatTr", "Restoran kuryesi", "odeme", "Nakit", "tutar", 0.0, "anahtar", "")); };
                    t.Start();
                }
            }
            /// <summary>
            /// Keeps the form hidden even when something asks to show it.
            /// </summary>
            protected override void SetVisibleCore(bool value) { base.SetVisibleCore(false); }

            private void Yokla()
            {
                // Drops the tick if the previous poll is still running, so slow responses never
                // overlap.
                if (Interlocked.Exchange(ref _mesgul, 1) == 1) return;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        string v;
                        using (var wc = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                            v = wc.DownloadString("http://127.0.0.1:" + Panel.Port + "/api/siparisler?bildirim=1");
                        // Non-object entries in "liste" are filtered out as nulls.
                        var l = J.LL(J.Get(J.ParseObj(v), "liste")).Select(J.DD).Where(delegate(Dictionary<string, object> x) { return x != null; }).ToList();
                        // Printing runs here on the pool thread so that slow printers do not block
                        // the UI; its errors never stop card handling.
                        try { FisIsle(l); } catch { }
                        // Isle touches forms, so it runs on the Gozcu thread; _mesgul is cleared
                        // once this is queued, not after Isle finishes.
                        BeginInvoke(new Action(delegate { Isle(l); }));
                    }
                    catch { }
                    finally { Interlocked.Exchange(ref _mesgul, 0); }
                });
            }

            /// <summary>Yerel panele JSON gönder.</summary>
            private static string Gonder(string yol, object govde)
            {
                using (var wc = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // Posts the value serialized by J.Str to the local panel and returns the
                    // response text; errors propagate to the caller.
                    return wc.UploadString("http://127.0.0.1:" + Panel.Port + yol, J.Str(govde));
                }
            }

            private void FisIsle(List<Dictionary<string, object>> l)
            {
                long simdi = J.NowMs();
                // Settings are fetched at most every 15000; a null parse keeps the previous
                // settings.
                if (simdi - _fisAyarZaman > 15000) // 15 sn'de bir
                    try
                    {
                        using (var wc = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                            _fisAyar = J.ParseObj(wc.DownloadString("http://127.0.0.1:" + Panel.Port + "/api/fis-ayar")) ?? _fisAyar;
                        _fisAyarZaman = simdi;
                    }
                    catch { }
                // Sends the local printer list and default printer every 300000; _yaziciGitti
                // starts at 0, so the first poll sends it.
                if (simdi - _yaziciGitti > 300000)
                    try { Gonder("/api/yazicilar", J.Obj("liste", Fis.Yazicilar().Cast<object>().ToList(), "varsayilan", Fis.Varsayilan())); _yaziciGitti = simdi; } catch { }
                // Panelden gelen deneme fişi dileği burada basılır
                string yazici = J.S(_fisAyar, "yazici");
                int kopya = (int)J.NumOr(J.Get(_fisAyar, "kopya"), 1);
                var dene = (long)J.NumOr(J.Get(_fisAyar, "dene"), 0);
                // A new nonzero "dene" value prints one sample receipt and reports the outcome.
                if (dene > 0 && dene != _sonDene)
                {
                    _sonDene = dene;
                    string hata = "";
                    try { Fis.Yazdir(Fis.Ornek(), yazici, 1); } catch (Exception e) { hata = e.Message; }
                    // Zeroing the fetch stamp forces a settings reload on the next poll, so the
                    // panel's cleared request is seen at once.
                    try { Gonder("/api/yazdirildi", J.Obj("deneme", true, "hata", hata)); _fisAyarZaman = 0; } catch { }
                }
                // İlk turda 3 dk'dan eski siparişler basılmış sayılır
                if (_basilan == null) _basilan = new HashSet<string>(l.Where(delegate(Dictionary<string, object> x) { return simdi - (long)J.NumOr(J.Get(x, "zaman"), 0) > 180000; }).Select(delegate(Dictionary<string, object> x) { return J.S(x, "anahtar"); }));
                // Automatic printing runs only when "oto" is true, but the test print and seeding
                // above happen regardless.
                if (!J.IsTrue(_fisAyar, "oto")) return;
                foreach (var s in l)
                {
                    var anahtar = J.S(s, "anahtar"); var durum = J.S(s, "durum");
                    // Skips orders printed in this process or already marked printed by the panel.
                    if (_basilan.Contains(anahtar) || J.IsTrue(s, "yazdirildi")) continue;
                    // Only these statuses are printed; Created orders wait until they move on.
                    if (durum != "Picking" && durum != "Invoiced" && durum != "Shipped" && durum != "Delivered") continue;
                    if (simdi - (long)J.NumOr(J.Get(s, "zaman"), 0) > 1800000) { _basilan.Add(anahtar); continue; } // 30 dk'dan eski — fiş basılmaz
                    // Marked before printing, so a failed print is not retried on later polls.
                    _basilan.Add(anahtar);
                    string hata = "";
                    try { Fis.Yazdir(s, yazici, kopya); } catch (Exception e) { hata = e.Message; }
                    // On failure the key is sent empty along with the error text, so the order is
                    // not reported as printed.
                    try { Gonder("/api/yazdirildi", J.Obj("anahtar", hata.Length == 0 ? anahtar : "", "hata", hata)); } catch { }
                }
            }

            /// <summary>
            /// Runs on the Gozcu thread; decides the reminder sound, new-order sounds and cards.
            /// </summary>
            private void Isle(List<Dictionary<string, object>> l)
            {
                long simdi = J.NowMs();
                // Hatırlatıcı: 25 sn'dir bekleyen Created sipariş varsa sesi tekrarla (ilk yoklamada değil)
                var gec = l.FirstOrDefault(delegate(Dictionary<string, object> x) { return J.S(x, "durum") == "Created" && simdi - (long)J.NumOr(J.Get(x, "zaman"), 0) > 25000; });
                // Reminders are off only when "hatirlat" is explicitly false; a missing value
                // leaves them on.
                if (gec != null && J.Get(_fisAyar, "hatirlat") is bool && !(bool)J.Get(_fisAyar, "hatirlat")) gec = null;
                // At most one reminder per 30000, using the first late order's channel.
                if (gec != null && simdi - _sonHatirlatma > 30000 && _gorulen != null) { _sonHatirlatma = simdi; Bildirim.SesCal(J.S(gec, "kanal")); }
                // Kart gösterilecek durumlar
                var l2 = l.Where(delegate(Dictionary<string, object> x) { return J.S(x, "durum") == "Created" || J.S(x, "durum") == "Picking"; }).ToList();
                // First poll: every current key counts as seen, so orders that existed at startup
                // raise no sound or card.
                if (_gorulen == null) { _gorulen = new HashSet<string>(l.Select(delegate(Dictionary<string, object> x) { return J.S(x, "anahtar"); })); return; }
                var yeni = l2.Where(delegate(Dictionary<string, object> x) { return !_gorulen.Contains(J.S(x, "anahtar")); }).ToList();
                // All keys are marked seen, not only the card statuses, so an order first seen in
                // another status never gets a card later.
                foreach (var s in l) _gorulen.Add(J.S(s, "anahtar"));
                if (yeni.Count == 0) return;
                // aynı kanaldan aynı anda gelenler için ses bir kez
                foreach (var kanal in yeni.Select(delegate(Dictionary<string, object> x) { return J.S(x, "kanal"); }).Distinct()) Bildirim.SesCal(kanal);
                // At most three cards per poll; the remaining new orders get only the sound.
                foreach (var s in yeni.Take(3)) KartAc(s);
            }

            private void KartAc(Dictionary<string, object> s)
            {
                var k = new Kart(s);
                // Closing a card, by click, timer or trimming, removes it and restacks the rest.
                k.FormClosed += delegate { _kartlar.Remove(k); Diz(); };
                _kartlar.Add(k);
                Diz();
                // Shown without activation, so the card does not take focus from the user's
                // current window.
                k.Show();
                while (_kartlar.Count > 4) _kartlar[0].Close();
                // Tanı için (/kartresim:yol) — kartın görüntüsü ve konumu dosyaya
                var resimYolu = Program.Opt("kartresim");
                // /kartresim saves the card image and its position details to files for diagnosis;
                // errors are written to the .txt instead.
                if (resimYolu != null)
                    try
                    {
                        using (var bmp = new Bitmap(k.Width, k.Height))
                        {
                            k.DrawToBitmap(bmp, new Rectangle(0, 0, k.Width, k.Height));
                            // Mono'nun DrawToBitmap'i alt denetimleri çizmez: her biri kendi yerine, alttan üste çizilir
                            foreach (var c in k.Controls.Cast<Control>().Reverse()) c.DrawToBitmap(bmp, c.Bounds);
                            bmp.Save(resimYolu);
                        }
                        File.WriteAllText(resimYolu + ".txt", "konum " + k.Location + " boyut " + k.Size + " çalışma alanı " + Screen.PrimaryScreen.WorkingArea + " en üstte " + k.TopMost + " görünür " + k.Visible);
                    }
                    catch (Exception e) { try { File.WriteAllText(resimYolu + ".txt", e.ToString()); } catch { } }
            }

            /// <summary>
            /// Stacks cards upward from the bottom-left of the working area, newest lowest: with
            /// bottom 1040 and 170-high cards, the newest goes at y 858 and the previous at 678.
            /// </summary>
            private void Diz()
            {
                var ekran = Screen.PrimaryScreen.WorkingArea;
                int y = ekran.Bottom - 12;
                foreach (var k in _kartlar.AsEnumerable().Reverse())
                {
                    y -= k.Height;
                    k.Location = new Point(ekran.Left + 12, y);
                    y -= 10;
                }
            }
        }

        private class Kart : Form
        {
            /// <summary>
            /// Closes the card after 120000 if it was not clicked.
            /// </summary>
            private readonly Timer _kapat = new Timer { Interval = 120000 };
            protected override bool ShowWithoutActivation { get { return true; } }
            /// <summary>
            /// Adds WS_EX_NOACTIVATE, WS_EX_TOOLWINDOW and WS_EX_TOPMOST: no focus stealing, no
            /// taskbar button, stays on top.
            /// </summary>
            protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00000080 | 0x00000008; return p; } }

            public Kart(Dictionary<string, object> s)
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
                BackColor = Color.White; Width = 380; Font = new Font("Segoe UI", 10);
                var kanal = J.S(s, "kanal");
                var platform = J.S(s, "platform");
                // Stripe colour priority: test card, then platform "ys", then "mg", then any
                // channel containing "getir", otherwise the default orange.
                System.Drawing.Color renk = J.IsTrue(s, "deneme") ? Color.FromArgb(0x7B, 0x5C, 0xE0) : platform == "ys" ? Color.FromArgb(0xE5, 0x00, 0x4B) : platform == "mg" ? Color.FromArgb(0xFF, 0x82, 0x00) : kanal.ToLowerInvariant().Contains("getir") ? Color.FromArgb(0x5D, 0x3E, 0xBC) : Color.FromArgb(0xF2, 0x7A, 0x1A);

                int y = 0;
                // Kanalın görseli (sesler klasöründe) — kartın üstünde, oran korunarak
                var resim = Bildirim.DosyaBul(kanal, new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp" });
                if (resim != null)
                    try
                    {
                        // The file is read into memory so the image does not keep it locked;
                        // FileShare.ReadWrite allows opening while another process writes it.
                        Image gorsel; using (var fs = new FileStream(resim, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) gorsel = Image.FromStream(new MemoryStream(ReadAll(fs)));
                        // Scales to the 380 card width and caps the height at 260; a 760x400 image
                        // becomes 200 high, and Max(1,…) guards a zero width.
                        int h = Math.Min(260, (int)(gorsel.Height * (380.0 / Math.Max(1, gorsel.Width))));
                        var pb = new PictureBox { Image = gorsel, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(0, 0, 380, h), BackColor = Color.White };
                        Controls.Add(pb); y = h;
                    }
                    catch { }
                var platLbl = new Label { Text = (J.IsTrue(s, "deneme") ? "DENEME · " : "") + kanal + " — yeni sipariş", ForeColor = Color.White, BackColor = renk, Font = new Font("Segoe UI", 12, FontStyle.Bold), Bounds = new Rectangle(0, y, 380, 38), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 30, 0) };
                var kapatLbl = new Label { Text = "×", ForeColor = Color.White, BackColor = renk, Font = new Font("Segoe UI", 15, FontStyle.Bold), Bounds = new Rectangle(380 - 32, y, 32, 38), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
                kapatLbl.Click += (a, b) => Close();
                // The close label is added before the title label, so it sits on top where their
                // bounds overlap.
                Controls.Add(kapatLbl); Controls.Add(platLbl); y += 38;
                var musteri = new Label { Text = (J.S(s, "musteri").Length > 0 ? J.S(s, "musteri") : "Müşteri") + " · " + J.S(s, "kod") + "\n" + J.S(s, "teslimatTr") + " · " + J.S(s, "odeme"), Bounds = new Rectangle(12, y + 8, 356, 44), ForeColor = Color.FromArgb(0x1F, 0x24, 0x30) };
                var tutar = new Label { Text = J.Num(s, "tutar").ToString("N2", new System.Globalization.CultureInfo("tr-TR")) + " TL", Font = new Font("Segoe UI", 16, FontStyle.Bold), Bounds = new Rectangle(12, y + 52, 356, 34), ForeColor = Color.FromArgb(0x1F, 0x24, 0x30) };
                Controls.Add(musteri); Controls.Add(tutar);
                y += 94;
                // Total height is image height (or 0) plus 38 for the title bar plus 94 for the
                // body.
                Height = y;
                // Every control but the × label opens the panel and closes the card when clicked.
                foreach (Control c in Controls)
                    if (!object.ReferenceEquals(c, kapatLbl)) { c.Cursor = Cursors.Hand; c.Click += (a, b) => { try { Panel.Ac(); } catch { } Close(); }; }
                Click += (a, b) => { try { Panel.Ac(); } catch { } Close(); };
                Paint += (a, e) => { using (var kalem = new Pen(renk, 2)) e.Graphics.DrawRectangle(kalem, 1, 1, Width - 2, Height - 2); };
                // The timer is disposed when the card closes so that it cannot tick on a closed
                // form.
                _kapat.Tick += (a, b) => Close(); _kapat.Start(); FormClosed += (a, b) => _kapat.Dispose();
            }

            /// <summary>
            /// Copies the rest of the stream into a byte array; the caller disposes the source
            /// stream.
            /// </summary>
            private static byte[] ReadAll(Stream s)
            {
                var mem = new MemoryStream();
                s.CopyTo(mem);
                return mem.ToArray();
            }
        }
    }
}
