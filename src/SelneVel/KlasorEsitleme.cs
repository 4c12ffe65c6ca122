/*
 * Runs a two-way sync between local folders and NAS folders listed in klasorler.json. A background
 * thread calls RunSyncPass every ten minutes, or at once when SimdiEsitle signals it. For each
 * definition the pass takes a lock file on the NAS side and scans both trees. It then compares
 * every relative path with the base record saved at the end of the previous pass and decides which
 * files to copy, which conflicts to resolve and which folders to create or remove. Removed files
 * and losing conflict versions are moved into an archive on their own side. Per-folder status
 * cards in Durumlar are shared with callers under Kilit, and Json serializes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SelneVel
{
    // Klasör eşitleme: çift yönlü. İki tarafta da değişen dosyada en yeni olan
    // kazanır, öbürü SİLİNMEZ, _System\Esitleme\ altına taşınır. Son eşitlemede
    // iki tarafta da birebir aynı olanlara dokunmaz: boyut + zaman damgası.
    // Kopya önce geçici adla yazılır, sonra yerine taşınır.
    internal static class KlasorEsitleme
    {
        // Arşiv, NAS klasörünün içinde _System altında tutulur ve eşitlemeye girmez
        private const string ArsivGoreli = @"_System\Esitleme";
        // Zaman damgası karşılaştırmasındaki tolerans
        private static readonly long Tol = TimeSpan.FromSeconds(2).Ticks;
        // Kopyalanan dosyaya taşınan öz bitleri
        private const FileAttributes TasinanOz = FileAttributes.Hidden | FileAttributes.System;
        // Oluşturulan klasöre taşınan öz bitleri
        private const FileAttributes KlasorOz = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;

        /// <summary>
        /// One scanned or remembered entry per relative path: Boyut is the length in bytes, Tarih
        /// is the last write time in UTC ticks, and Klasor marks a folder. The base file stores
        /// only Klasor, Boyut and Tarih, so Attributes stays at its default in entries read back by
        /// TabanOku.
        /// </summary>
        private sealed class SyncItem
        {
            public long Boyut;
            public long Tarih;
            public bool Klasor;
            public FileAttributes Attributes;
        }

        /// <summary>
        /// Status cards keyed by definition id. DurumBul, DurumAl, Json and the list changes in
        /// RunSyncPass hold Kilit, while the sync code writes individual card fields without it.
        /// </summary>
        public static readonly List<KlasorDurum> Durumlar = new List<KlasorDurum>();
        private static readonly object Kilit = new object();   // Durumlar listesinin kilidi
        /// <summary>
        /// An auto-reset event: one Set releases one WaitOne. If it is set while a pass is running,
        /// the following wait returns at once and another pass starts.
        /// </summary>
        private static readonly AutoResetEvent Tetik = new AutoResetEvent(false);
        /// <summary>
        /// Set for the length of RunSyncPass, so a call that arrives while a pass is running
        /// returns without doing anything.
        /// </summary>
        public static volatile bool Calisiyor;

        public static void Baslat()
        {
            // The loop never exits; a failed pass is logged and the thread still waits for the
            // next timer or signal.
            var t = new Thread(delegate()
            {
                Thread.Sleep(5000);          // NAS köprüsü önce otursun
                while (true)
                {
                    try { RunSyncPass(); }
                    catch (Exception e) { Lab.Gunluk("hata", "Klasor esitleme: " + e.Message); }
                    // Returns after ten minutes, or earlier if SimdiEsitle has set the event.
                    Tetik.WaitOne(TimeSpan.FromMinutes(10));   // 10 dakikada bir ya da SimdiEsitle ile hemen
                }
            });
            t.IsBackground = true;
            t.Name = "klasor-esitleme";
            t.Start();
        }

        public static void SimdiEsitle()
        {
            // Wakes the sync thread from its wait. The call itself does not wait for the pass.
            Tetik.Set();
        }

        /// <summary>
        /// Returns the card with this id, or null when no pass has created one yet.
        /// </summary>
        public static KlasorDurum DurumBul(string id)
        {
            lock (Kilit)
            {
                foreach (var d in Durumlar) if (d.Id == id) return d;
            }
            return null;
        }

        /// <summary>
        /// Finds the card for the definition, or creates and registers a new one. It also refreshes
        /// the display name in case the definition changed it.
        /// </summary>
        private static KlasorDurum DurumAl(KlasorTanim t)
        {
            lock (Kilit)
            {
                foreach (var d in Durumlar) if (d.Id == t.Id) { d.Ad = t.Ad; return d; }
                var y = new KlasorDurum { Id = t.Id, Ad = t.Ad };
                Durumlar.Add(y);
                return y;
            }
        }

        /// <summary>
        /// Returns the value as a string, or null when the key is missing or its value is null.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        {
            object o;
            return (d.TryGetValue(k, out o) && o != null) ? Convert.ToString(o) : null;
        }

        /// <summary>
        /// JavaScriptSerializer turns JSON arrays into ArrayList, so a missing key or a non-array
        /// value gives an empty list; null elements are skipped.
        /// </summary>
        private static List<string> L(Dictionary<string, object> d, string k)
        {
            var r = new List<string>();
            object o;
            if (d.TryGetValue(k, out o) && o is System.Collections.ArrayList)
                foreach (object e in (System.Collections.ArrayList)o) if (e != null) r.Add(Convert.ToString(e));
            return r;
        }

        // "*" ve "?" joker anlamında; Regex özel karakterleri kaçırılıyor
        private static Regex Desen(string joker)
        {
            // Example: "*.tmp" is escaped to \*\.tmp and becomes ^.*\.tmp$; "a?.doc" becomes
            // ^a.\.doc$. The match is case-insensitive and covers the whole name.
            return new Regex("^" + Regex.Escape(joker).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Reads a root object whose "klasorler" array holds objects with id, ad, nas, yerel and
        /// optional haric, haricAdlar and haricDesenler. A missing file gives an empty list. Errors
        /// in the shared file propagate to RunSyncPass, but errors in the local override file are
        /// logged and ignored.
        /// </summary>
        private static List<KlasorTanim> TanimlariOku(string nasLab)
        {
            var r = new List<KlasorTanim>();
            var yol = Path.Combine(nasLab, "klasorler.json");
            if (!File.Exists(yol)) return r;

            var js = new JavaScriptSerializer();
            var kok = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(yol, Encoding.UTF8));
            // Yerel hedef bilgisayarlar arası farklı olabildiği için bilgisayara özel ayar dosyası
            Dictionary<string, object> yerel = null;
            try
            {
                var yy = Path.Combine(Lab.Kok, "veri", "klasorler.yerel.json");
                if (File.Exists(yy)) yerel = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(yy, Encoding.UTF8));
            }
            catch (Exception e) { Lab.Gunluk("hata", "klasorler.yerel.json okunamadi: " + e.Message); }

            object ko;
            if (!kok.TryGetValue("klasorler", out ko) || !(ko is System.Collections.ArrayList)) return r;
            foreach (Dictionary<string, object> m in (System.Collections.ArrayList)ko)
            {
                var t = new KlasorTanim { Id = S(m, "id"), Ad = S(m, "ad"), Nas = S(m, "nas"), Yerel = S(m, "yerel") };
                // Entries without an id, a NAS path or a local path are dropped.
                if (string.IsNullOrEmpty(t.Id) || string.IsNullOrEmpty(t.Nas) || string.IsNullOrEmpty(t.Yerel)) continue;
                if (string.IsNullOrEmpty(t.Ad)) t.Ad = t.Id;
                var y = yerel == null ? null : S(yerel, t.Id);
                if (y != null)
                {
                    // A local override of "kapali", in any case and with spaces trimmed, turns the
                    // folder off on this computer. A blank override keeps the shared local path.
                    if (string.Equals(y.Trim(), "kapali", StringComparison.OrdinalIgnoreCase)) continue;
                    if (y.Trim() != "") t.Yerel = y.Trim();
                }
                // {Masaustu} is replaced with this user's desktop folder before %VAR% expansion,
                // so "{Masaustu}\Proje" becomes <desktop>\Proje.
                t.Yerel = Environment.ExpandEnvironmentVariables(
                    t.Yerel.Replace("{Masaustu}", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));

                // The archive folder is excluded first, so archived copies are never scanned or
                // synced back.
                t.HaricYollar.Add(ArsivGoreli);
                // Leading and trailing backslashes are trimmed so the entry matches HaricMi's
                // "a\b" relative form.
                foreach (string h in L(m, "haric")) t.HaricYollar.Add(h.Trim(new char[] { '\\' }));
                // Names in haricAdlar are compared with folder names, and patterns in
                // haricDesenler with file names (see HaricMi).
                t.HaricAdlar = L(m, "haricAdlar");
                foreach (string h in L(m, "haricDesenler")) t.HaricDesenler.Add(Desen(h));
                // Kendi geçici kopya ekimiz hiçbir zaman eşitlemeye girmez
                t.HaricDesenler.Add(Desen("*.esitleniyor"));
                r.Add(t);
            }
            return r;
        }

        // Tek tur: tanımlı klasörleri eşitle, sonra tanımdan kalkanların kartını düşür.
        public static void RunSyncPass()
        {
            // Exits when Lab reports it is not set up, or when another pass holds the flag.
            if (!Lab.Kurulu || Calisiyor) return;
            Calisiyor = true;
            try
            {
                // Uses the known NAS root or searches for one. If none is found, every card gets
                // an unreachable message and no folder is touched.
                var nas = Lab.NasKok ?? Lab.NasBul();
                if (nas == null)
                {
                    lock (Kilit) foreach (var d in Durumlar) { d.Durum = ""; d.Mesaj = "NAS'a ulaşılamıyor"; }
                    return;
                }

                List<KlasorTanim> tanimlar;
                // If the definitions cannot be read, the whole pass is skipped and the existing
                // cards keep their last state.
                try { tanimlar = TanimlariOku(nas); }
                catch (Exception e) { Lab.Gunluk("hata", "klasorler.json okunamadi: " + e.Message); return; }

                // NAS tarafındaki yollar, NAS lab klasörünün bir üstüne göredir
                var nasPaylasimKok = Path.GetDirectoryName(nas.TrimEnd('\\'));
                foreach (KlasorTanim t in tanimlar)
                {
                    var d = DurumAl(t);
                    d.Yerel = t.Yerel;
                    // Example: a NAS lab root of \\srv\share\Lab\ is trimmed, its parent is
                    // \\srv\share, and a definition nas value of "Projeler" gives
                    // \\srv\share\Projeler.
                    d.Nas = Path.Combine(nasPaylasimKok, t.Nas);
                    // A failure in one folder is recorded on its own card, and the loop continues
                    // with the next definition.
                    try { CiftEsitle(t, d); }
                    catch (Exception e)
                    {
                        // -1 is the progress value the code uses when there is no percentage to
                        // show.
                        d.Durum = "hata"; d.Mesaj = "Hata: " + e.Message; d.Ilerleme = -1;
                        Lab.Gunluk("hata", t.Ad + " esitleme: " + e.Message);
                    }
                }
                // Tanım dosyasından silinen klasörün kartını da düşür
                lock (Kilit) Durumlar.RemoveAll(delegate(KlasorDurum x)
                {
                    // Removes cards whose id is not among the definitions read. This includes
                    // folders switched off locally with "kapali", since TanimlariOku skips them.
                    return !tanimlar.Exists(delegate(KlasorTanim t) { return t.Id == x.Id; });
                });
            }
            finally { Calisiyor = false; }
        }

        /// <summary>
        /// Prepares one local/NAS pair: it loads the base, applies the missing-folder safety
        /// checks, creates both roots and the archive, takes the shared lock file, and then runs
        /// Esitle.
        /// </summary>
        private static void CiftEsitle(KlasorTanim t, KlasorDurum d)
        {
            var yerel = d.Yerel.TrimEnd('\\');
            var nas = d.Nas.TrimEnd('\\');
            // imza: taban kaydı bu yol çiftine ait mi; yollar değişirse taban yok sayılır
            var imzaDegeri = yerel + "|" + nas;
            // If the stored signature differs, the base comes back empty. The pass then treats
            // every path as new, so nothing is archived as removed, and files that exist on both
            // sides with different content are settled by the newer write time.
            var taban = TabanOku(t.Id, imzaDegeri);
            var yerelVar = Directory.Exists(yerel);
            var nasVar = Directory.Exists(nas);

            // Taban varken bir taraf yoksa eşitleme, oradaki her şeyi silinmiş
            // sanacağı için güvenlik gereği durdurulur.
            if (taban.Count > 0 && !yerelVar)
            {
                d.Durum = "hata";
                d.Mesaj = "Bu bilgisayardaki klasör bulunamadı: " + yerel + " (güvenlik için durduruldu)";
                return;
            }
            if (taban.Count > 0 && !nasVar)
            {
                d.Durum = "hata";
                d.Mesaj = "NAS'taki klasör bulunamadı: " + nas + " (güvenlik için durduruldu)";
                return;
            }
            // With no base and one side missing, the checks above do not stop the pass. The
            // missing root is created below, and the whole content of the other side is copied
            // into it.
            if (!yerelVar && !nasVar)
            {
                d.Durum = ""; d.Mesaj = "İki tarafta da klasör yok";
                return;
            }
            Directory.CreateDirectory(yerel);
            Directory.CreateDirectory(nas);
            var arsivKok = Path.Combine(nas, ArsivGoreli);
            // The archive root lives inside the NAS folder, and the lock file is placed there too.
            // Arsivle creates the local archive folders as needed.
            Directory.CreateDirectory(arsivKok);

            // Aynı NAS klasörünü iki bilgisayar aynı anda eşitlemesin: paylaşılan
            // klasöre kilit dosyası konur; 3 saatten eski kilit unutulmuş sayılıp
            // silinir. Kilit alınamazsa bu turdan çıkılır.
            var kilit = Path.Combine(arsivKok, ".kilit");
            try
            {
                var fi = new FileInfo(kilit);
                // A lock whose last write is more than three hours old is deleted. Any error here
                // is ignored, and if the lock still exists, CreateNew below fails.
                if (fi.Exists && (DateTime.UtcNow - fi.LastWriteTimeUtc) > TimeSpan.FromHours(3)) fi.Delete();
            }
            catch { }
            FileStream kilitDos;
            // CreateNew throws IOException when the file already exists, which means another
            // machine holds the lock. DeleteOnClose removes the file when the stream is disposed,
            // including when Esitle throws. Other exceptions, such as access errors, reach the
            // catch in RunSyncPass.
            try { kilitDos = new FileStream(kilit, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException) { d.Mesaj = "Başka bir bilgisayar eşitliyor, sonra denenecek"; return; }
            using (kilitDos)
            {
                // Machine name and local time are written so anyone who opens the lock file can
                // see its holder. The write also refreshes the last write time that the three-hour
                // check reads.
                var b = Encoding.UTF8.GetBytes(Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                kilitDos.Write(b, 0, b.Length);
                kilitDos.Flush();
                // From here on, every path used by Esitle carries the \\?\ prefix, while the card
                // keeps the plain paths for display.
                Esitle(t, d, UzunYol(yerel), UzunYol(nas), taban, imzaDegeri);
            }
        }

        // MAX_PATH'i aş
        private static string UzunYol(string p)
        {
            // Paths on non-Windows separators, or already prefixed, are returned unchanged.
            // Otherwise C:\Data becomes \\?\C:\Data and \\srv\share\x becomes \\?\UNC\srv\share\x.
            if (Path.DirectorySeparatorChar != '\\' || p.StartsWith(@"\\?\")) return p;
            p = Path.GetFullPath(p);
            return p.StartsWith(@"\\") ? @"\\?\UNC\" + p.Substring(2) : @"\\?\" + p;
        }

        // Asıl eşitleme: iki tarafı gezer, tabanla karşılaştırır, kopyalar ve arşivler;
        // ilerleme kopyalama boyunca güncellenir.
        private static void Esitle(KlasorTanim t, KlasorDurum d, string yerel, string nas, Dictionary<string, SyncItem> taban, string imza)
        {
            // Counts unreadable entries from both scans plus failed copies and archive moves; it
            // ends up as the card's Hata value.
            var hata = 0;

            d.Durum = "taraniyor"; d.Mesaj = "Taranıyor…"; d.Ilerleme = -1;
            var okunamayan = new List<string>();
            // esleme holds the local scan and eski holds the NAS scan. Both scans add to the same
            // unreadable-prefix list and error count.
            var esleme = Tara(yerel, t, okunamayan, ref hata);
            var eski = Tara(nas, t, okunamayan, ref hata);
            // Tabanda çok kayıt varken bir tarafta hiç dosya görünmüyorsa her şeyi
            // silinmiş saymamak için durulur; yalnız dosyalar sayılır.
            int yerelDosya = 0, nasDosya = 0;
            foreach (var o in esleme.Values) if (!o.Klasor) yerelDosya++;
            foreach (var o in eski.Values) if (!o.Klasor) nasDosya++;
            // taban.Count includes folder entries, while the side counts hold files only. Example:
            // a base of 51 entries and a NAS scan with zero files stops the pass. With 50 base
            // entries or fewer, an empty side is processed normally, and its missing files are
            // treated as removals.
            if (taban.Count > 50 && (yerelDosya == 0 || nasDosya == 0))
            {
                d.Durum = "hata"; d.Mesaj = ((yerelDosya == 0 ? "Bu bilgisayardaki" : "NAS'taki") + " klasör boş görünüyor; güvenlik için eşitleme durduruldu");
                Lab.Gunluk("hata", t.Ad + ": " + d.Mesaj);
                return;
            }

            var kop_eski = new List<string>();             // bu bilgisayara iniyor
            var kop_yerel = new List<string>();            // NAS'a gidiyor
            var cakisma_yeniTaraf_eski = new List<string>(); // bu bilgisayardaki kazandı, NAS'taki arşive
            var cakisma_yeniTaraf_yerel = new List<string>(); // NAS'taki kazandı, bu bilgisayardaki arşive
            var geneldSil_yerelde = new List<string>();    // NAS'ta kaldırılmış, burada arşive taşınacak
            var geneldSil_eski = new List<string>();       // bu bilgisayarda kaldırılmış, NAS'ta arşive taşınacak
            // Built from scratch on each pass, so a path that is not written here is forgotten. An
            // example is a path that has vanished from both sides.
            var yeniTaban = new Dictionary<string, SyncItem>(StringComparer.OrdinalIgnoreCase);

            // The union of paths from both scans and the base. It is case-insensitive, so "A.txt"
            // and "a.txt" count as one path.
            var butunler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in esleme.Keys) butunler.Add(k);
            foreach (var k in eski.Keys) butunler.Add(k);
            foreach (var k in taban.Keys) butunler.Add(k);

            var klasor_esleme = new List<string>();        // NAS'ta yok, oluştur
            var klasor_eski = new List<string>();          // bu bilgisayarda yok, oluştur
            var bosKlasorDusur_yerel = new List<string>();         // NAS'ta kaldırılmış, burada boşsa kaldır
            var bosKlasorDusur_eski = new List<string>();          // bu bilgisayarda kaldırılmış, NAS'ta boşsa kaldır

            foreach (var rel in butunler)
            {
                SyncItem ez, en, one;
                esleme.TryGetValue(rel, out ez);
                eski.TryGetValue(rel, out en);
                taban.TryGetValue(rel, out one);
                // Under a folder that could not be listed on either side nothing is known, so the
                // path keeps its base entry and is compared again on the next pass.
                if (okunamayan.Exists(p => rel.StartsWith(p, StringComparison.OrdinalIgnoreCase))) { if (one != null) yeniTaban[rel] = one; continue; }
                // A path missing from both sides but recorded as a folder in the base also enters
                // the folder branch. It matches none of the cases there, so it drops out of the
                // new base.
                bool ezJ = (ez != null && ez.Klasor) || (ez == null && en == null && one != null && one.Klasor);
                bool enJ = (en != null && en.Klasor) || (ez == null && en == null && one != null && one.Klasor);

                // Klasörler (ya da bir tarafta dosya öbüründe klasör): iki tarafta
                // da varsa dokunulmaz; tek taraftaysa tabana göre oluşturulur ya da kaldırılır
                if (ezJ || enJ)
                {
                    // When one side has a folder and the other a file, this line records the path
                    // as a folder, and neither side's item is copied.
                    if (ez != null && en != null) { yeniTaban[rel] = new SyncItem { Klasor = true }; continue; }
                    // A local-only folder that is in the base was removed on the NAS, so it is
                    // removed here if empty. One missing from the base is new and is created on
                    // the NAS. The next branch is the mirror case.
                    if (ez != null) { if (one != null) bosKlasorDusur_yerel.Add(rel); else klasor_esleme.Add(rel); }
                    else if (en != null) { if (one != null) bosKlasorDusur_eski.Add(rel); else klasor_eski.Add(rel); }
                    continue;
                }

                // Example: the base has 100 bytes at time T. The local file now has 120 bytes and
                // the NAS still has 100 bytes at T, so only the local file changed and it is
                // copied to the NAS. If both differ from the base, the later write wins, and a tie
                // goes to the local file.
                if (ez != null && en != null)
                {
                    // iki taraf birebir aynıysa yapılacak bir şey yok
                    if (Ayni(ez, en)) { yeniTaban[rel] = ez; continue; }
                    // yalnız bir taraf tabandan farklıysa o taraf değişmiştir, öbürüne gider
                    bool yeniYerel = one == null || !Ayni(ez, one), yeniNas = one == null || !Ayni(en, one);
                    if (yeniYerel && !yeniNas) kop_yerel.Add(rel);
                    else if (!yeniYerel && yeniNas) kop_eski.Add(rel);
                    // ikisi de değişmişse (ya da taban yoksa) en yeni olan kazanır,
                    // öbürü arşive taşınır
                    else if (ez.Tarih >= en.Tarih) cakisma_yeniTaraf_eski.Add(rel);
                    else cakisma_yeniTaraf_yerel.Add(rel);
                }
                else if (ez != null)
                {
                    // If the local-only file differs from the base, or is not in it, it was added
                    // or edited here, and it is copied to the NAS. An edit therefore wins over a
                    // removal on the other side.
                    if (one != null && Ayni(ez, one)) geneldSil_yerelde.Add(rel);   // NAS'ta kaldırılmış, burada değişmemiş
                    else kop_yerel.Add(rel);
                }
                else if (en != null)
                {
                    // A NAS-only file equal to the base was removed on this computer, so it is
                    // archived on the NAS. Otherwise it is copied down.
                    if (one != null && Ayni(en, one)) geneldSil_eski.Add(rel);
                    else kop_eski.Add(rel);
                }
            }

            // Çok sayıda kaldırma varsa kullanıcının onayı beklenir
            var kaldir_sil = geneldSil_yerelde.Count + geneldSil_eski.Count;
            var silmeSerbest = true;
            int tabanDosya = 0;
            foreach (var o in taban.Values) if (!o.Klasor) tabanDosya++;
            // Integer arithmetic. Example: with 1000 base files, 300 removals exceed both 100 and
            // 1000/4 = 250, so they wait for approval. With 200 removals they go ahead.
            if (kaldir_sil > 100 && kaldir_sil > tabanDosya / 4 && !d.SilmeOnayi)
            {
                silmeSerbest = false;
                d.BekleyenKaldirma = kaldir_sil;
                Lab.Gunluk("bilgi", t.Ad + ": " + kaldir_sil + " dosya kaldirma bekliyor, onay isteniyor (yerel " + geneldSil_yerelde.Count + ", NAS " + geneldSil_eski.Count + ")");
            }
            else d.BekleyenKaldirma = 0;
            // The approval is cleared after each pass, so one approval covers a single pass.
            d.SilmeOnayi = false;

            long toplam = 0, biten = 0;
            // Total bytes of all planned copies, in both directions and including conflicts, used
            // as the progress denominator.
            foreach (var rel in kop_yerel) toplam += esleme[rel].Boyut;
            foreach (var rel in cakisma_yeniTaraf_eski) toplam += esleme[rel].Boyut;
            foreach (var rel in kop_eski) toplam += eski[rel].Boyut;
            foreach (var rel in cakisma_yeniTaraf_yerel) toplam += eski[rel].Boyut;
            var gonderilen = kop_yerel.Count + kop_eski.Count + cakisma_yeniTaraf_eski.Count + cakisma_yeniTaraf_yerel.Count;
            int gonderildi = 0, gelen = 0, kaldirilan = 0, cakismaSayi = 0;
            // Archive subfolder named by the pass's local date in yyyy-MM-dd form, so every file
            // archived in one pass shares it.
            var damga = DateTime.Now.ToString("yyyy-MM-dd");

            d.Durum = gonderilen > 0 ? "kopyalaniyor" : "taraniyor";
            d.Ilerleme = gonderilen > 0 ? 0 : -1;
            // Receives the bytes copied so far of the current file. Example: with toplam 400,
            // biten 100 and 100 bytes into the current file, progress is 50. With nothing to copy
            // it reports 100.
            Action<long> ilerle = delegate(long n2) { d.Ilerleme = toplam > 0 ? (int)Math.Min(100, (biten + n2) * 100 / toplam) : 100; };

            // klasörler önce oluşturulur
            foreach (var rel in klasor_esleme) if (KlasorOlustur(Path.Combine(yerel, rel), Path.Combine(nas, rel), esleme[rel])) yeniTaban[rel] = new SyncItem { Klasor = true };
            // Folders are created before any file copy. Local-only new folders are made on the NAS
            // in the line above, and NAS-only ones are made here, each with the source's
            // attributes.
            foreach (var rel in klasor_eski) if (KlasorOlustur(Path.Combine(nas, rel), Path.Combine(yerel, rel), eski[rel])) yeniTaban[rel] = new SyncItem { Klasor = true };

            // Copies one file and updates the base. A non-null cakismaTaraf means the target's
            // current version is archived under Cakisma instead of deleted. On failure, the old
            // base entry is restored, or the path is dropped if it had none. The file's bytes
            // count toward progress either way, so the bar can still reach 100.
            Func<string, string, string, SyncItem, string, bool> kopyala = delegate(string rel, string kaynakKok, string hedefKok, SyncItem o, string cakismaTaraf)
            {
                d.Mesaj = (kaynakKok == yerel ? "NAS'a gönderiliyor: " : "NAS'tan alınıyor: ") + rel;
                // hedefte eski sürüm varsa: normalde silinir, çakışmada arşive taşınır
                Action kaldir = delegate
                {
                    if (cakismaTaraf == null)
                    {
                        // The attributes are reset first so that a read-only old version can be
                        // deleted.
                        File.SetAttributes(Path.Combine(hedefKok, rel), FileAttributes.Normal);
                        File.Delete(Path.Combine(hedefKok, rel));
                    }
                    else Arsivle(hedefKok, rel, "Cakisma", damga);
                };
                try
                {
                    DosyaKopyala(Path.Combine(kaynakKok, rel), Path.Combine(hedefKok, rel), kaynakKok, hedefKok, rel, ilerle, kaldir);
                    biten += o.Boyut;
                    yeniTaban[rel] = o;
                    return true;
                }
                catch (Exception e)
                {
                    hata++;
                    Lab.Gunluk("hata", t.Ad + ": " + rel + " kopyalanamadi: " + e.Message);
                    SyncItem eski1;
                    if (taban.TryGetValue(rel, out eski1)) yeniTaban[rel] = eski1;   // eski taban kaydı kalır, sonraki turda yeniden denenir
                    biten += o.Boyut;
                    return false;
                }
            };
            // Plain uploads and downloads run first, then the two conflict lists.
            foreach (var rel in kop_yerel) if (kopyala(rel, yerel, nas, esleme[rel], null)) gonderildi++;
            foreach (var rel in kop_eski) if (kopyala(rel, nas, yerel, eski[rel], null)) gelen++;
            // The local version is newer: it is copied to the NAS, and the NAS version is moved
            // into the NAS archive under Cakisma.
            foreach (var rel in cakisma_yeniTaraf_eski)
                if (kopyala(rel, yerel, nas, esleme[rel], "nas")) { gonderildi++; cakismaSayi++; Lab.Gunluk("bilgi", t.Ad + ": cakisma, bu bilgisayardaki yeni: " + rel); }
            foreach (var rel in cakisma_yeniTaraf_yerel)
                if (kopyala(rel, nas, yerel, eski[rel], "yerel")) { gelen++; cakismaSayi++; Lab.Gunluk("bilgi", t.Ad + ": cakisma, NAS'taki yeni: " + rel); }

            // Removals run only when the approval check above allowed them.
            if (silmeSerbest)
            {
                d.Mesaj = "Kaldırılanlar arşive taşınıyor…";
                foreach (var rel in geneldSil_yerelde)
                {
                    // Moves the file into the local folder's own _System\Esitleme\Silinen\<date>
                    // tree. That tree is excluded from scans by the same relative path. A failed
                    // move keeps the base entry, so the next pass tries again.
                    try { Arsivle(yerel, rel, "Silinen", damga); kaldirilan++; }
                    catch (Exception e) { hata++; yeniTaban[rel] = taban[rel]; Lab.Gunluk("hata", t.Ad + ": " + rel + " arsive tasinamadi: " + e.Message); }
                }
                foreach (var rel in geneldSil_eski)
                {
                    try { Arsivle(nas, rel, "Silinen", damga); kaldirilan++; }
                    catch (Exception e) { hata++; yeniTaban[rel] = taban[rel]; Lab.Gunluk("hata", t.Ad + ": NAS " + rel + " arsive tasinamadi: " + e.Message); }
                }
                // Runs after the files are archived so the folders may be empty by now. Each side
                // removes the folders that the other side no longer has.
                BosKlasorleriKaldir(yerel, bosKlasorDusur_yerel, yeniTaban);
                BosKlasorleriKaldir(nas, bosKlasorDusur_eski, yeniTaban);
            }
            else
            {
                // onay beklenirken kaldırılacaklar tabanda eskisi gibi kalır
                foreach (var rel in geneldSil_yerelde) yeniTaban[rel] = taban[rel];
                foreach (var rel in geneldSil_eski) yeniTaban[rel] = taban[rel];
                // The folders keep their base entries while approval is pending, so a later
                // approved pass still sees them as removed on the other side.
                foreach (var rel in bosKlasorDusur_yerel) yeniTaban[rel] = new SyncItem { Klasor = true };
                foreach (var rel in bosKlasorDusur_eski) yeniTaban[rel] = new SyncItem { Klasor = true };
            }

            // Written after every action, so the base records what actually happened, including
            // restored entries for failures.
            TabanYaz(t.Id, imza, yeniTaban);
            int sonDosya = 0;
            foreach (var o in yeniTaban.Values) if (!o.Klasor) sonDosya++;
            d.Dosya = sonDosya;
            d.Gonderilen = gonderildi; d.Alinan = gelen; d.Kaldirilan = kaldirilan; d.Cakisma = cakismaSayi; d.Hata = hata;
            d.Son = DateTime.Now;
            d.Ilerleme = -1;
            // A pending approval takes precedence over errors, and errors take precedence over the
            // up-to-date state.
            d.Durum = d.BekleyenKaldirma > 0 ? "onay" : hata > 0 ? "uyari" : "guncel";
            var tanim = new List<string>();
            if (gonderildi > 0) tanim.Add(gonderildi + " gönderildi");
            if (gelen > 0) tanim.Add(gelen + " alındı");
            if (kaldirilan > 0) tanim.Add(kaldirilan + " arşive kaldırıldı");
            if (cakismaSayi > 0) tanim.Add(cakismaSayi + " çakışma");
            if (hata > 0) tanim.Add(hata + " dosya atlandı");
            d.Mesaj = d.BekleyenKaldirma > 0
                ? d.BekleyenKaldirma + " dosya öbür bilgisayarda kaldırılmış; onaylarsanız burada da arşive taşınır"
                : "Eşitlendi " + d.Son.ToString("HH:mm") + (tanim.Count > 0 ? " · " + string.Join(", ", tanim) : " · değişiklik yok");
            // Logged only when the pass sent something, archived something or hit an error.
            if (gonderilen > 0 || kaldirilan > 0 || hata > 0)
                Lab.Gunluk("bilgi", t.Ad + ": " + (tanim.Count > 0 ? string.Join(", ", tanim) : "degisiklik yok") + " (" + sonDosya + " dosya)");
        }

        // Klasör ağacını gezer; hariç tutulanlar atlanır. Okunamayan dosya/klasör hata sayılır.
        // Okunamayan klasörün yol öneki okunamayan listesine eklenir.
        private static Dictionary<string, SyncItem> Tara(string kok, KlasorTanim t, List<string> okunamayan, ref int hata)
        {
            // An iterative depth-first walk using a stack of (folder, relative prefix) pairs. Keys
            // are relative paths joined with backslashes, and the root itself gets no entry.
            var r = new Dictionary<string, SyncItem>(StringComparer.OrdinalIgnoreCase);
            var yigin = new Stack<KeyValuePair<DirectoryInfo, string>>();
            yigin.Push(new KeyValuePair<DirectoryInfo, string>(new DirectoryInfo(kok), ""));
            while (yigin.Count > 0)
            {
                var a = yigin.Pop();
                IEnumerable<FileSystemInfo> girdiler;
                // The listing is copied into a list so that enumeration errors are caught here.
                // The failed folder's prefix is recorded: the root gives "", and "A\B" gives
                // "A\B\".
                try { girdiler = new List<FileSystemInfo>(a.Key.EnumerateFileSystemInfos()); }
                catch (Exception e) { hata++; okunamayan.Add(a.Value.Length == 0 ? "" : a.Value + "\\"); Lab.Gunluk("hata", "Okunamadi: " + a.Key.FullName + " (" + e.Message + ")"); continue; }
                foreach (FileSystemInfo f in girdiler)
                {
                    string rel = a.Value.Length == 0 ? f.Name : a.Value + "\\" + f.Name;
                    // Excluded folders are skipped and never pushed, so nothing under them is
                    // scanned.
                    if (HaricMi(t, rel, f.Name, f is DirectoryInfo)) continue;
                    DirectoryInfo dir = f as DirectoryInfo;
                    try
                    {
                        if (dir != null)
                        {
                            // A folder is recorded with its attributes and pushed so its contents
                            // are walked later.
                            r[rel] = new SyncItem { Klasor = true, Attributes = f.Attributes };
                            yigin.Push(new KeyValuePair<DirectoryInfo, string>(dir, rel));
                        }
                        else
                        {
                            FileInfo fi = (FileInfo)f;
                            r[rel] = new SyncItem { Boyut = fi.Length, Tarih = fi.LastWriteTimeUtc.Ticks, Attributes = fi.Attributes };
                        }
                    }
                    catch (Exception e) { hata++; Lab.Gunluk("hata", "Okunamadi: " + rel + " (" + e.Message + ")"); }
                }
            }
            return r;
        }

        private static bool HaricMi(KlasorTanim t, string rel, string ad, bool klasor)
        {
            // Path exclusions match the path itself or anything under it: "Arsiv" excludes "Arsiv"
            // and "Arsiv\x" but not "Arsivler".
            foreach (string h in t.HaricYollar) if (rel.Equals(h, StringComparison.OrdinalIgnoreCase) || rel.StartsWith(h + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            if (klasor)
            {
                foreach (string h in t.HaricAdlar) if (ad.Equals(h, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            // Name patterns apply to files; for folders the method has already returned above.
            foreach (Regex r in t.HaricDesenler) if (r.IsMatch(ad)) return true;
            return false;
        }

        private static bool Ayni(SyncItem a, SyncItem b)
        {
            // Equal size and write times within Tol. Example: two 10-byte files 3 s apart are
            // treated as different.
            return a.Boyut == b.Boyut && Math.Abs(a.Tarih - b.Tarih) <= Tol;
        }

        private static bool KlasorOlustur(string kaynak, string hedef, SyncItem o)
        {
            try
            {
                // CreateDirectory returns the existing folder without error if it is already
                // there.
                var d = Directory.CreateDirectory(hedef);
                // Only ReadOnly, Hidden and System are carried over to the new folder. A failure
                // keeps the folder out of the base, so the next pass creates it again.
                FileAttributes k = o.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                if (k != 0) d.Attributes = d.Attributes | k;
                return true;
            }
            catch { return false; }
        }

        // Hedefte eksik üst klasörleri oluşturur ve kaynaktaki öz bitlerini onlara taşır.
        private static void KlasorOzleriniTasi(string kaynakKok, string hedefKok, string rel)
        {
            // For "A\B\c.txt" this creates A and then A\B if they are missing. The last part is
            // the file name and is skipped. Folders that already exist keep their own attributes.
            string[] parcalar = rel.Split('\\');
            string birikmis = "";
            for (int i = 0; i < parcalar.Length - 1; i++)
            {
                birikmis = birikmis.Length == 0 ? parcalar[i] : birikmis + "\\" + parcalar[i];
                var hedef = new DirectoryInfo(Path.Combine(hedefKok, birikmis));
                if (hedef.Exists) continue;
                hedef.Create();
                try
                {
                    var kaynakDir = new DirectoryInfo(Path.Combine(kaynakKok, birikmis));
                    FileAttributes k = kaynakDir.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                    if (k != 0) hedef.Attributes = hedef.Attributes | k;
                }
                catch { }
            }
        }

        // Kopya önce geçici adla yazılır; tamamlanınca eski sürüm kaldırılır ve
        // geçici dosya yerine taşınır. Hata olursa geçici dosya silinir.
        private static void DosyaKopyala(string kaynak, string hedef, string kaynakKok, string hedefKok, string rel, Action<long> ilerleme, Action eskiyiSakla)
        {
            // Missing parent folders on the target are created first, with the source folders'
            // attributes.
            KlasorOzleriniTasi(kaynakKok, hedefKok, rel);
            var kaynakInfo = new FileInfo(kaynak);
            // The temp name, such as "x.docx.esitleniyor", matches the *.esitleniyor pattern, so a
            // leftover temp file is never synced.
            string gecici = hedef + ".esitleniyor";
            var ara = new byte[1048576];
            long gidilen = 0;
            try
            {
                // The source is opened with ReadWrite and Delete sharing so that files held open
                // by other programs can still be read.
                using (var giris = new FileStream(kaynak, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
                using (var cikis = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    int n;
                    while ((n = giris.Read(ara, 0, ara.Length)) > 0) { cikis.Write(ara, 0, n); gidilen += n; ilerleme(gidilen); }
                }
                // The source's write time is copied so the next scan finds both sides equal within
                // Tol.
                File.SetLastWriteTimeUtc(gecici, kaynakInfo.LastWriteTimeUtc);
                // The old target is removed or archived only after the temp copy is complete,
                // because File.Move does not overwrite an existing file.
                if (File.Exists(hedef)) eskiyiSakla();
                File.Move(gecici, hedef);
            }
            catch { try { if (File.Exists(gecici)) File.Delete(gecici); } catch { } throw; }
            // Hidden and System are copied after the move; ReadOnly is not copied onto files.
            var oz = kaynakInfo.Attributes & (FileAttributes.Hidden | FileAttributes.System);
            if (oz != 0) try { File.SetAttributes(hedef, File.GetAttributes(hedef) | oz); } catch { }
        }

        // Dosyayı kendi tarafındaki _System\Esitleme\<tür>\<tarih>\ altına taşır;
        // aynı adda dosya varsa ada saat, o da varsa rastgele ek eklenir.
        private static void Arsivle(string kok, string rel, string tur, string damga)
        {
            // Example: rel "A\b.txt", type Silinen and date D give
            // <kok>\_System\Esitleme\Silinen\D\A\b.txt. A name clash adds " (HHmmss)", and a
            // second clash adds a dash and six hex characters from a new GUID.
            string kaynak = Path.Combine(kok, rel);
            string hedef = Path.Combine(kok, ArsivGoreli, tur, damga, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(hedef));
            if (File.Exists(hedef)) hedef = Path.Combine(Path.GetDirectoryName(hedef), Path.GetFileNameWithoutExtension(hedef) + " (" + DateTime.Now.ToString("HHmmss") + ")" + Path.GetExtension(hedef));
            if (File.Exists(hedef)) hedef = Path.Combine(Path.GetDirectoryName(hedef), Path.GetFileNameWithoutExtension(hedef) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + Path.GetExtension(hedef));
            FileAttributes oz = File.GetAttributes(kaynak);
            // ReadOnly is cleared before the move.
            if ((oz & FileAttributes.ReadOnly) != 0) File.SetAttributes(kaynak, oz & ~FileAttributes.ReadOnly);
            File.Move(kaynak, hedef);
        }

        // Öbür tarafta kaldırılmış klasörleri en derindekinden başlayarak kaldırır;
        // içi boş değilse ya da silinemezse tabanda klasör olarak kalır.
        private static void BosKlasorleriKaldir(string kok, List<string> rels, Dictionary<string, SyncItem> yeniTaban)
        {
            // Sorting by length, longest first, handles child folders before their parents: "A\B"
            // comes before "A".
            rels.Sort(delegate(string a, string b) { return b.Length.CompareTo(a.Length); });
            foreach (string rel in rels)
            {
                try
                {
                    var dir = new DirectoryInfo(Path.Combine(kok, rel));
                    // A folder that is already gone gets no base entry and is forgotten.
                    if (!dir.Exists) continue;
                    using (var girdiler = dir.EnumerateFileSystemInfos().GetEnumerator())
                    {
                        // A folder that is not empty stays in the base as a folder, so it is
                        // checked again on the next pass.
                        if (girdiler.MoveNext()) { yeniTaban[rel] = new SyncItem { Klasor = true }; continue; }
                    }
                    // All attribute bits are reset so that a read-only folder can be deleted;
                    // Delete(false) refuses non-empty folders.
                    dir.Attributes = FileAttributes.Directory;
                    dir.Delete(false);
                }
                catch { yeniTaban[rel] = new SyncItem { Klasor = true }; }
            }
        }

        private static string TabanYolu(string id)
        {
            // One base file per definition id, under this computer's veri folder.
            return Path.Combine(Lab.Kok, "veri", "klasor_" + id + ".tsv");
        }

        private static Dictionary<string, SyncItem> TabanOku(string id, string imza)
        {
            var r = new Dictionary<string, SyncItem>(StringComparer.OrdinalIgnoreCase);
            string yol = TabanYolu(id);
            if (!File.Exists(yol)) return r;
            try
            {
                string[] satirlar = File.ReadAllLines(yol, Encoding.UTF8);
                // The format is a "#signature" line followed by lines of D or F, size, ticks and
                // relative path, separated by tabs. Lines with fewer than four fields are skipped.
                // Any parse error empties the whole base, which then behaves like a first sync.
                if (satirlar.Length == 0 || satirlar[0] != "#" + imza) return r;   // başka yol çiftine ait: taban yok sayılır
                for (int i = 1; i < satirlar.Length; i++)
                {
                    string[] p = satirlar[i].Split('\t');
                    if (p.Length < 4) continue;
                    r[p[3]] = new SyncItem { Klasor = p[0] == "D", Boyut = long.Parse(p[1]), Tarih = long.Parse(p[2]) };
                }
            }
            catch (Exception e) { Lab.Gunluk("hata", "Taban kaydi okunamadi (" + id + "): " + e.Message); r.Clear(); }
            return r;
        }

        // Önce geçici dosyaya yazılır, sonra yerine taşınır.
        private static void TabanYaz(string id, string imza, Dictionary<string, SyncItem> taban)
        {
            // The signature header lets TabanOku reject a base that belongs to a different pair of
            // paths.
            var sb = new StringBuilder("#").Append(imza).Append('\n');
            foreach (var k in taban)
                sb.Append(k.Value.Klasor ? "D" : "F").Append('\t').Append(k.Value.Boyut).Append('\t').Append(k.Value.Tarih).Append('\t').Append(k.Key).Append('\n');
            string yol = TabanYolu(id);
            string gecici = yol + ".tmp";
            // Writing to a .tmp file first leaves the previous base in place if the write fails.
            File.WriteAllText(gecici, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(yol)) File.Delete(yol);
            File.Move(gecici, yol);
        }

        /// <summary>
        /// Takes a snapshot of the cards under the lock, together with the running and set-up
        /// flags. "son" is empty until the card has completed a pass.
        /// </summary>
        public static string Json()
        {
            var js = new JavaScriptSerializer();
            var liste = new List<object>();
            lock (Kilit)
            {
                foreach (var d in Durumlar)
                    liste.Add(new Dictionary<string, object> { { "id", d.Id }, { "ad", d.Ad }, { "yerel", d.Yerel }, { "nas", d.Nas }, { "durum", d.Durum }, { "mesaj", d.Mesaj }, { "ilerleme", d.Ilerleme }, { "dosya", d.Dosya }, { "bekleyenKaldirma", d.BekleyenKaldirma }, { "son", d.Son == DateTime.MinValue ? "" : d.Son.ToString("yyyy-MM-dd HH:mm") } });
            }
            return js.Serialize(new Dictionary<string, object> { { "calisiyor", Calisiyor }, { "kurulu", Lab.Kurulu }, { "klasorler", liste } });
        }
    }
}
