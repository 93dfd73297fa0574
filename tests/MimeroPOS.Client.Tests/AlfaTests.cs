using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Alfa;
using EldaTix;
using Xunit;

namespace MimeroPOS.Client.Tests
{
    public class AlfaTests
    {
        [Fact]
        public void J_kodun_sakladigini_aynen_geri_okur()
        {
            var o = J.Obj("ad", "Çiğ köfte \"dürüm\"\n\\ şğüöıİ", "tutar", 125.5, "adet", 3L, "yok", null, "acik", true,
                "liste", new List<object> { 1L, "x", J.Obj("ic", new List<object>()) });
            var g = J.ParseObj(J.Str(o));
            Assert.Equal(J.S(o, "ad"), J.S(g, "ad"));
            Assert.Equal(125.5, J.Num(g, "tutar"));
            Assert.Equal(3.0, J.Get(g, "adet"));
            Assert.True(g.ContainsKey("yok") && J.Get(g, "yok") == null);
            Assert.Equal("x", J.S(J.LL(J.Get(g, "liste"))[1]));
            Assert.NotNull(J.L(J.Get(J.D(J.LL(J.Get(g, "liste"))[2]), "ic")));
            Assert.Equal("\u00e7\t", J.S(J.Parse("\"\\u00e7\\t\"")));
            Assert.Equal(J.Str(o), J.Str(J.ParseObj(J.Str(o, true))));             // config.json girintili yazılır
            Assert.Contains("\n  \"adet\": 3", J.Str(o, true));
            Assert.Null(J.ParseObj("[1,2]"));
            Assert.Throws<FormatException>(() => J.Parse("{\"a\":1,}"));
        }

        [Fact]
        public void J_bos_ve_sayi_kurallari()
        {
            var d = J.Obj("s", "12.5", "n", 7.0, "b", true, "bs", "true", "x", "abc");
            Assert.Equal("", J.S(null));
            Assert.Equal("", J.S(d, "yok"));
            Assert.Equal("", J.S(null, "yok"));
            Assert.Equal("7", J.S(d, "n"));
            Assert.Equal("0.1", J.S(0.1));
            Assert.True(double.IsNaN(J.Num(d, "yok")));
            Assert.True(double.IsNaN(J.Num(d, "x")));
            Assert.True(double.IsNaN(J.Num(d, "b")));
            Assert.Equal(12.5, J.Num(d, "s"));
            Assert.Equal(4, J.NumOr(J.Get(d, "yok"), 4));
            Assert.False(J.Finite(double.NaN)); Assert.False(J.Finite(double.PositiveInfinity)); Assert.True(J.Finite(0));
            Assert.True(J.IsTrue(d, "b"));
            Assert.False(J.IsTrue(d, "bs"));
            Assert.False(J.IsTrue(null, "b"));
            Assert.True(J.IsFalse(false)); Assert.False(J.IsFalse(null));
            Assert.Empty(J.LL(J.Get(d, "yok")));
            Assert.Null(J.D("metin"));
            Assert.Equal("null", J.Str(double.NaN));
            Assert.Equal("ab", J.Clip("abc", 2));
            Assert.Equal("ıi", J.LowerTr("Iİ"));
        }

        [Fact]
        public void AnahtarYaz_config_jsonu_koruyarak_gunceller()
        {
            Ortam.Hazirla();
            Files.Write(Cfg.PathFile, "{\"server\":\"sunucu\",\"fisKopya\":2}");
            App.AnahtarYaz("  abc12 ");
            var c = Cfg.Read();
            Assert.Equal("ABC12", J.S(c, "anahtar"));
            Assert.Equal("sunucu", J.S(c, "server"));
            Assert.Equal(2, J.Num(c, "fisKopya"));
        }

        [Fact]
        public void Db_config_json_sunucusu_ayar_dosyasindan_once_gelir()
        {
            string d = Ortam.Hazirla();
            string dosya = Path.Combine(d, "pd", "SambaPOS", "SambaPOS5", "SambaSettings.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(dosya));
            File.WriteAllText(dosya, "<SettingsObject><ConnectionString>data source=127.0.0.1,14330;initial catalog=Restoran;user id=sa;password=a&amp;b</ConnectionString></SettingsObject>");
            Assert.Equal(dosya, Db.DetectedFile);
            Assert.Contains("127.0.0.1,14330", Db.Source);
            Assert.Contains("Restoran", Db.ConnectionString);
            Assert.Contains("a&b", Db.ConnectionString);
            Assert.Equal("SambaPOS", Samba.KasaAdi);

            Cfg.Update(c => { c["server"] = "baska"; c["user"] = "u"; c["password"] = "p"; });
            Db.Reset();
            Assert.Null(Db.DetectedFile);
            Assert.StartsWith("baska", Db.Source);
            Assert.Contains("User ID=u", Db.ConnectionString);
            Assert.DoesNotContain("Restoran", Db.ConnectionString);
        }

        [Fact]
        public void Panel_LocalHost_uzerinden_yanit_verir()
        {
            Ortam.Hazirla();
            int port = Ortam.BosPort();
            Program.Opts["panelport"] = port.ToString();
            Panel.Baslat();
            try
            {
                using (var wc = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                {
                    Assert.Contains("<html", wc.DownloadString("http://127.0.0.1:" + port + "/"));
                    var ayar = J.ParseObj(wc.DownloadString("http://127.0.0.1:" + port + "/api/ayar"));
                    Assert.True(ayar.ContainsKey("kasaOk"));
                    Assert.True(J.IsTrue(ayar, "otomatik"));
                    var e = Assert.Throws<WebException>(() => wc.DownloadString("http://127.0.0.1:" + port + "/yok"));
                    var r = (HttpWebResponse)e.Response;
                    Assert.Equal(404, (int)r.StatusCode);
                    using (var sr = new StreamReader(r.GetResponseStream())) Assert.Equal("Bulunamadı", J.S(J.ParseObj(sr.ReadToEnd()), "hata"));
                }
            }
            finally { Panel.Durdur(); Program.Opts.Remove("panelport"); }
        }
    }
}
