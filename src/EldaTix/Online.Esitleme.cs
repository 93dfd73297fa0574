/*
 * Keeps online platform orders, held as dictionary records, in step with tickets in the
 * point-of-sale database, in both directions. Yansit pushes an order's final platform status onto
 * its ticket. It does this through a temporarily registered terminal and a fixed sequence of
 * GraphQL mutations. Esitle reads every linked ticket in one SQL query, then either sends a
 * cancellation to the platform or moves the platform status forward through Ilerlet. Cancellation
 * reasons come from three steps: IptalMetni collects the text, IptalNedenKod maps it to a code,
 * and PlatformNedeni turns that code into the platform's number. Record fields are written under
 * _kilit and _kirli is set after each change, while terminal work is serialized under _terminal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EldaTix {
    public static partial class Online {
        /// <summary>
        /// Reflects one order's status onto its ticket; the "yansidi" flag is set only when the
        /// whole sequence finishes without an exception, so a throwing mutation leaves the record
        /// to be tried again on a later call.
        /// </summary>
        private static void Yansit(TrendyolMagaza m, Dictionary<string, object> r) {
            // A missing or non-numeric ticketId becomes 0, which the next check treats as "no
            // linked ticket".
            long tid = (long)Alfa.J.NumOr(Alfa.J.Get(r, "ticketId"), 0);
            string durum = Alfa.J.S(r, "durum");
            // Skips records with no ticket, with a status that Son rejects, or that are already
            // reflected, so each record is applied once.
            if (tid <= 0 || !Son(durum) || Alfa.J.IsTrue(r, "yansidi")) return;
            var rows = Samba.Q("SELECT IsClosed, COALESCE(RemainingAmount, 0) FROM Tickets WHERE Id = " + tid);
            // A ticket that no longer exists or is already closed is only marked as reflected;
            // nothing is written to it.
            if (rows.Count == 0 || Alfa.Db.I(rows[0][0]) == 1) {
                lock (_kilit) { r["yansidi"] = true; _kirli = true; }
                return;
            }
            var ayar = Ayar();
            // Tek terminal yuvası: terminal kaydı aynı anda yalnız bir iş tarafından kullanılır.
            string terminalId;
            // The whole register, load, act, close and unregister sequence runs under one lock
            // because a single terminal slot is shared between jobs.
            lock (_terminal) {
                var tr = Samba.Gql("mutation m{id:registerTerminal(user:" + Samba.GS(ayar.Kullanici)
                    + ",ticketType:" + Samba.GS(ayar.Tip) + ",terminal:" + Samba.GS(ayar.Terminal) + ",department:" + Samba.GS(ayar.Departman) + ")}");
                terminalId = Alfa.J.S(tr, "id");
                try {
                    // The ticket must be loaded into the terminal before any pay, update or close
                    // mutation can act on it.
                    Samba.Gql("mutation m{x:loadTerminalTicket(terminalId:" + Samba.GS(terminalId) + ",ticketId:" + Samba.GS(tid.ToString(Inv)) + "){id}}");
                    // Payment is made only for delivered, online-paid orders when a payment type
                    // is configured; every other case reaches the close call without a payment.
                    if (durum == "Delivered" && Alfa.J.S(r, "odeme") == "online" && ayar.OdemeOnline.Length > 0) {
                        Samba.Gql("mutation m{x:payTerminalTicket(terminalId:" + Samba.GS(terminalId) + ",paymentTypeName:" + Samba.GS(ayar.OdemeOnline) + ",executePaymentProcessors:false){id}}");
                        Alfa.Log.Write("[online] " + Alfa.J.S(r, "kod") + " Trendyol'da teslim edildi → adisyon " + ayar.OdemeOnline + " ile kapatıldı.");
                    }
                    else if (durum == "Cancelled" || durum == "UnSupplied") {
                        // İptal nedenini sipariş ham JSON'undan yakala (cancelInfo).
                        string neden = "";
                        try {
                            // The cancel reason is read from the raw order JSON in "ham"; any
                            // parse failure is swallowed and leaves the reason empty.
                            var rr = Alfa.J.DD(Alfa.J.Get(Alfa.J.DD(Alfa.J.Parse(Alfa.J.S(r, "ham"))), "cancelInfo"));
                            // The first non-empty value among the three keys wins, because later
                            // keys are read only while neden is still empty.
                            foreach (string k in new[] { "reasonDescription", "reason", "description" })
                                if (neden.Length == 0) neden = Alfa.J.S(rr, k);
                        } catch { }
                        // Writes a tag such as "İPTAL — restoran iptali (reason)", where the
                        // reason part appears only if one was found; the text is clipped to 120
                        // characters.
                        Samba.Gql("mutation m{x:updateTerminalTicket(terminalId:" + Samba.GS(terminalId)
                            + ",tags:[{tagName:\"Online Durum\",tag:" + Samba.GS(Alfa.J.Clip(
                                "İPTAL — " + (durum == "UnSupplied" ? "restoran iptali" : Kanal(Alfa.J.S(r, "uygulama")) + " iptal etti")
                                + (neden.Length > 0 ? " (" + neden + ")" : ""), 120)) + "}]){id}}");
                        Bulut.Olay("iptal", Kanal(Alfa.J.S(r, "uygulama")) + " " + Alfa.J.S(r, "kod") + " iptal edildi — kasada adisyonu iptal edin.");
                        Alfa.Log.Write("[online] " + Alfa.J.S(r, "kod") + " " + Kanal(Alfa.J.S(r, "uygulama")) + " iptali → adisyona İPTAL etiketi yazıldı.");
                    }
                    // A non-empty "e" field means the close failed; it is only logged, and the
                    // record is still marked as reflected afterwards.
                    var cl = Samba.Gql("mutation m{e:closeTerminalTicket(terminalId:" + Samba.GS(terminalId) + ")}");
                    if (Alfa.J.S(cl, "e").Length > 0) Alfa.Log.Write("[online] adisyon kapatılamadı: " + Alfa.J.S(cl, "e"));
                } finally {
                    // Unregisters in finally so the slot is released even when a mutation throws;
                    // errors from unregister itself are ignored.
                    try { Samba.Gql("mutation m{x:unregisterTerminal(terminalId:" + Samba.GS(terminalId) + ")}"); } catch { }
                }
            }
            lock (_kilit) { r["yansidi"] = true; _kirli = true; }
        }

        // TERSİNE YÖN — kasada adisyon iptal edilince sipariş de iptale gider
        private static void Esitle(List<TrendyolMagaza> ml) {
            // 12 hours is 12 × 3600 × 1000 = 43,200,000 ms before now.
            var yarimGun = Alfa.J.NowMs() - 12 * 3600 * 1000;  // 12 saatten eski Delivered paketler denenmez
            List<Dictionary<string, object>> aktar;
            // Selects records that have a ticket and are not stopped by "dur", and that either
            // have a status order of 0 to 3 or are Delivered, not yet tried for cancel, and
            // created within the last 12 hours.
            lock (_kilit) aktar = Siparisler().Values.Select(Alfa.J.D).Where(r => r != null && (long)Alfa.J.NumOr(Alfa.J.Get(r, "ticketId"), 0) > 0
                && !Alfa.J.IsTrue(r, "dur")
                && ((SiraNo(Alfa.J.S(r, "durum")) >= 0 && SiraNo(Alfa.J.S(r, "durum")) < 4)
                    || (Alfa.J.S(r, "durum") == "Delivered" && !Alfa.J.IsTrue(r, "iptalDenendi") && (long)Alfa.J.NumOr(Alfa.J.Get(r, "olusmaMs"), 0) >= yarimGun)))
                .ToList();
            if (aktar.Count == 0) return;
            // TEK sorguda: adisyon kapalı mı, kurye satırı, durumlar, satır adetleri, iade satırlarının durum/etiketleri, adisyon etiketleri.
            var ids = string.Join(",", aktar.Select(r => ((long)Alfa.J.Num(Alfa.J.Get(r, "ticketId"))).ToString(Inv)).Distinct());
            // Courier entity types are those whose name matches _kuryeTipi; when there are none,
            // the courier column is the literal 0.
            var kuryeTipIdleri = Samba.Q("SELECT Id, Name FROM EntityTypes").Where(x => _kuryeTipi.IsMatch(Samba.S(x[1]))).Select(x => Alfa.Db.I(x[0]).ToString(Inv)).ToList();
            var teslimatAdi = Samba.Lit(TeslimatUrunAdi);
            // Result columns by index: 0 Id, 1 IsClosed, 2 courier entity count, 3 ticket states,
            // 4 non-delivery line count, 5 count of those lines with price and inventory off, 6
            // concatenated states and tags of such lines, 7 ticket tags.
            var rows = Samba.Q("SELECT t.Id, t.IsClosed, "
                // kurye varlık satırı adedi
                + (kuryeTipIdleri.Count > 0
                    ? "(SELECT COUNT(*) FROM TicketEntities te WHERE te.Ticket_Id = t.Id AND te.EntityTypeId IN (" + string.Join(",", kuryeTipIdleri) + "))"
                    : "0")
                // adisyon durumları
                + ", CAST(t.TicketStates AS nvarchar(max))"
                // teslimat ücreti dışındaki satır adedi
                + ", (SELECT COUNT(*) FROM Orders o WHERE o.TicketId = t.Id AND o.MenuItemName <> " + teslimatAdi + ")"
                // bunlardan fiyat ve stok dışı bırakılmış (iade/iptal edilmiş) satır adedi
                + ", (SELECT COUNT(*) FROM Orders o WHERE o.TicketId = t.Id AND o.MenuItemName <> " + teslimatAdi + " AND o.CalculatePrice = 0 AND o.DecreaseInventory = 0)"
                // iade/iptal satırlarının durum ve etiketleri (FOR XML PATH('') ile tek metin)
                + ", (SELECT TOP 30 ' ' + COALESCE(CAST(o.OrderStates AS nvarchar(max)), '') + ' ' + COALESCE(CAST(o.OrderTags AS nvarchar(max)), '') FROM Orders o WHERE o.TicketId = t.Id AND o.CalculatePrice = 0 AND o.DecreaseInventory = 0 FOR XML PATH(''))"
                // adisyon etiketleri
                + ", CAST(t.TicketTags AS nvarchar(max))"
                + " FROM Tickets t WHERE t.Id IN (" + ids + ")");
            var adisyonlar = rows.ToDictionary(x => Alfa.Db.I(x[0]), x => x);
            foreach (var r in aktar) {
                // Waits 120,000 ms, which is two minutes, after the last failed attempt recorded
                // in "sonDeneme" before trying a record again.
                if (Alfa.J.NowMs() - (long)Alfa.J.NumOr(Alfa.J.Get(r, "sonDeneme"), 0) < 120000) continue;
                object[] adisyon;
                // Records whose ticket did not come back from the query are skipped.
                if (!adisyonlar.TryGetValue((long)Alfa.J.Num(Alfa.J.Get(r, "ticketId")), out adisyon)) continue;
                // Adisyon durumunda iptal/iade VEYA tüm ürün satırları iade edildi.
                var iptal = System.Text.RegularExpressions.Regex.IsMatch(
                    Samba.S(adisyon[3]), "\"S\":\"(Cancelled|İptal|Iptal|İptal Edildi|Iade|İade|Refund|Void|Returned)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var satirSay = Alfa.Db.I(adisyon[4]);
                var iadeSay = Alfa.Db.I(adisyon[5]);
                var teslim = Alfa.J.S(r, "durum") == "Delivered";
                // Example: 3 product lines with all 3 excluded from price and inventory counts as
                // cancelled; a ticket with 0 product lines never qualifies by this count.
                if (iptal || (satirSay > 0 && iadeSay == satirSay)) {
                    if (teslim) lock (_kilit) { r["iptalDenendi"] = true; _kirli = true; }  // sonsuz tetikleme olmasın
                    // The line text is HTML-decoded because FOR XML PATH escapes characters in its
                    // output.
                    var metin = IptalMetni(Samba.S(adisyon[3]), System.Net.WebUtility.HtmlDecode(Samba.S(adisyon[6])), Samba.S(adisyon[7]));
                    // Test orders ("deneme") are only cancelled locally and are never sent to a
                    // platform.
                    if (Alfa.J.IsTrue(r, "deneme")) {
                        lock (_kilit) { r["durum"] = "UnSupplied"; r["hata"] = ""; r["iptalNeden"] = IptalNedenAd(IptalNedenKod(metin)); _kirli = true; }
                        Alfa.Log.Write("[online] " + Alfa.J.S(r, "kod") + " (deneme) kasada iptal edildi → yerelde iptal (platforma gönderilmedi, neden: " + IptalNedenAd(IptalNedenKod(metin)) + ").");
                    } else {
                        var mg = ml.FirstOrDefault(x => x.MagazaId == Alfa.J.S(r, "magaza"));
                        if (mg != null) {
                            // For "mg" stores no cancellation is sent; the error text is written
                            // only if it does not already mention Migros.
                            if (mg.Platform == "mg") {
                                // Kasa iptali Migros tarafına iletilemiyor.
                                if (!Alfa.J.S(r, "hata").Contains("Migros"))
                                lock (_kilit) { r["hata"] = "Kasada iptal edildi — Migros'a iptal gönderilemiyor, Migros panelinden iptal edin."; _kirli = true; }
                            } else try {
                                // kasada çözülen nedene göre platforma gönderilecek iptal kodu
                                var kod = IptalNedenKod(metin);
                                // Sends with the platform-specific number for the resolved reason;
                                // the local status changes only after this call returns.
                                IptalGonder(mg, r, PlatformNedeni(mg.Platform, kod));
                                lock (_kilit) { r["durum"] = "UnSupplied"; r["hata"] = ""; r["iptalNeden"] = IptalNedenAd(kod); _kirli = true; }
                                Bulut.Olay("iptal", Kanal(Alfa.J.S(r, "uygulama")) + " " + Alfa.J.S(r, "kod") + ": kasada iptal → " + mg.Ad + " tarafına \"" + IptalNedenAd(kod) + "\" nedeniyle iptal gönderildi.");
                                Alfa.Log.Write("[online] " + Alfa.J.S(r, "kod") + " kasada iptal → platforma iptal gönderildi (" + IptalNedenAd(kod) + ").");
                            } catch (TrendyolHata te) {
                                var not = teslim
                                    ? "Kasada teslimden sonra iade edildi, platform iptali kabul etmedi (" + te.Message + ") — iadeyi platformun restoran panelinden yapın."
                                    : "Kasada iptal edildi, platforma iletilemedi: " + te.Message;
                                // A permanent error sets "dur", which drops the record from the
                                // next selection; a temporary error on a delivered order clears
                                // "iptalDenendi" so it is retried after the two-minute wait.
                                lock (_kilit) { r["hata"] = not; r["sonDeneme"] = Alfa.J.NowMs(); if (!te.Gecici) r["dur"] = true; if (teslim && te.Gecici) r["iptalDenendi"] = false; _kirli = true; }
                                LogBir("ei|" + Alfa.J.S(r, "paket"), "[online] " + Alfa.J.S(r, "kod") + " " + not);
                            } catch (Exception ex) {
                                lock (_kilit) { r["hata"] = "Kasada iptal edildi, platforma iletilemedi: " + ex.Message; r["sonDeneme"] = Alfa.J.NowMs(); _kirli = true; }
                                LogBir("ei|" + Alfa.J.S(r, "paket"), "[online] " + Alfa.J.S(r, "kod") + " kasada iptal, platforma iletilemedi: " + ex.Message);
                            }
                        }
                    }
                    // A cancelled ticket never goes on to the forward-progress step below.
                    continue;
                }
                // İptal yoksa kasadaki ilerlemeyi (adisyon kapandı / kurye atandı) platforma ileri yönde yansıt.
                if (teslim) continue;
                // Courier presence is either a courier entity on the ticket or a "Yolda" value in
                // the ticket states.
                var kapali = Alfa.Db.I(adisyon[1]) == 1;
                var kuryeli = Alfa.Db.I(adisyon[2]) > 0 || System.Text.RegularExpressions.Regex.IsMatch(Samba.S(adisyon[3]), "\"Yolda\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var teslimat = Alfa.J.S(r, "teslimat");
                var durum = Alfa.J.S(r, "durum");
                string hedef = null;
                // Restaurant delivery: a closed ticket gives Delivered, a courier gives Shipped,
                // otherwise no target; for example, an open ticket with a courier gives Shipped.
                if (teslimat == "restoran") hedef = kapali ? "Delivered" : (kuryeli ? "Shipped" : null);
                else if (teslimat == "gelal") hedef = kapali ? "Delivered" : null;  // gel-al: Yolda YOK
                else if (kapali && SiraNo(durum) < 2) hedef = "Invoiced";  // platform kuryesi: hazır adımını biz kapatırız
                // Moves forward only; a target at or behind the current order is ignored.
                if (hedef != null && SiraNo(durum) < SiraNo(hedef)) {
                    var mg = ml.FirstOrDefault(x => x.MagazaId == Alfa.J.S(r, "magaza"));
                    // Test orders proceed even without a store, and Ilerlet then resolves the
                    // platform from the record; only TrendyolHata is handled here, so other
                    // exceptions leave the loop.
                    if (mg != null || Alfa.J.IsTrue(r, "deneme")) try { Ilerlet(mg, r, hedef); }
                    catch (TrendyolHata te) {
                        var not = Kanal(Alfa.J.S(r, "uygulama")) + " tarafına bildirilemedi: " + te.Message;
                        lock (_kilit) { r["hata"] = not; r["sonDeneme"] = Alfa.J.NowMs(); if (!te.Gecici) r["dur"] = true; _kirli = true; }
                        LogBir("e|" + Alfa.J.S(r, "paket"), "[online] " + Alfa.J.S(r, "kod") + " " + not);
                    }
                }
            }
        }

        // ============================================================================
        // KASADA İPTAL NEDENİ
        // ============================================================================

        private static object[] Secenek(string kod) {
            // Returns null when no option has this code; element 0 of an option is its code.
            return IptalSecenekleri.FirstOrDefault(x => (string)x[0] == kod);
        }
        // bilinmeyen kod olduğu gibi döner
        public static string IptalNedenAd(string kod) {
            // Element 1 is the display name.
            var s = Secenek(kod); return s != null ? (string)s[1] : kod;
        }
        private static int PlatformNedeni(string platform, string kod) {
            // An unknown code falls back to the first option; element 3 holds the number for "ys"
            // and element 2 the number for every other platform.
            var s = Secenek(kod) ?? IptalSecenekleri[0];
            return platform == "ys" ? (int)s[3] : (int)s[2];
        }

        // iptal nedeni aramasına giren metin: durumların SV değerleri, satır durumlarının S değerleri
        // (genel iptal/iade sözcükleri hariç) ve adı iptal/iade/neden içeren adisyon etiketlerinin değerleri
        private static string IptalMetni(string adisyonDurum, string satirlar, string etiketler) {
            var metin = new System.Text.StringBuilder();
            // Takes every "SV" value from both the ticket states and the line states.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(adisyonDurum + " " + satirlar, "\"SV\":\"([^\"]*)\"")) metin.Append(' ').Append(JsCoz(m.Groups[1].Value));
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(satirlar, "\"S\":\"([^\"]*)\"")) {
                var sv = JsCoz(m.Groups[1].Value);
                // Generic status words are skipped so they cannot match a reason keyword.
                if (!System.Text.RegularExpressions.Regex.IsMatch(sv, "^(İade|Iade|İptal|Iptal|Void|Gönderildi|Online|Yeni|New|Submitted)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    metin.Append(' ').Append(sv);
            }
            // Etiketler: TN/TV alanlı JSON dizisi
            try {
                // Tags that fail to parse are ignored, and the text built so far is still
                // returned.
                foreach (var t in Alfa.J.LL(Alfa.J.Parse(etiketler)).Select(Alfa.J.D).Where(x => x != null))
                    if (System.Text.RegularExpressions.Regex.IsMatch(Alfa.J.S(t, "TN"), "iptal|iade|neden|reason|void", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        metin.Append(' ').Append(Alfa.J.S(t, "TV"));
            } catch { }
            return metin.ToString().Trim();
        }
        // durum değerlerindeki kaçış dizilerini çözer
        private static string JsCoz(string v) { try { return System.Text.RegularExpressions.Regex.Unescape(v); } catch { return v; } }
        /// <summary>
        /// Automatic matching is on unless the config holds a bool false; the first NedenKelime
        /// pattern that matches wins, so pattern order matters and NedenKodlari is read at the same
        /// index.
        /// </summary>
        private static string IptalNedenKod(string kasaMetni) {
            var c = Alfa.Cfg.Read();
            if (!(Alfa.J.Get(c, "iptalNedenOto") is bool) || (bool)Alfa.J.Get(c, "iptalNedenOto")) {
                if (!string.IsNullOrEmpty(kasaMetni))
                    for (int i = 0; i < NedenKelime.Length; i++)
                        if (NedenKelime[i].IsMatch(kasaMetni)) return NedenKodlari[i];
            }
            // eşleşme yoksa ya da otomatik kapalıysa: operatör seçimi, sonra bayi seçimi
            var elle = Alfa.J.S(c, "iptalNedeni");
            // Falls back first to the operator's configured reason, then to the dealer value from
            // Sa, and accepts each one only if it is a known option.
            if (Secenek(elle) != null) return elle;
            elle = Sa("iptalNedeni");
            if (Secenek(elle) != null) return elle;
            // hiçbiri yoksa ürün yok
            return "urun_yok";
        }
        /// <summary>
        /// With yaz null the settings are only read; otherwise they are validated and saved first,
        /// and the current state is returned either way.
        /// </summary>
        public static Dictionary<string, object> IptalAyar(Dictionary<string, object> yaz) {
            if (yaz != null) {
                var neden = Alfa.J.S(yaz, "neden");
                // An unknown reason is rejected before anything is written to the config.
                if (neden.Length > 0 && Secenek(neden) == null)
                    throw new Exception("Geçersiz iptal nedeni.");
                Alfa.Cfg.Update(c => {
                    // An empty reason removes the key, which makes IptalNedenKod fall back to the
                    // dealer choice.
                    if (yaz.ContainsKey("neden")) { if (neden.Length > 0) c["iptalNedeni"] = neden; else c.Remove("iptalNedeni"); }
                    if (yaz.ContainsKey("oto")) c["iptalNedenOto"] = Alfa.J.IsTrue(yaz, "oto");
                });
                Alfa.Log.Write("[online] kasada iptal nedeni ayarlandı: " + (neden.Length > 0 ? IptalNedenAd(neden) : "bayi seçimi") + ".");
            }
            var c2 = Alfa.Cfg.Read();
            var bayi = Sa("iptalNedeni");
            if (Secenek(bayi) == null) bayi = "urun_yok";
            // A stored reason that is no longer a known option is reported as empty; "oto"
            // defaults to true just as it does in IptalNedenKod.
            return Alfa.J.Obj("neden", Secenek(Alfa.J.S(c2, "iptalNedeni")) != null ? Alfa.J.S(c2, "iptalNedeni") : "",
                "bayi", bayi, "bayiAd", IptalNedenAd(bayi),
                "oto", !(Alfa.J.Get(c2, "iptalNedenOto") is bool) || (bool)Alfa.J.Get(c2, "iptalNedenOto"),
                "secenekler", IptalSecenekleri.Select(x => Alfa.J.Obj("kod", x[0], "ad", x[1])).ToList());
        }

        private static void IptalGonder(TrendyolMagaza m, Dictionary<string, object> r, int neden) {
            // Without a store the platform is taken from the record.
            var platform = m != null ? m.Platform : Platform(r);
            // Trendyol: iptal edilmemiş kalemlerin packageItemId listesiyle iptal
            if (platform == "ty") {
                var parcalar = new List<object>();
                try {
                    // Collects the packageItemId of every item not already cancelled across all
                    // lines of the raw package; a parse failure leaves the list empty, and the
                    // next check then throws.
                    foreach (var ham in Alfa.J.LL(Alfa.J.Get(Alfa.J.ParseObj(Alfa.J.S(r, "ham")), "lines")).Select(Alfa.J.DD))
                        foreach (var d in Alfa.J.LL(Alfa.J.Get(ham, "items")).Select(Alfa.J.DD))
                            if (!Alfa.J.IsTrue(d, "isCancelled") && Alfa.J.S(d, "packageItemId").Length > 0)
                                parcalar.Add(Alfa.J.S(d, "packageItemId"));
                } catch { }
                if (parcalar.Count == 0) throw new Exception("Paketin kalem numaraları okunamadı.");
                TrendyolApi.Iptal(m, Alfa.J.S(r, "paket"), parcalar, neden);
                return;
            }
            // Every platform other than "ty" goes through YsMigros.
            YsMigros.Iptal(m, r, neden);
        }

        /// <summary>
        /// Sends each intermediate step in order rather than jumping straight to the target; for
        /// example, restaurant delivery at Picking with target Delivered sends Invoiced, then
        /// Shipped, then Delivered.
        /// </summary>
        private static void Ilerlet(TrendyolMagaza m, Dictionary<string, object> r, string hedef) {
            var pkt = Alfa.J.S(r, "paket");
            var teslimat = Alfa.J.S(r, "teslimat");
            var platform = m != null ? m.Platform : Platform(r);  // Esitle deneme modunda m=null geçer
            int hedefNo = SiraNo(hedef);
            foreach (var h in new[] { "Picking", "Invoiced", "Shipped", "Delivered" }) {
                // The current order is read again on each pass because the previous step has just
                // updated "durum".
                var g = SiraNo(Alfa.J.S(r, "durum"));
                int h2 = SiraNo(h);
                if (h2 > g) {
                    // Steps past the target stop the walk.
                    if (h2 > hedefNo) break;
                    // Yolda adımı gel-al ve YS platform kuryeli pakette atlanır
                    if (h == "Shipped" && (teslimat == "gelal" || (teslimat == "platform" && platform == "ys"))) continue;
                    // In test mode no platform call is made, but the local status still advances.
                    if (!Alfa.J.IsTrue(r, "deneme")) {
                        if (platform != "ty") YsMigros.Bildir(m, r, h);
                        else if (h == "Picking") TrendyolApi.Kabul(m, pkt, m.Hazirlik);
                        else if (h == "Invoiced") TrendyolApi.Hazir(m, pkt);
                        else if (h == "Shipped") TrendyolApi.Yolda(m, pkt);
                        else TrendyolApi.Teslim(m, pkt);
                    }
                    // The record is updated after each step succeeds, so an exception mid-walk
                    // leaves the last step that was reached; Picking also records the acceptance
                    // time, and Shipped records the on-the-way time.
                    lock (_kilit) { r["durum"] = h; r["hata"] = ""; if (h == "Picking") { r["kabul"] = true; r["kabulMs"] = Alfa.J.NowMs(); }
                        if (h == "Shipped") r["yoldaMs"] = Alfa.J.NowMs();
                        _kirli = true; }
                }
            }
        }

        /// <summary>
        /// Statuses that are not listed are returned unchanged.
        /// </summary>
        public static string DurumTr(string d) {
            switch (d) {
                case "Created": return "Yeni";
                case "Picking": return "Onaylandı";
                case "Invoiced": return "Hazır";
                case "Shipped": return "Yolda";
                case "Delivered": return "Teslim edildi";
                case "Cancelled": return "İptal (platform)";
                case "UnSupplied": return "İptal (restoran)";
                case "Expired": return "Süresi doldu";
                default: return d;
            }
        }
    }
}
