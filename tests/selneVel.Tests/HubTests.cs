using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SelneVel.Tests
{
    public class HubTests
    {
        private const string Katalog = "{\"kategoriler\":[{\"id\":\"araclar\",\"ad\":\"Araçlar\"}],\"uygulamalar\":["
            + "{\"id\":\"notlar\",\"ad\":\"Notlar\",\"kategori\":\"araclar\",\"tur\":\"exe\",\"exe\":\"notlar.exe\"},"
            + "{\"id\":\"pano\",\"ad\":\"Pano\",\"kategori\":\"araclar\",\"tur\":\"web\",\"exe\":\"index.html\"}]}";

        [Fact]
        public void StartedHubServesItsNasAndCatalogAndRefusesOtherOrigins()
        {
            string nas = Hub.Nas(Katalog);
            using (var hub = new Hub(Hub.ExeKopyasi(), Hub.Gecici(), "--nas=" + nas))
            {
                Hub.Bekle(() => (string)hub.GetJson("/api/durum")["nas"] == nas, 20);
                Assert.Contains("Arayuz: http://127.0.0.1:" + hub.Port + "/", hub.Cikti);
                var katalog = hub.GetJson("/api/katalog");
                Assert.Equal("araclar", ((Dictionary<string, object>)((ArrayList)katalog["kategoriler"])[0])["id"]);
                var uygulamalar = (ArrayList)katalog["uygulamalar"];
                Assert.Equal(2, uygulamalar.Count);
                foreach (Dictionary<string, object> u in uygulamalar) Assert.Equal("araclar", u["kategori"]);
                Assert.Equal(403, Hub.Istek(hub.Port, "GET", "/api/durum", null, "http://baska.ornek").Durum);
            }
        }

        [Fact]
        public void RootServesTheEmbeddedPage()
        {
            using (var hub = new Hub(Hub.ExeKopyasi(), Hub.Gecici(), "--nas=" + Hub.Gecici()))
            {
                var sayfa = hub.Get("/");
                Assert.Equal(200, sayfa.Durum);
                Assert.Contains("/api/katalog", sayfa.Metin);
                Assert.DoesNotContain("Arayuz dosyasi bulunamadi", sayfa.Metin);
            }
        }

        [Fact]
        public void WebAppFilesAreServedUnderItsFolderOnly()
        {
            string nas = Hub.Nas(Katalog);
            string paket = Path.Combine(nas, "Uygulamalar", "Pano");
            Hub.Yaz(Path.Combine(paket, "index.html"), "<p>pano</p>");
            Hub.Yaz(Path.Combine(paket, "js", "uyg.js"), "var x;");
            Hub.Yaz(Path.Combine(nas, "Uygulamalar", "gizli.txt"), "GIZLI-ICERIK");
            using (var hub = new Hub(Hub.ExeKopyasi(), Hub.Gecici(), "--nas=" + nas))
            {
                Assert.Equal(301, hub.Get("/u/pano").Durum);
                Assert.Equal("<p>pano</p>", hub.Get("/u/pano/").Metin);
                var js = hub.Get("/u/pano/js/uyg.js");
                Assert.Equal("var x;", js.Metin);
                string kacis = HamIstek(hub.Port, "/u/pano/js/../../gizli.txt");
                Assert.DoesNotContain("GIZLI-ICERIK", kacis);
                Assert.StartsWith("HTTP/1.1 301", kacis);
            }
        }

        /// <summary>Sends the path as written, without the client's own ../ folding.</summary>
        private static string HamIstek(int port, string yol)
        {
            using (var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", port))
            using (var akis = tcp.GetStream())
            {
                byte[] istek = System.Text.Encoding.ASCII.GetBytes("GET " + yol + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nConnection: close\r\n\r\n");
                akis.Write(istek, 0, istek.Length);
                return new StreamReader(akis).ReadToEnd();
            }
        }

        [Fact]
        public void BrowserFlagOpensTheSystemBrowserAtTheInstallPanelInSetupMode()
        {
            string home = Hub.Gecici();
            using (var hub = new Hub(Hub.ExeKopyasi(), home, "--browser", "--kur", "--nas=" + Hub.Nas(Katalog)))
            {
                string kayit = Path.Combine(home, "tarayici.txt");
                Hub.Bekle(() => File.Exists(kayit), 20);
                Assert.Equal("http://127.0.0.1:" + hub.Port + "/#kur", File.ReadAllText(kayit).Trim());
            }
        }

        [Fact]
        public void BusyDefaultPortMovesTheHubToTheNextOne()
        {
            var dolu = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 8700);
            try { dolu.Start(); } catch (System.Net.Sockets.SocketException) { /* already taken by another program */ }
            try
            {
                using (var hub = new Hub(Hub.ExeKopyasi(), Hub.Gecici(), "--yokla", "--nas=" + Hub.Nas(Katalog)))
                {
                    Assert.InRange(hub.Port, 8701, 8739);
                    Assert.Contains("Port 8700 mesgul", hub.Cikti);
                }
            }
            finally { dolu.Stop(); }
        }
    }
}
