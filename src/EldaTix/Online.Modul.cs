/*
 * Keeps the online-order module's state and its data saved in online.json, and runs its background
 * polling loop. Veri loads the file once, under _kilit, into four sections that the other methods
 * edit in place; each edit sets _kirli, and Kaydet writes the file only when that flag is set.
 * Uygula applies the cloud settings and, when the module is switched on, starts a thread running
 * Dongu, which repeats Tur then Kaydet and waits up to 10 seconds between rounds. Tur fetches each
 * active store's orders and then runs the sync and timed steps in turn. Durdur clears _calis and
 * wakes the loop so that it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alfa;

namespace EldaTix
{
    /// <summary>Online modülünün durumu, kalıcı verisi (Veri/online.json) ve yardımcıları.</summary>
    public static partial class Online
    {
        /// <summary>
        /// Set whenever the saved data changes. Kaydet clears it only after a successful write, so
        /// a failed save is tried again after the next round.
        /// </summary>
        static bool _kirli;
        static volatile bool _calis;
        public static bool Calisiyor { get { return _calis; } }
        /// <summary>Bayi panelinde "kasa programı yok" işaretli: adisyon açılmaz.</summary>
        public static bool KasaYok;
        static PaketAyar _pa;
        static List<Urun> _urunler;
        static DateTime _urunZaman, _oneriZaman;
        static Dictionary<string, object> _veri;
        /// <summary>
        /// Generation counter, raised on each start. A loop thread whose captured value no longer
        /// matches this one exits, so stopping and quickly restarting leaves only one loop running.
        /// </summary>
        static volatile int _nesil;

        public const string TeslimatUrunAdi = "Teslimat Ücreti";
        public const string YedekUrunAdi = "Online Ürün";

        static string VeriDosya { get { return Path.Combine(App.Veri, "online.json"); } }

        /// <summary>Modülün kalıcı verisi: siparisler, eslesmeyen, otoUrun, magazalar.</summary>
        static Dictionary<string, object> Veri()
        {
            lock (_kilit)
            {
                if (_veri == null)
                {
                    // A missing or unreadable file leaves _veri null, so the module starts with
                    // empty data; a read failure is only logged.
                    try { if (File.Exists(VeriDosya)) _veri = J.ParseObj(Files.Read(VeriDosya)); }
                    catch (Exception e) { Log.Write("[online] online.json okunamadı: " + e.Message); }
                    if (_veri == null) _veri = new Dictionary<string, object>();
                    // Any section that is missing or is not an object is replaced by an empty one,
                    // so callers can index the four sections without null checks.
                    foreach (var k in new[] { "siparisler", "eslesmeyen", "otoUrun", "magazalar" })
                        if (J.D(J.Get(_veri, k)) == null) _veri[k] = new Dictionary<string, object>();
                }
                return _veri;
            }
        }

        static Dictionary<string, object> Siparisler() { return J.D(Veri()["siparisler"]); }

        static Dictionary<string, object> MagazaVeri(string id)
        {
            var hepsi = J.D(Veri()["magazalar"]);
            var d = J.D(J.Get(hepsi, id ?? ""));
            // A null id is stored under the empty key. A missing entry is created on first access,
            // and the same dictionary is returned after that.
            if (d == null) hepsi[id ?? ""] = d = new Dictionary<string, object>();
            return d;
        }

        static void Kaydet()
        {
            lock (_kilit)
            {
                if (!_kirli) return;
                // The whole data set is serialised and written atomically while holding _kilit. A
                // failure goes through LogBir, so a repeating error appears in the log only once.
                try { Files.WriteAtomic(VeriDosya, J.Str(Veri())); _kirli = false; }
                catch (Exception e) { LogBir("kaydet", "[online] kaydedilemedi: " + e.Message); }
            }
        }

        // Aynı anahtarla aynı metin bir kez yazılır.
        static void LogBir(string k, string m)
        {
            // Only a message equal to the last one logged for the same key is suppressed. A
            // different message replaces it, so two errors that alternate are both logged every
            // time.
            lock (_sonLog) { string eski; if (_sonLog.TryGetValue(k, out eski) && eski == m) return; _sonLog[k] = m; }
            Log.Write(m);
        }

        /// <summary>
        /// Gives the position in Sira, or -1 for a status that Sira does not list.
        /// </summary>
        static int SiraNo(string d) { return Array.IndexOf(Sira, d); }
        /// <summary>
        /// Terminal statuses: once one is stored, CekTrendyol no longer changes it.
        /// </summary>
        static bool Son(string d) { return d == "Delivered" || d == "Cancelled" || d == "UnSupplied" || d == "Expired"; }

        static string Platform(Dictionary<string, object> o)
        {
            string p = J.S(o, "platform");
            if (p.Length > 0) return p;
            string u = J.S(o, "uygulama");
            // An explicit platform field wins. Otherwise the app name is mapped, and any other or
            // empty name counts as Trendyol.
            return u == "Yemeksepeti" ? "ys" : u == "Migros" ? "mg" : "ty";
        }

        static string PlatformAd(string p) { return p == "ys" ? "Yemeksepeti" : p == "mg" ? "Migros" : "Trendyol"; }

        /// <summary>Adisyonun "Online Paket" etiketi: Trendyol paketinde TY-paket, Yemeksepeti/Migros'ta paket (YS-/MG- ile başlar).</summary>
        static string Etiket(Dictionary<string, object> o)
        {
            string p = J.S(o, "paket");
            // For example, paket "123" on a Trendyol order gives "TY-123"; other platforms'
            // package ids are used unchanged.
            return Platform(o) == "ty" ? "TY-" + p : p;
        }

        /// <summary>Bulut ayarı: ayarlar.online {magazalar, samba, eslesme, kasaYok}; modül açıksa döngü başlar.</summary>
        public static void Uygula(bool acik, Dictionary<string, object> ayar)
        {
            lock (_kilit)
            {
                // A null ayar keeps the previous stores and options and only changes the running
                // state. Whenever settings do arrive, _pa is cleared.
                if (ayar != null)
                {
                    _magazalar = J.LL(J.Get(ayar, "magazalar")).Select(J.D).Where(x => x != null).Select(TrendyolMagaza.Oku).ToList();
                    _samba = J.D(J.Get(ayar, "samba")) ?? new Dictionary<string, object>();
                    _eslesme = J.D(J.Get(ayar, "eslesme")) ?? new Dictionary<string, object>();
                    KasaYok = J.IsTrue(ayar, "kasaYok");
                    _pa = null;
                }
                // Turning the module off, or turning it on while it is already running, only wakes
                // the loop. Durdur runs inside this lock; that works because Monitor locks are
                // reentrant, so Kaydet can take _kilit again.
                if (!acik || _calis) { _uyan.Set(); if (!acik) Durdur(); return; }
                _calis = true;
                _nesil++;
            }
            Log.Write("[online] Online Siparişler başladı (" + _magazalar.Count(m => m.Aktif) + " mağaza" + (KasaYok ? ", kasa programı yok" : "") + ").");
            int nesil = _nesil;
            new Thread(() => Dongu(nesil)) { IsBackground = true, Name = "online" }.Start();
        }

        public static void Durdur()
        {
            if (!_calis) return;
            _calis = false; _uyan.Set();
            Kaydet();
            Log.Write("[online] Online Siparişler durdu.");
        }

        static void Dongu(int nesil)
        {
            while (_calis && nesil == _nesil)
            {
                try { Tur(); } catch (Exception e) { _genelHata = e.Message; LogBir("tur", "[online] " + e.Message); }
                Kaydet();
                // Waits up to 10 seconds; a call to _uyan.Set from Uygula or Durdur ends the wait
                // early.
                _uyan.WaitOne(10000);
            }
        }

        /// <summary>Bir tur: her aktif mağazanın siparişleri çekilir, sonra kasa ile eşitleme ve zamanlı işler.</summary>
        static void Tur()
        {
            List<TrendyolMagaza> ml;
            // The list is copied under the lock, so settings applied during the round do not
            // change the list being walked.
            lock (_kilit) ml = _magazalar.Where(m => m.Aktif).ToList();
            foreach (var m in ml)
            {
                if (!_calis) return;
                try
                {
                    if (m.Platform == "ty") CekTrendyol(m); else CekYsMg(m);
                    _sonCekme[m.Id] = DateTime.Now;
                    lock (_magazaHata) _magazaHata.Remove(m.Id);
                }
                catch (Exception e)
                {
                    // A failing store keeps its error message and does not stop the other stores.
                    // A successful fetch clears the message and records the fetch time.
                    lock (_magazaHata) _magazaHata[m.Id] = e.Message;
                    LogBir("m|" + m.Id, "[online] " + m.Ad + ": siparişler alınamadı: " + e.Message);
                }
            }
            string hata = "";
            // Each step runs in its own try, so one failure does not skip the rest. hata ends up
            // holding the last failure's message, or stays empty when every step succeeds.
            foreach (Action a in new Action[] { () => Esitle(ml), () => OtoIlerlet(ml), KayipBagla, KalanlariIsle, () => CalismaDongu(ml) })
                try { a(); } catch (Exception e) { hata = e.Message; LogBir("a|" + a.Method.Name, "[online] " + e.Message); }
            // The menu is sent only when a till program exists, the cloud is connected, and 30
            // minutes have passed since _menuGitti.
            if (!KasaYok && Bulut.Bagli && (DateTime.UtcNow - _menuGitti).TotalMinutes >= 30) MenuGonder();
            _genelHata = hata;
        }

        static void CekTrendyol(TrendyolMagaza m)
        {
            foreach (var p in TrendyolApi.Paketler(m))
            {
                // Orders are keyed by store id and package id, for example "55|901", so the same
                // package id in two stores stays separate.
                string k = J.S(p, "id"), key = m.MagazaId + "|" + k, st = J.S(p, "packageStatus");
                Dictionary<string, object> r;
                lock (_kilit)
                {
                    // An unknown package is stored once. A known one changes status only to a
                    // terminal status or to a later one in Sira, and never out of a terminal
                    // status, so an older poll cannot move an order back.
                    r = J.D(J.Get(Siparisler(), key));
                    if (r == null)
                    {
                        r = Ayikla(p);
                        r["paket"] = k; r["magaza"] = m.MagazaId; r["platform"] = "ty"; r["durum"] = st;
                        r["olusmaMs"] = (long)J.NumOr(J.Get(p, "packageCreationDate"), J.NowMs());
                        // A package first seen in a terminal status gets ticketId -1; a package
                        // that is still active gets 0.
                        r["ticketId"] = Son(st) ? -1L : 0L; r["ham"] = J.Str(p);
                        Siparisler()[key] = r; _kirli = true;
                    }
                    else if (st != J.S(r, "durum") && (Son(st) || SiraNo(st) > SiraNo(J.S(r, "durum"))) && !Son(J.S(r, "durum")))
                    { r["durum"] = st; r["ham"] = J.Str(p); _kirli = true; }
                }
                // Called for every polled package, whether new, updated or unchanged, and outside
                // the lock.
                Sonra(m, r, p, key);
            }
        }
    }
}
