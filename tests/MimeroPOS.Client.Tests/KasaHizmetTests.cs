/*
 * Tests for Kasa, the watcher of the POS messaging server. YerelMi decides from an address alone
 * whether it names this machine. Durum reports what Kasa learned from the POS settings file, which
 * is found under PROGRAMDATA; Ortam.Hazirla points that variable into the test folder. The Hazirla
 * helper resets the SQL and online flags, the database and the cached message address, then
 * invokes Kasa's private Hazirla by reflection, so each change to the settings is re-read before
 * Durum is taken.
 */
using System.IO;
using System.Reflection;
using Alfa;
using EldaTix;
using Xunit;

namespace MimeroPOS.Client.Tests
{
    /// <summary>Mesaj sunucusu bekçisinin (Kasa) kuralları ve bir ayar dosyası için bildirdiği durum.</summary>
    public class KasaHizmetTests
    {
        [Fact]
        public void YerelMi_adresin_bu_bilgisayar_olup_olmadigini_bilir()
        {
            // These all count as local: an empty string, ".", localhost in any letter case,
            // loopback written with or without a scheme and port, and the machine name.
            foreach (var a in new[] { "", "localhost", "http://127.0.0.1:9000/", "[::1]", ".", "http://LOCALHOST:9000", System.Environment.MachineName })
                Assert.True(Kasa.YerelMi(a), a);
            // Other host names and LAN addresses are not local, with or without a scheme and port.
            foreach (var a in new[] { "kasa-pc", "http://kasa-pc:9000", "http://10.1.2.3:9000" })
                Assert.False(Kasa.YerelMi(a), a);
        }

        /// <summary>
        /// Builds the smallest settings XML these checks need; only the server name varies, and the
        /// port in it is always 9000.
        /// </summary>
        static string Ayar(string sunucu) { return "<SettingsObject><ConnectionString>data source=x</ConnectionString><MessagingServerName>" + sunucu + "</MessagingServerName><MessagingServerPort>9000</MessagingServerPort></SettingsObject>"; }

        static System.Collections.Generic.Dictionary<string, object> Hazirla()
        {
            Samba.SqlOk = false; Online.KasaYok = false; Db.Reset(); Samba.MesajAdresiTazele();
            typeof(Kasa).GetMethod("Hazirla", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            return Kasa.Durum();
        }

        [Fact]
        public void Ayar_dosyasina_gore_yerel_ya_da_terminal_bildirir()
        {
            string d = Ortam.Hazirla(), kok = Path.Combine(d, "pd", "SambaPOS", "SambaPOS5"), dosya = Path.Combine(kok, "SambaSettings.txt");
            Files.Write(dosya, Ayar("127.0.0.1"));
            // With this port file present, Durum reports port 9123, yet mesajSunucusu still uses
            // the XML port 9000; once the file is deleted, port falls back to 9000.
            Files.Write(Path.Combine(kok, "MessagingServerPort.dat"), "{ \"Port\": 9123 }");
            var s = Hazirla();
            Assert.True(J.IsTrue(s, "bulundu")); Assert.Equal("SambaPOS", J.S(s, "pos")); Assert.Equal(dosya, J.S(s, "ayarDosyasi"));
            Assert.True(J.IsTrue(s, "yerel")); Assert.Equal(9123, J.Num(s, "port")); Assert.Equal("", J.S(s, "hizmet"));
            // The not-installed-as-a-service warning appears only in the local case; for a remote
            // server uyari is empty.
            Assert.Contains("hizmet olarak kurulu değil", J.S(s, "uyari"));
            Assert.Equal("http://127.0.0.1:9000", J.S(s, "mesajSunucusu"));

            Files.Write(dosya, Ayar("kasa-pc"));
            File.Delete(Path.Combine(kok, "MessagingServerPort.dat"));
            s = Hazirla();
            Assert.False(J.IsTrue(s, "yerel")); Assert.Equal(9000, J.Num(s, "port")); Assert.Equal("", J.S(s, "uyari"));
            Assert.Equal("http://kasa-pc:9000", J.S(s, "mesajSunucusu"));
            Assert.Equal(Ayar("kasa-pc"), File.ReadAllText(dosya));                  // terminal: dosyaya dokunulmaz

            // Once the first settings file is gone, the settings file in the other POS folder is
            // found and pos changes to match it.
            File.Delete(dosya);
            Files.Write(Path.Combine(d, "pd", "AlfaPOS", "AlfaPOS5", "AlfaSettings.txt"), Ayar("127.0.0.1"));
            Assert.Equal("AlfaPOS", J.S(Hazirla(), "pos"));
        }
    }
}
