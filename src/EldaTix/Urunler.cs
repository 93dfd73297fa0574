using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Alfa;

namespace EldaTix
{
    /// <summary>Buluttan açılıp kapanan modüller ("moduller": online, ciftekran, komutlar, qrmenu ...):
    /// uygulananlar durumda bildirilir, bağlanınca onay mesajıyla buluta söylenir, yeni ayarda değişenler denetlenir.</summary>
    public static class Urunler
    {
        static readonly object _kilit = new object();
        static Dictionary<string, object> _acik;

        static List<object> Acilanlar(Dictionary<string, object> m)
        {
            return (m ?? new Dictionary<string, object>()).Where(kv => kv.Value is bool && (bool)kv.Value).Select(kv => (object)kv.Key).OrderBy(x => (string)x).ToList();
        }

        public static void Uygula(Dictionary<string, object> acik)
        {
            lock (_kilit) _acik = new Dictionary<string, object>(acik ?? new Dictionary<string, object>());
        }

        public static void DurumEkle(Dictionary<string, object> d)
        {
            lock (_kilit) d["moduller"] = Acilanlar(_acik);
        }

        /// <summary>Bağlanınca gönderilen onay: bu bilgisayarda uygulanan modüller; henüz ayar yoksa null.</summary>
        public static string OnayMesaji()
        {
            lock (_kilit) return _acik == null ? null : J.Str(J.Obj("tip", "onay", "moduller", Acilanlar(_acik), "surum", App.Surum));
        }

        /// <summary>Yeni ayar uygulanmadan önce: açılan/kapanan modüller günlüğe ve buluta bildirilir.</summary>
        public static void OnayDenetle(Dictionary<string, object> moduller)
        {
            List<object> once, sonra = Acilanlar(moduller);
            lock (_kilit) once = Acilanlar(_acik);
            foreach (var m in sonra.Except(once)) { Log.Write("Modül açıldı: " + m); Bulut.Olay("modul", "Modül açıldı: " + m); }
            foreach (var m in once.Except(sonra)) { Log.Write("Modül kapatıldı: " + m); Bulut.Olay("modul", "Modül kapatıldı: " + m); }
        }

        public static bool Istendi(string ad) { lock (_kilit) return J.IsTrue(_acik, ad); }

        /// <summary>Kasa ayarı değişti: durum ve ürün listesi hemen yeniden gönderilir.</summary>
        public static void Durt()
        {
            Bulut.DurumGonderSonra();
            if (Online.Calisiyor) ThreadPool.QueueUserWorkItem(_ => Online.MenuGonder());
        }

        /// <summary>Windows hizmeti kurulu mu; platform söyleyemiyorsa false.</summary>
        public static bool HizmetVar(string ad)
        {
            try { foreach (var s in ServiceController.GetServices()) if (string.Equals(s.ServiceName, ad, StringComparison.OrdinalIgnoreCase)) return true; }
            catch { }
            return false;
        }
    }
}
