/*
 * Connects the program to the till software in two ways: SQL Server queries through Db using dirty
 * reads, and authenticated GraphQL calls to the till's messaging server. The messaging server
 * address comes from config.json or, failing that, from the till's own settings file, and the
 * settings-file result is cached for one minute. Gql gets a bearer token from Token, which picks
 * an admin user and an API client id from config or the database and caches the token until
 * shortly before it expires. A 401 response causes one forced token refresh and one retry. A
 * missing product and retryable remote errors each have their own exception type.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Alfa;

namespace EldaTix
{
    /// <summary>
    /// Gql throws this when the till reports a missing product. The message adds a hint about two
    /// till installations only when Denetle has set Uyari.
    /// </summary>
    public class UrunYok : Exception
    {
        public UrunYok()
            : base("Ürün kasa programının sipariş sunucusunda (" + Samba.MesajSunucusu + ") bulunamadı."
                   + (Samba.Uyari.Length > 0 ? " Mesaj Sunucusu başka bir veritabanını kullanıyor olabilir: bu bilgisayarda hem SambaPOS hem AlfaPOS var; kullanılan kasa programının Mesaj Sunucusu açık olmalı." : "")) { }
    }

    /// <summary>Kasa programı (SambaPOS/AlfaPOS) köprüsü: SQL Server sorguları ve kasa programının
    /// Mesaj Sunucusu (GraphQL) çağrıları. Mesaj Sunucusu adresi config.json'da yoksa kasa programının
    /// kendi ayar dosyasından (SambaSettings.txt / AlfaSettings.txt) okunur.</summary>
    public static class Samba
    {
        /// <summary>Okumada kilit ALMAZ (READ UNCOMMITTED); her sorgunun başına eklenir.</summary>
        public const string NoLock = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED; ";

        /// <summary>
        /// Every query runs at READ UNCOMMITTED with row-count messages turned off, so reads take
        /// no locks but can see uncommitted rows.
        /// </summary>
        public static List<object[]> Q(string sql) { return Db.Query(NoLock + "SET NOCOUNT ON; " + sql); }

        /// <summary>Sunucudaki kullanıcı veritabanlarının adları; hata olursa boş liste.</summary>
        public static List<object> Veritabanlari()
        {
            // database_id > 4 skips the SQL Server system databases and state = 0 keeps only
            // online ones; any error yields an empty list.
            try { return Q("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name").Select<object[], object>(r => S(r[0])).ToList(); }
            catch { return new List<object>(); }
        }

        public static string S(object o) { return Db.S(o); }
        /// <summary>
        /// Builds a Unicode SQL string literal, treats null as empty, and leaves quote escaping to
        /// Db.Esc.
        /// </summary>
        public static string Lit(string s) { return "N'" + Db.Esc(s ?? "") + "'"; }

        /// <summary>
        /// Returns a quoted JSON string literal; for example ab"c followed by a tab becomes
        /// "ab\"c\t".
        /// </summary>
        public static string GS(string v)
        {
            // JSON tam biçimli: denetim (<0x20) karakterleri de \u ile kaçışlanmalı.
            var sb = new StringBuilder("\"");
            string s = v ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"':  sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
        /// <summary>
        /// Rounds to two decimals and prints with a dot and no trailing zeros: 7.126 gives 7.13,
        /// 12.50 gives 12.5 and 3.0 gives 3.
        /// </summary>
        public static string Num(double d) { return Math.Round(d, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>SQL bağlantısını dener; bilgisayarda iki kasa programının ayarı varsa uyarı hazırlar.</summary>
        public static void Denetle()
        {
            // The SQL status is stored in SqlOk and SqlHata instead of being thrown, so callers
            // only read these fields.
            try { Q("SELECT 1"); SqlOk = true; SqlHata = ""; }
            catch (Exception e) { SqlOk = false; SqlHata = e.Message; }
            // The same two paths as in AyarDosyalari are checked here, but only for existence.
            bool samba = File.Exists(@"C:\ProgramData\SambaPOS\SambaPOS5\SambaSettings.txt");
            bool alfa = File.Exists(@"C:\ProgramData\AlfaPOS\AlfaPOS5\AlfaSettings.txt");
            // İki ayar dosyası da varsa ve config.json'da sunucu yazılmamışsa kullanıcı uyarılır.
            Uyari = (samba && alfa) && J.S(Cfg.Read(), "server").Length == 0
                ? "Bilgisayarda hem SambaPOS hem AlfaPOS ayarı var; SambaPOS'unki kullanılıyor (" + Db.Source + "). Yanlışsa programın config.json dosyasına server / database yazın."
                : "";
        }

        /// <summary>Kullanılan kasa programının adı (SambaPOS / AlfaPOS) — bulunan ayar dosyasına göre.</summary>
        public static string KasaAdi
        {
            get
            {
                // Uses the file Db detected first; otherwise it looks for a settings file whose
                // connection string names the configured database. The name comes from the path
                // alone: a path containing the second product name, in any case, selects it, and
                // anything else gives the first name, including no file found or an error.
                string p = Db.DetectedFile;
                if (string.IsNullOrEmpty(p))
                {
                    try
                    {
                        string db = J.S(Cfg.Read(), "database").Trim();
                        if (db.Length > 0)
                        {
                            // The database name must be followed by optional spaces and then ; or
                            // <, so a configured name that is only a prefix of the file's database
                            // name does not match.
                            p = AyarDosyalari.FirstOrDefault(x => File.Exists(x) &&
                                Regex.IsMatch(File.ReadAllText(x), @"(?i)(database|initial catalog)\s*=\s*" + Regex.Escape(db) + @"\s*(;|<)"));
                        }
                    }
                    catch { }
                }
                return (p ?? "").IndexOf("AlfaPOS", StringComparison.OrdinalIgnoreCase) >= 0 ? "AlfaPOS" : "SambaPOS";
            }
        }

        /// <summary>Önbellekteki mesaj sunucusu adresini siler; sonraki istek ayar dosyasından yeniden okur.</summary>
        public static void MesajAdresiTazele() { lock (_tokLock) _msgAdres = null; }

        /// <summary>Çalışan kasa programının ayar dosyası — SambaPOS ve AlfaPOS'tan veritabanı adıyla eşleştiyse listedeki sırasıyla; yoksa null</summary>
        public static string AyarDosyasi()
        {
            // Uses the same lookup as KasaAdi: the detected file first, then the first existing
            // file in AyarDosyalari whose text names the configured database. No match or any
            // error returns null.
            var dosya = Db.DetectedFile;
            if (string.IsNullOrEmpty(dosya))
            {
                try
                {
                    string db = J.S(Cfg.Read(), "database").Trim();
                    if (db.Length > 0)
                        dosya = AyarDosyalari.FirstOrDefault(x => File.Exists(x) &&
                            Regex.IsMatch(File.ReadAllText(x), @"(?i)(database|initial catalog)\s*=\s*" + Regex.Escape(db) + @"\s*(;|<)"));
                }
                catch { }
            }
            return !string.IsNullOrEmpty(dosya) ? dosya : null;
        }

        /// <summary>
        /// Guards both the token cache and the address cache. Network and file work happens outside
        /// the lock, so two threads can fetch at once and the last write wins.
        /// </summary>
        private static readonly object _tokLock = new object();

        /// <summary>
        /// The cached bearer token, the user name it was issued for, and its UTC expiry.
        /// </summary>
        private static string _tok;
        private static string _tokUser;
        private static DateTime _tokExp;

        /// <summary>SambaPOS Mesaj Sunucusu adresi — config.json'da sambaMsgHost/sambaMsgPort yoksa
        /// kasa programının kendi ayar dosyasındaki sunucu/port kullanılır (varsayılan port 9000).</summary>
        public static string MesajSunucusu
        {
            get
            {
                return Base();
            }
        }

        private static string Base()
        {
            var cfg = Cfg.Read();
            string host = J.S(cfg, "sambaMsgHost").Trim();
            int port;
            // Zero, negative or non-numeric ports count as not set.
            bool portVar = int.TryParse(J.S(cfg, "sambaMsgPort"), out port) && port > 0;
            if (host.Length == 0 && !portVar)
            {
                string ayarli = AyarliMesajSunucusu();
                // An empty result from the settings file falls through to the localhost and 9000
                // defaults.
                if (ayarli.Length > 0) return ayarli;
            }
            if (!portVar) port = 9000;
            if (host.Length == 0) host = "localhost";
            if (host.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return host.TrimEnd('/');
            return "http://" + host + ":" + port;
        }

        /// <summary>Son denetimin SQL bağlantısı kuruldu mu</summary>
        public static bool SqlOk;

        /// <summary>Son denetimin SQL hatası — durum dosyasında görünsün, uzaktan sormadan anlaşılsın</summary>
        public static string SqlHata = "";

        /// <summary>İki kasa programı ayarı birden bulunduğunda gösterilecek uyarı; yoksa boş.</summary>
        public static string Uyari = "";

        /// <summary>
        /// The address read from the settings file and the UTC time it was read. An empty result is
        /// cached too, so a failed read is tried again only after a minute.
        /// </summary>
        private static string _msgAdres;
        private static DateTime _msgZaman;

        /// <summary>
        /// List order matters: when both files name the configured database, the first one is
        /// chosen.
        /// </summary>
        private static readonly string[] AyarDosyalari = new[]
        {
            @"C:\ProgramData\SambaPOS\SambaPOS5\SambaSettings.txt",
            @"C:\ProgramData\AlfaPOS\AlfaPOS5\AlfaSettings.txt"
        };

        private static string AyarliMesajSunucusu()
        {
            lock (_tokLock)
                if (_msgAdres != null && DateTime.UtcNow - _msgZaman < TimeSpan.FromMinutes(1)) return _msgAdres;

            var adres = "";
            try
            {
                var dosya = AyarDosyasi();
                if (!string.IsNullOrEmpty(dosya) && File.Exists(dosya))
                {
                    string ic = File.ReadAllText(dosya);
                    var host = Regex.Match(ic, @"<MessagingServerName>\s*([^<]*?)\s*</MessagingServerName>");
                    var prt = Regex.Match(ic, @"<MessagingServerPort>\s*(\d{1,5})\s*</MessagingServerPort>");
                    // The server name is HTML-decoded because it comes from XML text, then trimmed
                    // of spaces and trailing slashes.
                    string h = host.Success ? System.Net.WebUtility.HtmlDecode(host.Groups[1].Value).Trim().TrimEnd('/') : "";
                    int p = prt.Success ? int.Parse(prt.Groups[1].Value) : 0;
                    // For a local host without its own port, a positive port from
                    // Kasa.YerelSunucuPortu replaces the port in the file.
                    if (Kasa.YerelMi(h) && !Regex.IsMatch(h, @":\d+$"))
                    {
                        int net = Kasa.YerelSunucuPortu(dosya);
                        if (net > 0) p = net;
                    }
                    if (h.Length > 0 || p > 0)
                    {
                        if (h.Length == 0) h = "localhost";
                        if (!h.StartsWith("http", StringComparison.OrdinalIgnoreCase)) h = "http://" + h;
                        if (!Regex.IsMatch(h, @":\d+$")) h += ":" + (p > 0 ? p : 9000);
                        adres = h;
                    }
                }
            }
            catch { }
            // The result is cached with the current time, even when it is empty after an error.
            lock (_tokLock) { _msgAdres = adres; _msgZaman = DateTime.UtcNow; }
            return adres;
        }

        /// <summary>Giriş için yönetici kullanıcı: önce config.json'daki sambaUser/sambaPin; yoksa veritabanındaki ilk Patron/Sistem Yöneticisi</summary>
        private static string[] TokenKullanici()
        {
            var cfg = Cfg.Read();
            // Config is used only when both sambaUser and sambaPin are non-empty; otherwise users
            // with a non-empty name and PIN are read in Id order.
            if (J.S(cfg, "sambaUser").Length > 0 && J.S(cfg, "sambaPin").Length > 0)
                return new[] { J.S(cfg, "sambaUser"), J.S(cfg, "sambaPin") };

            List<object[]> r;
            try
            {
                // If this query fails, a query without the role join is used and every admin flag
                // is 0, so only the name rules can pick a user.
                r = Q("SELECT u.Name, u.PinCode, COALESCE(CAST(ur.IsAdmin AS int), 0) FROM Users u " +
                      "LEFT JOIN UserRoles ur ON ur.Id = u.UserRole_Id WHERE COALESCE(u.PinCode, '') <> '' AND COALESCE(u.Name, '') <> '' ORDER BY u.Id");
            }
            catch
            {
                r = Q("SELECT u.Name, u.PinCode, 0 FROM Users u WHERE COALESCE(u.PinCode, '') <> '' AND COALESCE(u.Name, '') <> '' ORDER BY u.Id");
            }

            Func<object[], string> low = x => J.LowerTr(S(x[0]));
            // Picks in this order: a user named patron; then one named administrator, admin or
            // yönetici; then the first user with an admin role. The last two rules skip names that
            // contain any word from Entegrasyon, and names are compared after J.LowerTr. The
            // result is null when nothing matches, and Token turns that into an error.
            var y = r.FirstOrDefault(x => low(x) == "patron")
                 ?? r.FirstOrDefault(x => (low(x) == "administrator" || low(x) == "admin" || low(x) == "yönetici") && !Entegrasyon.Any(e => low(x).Contains(e)))
                 ?? r.FirstOrDefault(x => Db.I(x[2]) == 1 && !Entegrasyon.Any(e => low(x).Contains(e)));
            return y != null ? new[] { S(y[0]), S(y[1]) } : null;
        }

        /// <summary>Kasa programının API uygulama kaydı: config.json `sambaClientId`; yoksa veritabanındaki
        /// ilk etkin GraphQL istemcisi (önce mobilepos, sonra pda); o da yoksa "mobilepos".</summary>
        private static string ClientId()
        {
            // A config value wins. Otherwise active clients are ranked mobilepos, then pda, then
            // the rest by Id, and a query error or an empty identifier falls back to mobilepos.
            var o = J.S(Cfg.Read(), "sambaClientId");
            if (o.Length > 0) return o;
            try
            {
                var r = Q("SELECT TOP 1 Identifier FROM GraphqlClients WHERE Active = 1 ORDER BY CASE WHEN Identifier = 'mobilepos' THEN 0 WHEN Identifier = 'pda' THEN 1 ELSE 2 END, Id");
                if (r.Count > 0 && S(r[0][0]).Length > 0) return S(r[0][0]);
            }
            catch { }
            return "mobilepos";
        }
        /// <summary>
        /// Returns an empty string when no user can be chosen.
        /// </summary>
        public static string TokenUser() { var u = TokenKullanici(); return u != null ? u[0] : ""; }

        private static string Token(bool force)
        {
            // The user is resolved on every call. A cached token is reused only for the same user
            // name and only before its expiry, so a change of configured user causes a new login.
            var u = TokenKullanici();
            if (u == null) throw new Exception("Kasa programında otomatik kullanılacak yönetici kullanıcı bulunamadı (config.json: sambaUser / sambaPin).");

            // force skips the cache; Gql passes true after a 401.
            lock (_tokLock)
                if (!force && _tok != null && _tokUser == u[0] && _tokExp > DateTime.UtcNow) return _tok;

            // clientId kasa programında kaydedilmiş API kimliği (kod/veritabanından alınır; kullanıcı ayarı gerekmez)
            var body = "grant_type=password&username=" + Uri.EscapeDataString(u[0]) + "&password=" + Uri.EscapeDataString(u[1])
                     + "&client_id=" + Uri.EscapeDataString(ClientId()) + "&client_secret=test";
            var res = Web.Request("POST", Base() + "/Token", body,
                new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }, 12000);
            // Status 0 from Web.Request is treated as no connection to the messaging server.
            if (res.Status == 0) throw new Exception("Kasa programının sipariş sunucusuna ulaşılamadı (" + Base() + "). Mesaj Sunucusu açık mı?");

            var j = J.DD(J.Parse(res.Text));
            string tok = J.S(j, "access_token");
            if (res.Ok && tok.Length > 0)
            {
                // A missing expires_in, or one of 60 or less, becomes 3600, and the cache expires
                // 120 seconds early: with 3600 the token is reused for 3480 seconds, which is 58
                // minutes.
                double sn = J.Num(j, "expires_in"); if (sn <= 60) sn = 3600;
                lock (_tokLock) { _tok = tok; _tokUser = u[0]; _tokExp = DateTime.UtcNow.AddSeconds(sn - 120); }
                return tok;
            }

            // Two known OAuth error codes get specific messages; any other error uses
            // error_description or the HTTP status.
            string err = J.S(j, "error");
            if (err == "invalid_client") throw new Exception("Kasa programında API uygulama kaydı (" + ClientId() + ") yok ya da kapalı.");
            if (err == "invalid_grant") throw new Exception("Kasa programı kullanıcısı (" + u[0] + ") ile giriş yapılamadı.");
            throw new Exception("Kasa programı girişi reddetti: " + (J.S(j, "error_description").Length > 0 ? J.S(j, "error_description") : "HTTP " + res.Status));
        }

        /// <summary>GraphQL çalıştır; "Product not found" → UrunYok, diğer hatalar → Exception</summary>
        public static Dictionary<string, object> Gql(string query)
        {
            // The token is fetched first, so a missing user or an unreachable server fails before
            // the query is sent.
            var hdr = new Dictionary<string, string> { { "Authorization", "Bearer " + Token(false) } };
            var body = J.Obj("query", query);
            HttpResult res;
            // Exceptions from the first post are rewrapped with a readable message; those from the
            // retry after a 401 propagate unchanged.
            try { res = Web.PostJson(Base() + "/api/graphql", body, 30000, hdr); }
            catch (Exception e) { throw new Exception("Kasa programının sipariş sunucusuna ulaşılamadı: " + e.Message); }
            // Retries once with a forced new token; a second 401 falls through to the status check
            // below.
            if (res.Status == 401) { hdr["Authorization"] = "Bearer " + Token(true); res = Web.PostJson(Base() + "/api/graphql", body, 30000, hdr); }

            Dictionary<string, object> j;
            // A body that cannot be parsed becomes an empty object, so the outcome then depends
            // only on res.Ok.
            try { j = J.DD(J.Parse(res.Text)); } catch { j = new Dictionary<string, object>(); }

            // Only the first GraphQL error is examined, and its innerException.Message is
            // preferred over message.
            var errs = J.L(J.Get(j, "errors"));
            if (errs != null && errs.Count > 0)
            {
                var e0 = J.DD(errs[0]);
                string msg = J.S(J.DD(J.Get(e0, "innerException")), "Message"); if (msg.Length == 0) msg = J.S(e0, "message");
                if (msg.IndexOf("Product not found", StringComparison.OrdinalIgnoreCase) >= 0) throw new UrunYok();
                throw new Exception("Kasa programı: " + (msg.Length > 0 ? msg : "bilinmeyen hata"));
            }
            // A non-success status or an exceptionMessage field fails the call; exceptionMessage,
            // then message, supplies the detail.
            if (!res.Ok || J.S(j, "exceptionMessage").Length > 0)
                throw new Exception("Kasa programı hata verdi (" + res.Status + ")" + (J.S(j, "exceptionMessage").Length > 0 ? ": " + J.S(j, "exceptionMessage") : J.S(j, "message").Length > 0 ? ": " + J.S(j, "message") : "."));
            return J.DD(J.Get(j, "data"));
        }

        /// <summary>Kasa programının ürün belleğini GraphQL postResetProductCacheMessage çağrısıyla yeniler;
        /// başarısız olursa günlüğe yazar ve false döner.</summary>
        public static bool UrunBellegiYenile()
        {
            // Errors are logged and reported as false instead of being thrown.
            try { Gql("mutation m{x:postResetProductCacheMessage{id}}"); return true; }
            catch (Exception e) { Log.Write("[kasa] ürün belleği yenilenemedi: " + e.Message); return false; }
        }

        /// <summary>Tablodaki boş olmayan adlar (Id sırasıyla)</summary>
        public static List<string> Adlar(string tablo)
        {
            // The table name goes straight into the SQL text, and names that come out empty are
            // dropped.
            return Q("SELECT Name FROM " + tablo + " ORDER BY Id").Select(r => S(r[0])).Where(x => x.Length > 0).ToList();
        }

        /// <summary>Listeden önce istenen adı (büyük/küçük harf duyarsız), yoksa desene uyan ilk adı seçer; bulunamazsa boş.</summary>
        public static string Sec(List<string> l, string istenen, string rx)
        {
            // For example, with the list Cash and Credit Card, istenen "cash" returns Cash;
            // istenen "Check" with rx "card" returns Credit Card; no match gives an empty string.
            string y; if (!string.IsNullOrEmpty(istenen))
            { y = l.FirstOrDefault(a => string.Equals(a, istenen, StringComparison.OrdinalIgnoreCase)); if (y != null) return y; }
            return l.FirstOrDefault(a => Regex.IsMatch(a, rx, RegexOptions.IgnoreCase)) ?? "";
        }

        /// <summary>Aktif vardiya — en son periyot hâlâ açıksa (EndDate == StartDate) true</summary>
        public static bool GunAcik()
        {
            // Returns true when any work period has EndDate equal to StartDate.
            try { return Q("SELECT TOP 1 1 FROM WorkPeriods WHERE EndDate = StartDate ORDER BY Id DESC").Count > 0; }
            catch { return true; } // bilinmiyorsa sipariş alınmıyor saymak yanlış olur
        }

        /// <summary>Entegrasyon/bulut kullanıcısı — hiçbir zaman otomatik cihaz yönetici oturumu olarak kullanılmaz</summary>
        private static readonly string[] Entegrasyon = { "trendyol", "yemeksepeti", "getir", "migros", "qr men", "mobileclient", "mobilepos", "pda", "paketçi", "paketci", "kiosk", "api", "bossentegra", "webentegra" };
    }

    /// <summary>Trendyol yanıtında hata (kod sınıflandırmasıyla)</summary>
    public class TrendyolHata : Exception
    {
        /// <summary>
        /// Status code of the failed call; Gecici treats 0 as a connection failure.
        /// </summary>
        public int Kod;

        public TrendyolHata(int kod, string m) : base(m) { Kod = kod; }

        /// <summary>Bağlantı hatası (0), istek sınırı (429) ya da sunucu hatası (5xx) — yeniden denenebilir</summary>
        public bool Gecici
        {
            // For example, 429 and 503 are retryable, while 400 and 404 are not.
            get { return Kod == 0 || Kod == 429 || Kod >= 500; }
        }
    }
}
