// Stand-in for the WebView2 runtime (Edge's browser engine, Windows only), compiled into Program.exe
// when the build is not on Windows. It holds only the members that Program.cs calls: the control
// fetches the address over HTTP(S) and shows what it loaded as plain text; it renders nothing.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        // Fails, as the real one does, when the user-data folder cannot be created.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            return Task.Run(() => { Directory.CreateDirectory(userDataFolder); return new CoreWebView2Environment(); });
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, object options) {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
    }

    public class CoreWebView2Settings {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2 {
        readonly TextBox _view;
        internal CoreWebView2(TextBox view) { _view = view; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; private set; }
        public event EventHandler<object> DocumentTitleChanged;

        // Called on the window's thread, so the code after the await runs there too.
        public async void Navigate(string uri) {
            try {
                string page = await new WebClient { Encoding = Encoding.UTF8 }.DownloadStringTaskAsync(uri);
                _view.Text = page;
                Match title = Regex.Match(page, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                DocumentTitle = WebUtility.HtmlDecode(title.Groups[1].Value).Trim();
                if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
            } catch (Exception ex) { _view.Text = uri + Environment.NewLine + ex.Message; }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : TextBox {
        public WebView2() { Multiline = true; ReadOnly = true; ScrollBars = ScrollBars.Both; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
