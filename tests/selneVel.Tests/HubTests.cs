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
    }
}
