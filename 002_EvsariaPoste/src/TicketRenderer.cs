/*
 * Turns ticket HTML into PNG bytes by loading it in a hidden, locked-down WebView2 and capturing a
 * screenshot at the printer's dot width. The HTML is never fetched: it is served from memory under
 * a one-off URL on the given origin, with a content policy and base tag injected so that only
 * same-origin or data: images and fonts can load. After load, the host injects layout CSS and
 * waits for fonts, images and two animation frames. It then measures the page, rejects it if it is
 * too wide or too long, and captures it. The view is removed from the host grid on every exit
 * path.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Evsaria.Poste;

public static class TicketRenderer
{
    public static async Task<byte[]> RenderAsync(Grid host, CoreWebView2Environment environment,
        Uri origin, Func<CoreWebView2Certificate, bool> trusts, string html, TicketPrintSettings settings)
    {
        // Length is checked on the caller's HTML before any head injection: empty input or more
        // than 2,000,000 characters is rejected, as are settings whose Valid() fails.
        if (html.Length is 0 or > 2000000 || !settings.Valid()) {
            throw new ArgumentException("Ticket invalide / تذكرة غير صالحة");
        }
        // Converts printer dots to CSS pixels at 96 per 203, e.g. 576 dots gives about 272.37 px;
        // the view and viewport use the ceiling (273), while the CSS and the screenshot clip keep
        // the fractional value.
        double width = settings.Dots * 96d / 203d;
        // The large negative left margin keeps the view outside the visible area while it still
        // takes part in layout, and hit testing and focus are off so the user cannot reach it.
        using var view = new WebView2 {
            Width = Math.Ceiling(width), Height = 600,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false, Focusable = false,
            Margin = new Thickness(-20000, 0, 0, 0)
        };
        // Index 0 puts the view first among the grid's children, beneath its siblings in drawing
        // order.
        host.Children.Insert(0, view);
        try {
            // Initialization that takes over 20 seconds throws a TimeoutException from WaitAsync;
            // the finally block still removes the view.
            await view.EnsureCoreWebView2Async(environment).WaitAsync(TimeSpan.FromSeconds(20));
            var core = view.CoreWebView2;
            core.Settings.IsScriptEnabled = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // Popups, downloads and permission prompts are refused outright.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            // A fresh GUID makes the document URL unique per render, and placing it on the given
            // origin makes relative asset URLs and the same-origin checks below resolve against
            // that origin.
            string documentNavigation = new Uri(origin, "/__evsaria_ticket_render__/" + Guid.NewGuid().ToString("N")).AbsoluteUri;
            bool documentLoaded = false;
            // Same origin here means equal scheme, host and port; the path is ignored.
            bool IsTrustedOrigin(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) &&
                u.Scheme == origin.Scheme && u.Host == origin.Host && u.Port == origin.Port;
            // Only the initial about:blank and the one document URL may navigate, and once the
            // document has loaded, every further navigation, including links or reloads, is
            // cancelled.
            core.NavigationStarting += (_, e) => { if (documentLoaded || e.Uri != "about:blank" && e.Uri != documentNavigation) e.Cancel = true; };
            // A certificate error is accepted only when the request is on the origin and the
            // caller's trusts callback approves the certificate; anything else cancels the
            // request.
            core.ServerCertificateErrorDetected += (_, e) => e.Action = IsTrustedOrigin(e.RequestUri) && trusts(e.ServerCertificate) ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow : CoreWebView2ServerCertificateErrorAction.Cancel;
            // The wildcard filter routes every request of every context through the handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) => {
                // The document request is answered from memory, so the HTML never reaches the
                // network; the lambda captures the html variable, so it serves the version with
                // the injected head that is assigned further down, before Navigate runs.
                if (!documentLoaded && e.Request.Uri == documentNavigation && e.ResourceContext == CoreWebView2WebResourceContext.Document) {
                    e.Response = environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(html)), 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                    return;
                }
                bool assetRequest = e.ResourceContext is CoreWebView2WebResourceContext.Image or CoreWebView2WebResourceContext.Font;
                // Requests left without a response continue normally: about:blank, GET image or
                // font requests on the origin, and data:image URLs. Everything else, such as
                // stylesheets, scripts or a second load of the document URL, gets an empty 403.
                bool allowedAsset = e.Request.Uri == "about:blank" ||
                    (assetRequest && IsTrustedOrigin(e.Request.Uri) && e.Request.Method == "GET") ||
                    e.Request.Uri.StartsWith("data:image/", StringComparison.Ordinal);
                if (!allowedAsset) e.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "Content-Type: text/plain");
            };
            // The policy allows inline styles, allows images and fonts only from data: or the
            // origin authority, pins base-uri to that authority and forbids form submission; it is
            // HTML-encoded because it becomes an attribute value.
            string csp = WebUtility.HtmlEncode("default-src 'none'; style-src 'unsafe-inline'; img-src data: " + origin.GetLeftPart(UriPartial.Authority) + "; font-src data: " + origin.GetLeftPart(UriPartial.Authority) + "; base-uri " + origin.GetLeftPart(UriPartial.Authority) + "; form-action 'none'");
            string head = $"<meta http-equiv=\"Content-Security-Policy\" content=\"{csp}\"><base href=\"{WebUtility.HtmlEncode(origin.GetLeftPart(UriPartial.Authority) + "/")}\">";
            // The meta and base tags go right after the '>' that closes the first '<head' match,
            // found case-insensitively; HTML without one is wrapped in a minimal document so the
            // tags still land in a head.
            int anchor = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            int end = anchor < 0 ? -1 : html.IndexOf('>', anchor);
            html = anchor >= 0 && end >= 0 ? html.Insert(end + 1, head)
                : "<!doctype html><html><head>" + head + "</head><body>" + html + "</body></html>";
            // RunContinuationsAsynchronously keeps the code after the await from running inline
            // inside the NavigationCompleted handler.
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            core.NavigationCompleted += (_, e) => {
                // Completions for anything but the document URL, such as the initial about:blank,
                // are ignored; only success sets documentLoaded, which both locks navigation and
                // stops serving the HTML.
                if (core.Source != documentNavigation) return;
                if (e.IsSuccess) { documentLoaded = true; ready.TrySetResult(true); }
                else ready.TrySetException(new InvalidOperationException("Rendu du ticket impossible (" + e.WebErrorStatus + ") / تعذر إعداد التذكرة"));
            };
            // The scale factor equals 203/96, the inverse of the width ratio, so a 272.37 px clip
            // comes out at about 576 device pixels, matching the dot count; the 600 px height is
            // only the initial viewport.
            await core.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride", JsonSerializer.Serialize(new {
                width = (int)Math.Ceiling(width), height = 600, deviceScaleFactor = 2.1145833333333335,
                mobile = false
            }));
            // Print media makes the ticket's @media print rules apply, as when it is printed from
            // a browser.
            await core.CallDevToolsProtocolMethodAsync("Emulation.setEmulatedMedia", "{\"media\":\"print\"}");
            core.Navigate(documentNavigation);
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(20));
            // Forces html and body to the exact printable width with no margins or height limits,
            // lets content grow downward, hides buttons and toolbars, and turns off animations and
            // transitions so the capture is stable.
            string css = "html,body{width:" + width.ToString(CultureInfo.InvariantCulture) + "px!important;max-width:none!important;min-width:0!important;height:auto!important;min-height:0!important;overflow:visible!important;margin:0!important;background:white!important;scroll-behavior:auto!important}body{padding:0!important}body>*{max-width:100%!important;box-sizing:border-box!important}button,.toolbar,.btns{display:none!important}*{animation:none!important;transition:none!important}";
            // The CSS is JSON-serialized so it enters the script as a correctly escaped string
            // literal.
            await core.ExecuteScriptAsync("(()=>{const s=document.createElement('style');s.textContent=" + JsonSerializer.Serialize(css) + ";document.head.append(s);})()");
            var limit = DateTime.UtcNow.AddSeconds(12);
            // ExecuteScriptAsync returns JSON, so results are compared with the text true; this
            // polls every 60 ms until fonts are loaded and every rendered, non-hidden image is
            // complete, and throws a TimeoutException after 12 seconds.
            while (await core.ExecuteScriptAsync("document.fonts.status==='loaded'&&Array.from(document.images).filter(i=>i.getClientRects().length&&getComputedStyle(i).visibility!=='hidden').every(i=>i.complete)") != "true") {
                if (DateTime.UtcNow > limit) throw new TimeoutException("Les images ou polices du ticket ne sont pas prêtes / صور التذكرة أو خطوطها غير جاهزة");
                await Task.Delay(60);
            }
            // Finished loading is not success: a font in error or a visible image with zero
            // natural width means a blocked or broken asset, and the render fails rather than
            // printing a ticket without it.
            if ((await core.ExecuteScriptAsync("Array.from(document.fonts).some(f=>f.status==='error')")) == "true")
                throw new InvalidOperationException("Une police du ticket n’a pas pu être chargée / تعذر تحميل خط في التذكرة");
            if ((await core.ExecuteScriptAsync("Array.from(document.images).some(i=>i.getClientRects().length&&getComputedStyle(i).visibility!=='hidden'&&i.naturalWidth===0)")) == "true")
                throw new InvalidOperationException("Une image du ticket n’a pas pu être chargée / تعذر تحميل صورة في التذكرة");
            // Two nested animation frames let the layout from the injected CSS reach the screen
            // before measuring; the poll below waits at most 100 times 20 ms, about 2 seconds,
            // then continues even if the flag never turned true.
            await core.ExecuteScriptAsync("window.__ticketPaintReady=false;requestAnimationFrame(()=>requestAnimationFrame(()=>window.__ticketPaintReady=true))");
            for (int i = 0; i < 100 && await core.ExecuteScriptAsync("window.__ticketPaintReady") != "true"; i++) await Task.Delay(20);
            // Height is the larger of the body's own height and the lowest bottom edge of its
            // direct children plus the scroll offset, rounded up, which covers overflowing
            // children; width is the body's scroll width.
            string metrics = await core.ExecuteScriptAsync("[Math.ceil(Math.max(document.body.getBoundingClientRect().height,...Array.from(document.body.children).map(e=>e.getBoundingClientRect().bottom+scrollY))),document.body.scrollWidth]");
            var measured = JsonSerializer.Deserialize<double[]>(metrics)!;
            double height = Math.Max(1, measured[0]);
            // Content may exceed the rounded view width by at most 2 px; anything wider would be
            // cut off by the clip.
            if (measured[1] > Math.Ceiling(width) + 2)
                throw new InvalidOperationException("Le ticket dépasse la largeur imprimable / التذكرة تتجاوز عرض الطباعة");
            // The length limit converts millimetres to CSS pixels at 96 per 25.4; for example, 300
            // mm allows about 1133.9 px.
            if (height > settings.MaxLengthMm * 96 / 25.4)
                throw new InvalidOperationException("Ticket trop long pour le réglage de ce poste / التذكرة أطول من الحد المحدد لهذا الجهاز");
            // captureBeyondViewport lets the clip extend past the 600 px viewport, and the base64
            // data field of the reply is decoded to raw PNG bytes.
            using var captured = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync(
                "Page.captureScreenshot", JsonSerializer.Serialize(new { format = "png", fromSurface = true, captureBeyondViewport = true,
                    clip = new { x = 0, y = 0, width, height, scale = 1 } })).WaitAsync(TimeSpan.FromSeconds(20)));
            return Convert.FromBase64String(captured.RootElement.GetProperty("data").GetString()!);
        } finally {
            // Runs before the using declaration disposes the view, so the grid never keeps a
            // disposed control.
            host.Children.Remove(view);
        }
    }
}
