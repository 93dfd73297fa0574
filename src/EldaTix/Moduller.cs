/*
 * Applies the enabled/disabled module set sent by the cloud and collects per-module status for the
 * panel. Uygula runs under a lock and always forwards to Online, Urunler and CiftEkran. Komutlar
 * is applied on a pool thread only when its on/off state changes, followed by a coalesced status
 * push. Durum builds the "moduller" part of the status frame and skips any module whose status
 * call fails.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Alfa;

namespace EldaTix
{
    /// <summary>
    /// Modüllerin her biri kendi sınıfındadır (Online, Urunler, CiftEkran, Komutlar);
    /// buluttan ayar geldiğinde bu denetleyici hangisinin açık/kapalı olacağını uygular.
    /// </summary>
    public static class Moduller
    {
        static readonly object _kilit = new object();
        /// <summary>
        /// Null means Komutlar has never been applied, and Durum then omits it.
        /// </summary>
        static bool? _komutlar;

        // ---------------------------------------------------------------- uygula
        public static void Uygula(Dictionary<string, object> acik, Dictionary<string, object> ayarlar)
        {
            lock (_kilit)
            {
                Online.Uygula(J.IsTrue(acik, "online"), J.DD(J.Get(ayarlar, "online")));
                Urunler.Uygula(acik);
                CiftEkran.Uygula(J.IsTrue(acik, "ciftekran"));
                bool kom = J.IsTrue(acik, "komutlar");
                // Komutlar is skipped entirely when it is off, has never been applied, and the
                // backup script is absent. If that file exists, even an "off" state is applied
                // once on the first call.
                if (kom || _komutlar == true || System.IO.File.Exists(System.IO.Path.Combine(App.Veri, "yedek", "ENT-Komutlar-ilk.js")))
                {
                    // Yalnız durum değiştiğinde uygula.
                    if (_komutlar != kom)
                    {
                        _komutlar = kom;
                        ThreadPool.QueueUserWorkItem(_ => { Komutlar.Uygula(kom); Bulut.DurumGonderSonra(); });
                    }
                }
            }
        }

        public static void HepsiniDurdur()
        {
            lock (_kilit)
            {
                // Of the modules, only Online is stopped here.
                Online.Durdur();
            }
        }

        public static Dictionary<string, object> Durum()
        {
            var d = new Dictionary<string, object>();
            if (Online.Calisiyor) d["online"] = Online.Durum();
            try { Urunler.DurumEkle(d); } catch { }
            if (_komutlar.HasValue) d["komutlar"] = Komutlar.Durum();
            if (CiftEkran.Acik)
            {
                try
                {
                    var c = CiftEkran.Durum();
                    // Reports only the resource counts and session fields. A missing key or a
                    // wrong type throws and is swallowed, leaving "ciftekran" out.
                    d["ciftekran"] = J.Obj("oturum", c["oturum"], "ekranSayisi", c["ekranSayisi"],
                        "resim", ((List<object>)c["resimler"]).Count, "video", ((List<object>)c["videolar"]).Count,
                        "tarayici", c["tarayici"], "hata", c["oturumHata"]);
                }
                catch { }
            }
            return d;
        }
    }
}
