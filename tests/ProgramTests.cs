/*
 * Checks the shell window and its helper entry points end to end: the address file handling, the
 * window layout and page title, dragging, the self-test report, and the failure path when the
 * browser can't start. Serve stands up a tiny loopback HTTP server that returns one fixed page.
 * Run builds a ShellForm on a single shared STA thread and polls a check until it passes, the form
 * closes or 20 seconds elapse. Field reads the form's private controls by name, so renaming those
 * fields breaks these tests.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

// The tests share the files beside the exe (应用地址.txt, 启动日志.txt, profile, selftest.txt): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests {
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Cfg = Path.Combine(Dir, "应用地址.txt");

    // Answers every connection on 127.0.0.1 with the page until the listener is stopped.
    static TcpListener Serve(string html) {
        // Port 0 lets the OS pick a free port; Url reads it back from LocalEndpoint.
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        new Thread(() => {
            while (true) {
                TcpClient c;
                // Once Stop is called, AcceptTcpClient throws and the loop thread ends.
                try { c = server.AcceptTcpClient(); } catch { return; }
                try {
                    using (c) using (NetworkStream s = c.GetStream()) {
                        StreamReader r = new StreamReader(s);
                        // Skips the request headers up to the blank line. ReadLine returns null at
                        // end of stream, which also ends the loop.
                        while (!string.IsNullOrEmpty(r.ReadLine())) { }
                        // HTTP/1.0 with no Content-Length: the body ends when the using block
                        // closes the connection.
                        byte[] b = Encoding.UTF8.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n\r\n" + html);
                        s.Write(b, 0, b.Length);
                    }
                } catch { }
            }
        }) { IsBackground = true }.Start();
        return server;
    }

    static string Url(TcpListener server) { return "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/"; }

    // Mono's WinForms hands await continuations to the first thread that used it, so, as in the program, every
    // form runs on one window thread.
    static readonly BlockingCollection<Action> WindowThread = new BlockingCollection<Action>();

    /// <summary>
    /// The consumer thread runs forever as a background thread, so it never keeps the test process
    /// alive.
    /// </summary>
    static ProgramTests() {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException); // no error dialog to wait on
        Thread t = new Thread(() => { foreach (Action a in WindowThread.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        // WinForms and the WebView2 control need a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    // Runs the form as Main does, calling check on the window's thread until it holds, the form closes, or 20 s pass;
    // false when the time ran out.
    static bool Run(string url, Func<ShellForm, bool> check) {
        ManualResetEvent closed = new ManualResetEvent(false);
        bool late = false;
        WindowThread.Add(() => {
            ShellForm f = new ShellForm(url);
            DateTime end = DateTime.Now.AddSeconds(20);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            // late is assigned only when check returns false, so it marks a timeout rather than a
            // pass. It is written on the window thread and read only after closed is signalled.
            timer.Tick += delegate { if (check(f) || (late = DateTime.Now > end)) { timer.Stop(); f.Close(); } };
            timer.Start();
            // Blocks the window thread until the form closes; the timer's ticks run inside this
            // message loop.
            Application.Run(f);
            timer.Dispose();
            closed.Set();
        });
        closed.WaitOne();
        return !late;
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a wrong name fails here with a
    /// NullReferenceException.
    /// </summary>
    static T Field<T>(ShellForm f, string name) {
        return (T)typeof(ShellForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    [Fact]
    public void StartShowsThePageWithItsTitleInTheBar() {
        TcpListener server = Serve("<html><head><title>售后 &amp; 工单</title></head><body>工单列表</body></html>");
        File.WriteAllText(Cfg, Url(server));
        string title = null, page = null;
        int[] layout = null;
        int narrowClose = 0;
        bool edgesFree = false;
        Run(Program.ReadUrl(), f => {
            title = Field<Label>(f, "_title").Text;
            page = Field<Control>(f, "_web").Text;
            layout = new[] { Field<Panel>(f, "_bar").Width, Field<Label>(f, "_btnClose").Left, Field<Label>(f, "_btnMax").Left,
                Field<Label>(f, "_btnMin").Left, Field<Label>(f, "_title").Width };
            // The edges must stay the form's own, or it never gets their WM_NCHITTEST and can't be resized.
            edgesFree = f.GetChildAtPoint(new System.Drawing.Point(2, 2)) == null
                && f.GetChildAtPoint(new System.Drawing.Point(f.ClientSize.Width - 3, f.ClientSize.Height - 3)) == null;
            // While the title still reads this fixed caption, the served page's title hasn't
            // arrived yet, so polling continues.
            if (title == "希科售后管理系统") return false;
            f.Width = 1000;
            narrowClose = Field<Label>(f, "_btnClose").Left;
            return true;
        });
        server.Stop();
        Assert.Equal("售后 & 工单", title);
        Assert.Contains("工单列表", page);
        Assert.True(edgesFree);
        // The expected values imply these rules: close sits 50 px left of the bar's right end,
        // each further button sits 46 px to the left of the previous one, and the title ends 24 px
        // before minimise (1346 − 24 = 1322).
        Assert.Equal(new[] { 1488, 1438, 1392, 1346, 1322 }, layout);
        // After the form is resized to 1000 px, close must move to 938, so the layout follows
        // resizing.
        Assert.Equal(938, narrowClose);
    }

    [Fact]
    public void AddressFileIsWrittenOnFirstRunTrimmedAndCompleted() {
        File.Delete(Cfg);
        string def = Program.ReadUrl();
        // On first run the default address is written as UTF-8 with no BOM, followed by a newline.
        Assert.Equal(Encoding.UTF8.GetBytes(def + Environment.NewLine), File.ReadAllBytes(Cfg));
        File.WriteAllText(Cfg, "  erp.example:8080 \r\n");
        Assert.Equal("https://erp.example:8080", Program.ReadUrl());
        File.WriteAllText(Cfg, " \n");
        Assert.Equal(def, Program.ReadUrl());
        File.Delete(Cfg);
        // A folder with the file's name makes reading fail; the default is still returned without
        // throwing.
        Directory.CreateDirectory(Cfg);
        Assert.Equal(def, Program.ReadUrl());
        Directory.Delete(Cfg);
    }

    static string SelfTest() {
        string report = Path.Combine(Dir, "selftest.txt");
        // Deleting the old report first means a stale report can't satisfy the assertions; if no
        // new one is written, ReadAllText throws.
        File.Delete(report);
        // Runs the built exe under mono with --selftest and waits up to 30 s.
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Program.exe") + "\" --selftest") { UseShellExecute = false }))
            p.WaitForExit(30000);
        return File.ReadAllText(report);
    }

    [Fact]
    public void SelfTestReportsReachabilityAndTheBrowserVersion() {
        TcpListener server = Serve("");
        File.WriteAllText(Cfg, Url(server));
        string open = SelfTest();
        // With the listener stopped, the second self-test finds nothing on that port.
        server.Stop();
        string closed = SelfTest();
        Assert.Contains("reachable=True", open);
        Assert.Contains("reachable=False", closed);
        Assert.Contains("webview2=" + typeof(CoreWebView2Environment).Assembly.GetName().Version + Environment.NewLine, open);
    }

    [Fact]
    public void LeftPressOnTheBarOrTitleDragsWithoutError() {
        Exception error = null;
        // OnMouseDown is protected, so it is invoked by reflection as if the left button were
        // pressed; any throw is caught as a TargetInvocationException.
        MethodInfo mouseDown = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
        Run("http://127.0.0.1:1/", f => {
            try {
                foreach (string part in new[] { "_bar", "_title" })
                    mouseDown.Invoke(Field<Control>(f, part), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            } catch (Exception ex) { error = ex; }
            return true;
        });
        Assert.Null(error);
    }

    [Fact]
    public void BrowserThatCannotStartIsLoggedAndClosesTheWindow() {
        string profile = Path.Combine(Dir, "profile"), log = Path.Combine(Dir, "启动日志.txt");
        File.Delete(log);
        if (Directory.Exists(profile)) Directory.Delete(profile, true);
        // A plain file takes the place of the profile folder, which the test relies on to keep the
        // browser from starting.
        File.WriteAllText(profile, "");
        bool boxShown = false;
        bool closedItself = Run("http://127.0.0.1:1/", f => {
            // Any other open form is taken to be the error box and is closed so the window can go
            // on to shut itself.
            foreach (Form open in Application.OpenForms)
                if (open != f) { boxShown = true; open.Close(); break; }
            // The check never passes, so Run returns true only if the form closed on its own
            // within 20 s.
            return false;
        });
        File.Delete(profile);
        Assert.True(boxShown);
        Assert.True(closedItself);
        Assert.Contains("webview2 init failed", File.ReadAllText(log));
    }
}
