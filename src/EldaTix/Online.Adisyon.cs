/*
 * Creates and advances register tickets for online delivery orders held in the shared order store.
 * OtoIlerlet moves accepted orders to later statuses once configured minutes pass, and records
 * send failures on the order. AdisyonAc builds a register ticket through one terminal session:
 * customer card, order lines, delivery fee, discount, tags and note. It then re-reads the ticket
 * id by its package tag. KayipBagla links orders whose ticketId is -2 once a matching ticket
 * appears, and AdisyonBul does the tag search behind both. Order records are edited under _kilit
 * and flagged through _kirli, and terminal work is serialized under _terminal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alfa;

namespace EldaTix
{
    public static partial class Online
    {
        static void OtoIlerlet(List<TrendyolMagaza> ml)
        {
            // Both delays are in minutes; if neither is positive, automatic advancing is off and
            // the method returns before touching any order.
            var ayar = Cfg.Read();
            long yolaDk = (long)J.NumOr(J.Get(ayar, "otoYolaDk"), 0);
            var teslimDk = (long)J.NumOr(J.Get(ayar, "otoTeslimDk"), 0);
            if (yolaDk <= 0 && teslimDk <= 0) return;
            long simdi = J.NowMs();
            List<Dictionary<string, object>> adaylar;
            // Candidates are snapshotted under the lock so the slower remote calls below run
            // without holding it. Only accepted, non-halted orders count, and only when their
            // status is not final and has a sequence number of at least 1.
            lock (_kilit) adaylar = Siparisler().Values.Select(J.D)
                .Where(r => r != null && !J.IsTrue(r, "dur") && J.IsTrue(r, "kabul") && !Son(J.S(r, "durum")) && SiraNo(J.S(r, "durum")) >= 1).ToList();
            foreach (var r in adaylar)
            {
                // An order whose last attempt failed is retried no sooner than 120000 ms (two
                // minutes) later.
                if (simdi - (long)J.NumOr(J.Get(r, "sonDeneme"), 0) < 120000L) continue;
                // The clock starts at acceptance time, falls back to creation time, then to now;
                // with now, no delay can have passed yet.
                long kabulMs = (long)J.NumOr(J.Get(r, "kabulMs"), J.NumOr(J.Get(r, "olusmaMs"), simdi));
                string teslimat = J.S(r, "teslimat"), durum = J.S(r, "durum");
                string hedef = null;
                // With otoYolaDk=20 and otoTeslimDk=15, a restaurant-delivered order accepted at T
                // becomes Shipped at T+20 min. It becomes Delivered 15 min after yoldaMs, or after
                // T+20 when yoldaMs is absent.
                if (teslimat == "restoran")
                {
                    if (durum != "Shipped" && yolaDk > 0 && simdi - kabulMs >= yolaDk * 60000L) hedef = "Shipped";
                    else if (durum == "Shipped" && teslimDk > 0 && simdi - (long)J.NumOr(J.Get(r, "yoldaMs"), kabulMs + yolaDk * 60000L) >= teslimDk * 60000L) hedef = "Delivered";
                }
                else if (teslimat == "gelal")
                {
                    // Pickup orders skip the on-the-way step and go straight to Delivered after
                    // both delays combined, T+35 min in the example above.
                    if (teslimDk > 0 && simdi - kabulMs >= (yolaDk + teslimDk) * 60000L) hedef = "Delivered";
                }
                else if (durum == "Picking" && yolaDk > 0 && simdi - kabulMs >= yolaDk * 60000L) hedef = "Invoiced";
                // Only one step is sent per pass; a Shipped order reaches Delivered on a later
                // pass.
                if (hedef == null) continue;
                var m = ml.FirstOrDefault(x => x.MagazaId == J.S(r, "magaza"));
                // An order with no matching store is skipped unless it is flagged deneme, which
                // proceeds with a null store.
                if (m == null && !J.IsTrue(r, "deneme")) continue;
                try { Ilerlet(m, r, hedef); Log.Write("[online] " + J.S(r, "kod") + " otomatik: " + DurumTr(hedef)); }
                catch (TrendyolHata t)
                {
                    lock (_kilit)
                    {
                        r["hata"] = "Otomatik durum gönderilemedi: " + t.Message;
                        r["sonDeneme"] = J.NowMs();
                        // A non-temporary failure sets dur, which drops the order from future
                        // candidate lists. A temporary failure only updates sonDeneme, so the
                        // two-minute wait applies.
                        if (!t.Gecici) r["dur"] = true;
                        _kirli = true;
                    }
                }
            }
        }

        public static void YazdirildiIsaretle(string anahtar)
        {
            // The flag is set only once, and the store is marked dirty only when it actually
            // changes; unknown keys are ignored.
            lock (_kilit)
            {
                var r = J.D(J.Get(Siparisler(), anahtar));
                if (r != null && !J.IsTrue(r, "yazdirildi")) { r["yazdirildi"] = true; _kirli = true; }
            }
        }

        static long SabitUrun(string ad)
        {
            // Looks the product up by exact name first; it is created only when absent.
            var rows = Samba.Q("SELECT TOP 1 Id FROM MenuItems WHERE Name = " + Samba.Lit(ad));
            if (rows.Count > 0) return Db.I(rows[0][0]);
            // A missing product is created in group Online with a single Normal portion priced 0,
            // since the real price is sent on each order line.
            Samba.Gql("mutation m{x:addProduct(name:" + Samba.GS(ad) + ",groupCode:\"Online\",portions:[{name:\"Normal\",price:0}]){id}}");
            Samba.UrunBellegiYenile();
            // After creation the product cache is refreshed, the thread waits 1.5 s and _urunler
            // is cleared. The new row is then re-read; if it is still absent, an exception stops
            // the caller.
            Thread.Sleep(1500);
            _urunler = null;
            rows = Samba.Q("SELECT TOP 1 Id FROM MenuItems WHERE Name = " + Samba.Lit(ad));
            if (rows.Count == 0) throw new Exception("\"" + ad + "\" ürünü kasa programında açılamadı.");
            return Db.I(rows[0][0]);
        }

        static long YedekUrun()
        {
            return SabitUrun(YedekUrunAdi);
        }

        static string Ad(object o)
        {
            // Option entries may be plain values or objects; for objects the name field is used.
            var b = o as Dictionary<string, object>;
            return b == null ? J.S(o) : J.S(b, "name");
        }

        /// <summary>Modifier/ekstra seçenekleri — ürün eşleşse de dü eşleşmese
        /// de kaybolmasın diye ayrı bir satır/açıklama olarak saklanıyor.</summary>
        static List<string> Secenekler(Dictionary<string, object> x)
        {
            // Walks modifiers recursively, and each nested level prefixes its text with the parent
            // path. A modifier Menü holding İçecek yields "Menü", then "Menü › İçecek". An extra
            // Acı on Sos yields "Sos: + Acı". Entries with empty names are skipped.
            var l = new List<string>();
            Action<Dictionary<string, object>, string> gez = null;
            gez = delegate (Dictionary<string, object> u, string on)
            {
                foreach (var d in J.LL(J.Get(u, "modifierProducts")).Select(J.DD))
                {
                    string ad = J.S(d, "name");
                    if (ad.Length == 0) continue;
                    l.Add(on + ad);
                    foreach (var ex in J.LL(J.Get(d, "extraIngredients")))
                        if (Ad(ex).Length > 0) l.Add(on + ad + ": + " + Ad(ex));
                    foreach (var rm in J.LL(J.Get(d, "removedIngredients")))
                        if (Ad(rm).Length > 0) l.Add(on + ad + ": istemiyor " + Ad(rm));
                    gez(d, on + ad + " › ");
                }
            };
            gez(x, "");
            // Line-level extras, removals and free option texts follow the modifier entries, in
            // that order.
            foreach (var e in J.LL(J.Get(x, "extraIngredients"))) if (Ad(e).Length > 0) l.Add("+ " + Ad(e));
            foreach (var rm in J.LL(J.Get(x, "removedIngredients"))) if (Ad(rm).Length > 0) l.Add("İstemiyor: " + Ad(rm));
            foreach (var s in J.LL(J.Get(x, "secenekMetin"))) if (Ad(s).Length > 0) l.Add(Ad(s));
            return l;
        }

        static string LikeEsc(string s)
        {
            // The bracket is escaped first so the brackets added for % and _ are not escaped
            // again. For example, "5%_x" becomes "5[%][_]x", which matches those characters
            // literally in a LIKE pattern.
            return (s ?? "").Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }

        static long AdisyonBul(string anahtar)
        {
            // Matches the key as a quoted value inside the ticket tags, among tickets from the
            // last four days, and takes the newest match; 0 means none.
            var rows = Samba.Q("SELECT TOP 1 Id FROM Tickets WHERE Date > DATEADD(day, -4, GETDATE()) AND TicketTags LIKE " + Samba.Lit("%\"" + LikeEsc(anahtar) + "\"%") + " ORDER BY Id DESC");
            // Keys longer than 60 characters get a second search on their first 60 characters when
            // the full key finds nothing.
            if (rows.Count == 0 && anahtar.Length > 60)
                rows = Samba.Q("SELECT TOP 1 Id FROM Tickets WHERE Date > DATEADD(day, -4, GETDATE()) AND TicketTags LIKE " + Samba.Lit("%\"" + LikeEsc(anahtar.Substring(0, 60)) + "\"%") + " ORDER BY Id DESC");
            return rows.Count > 0 ? Db.I(rows[0][0]) : 0;
        }

        /// <summary>"kaydedilemedi" ile tutulan kayıtların gerçekten kasada
        /// adisyon açıldığı sonradan anlaşılırsa (geçici bir sonuç okuma
        /// sorunu, çoğunlukla) otomatik bağlansın — operatör ayrıca
        /// uğraşmak zorunda kalmasın.</summary>
        static void KayipBagla()
        {
            var c = DateTime.UtcNow - _kayipZaman;
            // Runs at most once every 60 seconds however often it is called; the timestamp is
            // updated before the searches, so a slow pass still counts.
            if (c.TotalSeconds < 60) return;
            _kayipZaman = DateTime.UtcNow;

            List<Dictionary<string, object>> gri;
            // Only records whose ticketId is -2 are examined, and the database search runs outside
            // the lock.
            lock (_kilit) gri = Siparisler().Values.Select(J.D).Where(r => r != null && (long)J.NumOr(J.Get(r, "ticketId"), 0) == -2).ToList();
            foreach (var r in gri)
            {
                long id = AdisyonBul(Etiket(r));
                if (id <= 0) continue;
                var no = AdisyonNo(id);
                // Linking clears the error text, so the order no longer shows as unsaved.
                lock (_kilit) { r["ticketId"] = id; r["ticketNo"] = no; r["hata"] = ""; _kirli = true; }
                Log.Write("[online] " + J.S(r, "kod") + " kasadaki adisyon #" + no + " ile bağlandı");
            }
        }

        /// <summary>Adisyonu kasa programında bir terminal üzerinden açar;
        /// kasadaki adisyonun Id'sini ve numarasını döner.</summary>
        static Tuple<long, string> AdisyonAc(TrendyolMagaza m, Dictionary<string, object> r, Dictionary<string, object> p)
        {
            // Returns id -3 with an empty number when KasaYok is set, without contacting the
            // register.
            if (KasaYok) return Tuple.Create(-3L, "");
            string paketEtiketi = Etiket(r);
            // An existing ticket carrying this package tag is reused, so repeated calls do not
            // open a second ticket for the same order.
            long bulunan = AdisyonBul(paketEtiketi);
            if (bulunan > 0) return Tuple.Create(bulunan, AdisyonNo(bulunan));
            // The register must have an open business day before any ticket is created.
            if (!Samba.GunAcik()) throw new Exception("Kasa programında gün başı yapılmamış; gün başı yapılınca sipariş adisyona alınır.");
            var ayar = Ayar();
            string sv = Kanal(J.S(r, "uygulama"));
            string kod = J.S(r, "kod"), tip = J.S(r, "teslimat");
            var kalan = new List<string>();
            // Only one thread at a time registers and uses a terminal here; the terminal is always
            // unregistered in the finally block.
            lock (_terminal)
            {
                var o = Samba.Gql("mutation m{id:registerTerminal(user:" + Samba.GS(ayar.Kullanici) + ",ticketType:" + Samba.GS(ayar.Tip) + ",terminal:" + Samba.GS(ayar.Terminal) + ",department:" + Samba.GS(ayar.Departman) + ")}");
                string terminalId = J.S(o, "id");
                if (terminalId.Length == 0) throw new Exception("Kasa programında terminal açılamadı.");
                try
                {
                    Samba.Gql("mutation m{x:createTerminalTicket(terminalId:" + Samba.GS(terminalId) + "){id}}");
                    if (ayar.MusteriKarti && ayar.MusteriTipi.Length > 0)
                    {
                        string kisa = sv == "GetirYemek" ? "GY" : sv == "Yemeksepeti" ? "YS" : sv == "Migros" ? "MG" : "TY";
                        // The customer name carries a short channel code and the order code,
                        // clipped to 90 characters, for example "Ali (YS 123)".
                        string ad = J.Clip((J.S(r, "musteri").Length > 0 ? J.S(r, "musteri") : sv + " müşterisi") + " (" + kisa + " " + kod + ")", 90);
                        var alan = new List<string>();
                        // Each value goes to the first of its candidate field names that the
                        // configured customer type has; empty values and unknown fields are left
                        // out.
                        Action<string[], string> gir = delegate (string[] adlar, string deger)
                        {
                            if (string.IsNullOrEmpty(deger)) return;
                            var hedef = adlar.FirstOrDefault(a => ayar.MusteriAlanlari.Contains(a));
                            if (hedef != null) alan.Add("{name:" + Samba.GS(hedef) + ",value:" + Samba.GS(deger) + "}");
                        };
                        gir(new[] { "Telefon", "Tel", "Phone", "Cep" }, J.S(r, "telefon") + (J.S(r, "pin").Length > 0 ? " / kod " + J.S(r, "pin") : ""));
                        gir(new[] { "Adres", "Address" }, J.S(r, "adres"));
                        gir(new[] { "Adres Tarifi", "Tarif", "Adres Açıklama" }, J.S(r, "tarif"));
                        gir(new[] { "Konum", "Location" }, J.S(r, "konum"));
                        try { Samba.Gql("mutation m{x:addEntity(entity:{entityType:" + Samba.GS(ayar.MusteriTipi) + ",name:" + Samba.GS(ad) + ",customData:[" + string.Join(",", alan) + "]}){id}}"); }
                        catch (Exception en) { if (en.Message.IndexOf("exist", StringComparison.OrdinalIgnoreCase) < 0 && en.Message.IndexOf("mevcut", StringComparison.OrdinalIgnoreCase) < 0) Log.Write("[online] müşteri kartı açılamadı: " + en.Message); }
                        try { Samba.Gql("mutation m{x:changeEntityOfTerminalTicket(terminalId:" + Samba.GS(terminalId) + ",type:" + Samba.GS(ayar.MusteriTipi) + ",name:" + Samba.GS(ad) + "){id}}"); }
                        catch (Exception en) { Log.Write("[online] müşteri adisyona bağlanamadı: " + en.Message); }
                    }
                    int sayi = 0;
                    double ara = 0;
                    foreach (var x in J.LL(J.Get(p, "lines")).Select(J.DD))
                    {
                        var ic = J.LL(J.Get(x, "items")).Select(J.DD).ToList();
                        // With item entries present, the quantity is the count of non-cancelled
                        // items, so 3 items with 1 cancelled gives 2, and all cancelled gives 0
                        // and skips the line. Without items, the quantity is at least 1.
                        double mk = ic.Count == 0 ? Math.Max(1, J.NumOr(J.Get(x, "quantity"), 1)) : ic.Count(k0 => !J.IsTrue(k0, "isCancelled"));
                        if (mk <= 0) continue;
                        // Price falls back from unitSellingPrice to price, then to 0.
                        double bf = J.Num(x, "unitSellingPrice");
                        if (!J.Finite(bf)) bf = J.Num(x, "price");
                        if (!J.Finite(bf)) bf = 0;
                        string urunAd = J.S(x, "name"), urunProd = J.S(x, "productId");
                        // A line uses the mapped product, else an automatically created one.
                        // Failing both, it is recorded as unmatched and booked on the fallback
                        // product with an empty portion.
                        var eslesen = Eslestir(urunProd, urunAd) ?? OtomatikUrun(urunProd, urunAd, bf, m.Ad);
                        if (eslesen == null) EslesmeyenEkle(urunProd, urunAd, m.Ad, bf);
                        long pid = eslesen != null ? eslesen.Item1 : YedekUrun();
                        string portion = eslesen != null ? eslesen.Item2 : "";
                        string satirGql = "mutation m{x:addOrderToTerminalTicket(terminalId:" + Samba.GS(terminalId) + ",productId:" + pid + ",quantity:" + Samba.Num(mk) + ",enforceQuantity:true,price:" + Samba.Num(bf) + (portion.Length > 0 ? ",portion:" + Samba.GS(portion) : "") + "){orders{uid}}}";
                        Dictionary<string, object> eo;
                        try { eo = Samba.Gql(satirGql); }
                        catch (UrunYok)
                        {
                            // On a missing-product error the cache is refreshed and the same
                            // mutation is retried once after 1.2 s; if the refresh fails, the
                            // original error is rethrown.
                            if (!Samba.UrunBellegiYenile()) throw;
                            Thread.Sleep(1200);
                            eo = Samba.Gql(satirGql);
                        }
                        var uid = J.S(J.DD(J.LL(J.Get(J.DD(J.Get(eo, "x")), "orders")).LastOrDefault()), "uid");
                        sayi++;
                        // Each line total is rounded to cents before summing, so ara matches the
                        // per-line amounts the register shows.
                        ara += Math.Round(mk * bf, 2);
                        var sec = Secenekler(x);
                        var satirDuzen = new List<string>();
                        // Lines booked on the fallback product are renamed to the package's
                        // product name, clipped to 100 characters.
                        if (eslesen == null && urunAd.Length > 0) satirDuzen.Add("name:" + Samba.GS(J.Clip(urunAd, 100)));
                        // Options become order tags when a note group is configured; otherwise
                        // they go into the ticket note, as they also do if the line update fails.
                        if (sec.Count > 0 && ayar.NotGrubu.Length > 0) satirDuzen.Add("orderTags:[" + string.Join(",", sec.Select(s => "{tagName:" + Samba.GS(ayar.NotGrubu) + ",tag:" + Samba.GS(J.Clip(s, 60)) + "}")) + "]");
                        else if (sec.Count > 0) kalan.Add(J.Clip(urunAd, 60) + ": " + string.Join(", ", sec));
                        if (satirDuzen.Count > 0 && uid.Length > 0)
                        {
                            try { Samba.Gql("mutation m{x:updateOrderOfTerminalTicket(terminalId:" + Samba.GS(terminalId) + ",orderUid:" + Samba.GS(uid) + "," + string.Join(",", satirDuzen) + "){id}}"); }
                            catch (Exception en) { if (sec.Count > 0) kalan.Add(J.Clip(urunAd, 60) + ": " + string.Join(", ", sec)); Log.Write("[online] sipariş satırı düzenlenemedi: " + en.Message); }
                        }
                    }
                    if (sayi == 0) throw new Exception("Pakette ürün yok.");
                    double ucret = J.Num(r, "ucret"), genel = J.Num(r, "tutar");
                    // The delivery fee is tried first as the configured calculation and then as a
                    // fixed product line; if both fail, it is written into the note.
                    if (ucret > 0.004)
                    {
                        bool ok = false;
                        if (ayar.Teslimat.Length > 0)
                        {
                            try { Samba.Gql("mutation m{x:addCalculationToTerminalTicket(terminalId:" + Samba.GS(terminalId) + ",calculationName:" + Samba.GS(ayar.Teslimat) + ",amount:" + Samba.Num(ucret) + "){id}}"); ok = true; }
                            catch (Exception en) { Log.Write("[online] teslimat hesap satırı eklenemedi: " + en.Message); }
                        }
                        if (!ok)
                        {
                            try { Samba.Gql("mutation m{x:addOrderToTerminalTicket(terminalId:" + Samba.GS(terminalId) + ",productId:" + SabitUrun(TeslimatUrunAdi) + ",quantity:1,enforceQuantity:true,price:" + Samba.Num(ucret) + "){id}}"); ok = true; }
                            catch (Exception en) { Log.Write("[online] teslimat satırı eklenemedi: " + en.Message); }
                        }
                        if (!ok) kalan.Add("Teslimat ücreti: " + Para(ucret));
                    }
                    double fark = Math.Round(genel - ucret - ara, 2);
                    if (genel > 0 && fark < -0.009)
                    {
                        if (ayar.Iskonto.Length > 0)
                        {
                            try { Samba.Gql("mutation m{x:addCalculationToTerminalTicket(terminalId:" + Samba.GS(terminalId) + ",calculationName:" + Samba.GS(ayar.Iskonto) + ",amount:" + Samba.Num(-fark) + "){id}}"); }
                            catch (Exception en) { kalan.Add(sv + " indirimi: " + Para(-fark)); Log.Write("[online] indirim satırı eklenemedi: " + en.Message); }
                        }
                        else kalan.Add(sv + " indirimi: " + Para(-fark));
                    }
                    // The amount to collect always ends the note, followed by the payment type or
                    // an online-paid marker.
                    kalan.Add("Tahsil edilecek: " + Para(genel) + (J.S(r, "odeme") == "online" ? " (online ödendi)" : " (" + J.S(r, "odeme") + ")"));

                    var etiket = new List<string>();
                    Action<string, string, int> et = delegate (string ad, string v, int max)
                    {
                        // Line breaks are flattened to spaces before clipping each tag to its
                        // maximum length.
                        if (!string.IsNullOrEmpty(v)) etiket.Add("{tagName:" + Samba.GS(ad) + ",tag:" + Samba.GS(J.Clip(v.Replace("\r", " ").Replace("\n", " "), max)) + "}");
                    };
                    bool deneme = J.IsTrue(r, "deneme");
                    // Test orders put a warning first in the note and mark the source tag.
                    if (deneme) kalan.Insert(0, "*** DENEME SİPARİŞİ — " + sv + " tarafına gitmez, kasada iptal edebilirsiniz ***");
                    et("Kaynak", sv + (deneme ? " (deneme)" : ""), 30);
                    et("Sipariş Kodu", kod, 20);
                    et("Sipariş No", J.S(r, "no"), 30);
                    et("Teslimat", TeslimatTr(tip, sv), 30);
                    et("Ödeme", J.S(r, "odeme") == "online" ? (ayar.OdemeOnline.Length > 0 ? ayar.OdemeOnline : sv + " Online") : J.S(r, "odeme"), 40);
                    et("Müşteri", J.S(r, "musteri"), 60);
                    et("Telefon", J.S(r, "telefon"), 40);
                    et("Arama Kodu", J.S(r, "pin"), 20);
                    et("Adres", J.S(r, "adres") + (J.S(r, "tarif").Length > 0 ? " · Tarif: " + J.S(r, "tarif") : ""), 400);
                    if (m.Ad.Length > 0) et("Mağaza", m.Ad, 60);
                    // The package tag is what AdisyonBul searches for later, so it must be set on
                    // every ticket created here.
                    et("Online Paket", paketEtiketi, 200);

                    string ticketNote = J.Clip(sv.ToUpper(Tr) + " " + kod + " · " + TeslimatTr(tip, sv) + (J.S(r, "notu").Length > 0 ? " · " + J.S(r, "notu") : "") + (kalan.Count > 0 ? "\n" + string.Join("\n", kalan) : ""), 900);
                    Samba.Gql("mutation m{x:updateTerminalTicket(terminalId:" + Samba.GS(terminalId) + ",note:" + Samba.GS(ticketNote) + ",tags:[" + string.Join(",", etiket.ToArray()) + "],states:[{stateName:\"Kaynak\",state:" + Samba.GS(sv) + "}]){id}}");
                    var ko = Samba.Gql("mutation m{e:closeTerminalTicket(terminalId:" + Samba.GS(terminalId) + ")}");
                    // A non-empty error from closing means the register did not save the ticket,
                    // and the method throws.
                    if (J.S(ko, "e").Length > 0) throw new Exception("kasa programı adisyonu kaydetmedi: " + J.S(ko, "e"));
                }
                finally { try { Samba.Gql("mutation m{x:unregisterTerminal(terminalId:" + Samba.GS(terminalId) + ")}"); } catch { } }
            }
            // Kapanışın arka planda gerçekten işlenmesi birkaç saniye sürebiliyor;
            // adisyon hemen bulunamayabilir — birkaç kez, kısa aralıklarla oku.
            long yeni = 0;
            // Up to five searches run, with 800 ms between them, about 3.2 s of waiting in all. If
            // none finds the ticket, KaydedildiBulunamadi is thrown.
            for (int st = 0; st < 5 && yeni <= 0; st++) { if (st > 0) Thread.Sleep(800); yeni = AdisyonBul(paketEtiketi); }
            if (yeni <= 0) throw new KaydedildiBulunamadi();
            return Tuple.Create(yeni, AdisyonNo(yeni));
        }

        static string AdisyonNo(long id)
        {
            var rows = Samba.Q("SELECT COALESCE(TicketNumber, '') FROM Tickets WHERE Id = " + id);
            // Falls back to the numeric id, in invariant format, when the ticket number is empty
            // or the row is missing.
            return rows.Count > 0 && Samba.S(rows[0][0]).Length > 0 ? Samba.S(rows[0][0]) : id.ToString(Inv);
        }
    }
}
