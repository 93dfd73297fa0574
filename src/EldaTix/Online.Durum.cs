/*
 * Keeps the shared static state of the online-order service and builds the status snapshot shown
 * on the panel. Durum copies the store list under _kilit, then reads per-store errors and last
 * fetch times, orders that did not reach the register, today's order count and total, and the most
 * frequent unmatched items. Today's figures come from local order records when KasaYok is set and
 * from the register database otherwise. The file also holds the cancel-reason tables, the keyword
 * patterns and small types used elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Text.RegularExpressions;
using Alfa;

namespace EldaTix {
 public static partial class Online {
  /// <summary>
  /// Durum takes this lock while it copies _magazalar and while it reads Siparisler() and Veri().
  /// </summary>
  static readonly object _kilit = new object();
  static readonly object _terminal = new object();
  /// <summary>
  /// Starts unsignaled, and each Set releases a single waiting thread before it resets.
  /// </summary>
  static readonly AutoResetEvent _uyan = new AutoResetEvent(false); // "bir şey oldu" sinyali
  static List<TrendyolMagaza> _magazalar = new List<TrendyolMagaza>();
  static Dictionary<string,object> _samba = new Dictionary<string,object>();
  static Dictionary<string,object> _eslesme = new Dictionary<string,object>();
  static DateTime _menuGitti = DateTime.MinValue;
  static readonly Dictionary<string,DateTime> _sonCekme = new Dictionary<string,DateTime>(); // magazaId -> son basarili cekme zamani (baglanti göstergesi)
  static readonly Dictionary<string,string> _magazaHata = new Dictionary<string,string>(); // magazaId -> son hata (göstergedeki satir icin)
  static readonly Dictionary<string,string> _sonLog = new Dictionary<string,string>();
  static string _genelHata = "";                       // magaza-disi genel hata
  static readonly CultureInfo Tr = new CultureInfo("tr-TR");
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  static readonly string[] Sira = new string[] { "Created","Picking","Invoiced","Shipped","Delivered" };
  static readonly Dictionary<string,DateTime> _calOku = new Dictionary<string,DateTime>();
  static readonly string[] Yer = new string[] { "TGO Yemek","Trendyol Yemek","Uber Eats Trendyol Go - Yemek","Uber Eats Trendyol Go" };

  // --- durum (panel) ---
  public static Dictionary<string,object> Durum() {
   List<object> magazalar = new List<object>();
   double bugunTutar = 0; int bugunSipSayi = 0;
   List<TrendyolMagaza> magListe;
   // Copying the list means the loop below runs without holding _kilit.
   lock(_kilit) magListe = _magazalar.ToList();
   foreach(var m in magListe) {
    string hata; lock(_magazaHata) _magazaHata.TryGetValue(m.Id, out hata);
    DateTime sonD; bool varSon = _sonCekme.TryGetValue(m.Id, out sonD);
    // The last fetch time is sent as Unix milliseconds, so a fetch at 1970-01-01 00:00:01 UTC
    // gives 1000. It is sent as null when no fetch is recorded for the store.
    magazalar.Add(J.Obj("ad",m.Ad,"aktif",m.Aktif,"sonCekme", varSon? (object)(long)(sonD.ToUniversalTime()-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds : null,"hata",hata??""));
   }
   // kasaya aktarilamayan (hatali) siparisler
   List<object> bekleyen = new List<object>();
   lock(_kilit) { foreach(var d in Siparisler().Values.Select(J.D).Where(x=>x!=null)) {
    // An order counts as pending when it has no ticketId (zero) and a non-empty error text.
    if(J.Num(J.Get(d,"ticketId"))==0 && J.S(d,"hata").Length>0) bekleyen.Add(J.Obj("kod",J.S(d,"kod"),"hata",J.S(d,"hata")));
   } }
   // bugun gelen siparis sayisi ve tutari
   if(KasaYok) { lock(_kilit) { foreach(var d in Siparisler().Values.Select(J.D).Where(x=>x!=null && !J.IsTrue(x,"deneme") && J.S(x,"durum")!="Cancelled" && J.S(x,"durum")!="UnSupplied")) {
    // A missing olusmaMs becomes 0, which is 1970-01-01, so that order never counts as today.
    DateTime zaman = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds(J.NumOr(J.Get(d,"olusmaMs"),0)).ToLocalTime();
    if(zaman.Date!=DateTime.Now.Date) continue;
    bugunSipSayi++; bugunTutar+=J.Num(d,"tutar");
   } } }
   else try {
    // Counts register tickets dated from the start of today whose tags contain one of three
    // order-number prefixes, where TY- must be followed by a digit.
    var s = Samba.Q("SELECT COUNT(*), COALESCE(SUM(TotalAmount), 0) FROM Tickets WHERE Date >= CONVERT(date, GETDATE()) AND (TicketTags LIKE N'%\"TY-[0-9]%' OR TicketTags LIKE N'%\"YS-%' OR TicketTags LIKE N'%\"MG-%')");
    // When no row comes back, or the query throws, both figures stay at zero.
    if(s.Count>0) { bugunSipSayi = (int)Db.I(s[0][0]); bugunTutar = Db.N(s[0][1]); }
   } catch { }

   // Eslesmeyen — urunu eslestirilemeyen siparis kalemleri
   List<object> eslesmeyen = new List<object>();
   lock(_kilit) {
    // The list holds at most 80 entries, sorted by descending "sayi". A missing "sayi" sorts as 0.
    foreach(var rec in J.D(Veri()["eslesmeyen"]).OrderByDescending(x=>J.NumOr(J.Get(J.D(x.Value),"sayi"),0)).Take(80)) {
     var d = J.D(rec.Value);
     if(d!=null) eslesmeyen.Add(J.Obj("anahtar",rec.Key,"ad",J.S(d,"ad"),"magaza",J.S(d,"magaza"),"sayi",(long)J.NumOr(J.Get(d,"sayi"),0)));
    }
   }
   // Each item gets at most one suggestion. An exception stops the loop, so later items get no
   // "oneri".
   try { foreach(var k in eslesmeyen) { var v=Oneriler(J.S(k as Dictionary<string,object>,"ad"),1); if(v.Count>0){ var o=J.D(v[0]); (k as Dictionary<string,object>)["oneri"]=J.Obj("urunId",J.Get(o,"urunId"),"porsiyon",J.Get(o,"porsiyon"),"puan",J.Get(o,"puan"),"kesin",J.Get(o,"kesin")); } } } catch { }

   // When there is no register, the unmatched list is sent back empty even though it was built
   // above.
   return J.Obj("calisiyor",_calis, "hata",_genelHata, "magazalar",magazalar,
    "bugun",J.Obj("siparis",bugunSipSayi, "tutar",Math.Round(bugunTutar,2)),
    "bekleyen",bekleyen,
    "eslesmeyen",(KasaYok?(object)new List<object>():eslesmeyen),
    "kasaYok",KasaYok);
  }

  // iptal secenekleri: kod, etiket, yerel iptal kodu, Trendyol iptal nedeni
  public static readonly object[][] IptalSecenekleri = new object[][] {
    new object[]{"urun_yok","Ürün yok / tükendi",621,2}, new object[]{"yogun","Çok yoğun / kurye yok",624,1},
    new object[]{"kapali","Restoran kapalı",622,3}, new object[]{"hazirlayamiyor","Sipariş hazırlanamıyor",623,7},
    new object[]{"alan_disi","Teslimat alanı dışında",626,5}, new object[]{"diger","Diğer / sipariş karışıklığı",627,2}};
  static readonly Regex[] NedenKelime = new Regex[]{
    new Regex(@"ürün yok|urun yok|ürünyok|tükendi|tukendi|kalmadı|kalmadi|stok|bitti|mevcut değil|mevcut degil|unavailable|out of stock",RegexOptions.IgnoreCase),
    new Regex(@"yoğun|yogun|kurye yok|busy",RegexOptions.IgnoreCase),
    new Regex(@"kapalı|kapali|kapandı|kapandi|closed",RegexOptions.IgnoreCase),
    new Regex(@"hazırlan|hazirlan|yapılamıyor|yapilamiyor|teknik|arıza|ariza",RegexOptions.IgnoreCase),
    new Regex(@"alan dışı|alan disi|bölge dışı|bolge disi|adres|uzak",RegexOptions.IgnoreCase)};
  /// <summary>
  /// Position i here belongs to pattern i in NedenKelime. "diger" has no pattern.
  /// </summary>
  static readonly string[] NedenKodlari=new string[]{"urun_yok","yogun","kapali","hazirlayamiyor","alan_disi"};

  /// <summary>
  /// MusteriAlanlari compares entries without regard to case.
  /// </summary>
  class PaketAyar { public bool MusteriKarti; public DateTime Zaman; public string Tip="",Departman="",Terminal="",Kullanici="",MusteriTipi="",OdemeOnline="",Iskonto="",Teslimat="",NotGrubu="",Yazdirma=""; public HashSet<string> MusteriAlanlari=new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
  /// <summary>
  /// The message says the ticket was saved to the register but its number could not be read, and
  /// that the order will not be reopened.
  /// </summary>
  public class KaydedildiBulunamadi : Exception { public KaydedildiBulunamadi() : base("Adisyon kasa programına kaydedildi ama numarası okunamadı; kasada \"Online Paket\" etiketli adisyonu kontrol edin (sipariş yeniden açılmayacak).") {} }

  // ürün eşleştirme (ad + porsiyon)
  static readonly HashSet<string> DolguKelime=new HashSet<string>{"ve","ile","adet","porsiyon","pors","boy","cesit","tane","x"};
  class Urun { public long Id; public string Ad="",Norm="",Grup=""; public List<string> Por=new List<string>(); }
  readonly static Dictionary<string,List<object>> _oneriOnbellek=new Dictionary<string,List<object>>();
  /// <summary>
  /// These timestamps start at DateTime.MinValue, which is earlier than any real time.
  /// </summary>
  static DateTime _kalanZaman=DateTime.MinValue;
  static DateTime _kayipZaman=DateTime.MinValue;

  // kurye tipi metni (paketçi/kurye/courier gecer mi)
  static Regex _kuryeTipi=new Regex("paketçi|paketci|kurye|motorcu|courier",RegexOptions.IgnoreCase);
 }
}
