/*
 * Starts one of two WPF windows, each a borderless WebView2 that loads a page from the wwwroot
 * folder beside the executable. Setup mode gets the setup page with its own host; otherwise the
 * launcher page is wired to services that share one BootstrapService. Run blocks until the window
 * closes.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GardaRia.Services;

namespace GardaRia;

/// <summary>The start: the setup wizard or the launcher, each a borderless window hosting its page in WebView2.</summary>
public static class Program
{
    /// <summary>
    /// WPF windows and the WebView2 control need a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        SelfUpdateService.InitVelopack();

        if (SetupService.IsSetupMode(args))
        {
            Run("setup.html", 760, 520, new SetupHost().Attach);
            return;
        }

        var bootstrap = new BootstrapService();
        // Every launcher service gets the same BootstrapService, so settings, the loaded bootstrap
        // and the saved client folders are shared between them.
        var host = new LauncherHost(
            bootstrap,
            new PatchEngine(new HttpCdnClient(bootstrap.Settings)),
            new GameLaunchService(bootstrap),
            new SelfUpdateService(bootstrap));
        Run("index.html", 1100, 680, host.Attach);
    }

    private static void Run(string page, double width, double height, Action<CoreWebView2> attach)
    {
        var app = new Application();
        var webView = new WebView2();
        var window = new Window
        {
            Title = "GardaRia",
            Width = width,
            Height = height,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.CanMinimize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = webView,
        };
        window.Loaded += async (_, _) =>
        {
            await webView.EnsureCoreWebView2Async();
            // The host attaches before Navigate, so its handlers are in place before the page
            // starts loading.
            attach(webView.CoreWebView2);
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping("gardaria.example",
                Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.Allow);
            webView.CoreWebView2.Navigate($"https://gardaria.example/{page}");
        };
        app.Run(window);
    }
}
