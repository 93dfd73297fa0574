using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Alfa;
using EldaTix;
using Xunit;

namespace MimeroPOS.Client.Tests
{
    public class BulutTests
    {
        [Fact]
        public void Panel_yerel_ve_tunel_ile_ayni_yaniti_verir()
        {
            Ortam.Hazirla();
            int port = Ortam.BosPort();
            Program.Opts["panelport"] = port.ToString();
            Panel.Baslat();
            try
            {
                string adres = "http://127.0.0.1:" + port;
                Assert.Contains("<html", Web.Get(adres + "/", 5000).Text);
                var yerel = Web.Get(adres + "/yok", 5000);
                Assert.Equal(404, yerel.Status); Assert.Equal("Bulunamadı", J.S(J.ParseObj(yerel.Text), "hata"));
                yerel = Web.Get(adres + "/api/siparisler", 5000);
                var y = Tunel.Isle(J.Obj("method", "GET", "path", "/api/siparisler"));
                // Through the tunnel the same request must give the same status and the same body
                // text as over local HTTP.
                Assert.Equal(yerel.Status, (int)J.Num(y, "status")); Assert.Equal(yerel.Text, J.Str(J.Get(y, "body")));
                // The key "yok|1" names no known order, so both paths must answer 400.
                var govde = J.Obj("anahtar", "yok|1", "islem", "onayla");
                yerel = Web.PostJson(adres + "/api/islem", govde, 5000, null);
                y = Tunel.Isle(J.Obj("method", "POST", "path", "/api/islem", "body", govde));
                Assert.Equal(400, yerel.Status); Assert.Equal(400, J.Num(y, "status")); Assert.False(J.IsTrue(y, "ok"));
                Assert.Equal(yerel.Text, J.Str(J.Get(y, "body")));
                y = Tunel.Isle(J.Obj("path", "/musteri-ekrani"));
                Assert.StartsWith("text/html", J.S(y, "tur"));
                // Pages come back through the tunnel with the content type in "tur" and the bytes
                // base64-encoded in "veri".
                Assert.Contains("/api/musteri-ekrani/liste", Encoding.UTF8.GetString(Convert.FromBase64String(J.S(y, "veri"))));
            }
            finally { Panel.Durdur(); Program.Opts.Remove("panelport"); }
        }

        [Fact]
        public void Bulut_lisansi_reddedince_baglanmaz_ve_nedenini_bildirir()
        {
            string d = Ortam.Hazirla();
            int port = Ortam.BosPort();
            var sv = new Bulut.BulutSunucu(port, d); sv.Start();
            Cfg.Update(c => { c["anahtar"] = "ABC12"; c["bulutUrl"] = "http://127.0.0.1:" + port; });
            EldaTix.Bulut.Baslat();
            try
            {
                // Connecting runs in the background. This waits up to 100 × 100 ms = 10 s for the
                // refusal message to appear.
                for (int i = 0; i < 100 && EldaTix.Bulut.SonHata != "Lisans aktif değil (bayinizle görüşün)."; i++) System.Threading.Thread.Sleep(100);
                Assert.Equal("Lisans aktif değil (bayinizle görüşün).", EldaTix.Bulut.SonHata);
                Assert.False(EldaTix.Bulut.Bagli);
            }
            finally { EldaTix.Bulut.Durdur(); sv.Stop(); }
        }

        /// <summary>Bulut'un gelen mesaj işleyicisi (bağlantı lisansın arkasında: mesaj doğrudan verilir).</summary>
        static void BulutMesaji(object m) { typeof(EldaTix.Bulut).GetMethod("Isle", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { J.Str(m) }); }

        [Fact]
        public void Kayitli_ayarla_baslar_tunel_istegini_isler_lisans_kapatinca_durur()
        {
            string d = Ortam.Hazirla();
            string ayar = J.Str(J.Obj("tip", "ayar", "isletme", "Deneme", "moduller", J.Obj("online", true, "ciftekran", true, "qrmenu", true),
                "ayarlar", J.Obj("online", J.Obj("kasaYok", true, "magazalar", new List<object>()))));
            // The settings file is DPAPI-encrypted with LocalMachine scope and this entropy.
            // Online starting below shows the client reads ayar.dat written this way.
            File.WriteAllBytes(Path.Combine(d, "ayar.dat"), System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(ayar),
                Encoding.UTF8.GetBytes("MimeroPOS-Client-ayar"), System.Security.Cryptography.DataProtectionScope.LocalMachine));
            EldaTix.Bulut.Baslat();
            try
            {
                Assert.True(Online.Calisiyor);
                var durum = Moduller.Durum();
                // The enabled modules are reported in sorted order.
                Assert.Equal(new List<object> { "ciftekran", "online", "qrmenu" }, J.LL(J.Get(durum, "moduller")));
                Assert.True(durum.ContainsKey("online") && durum.ContainsKey("ciftekran"));

                BulutMesaji(J.Obj("tip", "http", "id", "7", "istek", J.Obj("method", "POST", "path", "/api/iptal-ayar", "body", J.Obj("neden", "kapali"))));
                // The tunnelled request is handled in the background, so the test polls
                // config.json for up to 10 s.
                for (int i = 0; i < 100 && J.S(Cfg.Read(), "iptalNedeni") != "kapali"; i++) System.Threading.Thread.Sleep(100);
                Assert.Equal("kapali", J.S(Cfg.Read(), "iptalNedeni"));

                // A "kapat" message for the license deletes the stored settings and stops Online
                // straight away.
                BulutMesaji(J.Obj("tip", "kapat", "neden", "lisans"));
                Assert.False(File.Exists(Path.Combine(d, "ayar.dat")));
                Assert.False(Online.Calisiyor);
            }
            finally { EldaTix.Bulut.Durdur(); CiftEkran.Uygula(false); }
        }

        [Fact]
        public void Updater_yeni_surumu_secilen_dosyalarla_kurar()
        {
            // Files listed in Never keep their local copy even when the channel ships one, as the
            // config.json check below shows.
            Updater.Never = new[] { "config.json" };
            string d = Ortam.Hazirla(), kok = Path.Combine(d, "kok"), kanal = Path.Combine(d, "kanal");
            Directory.CreateDirectory(kok); Directory.CreateDirectory(Path.Combine(kanal, "alt"));
            File.WriteAllText(Path.Combine(kok, "a.exe"), "eski"); File.WriteAllText(Path.Combine(kok, "config.json"), "{\"benim\":1}");
            File.WriteAllText(Path.Combine(kanal, "a.exe"), "yeni"); File.WriteAllText(Path.Combine(kanal, "alt", "b.dll"), "b");
            File.WriteAllText(Path.Combine(kanal, "config.json"), "{}"); File.WriteAllText(Path.Combine(kanal, "surum.txt"), "1.0.0");
            int port = Ortam.BosPort();
            var sv = new Bulut.BulutSunucu(port, kanal); sv.Start();
            try
            {
                // The installed version 0.9.9 is below the channel's 1.0.0, so the first Guncelle
                // must install.
                License.CloudUrl = "http://127.0.0.1:" + port; Updater.Root = kok; Updater.Channel = "guncelleme"; Updater.DefaultVersion = "0.9.9";
                Assert.True(Updater.Guncelle());
                Assert.Equal("yeni", File.ReadAllText(Path.Combine(kok, "a.exe")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(kok, "alt", "b.dll")));
                Assert.Equal("{\"benim\":1}", File.ReadAllText(Path.Combine(kok, "config.json")));
                Assert.Equal("1.0.0", Updater.Kurulu());
                Assert.False(Updater.Guncelle());   // aynı sürüm: değişiklik yok
            }
            finally { sv.Stop(); }
        }
    }
}
