using System;
using System.Collections.Generic;
using Alfa;

namespace EldaTix
{
    /// <summary>Yemeksepeti ve Migros sipariş API'leri; siparişler Trendyol paketi biçimine çevrilir.</summary>
    public static class YsMigros
    {
        static readonly string Yok = "see issue 3";
        public static object[][] YsNedenleri { get { throw new NotImplementedException(Yok); } }
        public static List<Dictionary<string, object>> Cek(TrendyolMagaza m) { throw new NotImplementedException(Yok); }
        public static Tuple<Dictionary<string, object>, Dictionary<string, object>> Cevir(TrendyolMagaza m, Dictionary<string, object> ham) { throw new NotImplementedException(Yok); }
        public static void Bildir(TrendyolMagaza m, Dictionary<string, object> r, string durum) { throw new NotImplementedException(Yok); }
        public static void Iptal(TrendyolMagaza m, Dictionary<string, object> r, int neden) { throw new NotImplementedException(Yok); }
        public static void CalismaYaz(TrendyolMagaza m, string durum, bool yogun) { throw new NotImplementedException(Yok); }
        public static string CalismaOku(TrendyolMagaza m) { throw new NotImplementedException(Yok); }
    }
}
