using System;
using System.IO;
using Xunit;

namespace SelneVel.Tests
{
    public class SyncTests
    {
        private static readonly DateTime Dun = DateTime.UtcNow.AddDays(-1);

        /// <summary>A catalog whose exe app "Notlar" is built from kaynak/Notlar.exe with two attachments.</summary>
        private static string NotlarKatalogu(string kaynak, string ekUygulama = "")
        {
            return "{\"kategoriler\":[{\"id\":\"a\",\"ad\":\"A\"}],\"uygulamalar\":[{\"id\":\"notlar\",\"ad\":\"Notlar\",\"kategori\":\"a\",\"tur\":\"exe\",\"exe\":\"Notlar.exe\","
                + "\"kaynak\":{\"dosya\":\"" + kaynak + "/Notlar.exe\",\"ekler\":[{\"yol\":\"" + kaynak + "/ayar.txt\"},{\"yol\":\"" + kaynak + "/dil\",\"hedef\":\"diller\"}]}}"
                + ekUygulama + "]}";
        }

        private static string NotlarKaynagi()
        {
            string kaynak = Hub.Gecici();
            Hub.Yaz(Path.Combine(kaynak, "Notlar.exe"), "surum 1", Dun);
            Hub.Yaz(Path.Combine(kaynak, "ayar.txt"), "ayar");
            Hub.Yaz(Path.Combine(kaynak, "dil", "tr.txt"), "merhaba");
            return kaynak;
        }

        [Fact]
        public void EsitlePublishesSourceAndKeepsTheReplacedExe()
        {
            string kaynak = NotlarKaynagi();
            string nas = Hub.Nas(NotlarKatalogu(kaynak));
            string exe = Hub.ExeKopyasi(), home = Hub.Gecici();
            Hub.Calistir(exe, home, "--esitle", "--nas=" + nas);
            string yayin = Path.Combine(nas, "Uygulamalar", "Notlar");
            Assert.Equal("surum 1", File.ReadAllText(Path.Combine(yayin, "Notlar.exe")));
            Assert.Equal("ayar", File.ReadAllText(Path.Combine(yayin, "ayar.txt")));
            Assert.Equal("merhaba", File.ReadAllText(Path.Combine(yayin, "diller", "tr.txt")));
            Assert.Contains("diller", File.ReadAllText(Path.Combine(yayin, "surum.json")));

            Hub.Yaz(Path.Combine(kaynak, "Notlar.exe"), "surum 2", Dun.AddHours(1));
            Hub.Calistir(exe, home, "--esitle", "--nas=" + nas);
            Assert.Equal("surum 2", File.ReadAllText(Path.Combine(yayin, "Notlar.exe")));
            string[] eskiler = Directory.GetFiles(Path.Combine(nas, "_eski", "Notlar"));
            Assert.Single(eskiler);
            Assert.Equal("surum 1", File.ReadAllText(eskiler[0]));
        }

        [Fact]
        public void KurHedefInstallsIntoTheFolder()
        {
            string nas = Hub.Nas("{\"kategoriler\":[],\"uygulamalar\":[]}");
            string hedef = Path.Combine(Hub.Gecici(), "kurulum");
            Hub.Calistir(Hub.ExeKopyasi(), Hub.Gecici(), "--kur-hedef=" + hedef, "--kisayolsuz", "--nas=" + nas);
            Assert.True(File.Exists(Path.Combine(hedef, "norvolorLab.exe")));
            Assert.Contains(nas, File.ReadAllText(Path.Combine(hedef, "veri", "kurulum.json")));
            Assert.True(File.Exists(Path.Combine(hedef, "veri", "uygulamalar.json")));
        }

        [Fact]
        public void InstalledCopyDownloadsUploadsAndReplacesItself()
        {
            string kaynak = NotlarKaynagi();
            // The hub's own source: a copy of this build, newer than the installed exe.
            string hubKaynak = Hub.ExeKopyasi("norvolorLab.exe");
            File.SetLastWriteTimeUtc(hubKaynak, DateTime.UtcNow.AddHours(1));
            string nas = Hub.Nas(NotlarKatalogu(kaynak, ",{\"id\":\"lab\",\"ad\":\"Lab\",\"kategori\":\"a\",\"tur\":\"hub\",\"exe\":\"norvolorLab.exe\",\"klasor\":\"norvolorLab\",\"kaynak\":{\"dosya\":\"" + hubKaynak + "\"}}"));
            string home = Hub.Gecici(), kok = Path.Combine(Hub.Gecici(), "kurulum");
            Hub.Calistir(Hub.ExeKopyasi(), home, "--kur-hedef=" + kok, "--kisayolsuz", "--nas=" + nas);
            string kurulan = Path.Combine(kok, "norvolorLab.exe");

            Hub.Calistir(kurulan, home, "--esitle", "--kisayolsuz", "--nas=" + nas);
            string yerel = Path.Combine(kok, "Uygulamalar", "Notlar");
            Assert.Equal("surum 1", File.ReadAllText(Path.Combine(yerel, "Notlar.exe")));
            Assert.Equal("merhaba", File.ReadAllText(Path.Combine(yerel, "diller", "tr.txt")));
            Assert.Contains("notlar", File.ReadAllText(Path.Combine(kok, "veri", "esitleme.json")));
            Assert.True(File.Exists(Path.Combine(kok, "norvolorLab.eski.exe")));
            Assert.Equal(File.GetLastWriteTimeUtc(hubKaynak), File.GetLastWriteTimeUtc(kurulan));

            // A newer exe built on this computer goes up; its own veri/ stays here.
            Hub.Yaz(Path.Combine(yerel, "Notlar.exe"), "yerel surum", DateTime.UtcNow);
            Hub.Yaz(Path.Combine(yerel, "veri", "ayar.json"), "{}");
            Hub.Calistir(kurulan, home, "--esitle", "--kisayolsuz", "--nas=" + nas);
            Assert.Equal("yerel surum", File.ReadAllText(Path.Combine(nas, "Uygulamalar", "Notlar", "Notlar.exe")));
            Assert.False(Directory.Exists(Path.Combine(nas, "Uygulamalar", "Notlar", "veri")));
            Assert.False(File.Exists(Path.Combine(kok, "norvolorLab.eski.exe")));
        }

        [Fact]
        public void WebMirrorReceivesCatalogAndVersionsOnlyWhenItExists()
        {
            string nas = Hub.Nas(NotlarKatalogu(NotlarKaynagi()));
            string ayna = Hub.Gecici();
            File.WriteAllText(Path.Combine(nas, "web.yol"), ayna + "\n");
            string exe = Hub.ExeKopyasi(), home = Hub.Gecici();
            Hub.Calistir(exe, home, "--esitle", "--nas=" + nas);
            Assert.Equal(File.ReadAllText(Path.Combine(nas, "uygulamalar.json")), File.ReadAllText(Path.Combine(ayna, "uygulamalar.json")));
            Assert.Equal(File.ReadAllText(Path.Combine(nas, "Uygulamalar", "Notlar", "surum.json")), File.ReadAllText(Path.Combine(ayna, "Uygulamalar", "Notlar", "surum.json")));

            string eksik = Path.Combine(Hub.Gecici(), "yok");
            File.WriteAllText(Path.Combine(nas, "web.yol"), eksik);
            Hub.Calistir(exe, home, "--esitle", "--nas=" + nas);
            Assert.False(Directory.Exists(eksik));
        }

        [Fact]
        public void InstalledCopyListsItsOwnCatalogWithoutTheNas()
        {
            string nas = Hub.Nas("{\"kategoriler\":[{\"id\":\"a\",\"ad\":\"A\"}],\"uygulamalar\":[{\"id\":\"notlar\",\"ad\":\"Notlar\",\"kategori\":\"a\",\"tur\":\"exe\",\"exe\":\"Notlar.exe\"}]}");
            string home = Hub.Gecici(), kok = Path.Combine(Hub.Gecici(), "kurulum");
            Hub.Calistir(Hub.ExeKopyasi(), home, "--kur-hedef=" + kok, "--kisayolsuz", "--nas=" + nas);
            File.Delete(Path.Combine(nas, ".nas"));
            using (var hub = new Hub(Path.Combine(kok, "norvolorLab.exe"), home, "--kisayolsuz", "--nas=" + nas))
            {
                Assert.Null(hub.GetJson("/api/durum")["nas"]);
                Assert.Contains("\"id\":\"notlar\"", hub.Get("/api/katalog").Metin);
            }
        }
    }
}
