/*
 * Builds a receipt for a narrow receipt printer from an order held as a string-keyed dictionary,
 * and prints it through PrintDocument on the chosen or default printer. Yazdir first turns the
 * order into a flat list of Satir rows: header, customer, items with their options, totals and
 * footer. Then, for each copy, a PrintPage handler draws those rows page by page, wrapping text
 * and starting a new page when the bottom margin is reached. The static _onizle field is shared
 * state: Onizle sets it so the same drawing goes to an in-memory preview saved as PNG, then clears
 * it so later calls print on paper again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using Alfa;

namespace EldaTix
{
    // 80mm fiş (struk) yazıcısı. Termal makbuz yazıcılarına text/plain gitmez —
    // metni PrintDocument üzerinden çizip, yazıcının KENDİ sürücüsüne (direkt,
    // sessiz) veriyoruz.
    public static class Fis
    {
        // Doluysa baskı kağıda değil bu önizleme denetleyicisine gider
        static PreviewPrintController _onizle;

        /// <summary>
        /// Turkish culture is used for every number and date format, so Para(1234.5) gives
        /// "1.234,50 TL" with a period for thousands and a comma for decimals.
        /// </summary>
        static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        /// <summary>
        /// One receipt row: Sol is the left text, and Sag, when not null, is a right-aligned amount
        /// on the same row; Cizgi rows ignore text and draw a dashed separator 8 units tall.
        /// </summary>
        class Satir
        {
            public string Sol = "";
            /// <summary>
            /// Null means a single-column row aligned by Orta; a non-null value takes its measured
            /// width away from the left column.
            /// </summary>
            public string Sag;
            public Font F;
            public float Ara = 1f;   // satırdan sonra eklenen boşluk (px)
            /// <summary>
            /// Only read for single-column rows; rows with Sag always put their left text on the
            /// left.
            /// </summary>
            public bool Orta;
            public bool Cizgi;
        }

        // TL tutarı
        static string Para(double d) { return d.ToString("N2", Tr) + " TL"; }

        // Kurulu yazıcılar
        public static List<string> Yazicilar()
        {
            var l = new List<string>();
            // Any exception while listing installed printers is swallowed, so the caller gets an
            // empty or partial list instead of an error.
            try { foreach (string s in PrinterSettings.InstalledPrinters) l.Add(s); }
            catch { }
            return l;
        }

        public static string Varsayilan()
        {
            // Returns an empty string when there is no name or on any failure, which matches the
            // empty-means-default rule of Yazdir's yazici argument.
            try { return new PrinterSettings().PrinterName ?? ""; } catch { return ""; }
        }

        // Siparişi fişe döker. [yazici] boşsa Windows varsayılanı; kopya 1-3.
        // Yazıcı bulunamazsa istisna fırlatır.
        public static void Yazdir(Dictionary<string, object> s, string yazici, int kopya)
        {
            // Fonts are created once and shared by all rows and copies, and they are disposed only
            // after every copy has printed, because the rows keep references to them.
            using (var f9 = new Font("Arial", 9f))
            using (var kalinF = new Font("Arial", 9f, FontStyle.Bold))
            using (var baslikF = new Font("Arial", 13f, FontStyle.Bold))
            using (var kucF = new Font("Arial", 7.5f))
            using (var topF = new Font("Arial", 12f, FontStyle.Bold))
            {
                var l = new List<Satir>();

                // Adds a row only for non-empty text, so a missing order field drops its whole
                // line instead of leaving a blank gap.
                System.Action<string, Font, bool> ekle = (t, fnt, orta) =>
                {
                    if (!string.IsNullOrEmpty(t)) l.Add(new Satir { Sol = t, F = fnt, Orta = orta });
                };
                System.Action cizgi = () => l.Add(new Satir { Cizgi = true });

                // Header line: the channel in upper case, prefixed with a test marker when the
                // order is flagged as a trial.
                ekle((J.IsTrue(s, "deneme") ? "DENEME · " : "") + J.S(s, "kanal").ToUpper(Tr), baslikF, true);
                // The order number is appended only when present and different from the code,
                // which avoids output like "Sipariş 123 · No 123".
                ekle("Sipariş " + J.S(s, "kod")
                    + (J.S(s, "no").Length > 0 && J.S(s, "no") != J.S(s, "kod") ? " · No " + J.S(s, "no") : ""), kalinF, true);
                // zaman is milliseconds since the Unix epoch, shown in local time; 0 or a missing
                // value falls back to the current time.
                long zaman = (long)J.NumOr(J.Get(s, "zaman"), 0);
                ekle((zaman > 0
                        ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                            .AddMilliseconds(zaman).ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr)
                        : DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr))
                    + (J.S(s, "magaza").Length > 0 ? " · " + J.S(s, "magaza") : ""), f9, true);

                cizgi();
                ekle(J.S(s, "musteri"), kalinF, false);
                // The phone line still appears without a phone when a pin exists; it is skipped
                // only when both are empty.
                ekle(J.S(s, "telefon") + (J.S(s, "pin").Length > 0 ? "  ·  arama kodu " + J.S(s, "pin") : ""), f9, false);
                ekle(J.S(s, "adres"), f9, false);
                if (J.S(s, "tarif").Length > 0) ekle("Tarif: " + J.S(s, "tarif"), kucF, false);
                if (J.S(s, "notu").Length > 0) ekle("NOT: " + J.S(s, "notu"), kalinF, false);
                // This row is never skipped, because the separator alone makes its text non-empty.
                ekle(J.S(s, "odeme") + " · " + J.S(s, "teslimatTr"), f9, false);

                cizgi();
                // Entries that are not dictionaries are filtered out; each line total is quantity
                // times unit price, so 2 x 120 prints 240,00 TL on the right.
                foreach (var k in J.LL(J.Get(s, "kalemler")).Select(J.DD).Where(x => x != null))
                {
                    double adet = J.Num(k, "adet"), fiyat = J.Num(k, "fiyat");
                    // The format 0.## drops trailing zeros, so quantity 2 shows as 2 and 1.5 shows
                    // as 1,5.
                    l.Add(new Satir { Sol = adet.ToString("0.##", Tr) + " x " + J.S(k, "ad"),
                                      Sag = Para(adet * fiyat), F = kalinF });
                    foreach (var o in J.LL(J.Get(k, "secenekler"))) ekle("   • " + J.S(o), kucF, false);
                }

                cizgi();
                l.Add(new Satir { Sol = "Ara toplam", Sag = Para(J.Num(s, "araToplam")), F = f9 });
                // Discount and delivery rows appear only above 0.009, so zero or sub-cent values
                // are hidden, while the subtotal and total always print.
                if (J.Num(s, "indirim") > 0.009) l.Add(new Satir { Sol = "İndirim", Sag = "- " + Para(J.Num(s, "indirim")), F = f9 });
                if (J.Num(s, "ucret") > 0.009) l.Add(new Satir { Sol = "Teslimat", Sag = Para(J.Num(s, "ucret")), F = f9 });
                // Four extra units of space after the total set it apart from the closing
                // separator.
                l.Add(new Satir { Sol = "TOPLAM", Sag = Para(J.Num(s, "tutar")), F = topF, Ara = 4f });

                cizgi();
                ekle("MimeroPOS · kasa.example", kucF, true);

                // Copies are clamped to 1–3: 0 or a negative value prints once, and 5 prints three
                // times; each copy gets its own PrintDocument and its own row counter.
                for (int kopyaNo = 0; kopyaNo < Math.Max(1, Math.Min(3, kopya)); kopyaNo++)
                {
                    using (var pd = new PrintDocument())
                    {
                        // In preview mode, the shared preview controller collects the pages
                        // instead of sending them to a printer.
                        pd.PrintController = _onizle != null ? (PrintController)_onizle : new StandardPrintController();
                        if (!string.IsNullOrEmpty(yazici)) pd.PrinterSettings.PrinterName = yazici;
                        // Checked per copy after the name is set, so an unknown printer name, or
                        // no default printer, throws before anything is sent.
                        if (!pd.PrinterSettings.IsValid)
                            throw new Exception("Yazıcı bulunamadı: " + (string.IsNullOrEmpty(yazici) ? "(varsayılan yazıcı yok)" : yazici));
                        pd.DocumentName = "MimeroPOS " + J.S(s, "kanal") + " " + J.S(s, "kod");
                        pd.DefaultPageSettings.Margins = new Margins(6, 6, 6, 6);

                        // Index of the next row to draw; it lives outside the PrintPage handler so
                        // each new page resumes where the previous one stopped.
                        int sayac = 0;
                        pd.PrintPage += (o, e) =>
                        {
                            var g = e.Graphics;
                            var kenar = e.MarginBounds;
                            // The drawing width is capped at 290 units even on wider paper, so
                            // rows keep the same layout on any page size.
                            float x0 = kenar.Left, w = Math.Min((float)kenar.Width, 290f), y = kenar.Top, alt = kenar.Bottom;
                            // NoClip: Mono yazıcıda yerleşim dikdörtgenini birim ölçeklemeden kırpar, yazı çıkmaz
                            using (var sagli = new StringFormat(StringFormatFlags.NoClip) { Alignment = StringAlignment.Far })
                            using (var ortali = new StringFormat(StringFormatFlags.NoClip) { Alignment = StringAlignment.Center })
                            using (var sola = new StringFormat(StringFormatFlags.NoClip))
                            {
                                for (; sayac < l.Count; sayac++)
                                {
                                    var satir = l[sayac];
                                    float h;
                                    if (satir.Cizgi) h = 8f;
                                    else
                                    {
                                        // Height comes from wrapping the left text in the width
                                        // left after the right text plus a 4-unit gap, with at
                                        // least 40; for example, w 290 and an amount 60 wide leave
                                        // 226 for wrapping.
                                        float sagW = satir.Sag != null ? g.MeasureString(satir.Sag, satir.F).Width + 4f : 0f;
                                        h = g.MeasureString(satir.Sol, satir.F, (int)Math.Max(40f, w - sagW)).Height;
                                    }

                                    // A row that does not fit moves to a new page unless y is
                                    // still at the top, so a row taller than a whole page is drawn
                                    // anyway instead of requesting pages forever.
                                    if (y + h > alt && y > kenar.Top + 1)
                                    {
                                        e.HasMorePages = true;
                                        return;
                                    }

                                    if (satir.Cizgi)
                                    {
                                        // The dashed line runs through the middle of the 8-unit
                                        // separator row.
                                        using (var kalem = new Pen(Color.Black, 1f) { DashStyle = DashStyle.Dash })
                                            g.DrawLine(kalem, x0, y + 4f, x0 + w, y + 4f);
                                    }
                                    else if (satir.Sag != null)
                                    {
                                        float sagW = g.MeasureString(satir.Sag, satir.F).Width + 4f;
                                        g.DrawString(satir.Sol, satir.F, Brushes.Black, new RectangleF(x0, y, Math.Max(40f, w - sagW), h), sola);
                                        // The right text uses the full width with far alignment,
                                        // so it ends at the right edge while the left text wraps
                                        // short of it.
                                        g.DrawString(satir.Sag, satir.F, Brushes.Black, new RectangleF(x0, y, w, h), sagli);
                                    }
                                    else
                                    {
                                        g.DrawString(satir.Sol, satir.F, Brushes.Black, new RectangleF(x0, y, w, h),
                                            satir.Orta ? ortali : sola);
                                    }

                                    y += h + satir.Ara;
                                }
                            }
                            // Reached only after the last row, which ends the document for this
                            // copy.
                            e.HasMorePages = false;
                        };
                        pd.Print();
                    }
                }
            }
        }

        // Örnek fişi yazıcıya göndermeden çizip ilk sayfayı PNG olarak kaydeder
        public static void Onizle(string png)
        {
            // Must be set before Yazdir so its PrintDocument picks the preview controller; the
            // finally block resets it even if printing throws.
            _onizle = new PreviewPrintController();
            try
            {
                Yazdir(Ornek(), null, 1);
                var sayfalar = _onizle.GetPreviewPageInfo();
                // Only the first collected page is saved, but every page image is disposed.
                if (sayfalar.Length > 0) sayfalar[0].Image.Save(png, ImageFormat.Png);
                foreach (var s in sayfalar) s.Image.Dispose();
            }
            finally
            {
                _onizle = null;
            }
        }

        /// <summary>
        /// Sample order with the fields Yazdir reads, used by Onizle; deneme true adds the test
        /// marker, and the empty "no" keeps the number out of the header.
        /// </summary>
        public static Dictionary<string, object> Ornek()
        {
            return J.Obj(new object[]
            {
                "kanal", "Trendyol",
                "kod", "DENEME-FIS",
                "no", "",
                "zaman", J.NowMs(),
                "magaza", "Deneme",
                "musteri", "Deneme Müşteri",
                "telefon", "0500 000 00 00",
                "adres", "Deneme Mahallesi, Deneme Sokak No: 1 Kat 2",
                "notu", "Zile basmayın",
                "odeme", "Online ödendi",
                "teslimatTr", "Restoran kuryesi",
                "deneme", true,
                "kalemler", new List<object>
                {
                    J.Obj(new object[] { "ad", "Lahmacun", "adet", 2d, "fiyat", 120d,
                        "secenekler", new List<object> { "İstemiyor: Soğan" } }),
                    J.Obj(new object[] { "ad", "Ayran", "adet", 1d, "fiyat", 30d,
                        "secenekler", new List<object>() })
                },
                "araToplam", 270d,
                "indirim", 0d,
                "ucret", 0d,
                "tutar", 270d
            });
        }
    }
}
