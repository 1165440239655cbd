using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

/// <summary>
/// The web controls: the 3D viewer and the small report pages, both on WebView2 with a shared
/// user data folder.
/// </summary>
internal static class Web
{
    private static string DataDir
    {
        get
        {
            // CreateDirectory does nothing when the folder exists, so creating it on every read is
            // harmless.
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calsavel", "WebView2");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    // The viewer lives next to the running assembly.
    private static string ViewerDir => Path.Combine(Path.GetDirectoryName(typeof(Web).Assembly.Location), "viewer");

    /// <summary>The 3D viewer: its page served from the viewer folder and the data from
    /// <paramref name="dataDir"/>, both over virtual hosts; view messages go to onView, all
    /// others to onMsg.</summary>
    public static Control Viewer(string dataDir, string upAxis, Action<string> onView, string mode = null,
        bool us = false, Action<string, string> onMsg = null)
    {
        var wv = new WebView2 { DefaultBackgroundColor = Card.Bg, BackColor = Card.Bg };   // never the white flash
        // WebView2 needs a window handle to initialise. This handler is async void, so every
        // failure must be caught inside it.
        wv.HandleCreated += async (s, e) =>
        {
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null, DataDir);
                await wv.EnsureCoreWebView2Async(env);
                var core = wv.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                // Page and data sit on separate virtual hosts; the page learns the data host from
                // its query string.
                core.SetVirtualHostNameToFolderMapping("app.calsavel", ViewerDir, CoreWebView2HostResourceAccessKind.Allow);
                core.SetVirtualHostNameToFolderMapping("data.calsavel", dataDir, CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += (s2, m) =>
                {
                    try
                    {
                        var raw = m.TryGetWebMessageAsString();
                        using var doc = JsonDocument.Parse(raw);
                        // Anything but a view message goes to onMsg with its type and the raw
                        // JSON; malformed messages or ones without a type are dropped by the
                        // catch.
                        if (doc.RootElement.GetProperty("type").GetString() != "view") { onMsg?.Invoke(doc.RootElement.GetProperty("type").GetString(), raw); return; }
                        if (onView != null) onView(doc.RootElement.GetProperty("view").GetRawText());
                    }
                    catch { }
                };
                core.NewWindowRequested += (s2, n) => n.Handled = true;   // the 3D page never needs a popup
                // The up axis falls back to +Y; mode and the US-units flag are added only when
                // given.
                core.Navigate("https://app.calsavel/viewer.html?data=" + Uri.EscapeDataString("https://data.calsavel/") + "&up=" + Uri.EscapeDataString(upAxis ?? "+Y") + (mode != null ? "&mode=" + mode : "") + (us ? "&units=us" : ""));
            }
            catch (Exception ex) { Log.Write("3D viewer: " + ex.Message); }
        };
        return wv;
    }

    /// <summary>A small report page (the case preview, the checklists, the upload-failed choice):
    /// clickable cards and a clean height report. Empty until navigated.</summary>
    public static Control Page(string html, Action<string> onAction = null, Action<int> onHeight = null)
    {
        var wv = new WebView2 { DefaultBackgroundColor = Card.Bg, BackColor = Card.Bg };
        wv.HandleCreated += async (s, e) =>
        {
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null, DataDir);
                await wv.EnsureCoreWebView2Async(env);
                wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
                wv.CoreWebView2.Settings.IsZoomControlEnabled = false;
                wv.CoreWebView2.WebMessageReceived += (s2, m) =>
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(m.TryGetWebMessageAsString());
                        if (doc.RootElement.TryGetProperty("h", out var h))
                        { int px = h.GetInt32(); wv.BeginInvoke(new Action(() => onHeight?.Invoke(px))); }
                    }
                    catch { }
                };
                wv.CoreWebView2.NewWindowRequested += (s2, n) => { n.Handled = true; OpenExternal(n.Uri); };
                wv.CoreWebView2.NavigationStarting += (s2, n) =>
                {
                    if (n.Uri.StartsWith("calsavel://", StringComparison.OrdinalIgnoreCase))
                    {
                        n.Cancel = true;
                        var act = n.Uri.Substring("calsavel://".Length).Trim('/');
                        wv.BeginInvoke(new Action(() => onAction?.Invoke(act)));
                    }
                    else if (!OwnPage(n.Uri, html))    // links in the page: the browser, never the embedded web view
                    { n.Cancel = true; OpenExternal(n.Uri); }
                };
                // html is a local file path; Uri turns it into a file URL.
                wv.CoreWebView2.Navigate(new Uri(html).AbsoluteUri);
            }
            catch (Exception ex) { Log.Write("results page: " + ex.Message); }
        };
        return wv;
    }

    /// <summary>Only the page we were given navigates in place: links and form submits both open
    /// outside.</summary>
    private static bool OwnPage(string uri, string html)
    {
        // Compares full local paths case-insensitively. If either one cannot be parsed, the
        // navigation stays in place.
        try { return string.Equals(Path.GetFullPath(new Uri(uri).LocalPath), Path.GetFullPath(html), StringComparison.OrdinalIgnoreCase); }
        catch { return true; }
    }

    internal static void OpenExternal(string uri)
    {
        try
        {
            var u = new Uri(uri);
            // File URIs open by their local path, all others by their absolute URI through the
            // shell; failures are ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.IsFile ? u.LocalPath : u.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
    }
}
