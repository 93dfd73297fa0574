/*
 * Keeps a WebSocket tunnel from this computer to the cloud panel and passes messages both ways.
 * Baslat first re-applies the last saved settings from disk. It then starts the background Dongu
 * loop, which connects, sends any queued events, and feeds each received text frame to Isle; a
 * timer sends status 15 seconds after start and then every 60 seconds. Isle stores and applies
 * "ayar" frames, answers "http" and "komut" frames on pool threads with a "yanit" frame that
 * echoes the id, and handles "kapat". Outgoing frames go through Gonder, which only works while
 * _ws is set during a live connection.
 */
using System;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Alfa;

namespace EldaTix
{
    /// <summary>
    /// Online bulut bağlantısı. Panelle arasındaki yol budur: bu bilgisayardan giden WebSocket tüneli;
    /// panel isteği tünelden gelir, yanıt da tünelden döner.
    /// Yanıt/isteklerin hepsi metin (JSON) çerçevesidir; örnek her dakika durum bildirir,
    /// tünel kesilirse yeniden bağlanır.
    /// </summary>
    public static class Bulut
    {
        static Thread _th;
        /// <summary>
        /// Read by both loops in Dongu and by the sleep between retries. Clearing it in Durdur
        /// makes the retry wait end within about 100 ms.
        /// </summary>
        static volatile bool _calis;
        /// <summary>
        /// Set only while a connection is open and cleared in Dongu's finally block. Gonder and
        /// Durdur copy it to a local first, so a concurrent reset cannot null it between the check
        /// and the use.
        /// </summary>
        static volatile WsClient _ws;
        static Timer _durumZaman;
        public static volatile bool Bagli;             // panele erişim (bulut üzerinden)
        public static string SonHata = "";
        public static string Isletme = "";             // panelde verilen işletme adı
        public static string Bitis = "";               // lisans bitiş tarihi
        static readonly ConcurrentQueue<string> _bekleyenOlay = new ConcurrentQueue<string>();
        /// <summary>
        /// Extra entropy passed to ProtectedData. AyarOku must use the same bytes as AyarYaz or the
        /// stored file cannot be decrypted.
        /// </summary>
        static readonly byte[] Ek = Encoding.UTF8.GetBytes("MimeroPOS-Client-ayar");
        static string AyarDosya { get { return Path.Combine(App.Veri, "ayar.dat"); } }

        public static void Baslat()
        {
            // Son kaydedilen ayar dosyada varsa onu uygula.
            var eski = AyarOku();
            // Passes yeni = false, so the module approval check and the status push that follow a
            // freshly received setting are skipped at startup.
            if (eski != null) { Log.Write("Son kaydedilen ayarlarla başlatılıyor."); Uygula(eski, false); }
            _calis = true;
            _th = new Thread(Dongu) { IsBackground = true, Name = "bulut" };
            _th.Start();
            // The first status goes out after 15 s and then every 60 s. A send made while
            // disconnected is simply dropped by Gonder.
            _durumZaman = new Timer(_ => { DurumGonder(); }, null, 15000, 60000);
        }

        public static void Durdur()
        {
            _calis = false;
            // Disposal errors are ignored, and the loop exits once Receive returns or throws.
            var w = _ws; if (w != null) { try { w.Dispose(); } catch { } }
        }

        // ---------------------------------------------------------------- bağlantı döngüsü
        static void Dongu()
        {
            int bekle = 3;
            while (_calis)
            {
                // The key and URL are re-read on every attempt, so a key entered while waiting is
                // picked up without a restart.
                App.AyarTazele();
                string anahtar = App.Anahtar;
                if (anahtar.Length == 0)
                {
                    // With no key the loop keeps polling every 10 s and never reaches the backoff
                    // below.
                    SonHata = "Aktivasyon anahtarı girilmemiş.";
                    Thread.Sleep(10000);
                    continue;
                }
                string url = App.BulutUrl.Replace("https://", "wss://").Replace("http://", "ws://")
                           + "/client-ws?anahtar=" + Uri.EscapeDataString(anahtar)
                           + "&surum=" + Uri.EscapeDataString(App.Surum)
                           + "&makine=" + Uri.EscapeDataString(Environment.MachineName);
                try
                {
                    using (var ws = WsClient.Connect(url))
                    {
                        // A successful connect resets the backoff to 3 s and clears the last error
                        // shown.
                        _ws = ws; Bagli = true; SonHata = ""; bekle = 3;
                        Log.Write("Buluta bağlandı: " + App.BulutUrl);
                        string o;
                        // Events queued by Olay while offline are flushed first, and a failed send
                        // just drops that event.
                        while (_bekleyenOlay.TryDequeue(out o)) { try { ws.SendText(o); } catch { } }
                        // Varsa onay mesajını gönder.
                        string onay = Urunler.OnayMesaji();
                        if (onay != null) { try { ws.SendText(onay); } catch { } }
                        // Bağlanınca ilk durumu kısa bir gecikmeyle gönder.
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            Thread.Sleep(2000);
                            DurumGonder();
                            // The 2 s delay runs on a pool thread, so the receive loop below
                            // starts at once.
                            if (Online.Calisiyor) Online.MenuGonder();
                        });

                        while (_calis)
                        {
                            string mesaj = ws.Receive();
                            // Receive returning null means the peer closed, and the outer loop
                            // then waits and reconnects.
                            if (mesaj == null) break;     // bağlantı kapandı
                            Isle(mesaj);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string m = ex.Message;
                    // A 403 in the exception text is treated as an authorisation failure. The
                    // message is reworded for licence or key problems, and the next wait is forced
                    // to 60 s.
                    if (m.Contains(" 403"))
                    {
                        m = m.Contains("lisans") ? "Lisans aktif değil (bayinizle görüşün)."
                            : "Aktivasyon anahtarı geçersiz.";
                        bekle = 60;   // yetki hatasında her 60 saniyede bir dene
                    }
                    // Only a changed message is logged, so a repeating failure writes one log line
                    // until its text changes.
                    if (m != SonHata) Log.Write("Bulut bağlantısı: " + m);
                    SonHata = m;
                }
                finally { _ws = null; Bagli = false; }

                if (!_calis) break;
                // Waits bekle seconds in 100 ms slices so that Durdur is noticed quickly.
                for (int i = 0; i < bekle * 10 && _calis; i++) Thread.Sleep(100);
                // Backoff grows as 3→6→12→24→48→60 s and then stays at 60. After a session that
                // ended normally, the 3 s wait is followed by 6.
                bekle = Math.Min(Math.Max(bekle * 2, 5), 60);
            }
        }

        static void Isle(string m)
        {
            Dictionary<string, object> x;
            // Frames that are not JSON objects are silently ignored.
            try { x = J.ParseObj(m); } catch { return; }
            if (x == null) return;
            string tip = J.S(x, "tip");

            if (tip == "ayar")
            {
                // The raw frame is saved before applying it, so a restart re-applies it through
                // AyarOku.
                AyarYaz(m);
                Uygula(x, true);
                return;
            }
            if (tip == "http")
            {
                string id = J.S(x, "id");
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Dictionary<string, object> yanit;
                    // A missing "istek" object becomes an empty dictionary. A Tunel exception
                    // becomes a status 500 reply, so the panel always gets an answer for the id.
                    try { yanit = Tunel.Isle(J.DD(J.Get(x, "istek")) ?? new Dictionary<string, object>()); }
                    catch (Exception ex) { yanit = J.Obj("ok", false, "status", 500, "hata", ex.Message); }
                    // The reply carries the request id so the panel can match it to the request.
                    yanit["tip"] = "yanit"; yanit["id"] = id;
                    Gonder(J.Str(yanit));
                });
                return;
            }
            if (tip == "komut")
            {
                string id = J.S(x, "id"), komut = J.S(x, "komut");
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Dictionary<string, object> yanit;
                    try
                    {
                        var v = J.D(J.Get(x, "veri")) ?? new Dictionary<string, object>();
                        // Dispatches on the command name, and every branch must set yanit. An
                        // unknown name throws and so produces an ok=false reply.
                        if (komut == "test-siparis") yanit = Online.TestSiparis(J.S(v, "magaza"));
                        else if (komut == "siparisler") yanit = Panel.Siparisler(1500000);
                        else if (komut == "islem") yanit = Online.Islem(J.S(v, "anahtar"), J.S(v, "islem"), (int)J.NumOr(J.Get(v, "neden"), 0));
                        else if (komut == "magazalar") yanit = J.Obj("magazalar", Online.Magazalar());
                        else if (komut == "magaza") yanit = Online.MagazaCalisma(J.S(v, "id"), J.S(v, "mod"), (int)J.NumOr(J.Get(v, "dakika"), 30));
                        else if (komut == "magaza-oto") yanit = Online.MagazaOto(J.S(v, "id"), J.IsTrue(v, "acik"));
                        else if (komut == "ses-ayar") yanit = Panel.SesAyar();
                        else if (komut == "ses-sec") yanit = Panel.SesSec(J.D(J.Get(v, "secim")) ?? new Dictionary<string, object>());
                        else if (komut == "ses-yukle") yanit = Panel.SesYukle(J.S(v, "ad"), J.S(v, "platform"), Convert.FromBase64String(J.S(v, "veri")));
                        else if (komut == "ses-sil") yanit = Panel.SesSil(J.S(v, "dosya"));
                        else if (komut == "ses-dinle")
                        {
                            var ses = Panel.SesVeri(J.S(v, "kanal"), J.S(v, "f"));
                            if (ses == null) throw new Exception("Ses dosyası yok.");
                            yanit = J.Obj("tur", ses.Item2, "veri", Convert.ToBase64String(ses.Item1));
                        }
                        else if (komut == "iptal-ayar") yanit = Online.IptalAyar(J.D(J.Get(v, "yaz")));
                        else if (komut == "kasa-durum") yanit = Kasa.Durum();
                        else if (komut == "eslesme") yanit = Online.EslesmeBilgi();
                        else if (komut == "islem-ayar") yanit = Panel.IslemAyar(J.D(J.Get(v, "yaz")));
                        else throw new Exception("Bilinmeyen komut: " + komut);
                        // Handlers that do not set "ok" themselves are taken as successful.
                        if (!yanit.ContainsKey("ok")) yanit["ok"] = true;
                    }
                    catch (Exception ex) { yanit = J.Obj("ok", false, "hata", ex.Message); }
                    yanit["tip"] = "yanit"; yanit["id"] = id;
                    Gonder(J.Str(yanit));
                });
                return;
            }
            if (tip == "kapat")
            {
                Log.Write("Bulut bağlantıyı kapattı: " + J.S(x, "neden"));
                // Lisans nedeniyle kapatıldıysa kayıtlı ayar silinir ve modüller durur.
                if (J.S(x, "neden") == "lisans")
                {
                    // On a licence close, the saved settings are removed so they are not
                    // re-applied on the next start. The connection loop itself keeps retrying.
                    try { File.Delete(AyarDosya); } catch { }
                    Moduller.HepsiniDurdur();
                }
            }
        }

        // ---------------------------------------------------------------- ayar
        static void Uygula(Dictionary<string, object> x, bool yeni)
        {
            Isletme = J.S(x, "isletme");
            Bitis = J.S(x, "bitis");

            // Yeni ayarda modül onayı, modüller uygulanmadan önce denetlenir.
            if (yeni) Urunler.OnayDenetle(J.DD(J.Get(x, "moduller")));

            // A failure in module application is logged but does not stop the Isletme/Bitis update
            // above.
            try { Moduller.Uygula(J.DD(J.Get(x, "moduller")), J.DD(J.Get(x, "ayarlar"))); }
            catch (Exception ex) { Log.Write("Ayar uygulanamadı: " + ex.Message); }

            // Yeni ayar uygulanınca paneli de bilgilendir
            if (yeni)
                ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(1500); DurumGonder(); });
        }

        static void AyarYaz(string json)
        {
            try
            {
                // Encrypted with DPAPI in LocalMachine scope, so any account on this machine can
                // decrypt it, but not another machine.
                File.WriteAllBytes(AyarDosya, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Ek, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex) { Log.Write("Ayar saklanamadı: " + ex.Message); }
        }

        static Dictionary<string, object> AyarOku()
        {
            try
            {
                if (!File.Exists(AyarDosya)) return null;
                // A missing file, a decryption failure or a parse error all return null, and
                // Baslat then starts without saved settings.
                return J.ParseObj(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(AyarDosya), Ek, DataProtectionScope.LocalMachine)));
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------- giden mesajlar
        public static bool Gonder(string metin)
        {
            // Returns false when there is no live connection or the send throws. Callers such as
            // Olay use this to decide whether to queue.
            var w = _ws; if (w == null) return false;
            try { w.SendText(metin); return true; }
            catch { return false; }
        }
        public static void Olay(string tur, string metin)
        {
            // The text is clipped to 480 characters before framing.
            string o = J.Str(J.Obj("tip", "olay", "tur", tur, "metin", J.Clip(metin, 480)));
            if (!Gonder(o))
            {
                _bekleyenOlay.Enqueue(o);
                // Keeps at most the 50 newest events by dropping from the head.
                while (_bekleyenOlay.Count > 50) { string t; _bekleyenOlay.TryDequeue(out t); }
            }
        }

        /// <summary>Panele gidecek bu bilgisayarın yerel IPv4 adresleri (sanal/VPN hariç).</summary>
        static List<object> YerelIp()
        {
            var r = new List<object>();
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Skips interfaces that are down, loopback, or whose description mentions
                    // "virtual" or "vpn" in any letter case.
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (n.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (n.Description.IndexOf("vpn", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    foreach (UnicastIPAddressInformation addr in n.GetIPProperties().UnicastAddresses)
                    {
                        string ip = addr.Address.ToString();
                        // Keeps IPv4 only, excluding link-local 169.254.x.x and 127.x.x.x.
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !ip.StartsWith("169.254.") && !ip.StartsWith("127."))
                            r.Add(ip);
                    }
                }
            }
            catch { }
            // An enumeration error returns whatever was collected so far, possibly an empty list.
            return r;
        }

        static int _sonraBekliyor;
        /// <summary>Durumu 0,7 sn sonra bir kez gönder — değişiklikler birleştirilir (hız).</summary>
        public static void DurumGonderSonra()
        {
            // Only the first caller in a window schedules a send, and later callers return at
            // once.
            if (Interlocked.Exchange(ref _sonraBekliyor, 1) == 1) return;
            // The flag is cleared before sending, so a change made during or after this send
            // schedules another.
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(700); Interlocked.Exchange(ref _sonraBekliyor, 0); DurumGonder(); });
        }

        public static void DurumGonder()
        {
            try
            {
                // Samba.Denetle runs before its fields are read into the frame.
                Samba.Denetle();
                var o = J.Obj("tip", "durum", "surum", App.Surum, "makine", Environment.MachineName,
                    "ip", YerelIp(),
                    "samba", J.Obj("ok", Samba.SqlOk, "hata", Samba.SqlHata, "kaynak", Db.Source, "uyari", Samba.Uyari, "kasaAdi", Samba.KasaAdi),
                    "moduller", Moduller.Durum());
                Gonder(J.Str(o));
            }
            catch (Exception ex) { Log.Write("Durum gönderilemedi: " + ex.Message); }
        }
    }
}
