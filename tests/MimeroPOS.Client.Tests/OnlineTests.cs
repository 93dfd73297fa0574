/*
 * Tests of the online-order module with no POS program attached (kasaYok true). A platform order
 * server runs on a free port, and Online is configured with three stores, one for each platform
 * code ty, ys and mg. Ekle posts orders to that server. Ortam.Bekle wakes Online's background loop
 * until the order appears in Online.Liste under the expected key and meets a condition. Actions
 * through Online.Islem are then checked against the status the server holds, and error cases
 * through the messages Islem throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Alfa;
using EldaTix;
using Xunit;

namespace MimeroPOS.Client.Tests
{
    /// <summary>Online modülü, testin başlattığı platform stand-in'ine karşı (kasa programı yok).</summary>
    public class OnlineTests : IDisposable
    {
        readonly Platformlar.PlatformSunucu _sv;
        readonly string _kok;
        readonly string _ty = "5" + new Random().Next(10000, 99999);       // her testte ayrı mağaza: önceki testin döngüsü karışmasın

        public OnlineTests()
        {
            // ClearCachedData makes TimeZoneInfo.Local re-read TZ; Dispose clears TZ and the cache
            // again so other tests are unaffected.
            Environment.SetEnvironmentVariable("TZ", "Europe/Istanbul"); TimeZoneInfo.ClearCachedData();   // restoranın saat dilimi (UTC değil)
            Ortam.Hazirla();
            Ortam.Ozel("_veri", null);
            int port = Ortam.BosPort();
            _kok = "http://127.0.0.1:" + port;
            _sv = new Platformlar.PlatformSunucu(port); _sv.Start();
            Online.Uygula(true, J.Obj("kasaYok", true, "magazalar", new List<object> {
                J.Obj("id", "t1", "ad", "TY", "platform", "ty", "magazaId", _ty, "saticiId", "77", "ortam", _kok + "/ty", "apiKey", "k", "apiSecret", "s"),
                J.Obj("id", "y1", "ad", "YS", "platform", "ys", "magazaId", "y" + _ty, "ortam", _kok + "/ys", "apiKey", "k"),
                J.Obj("id", "m1", "ad", "MG", "platform", "mg", "magazaId", "m" + _ty, "ortam", _kok + "/mg", "apiKey", "k") }));
        }

        public void Dispose() { Online.Durdur(); _sv.Stop(); Environment.SetEnvironmentVariable("TZ", null); TimeZoneInfo.ClearCachedData(); }


        /// <summary>
        /// Sends a GET when there is no body and a JSON POST otherwise, then parses the reply as an
        /// object.
        /// </summary>
        Dictionary<string, object> Platform(string yol, object govde = null)
        {
            var r = govde == null ? Web.Get(_kok + yol, 5000) : Web.PostJson(_kok + yol, govde, 5000, null);
            return J.ParseObj(r.Text);
        }

        /// <summary>
        /// ek holds name/value pairs that add or overwrite order fields. The default lines total
        /// 2×150 + 30 = 330.
        /// </summary>
        string Ekle(string platform, object teslimat, string odeme, params object[] ek)
        {
            var g = J.Obj("platform", platform, "magaza", platform == "ty" ? _ty : platform.Substring(0, 1) + _ty, "saticiId", "77", "teslimat", teslimat, "odeme", odeme,
                "satirlar", new List<object> { J.Obj("ad", "Adana Dürüm", "adet", 2, "fiyat", 150, "secenekler", new List<object> { "Acılı", "-Soğan" }), J.Obj("ad", "Ayran", "adet", 1, "fiyat", 30) });
            for (int i = 0; i < ek.Length; i += 2) g[(string)ek[i]] = ek[i + 1];
            var id = J.S(Platform("/siparis", g), "id");
            // Keys are "512345|7" for ty, and the store id plus the uppercase platform code for
            // the others, e.g. "y512345|YS-7" and "m512345|MG-7".
            return platform == "ty" ? _ty + "|" + id : platform.Substring(0, 1) + _ty + "|" + platform.ToUpperInvariant() + "-" + id;
        }

        string PlatformDurum(string anahtar)
        {
            string id = anahtar.Split('|')[1].Split('-').Last();
            return J.S(J.LL(J.Get(Platform("/durum"), "siparisler")).Single(x => J.S(x, "id") == id), "durum");
        }

        [Fact]
        public void Uc_platformun_siparisi_gelir_ve_bugune_sayilir()
        {
            var ty = Ekle("ty", "restoran", "nakit", "musteri", J.Obj("ad", "Ayşe", "soyad", "Yılmaz", "telefon", "+90 532 123 45 67"),
                "adres", J.Obj("sokak", "Gül Sk. 5", "kat", "2", "daire", "4", "mahalle", "Moda", "ilce", "Kadıköy", "il", "İstanbul", "tarif", "Market yanı"), "ucret", 20, "indirim", 10, "not", "Zil yok");
            var ys = Ekle("ys", "platform", "online");
            var mg = Ekle("mg", "gelal", "kart");
            var t = Ortam.Bekle(ty, s => true);
            // The phone "+90 532 123 45 67" is normalized to "0532 123 45 67", and the address
            // parts are joined into one line, with the directions kept apart in tarif.
            Assert.Equal("Ayşe Yılmaz", J.S(t, "musteri")); Assert.Equal("0532 123 45 67", J.S(t, "telefon"));
            Assert.Equal("Gül Sk. 5, Kat 2 Daire 4, Moda Kadıköy / İstanbul", J.S(t, "adres")); Assert.Equal("Market yanı", J.S(t, "tarif"));
            // The ty total is 330 + 20 fee − 10 discount = 340. The ys and mg orders are 330 each,
            // so today's total is 340 + 330 + 330 = 1000 over 3 orders.
            Assert.Equal(340, J.Num(t, "tutar")); Assert.Equal(10, J.Num(t, "indirim")); Assert.Equal("Nakit", J.S(t, "odeme"));
            Assert.Equal("Restoran kuryesi", J.S(t, "teslimatTr")); Assert.Equal("Yeni", J.S(t, "durumTr"));
            Assert.Equal(new List<object> { "Acılı", "İstemiyor: Soğan" }, J.LL(J.Get(J.LL(J.Get(t, "kalemler"))[0], "secenekler")));
            var y = Ortam.Bekle(ys, s => true);
            Assert.Equal("Online ödendi", J.S(y, "odeme")); Assert.Equal("Yemeksepeti kuryesi", J.S(y, "teslimatTr")); Assert.Equal(330, J.Num(y, "tutar"));
            var m = Ortam.Bekle(mg, s => true);
            Assert.Equal("Kredi Kartı", J.S(m, "odeme")); Assert.Equal("gelal", J.S(m, "teslimat"));
            var durum = Online.Durum();
            var bugun = J.D(J.Get(durum, "bugun"));
            Assert.Equal(3, J.Num(bugun, "siparis")); Assert.Equal(1000, J.Num(bugun, "tutar"));
            var magaza = J.LL(J.Get(durum, "magazalar")).Single(x => J.S(x, "ad") == "TY");
            Assert.InRange(J.NowMs() - J.Num(magaza, "sonCekme"), 0, 60000);                  // son çekme UTC ms
        }

        [Fact]
        public void Onay_yolda_teslim_ve_otomatik_kabul()
        {
            // Without auto-accept the order waits in Created; each Islem step then moves the
            // platform status one step, to Picking, then Shipped, then Delivered.
            var ty = Ekle("ty", "restoran", "online");
            Ortam.Bekle(ty, s => J.S(s, "durum") == "Created");
            Assert.Equal("Created", PlatformDurum(ty));
            Online.Islem(ty, "onayla", 0); Assert.Equal("Picking", PlatformDurum(ty));
            Online.Islem(ty, "yolda", 0); Assert.Equal("Shipped", PlatformDurum(ty));
            Online.Islem(ty, "teslim", 0); Assert.Equal("Delivered", PlatformDurum(ty));
            Assert.Equal("Teslim edildi", J.S(Ortam.Bekle(ty, s => true), "durumTr"));

            // Turning on auto-accept for store y1 lets the next ys order reach Picking by itself,
            // which that platform shows as ACCEPTED.
            Online.MagazaOto("y1", true);
            var ys = Ekle("ys", "restoran", "nakit");
            Ortam.Bekle(ys, s => J.S(s, "durum") == "Picking");
            Assert.Equal("ACCEPTED", PlatformDurum(ys));
        }

        [Fact]
        public void Iptal_neden_ister_ve_platformdan_iptal_gorulur()
        {
            var ys = Ekle("ys", "restoran", "nakit");
            var ty = Ekle("ty", "platform", "online");
            Ortam.Bekle(ys, s => true); Ortam.Bekle(ty, s => true);
            // A reason index of 0 is rejected, and index 2 is rejected for ty but accepted for ys,
            // where it becomes ITEM_UNAVAILABLE; valid reasons therefore differ by platform.
            Assert.Equal("İptal nedeni seçin.", Assert.Throws<Exception>(() => Online.Islem(ys, "iptal", 0)).Message);
            Assert.Equal("İptal nedeni seçin.", Assert.Throws<Exception>(() => Online.Islem(ty, "iptal", 2)).Message);
            Online.Islem(ys, "iptal", 2);
            var d = J.LL(J.Get(Platform("/durum"), "siparisler")).Single(x => J.S(x, "platform") == "ys");
            Assert.Equal("CANCELLED", J.S(d, "durum")); Assert.Equal("ITEM_UNAVAILABLE", J.S(d, "iptalNeden"));

            Platform("/iptal", J.Obj("platform", "ty", "id", ty.Split('|')[1], "neden", "Müşteri vazgeçti"));
            Assert.Equal("İptal (platform)", J.S(Ortam.Bekle(ty, s => J.S(s, "durum") == "Cancelled"), "durumTr"));

            Online.Durdur(); Ortam.Ozel("_veri", null);       // yeniden başlatma: kayıt dosyadan okunur
            // Both orders are still listed after the reload.
            Assert.Equal(2, Online.Liste().Count);
        }

        [Fact]
        public void Islem_retleri_ve_gel_alda_yolda_atlanir()
        {
            var gel = Ekle("ty", "gelal", "online");
            var go = Ekle("ty", "platform", "online");
            Ortam.Bekle(gel, s => true); Ortam.Bekle(go, s => true);
            // Islem rejects an unknown key, delivery of an order the platform courier carries,
            // "yolda" for a pickup order and an unknown action, each with its own message.
            Assert.Equal("Sipariş bulunamadı.", Assert.Throws<Exception>(() => Online.Islem("yok", "yolda", 0)).Message);
            Assert.Contains("kuryesi götürür", Assert.Throws<Exception>(() => Online.Islem(go, "teslim", 0)).Message);
            Assert.Contains("Gel-Al siparişi yola çıkmaz", Assert.Throws<Exception>(() => Online.Islem(gel, "yolda", 0)).Message);
            Assert.Equal("Bilinmeyen işlem.", Assert.Throws<Exception>(() => Online.Islem(gel, "uc", 0)).Message);
            Online.Islem(gel, "teslim", 0);                // Picking → Invoiced → Delivered; Shipped atlanır (stand-in reddederdi)
            Assert.Equal("Delivered", PlatformDurum(gel));
            // Once delivered, any further action and a repeated approval are refused.
            Assert.Equal("Sipariş teslim edildi; işlem yapılamaz.", Assert.Throws<Exception>(() => Online.Islem(gel, "teslim", 0)).Message);
            Assert.Contains("zaten onaylandı", Assert.Throws<Exception>(() => Online.Onayla(gel)).Message);
        }

        [Fact]
        public void Deneme_siparisi_platforma_gitmez_ve_yogun_magaza_sure_bitince_acilir()
        {
            // The trial order is flagged manuel and deneme, and approving it sends nothing to the
            // platform server.
            var t = Online.TestSiparis("t1");
            Assert.True(J.IsTrue(t, "manuel"));
            var d = Online.Liste().Select(J.D).Single(x => J.IsTrue(x, "deneme"));
            Online.Islem(J.S(d, "anahtar"), "onayla", 0);
            Assert.Empty(J.LL(J.Get(Platform("/durum"), "siparisler")));

            // Busy mode for 5 closes the store on the platform with yogun set.
            Online.MagazaCalisma("y1", "yogun", 5);
            var mg = J.LL(J.Get(Platform("/durum"), "magazalar")).Single(x => J.S(x, "id") == "y" + _ty);
            Assert.Equal("CLOSED", J.S(mg, "durum")); Assert.True(J.IsTrue(mg, "yogun"));
            var magazalar = (Dictionary<string, object>)((Dictionary<string, object>)Ortam.Ozel("_veri"))["magazalar"];
            // Setting kapaliBitis to one second in the past, under Online's own lock, makes the
            // closure look expired. The loop is then woken for up to 100×150 ms until the store is
            // OPEN again, and its mode returns to acik.
            lock (Ortam.Ozel("_kilit")) ((Dictionary<string, object>)magazalar["y1"])["kapaliBitis"] = J.NowMs() - 1000;   // süre doldu
            for (int i = 0; i < 100 && J.S(J.LL(J.Get(Platform("/durum"), "magazalar")).Single(x => J.S(x, "id") == "y" + _ty), "durum") != "OPEN"; i++)
            { Ortam.Uyandir(); Thread.Sleep(150); }
            Assert.Equal("acik", J.S(Online.Magazalar().Single(x => J.S(x, "id") == "y1"), "mod"));
        }
    }
}
