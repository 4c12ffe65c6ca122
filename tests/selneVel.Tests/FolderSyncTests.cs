using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SelneVel.Tests
{
    public class FolderSyncTests
    {
        private readonly string _nas = Hub.Nas("{\"kategoriler\":[],\"uygulamalar\":[]}");
        private readonly string _home = Hub.Gecici();
        private readonly string _yerel = Path.Combine(Hub.Gecici(), "Ortak");
        private string NasTarafi { get { return Path.Combine(Path.GetDirectoryName(_nas), "Paylasim", "Ortak"); } }

        /// <summary>Writes klasorler.json with the given pairs and installs a copy against this NAS.</summary>
        private string Kur(string klasorler)
        {
            File.WriteAllText(Path.Combine(_nas, "klasorler.json"), "{\"klasorler\":[" + klasorler + "]}");
            string kok = Path.Combine(Hub.Gecici(), "kurulum");
            Hub.Calistir(Hub.ExeKopyasi(), _home, "--kur-hedef=" + kok, "--kisayolsuz", "--nas=" + _nas);
            return Path.Combine(kok, "norvolorLab.exe");
        }

        private string OrtakCifti()
        {
            return "{\"id\":\"ortak\",\"ad\":\"Ortak\",\"nas\":\"Paylasim\\\\Ortak\",\"yerel\":\"" + _yerel + "\","
                + "\"haric\":[\"Gecici\"],\"haricAdlar\":[\"node_modules\"],\"haricDesenler\":[\"*.tmp\"]}";
        }

        private static string Arsiv(string kok, string tur, string ad)
        {
            return Path.Combine(kok, "_System", "Esitleme", tur, DateTime.Now.ToString("yyyy-MM-dd"), ad);
        }

        [Fact]
        public void KlasorSyncsBothWaysKeepsConflictsAndRemovalsAndHonoursExclusions()
        {
            string exe = Kur(OrtakCifti());
            DateTime saat = DateTime.UtcNow.AddHours(-3);
            Hub.Yaz(Path.Combine(_yerel, "a.txt"), "a", saat);
            Hub.Yaz(Path.Combine(_yerel, "c.txt"), "c", saat);
            Hub.Yaz(Path.Combine(NasTarafi, "alt", "b.txt"), "b", saat);
            Hub.Yaz(Path.Combine(_yerel, "Gecici", "x.txt"), "x");
            Hub.Yaz(Path.Combine(_yerel, "src", "node_modules", "y.js"), "y");
            Hub.Yaz(Path.Combine(_yerel, "z.tmp"), "z");
            Hub.Calistir(exe, _home, "--klasor", "--nas=" + _nas);
            Assert.Equal("a", File.ReadAllText(Path.Combine(NasTarafi, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(_yerel, "alt", "b.txt")));
            Assert.False(Directory.Exists(Path.Combine(NasTarafi, "Gecici")));
            Assert.False(Directory.Exists(Path.Combine(NasTarafi, "src", "node_modules")));
            Assert.False(File.Exists(Path.Combine(NasTarafi, "z.tmp")));

            // c.txt changes on both sides (this computer's copy is newer); a.txt goes here.
            Hub.Yaz(Path.Combine(NasTarafi, "c.txt"), "c nas", saat.AddHours(1));
            Hub.Yaz(Path.Combine(_yerel, "c.txt"), "c yerel", saat.AddHours(2));
            File.Delete(Path.Combine(_yerel, "a.txt"));
            Hub.Calistir(exe, _home, "--klasor", "--nas=" + _nas);
            Assert.Equal("c yerel", File.ReadAllText(Path.Combine(NasTarafi, "c.txt")));
            Assert.Equal("c nas", File.ReadAllText(Arsiv(NasTarafi, "Cakisma", "c.txt")));
            Assert.False(File.Exists(Path.Combine(NasTarafi, "a.txt")));
            Assert.Equal("a", File.ReadAllText(Arsiv(NasTarafi, "Silinen", "a.txt")));

            // alt cannot be listed on this computer: its unchanged copy on the NAS stays.
            string alt = Path.Combine(_yerel, "alt");
            using (Process p = Process.Start("chmod", "000 \"" + alt + "\"")) p.WaitForExit();
            Hub.Calistir(exe, _home, "--klasor", "--yetkisiz", "--nas=" + _nas);
            using (Process p = Process.Start("chmod", "755 \"" + alt + "\"")) p.WaitForExit();
            Assert.Equal("b", File.ReadAllText(Path.Combine(NasTarafi, "alt", "b.txt")));
        }

        [Fact]
        public void MassRemovalWaitsForApproval()
        {
            string exe = Kur(OrtakCifti());
            for (int i = 0; i <= 120; i++) Hub.Yaz(Path.Combine(_yerel, "f" + i + ".txt"), "f");
            Hub.Calistir(exe, _home, "--klasor", "--nas=" + _nas);
            for (int i = 1; i <= 120; i++) File.Delete(Path.Combine(_yerel, "f" + i + ".txt"));

            using (var hub = new Hub(exe, _home, "--nas=" + _nas))
            {
                Func<Dictionary<string, object>> kart = () =>
                {
                    var liste = (ArrayList)hub.GetJson("/api/klasorler")["klasorler"];
                    return liste.Count == 0 ? new Dictionary<string, object> { { "durum", "" } } : (Dictionary<string, object>)liste[0];
                };
                Hub.Bekle(() => (string)kart()["durum"] == "onay", 30);
                Assert.Equal(120, kart()["bekleyenKaldirma"]);
                Assert.Equal(121, Directory.GetFiles(NasTarafi).Length);

                Assert.Equal(200, hub.Post("/api/klasor/onay", "{\"id\":\"ortak\"}").Durum);
                Hub.Bekle(() => (string)kart()["durum"] == "guncel", 30);
                Assert.Single(Directory.GetFiles(NasTarafi));
                Assert.Equal(120, Directory.GetFiles(Path.GetDirectoryName(Arsiv(NasTarafi, "Silinen", "x"))).Length);
            }
        }

        [Fact]
        public void LocalSettingsTurnPairsOffAndMoveThemToTheDesktop()
        {
            string kapali = Path.Combine(Hub.Gecici(), "Kapali"), paylasilan = Path.Combine(Hub.Gecici(), "Paylasilan");
            string exe = Kur("{\"id\":\"p1\",\"ad\":\"Bir\",\"nas\":\"Paylasim\\\\Bir\",\"yerel\":\"" + kapali + "\"},"
                + "{\"id\":\"p2\",\"ad\":\"Iki\",\"nas\":\"Paylasim\\\\Iki\",\"yerel\":\"" + paylasilan + "\"}");
            string paylasim = Path.Combine(Path.GetDirectoryName(_nas), "Paylasim");
            Hub.Yaz(Path.Combine(paylasim, "Bir", "bir.txt"), "1");
            Hub.Yaz(Path.Combine(paylasim, "Iki", "iki.txt"), "2");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe), "veri", "klasorler.yerel.json"),
                "{\"p1\":\"kapali\",\"p2\":\"{Masaustu}/Iki\"}");
            Hub.Calistir(exe, _home, "--klasor", "--nas=" + _nas);
            Assert.False(Directory.Exists(kapali));
            Assert.False(Directory.Exists(paylasilan));
            Assert.Equal("2", File.ReadAllText(Path.Combine(_home, "Desktop", "Iki", "iki.txt")));
        }
    }
}
