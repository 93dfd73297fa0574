/*
 * Checks that AnahtarYaz stores the key trimmed and upper-cased while keeping the config's other
 * fields, and that it leaves an unparsable config untouched.
 */
using Alfa;
using EldaTix;
using Xunit;

namespace MimeroPOS.Client.Tests
{
    public class AlfaTests
    {
        [Fact]
        public void AnahtarYaz_config_jsonu_koruyarak_gunceller()
        {
            Ortam.Hazirla();
            Files.Write(Cfg.PathFile, "{\"server\":\"sunucu\",\"fisKopya\":2}");
            App.AnahtarYaz("  abc12 ");
            var c = Cfg.Read();
            Assert.Equal("ABC12", J.S(c, "anahtar"));
            Assert.Equal("sunucu", J.S(c, "server"));
            Assert.Equal(2, J.Num(c, "fisKopya"));

            Files.Write(Cfg.PathFile, "{\"server\":\"sunucu\",");                 // bozuk dosya: üzerine yazılmaz
            // The broken config makes the call throw instead of writing the file.
            Assert.ThrowsAny<System.Exception>(() => App.AnahtarYaz("xyz"));
            Assert.Equal("{\"server\":\"sunucu\",", Files.Read(Cfg.PathFile));
        }
    }
}
