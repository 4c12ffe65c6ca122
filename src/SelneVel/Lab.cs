/*
 * Keeps per-app folders in sync between a network share, recognised by a ".nas" marker, and the
 * local install. A background thread runs Esitle every ten minutes, or sooner when SimdiEsitle
 * signals it. Each pass finds the share and reloads definitions from it. It then publishes newer
 * source builds to the share. On an installed machine it also uploads locally newer exes,
 * downloads changed files for apps not running from their local folder, and refreshes shortcuts,
 * and every pass ends by refreshing an optional web mirror. Changes are detected by comparing size
 * and UTC write time, within two seconds, against surum.json records and a local baseline in
 * veri/esitleme.json. Tanimlar, Kategoriler and Durumlar are guarded by Kilit, and the baseline by
 * locking _taban itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Melvedex.Kabuk;

namespace SelneVel
{
    /// <summary>
    /// NAS ile bu bilgisayar arasında uygulama eşitlemesi. Her uygulama kendi klasöründe:
    /// kaynağında yeni derlenenler NAS'a yayınlanır (değişen exe _eski'ye taşınır), kapalı olanlar indirilir,
    /// çalışanlar bekletilir. Durum: kökte .nas işareti + her klasörde surum.json (ad, yayın zamanı, dosya boyut/tarih listesi).
    /// Bekleyen dosyalar: &lt;dosya&gt;.indiriliyor / .yukleniyor, kilit: .kilit (20 dakikadan eskisi silinir).
    /// </summary>
    internal static class Lab
    {
        /// <summary>
        /// Base name for the hub exe, the installer copy on the share, the install folder
        /// candidates, the Start menu folder and the ".eski.exe" left behind by a self-update.
        /// </summary>
        private static readonly string LabAd = "norvolorLab";
        private const string YeniLabAd = "Lab";     // ağ sürücülerinde aranan NAS klasörü
        /// <summary>
        /// A candidate root counts as the share only if this name exists inside it; VarMi accepts
        /// either a file or a folder.
        /// </summary>
        public const string NasIsaret = ".nas";

        /// <summary>
        /// Two seconds is 20,000,000 ticks; write times closer than this are treated as equal by
        /// every comparison in this class.
        /// </summary>
        private static readonly long Tolerans = TimeSpan.FromSeconds(2).Ticks;

        // ---------------- kurulum durumu ----------------
        public static string Kok;                    // yerel kurulum kökü (norvolorLab.exe'nin olduğu klasör)
        /// <summary>
        /// True only when veri/kurulum.json sits beside the running exe; most local-folder helpers
        /// return null or do nothing while it is false.
        /// </summary>
        public static bool Kurulu;
        /// <summary>
        /// Written by the sync thread on every pass and set to null when no share answers, so
        /// NasKlasoru, NasHome and KaynakYolu all return null until a later pass finds it again.
        /// </summary>
        public static volatile string NasKok;        // bulunan NAS kökü, yoksa null
        public static volatile bool Calisiyor;
        /// <summary>
        /// Set by Indir right after the hub exe has been replaced on disk.
        /// </summary>
        public static volatile bool YenidenBaslat;   // kendi yeni sürümü indi, kapanınca yeniden aç
        public static List<Dictionary<string, object>> Kategoriler = new List<Dictionary<string, object>>();
        public static List<UygTanim> Tanimlar = new List<UygTanim>();
        /// <summary>
        /// Status per app id. This class only ever adds entries, in TanimCoz and DurumAl, so a
        /// status outlives a definition reload.
        /// </summary>
        public static readonly Dictionary<string, AppStatus> Durumlar = new Dictionary<string, AppStatus>();
        /// <summary>
        /// Guards Kategoriler, Tanimlar and Durumlar; the AppStatus objects themselves are changed
        /// outside the lock.
        /// </summary>
        public static readonly object Kilit = new object();
        public static volatile string Mesaj = "Henüz eşitlenmedi";
        public static DateTime SonEsitleme = DateTime.MinValue;
        public static string NasZorla;       // verilirse yalnız bu NAS yolu denenir
        public static bool KisayolYok;       // masaüstü ve Başlat kısayolu konmaz
        public static string YerelAdres;     // yerel web sunucusunun adresi
        /// <summary>
        /// Defaults to a do-nothing handler so logging calls work before a host assigns one.
        /// </summary>
        public static Action<string, string> Gunluk = (k, m) => { };   // (tür, mesaj)
        /// <summary>
        /// Last synced version per app id, compared case-insensitively. The dictionary is its own
        /// lock, and TabanOku swaps in a whole new instance.
        /// </summary>
        private static Dictionary<string, Surum> _taban = new Dictionary<string, Surum>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// PNG bytes keyed by "path|write-time ticks", so a rebuilt exe gets a fresh key; older
        /// entries are not removed.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _simgeOnbellek = new Dictionary<string, byte[]>();
        /// <summary>
        /// Auto-reset: a Set releases one wait only, and several Sets made before the wait collapse
        /// into a single early pass.
        /// </summary>
        private static readonly AutoResetEvent _tetik = new AutoResetEvent(false);
        /// <summary>
        /// Example: NasKok "X:\Lab\" is trimmed to "X:\Lab", whose parent is "X:\"; relative source
        /// paths in definitions are resolved against this folder.
        /// </summary>
        public static string NasHome { get { return NasKok == null ? null : Path.GetDirectoryName(NasKok.TrimEnd('\\')); } }    // NAS kökünün üst klasörü

        /// <summary>
        /// Hazirla runs on the caller's thread, so definitions and install state are ready before
        /// the sync thread starts.
        /// </summary>
        public static void Baslat()
        {
            Hazirla();
            // A background thread, so it does not keep the process alive on exit.
            new Thread(Dongu) { IsBackground = true, Name = "esitleme" }.Start();
            KlasorEsitleme.Baslat();
        }

        /// <summary>Kurulum durumunu belirler, tabanı ve tanımları yükler; eşitleme yapmaz.</summary>
        public static void Hazirla()
        {
            string exe = Kabuk.ExeKlasoru;
            // Installation is decided only by kurulum.json, which Kur writes as its last file
            // step.
            Kurulu = File.Exists(Path.Combine(exe, "veri", "kurulum.json"));
            Kok = Kurulu ? exe : null;
            if (Kurulu)
            {
                // Removes the previous hub exe that Indir renamed during a self-update. Failures
                // are swallowed, and the delete is simply tried again on the next Hazirla.
                try { string eski = Path.Combine(Kok, LabAd + ".eski.exe"); if (File.Exists(eski)) File.Delete(eski); } catch { }
                Directory.CreateDirectory(Path.Combine(Kok, "Uygulamalar"));
                // The baseline lives under Kok, so it is only read when installed.
                TabanOku();
            }
            TanimYukle(null);   // NAS henüz bulunmadı: yerel veya gömülü tanım
        }

        /// <summary>
        /// Cuts short the ten-minute wait. If a pass is already running, the event stays set, and
        /// the loop starts another pass as soon as the current one ends.
        /// </summary>
        public static void SimdiEsitle() { _tetik.Set(); KlasorEsitleme.SimdiEsitle(); }

        private static void Dongu()
        {
            // Short delay before the first pass after start-up.
            Thread.Sleep(800);
            while (true)
            {
                // Exceptions are caught here so one failed pass does not end the thread; the
                // message is left in Mesaj for display.
                try { Esitle(); }
                catch (Exception ex) { Mesaj = "Eşitleme hatası: " + ex.Message; Gunluk("hata", Mesaj); }
                _tetik.WaitOne(TimeSpan.FromMinutes(10));
            }
        }

        /// <summary>
        /// Installed machines keep data under Kok\veri; otherwise Kabuk.AyarKlasoru is used.
        /// </summary>
        private static string VeriKlasoru { get { return Kurulu ? Path.Combine(Kok, "veri") : Kabuk.AyarKlasoru; } }

        /// <summary>Tanım kaynağı, sırayla: verilen NAS dosyası (yerele de yazılır) → yerel veri → gömülü.</summary>
        public static void TanimYukle(string nasYolu)
        {
            string json = null;
            if (nasYolu != null)
            {
                try
                {
                    // A share copy that reads successfully is also saved locally, without a BOM,
                    // so later offline starts get the newest list; a failed local write is
                    // ignored.
                    json = File.ReadAllText(nasYolu, Encoding.UTF8);
                    try { File.WriteAllText(Path.Combine(VeriKlasoru, "uygulamalar.json"), json, new UTF8Encoding(false)); } catch { }
                }
                catch { json = null; }
            }
            // Reached when no share path was given or its file could not be read.
            if (json == null) { try { string yerel = Path.Combine(VeriKlasoru, "uygulamalar.json"); if (File.Exists(yerel)) json = File.ReadAllText(yerel, Encoding.UTF8); } catch { } }
            if (json == null) json = GomuluMetin("uygulamalar.json");
            // With no source at all, the current definitions are left as they were.
            if (json == null) return;
            // TanimCoz only swaps lists after a full parse, so a malformed file leaves the
            // previous definitions in place.
            try { TanimCoz(json); }
            catch (Exception ex) { Gunluk("hata", "uygulamalar.json okunamadi: " + ex.Message); }
        }

        /// <summary>
        /// Manifest resource names carry a namespace and folder prefix, so both an exact match and
        /// a ".name" suffix are accepted; the first match wins.
        /// </summary>
        private static string GomuluMetin(string ad)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string a in asm.GetManifestResourceNames())
                if (a.Equals(ad, StringComparison.OrdinalIgnoreCase) || a.EndsWith("." + ad, StringComparison.OrdinalIgnoreCase))
                using (Stream s = asm.GetManifestResourceStream(a))
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    return r.ReadToEnd();
            return null;
        }

        /// <summary>
        /// Returns null for a null dictionary, a missing key or a null value; anything else becomes
        /// an invariant-culture string, e.g. the number 8080 becomes "8080".
        /// </summary>
        private static string S(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) && o != null ? Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) : null; }

        private static void TanimCoz(string json)
        {
            // The 16 MB limit replaces the serializer's smaller default.
            JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            Dictionary<string, object> kok = js.Deserialize<Dictionary<string, object>>(json);
            List<Dictionary<string, object>> kats = new List<Dictionary<string, object>>();
            object k;
            // JavaScriptSerializer yields ArrayList for JSON arrays and Dictionary<string, object>
            // for objects. A non-array value is ignored, but an array element that is not an
            // object makes the cast throw, which fails the whole parse.
            if (kok.TryGetValue("kategoriler", out k) && k is System.Collections.ArrayList)
                foreach (object o in (System.Collections.ArrayList)k) kats.Add((Dictionary<string, object>)o);
            List<UygTanim> liste = new List<UygTanim>();
            if (kok.TryGetValue("uygulamalar", out k) && k is System.Collections.ArrayList)
                foreach (object o in (System.Collections.ArrayList)k)
                {
                    Dictionary<string, object> d = (Dictionary<string, object>)o;
                    // Missing fields fall back to defaults: kind "exe", the fixed colour, and an
                    // empty category and description.
                    UygTanim t = new UygTanim { Id = S(d, "id"), Name = S(d, "ad"), Kategori = S(d, "kategori") ?? "", Kind = S(d, "tur") ?? "exe", Exe = S(d, "exe"), Klasor = S(d, "klasor"), Renk = S(d, "renk") ?? "#7B1FA2", Ikon = S(d, "ikon"), Url = S(d, "url"), VpnUrl = S(d, "urlVpn"), Aciklama = S(d, "aciklama") ?? "", Klon = S(d, "klon"), Page = S(d, "sayfa") };
                    // Port stays unset unless the value parses as an integer.
                    int p; if (int.TryParse(S(d, "port"), out p)) t.Port = p;
                    // Entries without an id are dropped entirely.
                    if (string.IsNullOrEmpty(t.Id)) continue;
                    // The share and local folder name defaults to the display name.
                    if (string.IsNullOrEmpty(t.Klasor)) t.Klasor = t.Name;
                    object kd;
                    // The optional "kaynak" object gives the source exe path and extra files or
                    // folders ("ekler") published with it.
                    if (d.TryGetValue("kaynak", out kd) && kd is Dictionary<string, object>)
                    {
                        Dictionary<string, object> ks = (Dictionary<string, object>)kd;
                        t.KaynakDosya = S(ks, "dosya");
                        object ed;
                        if (ks.TryGetValue("ekler", out ed) && ed is System.Collections.ArrayList)
                            foreach (object e in (System.Collections.ArrayList)ed)
                            {
                                Dictionary<string, object> ek = (Dictionary<string, object>)e;
                                t.Ekler.Add(new Attachment { Path = S(ek, "yol"), Hedef = S(ek, "hedef") });
                            }
                    }
                    liste.Add(t);
                }
            // Both lists are replaced at once under the lock, and statuses are only added, so
            // in-progress states survive a reload.
            lock (Kilit) { Kategoriler = kats; Tanimlar = liste; foreach (UygTanim t in liste) if (!Durumlar.ContainsKey(t.Id)) Durumlar[t.Id] = new AppStatus(); }
        }

        /// <summary>
        /// Case-sensitive linear search; returns null when no id matches.
        /// </summary>
        public static UygTanim TanimBul(string id) { lock (Kilit) foreach (UygTanim t in Tanimlar) if (t.Id == id) return t; return null; }
        /// <summary>
        /// Creates an empty status on first request, so callers never get null.
        /// </summary>
        public static AppStatus DurumAl(string id) { lock (Kilit) { AppStatus d; if (!Durumlar.TryGetValue(id, out d)) Durumlar[id] = d = new AppStatus(); return d; } }

        /// <summary>Ağ yolu takılı kalırsa en çok ms bekler.</summary>
        public static bool VarMi(string yol, int ms)
        {
            // Runs the existence check on a pool task and waits at most ms. On timeout it returns
            // false while the check may still be running; any exception also gives false.
            try { var t = Task.Factory.StartNew(() => { try { return File.Exists(yol) || Directory.Exists(yol); } catch { return false; } }); return t.Wait(ms) && t.Result; }
            catch { return false; }
        }

        public static string NasBul()
        {
            // A forced path is the only candidate, checked with the same three-second limit.
            if (NasZorla != null) return VarMi(Path.Combine(NasZorla, NasIsaret), 3000) ? NasZorla : null;
            List<string> aday = new List<string>();
            // For each mapped network drive, the Lab folder at its root becomes a candidate.
            try { foreach (DriveInfo d in DriveInfo.GetDrives()) if (d.DriveType == DriveType.Network) aday.Add(Path.Combine(d.Name, YeniLabAd)); } catch { }
            // A fixed UNC path is tried after the mapped drives.
            aday.Add(@"\\203.0.113.23\melvedex\Lab");
            // The root found on the previous pass is checked first.
            if (NasKok != null) aday.Insert(0, NasKok);
            foreach (string a in aday)
            {
                // On an installed machine, a candidate equal to the local install root is skipped,
                // so the local copy is never taken for the share.
                if (Kurulu) { string x = a.TrimEnd('\\'); if (string.Equals(x, Kok.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue; }
                // The first candidate whose marker answers within three seconds wins.
                if (VarMi(Path.Combine(a, NasIsaret), 3000)) return a;
            }
            return null;
        }

        /// <summary>Tanımdaki kaynak dosya; göreli ise NAS kökünün üst klasörüne göre.</summary>
        private static string KaynakYolu(UygTanim t)
        {
            if (string.IsNullOrEmpty(t.KaynakDosya)) return null;
            // Environment variables such as %USERPROFILE% are expanded first; a relative result
            // needs the share, so it is null while NasKok is null.
            string k = Environment.ExpandEnvironmentVariables(t.KaynakDosya);
            if (Path.IsPathRooted(k)) return k;
            string home = NasHome;
            return home == null ? null : Path.Combine(home, k);
        }

        private static string EkKaynakYolu(Attachment e)
        {
            string k = Environment.ExpandEnvironmentVariables(e.Path ?? "");
            if (Path.IsPathRooted(k)) return k;
            string home = NasHome;
            return home == null ? null : Path.Combine(home, k);
        }

        /// <summary>
        /// Share folder for an app: &lt;NasKok&gt;\Uygulamalar\&lt;Klasor&gt;, or null without a
        /// share.
        /// </summary>
        public static string NasKlasoru(UygTanim t) { return NasKok == null ? null : Path.Combine(NasKok, "Uygulamalar", t.Klasor); }

        public static string YerelKlasoru(UygTanim t)
        {
            if (!Kurulu) return null;
            // The hub kind lives directly in the install root; every other kind gets its own
            // folder under Uygulamalar.
            return t.Kind == "hub" ? Kok : Path.Combine(Kok, "Uygulamalar", t.Klasor);
        }

        /// <summary>Çalıştırılacak dosyanın yolu: önce yerel kurulum; kurulu değilse NAS ve masaüstü.</summary>
        public static string CalistirmaYolu(UygTanim t)
        {
            // Candidates are checked in order and the first existing file wins. When installed,
            // only the local path is tried; otherwise the share and then the desktop.
            if (!t.DosyaliMi || string.IsNullOrEmpty(t.Exe)) return null;
            List<string> yollar = new List<string>();
            string y = YerelKlasoru(t);
            if (y != null) yollar.Add(Path.Combine(y, t.Exe));
            if (!Kurulu) { string n = NasKlasoru(t); if (n != null) yollar.Add(Path.Combine(n, t.Exe)); yollar.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), t.Exe)); }
            foreach (string p in yollar) { try { if (File.Exists(p)) return p; } catch { } }
            return null;
        }

        /// <summary>Simge kaynağı: çalıştırılacak dosya, yoksa NAS'taki, yoksa kaynak dosya.</summary>
        public static string SimgeYolu(UygTanim t)
        {
            string calisan = CalistirmaYolu(t);
            if (calisan != null) return calisan;
            string nas = NasKlasoru(t);
            // This share check is a plain File.Exists, while the source check below is bounded by
            // VarMi at 1.5 s.
            if (nas != null && File.Exists(Path.Combine(nas, t.Exe))) return Path.Combine(nas, t.Exe);
            string kaynak = KaynakYolu(t);
            return kaynak != null && VarMi(kaynak, 1500) ? kaynak : null;
        }

        public static bool CalisiyorMu(UygTanim t)
        { if (string.IsNullOrEmpty(t.Exe)) return false; try { return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(t.Exe)).Length > 0; } catch { return false; } }

        /// <summary>Tam yolu bu klasördeki exe olan süreç açık mı (yolu okunamazsa açık sayılır).</summary>
        private static bool KlasordenCalisiyorMu(UygTanim t, string klasor)
        {
            if (string.IsNullOrEmpty(t.Exe) || klasor == null) return false;
            string tam = Path.GetFullPath(Path.Combine(klasor, t.Exe));
            // Compares each same-named process's main module path with the local exe. When a path
            // cannot be read, the process counts as running, so Indir waits rather than replacing
            // a file that may be in use.
            try { foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(t.Exe))) { try { if (string.Equals(Path.GetFullPath(p.MainModule.FileName), tam, StringComparison.OrdinalIgnoreCase)) return true; } catch { return true; } } } catch { }
            return false;
        }

        // ---------------- json ----------------
        private static JavaScriptSerializer Js() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }; }

        private static Surum SurumCoz(Dictionary<string, object> d)
        {
            // Converts one surum.json object into a Surum.
            Surum s = new Surum { Id = S(d, "id"), Name = S(d, "surum"), Publication = S(d, "yayin"), Makine = S(d, "makine") };
            object o;
            if (d.TryGetValue("dosyalar", out o) && o is System.Collections.ArrayList)
                foreach (object e in (System.Collections.ArrayList)o) { Dictionary<string, object> k = (Dictionary<string, object>)e; s.Dosyalar.Add(new DosyaKayit { Path = S(k, "yol"), Boyut = Convert.ToInt64(k["boyut"]), Tarih = Convert.ToInt64(k["tarih"]) }); }
            return s;
        }

        /// <summary>
        /// Uses the same keys SurumCoz reads, so a written version reads back unchanged.
        /// </summary>
        private static Dictionary<string, object> SurumSozluk(Surum s)
        {
            List<object> l = new List<object>();
            foreach (DosyaKayit k in s.Dosyalar) l.Add(new Dictionary<string, object> { { "yol", k.Path }, { "boyut", k.Boyut }, { "tarih", k.Tarih } });
            return new Dictionary<string, object> { { "id", s.Id }, { "surum", s.Name }, { "yayin", s.Publication }, { "makine", s.Makine }, { "dosyalar", l } };
        }

        public static Surum SurumOku(string klasor)
        {
            // Null means both "file missing" and "file unreadable"; callers treat either as no
            // published version.
            try { string p = Path.Combine(klasor, "surum.json"); return !File.Exists(p) ? null : SurumCoz(Js().Deserialize<Dictionary<string, object>>(File.ReadAllText(p, Encoding.UTF8))); }
            catch { return null; }
        }

        private static void AtomikYaz(string yol, string metin)
        { string gecici = yol + ".tmp"; File.WriteAllText(gecici, metin, new UTF8Encoding(false)); if (File.Exists(yol)) File.Delete(yol); File.Move(gecici, yol); }

        private static void TabanOku()
        {
            try
            {
                // esitleme.json maps app id to the last version synced to this machine.
                string yol = Path.Combine(Kok, "veri", "esitleme.json"); if (!File.Exists(yol)) return;
                Dictionary<string, object> d = Js().Deserialize<Dictionary<string, object>>(File.ReadAllText(yol, Encoding.UTF8));
                Dictionary<string, Surum> y = new Dictionary<string, Surum>(StringComparer.OrdinalIgnoreCase);
                // Builds a new dictionary and swaps it in at the end, so a bad entry leaves the
                // previous baseline in memory.
                foreach (KeyValuePair<string, object> k in d) y[k.Key] = SurumCoz((Dictionary<string, object>)k.Value);
                _taban = y;
            }
            catch (Exception ex) { Gunluk("hata", "esitleme.json okunamadi: " + ex.Message); }
        }

        private static void TabanYaz()
        {
            if (!Kurulu) return;
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Snapshots under the lock and writes the file outside it.
            lock (_taban) foreach (KeyValuePair<string, Surum> k in _taban) d[k.Key] = SurumSozluk(k.Value);
            try { AtomikYaz(Path.Combine(Kok, "veri", "esitleme.json"), Js().Serialize(d)); }
            catch (Exception ex) { Gunluk("hata", "esitleme.json yazilamadi: " + ex.Message); }
        }

        public static Surum TabanAl(string id) { lock (_taban) { Surum s; return _taban.TryGetValue(id, out s) ? s : null; } }

        private static bool Ayni(FileInfo fi, DosyaKayit k)
        { return k != null && fi.Exists && fi.Length == k.Boyut && Math.Abs(fi.LastWriteTimeUtc.Ticks - k.Tarih) <= Tolerans; }

        private static string SurumAdi(long ticksUtc)
        { return new DateTime(ticksUtc, DateTimeKind.Utc).ToLocalTime().ToString("yyyy.MM.dd-HHmm"); }

        // ---------------- eşitleme ----------------
        public static void Esitle()
        {
            // A call made while a pass is running returns at once instead of starting a second
            // pass.
            if (Calisiyor) return;
            Calisiyor = true;
            try
            {
                Mesaj = "NAS aranıyor…";
                string nas = NasBul();
                // Updated even to null, so other callers see immediately that the share is gone.
                NasKok = nas;
                // Without a share, the existing definitions and statuses are kept.
                if (nas == null) { Mesaj = "NAS'a ulaşılamıyor — yerel kopyalarla çalışılıyor" + (Kurulu ? "" : " (VPN açık mı?)"); return; }
                // Also refreshes the local uygulamalar.json copy.
                TanimYukle(Path.Combine(nas, "uygulamalar.json"));

                // Works on a snapshot, so a reload during the pass does not disturb the loops.
                List<UygTanim> liste; lock (Kilit) liste = new List<UygTanim>(Tanimlar);
                Mesaj = "Yeni sürümler denetleniyor…";
                foreach (UygTanim t in liste)
                    if (t.DosyaliMi) try { KaynaktanYayinla(t); } catch (Exception ex) { Hata(t, "Yayın: " + ex.Message); }

                if (Kurulu)
                {
                    Mesaj = "Bu bilgisayar denetleniyor…";
                    Dictionary<string, long> boyut = new Dictionary<string, long>();
                    foreach (UygTanim t in liste) boyut[t.Id] = t.DosyaliMi ? NasBoyut(t) : 0;
                    // Sorted by published size, smallest first, so small apps arrive early. The
                    // hub's -1 puts it first, and apps without files sort as 0. Example order: hub
                    // (-1), a link app (0), a 5 MB app, then a 200 MB app.
                    liste.Sort((a, b) => boyut[a.Id].CompareTo(boyut[b.Id]));
                    foreach (UygTanim t in liste)
                        if (t.DosyaliMi) try { YereldenYukle(t); Indir(t); } catch (Exception ex) { Hata(t, ex.Message); }
                    try { KisayollariGuncelle(liste); } catch (Exception ex) { Gunluk("hata", "Kisayollar: " + ex.Message); }
                }
                else
                {
                    foreach (UygTanim t in liste)
                        if (t.DosyaliMi)
                        {
                            Surum s = SurumOku(NasKlasoru(t));
                            AppStatus d = DurumAl(t.Id);
                            // An existing "hata" status is kept, so a publish error stays visible;
                            // otherwise the status just reports whether the share has a version.
                            if (d.Durum != "hata") { d.Durum = s != null ? "nasta" : "yok"; d.Mesaj = s != null ? s.Name : ""; }
                        }
                }
                // The web mirror is refreshed whether or not this machine is installed.
                try { WebIcinYaz(nas, liste); } catch (Exception ex) { Gunluk("hata", "Web: " + ex.Message); }
                SonEsitleme = DateTime.Now;
                int bekleyen = 0;
                // Counts apps left waiting because they were running; the count goes into the
                // summary message.
                lock (Kilit) foreach (AppStatus d in Durumlar.Values) if (d.Durum == "bekliyor") bekleyen++;
                Mesaj = "Eşitlendi " + SonEsitleme.ToString("HH:mm") + (bekleyen > 0 ? " · " + bekleyen + " güncelleme uygulama kapanınca" : "");
            }
            finally { Calisiyor = false; }
        }

        /// <summary>web.yol'da yazılı klasöre katalog, her uygulamanın surum.json'u ve simgesi, kurulum dosyası kopyalanır.</summary>
        private static void WebIcinYaz(string nas, List<UygTanim> liste)
        {
            string hedef = null;
            // web.yol holds the target folder path as plain text; without it, or when that folder
            // is missing, nothing is mirrored.
            try { string y = Path.Combine(nas, "web.yol"); if (File.Exists(y)) hedef = File.ReadAllText(y).Trim(); } catch { }
            if (string.IsNullOrEmpty(hedef) || !Directory.Exists(hedef)) return;
            KopyalaGerekirse(Path.Combine(nas, "uygulamalar.json"), Path.Combine(hedef, "uygulamalar.json"));
            foreach (UygTanim t in liste)
            {
                if (!t.DosyaliMi) continue;
                string k = NasKlasoru(t); if (k == null) continue;
                string ad = Path.Combine(hedef, "Uygulamalar", t.Klasor);
                try
                {
                    string kalip = Path.Combine(k, t.Exe);
                    // Only apps whose exe is present on the share are mirrored.
                    if (!File.Exists(kalip)) continue;
                    Directory.CreateDirectory(ad);
                    KopyalaGerekirse(Path.Combine(k, "surum.json"), Path.Combine(ad, "surum.json"));
                    string simge = Path.Combine(ad, "simge.png");
                    // The icon is regenerated only when it is older than the exe on the share.
                    if (File.Exists(simge) && File.GetLastWriteTimeUtc(simge) >= File.GetLastWriteTimeUtc(kalip)) continue;
                    byte[] png = Simge(t);
                    if (png == null) continue;
                    string geciciSim = simge + ".yaziliyor";
                    // The PNG is written under a temporary name and then moved into place.
                    File.WriteAllBytes(geciciSim, png); if (File.Exists(simge)) File.Delete(simge); File.Move(geciciSim, simge);
                }
                catch (Exception ex) { Gunluk("hata", "Web " + t.Name + ": " + ex.Message); }
            }
            // The installer is mirrored under a different file name.
            KopyalaGerekirse(Path.Combine(nas, LabAd + " Kurulum.exe"), Path.Combine(hedef, "selneVel-Kurulum.exe"));
        }

        private static void KopyalaGerekirse(string kaynak, string hedef)
        {
            try
            {
                if (!File.Exists(kaynak)) return;
                // Skipped when the target has the same length and is not older than the source.
                // Errors are only logged, so one failed copy does not stop the mirror.
                if (File.Exists(hedef) && new FileInfo(hedef).Length == new FileInfo(kaynak).Length && File.GetLastWriteTimeUtc(hedef) >= File.GetLastWriteTimeUtc(kaynak)) return;
                File.Copy(kaynak, hedef, true);
            }
            catch (Exception ex) { Gunluk("hata", "Web kopyası " + Path.GetFileName(hedef) + ": " + ex.Message); }
        }

        private static long NasBoyut(UygTanim t)
        { if (t.Kind == "hub") return -1; Surum s = SurumOku(NasKlasoru(t)); long b = 0; if (s != null) foreach (DosyaKayit k in s.Dosyalar) b += k.Boyut; return b; }

        /// <summary>
        /// Progress -1 marks no transfer in progress.
        /// </summary>
        private static void Hata(UygTanim t, string m) { AppStatus d = DurumAl(t.Id); d.Durum = "hata"; d.Mesaj = m; d.Ilerleme = -1; Gunluk("hata", t.Name + ": " + m); }

        // ---------------- yayınlama / indirme ----------------
        private static void KaynaktanYayinla(UygTanim t)
        {
            // Web apps publish a whole folder rather than a single exe.
            if (t.Kind == "web") { KlasordenYayinla(t); return; }
            string k = KaynakYolu(t);
            // VarMi bounds a hanging network path to 2.5 s, and File.Exists then rejects a folder
            // at that path.
            if (k == null || !VarMi(k, 2500) || !File.Exists(k)) return;
            string nas = NasKlasoru(t);
            Surum ns = SurumOku(nas);
            FileInfo fi = new FileInfo(k);
            // Only the exe's time decides. Example: with a share record at time T, a source
            // written at T+1 s is skipped, while one written at T+5 s is published along with its
            // attachments.
            DosyaKayit kayit = ns == null ? null : ns.FindFile(t.Exe);
            // Kaynak exe NAS'taki kayıttan yeni değilse aynı sürümdür
            if (kayit != null && fi.LastWriteTimeUtc.Ticks <= kayit.Tarih + Tolerans) return;

            List<KeyValuePair<string, string>> dosyalar = new List<KeyValuePair<string, string>>();
            // The exe is always first, stored under its bare file name.
            dosyalar.Add(new KeyValuePair<string, string>(t.Exe, k));
            foreach (Attachment e in t.Ekler)
            {
                string es = EkKaynakYolu(e);
                if (es == null) continue;
                // Without an explicit target, the last path segment is used, e.g. a source folder
                // "tools\data" becomes "data".
                string hedef = string.IsNullOrEmpty(e.Hedef) ? Path.GetFileName(es.TrimEnd('\\')) : e.Hedef;
                if (Directory.Exists(es))
                {
                    foreach (string f in Directory.GetFiles(es, "*", SearchOption.AllDirectories))
                        dosyalar.Add(new KeyValuePair<string, string>(Path.Combine(hedef, f.Substring(es.TrimEnd('\\').Length + 1)), f));
                }
                else if (File.Exists(es)) dosyalar.Add(new KeyValuePair<string, string>(hedef, es));
            }
            // Yayinla itself skips files already identical on the share.
            Yayinla(t, dosyalar, "kaynak");
        }

        // Web paketi: kaynak klasörün tamamı; NAS'ta sürüm yoksa ya da bir dosya değişmişse hepsi yayınlanır
        private static void KlasordenYayinla(UygTanim t)
        {
            string k = KaynakYolu(t);
            if (k == null || !VarMi(k, 2500) || !Directory.Exists(k)) return;
            Surum ns = SurumOku(NasKlasoru(t));
            string kok = k.TrimEnd('\\');
            List<KeyValuePair<string, string>> dosyalar = new List<KeyValuePair<string, string>>();
            bool degisti = ns == null;
            foreach (string f in Directory.GetFiles(kok, "*", SearchOption.AllDirectories))
            {
                // Path relative to the source folder, e.g. "css\site.css".
                string rel = f.Substring(kok.Length + 1);
                dosyalar.Add(new KeyValuePair<string, string>(rel, f));
                if (degisti) continue;
                DosyaKayit kayit = ns.FindFile(rel);
                FileInfo fi = new FileInfo(f);
                // A file counts as unchanged when the share has a record with the same size and
                // the file is not newer beyond the tolerance; the first changed file ends the
                // checking.
                if (kayit != null && kayit.Boyut == fi.Length && fi.LastWriteTimeUtc.Ticks <= kayit.Tarih + Tolerans) continue;
                degisti = true;
            }
            // The full list is passed, and Yayinla copies only the files that differ.
            if (degisti && dosyalar.Count > 0) Yayinla(t, dosyalar, "kaynak");
        }

        private static void YereldenYukle(UygTanim t)
        {
            // Hub and web apps are never uploaded from a local copy.
            if (t.Kind == "hub" || t.Kind == "web") return;
            Surum taban = TabanAl(t.Id);
            string y = YerelKlasoru(t);
            FileInfo fi = new FileInfo(Path.Combine(y, t.Exe));
            if (!fi.Exists) return;
            // Matching the baseline means the exe has not changed since the last sync, so there is
            // nothing to upload.
            if (taban != null && Ayni(fi, taban.FindFile(t.Exe))) return;
            Surum ns = SurumOku(NasKlasoru(t));
            DosyaKayit nk = ns == null ? null : ns.FindFile(t.Exe);
            if (nk != null && Ayni(fi, nk)) return;
            // Yerel exe NAS'taki kayıttan yeni değilse yüklenmez
            if (nk != null && fi.LastWriteTimeUtc.Ticks <= nk.Tarih + Tolerans) return;
            Gunluk("bilgi", t.Name + ": bu bilgisayardaki yeni sürüm NAS'a yükleniyor");
            List<KeyValuePair<string, string>> liste = new List<KeyValuePair<string, string>>();
            foreach (string f in Directory.GetFiles(y, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(y.TrimEnd('\\').Length + 1);
                // Excluded from upload: the veri subfolder, the local surum.json and unfinished
                // .indiriliyor downloads.
                if (rel.StartsWith("veri" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || rel.Equals("surum.json", StringComparison.OrdinalIgnoreCase) || rel.EndsWith(".indiriliyor", StringComparison.OrdinalIgnoreCase)) continue;
                liste.Add(new KeyValuePair<string, string>(rel, f));
            }
            Surum yeni = Yayinla(t, liste, "yerel");
            // The baseline becomes the uploaded version, so the next pass sees local and share as
            // in step.
            if (yeni != null) { lock (_taban) _taban[t.Id] = yeni; TabanYaz(); }
        }

        /// <summary>Değişen dosyaları NAS'a kopyalar ve surum.json yazar; yayın .kilit dosyasıyla korunur.</summary>
        private static Surum Yayinla(UygTanim t, List<KeyValuePair<string, string>> dosyalar, string neden)
        {
            string nas = NasKlasoru(t); Directory.CreateDirectory(nas);
            string kilit = Path.Combine(nas, ".kilit");
            // A lock left for more than 20 minutes is deleted before trying to take it.
            try { FileInfo fk = new FileInfo(kilit); if (fk.Exists && DateTime.UtcNow - fk.LastWriteTimeUtc > TimeSpan.FromMinutes(20)) fk.Delete(); } catch { }
            FileStream fs;
            // CreateNew fails when another machine holds the lock, and the app is then skipped
            // with null. DeleteOnClose removes the lock when the stream is disposed.
            try { fs = new FileStream(kilit, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException) { Gunluk("bilgi", t.Name + ": baska bir bilgisayar yayinliyor, atlandi"); return null; }
            using (fs)
            {
                AppStatus d = DurumAl(t.Id); d.Durum = "yayinlaniyor"; d.Mesaj = "NAS'a yayınlanıyor"; d.Ilerleme = 0;
                Mesaj = "NAS'a yayınlanıyor: " + t.Name;
                Surum eski = SurumOku(nas);
                // Publication time and machine name are recorded in the new surum.json.
                Surum sn = new Surum { Id = t.Id, Publication = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Makine = Environment.MachineName };
                long toplam = 0, biten = 0;
                List<KeyValuePair<string, string>> gerekenler = new List<KeyValuePair<string, string>>();
                foreach (KeyValuePair<string, string> x in dosyalar)
                {
                    FileInfo fi = new FileInfo(x.Value);
                    FileInfo nk = new FileInfo(Path.Combine(nas, x.Key));
                    // Every given file is recorded in the new version; only those that differ from
                    // the share copy are queued and counted for progress.
                    sn.Dosyalar.Add(new DosyaKayit { Path = x.Key, Boyut = fi.Length, Tarih = fi.LastWriteTimeUtc.Ticks });
                    // NAS'taki dosya aynı boyut ve tarihteyse kopyalanmaz
                    if (nk.Exists && nk.Length == fi.Length && Math.Abs(nk.LastWriteTimeUtc.Ticks - fi.LastWriteTimeUtc.Ticks) <= Tolerans) continue;
                    gerekenler.Add(x); toplam += fi.Length;
                }
                // Eski sürümde olup NAS'ta hâlâ duran dosyalar yeni sürümde de kalır
                if (eski != null)
                    foreach (DosyaKayit k in eski.Dosyalar)
                        if (sn.FindFile(k.Path) == null && File.Exists(Path.Combine(nas, k.Path))) sn.Dosyalar.Add(k);
                foreach (KeyValuePair<string, string> k in gerekenler)
                {
                    // Each file is copied under a ".yukleniyor" name and moved over the target
                    // only once complete.
                    string hedef = Path.Combine(nas, k.Key), g;
                    Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                    g = hedef + ".yukleniyor";
                    long bas = biten;
                    // bas holds the bytes finished before this file. Example: total 300 MB, first
                    // file 100 MB done, 50 MB into the second gives biten 150 MB and progress 50.
                    Kopyala(k.Value, g, n => { biten = bas + n; d.Ilerleme = toplam > 0 ? (int)(biten * 100 / toplam) : 100; });
                    if (File.Exists(hedef))
                        if (string.Equals(k.Key, t.Exe, StringComparison.OrdinalIgnoreCase)) EskiyeKaldir(t, hedef);
                        else File.Delete(hedef);
                    File.Move(g, hedef);
                }
                DosyaKayit am = sn.FindFile(t.Exe);
                // Named after the exe's write time; without an exe record, the publication text is
                // used.
                sn.Name = am != null ? SurumAdi(am.Tarih) : sn.Publication;
                // surum.json is written only after every file is in place, so readers such as
                // Indir see the new version only after the copies are complete.
                AtomikYaz(Path.Combine(nas, "surum.json"), Js().Serialize(SurumSozluk(sn)));
                if (t.Kind == "hub")     // hub: NAS köküne de kopyalanır
                {
                    string kaynak = Path.Combine(nas, t.Exe);
                    // The hub is also copied to the share root under both the exe name and the
                    // installer name; each copy failure is logged on its own.
                    foreach (string ad in new[] { LabAd + ".exe", LabAd + " Kurulum.exe" }) try { File.Copy(kaynak, Path.Combine(NasKok, ad), true); } catch (Exception ex) { Gunluk("hata", ad + " guncellenemedi: " + ex.Message); }
                }
                // Clears the publishing status once done.
                d.Durum = ""; d.Ilerleme = -1; d.Mesaj = "";
                Gunluk("bilgi", t.Name + " NAS'a yayınlandı (" + neden + ", " + sn.Name + ", " + gerekenler.Count + " dosya)");
                return sn;
            }
        }

        private static void EskiyeKaldir(UygTanim t, string yol)
        {
            try
            {
                string klasor = Path.Combine(NasKok, "_eski", t.Klasor); Directory.CreateDirectory(klasor);
                // Archive name is the file name plus its local write time to the minute, e.g. "app
                // 2…_0905.exe" in form.
                string ad = Path.GetFileNameWithoutExtension(yol) + " " + File.GetLastWriteTime(yol).ToString("yyyy-MM-dd_HHmm") + Path.GetExtension(yol);
                string hedef = Path.Combine(klasor, ad);
                // If that minute already has a copy, the current file is simply deleted so the
                // move in Yayinla can proceed.
                if (File.Exists(hedef)) { File.Delete(yol); }    // aynı dakikanın kopyası zaten var
                else File.Move(yol, hedef);
                List<FileInfo> eskiler = new List<FileInfo>(new DirectoryInfo(klasor).GetFiles("*" + Path.GetExtension(yol)));
                eskiler.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                // Keeps the five newest files with the same extension by write time and deletes
                // the rest, ignoring failures.
                for (int i = 5; i < eskiler.Count; i++) try { eskiler[i].Delete(); } catch { }
            }
            catch { File.Delete(yol); }
        }

        // ---------------- indirme (yalnız bu bilgisayarda açık olmayan uygulamalar) ----------------
        private static void Indir(UygTanim t)
        {
            string nas = NasKlasoru(t);
            Surum s = SurumOku(nas);
            string y = YerelKlasoru(t);
            AppStatus d = DurumAl(t.Id);
            // Without a published version, the app is "guncel" if its exe exists locally, else
            // "yok".
            if (s == null) { bool var = File.Exists(Path.Combine(y, t.Exe)); d.Durum = var ? "guncel" : "yok"; d.Mesaj = var ? "" : "Henüz derlenmedi"; d.Ilerleme = -1; return; }
            List<DosyaKayit> gerekli = new List<DosyaKayit>();
            long toplam = 0;
            foreach (DosyaKayit k in s.Dosyalar)
            {
                // AltYol keeps every record inside both the local and the share folder; entries
                // that would leave either folder are logged and skipped.
                if (AltYol(y, k.Path) == null || AltYol(nas, k.Path) == null) { Gunluk("hata", t.Name + ": surum.json içinde klasör dışına çıkan yol atlandı: " + k.Path); continue; }
                // A file is needed when it is missing locally or differs from its record in size
                // or time.
                FileInfo fi = new FileInfo(Path.Combine(y, k.Path)); if (!Ayni(fi, k)) { gerekli.Add(k); toplam += k.Boyut; }
            }
            if (gerekli.Count == 0)
            { lock (_taban) _taban[t.Id] = s; d.Durum = "guncel"; d.Mesaj = s.Name; d.Ilerleme = -1; TabanYaz(); return; }
            bool hub = t.Kind == "hub";
            // A non-hub app running from its local folder is only marked as waiting; a later pass
            // retries once it has closed. The hub is exempt because its exe is handled by
            // renaming.
            if (!hub && KlasordenCalisiyorMu(t, y)) { d.Durum = "bekliyor"; d.Mesaj = "Yeni sürüm " + s.Name + " · kapanınca"; d.Ilerleme = -1; return; }
            d.Durum = "indiriliyor"; d.Mesaj = s.Name; d.Ilerleme = 0; Mesaj = "İndiriliyor: " + t.Name;
            long biten = 0;
            // Integer division by 1,048,576, e.g. 5,000,000 bytes shows as 4 MB.
            Gunluk("bilgi", t.Name + " indiriliyor (" + s.Name + ", " + (toplam / 1048576) + " MB)");
            foreach (DosyaKayit k in gerekli)
            {
                string hedef = Path.Combine(y, k.Path), g;
                Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                // Downloads go to ".indiriliyor" first; YereldenYukle skips such files.
                g = hedef + ".indiriliyor";
                long bas = biten;
                Kopyala(Path.Combine(nas, k.Path), g, n => { biten = bas + n; d.Ilerleme = toplam > 0 ? (int)(biten * 100 / toplam) : 100; });
                if (hub && string.Equals(k.Path, t.Exe, StringComparison.OrdinalIgnoreCase))
                {
                    // Çalışan exe silinemez ama adı değiştirilebilir: eski kopya "norvolorLab.eski.exe" olur (bir sonraki açılışta silinir)
                    string eski = Path.Combine(y, LabAd + ".eski.exe");
                    try { if (File.Exists(eski)) File.Delete(eski); } catch { }
                    if (File.Exists(hedef)) File.Move(hedef, eski);
                    File.Move(g, hedef);
                    // Tells the host that the hub exe on disk is now newer than the running one.
                    YenidenBaslat = true;
                }
                else { if (File.Exists(hedef)) File.Delete(hedef); File.Move(g, hedef); }
            }
            // The baseline is updated only after every file has been moved into place.
            lock (_taban) _taban[t.Id] = s;
            TabanYaz();
            d.Durum = "guncel"; d.Mesaj = s.Name; d.Ilerleme = -1;
            Gunluk("bilgi", t.Name + " güncel (" + s.Name + ")");
        }

        /// <summary>Göreli yolun kök klasör içindeki tam yolu; kökün dışına çıkıyorsa null.</summary>
        private static string AltYol(string kok, string rel)
        {
            if (string.IsNullOrEmpty(kok) || string.IsNullOrEmpty(rel)) return null;
            try
            {
                // A trailing separator is added so a root "C:\App" does not accept
                // "C:\AppX\a.dll"; "..\x" resolves outside the root and gives null.
                string k = Path.GetFullPath(kok).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string tam = Path.GetFullPath(Path.Combine(kok, rel));
                return tam.StartsWith(k, StringComparison.OrdinalIgnoreCase) ? tam : null;
            }
            catch { return null; }
        }

        private static void Kopyala(string kaynak, string hedef, Action<long> ilerleme)
        {
            FileInfo fi = new FileInfo(kaynak);
            // 1 MB read buffer; progress is reported after each chunk with the cumulative byte
            // count.
            byte[] tampon = new byte[1 << 20];
            long yazilan = 0;
            // The source is opened allowing others to read, write or delete it; the target is
            // opened exclusively.
            using (FileStream a = new FileStream(kaynak, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16))
            using (FileStream b = new FileStream(hedef, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                int n;
                while ((n = a.Read(tampon, 0, tampon.Length)) > 0) { b.Write(tampon, 0, n); yazilan += n; ilerleme(yazilan); }
            }
            // The source's write time is copied after the streams close, so later size-and-time
            // comparisons against records match.
            File.SetLastWriteTimeUtc(hedef, fi.LastWriteTimeUtc);
        }

        // ---------------- kurulum (kendini ya da NAS'taki daha yeni hub'ı kopyalayarak) ----------------
        public static string Kur(string istenen)
        {
            List<string> aday = new List<string>();
            // Install folder candidates in order: the requested folder, C:\<LabAd>, then
            // LocalAppData\<LabAd>.
            if (!string.IsNullOrEmpty(istenen)) aday.Add(istenen);
            aday.Add(@"C:\" + LabAd);
            aday.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LabAd));
            string kok = null;
            foreach (string a in aday)
                try { Directory.CreateDirectory(Path.Combine(a, "veri")); string t = Path.Combine(a, "veri", ".yazma_sinamasi"); File.WriteAllText(t, "x"); File.Delete(t); kok = a; break; }
                catch { }
            if (kok == null) throw new IOException("Kurulum klasörü oluşturulamadı (C:\\norvolorLab ve %LOCALAPPDATA% denendi).");
            Directory.CreateDirectory(Path.Combine(kok, "Uygulamalar"));
            // Kopyalanacak kalıp: çalışan exe, ya da NAS'taki daha yeni hub
            string exe = Assembly.GetExecutingAssembly().Location;
            string kalip = exe;
            string nasHub = NasKok == null ? null : Path.Combine(NasKok, "Uygulamalar", LabAd, LabAd + ".exe");
            // The share's hub is copied instead of the running exe only when its write time is
            // later.
            if (nasHub != null && File.Exists(nasHub) && File.GetLastWriteTimeUtc(nasHub) > File.GetLastWriteTimeUtc(exe)) kalip = nasHub;
            string hedef = Path.Combine(kok, LabAd + ".exe");
            // Copying is skipped when the running exe is already the target.
            if (!string.Equals(Path.GetFullPath(kalip), Path.GetFullPath(hedef), StringComparison.OrdinalIgnoreCase)) Kopyala(kalip, hedef, n => { });
            // uygulamalar.json: NAS'taki, yoksa ayar klasöründeki kopyalanır
            try
            {
                string mevcut = Path.Combine(Kabuk.AyarKlasoru, "uygulamalar.json");
                string nasJson = NasKok == null ? null : Path.Combine(NasKok, "uygulamalar.json");
                // The share's definition list is preferred; otherwise the copy in
                // Kabuk.AyarKlasoru is used; failures are ignored.
                if (nasJson != null && File.Exists(nasJson)) File.Copy(nasJson, Path.Combine(kok, "veri", "uygulamalar.json"), true);
                else if (File.Exists(mevcut)) File.Copy(mevcut, Path.Combine(kok, "veri", "uygulamalar.json"), true);
            }
            catch { }
            Dictionary<string, object> k = new Dictionary<string, object> { { "kurulum", DateTime.Now.ToString("yyyy-MM-dd HH:mm") }, { "makine", Environment.MachineName }, { "kullanici", Environment.UserName }, { "nas", NasKok } };
            // Writing kurulum.json is what makes Hazirla treat the folder as installed.
            AtomikYaz(Path.Combine(kok, "veri", "kurulum.json"), Js().Serialize(k));
            // Kısayollar sona: hata verirlerse geri kalan zaten bitmiş olur
            if (KisayolYok) return hedef;
            Kisayol(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LabAd + ".lnk"), hedef, "Tüm norvolor uygulamaları");
            // Start menu Programs subfolder named after LabAd.
            string bas = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LabAd);
            Directory.CreateDirectory(bas);
            Kisayol(Path.Combine(bas, LabAd + ".lnk"), hedef, "Tüm norvolor uygulamaları");
            Gunluk("bilgi", "Kuruldu: " + kok);
            return hedef;
        }

        private static void KisayollariGuncelle(List<UygTanim> liste)
        {
            // Only runs for installed machines, since Esitle calls it only when Kurulu and
            // YerelKlasoru needs Kok.
            if (KisayolYok) return;
            string bas = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LabAd);
            Directory.CreateDirectory(bas);
            foreach (UygTanim t in liste)
            {
                if (t.Kind != "exe") continue;
                string h = Path.Combine(YerelKlasoru(t), t.Exe);
                string l = Path.Combine(bas, t.Name + ".lnk");
                // Only "exe" apps get shortcuts, and only when the exe exists and the shortcut
                // does not; existing shortcuts are never rewritten.
                if (File.Exists(h) && !File.Exists(l)) Kisayol(l, h, t.Aciklama);
            }
            string hub = Path.Combine(bas, LabAd + ".lnk");
            if (!File.Exists(hub)) Kisayol(hub, Path.Combine(Kok, LabAd + ".exe"), "Tüm norvolor uygulamaları");
        }

        /// <summary>.lnk kısayolunu WScript.Shell üzerinden geç bağlamayla oluşturur.</summary>
        public static void Kisayol(string lnk, string hedef, string aciklama)
        {
            // WScript.Shell is created by ProgID and driven through late binding.
            Type tip = Type.GetTypeFromProgID("WScript.Shell");
            object kabuk = Activator.CreateInstance(tip);
            try
            {
                object sc = tip.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, kabuk, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { hedef });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(hedef) });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { aciklama ?? "" });
                // ",0" points the shortcut at the first icon in the target exe.
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { hedef + ",0" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                // Both COM objects are released explicitly; the shell object is released in
                // finally even if a step throws.
                Marshal.FinalReleaseComObject(sc);
            }
            finally { Marshal.FinalReleaseComObject(kabuk); }
        }

        // ---------------- açma / simge ----------------
        private static string WebAc(UygTanim t)
        {
            string exe = CalistirmaYolu(t);
            // The web app's entry file must exist locally before a page can be served.
            if (exe == null) throw new FileNotFoundException(t.Name + " bu bilgisayarda yok" + (NasKok == null ? " ve NAS'a ulaşılamıyor" : "; eşitleme bitince açılabilir"));
            if (YerelAdres == null) throw new InvalidOperationException("Yerel sunucu hazır değil");
            string url = YerelAdres + "/u/" + Uri.EscapeDataString(t.Id) + "/";
            string edge = null;
            // Edge is looked for under both Program Files folders; without it, the URL goes to
            // Kabuk.TarayiciAc.
            string[] adaylar = { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe") };
            foreach (string den in adaylar)
                if (File.Exists(den)) { edge = den; break; }
            if (edge == null) { Kabuk.TarayiciAc(url); return "basladi"; }
            // A separate user-data folder per app id, so each web app runs in its own profile.
            string veri = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"selneVel\web\" + t.Id);
            Directory.CreateDirectory(veri);
            // "--app" opens the URL in a window without browser tabs or address bar.
            ProcessStartInfo bi = new ProcessStartInfo(edge, "--app=\"" + url + "\" --user-data-dir=\"" + veri + "\" --no-first-run --no-default-browser-check") { UseShellExecute = false };
            Process.Start(bi);
            Gunluk("bilgi", "Baslatildi (web): " + t.Name + " " + url);
            return "basladi";
        }
        public static string WebDosyasi(string id, string rel)
        {
            UygTanim t = TanimBul(id);
            if (t == null || t.Kind != "web") return null;
            string exe = CalistirmaYolu(t);
            if (exe == null) return null;
            // Files are served from the folder of the local entry file; an empty path serves that
            // entry file itself.
            string kok = Path.GetFullPath(Path.GetDirectoryName(exe)); if (string.IsNullOrEmpty(rel)) rel = t.Exe;
            // Forward slashes from a URL are turned into backslashes before resolving.
            string tam = Path.GetFullPath(Path.Combine(kok, rel.Replace('/', '\\')));
            if (!tam.StartsWith(kok + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;   // ../ kaçışı engelli
            return File.Exists(tam) ? tam : null;
        }

        public static string Ac(UygTanim t)
        {
            // Only "web" and "exe" kinds can be started.
            if (t.Kind == "web") return WebAc(t);
            if (t.Kind != "exe") throw new ArgumentException(t.Name + " başlatılabilir bir uygulama değil");
            // Çalışıyorsa yeni süreç açma: varolanı öne getir (simge durumundaysa geri getir)
            try
            {
                // Any same-named process with a main window is brought forward instead of starting
                // another one.
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(t.Exe)))
                {
                    IntPtr h = p.MainWindowHandle;
                    if (h == IntPtr.Zero) continue;
                    if (IsIconic(h)) ShowWindow(h, 9);   // SW_RESTORE
                    SetForegroundWindow(h);
                    return "one";
                }
            }
            catch { }
            AppStatus d = DurumAl(t.Id);
            // Ilerleme can be -1, so Math.Max keeps the shown percentage at 0 or above.
            if (d.Durum == "indiriliyor") throw new InvalidOperationException(t.Name + " indiriliyor (%" + Math.Max(0, d.Ilerleme) + "), biraz bekleyin");
            string yol = CalistirmaYolu(t);
            if (yol == null) throw new FileNotFoundException(t.Name + " bu bilgisayarda yok" + (NasKok == null ? " ve NAS'a ulaşılamıyor" : "; eşitleme bitince açılabilir"));
            // Started through the shell with the exe's own folder as working directory.
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(yol) });
            Gunluk("bilgi", "Baslatildi: " + yol);
            return "basladi";
        }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);

        /// <summary>
        /// Asks for one 128×128 icon at index 0 of the file.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint PrivateExtractIcons(string dosya, int indeks, int cx, int cy, IntPtr[] simgeler, uint[] kimlikler, uint adet, uint bayrak);
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr h);

        /// <summary>Exe'nin 128px simgesi, PNG olarak (önbellekli).</summary>
        public static byte[] Simge(UygTanim t)
        {
            string dosya = SimgeYolu(t);
            if (dosya == null) return null;
            string anahtar;
            // The key combines path and write time, so a rebuilt exe misses the cache and gets a
            // fresh icon.
            try { anahtar = dosya + "|" + File.GetLastWriteTimeUtc(dosya).Ticks; }
            catch { return null; }
            lock (_simgeOnbellek) { byte[] o; if (_simgeOnbellek.TryGetValue(anahtar, out o)) return o; }
            IntPtr[] simgeler = new IntPtr[1];
            uint[] kimlik = new uint[1];
            byte[] sonuc = null;
            // Only a single, non-null handle counts as success; null results are not cached, so
            // extraction is tried again next time.
            if (PrivateExtractIcons(dosya, 0, 128, 128, simgeler, kimlik, 1, 0) == 1 && simgeler[0] != IntPtr.Zero)
            {
                try
                {
                    using (Icon ic = Icon.FromHandle(simgeler[0]))
                    using (Bitmap bmp = ic.ToBitmap())
                    using (MemoryStream ms = new MemoryStream())
                    { bmp.Save(ms, ImageFormat.Png); sonuc = ms.ToArray(); }
                }
                finally { DestroyIcon(simgeler[0]); }
            }
            if (sonuc != null) lock (_simgeOnbellek) _simgeOnbellek[anahtar] = sonuc;
            return sonuc;
        }
    }
}
