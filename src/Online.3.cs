using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alfa;

namespace EldaTix
{
    /// <summary>Online modülünün durumu, kalıcı verisi (Veri/online.json) ve yardımcıları.</summary>
    public static partial class Online
    {
        static bool _kirli;
        static volatile bool _calis;
        public static bool Calisiyor { get { return _calis; } }
        /// <summary>Bayi panelinde "kasa programı yok" işaretli: adisyon açılmaz.</summary>
        public static bool KasaYok;
        static PaketAyar _pa;
        static List<Urun> _urunler;
        static DateTime _urunZaman, _oneriZaman;
        static Dictionary<string, object> _veri;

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
                    try { if (File.Exists(VeriDosya)) _veri = J.ParseObj(Files.Read(VeriDosya)); }
                    catch (Exception e) { Log.Write("[online] online.json okunamadı: " + e.Message); }
                    if (_veri == null) _veri = new Dictionary<string, object>();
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
            if (d == null) hepsi[id ?? ""] = d = new Dictionary<string, object>();
            return d;
        }

        static void Kaydet()
        {
            lock (_kilit)
            {
                if (!_kirli) return;
                try { Files.WriteAtomic(VeriDosya, J.Str(Veri())); _kirli = false; }
                catch (Exception e) { LogBir("kaydet", "[online] kaydedilemedi: " + e.Message); }
            }
        }

        // Aynı anahtarla aynı metin bir kez yazılır.
        static void LogBir(string k, string m)
        {
            lock (_sonLog) { string eski; if (_sonLog.TryGetValue(k, out eski) && eski == m) return; _sonLog[k] = m; }
            Log.Write(m);
        }

        static int SiraNo(string d) { return Array.IndexOf(Sira, d); }
        static bool Son(string d) { return d == "Delivered" || d == "Cancelled" || d == "UnSupplied" || d == "Expired"; }

        static string Platform(Dictionary<string, object> o)
        {
            string p = J.S(o, "platform");
            if (p.Length > 0) return p;
            string u = J.S(o, "uygulama");
            return u == "Yemeksepeti" ? "ys" : u == "Migros" ? "mg" : "ty";
        }

        static string PlatformAd(string p) { return p == "ys" ? "Yemeksepeti" : p == "mg" ? "Migros" : "Trendyol"; }

        /// <summary>Adisyonun "Online Paket" etiketi: Trendyol paketinde TY-paket, Yemeksepeti/Migros'ta paket (YS-/MG- ile başlar).</summary>
        static string Etiket(Dictionary<string, object> o)
        {
            string p = J.S(o, "paket");
            return Platform(o) == "ty" ? "TY-" + p : p;
        }

        public static void Uygula(bool acik, Dictionary<string, object> ayar) { throw new NotImplementedException("see issue 3"); }
        public static void Durdur() { _calis = false; }
    }
}
