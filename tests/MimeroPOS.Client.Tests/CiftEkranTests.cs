/*
 * Tests for the customer-display module (CiftEkran). The first test drops image, video and text
 * files into the test's data folder and checks how they are listed and served. It calls the GET
 * handler directly through Iste, so no socket is involved. The second test goes through a real
 * panel listener on a free port: it saves settings, reports display status, asks for a reload and
 * a folder, then checks the summary in Moduller.Durum. CiftEkran.Baslat runs before files are
 * written into musteri-ekrani/resimler and videolar, since Ortam.Hazirla creates only the root
 * folder.
 */
using System.IO;
using System.Net;
using Alfa;
using EldaTix;
using Xunit;

namespace MimeroPOS.Client.Tests
{
    public class CiftEkranTests
    {
        /// <summary>
        /// Calls CiftEkran.Sun in-process with a GET request that has a null body and an empty Res,
        /// then returns that Res so its status, content type and body can be checked.
        /// </summary>
        static Res Iste(string yol) { var s = new Res(); CiftEkran.Sun(new Req("GET", yol, null), s); return s; }

        [Fact]
        public void Klasorler_listelenir_sunulur_ve_disari_cikilamaz()
        {
            string d = Ortam.Hazirla();
            CiftEkran.Baslat();
            string resimler = Path.Combine(d, "musteri-ekrani", "resimler");
            File.WriteAllBytes(Path.Combine(resimler, "kampanya 1.png"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(d, "musteri-ekrani", "videolar", "tanitim.mp4"), new byte[] { 4 });
            // The .txt file sits next to the image to show that only media files count: the list
            // stays at 2 entries and its URL returns 404.
            File.WriteAllText(Path.Combine(resimler, "not.txt"), "x");

            // The image is listed before the video, and the space in "kampanya 1.png" comes back
            // percent-encoded as %20 in its url.
            var l = J.LL(J.Get(CiftEkran.Liste(), "liste"));
            Assert.Equal(2, l.Count);
            Assert.Equal("/medya/resim/kampanya%201.png", J.S(l[0], "url"));
            Assert.Equal("video", J.S(l[1], "tur"));

            var s = Iste("/medya/resim/kampanya%201.png");
            Assert.Equal(200, s.Status); Assert.Equal("image/png", s.ContentType); Assert.Equal(3, s.Body.Length);
            Assert.Equal("video/mp4", Iste("/medya/video/tanitim.mp4").ContentType);
            Assert.Equal(404, Iste("/medya/resim/not.txt").Status);
            // An encoded "..", a plain ".." and an unknown category ("diger") must all yield 404,
            // so config.json and files in the sibling folder are not served.
            Assert.Equal(404, Iste("/medya/resim/..%2F..%2Fconfig.json").Status);
            Assert.Equal(404, Iste("/medya/video/../resimler/kampanya 1.png").Status);
            Assert.Equal(404, Iste("/medya/diger/tanitim.mp4").Status);
        }

        [Fact]
        public void Panelden_ayar_oturum_ve_durum()
        {
            Ortam.Hazirla();
            int port = Ortam.BosPort();
            // Panel reads its port from Program.Opts, so the option is set before Panel.Baslat;
            // the finally block removes it so later tests do not inherit it.
            Program.Opts["panelport"] = port.ToString();
            Panel.Baslat();
            CiftEkran.Baslat();
            CiftEkran.Uygula(true);
            try
            {
                string h = "http://127.0.0.1:" + port;
                using (var wc = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                {
                    Assert.Contains("/api/musteri-ekrani/liste", wc.DownloadString(h + "/musteri-ekrani"));
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // sure is posted as 500 but comes back as 120, so the saved value is held to
                    // at most 120, while ses is stored as sent.
                    var a = J.ParseObj(wc.UploadString(h + "/api/musteri-ekrani", "{\"sure\":500,\"ses\":true}"));
                    Assert.Equal(120, J.Num(a, "sure")); Assert.True(J.IsTrue(a, "ses"));

                    // The display reports its screen count, browser and an error text in the query
                    // string; the error text is URI-escaped because it holds a space and Turkish
                    // letters.
                    var y = J.ParseObj(wc.DownloadString(h + "/api/musteri-ekrani/durum?ekran=1&tarayici=chromium&hata=" + System.Uri.EscapeDataString("İkinci ekran yok")));
                    Assert.True(J.IsTrue(y, "acik"));
                    // yeniden is a counter; one POST to /yeniden must raise it by exactly 1, which
                    // the next status call checks.
                    long once = (long)J.Num(y, "yeniden");
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.UploadString(h + "/api/musteri-ekrani/yeniden", "{}");
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // klasor-ac with tur "video" answers with the videolar folder, and the
                    // following status call reports the same folder.
                    Assert.EndsWith("videolar", J.S(J.ParseObj(wc.UploadString(h + "/api/musteri-ekrani/klasor-ac", "{\"tur\":\"video\"}")), "klasor"));
                    y = J.ParseObj(wc.DownloadString(h + "/api/musteri-ekrani/durum?ekran=2"));
                    Assert.Equal(once + 1, J.Num(y, "yeniden"));
                    Assert.EndsWith("videolar", J.S(y, "klasor"));

                    // ekranSayisi follows the latest report (ekran=2), and resim is 0 because this
                    // test adds no images.
                    var c = J.D(J.Get(Moduller.Durum(), "ciftekran"));
                    Assert.True(J.IsTrue(c, "oturum"));
                    Assert.Equal(2, J.Num(c, "ekranSayisi"));
                    Assert.Equal(0, J.Num(c, "resim"));
                }
            }
            finally { CiftEkran.Uygula(false); Panel.Durdur(); Program.Opts.Remove("panelport"); }
        }
    }
}
