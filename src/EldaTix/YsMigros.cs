/*
 * Calls the Yemeksepeti and Migros order APIs, reusing TrendyolApi.Istek for transport and errors.
 * Kok and Basliklar choose the root and auth header by the store's Platform: "mg" is Migros and
 * any other value Yemeksepeti. Cek fetches a day of orders, and Cevir turns each one into a record
 * plus a package shaped like a Trendyol one. Later calls find the order through the record's
 * "uzak" field. Bildir takes a Trendyol package status and maps it through Durumlar, so callers
 * drive all three platforms with one set of status names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alfa;

namespace EldaTix
{
    /// <summary>Yemeksepeti ve Migros sipariş API'leri (aynı istemci): siparişler çekilir, kayda ve Trendyol paketi
    /// biçimine çevrilir (adisyon ve panel aynı kodla çalışsın); durum, iptal ve mağaza açık/kapalı bildirilir.</summary>
    public static class YsMigros
    {
        /// <summary>Yemeksepeti iptal nedenleri: kod, API kodu, ad.</summary>
        public static readonly object[][] YsNedenleri = {
            new object[] { 1, "TOO_BUSY", "Restoran çok yoğun" }, new object[] { 2, "ITEM_UNAVAILABLE", "Ürün tükendi" },
            new object[] { 3, "CLOSED", "Restoran kapalı" }, new object[] { 4, "ADDRESS_INCOMPLETE_MISSTATED", "Adres eksik / hatalı" },
            new object[] { 5, "OUTSIDE_DELIVERY_AREA", "Teslimat alanı dışında" }, new object[] { 7, "TECHNICAL_PROBLEM", "Teknik sorun" } };

        // Trendyol paket durumu -> platform durumu
        static readonly Dictionary<string, string> Durumlar = new Dictionary<string, string> {
            { "Picking", "ACCEPTED" }, { "Invoiced", "PREPARED" }, { "Shipped", "ON_THE_WAY" }, { "Delivered", "DELIVERED" } };

        /// <summary>
        /// Ortam still overrides both roots through TrendyolMagaza.Kok, so a test server URL works
        /// for either platform.
        /// </summary>
        static string Kok(TrendyolMagaza m)
        {
            return m.Platform == "mg" ? m.Kok("https://yemek-api.migros.com.tr/integration", "https://yemek-api-test.migros.com.tr/integration")
                                      : m.Kok("https://pos-api.yemeksepeti.com/integration", "https://pos-api-stg.yemeksepeti.com/integration");
        }

        /// <summary>
        /// Migros gets the key in X-API-Key and Yemeksepeti as a Bearer token; ApiSecret is not
        /// sent to either.
        /// </summary>
        static Dictionary<string, string> Basliklar(TrendyolMagaza m)
        {
            return m.Platform == "mg" ? new Dictionary<string, string> { { "X-API-Key", m.ApiKey } }
                                      : new Dictionary<string, string> { { "Authorization", "Bearer " + m.ApiKey } };
        }

        static string Magaza(TrendyolMagaza m) { return Kok(m) + "/stores/" + Uri.EscapeDataString(m.MagazaId); }
        /// <summary>
        /// Uses the platform's own order id, stored as "uzak" by Cevir, not the prefixed package
        /// id.
        /// </summary>
        static string Siparis(TrendyolMagaza m, Dictionary<string, object> r) { return Kok(m) + "/orders/" + Uri.EscapeDataString(J.S(r, "uzak")); }

        /// <summary>Mağazanın son 24 saatteki siparişleri.</summary>
        public static List<Dictionary<string, object>> Cek(TrendyolMagaza m)
        {
            // since is the Unix ms time 24 hours back. This is a single request with no paging.
            var j = J.ParseObj(TrendyolApi.Istek("GET", Magaza(m) + "/orders?since=" + (J.NowMs() - 24L * 3600 * 1000), null, Basliklar(m)));
            return J.LL(J.Get(j, "orders")).Select(J.D).Where(x => x != null).ToList();
        }

        /// <summary>Platform siparişi -> (kayıt, Trendyol biçimli paket).</summary>
        public static Tuple<Dictionary<string, object>, Dictionary<string, object>> Cevir(TrendyolMagaza m, Dictionary<string, object> x)
        {
            // id is the platform's order id, and every id derived below starts from it.
            string uyg = m.Platform == "mg" ? "Migros" : "Yemeksepeti", id = J.S(x, "id");
            var mus = J.D(J.Get(x, "customer")); var adr = J.D(J.Get(x, "address")); var fiyat = J.D(J.Get(x, "price"));
            var satirlar = new List<object>();
            int sira = 0;
            foreach (var u in J.LL(J.Get(x, "products")).Select(J.D).Where(u => u != null))
            {
                // A quantity that is missing or below 1 counts as 1.
                int adet = Math.Max(1, (int)J.NumOr(J.Get(u, "quantity"), 1));
                // Creates one item per unit with ids of the form order-line-unit. For example,
                // order 7 with 2 of its first product gives 7-0-0 and 7-0-1, the same shape as
                // Trendyol packageItemIds.
                var kalemler = Enumerable.Range(0, adet).Select(i => (object)J.Obj("packageItemId", id + "-" + sira + "-" + i)).ToList();
                // A topping may be an object, whose name is taken, or a plain string.
                var sec = J.LL(J.Get(u, "toppings")).Select(t => (object)(J.D(t) != null ? J.S(t, "name") : J.S(t))).ToList();
                // A product comment becomes one more option line, prefixed "Not: ".
                if (J.S(u, "comment").Length > 0) sec.Add("Not: " + J.S(u, "comment"));
                satirlar.Add(J.Obj("name", J.S(u, "name"), "productId", J.S(u, "id"), "quantity", adet, "unitSellingPrice", J.Num(u, "unitPrice"),
                    "items", kalemler, "secenekMetin", sec));
                sira++;
            }
            bool gelAl = J.S(x, "expeditionType") == "pickup";
            // Pickup wins over the platform-delivery flag; otherwise the restaurant delivers.
            string teslimat = gelAl ? "gelal" : J.IsTrue(x, "deliveryByPlatform") ? "platform" : "restoran";
            string odeme = J.S(J.Get(x, "payment"), "type").ToUpperInvariant();
            // Non-empty address parts are joined with commas. For example, street "Lale Sk.",
            // building 5, district "Merkez" and no city give "Lale Sk., No 5, Merkez", because the
            // Trim removes the trailing " /".
            string adres = string.Join(", ", new[] { J.S(adr, "street"), J.S(adr, "building").Length > 0 ? "No " + J.S(adr, "building") : "",
                J.S(adr, "floor").Length > 0 ? "Kat " + J.S(adr, "floor") : "", J.S(adr, "door").Length > 0 ? "Daire " + J.S(adr, "door") : "",
                (J.S(adr, "district") + " / " + J.S(adr, "city")).Trim(' ', '/') }.Where(s => s.Length > 0));
            double ucret = J.NumOr(J.Get(fiyat, "deliveryFee"), 0);
            // The prefix keeps package ids of the two platforms apart, for example YS-100001 and
            // MG-100001.
            string kisa = m.Platform == "mg" ? "MG-" : "YS-";
            // Only id, code, lines, note and cancel text go into the package; everything else is
            // in the record.
            var p = J.Obj("id", kisa + id, "orderCode", J.S(x, "code"), "lines", satirlar, "customerNote", J.S(x, "note"),
                "cancelInfo", J.Obj("reasonDescription", J.S(x, "cancelReason")));
            // Strings are clipped (name 60, phone 40, address 300), and money is rounded to 2
            // decimals. Any payment type other than CASH, CARD or MEAL_CARD counts as online.
            // iptal is true for orders the platform reports as CANCELLED.
            var a = J.Obj("paket", kisa + id, "uzak", id, "kod", J.S(x, "code"), "no", id, "platform", m.Platform, "uygulama", uyg, "teslimat", teslimat,
                "musteri", J.Clip((J.S(mus, "firstName") + " " + J.S(mus, "lastName")).Trim(), 60), "telefon", J.Clip(J.S(mus, "phone"), 40),
                "adres", J.Clip(adres, 300), "tarif", J.Clip(J.S(adr, "description"), 200),
                "konum", J.S(adr, "latitude").Length > 0 ? J.S(adr, "latitude") + "," + J.S(adr, "longitude") : "",
                "notu", J.Clip(J.S(x, "note"), 300), "tutar", Math.Round(J.NumOr(J.Get(fiyat, "total"), 0), 2), "ucret", Math.Round(ucret, 2),
                "odeme", odeme == "CASH" ? "Nakit" : odeme == "CARD" ? "Kredi Kartı" : odeme == "MEAL_CARD" ? "Yemek Kartı" : "online",
                "olusmaMs", (long)J.NumOr(J.Get(x, "createdAt"), 0), "sonKabulMs", (long)J.NumOr(J.Get(x, "expiresAt"), 0),
                "iptal", J.S(x, "status") == "CANCELLED");
            return Tuple.Create(a, p);
        }

        /// <summary>Durum bildirimi: Picking / Invoiced / Shipped / Delivered.</summary>
        public static void Bildir(TrendyolMagaza m, Dictionary<string, object> r, string durum)
        {
            // A status outside Picking, Invoiced, Shipped and Delivered makes the dictionary
            // lookup throw KeyNotFoundException, so nothing is sent.
            TrendyolApi.Istek("PUT", Siparis(m, r) + "/status", J.Obj("status", Durumlar[durum]), Basliklar(m));
        }

        public static void Iptal(TrendyolMagaza m, Dictionary<string, object> r, int neden)
        {
            // A known code is sent as its API string, for example 3 as "CLOSED"; an unknown code
            // is sent as the number itself.
            var n = YsNedenleri.FirstOrDefault(x => (int)x[0] == neden);
            TrendyolApi.Istek("PUT", Siparis(m, r) + "/cancel", J.Obj("reason", n != null ? n[1] : (object)neden), Basliklar(m));
        }

        public static void CalismaYaz(TrendyolMagaza m, string durum, bool yogun)
        {
            // Unlike TrendyolApi.Calisma, this call also sends a busy flag next to the status.
            TrendyolApi.Istek("PUT", Magaza(m) + "/status", J.Obj("status", durum, "busy", yogun), Basliklar(m));
        }

        /// <summary>"OPEN" / "CLOSED"; bilinmiyorsa boş.</summary>
        public static string CalismaOku(TrendyolMagaza m)
        {
            // A missing status gives empty text, and upper-casing makes "open" read as "OPEN".
            return J.S(J.ParseObj(TrendyolApi.Istek("GET", Magaza(m) + "/status", null, Basliklar(m))), "status").ToUpperInvariant();
        }
    }
}
