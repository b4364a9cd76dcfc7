/*
 * Hosts the web ledger application in a WebView2 control backed by its own data folder under the
 * user's local application data. On load it creates the environment, injects a page script, sets
 * the download folder and event handlers, and then navigates to the login page. Any setup failure
 * shows a message and closes the window. Navigation handlers track the last successfully loaded
 * URL and use it to stop the view from leaving the login, register and forgot pages for the site
 * root. Closing asks for confirmation, hides the window, clears some browsing data and disposes
 * the control before closing for real.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace ElriTec;

public partial class MainWindow : Window
{
    private const string LoginUrl = "https://www.ledger-app.example/login.html";

    // Injected into every page before it loads.
    // On the login page: paint a blue background on html, and clear the ICP registration banner.
    private const string HideBeianScript =
        "(function(){" +
        "var fix=function(){" +
        "if(document.querySelector('.login-page')&&!document.getElementById('jzx-page-fix')){" +
        "var st=document.createElement('style');" +
        "st.id='jzx-page-fix';" +
        "st.textContent='html{background:linear-gradient(135deg,#0a2e6e 0%,#2b7fff 55%,#5b9dff 100%) fixed !important;}';" +
        "(document.head||document.documentElement).appendChild(st);" +
        "}" +
        "var els=document.querySelectorAll('.login-beian');" +
        "for(var i=0;i<els.length;i++){els[i].innerHTML='';}" +
        "};" +
        "fix();" +
        "var root=document.documentElement||document;" +
        "try{new MutationObserver(fix).observe(root,{childList:true,subtree:true});}catch(e){}" +
        "if(document.addEventListener){document.addEventListener('DOMContentLoaded',fix);}" +
        "})();";

    /// <summary>
    /// Passed to CreateAsync, so the browser data for this app is stored in this folder.
    /// </summary>
    private readonly string _userDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElriTec", "WebView2Data");

    /// <summary>
    /// Last URL that loaded successfully; while it is still empty, IsAuthPage returns false and no
    /// navigation is blocked.
    /// </summary>
    private string _currentUrl = string.Empty;
    /// <summary>
    /// Set after the exit is confirmed, so the second Close issued from Window_Closing passes
    /// straight through.
    /// </summary>
    private bool _isCleaningUp;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
        Closing += Window_Closing;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, _userDataFolder).ConfigureAwait(true);
            await webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

            // Must be called BEFORE any navigation (including LoginUrl below) so the ICP HTML is
            // wiped out before it ever paints.
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(HideBeianScript).ConfigureAwait(true);

            webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            // The Downloads folder under the user profile is used when it exists; otherwise
            // downloads go to the desktop.
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(downloads))
                downloads = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            webView.CoreWebView2.Profile.DefaultDownloadFolderPath = downloads;

            webView.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
            webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            webView.CoreWebView2.Navigate(LoginUrl);
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            MessageBox.Show(
                "未检测到 WebView2 运行时，请先安装 Microsoft Edge WebView2 Runtime。\n\n" + ex.Message,
                "WebView2 运行时缺失",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("初始化 WebView2 时出错：\n" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void CoreWebView2_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Marking the event handled suppresses WebView2's own download UI; the download itself
        // continues and is tracked by the progress window.
        e.Handled = true;
        // Setting Owner keeps the progress window above the main window.
        var progress = new DownloadProgressWindow(e.DownloadOperation) { Owner = this };
        progress.Show();
        progress.Activate();
    }

    private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Block the backend's de-facto "redirect to home after login/register" by refusing to let
        // the WebView2 move off the 登录/注册/找回 pages into the site root/index.html.
        if (IsAuthPage(_currentUrl) && IsRootHomePage(e.Uri))
            e.Cancel = true;
    }

    private async void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
            return;

        // Failed navigations return above, so _currentUrl keeps the last page that actually
        // loaded.
        _currentUrl = webView.CoreWebView2.Source;

        // Re-apply the blue background and the empty ICP banner on the auth pages after every navigation.
        if (IsAuthPage(_currentUrl))
        {
            try
            {
                // Applies the same logic as the document-created script; the element id check
                // stops the style from being added twice. Script errors are swallowed.
                await webView.CoreWebView2.ExecuteScriptAsync(
                    "if(document.querySelector('.login-page')&&!document.getElementById('jzx-page-fix')){" +
                    "var st=document.createElement('style');" +
                    "st.id='jzx-page-fix';" +
                    "st.textContent='html{background:linear-gradient(135deg,#0a2e6e 0%,#2b7fff 55%,#5b9dff 100%) fixed !important;}';" +
                    "(document.head||document.documentElement).appendChild(st);" +
                    "}" +
                    "var els=document.querySelectorAll('.login-beian');" +
                    "for(var i=0;i<els.length;i++){els[i].innerHTML='';}").ConfigureAwait(true);
            }
            catch { }
        }
    }

    private static bool IsAuthPage(string url)
    {
        // Relative or malformed URLs, including the initial empty string, are never treated as
        // auth pages.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        // Trailing slashes are removed and matching is case-insensitive, so /LOGIN.html/ counts as
        // the login page.
        var p = uri.AbsolutePath.TrimEnd('/');
        return p.Equals("/login.html", StringComparison.OrdinalIgnoreCase)
            || p.Equals("/register.html", StringComparison.OrdinalIgnoreCase)
            || p.Equals("/forgot.html", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRootHomePage(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        var p = uri.AbsolutePath.TrimEnd('/');
        return p.Length == 0 || p.Equals("/index.html", StringComparison.OrdinalIgnoreCase);
    }

    private void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // Close raises Closing, so the exit confirmation in Window_Closing still appears after
        // this message.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            MessageBox.Show(
                $"WebView2 浏览器进程异常退出。\n失败原因：{e.ProcessFailedKind}\n\n应用即将关闭。",
                "WebView2 进程异常",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Close();
        }));
    }

    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isCleaningUp)
            return;

        var result = MessageBox.Show(
            "确定要退出记账侠极速版吗？",
            "退出确认",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Cancel);

        if (result != MessageBoxResult.OK)
        {
            e.Cancel = true;
            return;
        }

        // Closing does not wait for an async handler, so the close is cancelled before the first
        // await and then repeated in the finally block once cleanup ends.
        e.Cancel = true;
        _isCleaningUp = true;
        // Hidden so the window disappears while cleanup runs.
        Hide();

        try
        {
            await CleanupAsync();
        }
        catch { }
        finally
        {
            Close();
        }
    }

    private async Task CleanupAsync()
    {
        try
        {
            if (webView.CoreWebView2?.Profile is { } profile)
            {
                // Only these kinds are cleared; other data in the user data folder, such as
                // cookies, is kept.
                var kinds = CoreWebView2BrowsingDataKinds.CacheStorage
                    | CoreWebView2BrowsingDataKinds.DiskCache
                    | CoreWebView2BrowsingDataKinds.DownloadHistory
                    | CoreWebView2BrowsingDataKinds.ServiceWorkers;
                await profile.ClearBrowsingDataAsync(kinds);
            }
        }
        catch { }

        try
        {
            // Each step swallows its own exceptions, so disposal runs even if clearing fails, and
            // the Close in Window_Closing's finally block always follows.
            webView.Dispose();
        }
        catch { }
    }
}
