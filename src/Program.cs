/*
 * A borderless WinForms window hosts a WebView2 browser pointed at a URL read from a text file
 * beside the executable. Main reads that URL and then either writes a diagnostic report or runs
 * ShellForm. ShellForm draws its own title bar and its own resize edges. When creating or running
 * the form throws, or the embedded browser cannot start, the URL opens in an external browser
 * instead. Each step appends a timestamped line to a log file in the same folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// 希科售后桌面端 —— 内置 WebView2 浏览器（无边框自定义标题栏）
// 地址改“应用地址.txt”即可指向别的系统。
internal static class Program {
    public static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    static string CfgPath { get { return Path.Combine(BaseDir, "应用地址.txt"); } }

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Everything is logged from the start, so a log survives even when the form never appears.
        Log("start");

        string url = ReadUrl();
        Log("url=" + url);

        // With "--selftest" the program only writes its report and exits, and no window is shown.
        if (args.Length > 0 && args[0] == "--selftest") { SelfTest(url); return; }

        try {
            Log("creating form");
            ShellForm f = new ShellForm(url);
            Log("form created");
            Application.Run(f);
        } catch (Exception ex) {
            // If the form cannot be built or run, the shell opens the URL in the default browser;
            // a message box appears only when that also fails.
            Log("EX " + ex);
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show("启动失败：" + ex.Message, "希科售后"); }
        }
    }

    /// <summary>
    /// The first run writes the default URL into the config file, without a BOM, so that it can be
    /// edited later. An empty file, or any read error, yields the default.
    /// </summary>
    internal static string ReadUrl() {
        const string def = "https://aftersales.example:18443";
        try {
            if (!File.Exists(CfgPath)) { File.WriteAllText(CfgPath, def + Environment.NewLine, new UTF8Encoding(false)); return def; }
            string u = File.ReadAllText(CfgPath, Encoding.UTF8).Trim();
            if (u.Length == 0) return def;
            if (!u.StartsWith("http")) u = "https://" + u;
            return u;
        } catch { return def; }
    }

    /// <summary>
    /// Write failures are swallowed, so logging can never stop startup.
    /// </summary>
    internal static void Log(string s) {
        try { File.AppendAllText(Path.Combine(BaseDir, "启动日志.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + Environment.NewLine, new UTF8Encoding(false)); } catch { }
    }

    /// <summary>
    /// Opens a plain TCP connection and waits at most 1800 ms; a timeout or any exception counts as
    /// unreachable. No HTTP request is sent.
    /// </summary>
    static bool Reachable(string url) {
        try {
            Uri u = new Uri(url);
            // When the URI gives no usable port, 443 is used for https and 80 for anything else.
            int port = u.Port > 0 ? u.Port : (u.Scheme == "https" ? 443 : 80);
            using (TcpClient c = new TcpClient()) {
                IAsyncResult r = c.BeginConnect(u.Host, port, null, null);
                if (!r.AsyncWaitHandle.WaitOne(1800)) return false;
                c.EndConnect(r); return true;
            }
        } catch { return false; }
    }

    static void SelfTest(string url) {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("url=" + url);
        sb.AppendLine("cfg=" + CfgPath);
        sb.AppendLine("reachable=" + Reachable(url));
        // Reports the installed WebView2 runtime version, or NONE with the exception type when no
        // runtime is found.
        try { sb.AppendLine("webview2=" + CoreWebView2Environment.GetAvailableBrowserVersionString(null, null)); }
        catch (Exception ex) { sb.AppendLine("webview2=NONE (" + ex.GetType().Name + ")"); }
        File.WriteAllText(Path.Combine(BaseDir, "selftest.txt"), sb.ToString(), new UTF8Encoding(false));
    }
}

// 自定义标题栏的无边框窗口
internal class ShellForm : Form {
    /// <summary>
    /// These are Win32 message and hit-test values. Posting WM_NCLBUTTONDOWN with HTCAPTION makes
    /// Windows treat a click as a click on a real caption.
    /// </summary>
    const int WM_NCLBUTTONDOWN = 0xA1;
    const int HTCAPTION = 0x2;
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33; const int DWMWCP_ROUND = 2;

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// The attribute value is passed by reference, and its size is 4 bytes because it is an int.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    readonly string _url;
    WebView2 _web;
    Panel _bar; Label _title, _btnMin, _btnMax, _btnClose;
    /// <summary>
    /// Written only by ToggleMax, which first re-reads it from WindowState.
    /// </summary>
    bool _maximized;

    public ShellForm(string url) {
        _url = url;
        Text = "希科售后";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new System.Drawing.Size(1500, 950);
        MinimumSize = new System.Drawing.Size(900, 600);
        BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
        // Docked children would cover every edge and take its WM_NCHITTEST; this 6 px margin leaves the edges
        // to the form, so WndProc can make them resize borders.
        Padding = new Padding(6);

        // 标题栏
        _bar = new Panel(); _bar.Height = 38; _bar.Dock = DockStyle.Top; _bar.BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
        // The bar and the title label both start a window drag on mouse down and toggle maximize
        // on double click, so together they act as the caption.
        _bar.MouseDown += DragWindow;
        _bar.MouseDoubleClick += delegate { ToggleMax(); };
        Controls.Add(_bar);

        _title = new Label(); _title.Text = "希科售后管理系统"; _title.ForeColor = System.Drawing.Color.FromArgb(203, 213, 225);
        _title.Font = new System.Drawing.Font("Microsoft YaHei UI", 9.5f, System.Drawing.FontStyle.Regular);
        _title.AutoSize = false; _title.Height = 38; _title.Width = 320; _title.Left = 14; _title.Top = 0;
        _title.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        _title.MouseDown += DragWindow; _title.MouseDoubleClick += delegate { ToggleMax(); };
        _bar.Controls.Add(_title);

        _btnClose = MakeButton("✕", 46); _btnClose.Click += delegate { Close(); };
        _btnClose.MouseEnter += delegate { _btnClose.BackColor = System.Drawing.Color.FromArgb(220, 38, 38); };
        _btnClose.MouseLeave += delegate { _btnClose.BackColor = System.Drawing.Color.Transparent; };
        _bar.Controls.Add(_btnClose);

        _btnMax = MakeButton("□", 46); _btnMax.Click += delegate { ToggleMax(); };
        _bar.Controls.Add(_btnMax);

        _btnMin = MakeButton("─", 46); _btnMin.Click += delegate { WindowState = FormWindowState.Minimized; };
        _bar.Controls.Add(_btnMin);
        // Buttons are anchored from the right by hand, so they must be placed again on every bar
        // resize and once at Load, when the bar has its real width.
        _bar.Resize += delegate { LayoutButtons(); };
        Load += delegate { LayoutButtons(); };

        // 浏览器区
        _web = new WebView2();
        _web.Dock = DockStyle.Fill;
        Controls.Add(_web);
        // Fill docking is laid out last for the front-most control, so the browser takes only the
        // space left below the bar.
        _web.BringToFront();

        // This is the second Load handler; it runs after LayoutButtons.
        Load += delegate { InitWeb(); };
    }

    Label MakeButton(string text, int width) {
        Label b = new Label();
        b.Text = text; b.Width = width; b.Height = 38; b.Top = 0;
        b.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        b.ForeColor = System.Drawing.Color.FromArgb(203, 213, 225);
        b.Font = new System.Drawing.Font("Segoe UI", 9.0f);
        b.BackColor = System.Drawing.Color.Transparent;
        b.Cursor = Cursors.Hand;
        // The close button has its own red hover colour, so the shared grey hover skips it.
        b.MouseEnter += delegate { if (b != _btnClose) b.BackColor = System.Drawing.Color.FromArgb(30, 41, 59); };
        b.MouseLeave += delegate { if (b != _btnClose) b.BackColor = System.Drawing.Color.Transparent; };
        return b;
    }

    /// <summary>
    /// Places close, max and min right to left, 4 px from the bar's edge. For example, a bar width
    /// of 1488 gives close at 1438, max at 1392 and min at 1346; the title width becomes 1346 - 24
    /// = 1322, but never less than 120.
    /// </summary>
    void LayoutButtons() {
        int right = _bar.Width - 4;
        _btnClose.Left = right - _btnClose.Width;
        _btnMax.Left = _btnClose.Left - _btnMax.Width;
        _btnMin.Left = _btnMax.Left - _btnMin.Width;
        _title.Width = Math.Max(120, _btnMin.Left - 24);
    }

    void DragWindow(object sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Left) return;
        // Mouse capture is released first so the system's move loop can take over the drag.
        ReleaseCapture();
        SendMessage(this.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
    }

    /// <summary>
    /// The flag is read back from WindowState first, as snapping can change the state without passing here.
    /// </summary>
    void ToggleMax() {
        _maximized = WindowState == FormWindowState.Maximized;
        if (_maximized) { WindowState = FormWindowState.Normal; _maximized = false; }
        else { WindowState = FormWindowState.Maximized; _maximized = true; }
    }

    /// <summary>
    /// The 32-bit Program Files folder is checked before the native one; null means Edge was not
    /// found in either.
    /// </summary>
    static string FindEdge() {
        string[] roots = new string[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };
        foreach (string r in roots) {
            if (string.IsNullOrEmpty(r)) continue;
            string p = Path.Combine(r, "Microsoft\\Edge\\Application\\msedge.exe");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // This asks DWM for rounded corners. The returned HRESULT is ignored, so systems without
        // that attribute simply keep square corners.
        try { int v = DWMWCP_ROUND; DwmSetWindowAttribute(this.Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref v, 4); } catch { }
    }

    /// <summary>
    /// async void runs on the UI thread from Load. Every failure is caught here, because an
    /// exception escaping an async void method would not reach the caller.
    /// </summary>
    async void InitWeb() {
        try {
            // Browser profile data lives in a "profile" folder beside the executable rather than
            // in the user's default WebView2 folder.
            string data = Path.Combine(Program.BaseDir, "profile");
            try { Directory.CreateDirectory(data); } catch { }
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, data);
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // The page title replaces the bar text; empty titles are ignored so the previous text
            // stays.
            _web.CoreWebView2.DocumentTitleChanged += delegate {
                string t = _web.CoreWebView2.DocumentTitle;
                if (!string.IsNullOrEmpty(t)) _title.Text = t;
            };
            _web.CoreWebView2.Navigate(_url);
        } catch (Exception ex) {
            Program.Log("webview2 init failed: " + ex.Message);
            MessageBox.Show("内置浏览器启动失败，改用系统浏览器打开。\n\n如需修复，请安装 Microsoft Edge WebView2 运行时。", "希科售后");
            try {
                string edge = FindEdge();
                // Edge's --app mode opens the URL in a window without browser chrome at the same
                // 1500x950 size. Without Edge, the shell's default browser is used.
                if (edge != null) Process.Start(new ProcessStartInfo(edge) { Arguments = "--app=" + _url + " --window-size=1500,950" });
                else Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
            } catch { }
            // Closing the only form ends Application.Run, so the program exits once the fallback
            // has started.
            Close();
        }
    }

    protected override void WndProc(ref Message m) {
        const int WM_NCHITTEST = 0x84;
        if (m.Msg == WM_NCHITTEST) {
            // The base handler runs first, and only its HTCLIENT result (1) is narrowed to a
            // resize edge.
            base.WndProc(ref m);
            if ((int)m.Result == 1) {
                // 点在边缘 → 可缩放
                long lp = m.LParam.ToInt64();
                // LParam holds screen coordinates as signed 16-bit halves; the short casts keep
                // negative values from monitors to the left of or above the primary one.
                Point p = this.PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                const int b = 6;
                bool left = p.X <= b, right = p.X >= ClientSize.Width - b, top = p.Y <= b, bottom = p.Y >= ClientSize.Height - b;
                // Corners are tested before plain edges. For example, in a 1500x950 client area
                // the point (1497, 3) is both right and top, so it gets 14 (top-right) rather than
                // 11 or 12.
                if (left && top) m.Result = (IntPtr)13;
                else if (right && top) m.Result = (IntPtr)14;
                else if (left && bottom) m.Result = (IntPtr)16;
                else if (right && bottom) m.Result = (IntPtr)17;
                else if (left) m.Result = (IntPtr)10;
                else if (right) m.Result = (IntPtr)11;
                else if (top) m.Result = (IntPtr)12;
                else if (bottom) m.Result = (IntPtr)15;
            }
            // The message is fully handled here, so it must not reach the base handler a second
            // time.
            return;
        }
        base.WndProc(ref m);
    }
}
