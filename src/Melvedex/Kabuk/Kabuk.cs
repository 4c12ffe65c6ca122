/*
 * Sets up a WebView2 browser shell: it chooses a settings folder, extracts the native loader into
 * it, hooks assembly resolution so the managed WebView2 libraries load from embedded resources,
 * and then runs the window. Callers set the public static fields before calling PencereAc, and
 * PencereHazir gets the built form before the message loop starts. DerlemeCozucuKur has to run
 * before anything touches WebView2 types. Errors go through HataYaz, which calls HataKaydi first
 * and then appends to hata.log in the settings folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Melvedex.Kabuk
{
    // WebView2 üzerine kurulu tarayıcı kabuğu. Bu sınıf yalnız çekirdeği kurar
    // (derleme çözücü + pencere); kabuğu kullanan proje kendi Program.Main'inden
    // bunu çağırır.
    internal static class Kabuk
    {
        // ---- ÇAĞIRAN ARALIĞI (proje buradan boyar) --------------------------
        public static string Ad = "batée";

        // Ayar klasörü: önce exe'nin YANINDAKİ "veri\" (yoksa ya da yazılamıyorsa
        // %AppData%\batée).
        public static string AyarVarsayilan = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "batée");

        public static System.Drawing.Size MinBoyut = new System.Drawing.Size(900, 600);
        public static System.Drawing.Size VarsayilanBoyut = System.Drawing.Size.Empty;
        /// <summary>
        /// Called with the created form after KabukPencere.Olustur and before Application.Run, so
        /// it can still change the form.
        /// </summary>
        public static Action<Form> PencereHazir;
        /// <summary>
        /// Receives every HataYaz message before the log file is written, and anything it throws is
        /// swallowed.
        /// </summary>
        public static Action<string, Exception> HataKaydi;
        public static Color Zemin = Color.FromArgb(24, 26, 30);

        // ---- KURULUM ----------------------------------------------------------

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string yol);

        /// <summary>
        /// Null means no folder has been chosen yet, and once set the folder stays fixed for the
        /// rest of the process.
        /// </summary>
        static string _ayarKlasoru;
        public static string AyarKlasoru
        {
            get
            {
                if (_ayarKlasoru != null) return _ayarKlasoru;
                try // önce exe'nin yanı — taşınabilir
                {
                    string yanda = Path.Combine(ExeKlasoru, "veri");
                    if (Directory.Exists(yanda))
                    {
                        // The probe file is written and then deleted to prove write access, and a
                        // failure at either step drops to AyarVarsayilan.
                        string sinama = Path.Combine(yanda, ".yazma_sinamasi");
                        File.WriteAllText(sinama, "x"); File.Delete(sinama);
                        return _ayarKlasoru = yanda;
                    }
                }
                catch { /* Program Files gibi yer — roaming'e düş */ }
                // A creation failure is ignored, so the path is returned even if the folder could
                // not be made.
                try { Directory.CreateDirectory(AyarVarsayilan); } catch { }
                return _ayarKlasoru = AyarVarsayilan;
            }
        }

        public static string ExeKlasoru
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        public static void HataYaz(string mesaj, Exception ex)
        {
            try { if (HataKaydi != null) HataKaydi(mesaj, ex); } catch { }
            try
            {
                string log = Path.Combine(AyarKlasoru, "hata.log");
                // Each entry is a timestamp, two spaces and the message, then the exception type,
                // message and stack trace when ex is not null.
                File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  "
                    + mesaj + (ex == null ? "" : "  " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace)
                    + Environment.NewLine);
            }
            catch { /* log yazılamazsa sessizce geç */ }
        }

        // Bytes are loaded once per name: a second copy of the same assembly would give its
        // types a second identity.
        static readonly System.Collections.Generic.Dictionary<string, Assembly> _derlemeler = new System.Collections.Generic.Dictionary<string, Assembly>();

        // WebView2 derlemelerini gömülü kaynaklardan yükleyen çözücüyü kurar.
        public static void DerlemeCozucuKur()
        {
            // 1) WebView2Loader.dll native loader'ı da paketten.
            try
            {
                string bin = Path.Combine(AyarKlasoru, "bin");
                Directory.CreateDirectory(bin);
                KaynakYaz("WebView2Loader.dll", Path.Combine(bin, "WebView2Loader.dll"));
                // Adds bin to the native DLL search path so WebView2Loader.dll is found there, and
                // a failure here is logged while the resolver is still installed.
                SetDllDirectory(bin);
            }
            catch (Exception ex) { HataYaz("WebView2Loader cikarilamadi", ex); }

            // 2) Managed assembly çözücü (Microsoft.Web.WebView2.WinForms/.Core).
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                try
                {
                    string ad = new AssemblyName(e.Name).Name;
                    // Returning null for every other name leaves those assemblies to the runtime's
                    // normal lookup.
                    if (ad != "Microsoft.Web.WebView2.Core" && ad != "Microsoft.Web.WebView2.WinForms") return null;
                    // The lock and cache make concurrent resolve events share a single loaded copy
                    // of each assembly.
                    lock (_derlemeler)
                    {
                        Assembly yuklu;
                        if (_derlemeler.TryGetValue(ad, out yuklu)) return yuklu;
                        // Needs the exact resource name ad + ".dll", unlike KaynakYaz, which also
                        // accepts a namespace prefix.
                        using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(ad + ".dll"))
                        {
                            if (st == null) return null;
                            // Read may return fewer bytes than asked, so the loop keeps reading
                            // until the buffer is full or the stream ends.
                            byte[] tampon = new byte[st.Length]; int okunan = 0; int n;
                            while (okunan < tampon.Length && (n = st.Read(tampon, okunan, tampon.Length - okunan)) > 0) okunan += n;
                            return _derlemeler[ad] = Assembly.Load(tampon);
                        }
                    }
                }
                catch (Exception ex) { HataYaz("Derleme cozulemedi", ex); return null; }
            };
        }

        public static void KaynakYaz(string kaynakAd, string hedef)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string ad = null;
            // Matches case-insensitively on the exact name or on any name ending in "." plus that
            // name, such as "Proje.Kaynaklar.WebView2Loader.dll", and the first match wins.
            foreach (string a in asm.GetManifestResourceNames())
                if (a.Equals(kaynakAd, StringComparison.OrdinalIgnoreCase) || a.EndsWith("." + kaynakAd, StringComparison.OrdinalIgnoreCase))
                { ad = a; break; }
            if (ad == null) return;
            using (Stream st = asm.GetManifestResourceStream(ad))
            {
                if (st == null) return;
                // Only the length is compared, so a 120000-byte file on disk with a 120000-byte
                // resource is left as it is, and any other size is overwritten.
                if (File.Exists(hedef) && new FileInfo(hedef).Length == st.Length) return; // aynı boyut — yeniden yazma
                using (FileStream fs = File.Create(hedef)) st.CopyTo(fs);
            }
        }

        // Adresi sistem tarayıcısında açar. Mono'nun kabuk başlatması adresi xdg-open'a vermez,
        // bu yüzden Windows dışında xdg-open adıyla çağrılır; tırnaklar "#kur" gibi parçaları korur.
        public static void TarayiciAc(string adres)
        {
            // A backslash separator picks the Windows shell path, and any other separator runs
            // xdg-open with the address in quotes.
            System.Diagnostics.Process.Start(Path.DirectorySeparatorChar == '\\'
                ? new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true }
                : new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + adres + "\""));
        }

        public static bool WebView2Kurulu()
        {
            // ProgramFilesX86 can come back empty, which the IsNullOrEmpty check skips, and only
            // the folder's existence is tested.
            string[] kok = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) };
            foreach (string k in kok)
                if (!string.IsNullOrEmpty(k) && Directory.Exists(Path.Combine(k, "Microsoft", "EdgeWebView", "Application")))
                    return true;
            return false;
        }

        /// <summary>
        /// NoInlining keeps this method's body, including its use of KabukPencere, from being
        /// compiled into its caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PencereAc(string url)
        {
            try
            {
                if (!WebView2Kurulu()) { HataYaz("WebView2 Runtime bulunamadi", null); return false; }
                Form f = KabukPencere.Olustur(url);
                if (PencereHazir != null) PencereHazir(f);
                // Application.Run blocks until the form closes, so true is returned only after the
                // window has been shut.
                Application.Run(f);
                return true;
            }
            catch (Exception ex) { HataYaz("Kendi pencere acilamadi", ex); return false; }
        }
    }
}
