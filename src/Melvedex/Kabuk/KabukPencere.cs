/*
 * Hosts a web page in a WebView2 control on a WinForms form whose standard frame and caption are
 * removed, so the page draws its own title bar and buttons. The page posts string messages to
 * report caption and maximize-button rectangles, and to request dragging, resizing, minimizing,
 * maximizing, closing and dropped-file paths. WndProc then answers hit-tests from those
 * rectangles, and the form reports state changes back through `pencere-durum` and `pencere-vurgu`
 * DOM events. A close attempt is cancelled until the page confirms it. The window bounds are read
 * from `pencere.txt` at construction and written back on every close attempt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Melvedex.Kabuk
{
    /// <summary>
    /// The constructor is private, so instances come only from `Olustur`; the browser is created
    /// later, in `Load`.
    /// </summary>
    internal sealed class KabukPencere : Form
    {
        /// <summary>
        /// These are Win32 message ids handled in `WndProc`; `WM_NCLBUTTONDOWN` is also sent to the
        /// window itself to start native moves and resizes.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int WM_NCLBUTTONUP = 0xA2;
        private const int WM_NCHITTEST = 0x0084;        // WM_NCHITTEST
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_NCMOUSEMOVE = 0x00A0;
        private const int WM_NCMOUSELEAVE = 0x02A2;
        private const int WM_WINDOWPOSCHANGING = 0x0046;
        private const int SWP_NOMOVE = 0x0002;

        /// <summary>
        /// Hit-test results returned from `WM_NCHITTEST`. Later non-client mouse messages carry
        /// `HTMAXBUTTON` back as their wParam, which is how `WndProc` recognises the page's
        /// maximize button.
        /// </summary>
        private const int HTCLIENT = 1;
        private const int HTCAPTION = 2;
        private const int HTMAXBUTTON = 9;

        private const int KENAR = 6; // frameless pencerenin boyutlandırma kenar/kose kalınlığı

        /// <summary>
        /// Caption rectangles in client pixels, replaced as a whole by each "caption:" message.
        /// Until the page reports any, no area acts as a caption.
        /// </summary>
        private Rectangle[] _baslikBolgeleri = new Rectangle[0];
        /// <summary>
        /// `Rectangle.Empty` contains no point, so the maximize-button test never matches until the
        /// page reports a button.
        /// </summary>
        private Rectangle _buyutDugmesi = Rectangle.Empty;
        /// <summary>
        /// The last hover state sent to the page, so `pencere-vurgu` fires only when the hover
        /// state changes.
        /// </summary>
        private bool _buyutUstunde;

        private readonly WebView2 _web = new WebView2();
        private readonly string _url;
        private bool _kapanabilir;          // kabuk JS'inden istenen kapanış
        /// <summary>
        /// The last `WindowState` seen by the `Resize` handler. It starts as `Normal`, so the first
        /// resize into another state gets reported.
        /// </summary>
        private FormWindowState _sonDurum;

        private KabukPencere(string url)
        {
            _url = url;
            Text = Kabuk.Ad;
            FormBorderStyle = FormBorderStyle.Sizable;
            ControlBox = true;
            MaximizeBox = true;
            MinimizeBox = true;

            BackColor = Kabuk.Zemin;

            MinimumSize = Kabuk.MinBoyut;

            StartPosition = FormStartPosition.Manual;
            // The bounds are set before the handle exists. With `StartPosition` set to `Manual`,
            // WinForms keeps this saved or default rectangle.
            Bounds = KayitliKonum();

            // Icon failures are swallowed so that a bad icon file never stops the window from
            // opening. Without the file, the executable's associated icon is used.
            try
            {
                string ic = Path.Combine(Kabuk.ExeKlasoru, "melvedex.ico");
                Icon = File.Exists(ic) ? new Icon(ic) : Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            catch { }

            _web.Dock = DockStyle.Fill;
            Controls.Add(_web);

            // Until `Baslat` finishes, `CoreWebView2` is null, which `DurumBildir`, `VurguBildir`
            // and `Kapanirken` each check.
            Load += async (s, e) => await Baslat();
            FormClosing += new FormClosingEventHandler(Kapanirken);
            // The DWM calls in `KoyuBaslik` need a handle, which exists by `Shown`. Focusing the
            // browser sends keyboard input to the page.
            Shown += delegate { KoyuBaslik(); _web.Focus(); };

            // `Resize` fires repeatedly while sizing. Comparing against `_sonDurum` sends
            // `pencere-durum` once per real state change, including changes not made through the
            // "max" message.
            Resize += delegate
            {
                if (_sonDurum != WindowState)
                {
                    _sonDurum = WindowState;
                    DurumBildir();
                }
            };
        }

        public static Form Olustur(string url)
        {
            return new KabukPencere(url);
        }

        /// <summary>
        /// Creates a browser environment whose user data folder is `Kabuk.AyarKlasoru\webview`, so
        /// page storage persists between runs. It then applies settings, wires message and popup
        /// handlers, and navigates to `_url`.
        /// </summary>
        private async Task Baslat()
        {
            string profil = Path.Combine(Kabuk.AyarKlasoru, "webview");
            Directory.CreateDirectory(profil);

            var env = new CoreWebView2EnvironmentOptions(
                additionalBrowserArguments: "--disable-features=msWebOOUI,msPdfOOUI,TranslateUI");
            CoreWebView2Environment ortam = await CoreWebView2Environment.CreateAsync(null, profil, env);
            await _web.EnsureCoreWebView2Async(ortam);

            // The default context menu, browser accelerator keys, status bar, zoom and swipe
            // navigation are all off; the page must supply any of these it wants.
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _web.CoreWebView2.Settings.IsZoomControlEnabled = false;
            _web.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;

            // This property can throw on runtimes that lack it. The error is logged and startup
            // continues without it.
            try { _web.CoreWebView2.Settings.IsNonClientRegionSupportEnabled = true; }
            catch (Exception ex) { Kabuk.HataYaz("NonClientRegion desteklenmiyor", ex); }

            // DevTools stay enabled so the page's "devtools" message can open them.
            _web.CoreWebView2.Settings.AreDevToolsEnabled = true;

            _web.CoreWebView2.WebMessageReceived += new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(Mesaj);
            _web.CoreWebView2.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                try
                {
                    string uri = e.Uri;
                    if (string.IsNullOrEmpty(uri)) return;

                    if (_url != null && uri.StartsWith(_url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    {
                        _web.CoreWebView2.Navigate(uri);
                        return;
                    }

                    if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        Kabuk.TarayiciAc(uri);
                    }
                }
                catch (Exception ex) { Kabuk.HataYaz("Yeni pencere acilamadi", ex); }
            };
            _web.CoreWebView2.ContainsFullScreenElementChanged += (s, e) => { };

            _web.CoreWebView2.Navigate(_url);
        }

        private static string JsMetin(string metin)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char ch in metin ?? "")
            {
                if (ch == '"' || ch == '\\')
                    sb.Append('\\').Append(ch);
                else if (ch < ' ')
                    sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else
                    sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Dispatches the page's messages: prefixed commands carry data after the colon, and
        /// everything else must match a word exactly, with unknown words ignored. A message that
        /// can't be read as a string is dropped.
        /// </summary>
        private void Mesaj(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string mesaj;
            try { mesaj = e.TryGetWebMessageAsString(); }
            catch { return; }
            if (mesaj == null) return;

            // "caption:" is 8 characters long; the remainder is the rectangle data parsed by
            // `BolgeleriAl`.
            if (mesaj.StartsWith("caption:")) { BolgeleriAl(mesaj.Substring(8)); return; }
            // The text after "dosyalar:" is echoed back unchanged, with the paths of any attached
            // file objects as an array, e.g. `window.kabukDosyaYollari("x",["C:\\a.txt"])`.
            // Attached objects that aren't files, or that have no path, are skipped.
            if (mesaj.StartsWith("dosyalar:"))
            {
                StringBuilder liste = new StringBuilder("[");
                try
                {
                    var nesneler = e.AdditionalObjects;
                    if (nesneler != null)
                    {
                        foreach (var nesne in nesneler)
                        {
                            CoreWebView2File dosya = nesne as CoreWebView2File;
                            if (dosya != null && !string.IsNullOrEmpty(dosya.Path))
                            {
                                // A length greater than 1 means at least one entry already follows
                                // the opening bracket.
                                if (liste.Length > 1) liste.Append(',');
                                liste.Append(JsMetin(dosya.Path));
                            }
                        }
                    }
                }
                catch (Exception ex) { Kabuk.HataYaz("Birakilan dosya yolu alinamadi", ex); }
                liste.Append(']');

                try
                {
                    // The existence check makes the script do nothing if the page hasn't defined
                    // `kabukDosyaYollari`. The returned task isn't awaited.
                    _web.CoreWebView2.ExecuteScriptAsync(
                        "window.kabukDosyaYollari && window.kabukDosyaYollari(" + JsMetin(mesaj.Substring(9)) + "," + liste + ")");
                }
                catch (Exception ex) { Kabuk.HataYaz("Dosya yollari iletilemedi", ex); }
                return;
            }
            // Only hit codes 10–17 are accepted, the same edge and corner codes `WndProc` returns.
            // Releasing capture and then sending `WM_NCLBUTTONDOWN` with that code starts the
            // system's resize from that edge. Maximized windows ignore the request.
            if (mesaj.StartsWith("boyutlandir:"))
            {
                int hitCode;
                if (int.TryParse(mesaj.Substring(12), out hitCode) && hitCode >= 10 && hitCode <= 17)
                {
                    if (WindowState == FormWindowState.Maximized) return;
                    ReleaseCapture();
                    SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)hitCode, IntPtr.Zero);
                }
                return;
            }

            switch (mesaj)
            {
                // This is the same trick with `HTCAPTION`, so the system runs its own move loop
                // for a drag that started in the page.
                case "drag":
                    ReleaseCapture();
                    SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
                    break;
                case "min":
                    WindowState = FormWindowState.Minimized;
                    break;
                // Toggles between maximized and normal and reports the new state right away.
                case "max":
                    WindowState = WindowState == FormWindowState.Maximized
                        ? FormWindowState.Normal : FormWindowState.Maximized;
                    DurumBildir();
                    break;
                // Goes through `Kapanirken`, which cancels the close and asks the page first.
                case "close":
                    Close();
                    break;
                case "close-confirmed":
                    _kapanabilir = true;
                    Close();
                    break;
                // Nothing to do here, because `Kapanirken` already cancelled that close attempt.
                case "close-cancelled":
                    break;
                case "devtools":
                    _web.CoreWebView2.OpenDevToolsWindow();
                    break;
            }
        }

        /// <summary>
        /// Parses "x,y,w,h;x,y,w,h|x,y,w,h", with invariant-culture numbers truncated toward zero
        /// and used as client pixels. For example, "0,0,800,32|760,0,40,32" gives one caption strip
        /// and a button spanning x 760–799. Groups without exactly four numbers are skipped.
        /// </summary>
        private void BolgeleriAl(string veri)
        {
            try
            {
                string[] parcalar = veri.Split('|');

                var bolgeler = new List<Rectangle>();
                foreach (string a in parcalar[0].Split(';'))
                {
                    if (a.Length == 0) continue;
                    string[] k = a.Split(',');
                    if (k.Length == 4)
                    {
                        bolgeler.Add(new Rectangle(
                            (int)(double.Parse(k[0], CultureInfo.InvariantCulture) * 1),
                            (int)(double.Parse(k[1], CultureInfo.InvariantCulture) * 1),
                            (int)(double.Parse(k[2], CultureInfo.InvariantCulture) * 1),
                            (int)(double.Parse(k[3], CultureInfo.InvariantCulture) * 1)));
                    }
                }
                // The list is replaced only after every caption group parses, so a bad caption
                // number keeps both the old list and the old button.
                _baslikBolgeleri = bolgeler.ToArray();

                // The button is cleared before its own parse, so a bad button value leaves the new
                // captions in place with no button.
                _buyutDugmesi = Rectangle.Empty;
                if (parcalar.Length > 1 && parcalar[1].Length > 0)
                {
                    string[] k = parcalar[1].Split(',');
                    if (k.Length == 4)
                    {
                        _buyutDugmesi = new Rectangle(
                            (int)(double.Parse(k[0], CultureInfo.InvariantCulture) * 1),
                            (int)(double.Parse(k[1], CultureInfo.InvariantCulture) * 1),
                            (int)(double.Parse(k[2], CultureInfo.InvariantCulture) * 1),
                            (int)(double.Parse(k[3], CultureInfo.InvariantCulture) * 1));
                    }
                }
            }
            catch (Exception ex)
            {
                Kabuk.HataYaz("Baslik bolgeleri cozulemedi", ex);
            }
        }

        /// <summary>
        /// Fires `pencere-durum` with `detail.maks` set to true when maximized. It does nothing
        /// before the browser exists, and script failures are ignored.
        /// </summary>
        private async void DurumBildir()
        {
            try
            {
                if (_web.CoreWebView2 == null) return;
                await _web.CoreWebView2.ExecuteScriptAsync(
                    "window.dispatchEvent(new CustomEvent('pencere-durum',{detail:{maks:" + (WindowState == FormWindowState.Maximized ? "true" : "false") + "}}))");
            }
            catch { }
        }

        /// <summary>
        /// Every close is cancelled until the page answers with "close-confirmed", which sets
        /// _kapanabilir and closes again. Before the browser exists, if the page has no close
        /// handler (or it fails), or if the script call fails, the window closes without asking.
        /// </summary>
        private async void Kapanirken(object s, FormClosingEventArgs e)
        {
            // Bounds are saved on every attempt, including attempts the page later cancels.
            KonumKaydet();
            if (_kapanabilir) return;
            if (_web.CoreWebView2 == null) return;
            e.Cancel = true;
            try
            {
                // `ExecuteScriptAsync` yields JSON text, so the result is compared with "true".
                // The comma expression makes it "true" whenever the function exists, whatever the
                // function itself returns.
                if (await _web.CoreWebView2.ExecuteScriptAsync("!!window.pencereKapatIstegi && (window.pencereKapatIstegi(), true)") != "true") { _kapanabilir = true; Close(); }
            }
            catch { _kapanabilir = true; Close(); }
        }

        /// <summary>
        /// These structs mirror Win32 layouts read and written through `Marshal`; field order and
        /// sizes must match the native definitions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NCCALCSIZE_PARAMS
        {
            public RECT rgrc0, rgrc1, rgrc2;
            public IntPtr lppos;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPOS
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public int flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS
        {
            public int Left, Right, Top, Bottom;
        }

        protected override void WndProc(ref Message m)
        {
            // With a nonzero wParam, returning 0 without calling base makes the whole proposed
            // window rectangle the client area. This removes the visible frame and caption while
            // the `Sizable` style remains.
            if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
            {
                // When maximized, the first rectangle is inset on each side by a sum of two system
                // metrics per axis. This keeps the page's edges inside the visible monitor area.
                if (IsZoomed(Handle))
                {
                    var p = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                    int gx = GetSystemMetrics(32) + GetSystemMetrics(92);
                    int gy = GetSystemMetrics(33) + GetSystemMetrics(92);
                    p.rgrc0.Left += gx; p.rgrc0.Right -= gx;
                    p.rgrc0.Top += gy; p.rgrc0.Bottom -= gy;
                    Marshal.StructureToPtr(p, m.LParam, true);
                }
                m.Result = IntPtr.Zero;
                return;
            }

            // A move that would put the window's top above the working area of the screen it lands
            // on is clamped to that top, so a page caption can't be dragged out of reach. With a
            // working-area top of 0, y = -15 becomes 0, and x and size are untouched.
            if (m.Msg == WM_WINDOWPOSCHANGING && !IsZoomed(Handle) && !IsIconic(Handle))
            {
                var wp = (WINDOWPOS)Marshal.PtrToStructure(m.LParam, typeof(WINDOWPOS));
                // Moves flagged `SWP_NOMOVE`, and positions at or below -30000 on either axis, are
                // left alone. A zero size falls back to the current width or height.
                if ((wp.flags & SWP_NOMOVE) == 0 && wp.x > -30000 && wp.y > -30000)
                {
                    var r = new Rectangle(wp.x, wp.y, wp.cx > 0 ? wp.cx : Width, wp.cy > 0 ? wp.cy : Height);
                    Rectangle calisma = Screen.FromRectangle(r).WorkingArea;
                    if (wp.y < calisma.Top)
                    {
                        wp.y = calisma.Top;
                        Marshal.StructureToPtr(wp, m.LParam, true);
                    }
                }
            }

            if (m.Msg == WM_NCHITTEST)
            {
                // lParam packs the screen x coordinate in its low word and y in its high word.
                // Casting through `short` keeps negative coordinates: 0x0010FFF6 gives (-10, 16).
                Point s = new Point((int)(short)(long)m.LParam, (int)(short)((long)m.LParam >> 16));
                Point c = PointToClient(s);

                // Edges are tested only in the Normal state, within `KENAR` pixels, and corners
                // win over sides. Client point (3,3) gives 13, (3,200) gives 10, and (400,200) in
                // a large window gives no edge.
                if (WindowState == FormWindowState.Normal)
                {
                    bool sol = c.X <= KENAR, sag = c.X >= ClientSize.Width - KENAR;
                    bool ust = c.Y <= KENAR, alt = c.Y >= ClientSize.Height - KENAR;
                    int hit = 0;

                    if (sol && ust) hit = 13;      // HTTOPLEFT
                    else if (sag && ust) hit = 14; // HTTOPRIGHT
                    else if (sol && alt) hit = 16; // HTBOTTOMLEFT
                    else if (sag && alt) hit = 17; // HTBOTTOMRIGHT
                    else if (sol) hit = 10;        // HTLEFT
                    else if (sag) hit = 11;        // HTRIGHT
                    else if (ust) hit = 12;        // HTTOP
                    else if (alt) hit = 15;        // HTBOTTOM
                    if (hit != 0) { m.Result = (IntPtr)hit; return; }
                }

                // The order is edges, then the maximize button, then the captions, otherwise
                // client. A caption rectangle touching the border still resizes at the edge.
                if (_buyutDugmesi.Contains(c)) { m.Result = (IntPtr)HTMAXBUTTON; return; }
                foreach (Rectangle z in _baslikBolgeleri)
                {
                    if (z.Contains(c)) { m.Result = (IntPtr)HTCAPTION; return; }
                }
                m.Result = (IntPtr)HTCLIENT;
                return;
            }

            // Both button messages for `HTMAXBUTTON` are consumed without reaching base, and the
            // toggle happens on button-up only.
            if ((m.Msg == WM_NCLBUTTONDOWN || m.Msg == WM_NCLBUTTONUP) &&
                (int)m.WParam == HTMAXBUTTON)
            {
                if (m.Msg == WM_NCLBUTTONUP)
                {
                    WindowState = WindowState == FormWindowState.Maximized
                        ? FormWindowState.Normal : FormWindowState.Maximized;
                    DurumBildir();
                }
                m.Result = IntPtr.Zero;
                return;
            }

            // Hover is set by a non-client move carrying `HTMAXBUTTON`, and cleared by any other
            // move or by leave. These messages still continue to base.
            if (m.Msg == WM_NCMOUSEMOVE || m.Msg == WM_NCMOUSELEAVE)
            {
                bool ustunde = m.Msg == WM_NCMOUSEMOVE && (int)m.WParam == HTMAXBUTTON;
                if (ustunde != _buyutUstunde)
                {
                    _buyutUstunde = ustunde;
                    VurguBildir(ustunde);
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Fires `pencere-vurgu`, whose `detail.maks` is true while the pointer is over the
        /// maximize button. Failures are ignored.
        /// </summary>
        private async void VurguBildir(bool ustunde)
        {
            try
            {
                if (_web.CoreWebView2 == null) return;
                await _web.CoreWebView2.ExecuteScriptAsync(
                    "window.dispatchEvent(new CustomEvent('pencere-vurgu',{detail:{maks:" + (ustunde ? "true" : "false") + "}}))");
            }
            catch { }
        }

        /// <summary>
        /// Extends the DWM frame by one pixel on each side, then sets DWM window attribute 20 to a
        /// 4-byte 1. Each call's exceptions are ignored separately, and returned results are not
        /// checked.
        /// </summary>
        private void KoyuBaslik()
        {
            try
            {
                MARGINS m = new MARGINS { Left = 1, Right = 1, Top = 1, Bottom = 1 };
                DwmExtendFrameIntoClientArea(Handle, ref m);
            }
            catch { }
            try
            {
                int v = 1;
                DwmSetWindowAttribute(Handle, 20, ref v, 4);
            }
            catch { }
        }

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr wp, IntPtr lp);
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
        [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
        [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref MARGINS m);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

        // ---------- Pencere konumu ---------------------------------

        private static string KonumDosyasi
        {
            // The file holds plain "x,y,width,height" text, written by `KonumKaydet`.
            get { return Path.Combine(Kabuk.AyarKlasoru, "pencere.txt"); }
        }

        /// <summary>
        /// The default is 7/8 of the primary working area, inset by 1/16; a 1920×1040 area at (0,0)
        /// gives (120,65,1680,910). A non-empty `Kabuk.VarsayilanBoyut` replaces this with that
        /// size centred instead.
        /// </summary>
        private static Rectangle KayitliKonum()
        {
            Rectangle calisma = Screen.PrimaryScreen.WorkingArea;
            Rectangle varsayilan = new Rectangle(
                calisma.X + calisma.Width / 16, calisma.Y + calisma.Height / 16,
                calisma.Width * 7 / 8, calisma.Height * 7 / 8);

            if (!Kabuk.VarsayilanBoyut.IsEmpty)
            {
                varsayilan = new Rectangle(
                    calisma.X + (calisma.Width - Kabuk.VarsayilanBoyut.Width) / 2,
                    calisma.Y + (calisma.Height - Kabuk.VarsayilanBoyut.Height) / 2,
                    Kabuk.VarsayilanBoyut.Width, Kabuk.VarsayilanBoyut.Height);
            }

            try
            {
                if (!File.Exists(KonumDosyasi)) return varsayilan;
                string[] k = File.ReadAllText(KonumDosyasi).Split(',');
                // Missing values, unparseable numbers, a size under 400×300, or no overlap with
                // any screen's working area all fall back to the default. Values after the fourth
                // are ignored.
                if (k.Length < 4) return varsayilan;

                Rectangle kayitli = new Rectangle(int.Parse(k[0]), int.Parse(k[1]), int.Parse(k[2]), int.Parse(k[3]));
                if (kayitli.Width < 400 || kayitli.Height < 300) return varsayilan;

                bool gorunen = false;
                foreach (Screen s in Screen.AllScreens)
                {
                    if (s.WorkingArea.IntersectsWith(kayitli)) gorunen = true;
                }
                return gorunen ? EkranaSigdir(kayitli) : varsayilan;
            }
            catch { return varsayilan; }
        }

        /// <summary>
        /// The rectangle is first shrunk to the working area, then shifted left or up, and left and
        /// top are applied last so they win. In a 1920×1040 area, (1800,100,400,300) becomes
        /// (1520,100,400,300).
        /// </summary>
        private static Rectangle EkranaSigdir(Rectangle r)
        {
            Rectangle calisma = Screen.FromRectangle(r).WorkingArea;
            if (r.Width > calisma.Width) r.Width = calisma.Width;
            if (r.Height > calisma.Height) r.Height = calisma.Height;
            if (r.Right > calisma.Right) r.X = calisma.Right - r.Width;
            if (r.Bottom > calisma.Bottom) r.Y = calisma.Bottom - r.Height;
            if (r.X < calisma.Left) r.X = calisma.Left;
            if (r.Y < calisma.Top) r.Y = calisma.Top;
            return r;
        }

        private void KonumKaydet()
        {
            try
            {
                // When maximized or minimized, `RestoreBounds` is stored so the normal size
                // survives. The rectangle is clamped to a screen before writing, and write
                // failures are ignored.
                Rectangle r = EkranaSigdir(WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);
                File.WriteAllText(KonumDosyasi, r.X + "," + r.Y + "," + r.Width + "," + r.Height);
            }
            catch { }
        }
    }
}
