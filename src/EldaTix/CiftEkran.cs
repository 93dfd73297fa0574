using System;
using System.Collections.Generic;
using Alfa;

namespace EldaTix
{
    /// <summary>Müşteri ekranı: ikinci ekranda resim/video gösterimi.</summary>
    public static class CiftEkran
    {
        public static bool Acik;
        public static void Baslat() { throw new NotImplementedException("see issue 7"); }
        public static void Uygula(bool acik) { throw new NotImplementedException("see issue 7"); }
        public static Dictionary<string, object> Durum() { throw new NotImplementedException("see issue 7"); }
        public static Dictionary<string, object> AyarKaydet(Dictionary<string, object> g) { throw new NotImplementedException("see issue 7"); }
        public static Dictionary<string, object> Liste() { throw new NotImplementedException("see issue 7"); }
        public static Dictionary<string, object> OturumYokla(Req q) { throw new NotImplementedException("see issue 7"); }
        public static Dictionary<string, object> KlasorAc(string tur) { throw new NotImplementedException("see issue 7"); }
        public static Dictionary<string, object> YenidenAc() { throw new NotImplementedException("see issue 7"); }
        public static void Sun(Req q, Res s) { throw new NotImplementedException("see issue 7"); }

        public class Oturum
        {
            public Oturum() { throw new NotImplementedException("see issue 7"); }
        }
    }
}
