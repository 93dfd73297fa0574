/*
 * Reads one online-ordering store's settings from the cloud configuration and calls the Trendyol
 * Go meal-order API for it. TrendyolMagaza.Oku turns a JSON dictionary into a store, and its Kok
 * picks the API root from the Ortam field. TrendyolApi builds supplier and package URLs and
 * Basic-auth headers from that store and sends every call through Istek, which YsMigros also uses,
 * so any failed call from either client surfaces as a TrendyolHata. Package state changes are
 * plain PUTs whose replies are ignored; only Paketler and Restoranlar parse a reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alfa;

namespace EldaTix
{
    /// <summary>Bulutun ayarlar.online.magazalar içinde gönderdiği mağaza (Trendyol Go / Yemeksepeti / Migros).</summary>
    public class TrendyolMagaza
    {
        /// <summary>
        /// Platform defaults to "ty"; YsMigros branches on "mg" and treats any other value as
        /// Yemeksepeti.
        /// </summary>
        public string Id = "", Ad = "", MagazaId = "", SaticiId = "", Platform = "ty", Ortam = "", ApiKey = "", ApiSecret = "";
        /// <summary>
        /// Aktif stays true unless the field is explicitly false, so a store whose data has no
        /// "aktif" is active.
        /// </summary>
        public bool Aktif = true, OtoKabul;
        public int Hazirlik = 20;

        public static TrendyolMagaza Oku(Dictionary<string, object> d)
        {
            var m = new TrendyolMagaza
            {
                Id = J.S(d, "id"), Ad = J.S(d, "ad"), MagazaId = J.S(d, "magazaId"), SaticiId = J.S(d, "saticiId"), Ortam = J.S(d, "ortam"),
                ApiKey = J.S(d, "apiKey"), ApiSecret = J.S(d, "apiSecret"), Aktif = !J.IsFalse(J.Get(d, "aktif")), OtoKabul = J.IsTrue(d, "otoKabul"),
                Hazirlik = (int)J.NumOr(J.Get(d, "hazirlik"), 20)
            };
            // An empty platform field keeps the default "ty".
            if (J.S(d, "platform").Length > 0) m.Platform = J.S(d, "platform");
            // A store without an id gets one from platform and store id, for example "ty-12345".
            // Two entries for the same platform and store then share that id.
            if (m.Id.Length == 0) m.Id = m.Platform + "-" + m.MagazaId;
            return m;
        }

        /// <summary>API kökü: Ortam http ile başlıyorsa kendisi; "test" test ortamı; yoksa canlı.</summary>
        public string Kok(string canli, string test)
        {
            if (Ortam.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return Ortam.TrimEnd('/');
            // Both "test" and "stage" choose the test root, case-insensitively; any other value,
            // including empty, means live.
            return Ortam.Equals("test", StringComparison.OrdinalIgnoreCase) || Ortam.Equals("stage", StringComparison.OrdinalIgnoreCase) ? test : canli;
        }
    }

    /// <summary>Trendyol Go yemek siparişleri API'si (paketler, durum bildirimi, iptal, restoran açık/kapalı).</summary>
    public static class TrendyolApi
    {
        /// <summary>Restoran iptal nedenleri: kod, ad.</summary>
        public static readonly object[][] IptalNedenleri = {
            new object[] { 621, "Ürün yok / tükendi" }, new object[] { 622, "Restoran kapalı" }, new object[] { 623, "Sipariş hazırlanamıyor" },
            new object[] { 624, "Restoran çok yoğun" }, new object[] { 626, "Teslimat alanı dışında" }, new object[] { 627, "Sipariş karışıklığı" } };

        static string Kok(TrendyolMagaza m) { return m.Kok("https://api.tgoapis.com/integrator", "https://stageapi.tgoapis.com/integrator"); }

        /// <summary>
        /// Basic auth is the base64 of "key:secret" in UTF-8. A new dictionary is built for each
        /// call because Istek adds Content-Type to the one it is given.
        /// </summary>
        static Dictionary<string, string> Basliklar(TrendyolMagaza m)
        {
            return new Dictionary<string, string> {
                { "Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(m.ApiKey + ":" + m.ApiSecret)) },
                { "x-agentname", m.SaticiId + " - MimeroPOS" }, { "x-executor-user", "mimeropos" } };
        }

        /// <summary>İstek; 2xx değilse TrendyolHata (durum kodu, 0: ulaşılamadı).</summary>
        public static string Istek(string yontem, string url, object govde, Dictionary<string, string> basliklar)
        {
            // The caller's header dictionary is modified here, which is why every caller passes a
            // freshly built one.
            if (govde != null) basliklar["Content-Type"] = "application/json; charset=utf-8";
            // A non-null body is serialized with J.Str. The timeout is 20000 ms.
            var r = Web.Request(yontem, url, govde == null ? null : J.Str(govde), basliklar, 20000);
            if (r.Ok) return r.Text;
            string m = "";
            // The error text prefers "message", then "error", from a JSON error body. A body that
            // does not parse leaves it empty, so only the status is shown.
            try { var j = J.ParseObj(r.Text); m = J.S(j, "message").Length > 0 ? J.S(j, "message") : J.S(j, "error"); } catch { }
            // For status 0 the message carries r.Text as is. Otherwise it reads like "HTTP 401:
            // bad credentials", with the body message appended when one was found.
            throw new TrendyolHata(r.Status, r.Status == 0 ? "Platforma ulaşılamadı: " + r.Text : "HTTP " + r.Status + (m.Length > 0 ? ": " + m : ""));
        }

        /// <summary>
        /// The package id is escaped as a single path segment.
        /// </summary>
        static string Paket(TrendyolMagaza m, string paket) { return Kok(m) + "/order/meal/suppliers/" + m.SaticiId + "/packages/" + Uri.EscapeDataString(paket); }

        /// <summary>Mağazanın son 24 saatte değişen paketleri.</summary>
        public static List<Dictionary<string, object>> Paketler(TrendyolMagaza m)
        {
            var l = new List<Dictionary<string, object>>();
            // The start of the window is now minus 86 400 000 ms, in Unix ms.
            long bas = J.NowMs() - 24L * 3600 * 1000;
            // toplam starts at 1, so the first page is always fetched, and then follows totalPages
            // from each reply. At most 20 pages of 50, that is 1000 packages, are read.
            for (int sayfa = 0, toplam = 1; sayfa < toplam && sayfa < 20; sayfa++)
            {
                var j = J.ParseObj(Istek("GET", Kok(m) + "/order/meal/suppliers/" + m.SaticiId + "/packages?storeId=" + Uri.EscapeDataString(m.MagazaId)
                    + "&packageModificationStartDate=" + bas + "&page=" + sayfa + "&size=50", null, Basliklar(m)));
                // Entries in content that are not objects are dropped.
                l.AddRange(J.LL(J.Get(j, "content")).Select(J.D).Where(x => x != null));
                toplam = (int)J.NumOr(J.Get(j, "totalPages"), 1);
            }
            return l;
        }

        public static void Kabul(TrendyolMagaza m, string paket, int hazirlik) { Istek("PUT", Paket(m, paket) + "/picked", J.Obj("preparationTime", hazirlik), Basliklar(m)); }
        /// <summary>
        /// An empty object body is sent, not null, so Istek still sets the JSON Content-Type.
        /// </summary>
        public static void Hazir(TrendyolMagaza m, string paket) { Istek("PUT", Paket(m, paket) + "/invoiced", J.Obj(), Basliklar(m)); }
        public static void Yolda(TrendyolMagaza m, string paket) { Istek("PUT", Paket(m, paket) + "/manual-shipped", J.Obj(), Basliklar(m)); }
        public static void Teslim(TrendyolMagaza m, string paket) { Istek("PUT", Paket(m, paket) + "/manual-delivered", J.Obj(), Basliklar(m)); }

        public static void Iptal(TrendyolMagaza m, string paket, List<object> kalemler, int neden)
        {
            // kalemler holds the packageItemIds of the cancelled items, and neden is a code such
            // as those in IptalNedenleri.
            Istek("PUT", Paket(m, paket) + "/unsupplied", J.Obj("itemIdList", kalemler, "reasonId", neden), Basliklar(m));
        }

        /// <summary>Restoranın açık/kapalı durumu: "OPEN" / "CLOSED".</summary>
        public static void Calisma(TrendyolMagaza m, string durum)
        {
            Istek("PUT", Kok(m) + "/restaurant/meal/suppliers/" + m.SaticiId + "/restaurants/" + Uri.EscapeDataString(m.MagazaId) + "/status",
                J.Obj("status", durum), Basliklar(m));
        }

        /// <summary>Satıcının restoranları (id, workingStatus).</summary>
        public static List<Dictionary<string, object>> Restoranlar(TrendyolMagaza m)
        {
            var j = J.ParseObj(Istek("GET", Kok(m) + "/restaurant/meal/suppliers/" + m.SaticiId + "/restaurants", null, Basliklar(m)));
            return J.LL(J.Get(j, "restaurants")).Select(J.D).Where(x => x != null).ToList();
        }
    }
}
