/*
 * Serves the panel's order operations: the live order list, status actions, manual approval,
 * resending to the POS (kasa), printing, and creating test orders. Each method reads the shared
 * order store from Siparisler() and the store list _magazalar under _kilit, then works outside the
 * lock on platform and POS calls. Changes are written back under the lock with _kirli set, and
 * then Kaydet() runs. Islem hands "yeniden", "yazdir" and "onayla" to their own methods before it
 * looks anything up. Failures are thrown as exceptions whose Turkish messages go straight back to
 * the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alfa;

namespace EldaTix
{
    /// <summary>Panelin sipariş yönetim köprüsü + deneme siparişi.</summary>
    public static partial class Online
    {
        /// <summary>Panele gönderilen canlı liste — son gelenler önde (en fazla 300, son 3 gün).</summary>
        public static List<object> Liste()
        {
            // Both are declared outside the lock so the snapshot can be taken under _kilit while
            // the slower per-order formatting below runs after the lock is released.
            List<Dictionary<string, object>> k; Dictionary<string, string> mg;
            lock (_kilit)
            {
                // The cutoff is now minus three days, which is 259,200,000 ms.
                long sinir = J.NowMs() - 3L * 24 * 3600 * 1000;
                // Each stored record is copied into a new dictionary before _anahtar is added, so
                // the stored record never gets that key. Null entries survive the Select as null
                // and are dropped by the Where. A record with no olusmaMs counts as 0, so it falls
                // before the cutoff.
                k = Siparisler().Select(kv => { var r = J.D(kv.Value); if (r != null) { r = new Dictionary<string, object>(r); r["_anahtar"] = kv.Key; } return r; })
                    .Where(r => r != null && (long)J.NumOr(J.Get(r, "olusmaMs"), 0) >= sinir)
                    .OrderByDescending(r => J.NumOr(J.Get(r, "olusmaMs"), 0)).Take(300).ToList();
                // This builds a map from store id to name; GroupBy with First keeps the first name
                // when MagazaId repeats, where a plain ToDictionary would throw on the duplicate
                // key.
                mg = _magazalar.GroupBy(x => x.MagazaId).ToDictionary(g => g.Key, g => g.First().Ad);
            }
            var list = new List<object>();
            foreach (var o in k)
            {
                Dictionary<string, object> ham = null;
                // If the raw payload cannot be parsed, the exception is swallowed and ham stays
                // null.
                try { ham = J.ParseObj(J.S(o, "ham")); } catch { }
                var kalemler = new List<object>(); double araToplam = 0;
                foreach (var l in J.LL(J.Get(ham, "lines")).Select(J.DD))
                {
                    var items = J.LL(J.Get(l, "items")).Select(J.DD).ToList();
                    // When a line has per-unit items, the quantity is the count of non-cancelled
                    // ones: three items with one cancelled gives 2. When it has none, the quantity
                    // field is used with a floor of 1, so a quantity of 0 or a missing quantity
                    // gives 1.
                    double adet = items.Count == 0 ? Math.Max(1, J.NumOr(J.Get(l, "quantity"), 1))
                                                   : items.Count(k0 => !J.IsTrue(k0, "isCancelled"));
                    // The price falls back from unitSellingPrice to price, and then to 0 when
                    // neither is a finite number.
                    double fyt = J.Num(l, "unitSellingPrice"); if (!J.Finite(fyt)) fyt = J.Num(l, "price"); if (!J.Finite(fyt)) fyt = 0;
                    // The subtotal is rebuilt from the lines so the discount can be derived below.
                    araToplam += adet * fyt;
                    kalemler.Add(J.Obj("ad", J.S(l, "name"), "adet", adet, "fiyat", fyt,
                                       "secenekler", Secenekler(l).Cast<object>().ToList()));
                }
                double tutar = J.Num(o, "tutar"), ucret = J.Num(o, "ucret");
                // ms stays null when the store is unknown; the magaza field then shows "Deneme"
                // for test orders and is empty for all others.
                string ms; mg.TryGetValue(J.S(o, "magaza"), out ms);
                // The discount is subtotal minus (tutar − ucret), rounded to 2 places and floored
                // at 0. For example, lines totalling 150 with tutar 140 and ucret 10 give 150 −
                // 130 = 20; if tutar − ucret exceeds the subtotal, the discount is 0.
                list.Add(J.Obj(
                    "anahtar", J.S(o, "_anahtar"), "kanal", Kanal(J.S(o, "uygulama")),
                    "magaza", ms ?? (J.IsTrue(o, "deneme") ? "Deneme" : ""), "kod", J.S(o, "kod"), "no", J.S(o, "no"),
                    "musteri", J.S(o, "musteri"), "telefon", J.S(o, "telefon"), "pin", J.S(o, "pin"),
                    "adres", J.S(o, "adres"), "tarif", J.S(o, "tarif"), "konum", J.S(o, "konum"), "notu", J.S(o, "notu"),
                    "odeme", J.S(o, "odeme") == "online" ? "Online ödendi" : J.S(o, "odeme"),
                    "teslimat", J.S(o, "teslimat"), "teslimatTr", TeslimatTr(J.S(o, "teslimat"), Kanal(J.S(o, "uygulama"))),
                    "platform", Platform(o),
                    "durum", J.S(o, "durum"), "durumTr", DurumTr(J.S(o, "durum")),
                    "ticketId", (long)J.NumOr(J.Get(o, "ticketId"), 0), "ticketNo", J.S(o, "ticketNo"),
                    "tutar", tutar, "ucret", ucret, "indirim", Math.Max(0, Math.Round(araToplam - (tutar - ucret), 2)), "araToplam", Math.Round(araToplam, 2), "kalemler", kalemler,
                    "hata", J.S(o, "hata"), "deneme", J.IsTrue(o, "deneme"), "zaman", (long)J.NumOr(J.Get(o, "olusmaMs"), 0),
                    "iptalNeden", J.S(o, "iptalNeden"), "yazdirildi", J.IsTrue(o, "yazdirildi")));
            }
            return list;
        }

        /// <summary>Sipariş üzerinden durum işlemi (platformun yaptıranı + adisyona yansızı).</summary>
        public static Dictionary<string, object> Islem(string anahtar, string islem, int neden)
        {
            // These three return before the order lookup below, so neden is ignored for them.
            if (islem == "yeniden") return YenidenGonder(anahtar);
            if (islem == "yazdir") return Yazdir(anahtar);
            if (islem == "onayla") return Onayla(anahtar);
            Dictionary<string, object> o; List<TrendyolMagaza> magazalar;
            // A copy of the store list is taken under the lock so the search below needs no lock.
            lock (_kilit) { o = J.D(J.Get(Siparisler(), anahtar)); magazalar = _magazalar.ToList(); }
            if (o == null) throw new Exception("Sipariş bulunamadı.");
            string durum = J.S(o, "durum"), teslimat = J.S(o, "teslimat");
            bool deneme = J.IsTrue(o, "deneme");
            // An order in a terminal state according to Son cannot take any action.
            if (Son(durum)) throw new Exception("Sipariş " + DurumTr(durum).ToLower(Tr) + "; işlem yapılamaz.");
            var m = magazalar.FirstOrDefault(x => x.MagazaId == J.S(o, "magaza"));
            // Test orders pass this check without a store, so m may be null for them from here on.
            if (m == null && !deneme) throw new Exception("Siparişin mağazası panelde kapalı ya da silinmiş.");
            if (islem == "yolda" || islem == "teslim")
            {
                // With platform courier delivery, the platform reports on-the-way and delivered
                // itself, so both actions are refused.
                if (teslimat == "trendyol" || teslimat == "platform")
                {
                    string ds = Kanal(J.S(o, "uygulama"));
                    throw new Exception("Bu siparişi " + ds + " kuryesi götürür; yola çıktı / teslim bilgisini " + ds + " verir.");
                }
                // Pickup orders can only go straight to delivered.
                if (islem == "yolda" && teslimat == "gelal") throw new Exception("Gel-Al siparişi yola çıkmaz; müşteri gelip alınca \"Teslim edildi\" deyin.");
                // "yolda" maps to Shipped and "teslim" maps to Delivered.
                Ilerlet(m, o, islem == "yolda" ? "Shipped" : "Delivered");
            }
            else if (islem == "iptal")
            {
                // The platform comes from the store when it is found, otherwise from the order
                // itself.
                string pl = m != null ? m.Platform : Platform(o);
                bool ysMi = pl == "ys", mgMi = pl == "mg";
                // Yemeksepeti reasons are checked against YsMigros.YsNedenleri, and any platform
                // other than ys or mg is checked against TrendyolApi.IptalNedenleri; in both, the
                // first element of each entry is compared as an int. Migros orders skip reason
                // validation.
                if (ysMi && !YsMigros.YsNedenleri.Any(n => (int)n[0] == neden)) throw new Exception("İptal nedeni seçin.");
                if (!ysMi && !mgMi && !TrendyolApi.IptalNedenleri.Any(n => (int)n[0] == neden)) throw new Exception("İptal nedeni seçin.");
                // Test orders skip the platform call but still become UnSupplied locally.
                if (!deneme) IptalGonder(m, o, neden);
                // Local state changes only after IptalGonder returns, so a platform failure leaves
                // the order untouched.
                lock (_kilit) { o["durum"] = "UnSupplied"; o["hata"] = ""; _kirli = true; }
                // A failure to reflect the cancel on the POS ticket is only logged and does not
                // undo the cancel.
                try { Yansit(m, o); } catch (Exception e) { Log.Write("[online] iptal adisyona yazılamadı: " + e.Message); }
            }
            else throw new Exception("Bilinmeyen işlem.");
            // Persistence and the cloud event happen only after an action has succeeded.
            Kaydet();
            Bulut.Olay("bilgi", Kanal(J.S(o, "uygulama")) + " " + J.S(o, "kod") + ": " + DurumTr(J.S(o, "durum")) + (deneme ? " (deneme)" : ""));
            return J.Obj("ok", true, "durum", J.S(o, "durum"), "durumTr", DurumTr(J.S(o, "durum")));
        }

        /// <summary>Onay bekleyen siparişi elle onaylar: adisyon açılmadıysa açar, sonra kabulü platforma bildirir.</summary>
        public static Dictionary<string, object> Onayla(string anahtar)
        {
            Dictionary<string, object> o; List<TrendyolMagaza> magazalar;
            lock (_kilit) { o = J.D(J.Get(Siparisler(), anahtar)); magazalar = _magazalar.ToList(); }
            if (o == null) throw new Exception("Sipariş bulunamadı.");
            // Only orders still in Created can be approved, so a second approval is rejected.
            if (J.S(o, "durum") != "Created") throw new Exception("Sipariş zaten onaylandı ya da durumu değişti.");
            bool deneme = J.IsTrue(o, "deneme");
            var m = magazalar.FirstOrDefault(x => x.MagazaId == J.S(o, "magaza"));
            if (m == null && !deneme) throw new Exception("Siparişin mağazası panelde kapalı ya da silinmiş.");
            long tid = (long)J.NumOr(J.Get(o, "ticketId"), 0);
            // When no ticket is open yet, one is opened now; for a test order without a store, a
            // temporary store is built from the order's platform and store id.
            if (tid <= 0)
            {
                var t = AdisyonAc(m ?? new TrendyolMagaza { Platform = Platform(o), MagazaId = J.S(o, "magaza") }, o,
                                  J.ParseObj(J.S(o, "ham")));
                // The ticket is recorded before the platform is notified, so a retry after a
                // failed notification sees ticketId > 0 and does not open a second ticket.
                lock (_kilit) { o["ticketId"] = t.Item1; o["ticketNo"] = t.Item2; _kirli = true; }
            }
            // m is non-null here because of the check above; "ty" stores call TrendyolApi.Kabul
            // with the package id, and every other platform gets YsMigros.Bildir with Picking.
            if (!deneme)
            {
                // Trendyol'da hazırlık süresiyle gider.
                if (m.Platform == "ty") TrendyolApi.Kabul(m, J.S(o, "paket"), m.Hazirlik);
                else YsMigros.Bildir(m, o, "Picking");
            }
            // The order moves to Picking and is marked accepted only after the notification has
            // succeeded.
            lock (_kilit)
            {
                o["durum"] = "Picking";
                o["kabul"] = true; o["kabulMs"] = J.NowMs();
                o["hata"] = "";
                _kirli = true;
            }
            Kaydet();
            // The "kasaya düştü" part is left out of the event text when there is no POS.
            Bulut.Olay("bilgi", Kanal(J.S(o, "uygulama")) + " " + J.S(o, "kod") + " onaylandı → " + (KasaYok ? "" : "kasaya düştü + ") + "platforma bildirildi" + (deneme ? " (deneme)" : ""));
            return J.Obj("ok", true, "ticketNo", J.S(o, "ticketNo"), "durum", "Picking", "durumTr", DurumTr("Picking"));
        }

        /// <summary>Kasaya açılmamış siparişi kasada bulup bağlar ya da adisyonunu yeniden açar.</summary>
        public static Dictionary<string, object> YenidenGonder(string anahtar)
        {
            Dictionary<string, object> o; List<TrendyolMagaza> magazalar;
            lock (_kilit) { o = J.D(J.Get(Siparisler(), anahtar)); magazalar = _magazalar.ToList(); }
            if (o == null) throw new Exception("Sipariş bulunamadı.");
            // Resending needs a POS, so without one the action is refused outright.
            if (KasaYok) throw new Exception("Bu işletmede kasa programı yok (bayi panelinde \"Kasa programı yok\" işaretli).");
            // Any positive ticketId means the order is already on a ticket.
            if ((long)J.NumOr(J.Get(o, "ticketId"), 0) > 0)
                throw new Exception("Sipariş zaten kasada (adisyon #" + J.S(o, "ticketNo") + ").");
            // The POS is searched by the order's label first, so an existing ticket is reattached
            // instead of a duplicate being opened.
            long bulunan = AdisyonBul(Etiket(o));
            if (bulunan > 0) // kayıt kaybolmuş ama sipariş kasada bulundu
            {
                string no = AdisyonNo(bulunan);
                lock (_kilit) { o["ticketId"] = bulunan; o["ticketNo"] = no; o["hata"] = ""; _kirli = true; }
                Kaydet();
                return J.Obj("ok", true, "ticketNo", no, "bagliydi", true, "durum", J.S(o, "durum"), "durumTr", DurumTr(J.S(o, "durum")));
            }
            bool deneme = J.IsTrue(o, "deneme");
            // Terminal non-test orders must be entered by hand; test orders may still be reopened.
            if (Son(J.S(o, "durum")) && !deneme)
                throw new Exception("Sipariş " + DurumTr(J.S(o, "durum")).ToLower(Tr) + "; kasaya elle girin.");
            var m = magazalar.FirstOrDefault(x => x.MagazaId == J.S(o, "magaza"));
            if (m == null)
            {
                if (!deneme) throw new Exception("Siparişin mağazası panelde kapalı ya da silinmiş.");
                m = new TrendyolMagaza { Id = "deneme", Ad = "Deneme", MagazaId = J.S(o, "magaza"), SaticiId = "0" };
            }
            Tuple<long, string> t;
            try { t = AdisyonAc(m, o, J.ParseObj(J.S(o, "ham"))); }
            catch (KaydedildiBulunamadi e) // kasada muhtemelen var — iki adisyona yol açmasın diye "-2"; kasaya bakılıp elle bağlanacak.
            {
                // The error text is stored and the original exception is rethrown unchanged, so
                // callers still see its type.
                lock (_kilit) { o["ticketId"] = -2L; o["hata"] = e.Message; _kirli = true; }
                Kaydet();
                throw;
            }
            catch (Exception e) { lock (_kilit) { o["hata"] = "Adisyon açılamadı: " + e.Message; _kirli = true; } Kaydet(); throw new Exception("Kasaya gönderilemedi: " + e.Message); }
            // A successful open clears any earlier hata.
            lock (_kilit) { o["ticketId"] = t.Item1; o["ticketNo"] = t.Item2; o["hata"] = ""; _kirli = true; }
            Kaydet();
            Log.Write("[online] " + J.S(o, "kod") + " panelden yeniden gönderildi → adisyon #" + t.Item2);
            Bulut.Olay("siparis", Kanal(J.S(o, "uygulama")) + " " + J.S(o, "kod") + (deneme ? " (deneme)" : "") + " yeniden gönderildi → adisyon #" + t.Item2 + " · " + Para(J.Num(o, "tutar")));
            return J.Obj("ok", true, "ticketNo", t.Item2, "durum", J.S(o, "durum"), "durumTr", DurumTr(J.S(o, "durum")));
        }

        /// <summary>Kasaya açık siparişin adisyonunu kasa programının yazdırma işiyle basar.</summary>
        public static Dictionary<string, object> Yazdir(string anahtar)
        {
            Dictionary<string, object> o;
            lock (_kilit) { o = J.D(J.Get(Siparisler(), anahtar)); }
            if (o == null) throw new Exception("Sipariş bulunamadı.");
            long tid = (long)J.NumOr(J.Get(o, "ticketId"), 0);
            // The no-POS case is checked before the ticket id so it gets its own message.
            if (KasaYok) throw new Exception("Kasa programı yok — \"Fiş yazdır\" kullanın (otomatik fiş: ⚙ Ayarlar).");
            if (tid <= 0) throw new Exception("Sipariş kasada değil; önce \"Kasaya yeniden gönder\".");
            var a = Ayar();
            // A print job name from the settings is required to call executePrintJob.
            if (a.Yazdirma.Length == 0)
                throw new Exception("Kasa programında adisyon yazdırma işi bulunamadı (bayi panelinde \"Yazdırma işi\" adını yazın).");
            // This sends a GraphQL mutation that prints one copy of the ticket; each string goes
            // through Samba.GS, and the ticket id is formatted with the invariant culture.
            Samba.Gql("mutation m{x:executePrintJob(name:" + Samba.GS(a.Yazdirma) + ",ticketId:" + tid.ToString(Inv)
                + ",copies:1,user:" + Samba.GS(a.Kullanici) + ",terminal:" + Samba.GS(a.Terminal) + ",department:" + Samba.GS(a.Departman) + ",ticketType:" + Samba.GS(a.Tip) + "){name}}");
            Log.Write("[online] " + J.S(o, "kod") + " adisyon #" + J.S(o, "ticketNo") + " yazdırıldı (" + a.Yazdirma + ")");
            return J.Obj("ok", true, "yazici", a.Yazdirma, "durum", J.S(o, "durum"), "durumTr", DurumTr(J.S(o, "durum")));
        }

        /// <summary>Deneme siparişi: kasadan fiyatlı iki ürün okur (kasa programı yoksa sabit ürünler), aktif mağazanın
        /// platformu biçiminde sipariş oluşturur; otomatik kabulde adisyonu da açar, aksi halde onay bekler.</summary>
        public static Dictionary<string, object> TestSiparis(string magazaId = null)
        {
            // Kasadan ürünler: fiyatı olan ilk ikisi
            var urs = KasaYok
                ? new List<object[]>() { new object[] { "Deneme Lahmacun", 120d }, new object[] { "Deneme Ayran", 30d } }
                : Samba.Q("SELECT TOP 2 m.Name, COALESCE(pr.Price, 0) FROM ScreenMenuItems s INNER JOIN MenuItems m ON m.Id = s.MenuItemId INNER JOIN MenuItemPortions p ON p.MenuItemId = m.Id INNER JOIN MenuItemPrices pr ON pr.MenuItemPortionId = p.Id WHERE COALESCE(pr.PriceTag, '') = '' AND pr.Price > 0 AND COALESCE(m.GroupCode, '') <> 'Online' ORDER BY s.Id");
            // This can only happen in POS mode, because the fixed product list always has two
            // entries.
            if (urs.Count == 0) throw new Exception("Kasa programının menüsünde fiyatlı ürün bulunamadı.");
            TrendyolMagaza m;
            // An active store matching magazaId is preferred; when there is no match, the first
            // active store is used.
            lock (_kilit) m = _magazalar.FirstOrDefault(x => x.Aktif && (string.IsNullOrEmpty(magazaId) || x.Id == magazaId))
                              ?? _magazalar.FirstOrDefault(x => x.Aktif);
            if (m == null) // Mağaza bağlı değilse sahte kimlikle
                m = new TrendyolMagaza { Id = "deneme", Ad = "Deneme", MagazaId = "deneme", SaticiId = "0" };
            var plt = m.Platform; var ys = plt == "ys"; var mgm = plt == "mg";
            string uyg = ys ? "Yemeksepeti" : mgm ? "Migros" : "Trendyol", onek = ys ? "YS-" : mgm ? "MG-" : "";
            long now = J.NowMs();
            // The code is a platform letter plus the last five digits of the ms timestamp,
            // zero-padded: now ending in …0034567 gives "T34567" or "YS34567".
            string kod = (ys ? "YS" : mgm ? "MG" : "T") + (now % 100000).ToString("00000", Inv);
            var lines = new List<object>(); double toplam = 0; int sira = 0;
            foreach (var u in urs)
            {
                // The first product gets quantity 2 and the second gets 1, so the fixed products
                // total 120×2 + 30 = 270.
                double fy = Db.N(u[1]); int adet = sira == 0 ? 2 : 1; toplam += fy * adet;
                var items = new List<object>();
                // One packageItemId is created per unit, which Liste counts to get the quantity.
                for (int k = 0; k < adet; k++) items.Add(J.Obj("packageItemId", "test-" + now + "-" + sira + "-" + k));
                var l = J.Obj("name", Samba.S(u[0]), "productId", "", "unitSellingPrice", fy, "items", items);
                // The first line gets a removed ingredient so option handling is exercised.
                if (sira == 0) l["removedIngredients"] = new List<object> { J.Obj("name", "Soğan") };
                lines.Add(l); sira++;
            }
            string oid = onek + "TEST-" + now;
            var paket = J.Obj("id", oid, "storeId", m.MagazaId, "packageStatus", "Created", "orderCode", kod,
                "orderNumber", "TEST" + (now % 1000000), "packageCreationDate", now, "deliveryType", "STORE",
                "storePickupSelected", false, "customer", J.Obj("firstName", "DENEME", "lastName", "Müşteri"),
                "address", J.Obj("address1", "Deneme Mahallesi, Deneme Sokak No: 1", "floor", "1", "doorNumber", "1", "district", "Merkez", "addressDescription", "Deneme siparişidir", "phone", "05000000000"),
                "customerNote", "MimeroPOS test siparişi", "totalPrice", Math.Round(toplam, 2), "totalDeliveryPrice", 0,
                "payment", J.Obj("paymentType", "ONLINE"), "userInformation", J.Obj("appName", uyg), "lines", lines);
            // The auto-accept setting decides whether the test order starts in Picking with a
            // ticket or waits in Created for Onayla.
            bool oto = OtoKabulAcik(m);
            // Ayikla builds the stored record from the package, and the fields below then set or
            // overwrite its bookkeeping values.
            var rec = Ayikla(paket);
            rec["magaza"] = m.MagazaId; rec["paket"] = oid; rec["uygulama"] = uyg;
            rec["platform"] = plt;
            rec["durum"] = oto ? "Picking" : "Created"; rec["olusmaMs"] = now;
            rec["ticketId"] = 0L; rec["deneme"] = true;
            // The raw package is kept as a JSON string, which Liste and Onayla parse again later.
            rec["ham"] = J.Str(paket);
            string anahtar = m.MagazaId + "|" + oid;
            // The order is stored before the ticket is opened, so a failed open still leaves it
            // visible with its hata.
            lock (_kilit) { Siparisler()[anahtar] = rec; _kirli = true; }
            if (!oto)
            {
                // On the manual path no ticket exists yet, so ticketNo is returned empty.
                Kaydet();
                Bulut.Olay("siparis", uyg + " DENEME siparişi " + kod + " geldi — onay bekliyor (manuel)" + (m.Ad.Length > 0 ? " (" + m.Ad + ")" : ""));
                return J.Obj("ok", true, "kod", kod, "ticketNo", "", "manuel", true, "tutar", J.Num(rec, "tutar"), "platformAd", uyg, "magaza", m.Ad);
            }
            // Adisyonu aç (kasa programı yokken → -3).
            Tuple<long, string> t;
            // On failure the error is recorded, with -2 for KaydedildiBulunamadi, the record is
            // saved, and the exception is rethrown.
            try { t = AdisyonAc(m, rec, paket); }
            catch (Exception e) { lock (_kilit) { rec["hata"] = "Adisyon açılamadı: " + e.Message; if (e is KaydedildiBulunamadi) rec["ticketId"] = -2L; _kirli = true; } Kaydet(); throw; }
            lock (_kilit) { rec["ticketId"] = t.Item1; rec["ticketNo"] = t.Item2; _kirli = true; }
            Kaydet();
            // With a ticketId of -3 no ticket step exists, so the order is marked accepted right
            // away.
            if (t.Item1 == -3L) lock (_kilit) { rec["kabul"] = true; rec["kabulMs"] = J.NowMs(); _kirli = true; }
            Log.Write("[online] " + uyg + " deneme siparişi " + kod + (t.Item1 == -3L ? " geldi (kasa programı yok)" : " → adisyon #" + t.Item2));
            Bulut.Olay("siparis", uyg + " DENEME siparişi " + kod + " → adisyon #" + t.Item2 + " · " + Para(J.Num(rec, "tutar")) + (m.Ad.Length > 0 ? " (" + m.Ad + ")" : ""));
            return J.Obj("ok", true, "kod", kod, "ticketNo", t.Item2, "tutar", J.Num(rec, "tutar"), "platformAd", uyg, "magaza", m.Ad);
        }
    }
}
