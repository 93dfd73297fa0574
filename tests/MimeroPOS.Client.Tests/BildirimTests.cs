/*
 * Tests receipt printing and preview, the closing of a notification card, the rules for uploading,
 * choosing and deleting panel sounds, and which orders the notification helper prints. The private
 * nested types Kart and Gozcu are reached by reflection. The print-selection test counts failed
 * print attempts in the real log files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Alfa;
using EldaTix;
using Xunit;

namespace MimeroPOS.Client.Tests
{
    /// <summary>Fiş (CUPS-PDF yazıcı stand-in'i: stubs/Yazici/kur.sh), panel sesleri ve bildirim yardımcısının fiş seçimi.</summary>
    public class BildirimTests
    {
        [Fact]
        public void Fis_satirlari_ve_toplami_yaziciya_gider()
        {
            string d = Ortam.Hazirla();
            string pdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            // The PDFs already in the folder are recorded first, so the file this print produces
            // can be told apart.
            var once = Directory.Exists(pdf) ? Directory.GetFiles(pdf).ToList() : new List<string>();
            var s = J.Obj("kanal", "Trendyol", "kod", "T4242", "musteri", "Ali Veli", "adres", "Gul Sk. 5", "odeme", "Nakit", "teslimatTr", "Restoran kuryesi",
                "kalemler", new List<object> { J.Obj("ad", "Adana Durum", "adet", 2.0, "fiyat", 150.0, "secenekler", new List<object> { "Acili" }), J.Obj("ad", "Ayran", "adet", 1.0, "fiyat", 30.0) },
                "araToplam", 330.0, "ucret", 20.0, "indirim", 10.0, "tutar", 340.0);
            Fis.Yazdir(s, "FisYazici", 1);
            string yeni = null;
            // Polls every 200 ms, at most 100 times, which is about 20 seconds in all.
            for (int i = 0; i < 100 && yeni == null; i++) { Thread.Sleep(200); if (Directory.Exists(pdf)) yeni = Directory.GetFiles(pdf).Except(once).FirstOrDefault(); }
            Assert.NotNull(yeni);
            Thread.Sleep(500);
            var p = Process.Start(new ProcessStartInfo("pdftotext", "\"" + yeni + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
            string metin = p.StandardOutput.ReadToEnd(); p.WaitForExit();
            // The expected amounts follow from the order: 2 x 150 gives the 300 line total, the
            // lines sum to 330, and 330 + 20 fee - 10 discount gives 340. Amounts use a decimal
            // comma.
            foreach (var beklenen in new[] { "T4242", "Ali Veli", "2 x Adana Durum", "300,00 TL", "Acili", "1 x Ayran", "330,00 TL", "20,00 TL", "TOPLAM", "340,00 TL" })
                Assert.Contains(beklenen, metin);

            Fis.Onizle(Path.Combine(d, "onizle.png"));
            int koyu = 0;                                                            // fişin yazıları: boş resimde hiç koyu nokta yok
            using (var b = new System.Drawing.Bitmap(Path.Combine(d, "onizle.png")))
                for (int x = 0; x < b.Width; x++) for (int y = 0; y < b.Height; y++) if (b.GetPixel(x, y).GetBrightness() < 0.5f) koyu++;
            Assert.True(koyu > 500, "koyu nokta: " + koyu);
            // Printing to a printer that does not exist must throw.
            Assert.ThrowsAny<Exception>(() => Fis.Yazdir(s, "OlmayanYazici", 1));
        }

        [Fact]
        public void Kapanan_kartin_zamanlayicisi_durur()
        {
            Ortam.Hazirla();                                                        // Xvfb (DISPLAY) gerekir: .ci/run
            var tur = typeof(Bildirim).GetNestedType("Kart", BindingFlags.NonPublic);
            var k = (System.Windows.Forms.Form)Activator.CreateInstance(tur, J.Obj("kanal", "Trendyol", "kod", "T1", "tutar", 10.0));
            // The card's private _kapat timer is read by reflection so its state can be checked.
            var t = (System.Windows.Forms.Timer)tur.GetField("_kapat", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(k);
            k.Show(); Assert.True(t.Enabled);
            k.Close(); Assert.False(t.Enabled);                                     // kullanıcı kapattı: iki dakikalık zamanlayıcı da biter
        }

        /// <summary>
        /// A 100-byte buffer with "RIFF" at offset 0 and "WAVE" at offset 8, the rest zero: the
        /// smallest content the upload check accepts as wav.
        /// </summary>
        static byte[] Wav() { var b = new byte[100]; Encoding.ASCII.GetBytes("RIFF").CopyTo(b, 0); Encoding.ASCII.GetBytes("WAVE").CopyTo(b, 8); return b; }

        [Fact]
        public void Ses_yukleme_secme_ve_silme_kurallari()
        {
            Ortam.Hazirla();
            Directory.CreateDirectory(Panel.SesKlasoru);
            File.WriteAllBytes(Path.Combine(Panel.SesKlasoru, "ty.wav"), Wav());
            File.WriteAllBytes(Path.Combine(Panel.SesKlasoru, "siparis.mp3"), new byte[] { 0x49, 0x44, 0x33 });
            Assert.EndsWith("ty.wav", Panel.SesBul("trendyol"));
            // "getiryemek" has no sound file of its own, so the general sound is returned.
            Assert.EndsWith("siparis.mp3", Panel.SesBul("getiryemek"));          // platformun sesi yoksa genel sipariş sesi

            // Ten zero bytes count as empty, while 100 'x' characters count as not being sound.
            Assert.Equal("Ses dosyası boş.", Assert.Throws<Exception>(() => Panel.SesYukle("a.wav", "", new byte[10])).Message);
            Assert.StartsWith("Bu bir ses dosyası değil", Assert.Throws<Exception>(() => Panel.SesYukle("a.wav", "", Encoding.ASCII.GetBytes(new string('x', 100)))).Message);
            // The path part and the "!!" are dropped from the name, and the extension comes from
            // the content, so "../Benim Zil!!.mp3" is saved as "Benim Zil.wav" and chosen for
            // trendyol.
            var a = Panel.SesYukle("../Benim Zil!!.mp3", "trendyol", Wav());          // tür içerikten: .wav
            Assert.True(File.Exists(Path.Combine(Panel.SesKlasoru, "Benim Zil.wav")));
            Assert.Equal("Benim Zil.wav", Panel.SesSecimi()["trendyol"]);
            Assert.EndsWith("Benim Zil.wav", Panel.SesBul("trendyol"));
            // Through the tunnel, a non-JSON response comes back base64-encoded in veri, with its
            // content type in tur.
            var y = Tunel.Isle(J.Obj("path", "/ses/trendyol"));
            Assert.Equal("audio/wav", J.S(y, "tur")); Assert.Equal(Convert.ToBase64String(Wav()), J.S(y, "veri"));

            Assert.Equal("Ses dosyası bulunamadı: yok.wav", Assert.Throws<Exception>(() => Panel.SesSec(J.Obj("trendyol", "yok.wav"))).Message);
            // A name that points outside the sound folder is refused as not found.
            Assert.Equal("Ses dosyası bulunamadı.", Assert.Throws<Exception>(() => Panel.SesSil("../config.json")).Message);
            Panel.SesSil("Benim Zil.wav");
            // Deleting the chosen file also removes the choice and its list entry, so lookup falls
            // back to ty.wav.
            Assert.False(Panel.SesSecimi().ContainsKey("trendyol"));
            Assert.DoesNotContain(J.LL(J.Get(Panel.SesAyar(), "sesler")), x => J.S(x, "dosya") == "Benim Zil.wav");
            Assert.EndsWith("ty.wav", Panel.SesBul("trendyol"));
        }

        [Fact]
        public void Yardimci_yalniz_onaylanmis_yeni_siparislerin_fisini_basar()
        {
            string d = Ortam.Hazirla();
            int port = Ortam.BosPort();
            Program.Opts["panelport"] = port.ToString();
            Panel.Baslat();
            try
            {
                var tur = typeof(Bildirim).GetNestedType("Gozcu", BindingFlags.NonPublic);
                // The object is created without running its constructor, so no window opens; the
                // fields the selection needs are set by hand below.
                var g = FormatterServices.GetUninitializedObject(tur);               // pencere açılmadan yalnız fiş seçimi
                Action<string, object> alan = (ad, v) => tur.GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(g, v);
                long simdi = J.NowMs();
                alan("_fisAyar", J.Obj("oto", true, "yazici", "OlmayanYazici", "kopya", 1.0));
                alan("_fisAyarZaman", simdi); alan("_yaziciGitti", simdi);
                var isle = tur.GetMethod("FisIsle", BindingFlags.NonPublic | BindingFlags.Instance);
                Func<string, string, long, bool, object> sip = (k, durum, once, yaz) => J.Obj("anahtar", k, "durum", durum, "zaman", simdi - once, "yazdirildi", yaz, "kanal", "Trendyol");
                // Each print attempt on OlmayanYazici fails and logs "[fiş] yazdırılamadı", so
                // counting those lines counts attempts.
                Func<int> denenen = () => Directory.GetFiles(Path.Combine(d, "logs")).Sum(f => File.ReadAllText(f).Split('\n').Count(x => x.Contains("[fiş] yazdırılamadı")));

                // A is accepted now; B is still Created; C is accepted but 10 minutes old (600000
                // ms); D is delivered and already printed. After the first pass A and C are
                // marked, but only A was actually attempted.
                var l = new List<Dictionary<string, object>> { (Dictionary<string, object>)sip("A", "Picking", 0, false), (Dictionary<string, object>)sip("B", "Created", 0, false),
                    (Dictionary<string, object>)sip("C", "Picking", 600000, false), (Dictionary<string, object>)sip("D", "Delivered", 0, true) };
                isle.Invoke(g, new object[] { l });
                var basilan = (HashSet<string>)tur.GetField("_basilan", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g);
                Assert.Equal(new[] { "A", "C" }, basilan.OrderBy(x => x));               // C açılışta 3 dk'dan eski: basılmış sayılır
                Assert.Equal(1, denenen());

                l[1]["durum"] = "Picking";
                // B moves to Picking and E is 40 minutes old (2400000 ms). The second pass
                // attempts only B; E is marked without printing, and A and C are not tried again.
                l.Add((Dictionary<string, object>)sip("E", "Invoiced", 2400000, false));   // 30 dk'dan eski: basılmaz
                isle.Invoke(g, new object[] { l });
                Assert.Equal(new[] { "A", "B", "C", "E" }, basilan.OrderBy(x => x));
                Assert.Equal(2, denenen());
            }
            finally { Panel.Durdur(); Program.Opts.Remove("panelport"); }
        }
    }
}
