/*
 * End-to-end tests of the online-order module with a POS program present. The constructor starts
 * an in-process POS server (SQL plus messaging endpoints) and a platform order server, each on a
 * free port, and writes a POS settings file pointing at them. It then enables Online with two
 * auto-accepting stores. Orders are posted to the platform server, Online pulls them and writes
 * tickets into the POS database, and the tests read those tables through Sql and the platform's
 * /durum list. POS-side actions are posted to the messaging server's /kasa/ endpoints, and
 * Ortam.Bekle or explicit polling loops wait for the background cycle to carry each change across.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Alfa;
using EldaTix;
using Xunit;

namespace MimeroPOS.Client.Tests
{
    /// <summary>Kasa programı stand-in'i (SQL Server + Mesaj Sunucusu) ve platform stand-in'i testin içinde; Online kasalı çalışır.</summary>
    public class KasaTests : IDisposable
    {
        readonly SambaPOS.KasaSunucu _kasa;
        readonly Platformlar.PlatformSunucu _pl;
        readonly string _pk, _mk;
        /// <summary>
        /// _ty is "5" followed by a random number from 10000 to 99998, and _ys is the same number
        /// with a "y" prefix, e.g. "512345" and "y512345".
        /// </summary>
        readonly string _ty = "5" + new Random().Next(10000, 99999), _ys;   // her testte ayrı mağaza: önceki testin döngüsü karışmasın

        public KasaTests()
        {
            string d = Ortam.Hazirla();
            _ys = "y" + _ty;
            // Clears Online's cached data, order list and product fields so nothing from an
            // earlier test is reused.
            foreach (var f in new[] { "_veri", "_pa", "_urunler" }) Ortam.Ozel(f, null);
            int sql = Ortam.BosPort(), mesaj = Ortam.BosPort(), pl = Ortam.BosPort();
            _kasa = new SambaPOS.KasaSunucu(Path.Combine(d, "samba.db"), sql, mesaj); _kasa.Start();
            _mk = "http://127.0.0.1:" + mesaj;
            Files.Write(Path.Combine(d, "pd", "SambaPOS", "SambaPOS5", "SambaSettings.txt"), SambaPOS.KasaSunucu.Ayarlar(sql, mesaj));
            _pk = "http://127.0.0.1:" + pl;
            _pl = new Platformlar.PlatformSunucu(pl); _pl.Start();
            Db.Reset(); Samba.MesajAdresiTazele(); Samba.Denetle();     // arka plandaki bekçi eski bağlantıyı önbelleğe almış olabilir
            // kasaYok false makes Online write tickets into the POS database, and otoKabul true on
            // both stores moves new orders to Picking without a manual approval.
            Online.Uygula(true, J.Obj("kasaYok", false, "magazalar", new List<object> {
                J.Obj("id", "t1", "ad", "TY", "platform", "ty", "magazaId", _ty, "saticiId", "77", "ortam", _pk + "/ty", "apiKey", "k", "otoKabul", true),
                J.Obj("id", "y1", "ad", "YS", "platform", "ys", "magazaId", _ys, "ortam", _pk + "/ys", "apiKey", "k", "otoKabul", true) }));
        }

        /// <summary>
        /// Online is stopped before the servers so its loop does not keep calling closed ports.
        /// </summary>
        public void Dispose() { Online.Durdur(); _pl.Stop(); _kasa.Stop(); }

        List<object[]> Sql(string q, params object[] p) { return _kasa.Db.Sorgu(q, p); }
        /// <summary>
        /// Fire-and-forget POST to a POS endpoint with a 5 s timeout; the reply is ignored.
        /// </summary>
        static void Kasa(string yol, object g) { Web.PostJson(yol, g, 5000, null); }

        /// <summary>
        /// Posts an online-paid order and returns its key in the form Online.Liste uses: "512345|7"
        /// for ty, and "y512345|YS-7" for ys when the platform returns id 7.
        /// </summary>
        string Ekle(string platform, string teslimat, params object[] satir)
        {
            var g = J.Obj("platform", platform, "magaza", platform == "ty" ? _ty : _ys, "saticiId", "77", "teslimat", teslimat, "odeme", "online",
                "musteri", J.Obj("ad", "Ayşe", "telefon", "05321234567"), "satirlar", satir.ToList());
            var id = J.S(J.ParseObj(Web.PostJson(_pk + "/siparis", g, 5000, null).Text), "id");
            return platform == "ty" ? _ty + "|" + id : _ys + "|YS-" + id;
        }

        static object Satir(string ad, int adet, double fiyat, params string[] sec) { return J.Obj("ad", ad, "adet", adet, "fiyat", fiyat, "secenekler", sec.ToList()); }

        static long Adisyon(Dictionary<string, object> s) { return (long)J.Num(s, "ticketId"); }

        /// <summary>
        /// Recovers the platform id from a key by taking the text after '|' and then the last '-'
        /// segment ("y512345|YS-7" gives "7"). It then reads one field of that order from /durum;
        /// Single throws if the id matches no order or several.
        /// </summary>
        string PlatformDurum(string anahtar, string alan = "durum")
        {
            string id = anahtar.Split('|')[1].Split('-').Last();
            return J.S(J.LL(J.Get(J.ParseObj(Web.Get(_pk + "/durum", 5000).Text), "siparisler")).Single(x => J.S(x, "id") == id), alan);
        }

        [Fact]
        public void Panel_kasa_veritabanini_gosterir_yanlis_sifrenin_hatasini_verir()
        {
            // Tunel.Isle runs a panel API call in-process from a path, method and body dictionary
            // and returns the response with its body.
            var a = J.D(J.Get(Tunel.Isle(J.Obj("path", "/api/ayar")), "body"));
            Assert.True(J.IsTrue(a, "kasaOk")); Assert.Contains("SambaSettings.txt", J.S(a, "kaynak"));
            Assert.Equal(new List<object> { "SambaPOS5" }, J.LL(J.Get(J.Get(Tunel.Isle(J.Obj("path", "/api/kasa-veritabanlari")), "body"), "liste")));
            // The server name is the first space-separated token of Db.Source.
            string sunucu = Db.Source.Split(' ')[0];
            // A wrong sa password must turn kasaOk off and surface the SQL login error in
            // kasaHata; posting the server's real password then makes it succeed again.
            a = J.D(J.Get(Tunel.Isle(J.Obj("method", "POST", "path", "/api/ayar", "body", J.Obj("server", sunucu, "user", "sa", "password", "yanlis"))), "body"));
            Assert.False(J.IsTrue(a, "kasaOk")); Assert.Contains("Login failed for user 'sa'", J.S(a, "kasaHata"));
            a = J.D(J.Get(Tunel.Isle(J.Obj("method", "POST", "path", "/api/ayar", "body", J.Obj("password", SambaPOS.KasaSunucu.Sifre))), "body"));
            Assert.True(J.IsTrue(a, "kasaOk"));
        }

        [Fact]
        public void Siparis_tek_adisyon_olur_bilinmeyen_urun_eklenir_elle_eslesme_kullanilir()
        {
            // Expected total: 2×150 + 45 + 90 = 435 for the lines, plus the 20 fee and minus the
            // 10 discount, which gives the 445 checked below.
            var g = J.Obj("platform", "ty", "magaza", _ty, "saticiId", "77", "teslimat", "restoran", "odeme", "nakit", "ucret", 20, "indirim", 10, "not", "Zil yok",
                "musteri", J.Obj("ad", "Ayşe", "soyad", "Yılmaz", "telefon", "05321234567"), "adres", J.Obj("sokak", "Gül Sk. 5", "il", "İstanbul"),
                "satirlar", new List<object> { Satir("Adana Dürüm", 2, 150, "Acılı", "-Soğan"), Satir("Ayran (Büyük)", 1, 45), Satir("Künefe", 1, 90) });
            string k = _ty + "|" + J.S(J.ParseObj(Web.PostJson(_pk + "/siparis", g, 5000, null).Text), "id");
            var s = Ortam.Bekle(k, x => Adisyon(x) > 0);
            long t = Adisyon(s);
            Assert.Equal(1, Sql("SELECT COUNT(*) FROM Tickets").Select(r => Convert.ToInt32(r[0])).Single());
            var o = Sql("SELECT MenuItemName, PortionName, Quantity, OrderTags FROM Orders WHERE TicketId = @p0 ORDER BY Id", t);
            // "Ayran (Büyük)" is split into the item Ayran and the portion Büyük, and the "-Soğan"
            // option becomes the order tag "İstemiyor: Soğan".
            Assert.Equal(new[] { "Adana Dürüm", "Ayran", "Künefe" }, o.Select(r => (string)r[0]));
            Assert.Equal("Büyük", o[1][1]);
            Assert.Contains("İstemiyor: Soğan", (string)o[0][3]);
            // The fee and the discount are stored as ticket calculations, with the discount as a
            // negative amount.
            Assert.Equal(new[] { "Online Teslimat Ücreti|20", "Online indirim|-10" }, Sql("SELECT Name, Amount FROM Calculations WHERE TicketId = @p0", t).Select(r => r[0] + "|" + r[1]));
            var bilet = Sql("SELECT TicketNumber, TotalAmount, Note, TicketTags FROM Tickets WHERE Id = @p0", t)[0];
            Assert.Equal(J.S(s, "ticketNo"), bilet[0]); Assert.Equal(445.0, Convert.ToDouble(bilet[1]));
            Assert.Contains("Zil yok", (string)bilet[2]); Assert.Contains("{\"TN\":\"Online Paket\",\"TV\":\"TY-", (string)bilet[3]);
            Assert.Equal("Ayşe Yılmaz (TY " + J.S(s, "kod") + ")", Sql("SELECT EntityName FROM TicketEntities WHERE Ticket_Id = @p0", t)[0][0]);
            // Künefe is not on the menu, so it is created under the Online group code and shows up
            // among the automatic matches.
            Assert.Equal("Online", Sql("SELECT GroupCode FROM MenuItems WHERE Name = 'Künefe'")[0][0]);
            Assert.Contains(J.LL(J.Get(Online.EslesmeBilgi(), "otomatik")), x => J.S(x, "ad") == "Künefe");

            // A manual match keyed "ad:kunefe" maps the name to product id 3, so the next Künefe
            // order is written with MenuItemId 3 instead of the created item.
            Online.EslesmeYerel(new List<Dictionary<string, object>> { J.Obj("anahtar", "ad:kunefe", "urunId", 3L, "urunAd", "Lahmacun", "porsiyon", "Normal") });
            var k2 = Ekle("ty", "restoran", Satir("Künefe", 1, 90));
            long t2 = Adisyon(Ortam.Bekle(k2, x => Adisyon(x) > 0));
            Assert.Equal(3L, Sql("SELECT MenuItemId FROM Orders WHERE TicketId = @p0", t2)[0][0]);
        }

        [Fact]
        public void Teslim_odenir_platform_iptali_etiketlenir_kasa_iptali_ve_kapanisi_platforma_gider()
        {
            var teslim = Ekle("ty", "restoran", Satir("Ayran", 1, 30));
            var platIptal = Ekle("ys", "restoran", Satir("Ayran", 1, 30));
            var kasaIptal = Ekle("ty", "restoran", Satir("Ayran", 1, 30));
            var kapanan = Ekle("ty", "restoran", Satir("Kola", 1, 40));
            var kuryeli = Ekle("ty", "restoran", Satir("Kola", 1, 40));
            // Waits until all five orders have a ticket and have reached Picking through
            // auto-accept, keeping each ticket id for the POS-side calls.
            var ids = new[] { teslim, platIptal, kasaIptal, kapanan, kuryeli }.ToDictionary(x => x, x => Adisyon(Ortam.Bekle(x, s => Adisyon(s) > 0 && J.S(s, "durum") == "Picking")));

            // Each order leaves Picking by a different route: delivered from Online, cancelled by
            // the platform, cancelled at the POS, closed at the POS, or handed to a courier at the
            // POS.
            Online.Islem(teslim, "teslim", 0);
            Web.PostJson(_pk + "/iptal", J.Obj("platform", "ys", "id", platIptal.Split('-')[1], "neden", "Müşteri vazgeçti"), 5000, null);
            Kasa(_mk + "/kasa/iptal", J.Obj("ticketId", ids[kasaIptal], "neden", "Kurye yok"));
            Kasa(_mk + "/kasa/kapat", J.Obj("ticketId", ids[kapanan]));
            Kasa(_mk + "/kasa/kurye", J.Obj("ticketId", ids[kuryeli], "ad", "Ali Kurye"));

            Ortam.Bekle(kuryeli, s => J.S(s, "durum") == "Shipped");
            Ortam.Bekle(kapanan, s => J.S(s, "durum") == "Delivered");
            Assert.Equal("İptal (restoran)", J.S(Ortam.Bekle(kasaIptal, s => J.S(s, "durum") == "UnSupplied"), "durumTr"));
            // The free-text reason "Kurye yok" is translated into a platform reason code while
            // automatic selection is on.
            Assert.Equal("624", PlatformDurum(kasaIptal, "iptalNeden"));                 // "Kurye yok" → yoğun
            Assert.Equal("Delivered", PlatformDurum(kapanan)); Assert.Equal("Shipped", PlatformDurum(kuryeli));
            // Polls for up to 100×200 ms, about 20 s, waking the loop until the delivered order's
            // ticket is closed (IsClosed goes from 0L to 1L). Only then are its payment and closed
            // flag checked.
            for (int i = 0; i < 100 && Sql("SELECT IsClosed FROM Tickets WHERE Id = @p0", ids[teslim])[0][0].Equals(0L); i++) { Ortam.Uyandir(); Thread.Sleep(200); }
            Assert.Equal("Trendyol Online|30", Sql("SELECT Name, Amount FROM Payments WHERE TicketId = @p0", ids[teslim]).Select(r => r[0] + "|" + r[1]).Single());
            Assert.Equal(1L, Sql("SELECT IsClosed FROM Tickets WHERE Id = @p0", ids[teslim])[0][0]);
            // Polls the same way until the platform cancellation has been written back as an
            // "Online Durum" ticket tag.
            for (int i = 0; i < 100 && !((string)Sql("SELECT TicketTags FROM Tickets WHERE Id = @p0", ids[platIptal])[0][0]).Contains("Online Durum"); i++) { Ortam.Uyandir(); Thread.Sleep(200); }
            Assert.Contains("{\"TN\":\"Online Durum\",\"TV\":\"İPTAL — Yemeksepeti iptal etti (Müşteri vazgeçti)\"}", (string)Sql("SELECT TicketTags FROM Tickets WHERE Id = @p0", ids[platIptal])[0][0]);

            Online.IptalAyar(J.Obj("oto", false, "neden", "kapali"));                   // otomatik kapalı: elle seçilen neden
            var son = Ekle("ty", "restoran", Satir("Ayran", 1, 30));
            long t = Adisyon(Ortam.Bekle(son, s => Adisyon(s) > 0 && J.S(s, "durum") == "Picking"));
            Kasa(_mk + "/kasa/iptal", J.Obj("ticketId", t, "neden", "Kurye yok"));
            Ortam.Bekle(son, s => J.S(s, "durum") == "UnSupplied");
            // With automatic selection off, the same "Kurye yok" text yields the code of the
            // manually chosen reason, not the one above.
            Assert.Equal("622", PlatformDurum(son, "iptalNeden"));
        }

        [Fact]
        public void Yazdirma_deneme_yeniden_gonderme_ve_gun_basi()
        {
            var k = Ekle("ty", "gelal", Satir("Ayran", 1, 30));
            Ortam.Bekle(k, s => Adisyon(s) > 0);
            // Printing a pickup ("gelal") order uses the "Hesap Yaz" printer, and the POS server
            // records exactly one print.
            Assert.Equal("Hesap Yaz", J.S(Online.Islem(k, "yazdir", 0), "yazici"));
            Assert.Single(_kasa.Yazdirilanlar);

            // TestSiparis writes a trial ticket with two lines into the POS, but the platform list
            // still holds only the one real order.
            var d = Online.TestSiparis("t1");
            long t = Sql("SELECT Id FROM Tickets WHERE TicketNumber = @p0", J.S(d, "ticketNo")).Select(r => (long)r[0]).Single();
            Assert.Equal(new[] { "Adana Dürüm|2", "Ayran|1" }, Sql("SELECT MenuItemName, Quantity FROM Orders WHERE TicketId = @p0", t).Select(r => r[0] + "|" + r[1]));
            Assert.Single(J.LL(J.Get(J.ParseObj(Web.Get(_pk + "/durum", 5000).Text), "siparisler")));   // deneme platforma gitmedi

            // With the POS day closed, the new order gets a "gün başı yapılmamış" error and a
            // manual retry throws the same text. After the day is opened, the retry creates the
            // newest ticket.
            Kasa(_mk + "/kasa/gun", J.Obj("acik", false));
            var g = Ekle("ty", "restoran", Satir("Kola", 1, 40));
            Assert.Contains("gün başı yapılmamış", J.S(Ortam.Bekle(g, s => J.S(s, "hata").Length > 0), "hata"));
            Assert.Contains("gün başı yapılmamış", Assert.Throws<Exception>(() => Online.Islem(g, "yeniden", 0)).Message);
            Kasa(_mk + "/kasa/gun", J.Obj("acik", true));
            var y = Online.Islem(g, "yeniden", 0);
            Assert.Equal(J.S(y, "ticketNo"), Sql("SELECT TicketNumber FROM Tickets ORDER BY Id DESC LIMIT 1")[0][0]);
        }

        [Fact]
        public void Komutlar_betigi_degistirir_ve_geri_koyar_ApiKaydi_eklenir()
        {
            string eski = (string)Sql("SELECT Code FROM Scripts")[0][0];
            Komutlar.Uygula(true);
            // Uygula(true) replaces the stored script with the embedded one and saves the previous
            // code to yedek/ENT-Komutlar-ilk.js; Uygula(false) puts the original back.
            Assert.Equal(Komutlar.Gomulu(), Sql("SELECT Code FROM Scripts")[0][0]);
            Assert.Equal(eski, File.ReadAllText(Path.Combine(App.Veri, "yedek", "ENT-Komutlar-ilk.js")));
            Assert.True(J.IsTrue(Komutlar.Durum(), "kurulu"));
            Komutlar.Uygula(false);
            Assert.Equal(eski, Sql("SELECT Code FROM Scripts")[0][0]);

            // Deactivates the API client, then polls for up to 150×200 ms, about 30 s, for Kasa's
            // background round to reactivate 'ensaripos'.
            Sql("UPDATE GraphqlClients SET Active = 0");
            EldaTix.Kasa.Baslat();                                                         // ilk tur 20 sn sonra
            for (int i = 0; i < 150 && Sql("SELECT 1 FROM GraphqlClients WHERE Identifier = 'ensaripos' AND Active = 1").Count == 0; i++) Thread.Sleep(200);
            Assert.Single(Sql("SELECT 1 FROM GraphqlClients WHERE Identifier = 'ensaripos' AND Active = 1"));
        }

        [Fact]
        public void Oneriler_en_benzer_urunu_one_koyar()
        {
            // Oneriler ranks menu items by similarity to free text. Extra words like "Porsiyon"
            // still give an exact ("kesin") match, a size word selects the Büyük portion, and an
            // unrelated name returns an empty list.
            var o = Online.Oneriler("Adana Dürüm Porsiyon", 3);
            Assert.Equal("Adana Dürüm", J.S(o[0], "urunAd"));
            Assert.True(J.IsTrue(o[0], "kesin"));
            o = Online.Oneriler("Ayran Büyük Boy", 2);
            Assert.Equal("Ayran", J.S(o[0], "urunAd")); Assert.Equal("Büyük", J.S(o[0], "porsiyon"));
            Assert.Empty(Online.Oneriler("Sushi", 3));
        }
    }
}
