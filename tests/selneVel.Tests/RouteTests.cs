using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SelneVel.Tests
{
    public class RouteTests
    {
        private const string Katalog = "{\"kategoriler\":[],\"uygulamalar\":["
            + "{\"id\":\"notlar\",\"ad\":\"Notlar\",\"tur\":\"exe\",\"exe\":\"notlar.exe\"},"
            + "{\"id\":\"pano\",\"ad\":\"Pano\",\"tur\":\"web\",\"exe\":\"index.html\"},"
            + "{\"id\":\"belge\",\"ad\":\"Belge\",\"tur\":\"baglanti\",\"url\":\"https://example.org/\"}]}";

        private static string Hata(Hub.Yanit y)
        {
            Assert.Equal(500, y.Durum);
            return (string)Hub.Json.Deserialize<Dictionary<string, object>>(y.Metin)["hata"];
        }

        [Fact]
        public void FolderRoutesHandTheRightFolderToExplorer()
        {
            string nas = Hub.Nas(Katalog), home = Hub.Gecici(), yerel = Path.Combine(Hub.Gecici(), "Ortak");
            File.WriteAllText(Path.Combine(nas, "klasorler.json"), "{\"klasorler\":[{\"id\":\"ortak\",\"ad\":\"Ortak\",\"nas\":\"Paylasim/Ortak\",\"yerel\":\"" + yerel + "\"}]}");
            Hub.Yaz(Path.Combine(yerel, "a.txt"), "a");
            string kok = Path.Combine(Hub.Gecici(), "kurulum");
            Hub.Calistir(Hub.ExeKopyasi(), home, "--kur-hedef=" + kok, "--kisayolsuz", "--nas=" + nas);
            string uygulama = Path.Combine(kok, "Uygulamalar", "Notlar");
            Hub.Yaz(Path.Combine(uygulama, "notlar.exe"), "x");
            using (var hub = new Hub(Path.Combine(kok, "norvolorLab.exe"), home, "--kisayolsuz", "--nas=" + nas))
            {
                Action<string> gosterildi = satir => Hub.Bekle(() => hub.Cikti.Contains(satir + Environment.NewLine), 10);
                Assert.Equal(200, hub.Post("/api/klasor", "{\"id\":\"\"}").Durum);
                gosterildi("explorer: " + kok);
                Assert.Equal(200, hub.Post("/api/klasor", "{\"id\":\"nas\"}").Durum);
                gosterildi("explorer: " + nas);
                Assert.Equal(200, hub.Post("/api/klasor", "{\"id\":\"notlar\"}").Durum);
                gosterildi("explorer: " + uygulama);
                Assert.Equal("Klasör yok", Hata(hub.Post("/api/klasor", "{\"id\":\"yok\"}")));

                Hub.Bekle(() => ((ArrayList)hub.GetJson("/api/klasorler")["klasorler"]).Count == 1, 20);
                Assert.Equal(200, hub.Post("/api/klasor/git", "{\"id\":\"ortak\",\"taraf\":\"yerel\"}").Durum);
                gosterildi("explorer: " + yerel);
                Assert.Equal(200, hub.Post("/api/klasor/git", "{\"id\":\"ortak\",\"taraf\":\"nas\"}").Durum);
                gosterildi("explorer: " + Path.Combine(Path.GetDirectoryName(nas), "Paylasim", "Ortak"));
                Assert.Equal("Klasör tanımı yok", Hata(hub.Post("/api/klasor/git", "{\"id\":\"yok\",\"taraf\":\"nas\"}")));

                Assert.Equal(200, hub.Post("/api/goster", "{\"yol\":\"" + Path.Combine(uygulama, "notlar.exe") + "\"}").Durum);
                gosterildi("> notlar.exe");
                Assert.StartsWith("Dosya bulunamadi", Hata(hub.Post("/api/goster", "{\"yol\":\"" + Path.Combine(kok, "yok.txt") + "\"}")));
            }
        }

        [Fact]
        public void YenidenStartsANewHubOnTheSamePort()
        {
            string exe = Hub.ExeKopyasi();
            try
            {
                using (var hub = new Hub(exe, Hub.Gecici(), "--yokla", "--nas=" + Hub.Nas(Katalog)))
                {
                    Assert.Equal(200, hub.Post("/api/yeniden", "{}").Durum);
                    Assert.True(hub.Islem.WaitForExit(10000));
                    Hub.Bekle(() => Hub.Istek(hub.Port, "GET", "/api/durum", null).Metin.Contains(exe), 30);
                }
            }
            finally { Hub.KlasordekileriBitir(Path.GetDirectoryName(exe)); }
        }

        [Fact]
        public void KurInstallsStartsTheInstalledCopyAndIsRefusedThere()
        {
            string kok = Path.Combine(Hub.Gecici(), "kurulum"), kurulan = Path.Combine(kok, "norvolorLab.exe");
            try
            {
                using (var hub = new Hub(Hub.ExeKopyasi(), Hub.Gecici(), "--kisayolsuz", "--nas=" + Hub.Nas(Katalog)))
                {
                    var y = hub.Post("/api/kur", "{\"hedef\":\"" + kok + "\"}");
                    Assert.Equal(kurulan, Hub.Json.Deserialize<Dictionary<string, object>>(y.Metin)["exe"]);
                    Assert.True(hub.Islem.WaitForExit(10000));
                }
                int port = 0;
                Hub.Bekle(() =>
                {
                    for (int p = 8700; p < 8740 && port == 0; p++)
                        if (Hub.Istek(p, "GET", "/api/durum", null).Metin.Contains("\"exe\":\"" + kurulan + "\"")) port = p;
                    return port != 0;
                }, 30);
                Assert.Contains("\"kurulu\":true", Hub.Istek(port, "GET", "/api/durum", null).Metin);
                Assert.StartsWith("Bu kopya zaten kurulu", Hata(Hub.Istek(port, "POST", "/api/kur", "{\"hedef\":\"" + kok + "2\"}")));
            }
            finally { Hub.KlasordekileriBitir(kok); }
        }

        [Fact]
        public void UygAcStartsExeAndWebAppsAndRefusesTheRest()
        {
            string nas = Hub.Nas(Katalog);
            string klasor = Path.Combine(nas, "Uygulamalar", "Notlar");
            Hub.Betik(Path.Combine(klasor, "notlar.exe"), "echo acildi > \"$(dirname \"$0\")/acildi.txt\"");
            Hub.Yaz(Path.Combine(nas, "Uygulamalar", "Pano", "index.html"), "<p>pano</p>");
            string home = Hub.Gecici();
            using (var hub = new Hub(Hub.ExeKopyasi(), home, "--nas=" + nas))
            {
                Assert.Contains("basladi", hub.Post("/api/uyg/ac", "{\"id\":\"notlar\"}").Metin);
                Hub.Bekle(() => File.Exists(Path.Combine(klasor, "acildi.txt")), 10);
                Assert.Contains("basladi", hub.Post("/api/uyg/ac", "{\"id\":\"pano\"}").Metin);
                Hub.Bekle(() => File.Exists(Path.Combine(home, "tarayici.txt")), 10);
                Assert.Equal("http://127.0.0.1:" + hub.Port + "/u/pano/", File.ReadAllText(Path.Combine(home, "tarayici.txt")).Trim());
                Assert.Equal("Bilinmeyen uygulama", Hata(hub.Post("/api/uyg/ac", "{\"id\":\"yok\"}")));
                Assert.Contains("başlatılabilir bir uygulama değil", Hata(hub.Post("/api/uyg/ac", "{\"id\":\"belge\"}")));
            }
        }

        [Fact]
        public void LogReturnsOnlyTheLinesAfterSonra()
        {
            using (var hub = new Hub(Hub.ExeKopyasi(), Hub.Gecici(), "--nas=" + Hub.Nas(Katalog)))
            {
                int sira = (int)hub.GetJson("/api/log")["sira"];
                hub.Post("/api/uyg/ac", "{\"id\":\"yok\"}");
                var sonra = hub.GetJson("/api/log?sonra=" + sira);
                var satirlar = (ArrayList)sonra["satirlar"];
                Assert.Equal((int)sonra["sira"] - sira, satirlar.Count);
                Assert.Contains("Bilinmeyen uygulama", (string)satirlar[satirlar.Count - 1]);
                Assert.Empty((ArrayList)hub.GetJson("/api/log?sonra=" + sonra["sira"])["satirlar"]);
            }
        }

        [Fact]
        public void EsitleStartsAPassAtOnce()
        {
            string nas = Hub.Nas("{\"kategoriler\":[],\"uygulamalar\":[]}");
            string kaynak = Path.Combine(Hub.Gecici(), "yeni.exe");
            Hub.Yaz(kaynak, "yeni");
            using (var hub = new Hub(Hub.ExeKopyasi(), Hub.Gecici(), "--nas=" + nas))
            {
                Hub.Bekle(() => ((string)hub.GetJson("/api/durum")["mesaj"]).StartsWith("Eşitlendi"), 20);
                File.WriteAllText(Path.Combine(nas, "uygulamalar.json"), "{\"kategoriler\":[],\"uygulamalar\":[{\"id\":\"yeni\",\"ad\":\"Yeni\",\"tur\":\"exe\",\"exe\":\"yeni.exe\",\"kaynak\":{\"dosya\":\"" + kaynak + "\"}}]}");
                Assert.Equal(200, hub.Post("/api/esitle", "{}").Durum);
                Hub.Bekle(() => hub.Get("/api/katalog").Metin.Contains("\"durum\":\"nasta\""), 20);
                Assert.True(File.Exists(Path.Combine(nas, "Uygulamalar", "Yeni", "yeni.exe")));
            }
        }

        [Fact]
        public void CraftUpdateRunsTheScriptThroughPowerShellOneAtATime()
        {
            // Under Mono the hub's "D:\\Craft\\arac\\craft.ps1" is a file of that literal name in its working folder.
            // MONO_IOMAP would turn the backslashes into folders here, so mv gives the name.
            string exe = Hub.ExeKopyasi(), klasor = Path.GetDirectoryName(exe);
            File.WriteAllText(Path.Combine(klasor, "craft.ps1"), "\"guncellendi $args\"\n[Console]::Error.WriteLine('uyari')\nStart-Sleep -Seconds 2\nexit 3\n");
            using (Process p = Process.Start(new ProcessStartInfo("mv", "craft.ps1 \"D:\\Craft\\arac\\craft.ps1\"") { WorkingDirectory = klasor, UseShellExecute = false })) p.WaitForExit();
            using (var hub = new Hub(exe, Hub.Gecici(), "--nas=" + Hub.Nas(Katalog)))
            {
                Assert.Equal(true, hub.GetJson("/api/durum")["craftAraci"]);
                Hub.Yanit y = hub.Post("/api/craft/guncelle", "{\"ad\":\"*\"}");
                Assert.Equal(200, y.Durum);
                Assert.Contains("\"basladi\":\"-Tumu\"", y.Metin);
                Assert.Equal("Zaten bir guncelleme suruyor.", Hata(hub.Post("/api/craft/guncelle", "{\"ad\":\"*\"}")));
                Hub.Bekle(() => hub.Get("/api/log").Metin.Contains("Craft guncelleme bitti (cikis 3)"), 60);
                // Each line is "time<TAB>kind<TAB>text".
                var satirlar = ((ArrayList)hub.GetJson("/api/log")["satirlar"]).Cast<string>().Select(l => l.Substring(l.IndexOf('\t') + 1)).ToList();
                Assert.Contains("bilgi\tguncellendi guncelle -Tumu", satirlar);
                Assert.Contains("hata\tuyari", satirlar);
                Assert.Contains("hata\tCraft guncelleme bitti (cikis 3)", satirlar);
            }
        }

        [Fact]
        public void SmallRoutesAnswerWithTheirOwnErrors()
        {
            using (var hub = new Hub(Hub.ExeKopyasi(), Hub.Gecici(), "--nas=" + Hub.Nas(Katalog)))
            {
                Assert.Equal("Dosya verisi bos.", Hata(hub.Post("/api/kaydet?ad=model.3mf", "kisa govde")));
                Assert.Equal("Gecersiz ad.", Hata(hub.Post("/api/craft/guncelle", "{\"ad\":\"a;b\"}")));
                for (int i = 0; i < 2; i++)
                    Assert.StartsWith("craft.ps1 bulunamadi", Hata(hub.Post("/api/craft/guncelle", "{\"ad\":\"*\"}")));
                Assert.Equal(404, hub.Get("/api/simge?id=yok").Durum);
            }
        }
    }
}
