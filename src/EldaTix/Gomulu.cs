/*
 * Reads resources embedded in the running assembly: it lists names by prefix, checks existence and
 * size, loads bytes, or writes one resource to a file. Each method opens the resource stream
 * itself and reports a missing resource through its return value (false, -1 or null) rather than
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace EldaTix
{
    // Harici araç dosyaları bu programın İÇİNE GÖMÜLÜ kaynak olarak gelir;
    // gerektiğinde buradan okunur ya da diske çıkarılır.
    public static class Gomulu
    {
        static Assembly A { get { return typeof(Gomulu).Assembly; } }

        public static List<string> Adlar(string onek)
        {
            // The prefix match is ordinal and case-sensitive, and the results are sorted by name.
            return A.GetManifestResourceNames()
                    .Where(n => n.StartsWith(onek, StringComparison.Ordinal))
                    .OrderBy(n => n).ToList();
        }

        public static bool Var(string ad) { return A.GetManifestResourceInfo(ad) != null; }

        public static long Boyut(string ad)
        {
            // -1 signals a missing resource, which is distinct from an existing empty resource of
            // length 0.
            using (var s = A.GetManifestResourceStream(ad)) return s == null ? -1 : s.Length;
        }

        public static byte[] Oku(string ad)
        {
            using (var s = A.GetManifestResourceStream(ad))
            {
                if (s == null) return null;
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }

        // Kaynağı diske yaz. Aynı boyutta dosya zaten varsa yeniden yazma;
        // önce geçici dosyaya yazıp sonra hedefin yerine taşı.
        public static bool Cikar(string ad, string hedef)
        {
            using (var s = A.GetManifestResourceStream(ad))
            {
                if (s == null) return false;
                // Only the length is compared, so a file of equal size but different content is
                // kept; any error in this check is ignored and the file is rewritten.
                try { if (File.Exists(hedef) && new FileInfo(hedef).Length == s.Length) return true; } catch { }
                Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                // Writing to a side file first keeps hedef from being left half-written if copying
                // fails; the old file is deleted just before the move because File.Move fails when
                // the target exists.
                var gecici = hedef + ".yaziliyor";
                using (var fs = File.Create(gecici)) s.CopyTo(fs);
                if (File.Exists(hedef)) File.Delete(hedef);
                File.Move(gecici, hedef);
                return true;
            }
        }
    }
}
