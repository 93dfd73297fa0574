/*
 * Manages online-menu items against the register's product list by scoring candidate matches,
 * recording manual and automatic matches, and adding products the register lacks. Unmatched
 * entries live in the shared data's "eslesmeyen" map. They leave it through EslesmeYerel (manual),
 * or through KalanlariIsle, which passes up to 50 of them at a time to OtomatikUrun. OtomatikUrun
 * tries a strong suggestion first, falls back to UrunEkle, and records the outcome with OtoKayit
 * under "otoUrun". Shared state (_eslesme, Veri()) is changed under _kilit, and _kirli is set
 * afterwards. EslesmeBilgi builds a combined snapshot for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EldaTix
{
    using J = Alfa.J;

    /// <summary>
    /// Online menüden gelen ürünler kasa programında otomatik yönetilir:
    ///  1) Kasada (menüde) aynı ürün/porsiyon bulunuyorsa → eşleştirir.
    ///  2) Bulunmuyorsa → kasa programına yeni ürün olarak ekler (istenirse kapatılabilir).
    /// Ayrıca adla birebir eşleşmeyen ürünler için kasadaki ürünlere göre akıllı öneri üretir.
    /// </summary>
    public static partial class Online
    {
        // ------------------ akıllı eşleştirme önerileri ------------------
        static List<object> OnerileriHesapla(string ad, int adet, List<Urun> ul)
        {
            // Candidates as (score, product, portion) triples, gathered before sorting.
            var s = new List<Tuple<double, Urun, string>>();
            string n = Norm(ad);
            foreach (var u in ul)
            {
                // Products in the "Online" group are the ones UrunEkle creates, so they are never
                // offered as suggestions.
                if (u.Grup.Equals("Online", StringComparison.OrdinalIgnoreCase)) continue;
                double sc = Benzerlik(ad, u.Ad);
                var pU = u.Por;
                // Picks the first non-"Normal" portion whose normalized name appears inside the
                // normalized input. For an input like "Lahmacun Büyük" and portion "Büyük", the
                // product is rescored as "Lahmacun Büyük", and the higher score is kept.
                var uPor = pU.Find(x => !x.Equals("Normal", StringComparison.OrdinalIgnoreCase) && Norm(x).Length > 0 && n.Contains(Norm(x)));
                if (uPor != null) sc = Math.Max(sc, Benzerlik(ad, u.Ad + " " + uPor));
                // Candidates below 0.45 are dropped. The portion is the one found in the name,
                // else the product's first portion, else empty.
                if (sc >= 0.45) s.Add(Tuple.Create(sc, u, uPor ?? pU.FirstOrDefault() ?? ""));
            }
            var kelimeler = Kelimeler(ad);
            // Scores are compared as whole percents, so near ties fall through to two tie-breaks:
            // fewer product words missing from the input, then a closer normalized length. At
            // least two rows are kept so the runner-up is available for the "kesin" margin even
            // when adet is 1.
            var sirali = s.OrderByDescending(x => Math.Round(x.Item1 * 100))
                          .ThenBy(x => Kelimeler(x.Item2.Ad).Count(w => !kelimeler.Contains(w)))
                          .ThenBy(x => Math.Abs(x.Item2.Norm.Length - n.Length))
                          .Take(Math.Max(adet, 2)).ToList();
            // "kesin" is set only on the top row, and only if its score is at least 0.795 and it
            // leads the second by at least 5 points or has no rival. For example, 0.86 over 0.80
            // gives 86−80=6, so it is set; 0.86 over 0.83 gives 3, so it is not.
            return sirali.Take(adet).Select((x, i) => (object)J.Obj("urunId", x.Item2.Id, "urunAd", x.Item2.Ad, "porsiyon", x.Item3, "grup", x.Item2.Grup, "puan", Math.Round(x.Item1 * 100),
                "kesin", i == 0 && x.Item1 >= 0.795 && (sirali.Count < 2 || Math.Round(x.Item1 * 100) - Math.Round(sirali[1].Item1 * 100) >= 5))).ToList();
        }

        public static Dictionary<string, object> EslesmeBilgi()
        {
            var en = new List<KeyValuePair<string, object>>();
            Dictionary<string, object> eslesme;
            // Both collections are copied inside the lock so the slower product and suggestion
            // work below runs unlocked.
            lock (_kilit) { en = J.D(Veri()["eslesmeyen"]).ToList(); eslesme = new Dictionary<string, object>(_eslesme); }
            List<object> menu;
            // A failure to read the product list is rethrown with a readable message that includes
            // the cause.
            try { menu = Urunler().Where(u => !u.Grup.Equals("Online", StringComparison.OrdinalIgnoreCase)).OrderBy(u => u.Grup).ThenBy(u => u.Ad)
                    .Select(u => (object)J.Obj("id", u.Id, "ad", u.Ad, "grup", u.Grup, "porsiyonlar", u.Por.Cast<object>().ToList())).ToList(); }
            catch (Exception ex) { throw new Exception("Kasa programının ürün listesi okunamadı: " + ex.Message); }
            // Unmatched entries that already have a manual match are hidden. The rest are sorted
            // newest "son" first, capped at 300, and each carries three suggestions.
            var eslesmeyenler = en.Select(kv => new { anahtar = kv.Key, e = J.D(kv.Value) }).Where(x => x.e != null && !eslesme.ContainsKey(x.anahtar))
                .OrderByDescending(x => J.NumOr(J.Get(x.e, "son"), 0)).Take(300)
                .Select(x => (object)J.Obj("anahtar", x.anahtar, "ad", J.S(x.e, "ad"), "magaza", J.S(x.e, "magaza"), "sayi", (long)J.NumOr(J.Get(x.e, "sayi"), 0), "son", (long)J.NumOr(J.Get(x.e, "son"), 0),
                    "oneri", Oneriler(J.S(x.e, "ad"), 3))).ToList();
            var esli = eslesme.Select(kv => new { anahtar = kv.Key, e = J.D(kv.Value) }).Where(x => x.e != null).Select(x =>
            {
                // kasadaYok marks manual matches whose product id is no longer in the register's
                // list; the list is fetched once per match.
                long id = (long)J.NumOr(J.Get(x.e, "urunId"), 0);
                bool kasadaOk = Urunler().Any(u => u.Id == id);
                // When no name was stored, one is derived from the key by stripping its "id:" or
                // "ad:" prefix.
                return (object)J.Obj("anahtar", x.anahtar, "ad", J.S(x.e, "ad").Length > 0 ? J.S(x.e, "ad") : Regex.Replace(x.anahtar, "^(id|ad):", ""),
                    "urunId", id, "urunAd", J.S(x.e, "urunAd"), "porsiyon", J.S(x.e, "porsiyon"), "kasadaYok", !kasadaOk);
            }).ToList();
            List<object> otomatik;
            lock (_kilit)
            {
                var oto = J.D(J.Get(Veri(), "otoUrun")) ?? new Dictionary<string, object>();
                // An automatic record is hidden once a manual match exists for the same key. The
                // rest are sorted newest "zaman" first and capped at 300.
                otomatik = oto.Where(kv => !eslesme.ContainsKey(kv.Key)).Select(kv => new { anahtar = kv.Key, e = J.D(kv.Value) }).Where(x => x.e != null)
                    .OrderByDescending(x => J.NumOr(J.Get(x.e, "zaman"), 0)).Take(300)
                    .Select(x => (object)J.Obj("anahtar", x.anahtar, "ad", J.S(x.e, "ad"), "tur", J.S(x.e, "tur"), "urunId", (long)J.NumOr(J.Get(x.e, "urunId"), 0), "urunAd", J.S(x.e, "urunAd"),
                        "porsiyon", J.S(x.e, "porsiyon"), "magaza", J.S(x.e, "magaza"), "puan", J.Get(x.e, "puan"), "zaman", (long)J.NumOr(J.Get(x.e, "zaman"), 0))).ToList();
            }
            return J.Obj("eslesmeyen", eslesmeyenler, "eslesmis", esli, "otomatik", otomatik, "menu", menu, "ayar", UrunAyar(null));
        }

        /// <summary>
        /// Applies manual edits. Keys must be "id:" or "ad:" followed by at least one character. A
        /// positive urunId creates or overwrites the match and removes the key from the unmatched
        /// map; zero or missing deletes the match.
        /// </summary>
        public static void EslesmeYerel(List<Dictionary<string, object>> liste)
        {
            lock (_kilit)
            {
                var en = J.D(Veri()["eslesmeyen"]);
                foreach (var e in liste)
                {
                    var k = J.S(e, "anahtar");
                    if (!Regex.IsMatch(k, "^(id|ad):.+")) continue;
                    long uid = (long)J.NumOr(J.Get(e, "urunId"), 0);
                    if (uid > 0) { _eslesme[k] = J.Obj("urunId", uid, "urunAd", J.S(e, "urunAd"), "porsiyon", J.S(e, "porsiyon"), "ad", J.S(e, "ad")); if (en != null) en.Remove(k); }
                    else _eslesme.Remove(k);
                }
                // The data is flagged for saving even when every entry was skipped.
                _kirli = true;
            }
        }

        // --- otomatik ürün ekleme/eşleştirme ayarları (config: urunOtoEkle / urunOtoEslestir, varsayılan: açık) ---
        static bool UrunAyarAcik(string k) { var c = Alfa.Cfg.Read(); var o = J.Get(c, k); return !(o is bool) || (bool)o; }

        public static Dictionary<string, object> UrunAyar(Dictionary<string, object> yaz)
        {
            // Only keys present in the request are written, so a partial request leaves the other
            // flag unchanged.
            if (yaz != null) Alfa.Cfg.Update(c => { if (yaz.ContainsKey("otoEkle")) c["urunOtoEkle"] = J.IsTrue(yaz, "otoEkle"); if (yaz.ContainsKey("otoEslestir")) c["urunOtoEslestir"] = J.IsTrue(yaz, "otoEslestir"); });
            int eklenen = 0, eslesen = 0;
            lock (_kilit)
            {
                // Automatic records with tur "eklendi" count as added; any other tur counts as
                // matched.
                foreach (var e in (J.D(J.Get(Veri(), "otoUrun")) ?? new Dictionary<string, object>()).Values.Select(J.D).Where(x => x != null))
                    if (J.S(e, "tur") == "eklendi") eklenen++; else eslesen++;
            }
            // The flags are read after the write. A missing or non-bool setting counts as on.
            return J.Obj("otoEkle", UrunAyarAcik("urunOtoEkle"), "otoEslestir", UrunAyarAcik("urunOtoEslestir"), "eklenen", eklenen, "eslesen", eslesen);
        }

        /// <summary>Otomatik durum geçiş süreleri (dk, 0-240 arası): yolaDk → otoYolaDk, teslimDk → otoTeslimDk.</summary>
        public static Dictionary<string, object> OtoDurumAyar(Dictionary<string, object> yaz)
        {
            if (yaz != null) Alfa.Cfg.Update(c =>
            {
                foreach (var k in new[] { "yolaDk", "teslimDk" })
                    if (yaz.ContainsKey(k)) c["oto" + char.ToUpperInvariant(k[0]) + k.Substring(1)] = (long)Math.Max(0, Math.Min(240, J.NumOr(J.Get(yaz, k), 0)));
            });
            var cfg = Alfa.Cfg.Read();
            return J.Obj("yolaDk", (long)J.NumOr(J.Get(cfg, "otoYolaDk"), 0), "teslimDk", (long)J.NumOr(J.Get(cfg, "otoTeslimDk"), 0));
        }

        /// <summary>
        /// Returns the product id and portion to use, or null when nothing was matched or added.
        /// </summary>
        static Tuple<long, string> OtomatikUrun(string trId, string ad, double fiyat, string magaza)
        {
            if (KasaYok) return null;
            // Whitespace is collapsed, the result is trimmed and clipped to 90 characters, and
            // names shorter than 2 characters are rejected.
            string adc = J.Clip(Regex.Replace(ad ?? "", @"\s+", " ").Trim(), 90);
            if (adc.Length < 2) return null;
            // The key comes from the raw name, not the cleaned one, when there is no trId.
            string key = trId.Length > 0 ? EsAnahtarId(trId) : EsAnahtarAd(ad);
            if (UrunAyarAcik("urunOtoEslestir"))
            {
                var oneri = Oneriler(adc, 2);
                if (oneri.Count > 0)
                {
                    var b = J.D(oneri[0]);
                    double p1 = J.Num(b, "puan"), p2 = oneri.Count > 1 ? J.Num(J.D(oneri[1]), "puan") : 0;
                    // Automatic matching is stricter than "kesin": it needs at least 90 points and
                    // an 8-point lead. For example, 92 over 85 has a 7-point lead, so it falls
                    // through to adding a product. With only one suggestion the rival counts as 0.
                    if (p1 >= 90 && p1 - p2 >= 8)
                    {
                        long uid = (long)J.Num(b, "urunId");
                        string por = J.S(b, "porsiyon");
                        OtoKayit(key, adc, "eslesti", uid, J.S(b, "urunAd"), por, magaza, p1);
                        Alfa.Log.Write($"[online] \"{adc}\" kasadaki \"{J.S(b, "urunAd")}\" ile otomatik eşleşti (%{p1}).");
                        return Tuple.Create(uid, por);
                    }
                }
            }
            // If adding is disabled, the item stays unmatched and null is returned.
            if (!UrunAyarAcik("urunOtoEkle")) return null;
            long id = UrunEkle(adc, fiyat);
            OtoKayit(key, adc, "eklendi", id, adc, "Normal", magaza, 0);
            Bulut.Olay("bilgi", $"Kasada olmayan ürün kasa programına eklendi: {adc}{(fiyat > 0 ? " (" + Para(fiyat) + ")" : "")}{(magaza.Length > 0 ? " · " + magaza : "")}");
            Alfa.Log.Write($"[online] \"{adc}\" kasa programında yoktu → \"Online\" grubuna eklendi{(fiyat > 0 ? " (" + Para(fiyat) + ")" : "")}.");
            return Tuple.Create(id, "Normal");
        }

        /// <summary>
        /// Reuses an existing product with the exact same name. Otherwise it creates one in the
        /// "Online" group with a single "Normal" portion and a price floored at 0.
        /// </summary>
        static long UrunEkle(string ad, double fiyat)
        {
            var r = Samba.Q("SELECT TOP 1 Id FROM MenuItems WHERE Name = " + Samba.Lit(ad));
            if (r.Count > 0) return Alfa.Db.I(r[0][0]);
            Samba.Gql("mutation m{x:addProduct(name:" + Samba.GS(ad) + ",groupCode:\"Online\",portions:[{name:\"Normal\",price:" + Samba.Num(Math.Max(0, fiyat)) + "}]){id}}");
            Samba.UrunBellegiYenile();
            // After the refresh and a 1.5 s wait, clearing _urunler forces the product list to be
            // reloaded. If the name is still missing, an exception is thrown.
            System.Threading.Thread.Sleep(1500);
            _urunler = null;
            r = Samba.Q("SELECT TOP 1 Id FROM MenuItems WHERE Name = " + Samba.Lit(ad));
            if (r.Count == 0) throw new Exception($"\"{ad}\" ürünü kasa programına eklenemedi.");
            return Alfa.Db.I(r[0][0]);
        }

        static void OtoKayit(string k, string ad, string tur, long urunId, string urunAd, string por, string magaza, double puan)
        {
            lock (_kilit)
            {
                // Creates the "otoUrun" map on first use, overwrites any record with the same key,
                // and takes the key out of the unmatched map.
                var oto = J.D(J.Get(Veri(), "otoUrun"));
                if (oto == null) { oto = new Dictionary<string, object>(); Veri()["otoUrun"] = oto; }
                oto[k] = J.Obj("ad", ad, "tur", tur, "urunId", urunId, "urunAd", urunAd, "porsiyon", por, "magaza", magaza, "puan", puan, "zaman", J.NowMs());
                var en = J.D(Veri()["eslesmeyen"]); if (en != null) en.Remove(k);
                // Keeps at most 500 records by removing the oldest by "zaman"; with 503 records,
                // the 3 oldest go.
                if (oto.Count > 500)
                    foreach (var eski in oto.OrderBy(x => J.NumOr(J.Get(J.D(x.Value), "zaman"), 0)).Take(oto.Count - 500).Select(x => x.Key).ToList()) oto.Remove(eski);
                _kirli = true;
            }
        }

        static void KalanlariIsle()
        {
            if (KasaYok || !Samba.SqlOk) return;
            if ((DateTime.UtcNow - _kalanZaman).TotalMinutes < 10) return;   // en fazla 10dk'da bir
            // The timestamp is updated before the settings check, so even with both options off
            // the next attempt waits ten minutes.
            _kalanZaman = DateTime.UtcNow;
            if (!UrunAyarAcik("urunOtoEkle") && !UrunAyarAcik("urunOtoEslestir")) return;
            List<KeyValuePair<string, object>> en;
            lock (_kilit) { en = J.D(Veri()["eslesmeyen"]).ToList(); }
            foreach (var kv in en.Take(50))                       // her 10dk'da en çok 50 ürün
            {
                var e = J.D(kv.Value); if (e == null) continue;
                lock (_kilit) { if (_eslesme.ContainsKey(kv.Key)) continue; }
                string ad = J.S(e, "ad");
                // An "id:" key yields the trId; any other key leaves it empty so OtomatikUrun keys
                // by name.
                string trId = kv.Key.StartsWith("id:") ? kv.Key.Substring(3) : "";
                // The negated test also catches NaN, falling back to the last price seen in
                // orders.
                double fiyat = J.Num(e, "fiyat"); if (!(fiyat > 0)) fiyat = SonFiyat(ad);
                try
                {
                    // If the name already resolves to a product, the entry is just dropped from
                    // the unmatched map with no automatic record. Errors are logged per key and do
                    // not stop the loop.
                    if (AdlaBul(ad) != null) { lock (_kilit) { J.D(Veri()["eslesmeyen"]).Remove(kv.Key); _kirli = true; } continue; }
                    OtomatikUrun(trId, ad, fiyat, J.S(e, "magaza"));
                }
                catch (Exception ex) { LogBir("kalan|" + kv.Key, $"[online] \"{ad}\" otomatik eklenemedi: {ex.Message}"); }
            }
        }

        static double SonFiyat(string ad)
        {
            lock (_kilit)
                foreach (var s in Siparisler().Values.Select(J.D).Where(x => x != null).OrderByDescending(x => J.NumOr(J.Get(x, "olusmaMs"), 0)).Take(200))
                    try {
                        foreach (var l in J.LL(J.Get(J.ParseObj(J.S(s, "ham")), "lines")).Select(J.DD))
                            if (J.S(l, "name") == ad) { double f = J.Num(l, "unitSellingPrice"); if (!J.Finite(f)) f = J.Num(l, "price"); if (J.Finite(f) && f > 0) return f; }
                    } catch { }
            // 0 means no earlier price was found.
            return 0;
        }
    }
}
