using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Alfa;
using EldaTix;
using Xunit;

namespace MimeroPOS.Client.Tests
{
    public class BulutTests
    {
        [Fact]
        public void WsClient_iki_yonlu_ping_ve_kapanis()
        {
            string uzun = new string('ş', 300);
            using (var sv = new TestWs(w =>
            {
                var m = w.Al();
                w.Gonder(9, "p");                       // ping: istemci pong dönmeli
                var pong = w.Al();
                w.Gonder(1, pong.Item1 + ":" + pong.Item2 + "|" + m.Item2);
                w.Gonder(1, uzun);
                w.Gonder(8, "");
                w.Al();
            }))
            using (var ws = WsClient.Connect("ws://127.0.0.1:" + sv.Port + "/client-ws?anahtar=A%20B"))
            {
                ws.SendText("merhaba ğ");
                Assert.Equal("10:p|merhaba ğ", ws.Receive());
                Assert.Equal(uzun, ws.Receive());
                Assert.Null(ws.Receive());
                Assert.Equal("GET /client-ws?anahtar=A%20B HTTP/1.1", sv.IstekSatiri);
            }
        }

        [Fact]
        public void WsClient_reddi_durum_ve_metinle_bildirir()
        {
            using (var sv = new TestWs(null, "lisans yok"))
            {
                var e = Assert.Throws<Exception>(() => WsClient.Connect("ws://127.0.0.1:" + sv.Port + "/client-ws"));
                Assert.Contains(" 403", e.Message);
                Assert.Contains("lisans yok", e.Message);
            }
        }

        [Fact]
        public void Tunel_istegi_yerel_panelle_ayni_yaniti_verir()
        {
            Ortam.Hazirla();
            int port = Ortam.BosPort();
            Program.Opts["panelport"] = port.ToString();
            Panel.Baslat();
            try
            {
                var yerel = Web.Get("http://127.0.0.1:" + port + "/api/siparisler", 5000);
                var y = Tunel.Isle(J.Obj("method", "GET", "path", "/api/siparisler"));
                Assert.Equal(yerel.Status, (int)J.Num(y, "status")); Assert.Equal(yerel.Text, J.Str(J.Get(y, "body")));
                var govde = J.Obj("anahtar", "yok|1", "islem", "onayla");
                yerel = Web.PostJson("http://127.0.0.1:" + port + "/api/islem", govde, 5000, null);
                y = Tunel.Isle(J.Obj("method", "POST", "path", "/api/islem", "body", govde));
                Assert.Equal(400, yerel.Status); Assert.Equal(400, J.Num(y, "status")); Assert.False(J.IsTrue(y, "ok"));
                Assert.Equal(yerel.Text, J.Str(J.Get(y, "body")));
                y = Tunel.Isle(J.Obj("method", "POST", "path", "/api/iptal-ayar", "body", "{\"neden\":\"yogun\"}"));
                Assert.Equal("yogun", J.S(Cfg.Read(), "iptalNedeni"));
                y = Tunel.Isle(J.Obj("path", "/musteri-ekrani"));
                Assert.StartsWith("text/html", J.S(y, "tur"));
                Assert.Contains("/api/musteri-ekrani/liste", Encoding.UTF8.GetString(Convert.FromBase64String(J.S(y, "veri"))));
            }
            finally { Panel.Durdur(); Program.Opts.Remove("panelport"); }
        }

        [Fact]
        public void Kayitli_ayarla_baslar_tunel_yanitlar_lisans_kapatinca_durur()
        {
            string d = Ortam.Hazirla();
            string ayar = J.Str(J.Obj("tip", "ayar", "isletme", "Deneme", "moduller", J.Obj("online", true, "ciftekran", true, "qrmenu", true),
                "ayarlar", J.Obj("online", J.Obj("kasaYok", true, "magazalar", new List<object>()))));
            File.WriteAllBytes(Path.Combine(d, "ayar.dat"), System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(ayar),
                Encoding.UTF8.GetBytes("MimeroPOS-Client-ayar"), System.Security.Cryptography.DataProtectionScope.LocalMachine));
            var alinan = new List<string>();
            var bitti = new System.Threading.ManualResetEvent(false);
            using (var sv = new TestWs(w =>
            {
                string o; do o = w.Al().Item2; while (!o.Contains("\"onay\""));   // önce bekleyen olaylar gelir
                alinan.Add(o);
                w.Gonder(1, J.Str(J.Obj("tip", "http", "id", "7", "istek", J.Obj("method", "POST", "path", "/api/iptal-ayar", "body", J.Obj("neden", "kapali")))));
                string m; do m = w.Al().Item2; while (!m.Contains("\"yanit\""));
                alinan.Add(m);
                w.Gonder(1, J.Str(J.Obj("tip", "kapat", "neden", "lisans")));
                System.Threading.Thread.Sleep(500);
                bitti.Set();
                w.Al();
            }))
            {
                Cfg.Update(c => { c["anahtar"] = "ABC12"; c["bulutUrl"] = "http://127.0.0.1:" + sv.Port; });
                EldaTix.Bulut.Baslat();
                try
                {
                    Assert.True(Online.Calisiyor);
                    var durum = Moduller.Durum();
                    Assert.Equal(new List<object> { "ciftekran", "online", "qrmenu" }, J.LL(J.Get(durum, "moduller")));
                    Assert.True(durum.ContainsKey("online") && durum.ContainsKey("ciftekran"));
                    Assert.True(bitti.WaitOne(15000));
                    Assert.Equal("onay", J.S(J.ParseObj(alinan[0]), "tip"));
                    var y = J.ParseObj(alinan[1]);
                    Assert.Equal("7", J.S(y, "id")); Assert.Equal(200, J.Num(y, "status")); Assert.Equal("kapali", J.S(J.Get(y, "body"), "neden"));
                    Assert.False(File.Exists(Path.Combine(d, "ayar.dat")));
                    Assert.False(Online.Calisiyor);
                }
                finally { EldaTix.Bulut.Durdur(); CiftEkran.Uygula(false); }
            }
        }

        [Fact]
        public void Updater_yeni_surumu_secilen_dosyalarla_kurar()
        {
            Assert.True(Updater.Yeni("1.10.0", "1.9.9"));
            Assert.False(Updater.Yeni("0.9.9", "0.9.9"));
            Assert.False(Updater.Yeni("", "0.9.9"));
            Updater.Never = new[] { "config.json" };
            Assert.Equal(new List<string> { "a.exe", "alt/b.dll" }, Updater.Secilen(new[] { "a.exe", "config.json", "../x", "alt/b.dll", "/etc/y" }));

            string d = Ortam.Hazirla(), kok = Path.Combine(d, "kok"), kanal = Path.Combine(d, "kanal");
            Directory.CreateDirectory(kok); Directory.CreateDirectory(Path.Combine(kanal, "alt"));
            File.WriteAllText(Path.Combine(kok, "a.exe"), "eski"); File.WriteAllText(Path.Combine(kok, "config.json"), "{\"benim\":1}");
            File.WriteAllText(Path.Combine(kanal, "a.exe"), "yeni"); File.WriteAllText(Path.Combine(kanal, "alt", "b.dll"), "b");
            File.WriteAllText(Path.Combine(kanal, "config.json"), "{}"); File.WriteAllText(Path.Combine(kanal, "surum.txt"), "1.0.0");
            int port = Ortam.BosPort();
            var sv = new Bulut.BulutSunucu(port, kanal); sv.Start();
            try
            {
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
