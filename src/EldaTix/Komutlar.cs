/*
 * Keeps one script row in the point-of-sale database, matched by name and handler, in step with a
 * copy embedded in this assembly. Uygula compares the stored code with the embedded code after
 * normalising both, then either installs the embedded version after backing up the old one, or
 * restores the first backup. Writes go through a parameterised UPDATE followed by a GraphQL
 * cache-reset mutation. The outcome is kept in three static fields that Durum returns, so Durum
 * only reflects the last Uygula call. With the "kuru" option, planned changes are logged and
 * neither backups nor the database are written.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace EldaTix
{
    public static class Komutlar
    {
        private const string BetikAdi = "ENT- Komutlar";
        private const string Isleyici = "pe";

        private static string YedekKlasor
        {
            get { return Path.Combine(App.Veri, "yedek"); }
        }

        private static string IlkYedek
        {
            get { return Path.Combine(YedekKlasor, "ENT-Komutlar-ilk.js"); }
        }

        /// <summary>
        /// Dry-run switch: true whenever the "kuru" key is present in the options, whatever its
        /// value.
        /// </summary>
        private static bool Kuru { get { return Program.Opts.ContainsKey("kuru"); } }

        /// <summary>Düzeltilmiş betik — DLL'den okunur.</summary>
        public static string Gomulu()
        {
            // Reads the whole embedded resource as UTF-8; this is the text that gets installed and
            // compared against.
            using (Stream s = typeof(Komutlar).Assembly
                .GetManifestResourceStream("ENT-Komutlar.js"))
            using (var sr = new StreamReader(s, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        private static string Norm(string s)
        {
            // Null becomes empty, CRLF becomes LF and outer whitespace is trimmed, so "a\r\nb\n"
            // and "a\nb" compare equal.
            return (s ?? "").Replace("\r\n", "\n").Trim();
        }

        /// <returns>Id, Code satırı — betik kasa DB'sinde yoksa null.</returns>
        private static object[] Bul()
        {
            // If several rows share this name and handler, the one with the lowest Id is used.
            List<object[]> r = Samba.Q(
                "SELECT TOP 1 Id, Code FROM Scripts WHERE Name = " + Samba.Lit(BetikAdi) +
                " AND HandlerName = " + Samba.Lit(Isleyici) + " ORDER BY Id");
            return r.Count > 0 ? r[0] : null;
        }

        /// <summary>Betiği SQL ile yazar + kasalara yeniden yükleme haberi yollar.</summary>
        private static void Yaz(long id, string kod)
        {
            using (var cn = new SqlConnection(Alfa.Db.ConnectionString))
            using (var cmd = new SqlCommand(
                "UPDATE Scripts SET Code = @k WHERE Id = @i", cn))
            {
                cmd.Parameters.AddWithValue("@k", kod);
                cmd.Parameters.AddWithValue("@i", id);
                cn.Open();
                cmd.ExecuteNonQuery();
            }
            // The UPDATE has already been committed at this point, so a failed cache-reset is only
            // logged and does not undo the change.
            try
            {
                Samba.Gql("mutation m{x:postResetCacheMessage{id}}");
            }
            catch (Exception ex)
            {
                Alfa.Log.Write("[komutlar] kasalar bilgilendirilemedi (kasa programını yeniden açın): " + ex.Message);
            }
        }

        /// <summary>Açıkken düzeltilmiş betiği kurar (eskisini yedekler);
        /// kapatınca eski betiği geri koyar.</summary>
        public static void Uygula(bool acik)
        {
            try
            {
                object[] row = Bul();
                if (row == null)
                {
                    _durum = "Kasa programında \"ENT- Komutlar\" betiği yok; bu restoranda gerekmiyor.";
                    _bizim = false;
                    _hata = "";
                    return;
                }
                long id = Alfa.Db.I(row[0]);
                string mevcut = Samba.S(row[1]);
                string gomulu = Gomulu();
                // Decides both branches below: installing is skipped when this is true, and
                // restoring is attempted only when it is true.
                bool duzeltilmis = Norm(mevcut) == Norm(gomulu);

                if (acik)
                {
                    if (!duzeltilmis)
                    {
                        Directory.CreateDirectory(YedekKlasor);
                        // The dry run sets only _durum and leaves _bizim and _hata at their
                        // previous values.
                        if (Kuru)
                        {
                            Alfa.Log.Write("[kuru] ENT- Komutlar düzeltilmiş sürümle değiştirilir (eski yedeklenir)");
                            _durum = "(deneme) değiştirilecek";
                            return;
                        }
                        // ilk yedek yalnızca bir kez yazılır
                        if (!File.Exists(IlkYedek))
                            Alfa.Files.Write(IlkYedek, mevcut);
                        // Every install also keeps a timestamped copy. Only the first backup is
                        // used when the script is restored.
                        Alfa.Files.Write(Path.Combine(YedekKlasor,
                            "ENT-Komutlar-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".js"), mevcut);
                        Yaz(id, gomulu);
                        Alfa.Log.Write("[komutlar] ENT- Komutlar düzeltilmiş sürümle değiştirildi; eskisi " + YedekKlasor + " içinde.");
                        Bulut.Olay("modul", "SambaPOS Komutları kuruldu (eski betik yedeklendi).");
                    }
                    _bizim = true;
                    _durum = "Kasada düzeltilmiş sürüm var.";
                    _hata = "";
                }
                else
                {
                    // Restores only while the store still holds the embedded version; if the
                    // script has been edited since, it is left alone.
                    if (duzeltilmis && File.Exists(IlkYedek))
                    {
                        if (Kuru)
                        {
                            Alfa.Log.Write("[kuru] ENT- Komutlar eski haline döner");
                            return;
                        }
                        Yaz(id, Alfa.Files.Read(IlkYedek));
                        Alfa.Log.Write("[komutlar] ENT- Komutlar eski haline döndürüldü.");
                        Bulut.Olay("modul", "SambaPOS Komutları kapatıldı (eski betik geri kondu).");
                    }
                    _bizim = false;
                    // The note appears only when the embedded version is installed but this
                    // machine has no first backup to restore from.
                    _durum = duzeltilmis && !File.Exists(IlkYedek)
                        ? "Düzeltilmiş sürüm kasada (eski yedek bu bilgisayarda yok)."
                        : "";
                    _hata = "";
                }
            }
            catch (Exception ex)
            {
                // On an exception, _bizim and _durum keep whatever values they held before the
                // call.
                _hata = ex.Message;
                Alfa.Log.Write("[komutlar] " + ex.Message);
            }
        }

        private static bool _bizim;
        private static string _durum = "";
        private static string _hata = "";

        public static Dictionary<string, object> Durum()
        {
            // "kurulu" and "calisiyor" both carry _bizim.
            return Alfa.J.Obj("kurulu", _bizim, "calisiyor", _bizim,
                "mesaj", _durum, "hata", _hata);
        }
    }
}
