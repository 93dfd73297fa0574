using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace EldaTix
{
    /// <summary>Buluttan açılıp kapanan modüller (Online, CiftEkran, Komutlar yanında).</summary>
    public static class Urunler
    {
        public static void Uygula(Dictionary<string, object> acik) { throw new NotImplementedException("see issue 5"); }
        public static void DurumEkle(Dictionary<string, object> d) { throw new NotImplementedException("see issue 5"); }
        public static string OnayMesaji() { throw new NotImplementedException("see issue 5"); }
        public static void OnayDenetle(Dictionary<string, object> moduller) { throw new NotImplementedException("see issue 5"); }
        public static bool Istendi(string ad) { throw new NotImplementedException("see issue 5"); }
        public static void Durt() { throw new NotImplementedException("see issue 5"); }

        /// <summary>Windows hizmeti kurulu mu; platform söyleyemiyorsa false.</summary>
        public static bool HizmetVar(string ad)
        {
            try { foreach (var s in ServiceController.GetServices()) if (string.Equals(s.ServiceName, ad, StringComparison.OrdinalIgnoreCase)) return true; }
            catch { }
            return false;
        }
    }
}
