/*
 * Runs a localhost HTTP service that serves a browser or window front end and a JSON API over the
 * Lab and KlasorEsitleme state. Main reads the command-line switches first. The one-shot sync and
 * install switches return before any server starts. Otherwise it takes a per-folder mutex so only
 * one interactive copy runs, binds the first free port, and hands each request to Handle on the
 * thread pool. Handle routes by path to the Api* methods. These share the log buffer, the last
 * dialog folder and the craft-update flag. Errors thrown by a handler become a 500 JSON reply in
 * Handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Melvedex.Kabuk;

namespace SelneVel
{
    internal static class Program
    {
        /// <summary>
        /// First candidate port. Without --port, Main tries this and the next 39 ports in turn.
        /// </summary>
        private const int DefaultPort = 8700;
        /// <summary>
        /// ShowWindow command that restores a minimized window before it is brought to the front.
        /// </summary>
        private const int SwRestore = 9;

        /// <summary>
        /// In-memory log buffer read by /api/log. Each entry is "HH:mm:ss.fff", a tab, the kind, a
        /// tab, then the message.
        /// </summary>
        private static readonly List<string> LogLines = new List<string>();
        /// <summary>
        /// Guards LogLines and _logSeq together so a reader always sees a sequence number that
        /// matches the list contents.
        /// </summary>
        private static readonly object LogGate = new object();
        /// <summary>
        /// Counts every line ever added and is never lowered when old lines are trimmed, so clients
        /// can pass it back as a cursor.
        /// </summary>
        private static int _logSeq;
        /// <summary>
        /// Folder of the last file picked in the open or save dialog, used as the next dialog's
        /// start folder. It stays null until a dialog succeeds.
        /// </summary>
        private static string _sonKlasor;
        /// <summary>
        /// Kept in a static field so the mutex object stays reachable, and its ownership held, for
        /// the life of the process.
        /// </summary>
        private static Mutex _tekKopya;
        /// <summary>
        /// Craft update flag: 0 when idle, 1 while a script run is in progress. It is switched with
        /// Interlocked in ApiCraftGuncelle and reset when that run ends.
        /// </summary>
        private static int _craftIs;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int cmd);

        /// <summary>
        /// Restores the window and then gives it focus. Main uses this only to surface an already
        /// running copy before exiting.
        /// </summary>
        private static void OneGetir(IntPtr h)
        {
            ShowWindow(h, SwRestore);
            SetForegroundWindow(h);
        }

        /// <summary>
        /// Startup runs in this order: global settings and argument parsing, then one-shot modes
        /// that exit early, then the single-instance check, then port binding. After that come the
        /// console banner, the server thread and Lab.Baslat, and finally showing the UI. The return
        /// value is 0 on normal exit and 1 when no port could be bound. STA is required because
        /// this thread may host WinForms UI.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Turns on long-path support. Failures are swallowed so startup continues on
                // runtimes that reject these switches.
                AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
                AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            }
            catch { }

            // Both hooks route crashes from any thread, and from WinForms message loops, to
            // Kabuk.HataYaz.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                Kabuk.HataYaz("UnhandledException", e.ExceptionObject as Exception);
            Application.ThreadException += (s, e) =>
                Kabuk.HataYaz("ThreadException", e.Exception);

            Kabuk.Ad = "batéeLab";
            Kabuk.AyarVarsayilan = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "batée", "Lab");
            Kabuk.MinBoyut = new System.Drawing.Size(1000, 640);
            Kabuk.DerlemeCozucuKur();
            try { Console.Title = "selneVel"; } catch { }
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }
            Application.EnableVisualStyles();

            // Every argument is checked against every switch, so a later --port= overrides an
            // earlier one.
            int port = DefaultPort;
            bool tarayicisiz = false;
            bool sabitPort = false;
            bool tarayiciZorla = false;
            foreach (string arg in args)
            {
                int istenen;
                // For "--port=9000", Substring(7) yields "9000", so port becomes 9000 and only
                // that port is tried. A non-numeric value is ignored and the default range stays.
                if (arg.StartsWith("--port=") && int.TryParse(arg.Substring(7), out istenen))
                {
                    port = istenen;
                    sabitPort = true;
                }
                if (arg == "--no-browser") tarayicisiz = true;
                if (arg == "--browser" || arg == "--tarayici") tarayiciZorla = true;
                // "--nas=\"X:\\share\"" becomes X:\share once the surrounding quotes are trimmed.
                if (arg.StartsWith("--nas=")) Lab.NasZorla = arg.Substring(6).Trim('"');
                if (arg == "--kisayolsuz") Lab.KisayolYok = true;
            }

            // Installer mode is on with --kur, or when the executable's file name contains
            // "Kurulum" in any case. It only adds "#kur" to the UI address later.
            bool kurulumModu = Array.IndexOf(args, "--kur") >= 0
                || Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location)
                    .IndexOf("Kurulum", StringComparison.OrdinalIgnoreCase) >= 0;

            // Every Lab log line goes to the in-memory buffer and console, and is also appended to
            // esitleme.log in the settings folder. File errors are ignored so logging never stops
            // the caller.
            Lab.Gunluk = (tur, mesaj) =>
            {
                AddLog(tur, mesaj);
                try
                {
                    File.AppendAllText(Path.Combine(Kabuk.AyarKlasoru, "esitleme.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + tur + "  " + mesaj + Environment.NewLine);
                }
                catch { }
            };

            // --klasor runs only the folder sync pass. --esitle also runs Lab.Esitle first. Both
            // return before the mutex is taken, so they can run next to an open copy.
            bool yalnizKlasor = Array.IndexOf(args, "--klasor") >= 0;
            if (Array.IndexOf(args, "--esitle") >= 0 || yalnizKlasor)
            {
                Lab.Hazirla();
                if (!yalnizKlasor)
                {
                    Lab.Esitle();
                    Lab.Gunluk("bilgi", "--esitle bitti: " + Lab.Mesaj);
                }
                KlasorEsitleme.RunSyncPass();
                foreach (KlasorDurum durum in KlasorEsitleme.Durumlar)
                    Lab.Gunluk("bilgi", "Klasor " + durum.Ad + ": " + durum.Mesaj);
                return 0;
            }

            // The first --kur-hedef= argument installs to the given target and exits. It runs
            // before the mutex, so it is not blocked by a running copy.
            foreach (string arg in args)
            {
                if (arg.StartsWith("--kur-hedef="))
                {
                    Lab.NasKok = Lab.NasBul();
                    string sonuc = Lab.Kur(arg.Substring(12).Trim('"'));
                    Lab.Gunluk("bilgi", "--kur-hedef bitti: " + sonuc);
                    return 0;
                }
            }

            bool ilkKopya;
            // The mutex name comes from a hash of the lower-cased exe folder, in hex, under the
            // per-session Local namespace. A copy started from another folder usually gets its own
            // name.
            _tekKopya = new Mutex(true, "Local\\selneVel_" + Kabuk.ExeKlasoru.ToLowerInvariant().GetHashCode().ToString("x"), out ilkKopya);
            // A second copy with neither --no-browser nor --port focuses the first copy's window
            // and exits 0. With either switch it goes on and starts its own server.
            if (!ilkKopya && !tarayicisiz && !sabitPort)
            {
                try
                {
                    Process ben = Process.GetCurrentProcess();
                    foreach (Process diger in Process.GetProcessesByName(ben.ProcessName))
                    {
                        if (diger.Id != ben.Id && diger.MainWindowHandle != IntPtr.Zero)
                        {
                            OneGetir(diger.MainWindowHandle);
                            break;
                        }
                    }
                }
                catch { }
                return 0;
            }

            HttpListener listener = null;
            // With --port only that port is tried. Otherwise, for port 8700, candidates run 8700
            // through 8739. If 8700 and 8701 are busy, 8702 is used and logged.
            int denemeSayisi = sabitPort ? 1 : 40;
            int ilkPort = port;
            for (int i = 0; i < denemeSayisi; i++)
            {
                int aday = ilkPort + i;
                try
                {
                    var dinleyici = new HttpListener();
                    dinleyici.Prefixes.Add("http://127.0.0.1:" + aday + "/");
                    dinleyici.Start();
                    listener = dinleyici;
                    port = aday;
                    Lab.YerelAdres = "http://127.0.0.1:" + aday;
                    if (i > 0)
                        AddLog("bilgi", "Port " + ilkPort + " mesgul, " + aday + " kullaniliyor.");
                }
                catch (HttpListenerException) { continue; }
                // Mono reports a busy port as a SocketException.
                catch (System.Net.Sockets.SocketException) { continue; }
                catch (ObjectDisposedException) { continue; }
                // Reached only after a successful Start, which ends the search. Each failed bind
                // continues to the next candidate.
                break;
            }

            if (listener == null)
            {
                Console.WriteLine();
                // The range printed here is the one actually tried, e.g. "8700-8739", or just
                // "9000-9000" with --port=9000.
                Console.WriteLine("  HTTP sunucusu baslatilamadi; " + ilkPort + "-" + (ilkPort + denemeSayisi - 1) + " portlari mesgul.");
                Console.WriteLine("  Belirli bir port denemek icin:  --port=9000");
                MessageBox.Show("Port " + ilkPort + "-" + (ilkPort + denemeSayisi - 1) + " kullanimda; uygulama baslatilamadi.", Kabuk.Ad);
                return 1;
            }

            string adres = "http://127.0.0.1:" + port + "/";
            AddLog("bilgi", "Servis calisiyor: " + adres);

            // The border is 48 dashes between "+" signs. satir pads text to 47 after "| ", so both
            // lines are 52 characters wide. Text longer than 47 characters runs past the right
            // edge.
            string cizgi = "  +" + new string('-', 48) + "+";
            Action<string> satir = s => Console.WriteLine("  | " + s.PadRight(47) + "|");
            Console.WriteLine();
            Console.WriteLine(cizgi);
            satir("selneVel");
            Console.WriteLine(cizgi);
            satir("Arayuz: " + adres);
            satir("");
            satir("Bu pencereyi KAPATMAYIN.");
            satir("Cikmak icin Ctrl+C.");
            Console.WriteLine(cizgi);
            Console.WriteLine();

            // Accept loop. GetContext blocks until a request arrives. Any exception, such as the
            // listener being stopped, ends the loop and with it the Join calls below.
            var sunucu = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch { break; }
                    // Each request runs on the thread pool, so handlers can run at the same time.
                    // That is why the log and catalog data are read under locks.
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            });
            sunucu.IsBackground = true;
            sunucu.Start();

            // Called only after the server thread is accepting, so the UI can reach the API as
            // soon as Lab starts.
            Lab.Baslat();

            // The fragment stays in the browser only and tells the front end to open its install
            // view.
            if (kurulumModu) adres += "#kur";

            // Headless mode keeps the process alive by blocking on the server thread.
            if (tarayicisiz)
            {
                sunucu.Join();
                return 0;
            }

            // When Kabuk.PencereAc returns true, Main returns at once without joining the server
            // thread. --browser skips this and always uses the browser.
            if (!tarayiciZorla && Kabuk.PencereAc(adres)) return 0;

            try
            {
                Kabuk.TarayiciAc(adres);
            }
            catch (Exception ex)
            {
                // A failed browser launch is only reported. The server keeps running so the
                // address printed above can still be opened by hand.
                Kabuk.HataYaz("Tarayici acilamadi", ex);
            }
            sunucu.Join();
            return 0;
        }

        /// <summary>
        /// Adds a log line under LogGate and bumps the sequence, then echoes it to the console
        /// outside the lock.
        /// </summary>
        private static void AddLog(string kind, string msg)
        {
            lock (LogGate)
            {
                _logSeq++;
                LogLines.Add(DateTime.Now.ToString("HH:mm:ss.fff") + "\t" + kind + "\t" + msg);
                // The buffer grows to 2001 lines, then its oldest 500 are dropped, leaving 1501.
                // _logSeq keeps counting.
                if (LogLines.Count > 2000) LogLines.RemoveRange(0, 500);
            }
            Console.WriteLine("[" + kind + "] " + msg);
        }

        /// <summary>
        /// Routes one request and always finishes the response. Paths under /u/ serve app files.
        /// /api/ paths must pass the same-origin check. Other paths go to the switch, with static
        /// files as fallback. Any exception is logged and answered with 500 and the message.
        /// </summary>
        private static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse res = ctx.Response;
            // Trailing slashes are removed so "/api/log/" and "/api/log" match the same case. The
            // root path becomes "" and is set back to "/".
            string yol = req.Url.AbsolutePath.TrimEnd('/');
            if (yol == "") yol = "/";
            try
            {
                if (yol.StartsWith("/u/", StringComparison.Ordinal))
                {
                    // "/u/app/js/x.js" splits into "app" and "js/x.js". The limit of 2 keeps the
                    // rest of the path whole for Lab.WebDosyasi.
                    string[] parcalar = yol.Substring(3).Split(new char[] { '/' }, 2);
                    string uygulama = Uri.UnescapeDataString(parcalar[0]);
                    // "/u/app" without a trailing slash is redirected to "/u/app/" so relative
                    // links in the app resolve under its folder. "/u/app/" reaches WebDosyasi with
                    // an empty file part.
                    if (parcalar.Length == 1 && !req.Url.AbsolutePath.EndsWith("/"))
                    {
                        res.StatusCode = 301;
                        res.RedirectLocation = "/u/" + parcalar[0] + "/";
                        res.Close();
                        return;
                    }
                    // A null result from Lab.WebDosyasi means no matching file, which gives a 404
                    // JSON body.
                    string dosya = Lab.WebDosyasi(uygulama, parcalar.Length > 1 ? Uri.UnescapeDataString(parcalar[1]) : "");
                    if (dosya == null)
                    {
                        res.StatusCode = 404;
                        WriteJson(res, "{\"hata\":\"Bulunamadi\"}");
                        return;
                    }
                    byte[] veri = File.ReadAllBytes(dosya);
                    res.ContentType = ContentType(dosya);
                    res.AddHeader("Cache-Control", "no-cache");
                    res.ContentLength64 = veri.Length;
                    res.OutputStream.Write(veri, 0, veri.Length);
                    res.OutputStream.Close();
                    return;
                }

                // Only /api/ paths are checked. "/", static files and /u/ files are served to any
                // caller.
                if (yol.StartsWith("/api/", StringComparison.Ordinal) && !AyniKaynakMi(req))
                {
                    res.StatusCode = 403;
                    WriteJson(res, "{\"hata\":\"Izin verilmedi\"}");
                    return;
                }

                switch (yol)
                {
                    case "/":
                        ServeStatic(res, "index.html");
                        return;
                    case "/api/log":
                        ApiLog(req, res);
                        return;
                    case "/api/ac":
                        ApiAc(res);
                        return;
                    case "/api/kaydet":
                        ApiKaydet(req, res);
                        return;
                    case "/api/goster":
                        ApiGoster(req, res);
                        return;
                    case "/api/durum":
                        ApiDurum(res);
                        return;
                    case "/api/katalog":
                        ApiKatalog(res);
                        return;
                    case "/api/simge":
                        ApiSimge(req, res);
                        return;
                    case "/api/uyg/ac":
                        ApiUygAc(req, res);
                        return;
                    case "/api/esitle":
                        // The reply returns as soon as Lab.SimdiEsitle returns. The sync result is
                        // read later through /api/durum and /api/log.
                        Lab.SimdiEsitle();
                        WriteJson(res, "{\"tamam\":true}");
                        return;
                    case "/api/kur":
                        ApiKur(req, res);
                        return;
                    case "/api/yeniden":
                        ApiYeniden(res);
                        return;
                    case "/api/klasor":
                        ApiKlasor(req, res);
                        return;
                    case "/api/craft/guncelle":
                        ApiCraftGuncelle(req, res);
                        return;
                    case "/api/klasorler":
                        WriteJson(res, KlasorEsitleme.Json());
                        return;
                    case "/api/klasor/onay":
                        ApiKlasorOnay(req, res);
                        return;
                    case "/api/klasor/git":
                        ApiKlasorGit(req, res);
                        return;
                    default:
                        // Unknown paths are tried as files under wwwroot or embedded resources.
                        // Anything rejected falls through to the 404 below.
                        string ad = yol.TrimStart('/');
                        if (GuvenliYolMu(ad) && ServeStatic(res, ad)) return;
                        break;
                }
                res.StatusCode = 404;
                WriteJson(res, "{\"hata\":\"Bulunamadi\"}");
            }
            catch (Exception ex)
            {
                // The path and exception type go to the log, while the client gets only the
                // message text, escaped into JSON.
                AddLog("hata", yol + " -> " + ex.GetType().Name + ": " + ex.Message);
                // The response may already be closed when the exception came after writing. The
                // inner catch keeps that second failure from escaping the pool thread.
                try
                {
                    res.StatusCode = 500;
                    WriteJson(res, "{\"hata\":" + JsonString(ex.Message) + "}");
                }
                catch { }
            }
        }

        /// <summary>
        /// Validates the app name, claims the single-run flag, then runs the craft script on a
        /// background thread. It replies right away with the target name. A second call during a
        /// run throws, which gives a 500.
        /// </summary>
        private static void ApiCraftGuncelle(HttpListenerRequest req, HttpListenerResponse res)
        {
            string ad = JsonGet(ReadBody(req), "ad") ?? "";
            // "*" means all apps. Otherwise only letters, digits, underscore, dot, hyphen and
            // space are allowed, because the name is passed on the PowerShell command line. An
            // empty name passes the pattern.
            if (ad != "*" && !Regex.IsMatch(ad, @"^[\p{L}\p{N}_.\- ]*$"))
                throw new ArgumentException("Gecersiz ad.");
            // Sets the flag from 0 to 1 atomically. If it was already 1, another update owns it
            // and this call fails.
            if (Interlocked.CompareExchange(ref _craftIs, 1, 0) != 0)
                throw new InvalidOperationException("Zaten bir guncelleme suruyor.");
            string betik = "D:\\Craft\\arac\\craft.ps1";
            if (!File.Exists(betik))
            {
                // The flag was just claimed above, so it must be released here or later updates
                // would stay blocked.
                _craftIs = 0;
                throw new FileNotFoundException("craft.ps1 bulunamadi: " + betik);
            }
            // For "*" the script gets -Tumu, otherwise the validated name, e.g. "guncelle Foo".
            string hedef = ad == "*" ? "-Tumu" : ad;
            new Thread(() =>
            {
                try
                {
                    AddLog("bilgi", "Craft guncelleme basladi: " + hedef);
                    var bilgi = new ProcessStartInfo("powershell.exe",
                        "-NoProfile -ExecutionPolicy Bypass -File \"" + betik + "\" guncelle " + hedef)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    };
                    using (Process islem = Process.Start(bilgi))
                    {
                        islem.OutputDataReceived += (s, e) =>
                        {
                            if (!string.IsNullOrWhiteSpace(e.Data)) AddLog("bilgi", e.Data.Trim());
                        };
                        islem.ErrorDataReceived += (s, e) =>
                        {
                            if (!string.IsNullOrWhiteSpace(e.Data)) AddLog("hata", e.Data.Trim());
                        };
                        // Async reads start before WaitForExit so both pipes are drained while the
                        // script runs. Each non-blank line goes to the log as info or error.
                        islem.BeginOutputReadLine();
                        islem.BeginErrorReadLine();
                        islem.WaitForExit();
                        AddLog(islem.ExitCode == 0 ? "bilgi" : "hata", "Craft guncelleme bitti (cikis " + islem.ExitCode + ")");
                    }
                }
                catch (Exception ex)
                {
                    AddLog("hata", "Craft guncelleme: " + ex.Message);
                }
                finally
                {
                    // Releases the flag whether the script succeeded, failed or never started.
                    _craftIs = 0;
                }
            }) { IsBackground = true }.Start();
            // The reply only means the update began. Its progress and exit code show up in
            // /api/log.
            WriteJson(res, "{\"tamam\":true,\"basladi\":" + JsonString(hedef) + "}");
        }

        /// <summary>
        /// Builds a status object by hand from Lab state, whether the craft script exists, the
        /// machine name and the exe path.
        /// </summary>
        private static void ApiDurum(HttpListenerResponse res)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            var sb = new StringBuilder("{");
            // "surum" is the exe's last-write time formatted as yyyy.MM.dd-HHmm, so it changes
            // whenever the exe file is replaced.
            sb.Append("\"kurulu\":").Append(Lab.Kurulu ? "true" : "false")
              .Append(",\"kok\":").Append(JsonString(Lab.Kok))
              .Append(",\"exe\":").Append(JsonString(exe))
              .Append(",\"nas\":").Append(JsonString(Lab.NasKok))
              .Append(",\"esitleniyor\":").Append(Lab.Calisiyor ? "true" : "false")
              .Append(",\"mesaj\":").Append(JsonString(Lab.Mesaj))
              .Append(",\"yenidenBaslat\":").Append(Lab.YenidenBaslat ? "true" : "false")
              .Append(",\"craftAraci\":").Append(File.Exists("D:\\Craft\\arac\\craft.ps1") ? "true" : "false")
              .Append(",\"makine\":").Append(JsonString(Environment.MachineName))
              .Append(",\"surum\":").Append(JsonString(File.GetLastWriteTime(exe).ToString("yyyy.MM.dd-HHmm")))
              .Append('}');
            WriteJson(res, sb.ToString());
        }

        /// <summary>
        /// Copies the category and app lists under Lab.Kilit, then builds the JSON outside the
        /// lock. Per-app status, run path and base version are looked up for each entry.
        /// </summary>
        private static void ApiKatalog(HttpListenerResponse res)
        {
            List<UygTanim> tanimlar;
            List<Dictionary<string, object>> kategoriler;
            lock (Lab.Kilit)
            {
                tanimlar = new List<UygTanim>(Lab.Tanimlar);
                kategoriler = new List<Dictionary<string, object>>(Lab.Kategoriler);
            }

            var sb = new StringBuilder("{\"kategoriler\":[");
            for (int i = 0; i < kategoriler.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // A missing key leaves the value null, and a value that is not a string becomes
                // null too. Both are written as JSON null.
                object id, ad, alt;
                kategoriler[i].TryGetValue("id", out id);
                kategoriler[i].TryGetValue("ad", out ad);
                kategoriler[i].TryGetValue("alt", out alt);
                sb.Append("{\"id\":").Append(JsonString(id as string))
                  .Append(",\"ad\":").Append(JsonString(ad as string))
                  .Append(",\"alt\":").Append(JsonString(alt as string))
                  .Append('}');
            }
            sb.Append("],\"uygulamalar\":[");

            bool ilk = true;
            foreach (UygTanim tanim in tanimlar)
            {
                AppStatus durum = Lab.DurumAl(tanim.Id);
                string durumMetni = durum.Durum;
                string mesaj = durum.Mesaj;
                string calistirmaYolu = Lab.CalistirmaYolu(tanim);
                // For file-based apps with no recorded status, the state is "guncel" when a run
                // path exists. Otherwise it is "yok" when no NAS root is known, and "bekleniyor"
                // when one is.
                if (tanim.DosyaliMi && string.IsNullOrEmpty(durumMetni))
                    durumMetni = calistirmaYolu != null ? "guncel" : Lab.NasKok == null ? "yok" : "bekleniyor";
                Surum taban = Lab.TabanAl(tanim.Id);
                if (!ilk) sb.Append(',');
                ilk = false;
                // "calisiyor" is true only for kind "exe" when Lab.CalisiyorMu agrees. Other kinds
                // always report false.
                sb.Append("{\"id\":").Append(JsonString(tanim.Id))
                  .Append(",\"ad\":").Append(JsonString(tanim.Name))
                  .Append(",\"kategori\":").Append(JsonString(tanim.Kategori))
                  .Append(",\"tur\":").Append(JsonString(tanim.Kind))
                  .Append(",\"aciklama\":").Append(JsonString(tanim.Aciklama))
                  .Append(",\"renk\":").Append(JsonString(tanim.Renk))
                  .Append(",\"ikon\":").Append(JsonString(tanim.Ikon))
                  .Append(",\"klon\":").Append(JsonString(tanim.Klon))
                  .Append(",\"sayfa\":").Append(JsonString(tanim.Page))
                  .Append(",\"url\":").Append(JsonString(tanim.Url))
                  .Append(",\"urlVpn\":").Append(JsonString(tanim.VpnUrl))
                  .Append(",\"port\":").Append(tanim.Port)
                  .Append(",\"durum\":").Append(JsonString(durumMetni))
                  .Append(",\"mesaj\":").Append(JsonString(mesaj))
                  .Append(",\"ilerleme\":").Append(durum.Ilerleme)
                  .Append(",\"var\":").Append(calistirmaYolu != null ? "true" : "false")
                  .Append(",\"yol\":").Append(JsonString(calistirmaYolu))
                  .Append(",\"surum\":").Append(JsonString(taban != null ? taban.Name : null))
                  .Append(",\"calisiyor\":").Append(tanim.Kind == "exe" && Lab.CalisiyorMu(tanim) ? "true" : "false")
                  .Append('}');
            }
            sb.Append("]}");
            WriteJson(res, sb.ToString());
        }

        /// <summary>
        /// Returns the app's PNG icon. An unknown id or a missing icon gives a 404 with an empty
        /// body. Browsers may cache the icon for 300 seconds.
        /// </summary>
        private static void ApiSimge(HttpListenerRequest req, HttpListenerResponse res)
        {
            UygTanim tanim = Lab.TanimBul(req.QueryString["id"] ?? "");
            byte[] png = tanim == null ? null : Lab.Simge(tanim);
            if (png == null)
            {
                res.StatusCode = 404;
                res.OutputStream.Close();
                return;
            }
            res.ContentType = "image/png";
            res.AddHeader("Cache-Control", "max-age=300");
            res.ContentLength64 = png.Length;
            res.OutputStream.Write(png, 0, png.Length);
            res.OutputStream.Close();
        }

        /// <summary>
        /// An unknown id throws, so the client gets a 500 with "Bilinmeyen uygulama". Otherwise the
        /// text returned by Lab.Ac is sent back.
        /// </summary>
        private static void ApiUygAc(HttpListenerRequest req, HttpListenerResponse res)
        {
            UygTanim tanim = Lab.TanimBul(JsonGet(ReadBody(req), "id") ?? "");
            if (tanim == null) throw new ArgumentException("Bilinmeyen uygulama");
            string sonuc = Lab.Ac(tanim);
            WriteJson(res, "{\"tamam\":true,\"sonuc\":" + JsonString(sonuc) + "}");
        }

        /// <summary>
        /// Refuses if this copy is already installed. Otherwise it installs to the requested target
        /// and replies with the new exe path. It then starts that exe and exits this process.
        /// </summary>
        private static void ApiKur(HttpListenerRequest req, HttpListenerResponse res)
        {
            if (Lab.Kurulu) throw new InvalidOperationException("Bu kopya zaten kurulu: " + Lab.Kok);
            string hedef = Lab.Kur(JsonGet(ReadBody(req), "hedef"));
            WriteJson(res, "{\"tamam\":true,\"exe\":" + JsonString(hedef) + "}");
            // The 700 ms wait gives the reply time to reach the browser before the process exits.
            // If the launch fails, the error is reported and this copy keeps running.
            new Thread(() =>
            {
                Thread.Sleep(700);
                try
                {
                    Process.Start(new ProcessStartInfo(hedef)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(hedef)
                    });
                }
                catch (Exception ex)
                {
                    Kabuk.HataYaz("Kurulan hub baslatilamadi", ex);
                    return;
                }
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Replies first, then starts a detached cmd that waits and relaunches this exe, then
        /// exits.
        /// </summary>
        private static void ApiYeniden(HttpListenerResponse res)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            WriteJson(res, "{\"tamam\":true}");
            new Thread(() =>
            {
                Thread.Sleep(400);
                try
                {
                    // "ping -n 3" to the loopback address takes about two seconds. By then this
                    // process has exited and freed its mutex and port, so the new copy does not
                    // just focus the old window and quit.
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & start \"\" \"" + exe + "\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                catch (Exception ex)
                {
                    Kabuk.HataYaz("Yeniden baslatilamadi", ex);
                    return;
                }
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Opens Explorer on a folder picked by id. "nas" means the NAS root and "" means the
        /// install root, or the exe folder if there is none. Any other id means the folder of that
        /// app's run path. A missing folder throws, giving a 500.
        /// </summary>
        private static void ApiKlasor(HttpListenerRequest req, HttpListenerResponse res)
        {
            string id = JsonGet(ReadBody(req), "id") ?? "";
            string klasor;
            if (id == "nas")
            {
                klasor = Lab.NasKok;
            }
            else if (id == "")
            {
                klasor = Lab.Kok ?? Kabuk.ExeKlasoru;
            }
            else
            {
                UygTanim tanim = Lab.TanimBul(id);
                string calistirmaYolu = tanim == null ? null : Lab.CalistirmaYolu(tanim);
                klasor = calistirmaYolu != null ? Path.GetDirectoryName(calistirmaYolu) : null;
            }
            if (klasor == null || !Directory.Exists(klasor)) throw new DirectoryNotFoundException("Klasör yok");
            Process.Start("explorer.exe", "\"" + klasor + "\"");
            WriteJson(res, "{\"tamam\":true}");
        }

        /// <summary>
        /// Sets the bulk-removal approval on the named folder entry and starts a sync pass at once
        /// so the approval is applied.
        /// </summary>
        private static void ApiKlasorOnay(HttpListenerRequest req, HttpListenerResponse res)
        {
            KlasorDurum durum = KlasorEsitleme.DurumBul(JsonGet(ReadBody(req), "id") ?? "");
            if (durum == null) throw new ArgumentException("Klasör tanımı yok");
            durum.SilmeOnayi = true;
            AddLog("bilgi", durum.Ad + ": toplu kaldirma onaylandi");
            KlasorEsitleme.SimdiEsitle();
            WriteJson(res, "{\"tamam\":true}");
        }

        /// <summary>
        /// "taraf":"nas" opens the entry's NAS folder. Any other value, or none, opens the local
        /// one.
        /// </summary>
        private static void ApiKlasorGit(HttpListenerRequest req, HttpListenerResponse res)
        {
            string govde = ReadBody(req);
            KlasorDurum durum = KlasorEsitleme.DurumBul(JsonGet(govde, "id") ?? "");
            if (durum == null) throw new ArgumentException("Klasör tanımı yok");
            string klasor = JsonGet(govde, "taraf") == "nas" ? durum.Nas : durum.Yerel;
            if (klasor == null || !Directory.Exists(klasor)) throw new DirectoryNotFoundException("Klasör yok: " + klasor);
            Process.Start("explorer.exe", "\"" + klasor + "\"");
            WriteJson(res, "{\"tamam\":true}");
        }

        /// <summary>
        /// Shows an open-file dialog and returns the chosen file as base64 along with its name and
        /// full path. Cancelling returns {"iptal":true}.
        /// </summary>
        private static void ApiAc(HttpListenerResponse res)
        {
            string yol = null;
            // File dialogs need an STA thread, and pool threads are MTA, so the dialog runs on its
            // own thread and this call waits for it.
            StaCalistir(() =>
            {
                using (Form ust = UstPencere())
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Title = "Fotoğraf seç";
                    dialog.Filter = "Görseller|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.tif;*.tiff|Tüm dosyalar|*.*";
                    if (!string.IsNullOrEmpty(_sonKlasor)) dialog.InitialDirectory = _sonKlasor;
                    if (dialog.ShowDialog(ust) == DialogResult.OK) yol = dialog.FileName;
                }
            });
            if (yol == null)
            {
                WriteJson(res, "{\"iptal\":true}");
                return;
            }
            // Set only after a file is chosen, so a cancel keeps the previous start folder.
            _sonKlasor = Path.GetDirectoryName(yol);
            byte[] veri = File.ReadAllBytes(yol);
            AddLog("bilgi", "Gorsel acildi: " + Path.GetFileName(yol) + " (" + veri.Length / 1024 + " KB)");
            // The whole file is inlined as base64, so the reply is about a third larger than the
            // file.
            WriteJson(res, "{\"ad\":" + JsonString(Path.GetFileName(yol))
                + ",\"yol\":" + JsonString(yol)
                + ",\"veri\":\"" + Convert.ToBase64String(veri) + "\"}");
        }

        /// <summary>
        /// Reads the request body as the file bytes, asks for a save location, and writes the file
        /// there. The suggested name comes from the "ad" query value, defaulting to chroma.3mf.
        /// </summary>
        private static void ApiKaydet(HttpListenerRequest req, HttpListenerResponse res)
        {
            string oneri = req.QueryString["ad"] ?? "chroma.3mf";
            // Each invalid file-name character becomes '_', so "a/b.3mf" becomes "a_b.3mf".
            foreach (char gecersiz in Path.GetInvalidFileNameChars())
                oneri = oneri.Replace(gecersiz, '_');
            string uzanti = Path.GetExtension(oneri).ToLowerInvariant();

            byte[] veri;
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                veri = ms.ToArray();
            }
            // Bodies shorter than 22 bytes are rejected before any dialog opens.
            if (veri.Length < 22) throw new ArgumentException("Dosya verisi bos.");

            string yol = null;
            StaCalistir(() =>
            {
                using (Form ust = UstPencere())
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Title = "Kaydet";
                    // The filter follows the suggested extension. Anything other than .3mf or .zip
                    // gets the STL filter.
                    dialog.Filter = uzanti == ".3mf" ? "Bambu Studio 3MF|*.3mf"
                        : uzanti == ".zip" ? "ZIP arşivi|*.zip"
                        : "STL dosyası|*.stl";
                    dialog.FileName = oneri;
                    dialog.OverwritePrompt = true;
                    if (!string.IsNullOrEmpty(_sonKlasor)) dialog.InitialDirectory = _sonKlasor;
                    if (dialog.ShowDialog(ust) == DialogResult.OK) yol = dialog.FileName;
                }
            });
            if (yol == null)
            {
                WriteJson(res, "{\"iptal\":true}");
                return;
            }

            // The data is written to a .tmp file first, so the old file is removed only after the
            // new bytes are fully on disk. A failed write leaves the target untouched.
            string gecici = yol + ".tmp";
            File.WriteAllBytes(gecici, veri);
            if (File.Exists(yol)) File.Delete(yol);
            File.Move(gecici, yol);
            _sonKlasor = Path.GetDirectoryName(yol);
            AddLog("bilgi", "Kaydedildi: " + yol + " (" + (veri.Length / 1024d / 1024d).ToString("0.0") + " MB)");
            WriteJson(res, "{\"tamam\":true,\"yol\":" + JsonString(yol) + "}");
        }

        /// <summary>
        /// Opens Explorer with the given file selected. An empty or missing path throws, giving a
        /// 500.
        /// </summary>
        private static void ApiGoster(HttpListenerRequest req, HttpListenerResponse res)
        {
            string yol = JsonGet(ReadBody(req), "yol");
            if (string.IsNullOrEmpty(yol) || !File.Exists(yol)) throw new FileNotFoundException("Dosya bulunamadi: " + yol);
            Process.Start("explorer.exe", "/select,\"" + yol + "\"");
            WriteJson(res, "{\"tamam\":true}");
        }

        /// <summary>
        /// Returns the current sequence number and the lines added since the client's "sonra"
        /// cursor. A missing or bad cursor counts as 0, which returns the whole buffer.
        /// </summary>
        private static void ApiLog(HttpListenerRequest req, HttpListenerResponse res)
        {
            int sonra = 0;
            string sonraMetni = req.QueryString["sonra"];
            if (sonraMetni != null) int.TryParse(sonraMetni, out sonra);

            string[] satirlar;
            int sira;
            lock (LogGate)
            {
                sira = _logSeq;
                // With 1501 lines, sira 2600 and sonra 2590, the start is 1501-10, so the last 10
                // lines come back. A cursor from before trimming is capped at index 0, and a
                // cursor above sira returns nothing.
                int bas = Math.Max(0, LogLines.Count - Math.Max(0, sira - sonra));
                var secilen = new List<string>();
                for (int i = bas; i < LogLines.Count; i++) secilen.Add(LogLines[i]);
                satirlar = secilen.ToArray();
            }

            var sb = new StringBuilder("{\"sira\":").Append(sira).Append(",\"satirlar\":[");
            for (int i = 0; i < satirlar.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsonString(satirlar[i]));
            }
            sb.Append("]}");
            WriteJson(res, sb.ToString());
        }

        /// <summary>
        /// Runs the action on a new STA thread and blocks until it ends. An exception is caught
        /// there and rethrown on the caller, so Handle turns it into a 500.
        /// </summary>
        private static void StaCalistir(Action is_)
        {
            Exception hata = null;
            var thread = new Thread(() =>
            {
                try { is_(); }
                catch (Exception ex) { hata = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (hata != null) throw hata;
        }

        /// <summary>
        /// Creates an invisible, topmost 1x1 form and activates it. Used as a dialog owner, it
        /// makes the dialog open in front of the browser. The caller disposes it.
        /// </summary>
        private static Form UstPencere()
        {
            var form = new Form
            {
                TopMost = true,
                ShowInTaskbar = false,
                Opacity = 0d,
                Size = new System.Drawing.Size(1, 1),
                StartPosition = FormStartPosition.CenterScreen
            };
            form.Show();
            form.Activate();
            return form;
        }

        private static bool AyniKaynakMi(HttpListenerRequest req)
        {
            string site = req.Headers["Sec-Fetch-Site"];
            if (site != null && site != "same-origin" && site != "none") return false;
            string kaynak = req.Headers["Origin"];
            if (kaynak == null) return true;
            return string.Equals(kaynak, req.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// First filter for static paths. It rejects empty names, "..", drive or colon syntax,
        /// leading slashes and invalid path characters. ServeStatic repeats a containment check on
        /// the full path.
        /// </summary>
        private static bool GuvenliYolMu(string ad)
        {
            if (string.IsNullOrEmpty(ad)) return false;
            if (ad.Contains("..") || ad.Contains(":") || ad.StartsWith("/") || ad.StartsWith("\\")) return false;
            foreach (char gecersiz in Path.GetInvalidPathChars())
                if (ad.IndexOf(gecersiz) >= 0) return false;
            return true;
        }

        /// <summary>
        /// Serves a file from wwwroot next to the exe. If it is not there, an embedded resource
        /// whose name ends with the path in dotted form is used. If both fail, it returns false so
        /// the caller can send a 404. index.html alone gets a built-in error page.
        /// </summary>
        private static bool ServeStatic(HttpListenerResponse res, string fileName)
        {
            byte[] veri = null;
            string exeKlasoru = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string kok = Path.GetFullPath(Path.Combine(exeKlasoru, "wwwroot"));
            string tamYol = Path.GetFullPath(Path.Combine(kok, fileName.Replace('/', '\\')));
            // Any path that resolves outside wwwroot is refused.
            if (!tamYol.StartsWith(kok, StringComparison.OrdinalIgnoreCase)) return false;

            if (File.Exists(tamYol))
            {
                veri = File.ReadAllBytes(tamYol);
            }
            else
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // "js/app.js" becomes "js.app.js", which matches a resource named exactly that or
                // ending in ".js.app.js". The first match wins.
                string kaynakAdi = fileName.Replace('/', '.');
                foreach (string ad in asm.GetManifestResourceNames())
                {
                    if (ad.Equals(kaynakAdi, StringComparison.OrdinalIgnoreCase)
                        || ad.EndsWith("." + kaynakAdi, StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream akis = asm.GetManifestResourceStream(ad))
                        using (var ms = new MemoryStream())
                        {
                            akis.CopyTo(ms);
                            veri = ms.ToArray();
                        }
                        break;
                    }
                }
            }

            if (veri == null)
            {
                if (!fileName.Equals("index.html", StringComparison.OrdinalIgnoreCase)) return false;
                veri = Encoding.UTF8.GetBytes("<h1>Arayuz dosyasi bulunamadi</h1><p>wwwroot\\index.html eksik.</p>");
            }
            res.ContentType = ContentType(fileName);
            res.AddHeader("Cache-Control", "no-cache");
            res.ContentLength64 = veri.Length;
            res.OutputStream.Write(veri, 0, veri.Length);
            res.OutputStream.Close();
            return true;
        }

        /// <summary>
        /// Maps the file extension to a MIME type, ignoring case. Unlisted extensions get
        /// application/octet-stream.
        /// </summary>
        private static string ContentType(string fileName)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".svg": return "image/svg+xml";
                case ".woff2": return "font/woff2";
                case ".woff": return "font/woff";
                case ".json": return "application/json; charset=utf-8";
                case ".mjs": return "application/javascript; charset=utf-8";
                case ".wasm": return "application/wasm";
                case ".ico": return "image/x-icon";
                case ".webp": return "image/webp";
                case ".gif": return "image/gif";
                case ".txt":
                case ".md": return "text/plain; charset=utf-8";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Reads the whole body as UTF-8. An empty body gives "", on which JsonGet returns null.
        /// </summary>
        private static string ReadBody(HttpListenerRequest req)
        {
            using (var okuyucu = new StreamReader(req.InputStream, Encoding.UTF8))
                return okuyucu.ReadToEnd();
        }

        /// <summary>
        /// Sends the JSON with its length and closes the stream, which ends the response. Nothing
        /// can be written to it afterwards.
        /// </summary>
        private static void WriteJson(HttpListenerResponse res, string json)
        {
            byte[] veri = Encoding.UTF8.GetBytes(json);
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = veri.Length;
            res.OutputStream.Write(veri, 0, veri.Length);
            res.OutputStream.Close();
        }

        /// <summary>
        /// Produces a quoted JSON string literal. Null gives the bare token null. Quotes,
        /// backslashes, newlines, carriage returns and tabs get short escapes.
        /// </summary>
        private static string JsonString(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); continue;
                    case '\\': sb.Append("\\\\"); continue;
                    case '\n': sb.Append("\\n"); continue;
                    case '\r': sb.Append("\\r"); continue;
                    case '\t': sb.Append("\\t"); continue;
                }
                if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Minimal lookup of a single key in JSON text, without full parsing. A string value is
        /// unescaped. Any other value is returned as its raw text, so 42 gives "42" and a literal
        /// null gives "null". A missing key or colon gives null.
        /// </summary>
        private static string JsonGet(string json, string key)
        {
            string anahtar = "\"" + key + "\"";
            // The first occurrence of the quoted key anywhere in the text is used, whether it is
            // nested or not.
            int i = json.IndexOf(anahtar, StringComparison.Ordinal);
            if (i < 0) return null;
            i = json.IndexOf(':', i + anahtar.Length);
            if (i < 0) return null;
            i++;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length) return null;

            if (json[i] == '"')
            {
                i++;
                var sb = new StringBuilder();
                // Reads up to the next unescaped quote. For {"id":"a\"b"} this yields a"b. An
                // unknown escape keeps just the escaped character.
                for (; i < json.Length && json[i] != '"'; i++)
                {
                    if (json[i] == '\\' && i + 1 < json.Length)
                    {
                        i++;
                        switch (json[i])
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'u':
                                if (i + 4 < json.Length)
                                {
                                    sb.Append((char)Convert.ToInt32(json.Substring(i + 1, 4), 16));
                                    i += 4;
                                }
                                break;
                            default: sb.Append(json[i]); break;
                        }
                        continue;
                    }
                    sb.Append(json[i]);
                }
                return sb.ToString();
            }

            // A bare value runs until a comma, closing brace or whitespace. For {"n": true} this
            // gives "true".
            int bas = i;
            while (i < json.Length && json[i] != ',' && json[i] != '}' && !char.IsWhiteSpace(json[i])) i++;
            return json.Substring(bas, i - bas);
        }
    }
}
