/*
 * Bridges a WebView2 page to the setup logic. After Attach subscribes to web messages, each JSON
 * message whose "type" is "host" is routed by its "command" field to a SetupService call or a
 * window action. The result is posted back as a "response" message that carries the request's
 * "id". Success sends ok true with the serialized data, while any exception thrown by a command,
 * including an unknown command, sends ok false with the exception message.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace GardaRia.Services;

/// <summary>WebView2 config + hostApi bridge for the Lanrerix setup wizard.</summary>
public sealed class SetupHost
{
    private readonly SetupService _setup = new();
    private CoreWebView2? _webView;

    /// <summary>Invoked after the setup UI reports that it can receive messages.</summary>
    public Action? UiReady { get; set; }

    /// <summary>
    /// Stores the view that PostResponse replies through. Until this runs, replies are silently
    /// dropped because _webView is null.
    /// </summary>
    public void Attach(CoreWebView2 webView)
    {
        _webView = webView;
        // Failures thrown before the inner try, such as malformed JSON or a non-string "type", are
        // swallowed here, so the page gets no reply for them.
        webView.WebMessageReceived += (_, e) =>
        {
            try { HandleMessage(e.WebMessageAsJson); }
            catch (Exception) { }
        };
    }

    private void HandleMessage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing "type" compares as an empty string, so the message is ignored without a reply.
        if (!string.Equals(root.TryGetProperty("type", out var ty) ? ty.GetString() : "", "host", StringComparison.OrdinalIgnoreCase))
            return;

        // A missing or null id becomes "", so the reply is still posted but carries an empty id.
        var id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
        var cmd = root.TryGetProperty("command", out var cmdEl) ? cmdEl.GetString() ?? "" : "";

        try
        {
            object? data = cmd switch
            {
                "getSetupInfo" => ToInfo(_setup.GetSetupInfo(root.TryGetProperty("targetDir", out var td) ? td.GetString() : null)),
                "pickInstallDir" => new { selectedPath = _setup.BrowseFolder(root.TryGetProperty("initial", out var ini) ? ini.GetString() : _setup.DefaultInstallRoot) },
                "getPaths" => new { installRoot = _setup.DefaultInstallRoot },
                "getConfig" => new
                {
                    termsUrl = "https://launcher-site.example/terms",
                    websiteUrl = "https://launcher-site.example",
                    requiredMb = _setup.GetSetupInfo().RequiredMb,
                },
                "runSetupInstall" => _setup.RunInstall(
                    root.TryGetProperty("targetDir", out var td) ? td.GetString() ?? "" : "",
                    !root.TryGetProperty("desktopShortcut", out var desktop) || desktop.ValueKind != JsonValueKind.False,
                    !root.TryGetProperty("startMenuShortcut", out var startMenu) || startMenu.ValueKind != JsonValueKind.False),
                "openExternal" => OpenExternal(root.TryGetProperty("url", out var u) ? u.GetString() : null),
                "minimize" => Minimize(),
                "close" => Close(),
                "drag" => Drag(),
                "uiReady" => AcknowledgeUiReady(),
                _ => throw new InvalidOperationException($"Unknown setup command: {cmd}"),
            };
            PostResponse(id, true, data, null);
        }
        catch (Exception ex)
        {
            PostResponse(id, false, null, ex.Message);
        }
    }

    private object AcknowledgeUiReady()
    {
        // UiReady runs synchronously on the thread delivering the message, before the
        // acknowledgement is posted.
        UiReady?.Invoke();
        return new { ok = true };
    }

    private static object ToInfo(SetupService.SetupInfo info) => new
    {
        requiredBytes = info.RequiredBytes,
        availableBytes = info.AvailableBytes,
        payloadReady = info.PayloadReady,
        requiredMb = info.RequiredMb,
    };

    private void PostResponse(string id, bool ok, object? data, string? error)
    {
        var msg = new JsonObject
        {
            ["type"] = "response",
            ["id"] = id,
            ["ok"] = ok,
            ["data"] = data == null ? null : JsonSerializer.SerializeToNode(data),
            ["error"] = error,
        };
        _webView?.PostWebMessageAsJson(msg.ToJsonString());
    }

    private static object OpenExternal(string? url)
    {
        // Only absolute http or https URLs are opened through the shell, but ok true is returned
        // even when the URL is ignored.
        if (!string.IsNullOrWhiteSpace(url)
            && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        return new { ok = true };
    }

    private static object Minimize()
    {
        // The window change is marshalled to the WPF dispatcher thread, and Invoke waits for it to
        // finish.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            if (System.Windows.Application.Current.MainWindow != null)
                System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;
        });
        return new { ok = true };
    }

    private static object Close()
    {
        // Invoke returns only after Shutdown has been called, and then the ok reply is posted.
        System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
        return new { ok = true };
    }

    private static object Drag()
    {
        // Unlike Minimize, this call makes no null check on MainWindow and does not go through the
        // dispatcher.
        WindowNative.Drag(System.Windows.Application.Current.MainWindow);
        return new { ok = true };
    }
}
