using System;
using System.Collections.Generic;
using Alfa;

namespace EldaTix
{
    /// <summary>Bulutun ayarlar.online.magazalar içinde gönderdiği mağaza (Trendyol Go / Yemeksepeti / Migros).</summary>
    public class TrendyolMagaza
    {
        public string Id = "", Ad = "", MagazaId = "", SaticiId = "", Platform = "ty", Ortam = "", ApiKey = "", ApiSecret = "";
        public bool Aktif = true, OtoKabul;
        public int Hazirlik = 20;
    }

    /// <summary>Trendyol Go yemek siparişleri API'si.</summary>
    public static class TrendyolApi
    {
        static readonly string Yok = "see issue 3";
        public static object[][] IptalNedenleri { get { throw new NotImplementedException(Yok); } }
        public static void Kabul(TrendyolMagaza m, string paket, int hazirlik) { throw new NotImplementedException(Yok); }
        public static void Hazir(TrendyolMagaza m, string paket) { throw new NotImplementedException(Yok); }
        public static void Yolda(TrendyolMagaza m, string paket) { throw new NotImplementedException(Yok); }
        public static void Teslim(TrendyolMagaza m, string paket) { throw new NotImplementedException(Yok); }
        public static void Iptal(TrendyolMagaza m, string paket, List<object> kalemler, int neden) { throw new NotImplementedException(Yok); }
        public static void Calisma(TrendyolMagaza m, string durum) { throw new NotImplementedException(Yok); }
        public static List<Dictionary<string, object>> Restoranlar(TrendyolMagaza m) { throw new NotImplementedException(Yok); }
    }
}
