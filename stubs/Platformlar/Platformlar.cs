// STAND-IN: the order APIs of Trendyol Go (/ty), Yemeksepeti (/ys) and Migros (/mg), which cannot be had here,
// as the program's clients (TrendyolApi, YsMigros) call them. Orders live in memory: they are put in with the
// stand-in's own call POST /siparis, move on with the program's accept / ready / on the way / delivered / cancel,
// can be cancelled by the platform with POST /iptal, and GET /durum shows every order and store.
// Run: mono stubs/Platformlar/bin/Debug/net48/Platformlar.exe -port:7491
// A store's "ortam" is then http://127.0.0.1:7491/ty (or /ys, /mg).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Platformlar
{
    public class PlatformSunucu
    {
        readonly HttpListener _l = new HttpListener();
        readonly JavaScriptSerializer _js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly object _kilit = new object();
        // platform -> sipariş id -> sipariş (platformun kendi biçiminde; "_magaza" ve "_satici" iç alanlar)
        readonly Dictionary<string, Dictionary<string, Dictionary<string, object>>> _siparis = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>
            { { "ty", new Dictionary<string, Dictionary<string, object>>() }, { "ys", new Dictionary<string, Dictionary<string, object>>() }, { "mg", new Dictionary<string, Dictionary<string, object>>() } };
        // "platform|mağaza" -> {status, busy}
        readonly Dictionary<string, Dictionary<string, object>> _magaza = new Dictionary<string, Dictionary<string, object>>();
        long _sayac = 100000;

        public PlatformSunucu(int port) { _l.Prefixes.Add("http://127.0.0.1:" + port + "/"); }

        public void Start()
        {
            _l.Start();
            new Thread(() => { while (_l.IsListening) { try { var c = _l.GetContext(); ThreadPool.QueueUserWorkItem(_ => Isle(c)); } catch { return; } } }) { IsBackground = true }.Start();
        }

        public void Stop() { try { _l.Stop(); } catch { } }

        static long Simdi() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        static string S(object d, string k) { var x = d as IDictionary<string, object>; object v; return x != null && x.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : ""; }
        static double N(object d, string k) { double v; return double.TryParse(S(d, k), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0; }
        static IEnumerable<object> L(object d, string k) { var x = d as IDictionary<string, object>; object v; return x != null && x.TryGetValue(k, out v) && v is IEnumerable && !(v is string) ? ((IEnumerable)v).Cast<object>() : new object[0]; }
        static Dictionary<string, object> O(params object[] kv) { var d = new Dictionary<string, object>(); for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }

        class Hata : Exception { public int Kod; public Hata(int kod, string m) : base(m) { Kod = kod; } }

        Dictionary<string, object> Magaza(string p, string id)
        {
            Dictionary<string, object> m;
            if (!_magaza.TryGetValue(p + "|" + id, out m)) _magaza[p + "|" + id] = m = O("status", "OPEN", "busy", false);
            return m;
        }

        void Isle(HttpListenerContext c)
        {
            int kod = 200; object yanit;
            try
            {
                string govde; using (var sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) govde = sr.ReadToEnd();
                var g = govde.Trim().Length > 0 ? _js.DeserializeObject(govde) as Dictionary<string, object> : new Dictionary<string, object>();
                var yol = c.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + (govde.Length > 0 ? " " + govde : ""));
                // This stub only checks that an Authorization or X-API-Key header is present, with
                // any value. The real platforms check the key itself and reject wrong credentials.
                if ((yol[0] == "ty" || yol[0] == "ys" || yol[0] == "mg") && string.IsNullOrEmpty(c.Request.Headers["Authorization"]) && string.IsNullOrEmpty(c.Request.Headers["X-API-Key"]))
                    throw new Hata(401, "Kimlik bilgisi yok.");
                lock (_kilit) yanit = Yonlendir(c.Request.HttpMethod, yol, c.Request.QueryString, g);
            }
            catch (Hata h) { kod = h.Kod; yanit = O("message", h.Message); }
            catch (Exception e) { kod = 400; yanit = O("message", e.Message); }
            try
            {
                var b = Encoding.UTF8.GetBytes(_js.Serialize(yanit));
                c.Response.StatusCode = kod; c.Response.ContentType = "application/json; charset=utf-8"; c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
            }
            catch { }
        }

        object Yonlendir(string y, string[] p, System.Collections.Specialized.NameValueCollection q, Dictionary<string, object> g)
        {
            string yol = string.Join("/", p);
            if (y == "POST" && yol == "siparis") return SiparisEkle(g);
            if (y == "POST" && yol == "iptal") return PlatformIptal(S(g, "platform"), S(g, "id"), S(g, "neden"));
            if (y == "GET" && yol == "durum")
                return O("siparisler", _siparis.SelectMany(kv => kv.Value.Values.Select(s => O("platform", kv.Key, "id", kv.Key == "ty" ? S(s, "id") : S(s, "id"),
                        "magaza", S(s, "_magaza"), "durum", kv.Key == "ty" ? S(s, "packageStatus") : S(s, "status"),
                        "iptalNeden", kv.Key == "ty" ? S(s["cancelInfo"], "reasonId") : S(s, "cancelReason")))).ToList(),
                    "magazalar", _magaza.Select(kv => O("platform", kv.Key.Split('|')[0], "id", kv.Key.Split('|')[1], "durum", kv.Value["status"], "yogun", kv.Value["busy"])).ToList());
            if (p[0] == "ty" && p.Length >= 5 && p[1] == "order" && p[4] != null)
            {
                string satici = p[4];
                if (y == "GET" && p.Length == 6 && p[5] == "packages")
                {
                    long bas = (long)N(O("x", q["packageModificationStartDate"]), "x");
                    var l = _siparis["ty"].Values.Where(s => S(s, "_satici") == satici && S(s, "storeId") == q["storeId"] && N(s, "packageModificationDate") >= bas)
                        .OrderBy(s => N(s, "packageCreationDate")).Select(Disa).ToList();
                    // This stub ignores page and size and always answers with every match on one
                    // page and totalPages 1. The Trendyol Go API pages its results, so Paketler's
                    // paging loop is never exercised here.
                    return O("content", l, "page", 0, "size", l.Count, "totalPages", 1, "totalElements", l.Count);
                }
                if (y == "PUT" && p.Length == 8) return TyDurum(satici, p[6], p[7], g);
            }
            if (p[0] == "ty" && p.Length >= 6 && p[1] == "restaurant")
            {
                string satici = p[4];
                if (y == "GET" && p.Length == 6)
                    return O("restaurants", _siparis["ty"].Values.Where(s => S(s, "_satici") == satici).Select(s => S(s, "storeId"))
                        .Concat(_magaza.Keys.Where(k => k.StartsWith("ty|")).Select(k => k.Substring(3))).Distinct()
                        .Select(id => O("id", id, "workingStatus", Magaza("ty", id)["status"])).ToList());
                if (y == "PUT" && p.Length == 8 && p[7] == "status") { Magaza("ty", p[6])["status"] = Calisma(g); return O(); }
            }
            if (p[0] == "ys" || p[0] == "mg")
            {
                if (p.Length == 4 && p[1] == "stores" && p[3] == "orders" && y == "GET")
                {
                    long bas = (long)N(O("x", q["since"]), "x");
                    return O("orders", _siparis[p[0]].Values.Where(s => S(s, "_magaza") == p[2] && N(s, "createdAt") >= bas).Select(Disa).ToList());
                }
                if (p.Length == 4 && p[1] == "stores" && p[3] == "status")
                {
                    var m = Magaza(p[0], p[2]);
                    if (y == "PUT") { m["status"] = Calisma(g); m["busy"] = g.ContainsKey("busy") && true.Equals(g["busy"]); }
                    return O("status", m["status"], "busy", m["busy"]);
                }
                if (p.Length == 4 && p[1] == "orders" && y == "PUT") return YsDurum(p[0], p[2], p[3], g);
            }
            throw new Hata(404, "Bulunamadı: " + y + " /" + yol);
        }

        static string Calisma(Dictionary<string, object> g)
        {
            string st = S(g, "status");
            if (st != "OPEN" && st != "CLOSED") throw new Hata(400, "status OPEN ya da CLOSED olmalı.");
            return st;
        }

        static Dictionary<string, object> Disa(Dictionary<string, object> s) { return s.Where(kv => !kv.Key.StartsWith("_")).ToDictionary(kv => kv.Key, kv => kv.Value); }

        Dictionary<string, object> Bul(string p, string id)
        {
            Dictionary<string, object> s;
            if (!_siparis[p].TryGetValue(id, out s)) throw new Hata(404, "Sipariş bulunamadı: " + id);
            return s;
        }

        // Trendyol: picked (Created) → invoiced → manual-shipped → manual-delivered; unsupplied kargodan önce.
        object TyDurum(string satici, string id, string islem, Dictionary<string, object> g)
        {
            var s = Bul("ty", id);
            string d = S(s, "packageStatus");
            bool restoran = S(s, "deliveryType") != "GO";
            string yeni;
            if (islem == "picked" && d == "Created") yeni = "Picking";
            else if (islem == "invoiced" && (d == "Picking" || d == "Created")) yeni = "Invoiced";
            else if (islem == "manual-shipped" && restoran && !(bool)s["storePickupSelected"] && (d == "Picking" || d == "Invoiced")) yeni = "Shipped";
            else if (islem == "manual-delivered" && restoran && (d == "Picking" || d == "Invoiced" || d == "Shipped")) yeni = "Delivered";
            else if (islem == "unsupplied" && (d == "Created" || d == "Picking" || d == "Invoiced"))
            {
                var kalem = L(g, "itemIdList").Select(Convert.ToString).ToList();
                if (kalem.Count == 0) throw new Hata(400, "itemIdList boş.");
                foreach (var l in L(s, "lines")) foreach (var k in L(l, "items")) if (kalem.Contains(S(k, "packageItemId"))) ((Dictionary<string, object>)k)["isCancelled"] = true;
                s["cancelInfo"] = O("reasonId", S(g, "reasonId"), "reasonDescription", "Restoran iptali (" + S(g, "reasonId") + ")");
                yeni = "UnSupplied";
            }
            else throw new Hata(400, "Paket " + d + " durumunda; " + islem + " yapılamaz.");
            if (islem == "picked") s["preparationTime"] = N(g, "preparationTime");
            s["packageStatus"] = yeni; s["packageModificationDate"] = Simdi();
            return O();
        }

        object YsDurum(string p, string id, string islem, Dictionary<string, object> g)
        {
            var s = Bul(p, id);
            string d = S(s, "status");
            string[] sira = { "NEW", "ACCEPTED", "PREPARED", "ON_THE_WAY", "DELIVERED" };
            if (d == "CANCELLED" || d == "DELIVERED") throw new Hata(400, "Sipariş " + d + "; işlem yapılamaz.");
            if (islem == "cancel") { s["status"] = "CANCELLED"; s["cancelReason"] = S(g, "reason"); return O(); }
            string yeni = S(g, "status");
            if (islem != "status" || Array.IndexOf(sira, yeni) <= Array.IndexOf(sira, d)) throw new Hata(400, "Sipariş " + d + " durumunda; " + yeni + " yapılamaz.");
            if (yeni == "ON_THE_WAY" && S(s, "expeditionType") == "pickup") throw new Hata(400, "Gel-al siparişi yola çıkmaz.");
            s["status"] = yeni;
            return O();
        }

        object PlatformIptal(string p, string id, string neden)
        {
            var s = Bul(p, id);
            if (neden.Length == 0) neden = "Müşteri iptal etti";
            if (p == "ty") { s["packageStatus"] = "Cancelled"; s["cancelInfo"] = O("reasonDescription", neden); s["packageModificationDate"] = Simdi(); }
            else { s["status"] = "CANCELLED"; s["cancelReason"] = neden; }
            return O("ok", true);
        }

        // Kendi çağrısı: {platform, magaza, saticiId, musteri{ad,soyad,telefon}, adres{...}, satirlar[{ad,adet,fiyat,urunId,secenekler[]}],
        // teslimat: restoran|platform|gelal, odeme: online|nakit|kart|yemekkarti, ucret, indirim, not}
        object SiparisEkle(Dictionary<string, object> g)
        {
            string p = S(g, "platform"), id = (++_sayac).ToString();
            if (!_siparis.ContainsKey(p)) throw new Hata(400, "platform ty, ys ya da mg olmalı.");
            var mus = g.ContainsKey("musteri") ? g["musteri"] : null; var adr = g.ContainsKey("adres") ? g["adres"] : null;
            string teslimat = S(g, "teslimat").Length > 0 ? S(g, "teslimat") : "restoran", odeme = S(g, "odeme").Length > 0 ? S(g, "odeme") : "online";
            double ara = L(g, "satirlar").Sum(l => Math.Max(1, N(l, "adet")) * N(l, "fiyat")), ucret = N(g, "ucret"), indirim = N(g, "indirim");
            long simdi = Simdi(); int n = 0;
            Dictionary<string, object> s;
            if (p == "ty")
            {
                var satirlar = L(g, "satirlar").Select(l =>
                {
                    int adet = (int)Math.Max(1, N(l, "adet")), sira = n++;
                    var sec = L(l, "secenekler").Select(Convert.ToString).ToList();
                    return (object)O("name", S(l, "ad"), "productId", S(l, "urunId"), "quantity", adet, "price", N(l, "fiyat"), "unitSellingPrice", N(l, "fiyat"),
                        "items", Enumerable.Range(0, adet).Select(i => (object)O("packageItemId", id + "-" + sira + "-" + i, "isCancelled", false)).ToList(),
                        "modifierProducts", sec.Where(x => !x.StartsWith("+") && !x.StartsWith("-")).Select(x => (object)O("name", x)).ToList(),
                        "extraIngredients", sec.Where(x => x.StartsWith("+")).Select(x => (object)O("name", x.Substring(1).Trim())).ToList(),
                        "removedIngredients", sec.Where(x => x.StartsWith("-")).Select(x => (object)O("name", x.Substring(1).Trim())).ToList());
                }).ToList();
                var odemeBilgi = odeme == "online" ? O("paymentType", "CARD") : O("paymentType", "PAY_ON_DELIVERY",
                    "onDelivery", O("type", odeme == "kart" ? "CARD" : odeme == "yemekkarti" ? "MEAL_CARD" : "CASH"), "mealCard", odeme == "yemekkarti" ? O("provider", "SODEXO") : null);
                s = O("id", id, "orderCode", "T" + id, "orderNumber", "9" + id, "packageStatus", "Created", "packageCreationDate", simdi, "packageModificationDate", simdi,
                    "storeId", S(g, "magaza"), "supplierId", S(g, "saticiId"), "deliveryType", teslimat == "platform" ? "GO" : "STORE", "storePickupSelected", teslimat == "gelal",
                    "customer", O("firstName", S(mus, "ad"), "lastName", S(mus, "soyad")),
                    "address", O("firstName", S(mus, "ad"), "lastName", S(mus, "soyad"), "address1", S(adr, "sokak"), "apartmentNumber", S(adr, "bina"), "floor", S(adr, "kat"),
                        "doorNumber", S(adr, "daire"), "neighborhood", S(adr, "mahalle"), "district", S(adr, "ilce"), "city", S(adr, "il"),
                        "addressDescription", S(adr, "tarif"), "phone", S(mus, "telefon"), "latitude", S(adr, "enlem"), "longitude", S(adr, "boylam")),
                    "customerNote", S(g, "not"), "totalPrice", Math.Round(ara - indirim, 2), "totalDeliveryPrice", ucret, "payment", odemeBilgi,
                    "userInformation", O("appName", "Trendyol"), "lines", satirlar, "cancelInfo", null, "_satici", S(g, "saticiId"), "_magaza", S(g, "magaza"));
            }
            else
                s = O("id", id, "code", (p == "ys" ? "YS" : "MG") + id, "createdAt", simdi, "expiresAt", p == "ys" ? simdi + 10 * 60000 : 0, "status", "NEW",
                    "expeditionType", teslimat == "gelal" ? "pickup" : "delivery", "deliveryByPlatform", teslimat == "platform",
                    "customer", O("firstName", S(mus, "ad"), "lastName", S(mus, "soyad"), "phone", S(mus, "telefon")),
                    "address", O("street", S(adr, "sokak"), "building", S(adr, "bina"), "floor", S(adr, "kat"), "door", S(adr, "daire"),
                        "district", (S(adr, "mahalle") + " " + S(adr, "ilce")).Trim(), "city", S(adr, "il"), "description", S(adr, "tarif"), "latitude", S(adr, "enlem"), "longitude", S(adr, "boylam")),
                    "products", L(g, "satirlar").Select(l => (object)O("id", S(l, "urunId"), "name", S(l, "ad"), "quantity", (int)Math.Max(1, N(l, "adet")), "unitPrice", N(l, "fiyat"),
                        "toppings", L(l, "secenekler").Select(x => (object)O("name", Convert.ToString(x))).ToList(), "comment", S(l, "not"))).ToList(),
                    "price", O("total", Math.Round(ara - indirim + ucret, 2), "deliveryFee", ucret, "discount", indirim),
                    "payment", O("type", odeme == "nakit" ? "CASH" : odeme == "kart" ? "CARD" : odeme == "yemekkarti" ? "MEAL_CARD" : "ONLINE"),
                    "note", S(g, "not"), "cancelReason", "", "_magaza", S(g, "magaza"));
            _siparis[p][id] = s;
            return O("ok", true, "platform", p, "id", id, "kod", p == "ty" ? s["orderCode"] : s["code"]);
        }

        public static void Main(string[] args)
        {
            int port = 7491;
            foreach (var a in args) if (a.StartsWith("-port:")) port = int.Parse(a.Substring(6));
            new PlatformSunucu(port).Start();
            Console.WriteLine("Platform stand-in: http://127.0.0.1:" + port + "  (/ty /ys /mg; POST /siparis, POST /iptal, GET /durum)");
            Thread.Sleep(-1);
        }
    }
}
