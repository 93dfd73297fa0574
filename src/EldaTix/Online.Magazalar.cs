/*
 * Takes in online-platform orders per store and keeps each store's working status. Orders pulled
 * for "ys"/"mg" stores are converted and stored in the shared order map under the key
 * MagazaId|paket. Sonra then opens a ticket for each order and, when auto-accept is on, accepts
 * it. A failed order is appended to a recovery file only when no record of it was saved. Per-store
 * state (the "oto" override, working status, busy-mode end time) comes from MagazaVeri and is
 * changed under _kilit with _kirli set. CalismaDongu reopens stores whose busy time has run out
 * and polls the platform status, and Magazalar builds the summary that the public setters return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Alfa;

namespace EldaTix
{
    public static partial class Online
    {
        private static void Sonra(TrendyolMagaza m, Dictionary<string, object> r,
            Dictionary<string, object> p, string k)
        {
            // A ticketId of 0 means no ticket yet. -1 marks an order that is never ticketed, -2 a
            // KaydedildiBulunamadi failure, and -3 an order logged as arrived with no POS program.
            long tid = (long)J.NumOr(J.Get(r, "ticketId"), 0);
            // A Created order waits for manual acceptance while auto-accept is off and "kabul" is
            // unset, and no ticket is opened for it in the meantime.
            bool onayBekliyor = J.S(r, "durum") == "Created" && !OtoKabulAcik(m) && !J.IsTrue(r, "kabul");
            // A ticket is opened at most once per order: tid must still be 0, the status must not
            // be final, and the order must not be waiting for approval.
            if (tid == 0 && !Son(J.S(r, "durum")) && !onayBekliyor)
            {
                try
                {
                    // AdisyonAc runs outside the lock, and only its result is written back under
                    // _kilit.
                    var ac = AdisyonAc(m, r, p);
                    lock (_kilit)
                    {
                        // Clearing "hata" drops the message left by an earlier failed attempt.
                        r["ticketId"] = ac.Item1; r["ticketNo"] = ac.Item2; r["hata"] = "";
                        _kirli = true;
                    }
                    // tid is updated so that the accept and Yansit steps below see the new ticket
                    // in this same pass.
                    tid = ac.Item1;
                    Bulut.Olay("siparis", Kanal(J.S(r, "uygulama")) + " " + J.S(r, "kod")
                        + (J.S(r, "musteri").Length > 0 ? " · " + J.S(r, "musteri") : "")
                        + (ac.Item1 == -3 ? " geldi" : " → adisyon #" + ac.Item2) + " · " + Para(J.Num(r, "tutar"))
                        + (m.Ad.Length > 0 ? " (" + m.Ad + ")" : ""));
                    Alfa.Log.Write("[online] " + m.Ad + " " + J.S(r, "kod")
                        + (ac.Item1 == -3 ? " geldi (kasa programı yok)" : " → adisyon #" + ac.Item2));
                }
                catch (KaydedildiBulunamadi ex)
                {
                    // Setting -2 ends all later ticket attempts, because the open step needs tid
                    // == 0.
                    lock (_kilit) { r["ticketId"] = -2L; r["hata"] = ex.Message; _kirli = true; }
                    Bulut.Olay("hata", m.Ad + " " + J.S(r, "kod") + ": " + ex.Message);
                    Alfa.Log.Write("[online] " + m.Ad + " " + J.S(r, "kod") + ": " + ex.Message);
                    return;
                }
                catch (Exception ex)
                {
                    // Her özet adisyonu yeniden denediği için hata mesajı değişmedikçe yazılmaz.
                    string msg = "Adisyon açılamadı: " + ex.Message;
                    if (J.S(r, "hata") != msg)
                    {
                        lock (_kilit) { r["hata"] = msg; _kirli = true; }
                        Bulut.Olay("hata", m.Ad + " " + J.S(r, "kod") + ": " + msg);
                        LogBir("a|" + k, "[online] " + m.Ad + " " + J.S(r, "kod") + ": " + msg);
                    }
                    // tid is still 0 here, so the next pass retries the ticket, and accept and
                    // Yansit are skipped for now.
                    return;
                }
            }
            // True within 60 s of the last failed auto-accept. For example, a failure stamped at
            // 1,000,000 ms allows a retry only from 1,060,000 ms onward.
            bool sonDenendi = J.NowMs() - (long)J.NumOr(J.Get(r, "sonDeneme"), 0) < 60000;
            if (J.S(r, "durum") == "Created")
            {
                // Acceptance needs a real ticket or the -3 no-POS case, so orders at -1 or -2 are
                // never accepted.
                if (tid > 0 || tid == -3)
                {
                    if (OtoKabulAcik(m) && !J.IsTrue(r, "kabul") && !sonDenendi)
                    {
                        try
                        {
                            // The "ty" platform uses its accept call with the store's preparation
                            // time, and the other platforms send the "Picking" status.
                            if (m.Platform == "ty")
                                TrendyolApi.Kabul(m, J.S(r, "paket"), m.Hazirlik);
                            else
                                YsMigros.Bildir(m, r, "Picking");
                            // Moving durum to Picking keeps later passes out of this accept block.
                            lock (_kilit) { r["kabul"] = true; r["kabulMs"] = J.NowMs(); r["durum"] = "Picking"; r["hata"] = ""; _kirli = true; }
                        }
                        catch (TrendyolHata ex)
                        {
                            // Only TrendyolHata is caught here, so any other exception from the
                            // accept calls leaves Sonra. Stamping sonDeneme holds the next attempt
                            // off for 60 s.
                            lock (_kilit)
                            {
                                r["hata"] = "Otomatik kabul edilemedi: " + ex.Message;
                                r["sonDeneme"] = J.NowMs(); _kirli = true;
                            }
                        }
                    }
                }
            }
            // Yansit runs only for positive ticket ids, not for -3.
            if (tid > 0) Yansit(m, r);
        }

        private static void CekYsMg(TrendyolMagaza m)
        {
            var mg = MagazaVeri(m.Id);
            // This is true until the store has finished one pull (sonMs is not positive). IsleYsMg
            // uses it to skip old "mg" orders.
            bool ilk = J.NumOr(J.Get(mg, "sonMs"), 0) <= 0;
            var liste = YsMigros.Cek(m);
            foreach (var ham in liste)
            {
                Tuple<Dictionary<string, object>, Dictionary<string, object>> cv = null;
                try
                {
                    // cv is assigned before processing, so the catch can tell a conversion failure
                    // (cv null, key "?") from a later one.
                    cv = YsMigros.Cevir(m, ham);
                    IsleYsMg(m, cv.Item1, cv.Item2, ilk);
                }
                catch (Exception ex)
                {
                    string key = cv != null ? J.S(cv.Item1, "kod") : "?";
                    LogBir("p|" + m.Id + "|" + key, "[online] " + m.Ad + " sipariş " + key + ": " + ex.Message);
                    bool kaydedildi = false;
                    // If the order already sits in the map, the insert worked and a later step
                    // failed, so nothing is dumped. Only orders that were never stored go to the
                    // recovery file.
                    if (cv != null) lock (_kilit) { kaydedildi = J.Get(Siparisler(), m.MagazaId + "|" + J.S(cv.Item1, "paket")) != null; }
                    if (!kaydedildi) Kurtar(m, ham, ex.Message);
                }
            }
            // sonMs is stamped after the loop even when orders failed, so ilk turns false after
            // the first completed pull.
            lock (_kilit) { mg["sonMs"] = J.NowMs(); _kirli = true; }
        }

        /// <summary>
        /// Appends one entry to logs/online-kurtarma.txt: a timestamp, the store name and the
        /// error, then the serialized raw order and a blank line. Any exception is swallowed so the
        /// fetch loop keeps going.
        /// </summary>
        private static void Kurtar(TrendyolMagaza m, Dictionary<string, object> x, string hata)
        {
            try
            {
                string yol = Path.Combine(App.Veri, "logs", "online-kurtarma.txt");
                string blok = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv) + " " + m.Ad + " (" + hata + ")";
                string govde = J.Str(x) + "\r\n\r\n";
                File.AppendAllText(yol, blok + "\r\n" + govde, Encoding.UTF8);
                Alfa.Log.Write("[online] " + m.Ad + ": kaydedilemeyen sipariş logs\\online-kurtarma.txt'ye yazıldı");
            }
            catch { }
        }

        private static void IsleYsMg(TrendyolMagaza m, Dictionary<string, object> a, Dictionary<string, object> p, bool ilk)
        {
            string k = J.S(a, "paket");
            // An order without "uzak" throws, and CekYsMg then logs it and may write it to the
            // recovery file.
            if (J.S(a, "uzak").Length == 0) throw new Exception("Sipariş numarası yok.");
            string key = m.MagazaId + "|" + k;
            bool iptal = J.IsTrue(a, "iptal");
            Dictionary<string, object> r;
            lock (_kilit)
            {
                // The lookup and the insert happen in one hold of _kilit, so a key is checked and
                // added without another thread in between.
                r = J.D(J.Get(Siparisler(), key));
                if (r == null)
                {
                    string dr = iptal ? "Cancelled" : "Created";
                    long tid = iptal ? -1 : 0;
                    long olus = (long)J.NumOr(J.Get(a, "olusmaMs"), 0);
                    long son = (long)J.NumOr(J.Get(a, "sonKabulMs"), 0);
                    long simdi = J.NowMs();
                    // A "ys" order more than 60 s past its acceptance deadline is stored as
                    // Expired with tid -1. For example, son = 1,000,000 and now = 1,070,000 gives
                    // 1,060,000 < 1,070,000, so the order is Expired.
                    if (!iptal && m.Platform == "ys" && son > 0 && son + 60000 < simdi)
                    {
                        dr = "Expired"; tid = -1;
                    }
                    if (!iptal && m.Platform == "mg")
                    {
                        // On a store's first pull, an "mg" order created more than 1,800,000 ms
                        // (30 min) ago stays Created but gets tid -1, so no ticket is opened for
                        // it.
                        if (ilk && olus > 0 && olus + 1800000 < simdi) tid = -1;
                    }
                    a["magaza"] = m.MagazaId;
                    a["durum"] = dr; a["ticketId"] = tid; a["ham"] = J.Str(p);
                    // A missing creation time, or one more than an hour ahead, is replaced with
                    // the current time.
                    if (olus <= 0 || olus > simdi + 3600000) a["olusmaMs"] = simdi;
                    // The input-only flags are removed, so the stored record carries only durum
                    // and ticketId.
                    a.Remove("iptal"); a.Remove("sonKabulMs");
                    Siparisler()[key] = a; r = a; _kirli = true;
                    if (dr == "Expired")
                        Alfa.Log.Write("[online] " + m.Ad + " " + J.S(a, "kod") + ": kabul süresi geçmiş sipariş geldi, adisyona alınmadı");
                }
                else if (iptal && !Son(J.S(r, "durum")))
                {
                    // An existing order that has not reached a final status is cancelled, and its
                    // ticketId is left unchanged.
                    r["durum"] = "Cancelled"; r["ham"] = J.Str(p); _kirli = true;
                }
            }
            // Sonra runs outside the lock for new and existing orders alike, so pending tickets
            // and accepts are retried on every pull.
            Sonra(m, r, p, key);
        }

        private static bool OtoKabulAcik(TrendyolMagaza m)
        {
            Dictionary<string, object> s;
            lock (_kilit) { s = MagazaVeri(m.Id); }
            var o = J.Get(s, "oto");
            // A bool "oto" override in the store data wins, and otherwise the store's configured
            // OtoKabul applies.
            return o is bool ? (bool)o : m.OtoKabul;
        }

        // id boşsa tüm aktif mağazalar, doluysa yalnız o mağaza.
        public static Dictionary<string, object> MagazaOto(string id, bool acik)
        {
            List<TrendyolMagaza> ml;
            // An empty id selects every active store, and inactive stores are never selected.
            lock (_kilit) { ml = _magazalar.Where(m => m.Aktif && (string.IsNullOrEmpty(id) || m.Id == id)).ToList(); }
            if (ml.Count == 0) throw new Exception("Mağaza bulunamadı.");
            lock (_kilit)
            {
                foreach (var m in ml) MagazaVeri(m.Id)["oto"] = acik;
                _kirli = true;
            }
            Kaydet();
            _uyan.Set();
            return J.Obj("ok", true, "magazalar", Magazalar());
        }

        // Yoğun mod: mağaza kapanır, süre bitince biz açarız.
        private static void CalismaYaz(TrendyolMagaza m, string mod, int dakika)
        {
            // Every mode other than "acik" writes CLOSED, so "yogun" and "kapali" both close the
            // store.
            string st = mod == "acik" ? "OPEN" : "CLOSED";
            // The platform call comes first, so if it throws the local state is left untouched.
            if (m.Platform == "ty") TrendyolApi.Calisma(m, st);
            else YsMigros.CalismaYaz(m, st, mod == "yogun");
            // Busy mode lasts at least 5 minutes: dakika 2 gives now + 300,000 ms. The other modes
            // clear the end time to 0.
            long bitis = mod == "yogun" ? J.NowMs() + Math.Max(5, dakika) * 60000L : 0;
            Dictionary<string, object> s;
            lock (_kilit)
            {
                s = MagazaVeri(m.Id);
                s["calisma"] = st; s["yogun"] = mod == "yogun"; s["kapaliBitis"] = bitis;
                s["calismaZaman"] = J.NowMs(); s["calismaHata"] = ""; _kirli = true;
            }
        }

        // Yoğunluk süresi dolunca mağazayı biz açarız; durum platformdan en çok dakikada bir okunur.
        private static void CalismaDongu(List<TrendyolMagaza> ml)
        {
            long simdi = J.NowMs();
            foreach (var m in ml)
            {
                long bitis;
                lock (_kilit) { bitis = (long)J.NumOr(J.Get(MagazaVeri(m.Id), "kapaliBitis"), 0); }
                if (bitis > 0 && simdi >= bitis)
                {
                    string ck = "ac|" + m.Id;
                    // Reopen attempts happen at most once every 30 s per store. The time is
                    // recorded before the try, so failed attempts wait as well.
                    if (_calOku.TryGetValue(ck, out var son) && (DateTime.UtcNow - son).TotalSeconds < 30) continue;
                    _calOku[ck] = DateTime.UtcNow;
                    try { CalismaYaz(m, "acik", 0); Alfa.Log.Write("[online] " + m.Ad + ": yoğunluk süresi bitti, mağaza açıldı");
                        Bulut.Olay("bilgi", PlatformAd(m.Platform) + " " + m.Ad + ": yoğunluk bitti, mağaza açıldı"); }
                    catch (Exception ex)
                    {
                        // kapaliBitis stays set, so the next loop retries the reopen once the 30 s
                        // have passed.
                        lock (_kilit) { MagazaVeri(m.Id)["calismaHata"] = "Süre bitti ama açılamadı (yeniden denenecek): " + ex.Message; _kirli = true; }
                        LogBir(ck, "[online] " + m.Ad + ": yoğunluk bitti ama açılamadı: " + ex.Message);
                    }
                }
            }
            // "ty" stores are grouped by seller id, environment and API key, and each group's
            // restaurant list is read at most once a minute.
            foreach (var grup in ml.Where(m => m.Platform == "ty").GroupBy(m => m.SaticiId + "|" + m.Ortam + "|" + m.ApiKey))
            {
                string ck = "cal|" + grup.Key;
                if (_calOku.TryGetValue(ck, out var son) && (DateTime.UtcNow - son).TotalSeconds < 60) continue;
                _calOku[ck] = DateTime.UtcNow;
                try
                {
                    // Bir satıcı anahtarıyla birden çok mağaza olabilir; restoranlar bir kez okunur.
                    var hepsi = TrendyolApi.Restoranlar(grup.First());
                    // Rows without an id are dropped, and for a duplicate id the first row's
                    // status wins, uppercased.
                    var ozet = hepsi.Where(r => J.S(r, "id").Length > 0)
                        .GroupBy(r => J.S(r, "id"))
                        .ToDictionary(x => x.Key, x => J.S(x.First(), "workingStatus").ToUpperInvariant());
                    foreach (var m in grup)
                    {
                        string st;
                        // A store missing from the list or with an empty status is left as it was.
                        if (ozet.TryGetValue(m.MagazaId, out st) && st.Length > 0) CalismaOkundu(m, st);
                    }
                }
                catch (Exception ex) { LogBir(ck, "[online] Trendyol mağaza durumu okunamadı: " + ex.Message); }
            }
            foreach (var m in ml.Where(m => m.Platform != "ty"))
            {
                string ck = "cal|" + m.Id;
                DateTime son;
                // Stores on other platforms are read one by one, each at most once a minute.
                if (_calOku.TryGetValue(ck, out son) && (DateTime.UtcNow - son).TotalSeconds < 60) continue;
                _calOku[ck] = DateTime.UtcNow;
                try
                {
                    string st = YsMigros.CalismaOku(m);
                    if (st.Length > 0) CalismaOkundu(m, st);
                }
                catch (Exception ex) { LogBir(ck, "[online] " + m.Ad + ": mağaza durumu okunamadı: " + ex.Message); }
            }
        }

        // Platformdan okunan durumu kaydeder; açık okunursa yoğunluk biter.
        private static void CalismaOkundu(TrendyolMagaza m, string st)
        {
            Dictionary<string, object> s0;
            lock (_kilit)
            {
                s0 = MagazaVeri(m.Id);
                // _kirli is set only when the status changes, and calismaOkuma is rewritten on
                // every read.
                if (J.S(s0, "calisma") != st) { s0["calisma"] = st; _kirli = true; }
                // Reading OPEN ends busy mode even before the end time is reached.
                if (st == "OPEN" && (J.IsTrue(s0, "yogun") || J.NumOr(J.Get(s0, "kapaliBitis"), 0) > 0))
                { s0["yogun"] = false; s0["kapaliBitis"] = 0L; _kirli = true; }
                s0["calismaOkuma"] = J.NowMs();
            }
        }

        private static int BekleyenSayi(string magazaId)
        {
            // Counts the orders that still await manual acceptance: Created, not accepted and not
            // flagged "deneme".
            lock (_kilit) { return Siparisler().Values.Select(J.D).Count(r => r != null && J.S(r, "magaza") == magazaId && J.S(r, "durum") == "Created" && !J.IsTrue(r, "kabul") && !J.IsTrue(r, "deneme")); }
        }

        public static List<object> Magazalar()
        {
            List<TrendyolMagaza> ml;
            // When _calis is false the list is empty.
            lock (_kilit) { ml = _calis ? new List<TrendyolMagaza>(_magazalar) : new List<TrendyolMagaza>(); }
            var l = new List<object>();
            long simdi = J.NowMs();
            foreach (var m in ml)
            {
                Dictionary<string, object> s;
                // The store data is copied under the lock, so the reads below work on the copy.
                lock (_kilit) { s = new Dictionary<string, object>(MagazaVeri(m.Id)); }
                string hata;
                lock (_magazaHata) { _magazaHata.TryGetValue(m.Id, out hata); }
                string cal = J.S(s, "calisma");
                long bit = (long)J.NumOr(J.Get(s, "kapaliBitis"), 0);
                // OPEN gives "acik". CLOSED gives "yogun" with a future end time or the yogun
                // flag, and "kapali" otherwise. Any other status gives "". For example, CLOSED
                // with an end time at now + 600,000 ms gives "yogun".
                string mod = cal == "OPEN" ? "acik" : cal == "CLOSED" ? (bit > simdi || J.IsTrue(s, "yogun") ? "yogun" : "kapali") : "";
                l.Add(J.Obj("id", m.Id, "platform", m.Platform, "platformAd", PlatformAd(m.Platform), "ad", m.Ad, "aktif", m.Aktif,
                    "mod", mod, "kapaliBitis", bit > 0 ? bit : (object)null,
                    "oto", OtoKabulAcik(m), "bekleyen", BekleyenSayi(m.MagazaId),
                    "hata", J.S(s, "calismaHata").Length > 0 ? J.S(s, "calismaHata") : (hata ?? "")));
            }
            return l;
        }

        // mod: "acik" / "yogun" (dakika kadar kapalı, sonra biz açarız) / "kapali" (kapalı kalır).
        public static Dictionary<string, object> MagazaCalisma(string id, string mod, int dakika)
        {
            if (mod != "acik" && mod != "yogun" && mod != "kapali") throw new Exception("Geçersiz seçim.");
            if (!_calis) throw new Exception("Online Siparişler modülü kapalı.");
            List<TrendyolMagaza> ml;
            lock (_kilit) { ml = _magazalar.Where(m => m.Aktif && (string.IsNullOrEmpty(id) || m.Id == id)).ToList(); }
            if (ml.Count == 0) throw new Exception("Mağaza bulunamadı.");
            // Busy minutes outside 5–240 become 30. For example, 300 becomes 30 and so does 3.
            if (mod == "yogun" && (dakika < 5 || dakika > 240)) dakika = 30;
            var hata = new List<object>(); int ok = 0;
            foreach (var m in ml)
            {
                // Each store is tried on its own, so one failure does not stop the others.
                try { CalismaYaz(m, mod, dakika); ok++; }
                catch (Exception ex)
                {
                    hata.Add(J.Obj("magaza", PlatformAd(m.Platform) + " " + m.Ad, "hata", ex.Message));
                    lock (_kilit) { MagazaVeri(m.Id)["calismaHata"] = ex.Message; _kirli = true; }
                }
            }
            // Kaydet runs even when every store failed, so the calismaHata entries are saved too.
            Kaydet();
            string h = mod == "acik" ? "açıldı" : mod == "yogun" ? dakika + " dk yoğun (siparişe kapalı)" : "kapatıldı";
            string ad = string.Join(", ", ml.Select(m => PlatformAd(m.Platform) + " " + m.Ad));
            if (ok > 0)
            {
                Alfa.Log.Write("[online] mağaza " + h + ": " + ad);
                Bulut.Olay("bilgi", "Mağaza " + h + ": " + ad);
            }
            // Only when every store failed does it throw, with the first error. A partial failure
            // returns ok false along with the error list.
            if (ok == 0) throw new Exception(J.S(J.DD(hata[0]), "magaza") + ": " + J.S(J.DD(hata[0]), "hata"));
            return J.Obj("ok", hata.Count == 0, "hatalar", hata, "magazalar", Magazalar());
        }

        static bool Dolu(string v)
        {
            v = (v ?? "").Trim();
            // A value counts as filled when it is non-blank, matches no Yer entry
            // case-insensitively, and does not end with "TGO Yemek".
            return v.Length > 0 && !Yer.Any(y => v.Equals(y, StringComparison.OrdinalIgnoreCase))
                && !v.EndsWith("TGO Yemek", StringComparison.OrdinalIgnoreCase);
        }

        // On haneli numarayı 0xxx xxx xx xx biçimine getirir; tanınmazsa olduğu gibi döner.
        static string Tel(string p)
        {
            string d = new string((p ?? "").Where(char.IsDigit).ToArray());
            // For example, "+90 532 123 45 67" gives the digits 905321234567 (12 of them). That
            // becomes 5321234567 and then "0532 123 45 67".
            if (d.StartsWith("90") && d.Length == 12) d = d.Substring(2);
            if (d.Length == 11 && d.StartsWith("0")) d = d.Substring(1);
            if (d.Length == 10) return "0" + d.Substring(0, 3) + " " + d.Substring(3, 3) + " " + d.Substring(6, 2) + " " + d.Substring(8, 2);
            return (p ?? "").Trim();
        }

        static string OdemeTuru(Dictionary<string, object> p, string teslimat)
        {
            var pay = J.DD(J.Get(p, "payment"));
            string tip = J.S(pay, "paymentType").ToUpperInvariant();
            // Anything other than pay-on-delivery, and any delivery by the platform itself, counts
            // as "online".
            if (!tip.Contains("ON_DELIVERY") || teslimat == "trendyol") return "online";
            // The check runs on the uppercased serialized payment details, and the first match
            // wins. The generic card word is tested after the brand names, and unmatched text
            // falls through to "Nakit".
            string metin = (J.Str(J.Get(pay, "onDelivery")) + " " + J.Str(J.Get(pay, "mealCard"))).ToUpperInvariant();
            if (Regex.IsMatch(metin, "SODEXO|PLUXEE")) return "Sodexo";
            if (metin.Contains("MULTINET")) return "Multinet";
            if (metin.Contains("EDENRED")) return "Ticket Restaurant";
            if (metin.Contains("SETCARD")) return "Setcard";
            if (metin.Contains("METROPOL")) return "Metropol";
            if (Regex.IsMatch(metin, "TOKENFLEX|PAYEKART|IWALLET")) return "Yemek Kartı";
            if (Regex.IsMatch(metin, "\\bCARD\\b")) return "Kredi Kartı";
            return "Nakit";
        }
    }
}
