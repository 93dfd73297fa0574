/*
 * Turns an online order payload into a flat summary dictionary, reads the POS ticket settings, and
 * matches incoming product ids or names to POS menu items. Ticket settings are rebuilt from the
 * Samba database at most every five minutes and kept in _pa. The product list is rebuilt at most
 * every three minutes and kept in _urunler. Matching first looks for a mapping saved in the panel
 * under _kilit and otherwise falls back to name rules. Products that stay unmatched are recorded
 * so the panel can map them later. Suggestion results are cached, and the cache is tied to the
 * product list's reload time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using Alfa;

namespace EldaTix
{
    public static partial class Online
    {
        /// <summary>
        /// Builds the order summary from the raw payload, using empty strings or zero when a field
        /// is missing, and clips each text field to a fixed length.
        /// </summary>
        private static Dictionary<string, object> Ayikla(Dictionary<string, object> p)
        {
            var adr = J.DD(J.Get(p, "address"));
            var mus = J.DD(J.Get(p, "customer"));
            bool gelAl = J.IsTrue(p, "storePickupSelected");
            // A store-pickup flag takes priority over deliveryType. Only "GO", compared in upper
            // case, becomes "trendyol", and every other value becomes "restoran".
            string teslimat = gelAl ? "gelal" : (J.S(p, "deliveryType").ToUpperInvariant() == "GO" ? "trendyol" : "restoran");
            string ad = (J.S(mus, "firstName") + " " + J.S(mus, "lastName")).Trim();
            // Falls back to the name on the address when the customer block yields an empty name.
            if (!Dolu(ad)) ad = (J.S(adr, "firstName") + " " + J.S(adr, "lastName")).Trim();
            if (!Dolu(ad)) ad = "";

            // The address is built as up to four parts and later joined with ", ": address1,
            // address2, then "Apt. 5 Kat 2 Daire 8", then for example "Moda Kadıköy / İstanbul".
            // With no neighborhood or district, the last part is just the city.
            var satirlar = new List<string>();
            foreach (var k in new[] { "address1", "address2" })
                if (Dolu(J.S(adr, k))) satirlar.Add(J.S(adr, k).Trim());
            var parcalar = new List<string>();
            if (Dolu(J.S(adr, "apartmentNumber"))) parcalar.Add("Apt. " + J.S(adr, "apartmentNumber").Trim());
            if (Dolu(J.S(adr, "floor"))) parcalar.Add("Kat " + J.S(adr, "floor").Trim());
            if (Dolu(J.S(adr, "doorNumber"))) parcalar.Add("Daire " + J.S(adr, "doorNumber").Trim());
            if (parcalar.Count > 0) satirlar.Add(string.Join(" ", parcalar));
            var semtIlce = new[] { J.S(adr, "neighborhood"), J.S(adr, "district") }.Where(Dolu).Select(x => x.Trim()).ToList();
            string il = Dolu(J.S(adr, "city")) ? J.S(adr, "city").Trim() : "";
            if (semtIlce.Count > 0 || il.Length > 0) satirlar.Add(string.Join(" ", semtIlce) + (il.Length > 0 ? (semtIlce.Count > 0 ? " / " : "") + il : ""));

            string tarif = Dolu(J.S(adr, "addressDescription")) ? J.S(adr, "addressDescription").Trim() : "";
            // Uses the address phone, normalized through Tel, and falls back to the trimmed
            // callCenterPhone only when that result is empty.
            string tel = Dolu(J.S(adr, "phone")) ? Tel(J.S(adr, "phone")) : "";
            if (tel.Length == 0 && Dolu(J.S(p, "callCenterPhone"))) tel = J.S(p, "callCenterPhone").Trim();
            // The pin code is dropped whenever the chosen phone starts with "05".
            string pin = tel.StartsWith("05") ? "" : J.S(adr, "pinCode");
            // Coordinates are kept only when both values parse with the invariant culture and
            // latitude is not zero, for example "41.0082,28.9784".
            string konum = double.TryParse(J.S(adr, "latitude"), NumberStyles.Float, Inv, out double lat)
                        && double.TryParse(J.S(adr, "longitude"), NumberStyles.Float, Inv, out double lon) && lat != 0.0
                ? lat.ToString(Inv) + "," + lon.ToString(Inv) : "";
            // A non-finite or negative delivery fee becomes 0, while a negative total is left as
            // it is.
            double ucret = J.Num(p, "totalDeliveryPrice"); if (!J.Finite(ucret) || ucret < 0) ucret = 0;
            double toplam = J.Num(p, "totalPrice"); if (!J.Finite(toplam)) toplam = 0;

            // tutar adds the fee to the total, so totalPrice 150.5 plus fee 9.99 gives 160.49,
            // rounded to two decimals.
            return J.Obj(
                "kod", J.S(p, "orderCode"), "no", J.S(p, "orderNumber"), "teslimat", teslimat,
                "musteri", J.Clip(ad, 60), "adres", J.Clip(string.Join(", ", satirlar), 300), "tarif", J.Clip(tarif, 200),
                "telefon", J.Clip(tel, 40), "pin", J.Clip(pin, 20), "konum", konum, "notu", J.Clip(J.S(p, "customerNote"), 300),
                "tutar", Math.Round(toplam + ucret, 2), "ucret", Math.Round(ucret, 2),
                "odeme", OdemeTuru(p, teslimat),
                "uygulama", J.Clip(J.S(J.DD(J.Get(p, "userInformation")), "appName"), 30));
        }

        /// <summary>
        /// "Galaxy" in any case maps to GetirYemek. Only the exact strings "Yemeksepeti" and
        /// "Migros" pass through unchanged, and anything else, including an empty string, becomes
        /// "Trendyol".
        /// </summary>
        private static string Kanal(string app) =>
            app.Equals("Galaxy", StringComparison.OrdinalIgnoreCase) ? "GetirYemek"
            : app == "Yemeksepeti" || app == "Migros" ? app : "Trendyol";

        /// <summary>
        /// Returns the Turkish label for a delivery code. "platform" uses the channel name, for
        /// example "Migros kuryesi", and any unknown code falls to the restaurant courier.
        /// </summary>
        private static string TeslimatTr(string t, string kanal)
        {
            switch (t)
            {
                case "gelal": return "Gel-Al";
                case "trendyol": return "Trendyol kuryesi";
                case "platform": return kanal + " kuryesi";
                default: return "Restoran kuryesi";
            }
        }

        /// <summary>
        /// Non-finite amounts are shown as 0, formatted with two decimals in the Tr culture and
        /// followed by the lira sign.
        /// </summary>
        private static string Para(double d) => (J.Finite(d) ? d : 0).ToString("N2", Tr) + " ₺";

        /// <summary>
        /// Reads a panel setting from _samba under _kilit and trims it, so blank values count as
        /// unset.
        /// </summary>
        private static string Sa(string k) { lock (_kilit) return J.S(_samba, k).Trim(); }

        /// <summary>
        /// For each POS setting, the panel value is passed to Samba.Sec together with candidate
        /// names from the database and a pattern. Empty results then fall through the chains below.
        /// If no ticket type is found, the exception leaves _pa untouched, so the next call tries
        /// again.
        /// </summary>
        private static PaketAyar Ayar()
        {
            var a = _pa;
            if (a != null && (DateTime.UtcNow - a.Zaman).TotalMinutes < 5) return a;
            a = new PaketAyar { Zaman = DateTime.UtcNow };
            var tipler = Samba.Adlar("TicketTypes");
            a.Tip = Samba.Sec(tipler, Sa("adisyonTipi"), "paket");
            if (a.Tip.Length == 0) throw new Exception("Kasa programında Paket Servis adisyon tipi bulunamadı (panelden adisyon tipi yazın).");
            // Lists the departments tied to the chosen ticket type in Id order; the first one
            // becomes the second choice for the department.
            var tipDep = Samba.Q("SELECT d.Name FROM Departments d INNER JOIN TicketTypes t ON t.Id = d.TicketTypeId WHERE t.Name = " + Samba.Lit(a.Tip) + " ORDER BY d.Id")
                .Select(x => Samba.S(x[0])).ToList();
            var depListe = Samba.Adlar("Departments");
            a.Departman = Samba.Sec(depListe, Sa("departman"), "^$");
            // Department order is: panel value, then the ticket type's first department, then a
            // name pattern, then any department, then an empty string.
            if (a.Departman.Length == 0) a.Departman = tipDep.FirstOrDefault() ?? Samba.Sec(depListe, "", "paket|restoran|salon");
            if (a.Departman.Length == 0) a.Departman = depListe.FirstOrDefault() ?? "";
            var terminaller = Samba.Adlar("Terminals");
            a.Terminal = Samba.Sec(terminaller, Sa("terminal"), "sunucu|server|kasa");
            if (a.Terminal.Length == 0) a.Terminal = terminaller.FirstOrDefault() ?? "Sunucu";
            var kullanicilar = Samba.Adlar("Users");
            a.Kullanici = Samba.Sec(kullanicilar, Sa("kullanici"), "^trendyol$|^trendyol yemek$|^online|^entegrasyon$");
            // When no user matches, the user from Samba.TokenUser is used.
            if (a.Kullanici.Length == 0) a.Kullanici = Samba.TokenUser();
            var tipMusteri = Samba.Q("SELECT et.Name FROM EntityTypeAssignments a INNER JOIN TicketTypes tt ON tt.Id = a.TicketTypeId INNER JOIN EntityTypes et ON et.Id = a.EntityTypeId WHERE tt.Name = " + Samba.Lit(a.Tip) + " ORDER BY a.SortOrder")
                .Select(x => Samba.S(x[0])).ToList();
            a.MusteriTipi = Samba.Sec(Samba.Adlar("EntityTypes"), Sa("musteriTipi"), "^$");
            // Without a panel value, the customer entity type is picked only from the types
            // assigned to the ticket type, in their sort order.
            if (a.MusteriTipi.Length == 0) a.MusteriTipi = Samba.Sec(tipMusteri, "", "müşteri|musteri|customer");
            // The customer card option stays on unless the panel value is explicitly false.
            lock (_kilit) a.MusteriKarti = !J.IsFalse(J.Get(_samba, "musteriKarti"));
            if (a.MusteriTipi.Length > 0)
                foreach (var r in Samba.Q("SELECT f.Name FROM EntityCustomFields f INNER JOIN EntityTypes et ON et.Id = f.EntityTypeId WHERE et.Name = " + Samba.Lit(a.MusteriTipi)))
                    a.MusteriAlanlari.Add(Samba.S(r[0]));
            a.OdemeOnline = Samba.Sec(Samba.Adlar("PaymentTypes"), Sa("odemeOnline"), "trendyol|trend.?online|^ty.?online");
            var hesapTipleri = new List<string>();
            // Optional tables are read inside try/catch, so a failing query leaves an empty
            // candidate list instead of stopping the build.
            try { hesapTipleri = Samba.Q("SELECT Name FROM CalculationTypes WHERE CalculationMethod IN (2, 3) ORDER BY Id").Select(x => Samba.S(x[0])).ToList(); } catch { }
            a.Iskonto = Samba.Sec(hesapTipleri, Sa("iskonto"), "(trendyol|online).*(iskonto|indirim)|(iskonto|indirim).*(trendyol|online)");
            a.Teslimat = Samba.Sec(hesapTipleri, Sa("teslimat"), "(trendyol|online).*(teslimat|kurye|getirme)|(teslimat|kurye).*(ücret|ucret)");
            var notGruplari = new List<string>(); try { notGruplari = Samba.Adlar("OrderTagGroups"); } catch { }
            a.NotGrubu = Samba.Sec(notGruplari, Sa("notGrubu").Length > 0 ? Sa("notGrubu") : "Ürün Notu", "^online not|^sipariş notu$");
            var yazdirmaIsleri = new List<string>(); try { yazdirmaIsleri = Samba.Adlar("PrintJobs"); } catch { }
            a.Yazdirma = Samba.Sec(yazdirmaIsleri, Sa("yazdirma"), "^hesap yaz$|^print bill$|^adisyon yazd|^fiş yazd|^hesap yazd");
            return _pa = a;
        }

        /// <summary>
        /// Lowercases the text with Tr, folds Turkish and circumflex letters to plain ones, and
        /// keeps only letters and digits, so "Çiğ Köfte (2)" becomes "cigkofte2".
        /// </summary>
        private static string Norm(string s)
        {
            var sb = new StringBuilder();
            foreach (var h in (s ?? "").ToLower(Tr))
            {
                char c = h == 'ı' ? 'i' : h == 'ş' ? 's' : h == 'ğ' ? 'g' : h == 'ü' ? 'u' : h == 'ö' ? 'o' : h == 'ç' ? 'c' : h == 'â' ? 'a' : h == 'î' ? 'i' : h == 'û' ? 'u' : h;
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        private static List<Urun> Urunler()
        {
            var u = _urunler;
            if (u != null && (DateTime.UtcNow - _urunZaman).TotalMinutes < 3) return u;
            // Portion names are grouped per menu item in Id order, so the first portion of an item
            // is its lowest-Id one.
            var por = Samba.Q("SELECT MenuItemId, Name FROM MenuItemPortions ORDER BY MenuItemId, Id")
                .GroupBy(r => Db.I(r[0])).ToDictionary(g => g.Key, g => g.Select(r => Samba.S(r[1])).ToList());
            // Items with an empty name are skipped. Items without portions get an empty list
            // rather than null.
            _urunler = u = Samba.Q("SELECT Id, Name, COALESCE(GroupCode, '') FROM MenuItems WHERE COALESCE(Name, '') <> ''")
                .Select(r => new Urun { Id = Db.I(r[0]), Ad = Samba.S(r[1]), Norm = Norm(Samba.S(r[1])), Grup = Samba.S(r[2]), Por = por.TryGetValue(Db.I(r[0]), out var p) ? p : new List<string>() })
                .ToList();
            // The stamp is set after the list, and Oneriler compares against it to detect a
            // reload.
            _urunZaman = DateTime.UtcNow;
            return u;
        }

        // ---- ürün eşleştirme: panelde eşleştirilmiş pos ürünü kullanılır; yoksa ada göre bulunur ----
        private static string EsAnahtarId(string trId) => "id:" + trId;
        private static string EsAnahtarAd(string ad) => "ad:" + Norm(ad);

        /// <summary>
        /// Looks up the panel mapping by product id first and by normalized name second. If the
        /// mapped item no longer exists, it falls back to AdlaBul, which can return null.
        /// </summary>
        private static Tuple<long, string> Eslestir(string trId, string ad)
        {
            Dictionary<string, object> m = null;
            lock (_kilit)
            {
                if (trId.Length > 0) m = J.D(J.Get(_eslesme, EsAnahtarId(trId)));
                if (m == null && Norm(ad).Length > 0) m = J.D(J.Get(_eslesme, EsAnahtarAd(ad)));
            }
            if (m != null)
            {
                long id = (long)J.NumOr(J.Get(m, "urunId"), 0);
                var u = Urunler().FirstOrDefault(x => x.Id == id);
                if (u != null)
                {
                    string p = J.S(m, "porsiyon");
                    // Keeps the saved portion only if the item still has it; otherwise the first
                    // portion is used, or "" when the item has none.
                    return Tuple.Create(u.Id, u.Por.Contains(p) ? p : (u.Por.FirstOrDefault() ?? ""));
                }
            }
            return AdlaBul(ad);
        }

        // panel sonradan eşleştirebilsin diye eşleşmeyen ürünler kaydedilir
        private static void EslesmeyenEkle(string trId, string ad, string magaza, double fiyat = 0)
        {
            // Entries are keyed like the panel mappings. Each one counts sightings and records the
            // last time in ms. A price only overwrites the stored one when it is positive.
            lock (_kilit)
            {
                var esl = J.D(Veri()["eslesmeyen"]);
                string kimlik = trId.Length > 0 ? EsAnahtarId(trId) : EsAnahtarAd(ad);
                var m = J.D(J.Get(esl, kimlik));
                if (m == null) { m = J.Obj("ad", J.Clip(ad, 150), "magaza", magaza, "sayi", 0L); esl[kimlik] = m; }
                if (fiyat > 0) m["fiyat"] = fiyat;
                m["sayi"] = (long)J.NumOr(J.Get(m, "sayi"), 0) + 1; m["son"] = J.NowMs();
                // Above 300 entries, the ones with the oldest "son" are removed until 300 remain.
                if (esl.Count > 300)
                    foreach (var k in esl.OrderBy(x => J.NumOr(J.Get(J.D(x.Value), "son"), 0)).Take(esl.Count - 300).Select(x => x.Key).ToList()) esl.Remove(k);
                _kirli = true;
            }
        }

        /// <summary>POS'ta satışta olan ürünleri ve porsiyonlarını panele gönderir.</summary>
        public static void MenuGonder()
        {
            try
            {
                _urunler = null; // ürün/porsiyon değişikliği hemen yansısın diye önbellek atılır
                // Sorted by group and then name before filtering.
                var liste = Urunler().OrderBy(u => u.Grup).ThenBy(u => u.Ad)
                    .Where(u => !u.Grup.Equals("Online", StringComparison.OrdinalIgnoreCase)) // "Online" grubundaki ürünler listeye alınmaz
                    .Select(u => (object)J.Obj("id", u.Id, "ad", u.Ad, "grup", u.Grup, "porsiyonlar", u.Por.Cast<object>().ToList())).ToList();
                // _menuGitti moves only when Bulut.Gonder reports success.
                if (Bulut.Gonder(J.Str(J.Obj("tip", "menu", "urunler", liste)))) _menuGitti = DateTime.UtcNow;
            }
            catch (Exception e) { LogBir("menu", "[online] ürün listesi gönderilemedi: " + e.Message); }
        }

        /// <summary>
        /// Tries three rules in order, and any ambiguity returns null rather than a guess. First an
        /// exact normalized name, then item name plus a non-"Normal" portion, so "Ayran" with
        /// portion "Büyük" matches "Ayran Büyük", then a name with a bracketed part.
        /// </summary>
        private static Tuple<long, string> AdlaBul(string ad)
        {
            string n = Norm(ad);
            // Names that normalize to fewer than two characters are never matched.
            if (n.Length < 2) return null;
            var tam = Urunler().Where(u => u.Norm == n).ToList();
            if (tam.Count == 1) return Tuple.Create(tam[0].Id, tam[0].Por.FirstOrDefault() ?? "");
            if (tam.Count > 1) return null; // aynı adlı birden çok ürün varsa tahmin edilmez
            var kombo = Urunler().SelectMany(u => u.Por.Where(p => !p.Equals("Normal", StringComparison.OrdinalIgnoreCase) && Norm(u.Ad + p) == n).Select(p => Tuple.Create(u.Id, p))).ToList();
            if (kombo.Count == 1) return kombo[0];
            if (kombo.Count > 1) return null;
            // "Küçük Boy (Azerbaycan Ayran)" -> kök "Küçük Boy", içerik "Azerbaycan Ayran"
            var pm = Regex.Match(ad ?? "", @"^(.*?)\s*[\(\[]([^\)\]]*)[\)\]]\s*$");
            if (pm.Success)
            {
                string kok = Norm(pm.Groups[1].Value), ic = Norm(pm.Groups[2].Value);
                // The root must be at least three characters and match exactly one item. The
                // bracket text picks the portion by normalized name, else the first portion is
                // used.
                if (kok.Length >= 3)
                {
                    var ks = Urunler().Where(u => u.Norm == kok).ToList();
                    if (ks.Count == 1)
                    {
                        var po = ks[0].Por.FirstOrDefault(x => Norm(x) == ic) ?? ks[0].Por.FirstOrDefault() ?? "";
                        return Tuple.Create(ks[0].Id, po);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Splits on runs of non-letters and non-digits, normalizes each word, and drops empty
        /// words and those in DolguKelime.
        /// </summary>
        private static List<string> Kelimeler(string s) => Regex.Split((s ?? "").ToLower(Tr), @"[^\p{L}\p{Nd}]+")
            .Select(Norm).Where(w => w.Length > 0 && !DolguKelime.Contains(w)).ToList();

        /// <summary>
        /// Collects the distinct adjacent letter pairs, so "kola" gives ko, ol and la; strings
        /// shorter than two characters give an empty set.
        /// </summary>
        private static HashSet<string> Ikililer(string n)
        {
            var s = new HashSet<string>();
            for (int i = 0; i + 1 < n.Length; i++) s.Add(n.Substring(i, 2));
            return s;
        }

        // Ad benzerliği: harf ikilileri, kelime örtüşmesi ve içerme oranlarının en büyüğü.
        private static double Benzerlik(string a, string b)
        {
            string x = Norm(a), y = Norm(b);
            if (x.Length == 0 || y.Length == 0) return 0;
            if (x == y) return 1;
            var dx = Ikililer(x); var dy = Ikililer(y);
            // Dice score: for "kola" against "kolazero", the three shared pairs out of 3 + 7 give
            // 2×3/10 = 0.6.
            double dice = dx.Count + dy.Count == 0 ? 0 : 2.0 * dx.Count(dy.Contains) / (dx.Count + dy.Count);
            var kx = Kelimeler(a); var ky = Kelimeler(b);
            // Two words count as shared when they are equal, or when both have at least four
            // characters and one starts with the other.
            int ortak = kx.Count(w => ky.Contains(w) || ky.Any(o => o.Length >= 4 && w.Length >= 4 && (o.StartsWith(w) || w.StartsWith(o))));
            double jac = kx.Count == 0 || ky.Count == 0 ? 0 : (double)ortak / Math.Max(1, kx.Count + ky.Count - ortak);
            // && binds tighter than ||, so containment in either direction counts if the contained
            // string has at least four characters. "kola" inside "kolazero" scores 0.60 + 0.30×4/8
            // = 0.75, which beats its Dice score of 0.6.
            double kapsar = x.Length >= 4 && y.Contains(x) || y.Length >= 4 && x.Contains(y) ? 0.60 + 0.30 * Math.Min(x.Length, y.Length) / Math.Max(x.Length, y.Length) : 0;
            return Math.Max(Math.Max(dice, jac), kapsar);
        }

        /// <summary>
        /// Calls Urunler first so that a reload updates _urunZaman before the cache check. The
        /// cache key is "count|name", and cached callers receive the same list instance.
        /// </summary>
        public static List<object> Oneriler(string ad, int adet)
        {
            var urunler = Urunler();
            lock (_oneriOnbellek)
            {
                // A changed product reload time makes every cached suggestion stale, so the whole
                // cache is cleared.
                if (_oneriZaman != _urunZaman) { _oneriOnbellek.Clear(); _oneriZaman = _urunZaman; }
                if (_oneriOnbellek.TryGetValue(adet + "|" + ad, out var eski)) return eski;
            }
            // The computation runs outside the lock, so two callers may compute the same key and
            // the later write wins.
            var sonuc = OnerileriHesapla(ad, adet, urunler);
            lock (_oneriOnbellek)
            {
                // Past 2000 entries the cache is emptied completely rather than trimmed.
                if (_oneriOnbellek.Count > 2000) _oneriOnbellek.Clear();
                _oneriOnbellek[adet + "|" + ad] = sonuc;
            }
            return sonuc;
        }
    }
}
