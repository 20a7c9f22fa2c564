/*
 * Stand-in for the Microsoft.Web.WebView2 package (WinForms WebView2 control over the Edge
 * WebView2 runtime, which exists only on Windows). It does NOT render web pages and hosts no
 * browser engine: it keeps the members BravoTro.Windows calls, creates the profile folder, runs
 * navigation through NavigationStarting (so the origin rules decide as they would) and shows the
 * address that would be open. The other events are never raised, since no engine loads resources.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// The environment argument is ignored and the task returned is already complete. WebView2
    /// instead starts a browser process with the given environment, or a default one, and completes
    /// later.
    /// </summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.SourceChanged += (_, _) => Invalidate();
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; }
        CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        /// <summary>
        /// browserExecutableFolder is ignored and no runtime is looked for, so this never fails.
        /// WebView2 throws WebView2RuntimeNotFoundException when no runtime is installed. A null
        /// userDataFolder stays null here, whereas the runtime picks a default folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder is not null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            new(content, statusCode, reasonPhrase, headers);
    }

    public sealed class CoreWebView2
    {
        internal CoreWebView2() { }
        internal event EventHandler SourceChanged;

        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            // Here NavigationStarting is raised before Navigate returns, and Source changes at
            // once unless the handler cancels. WebView2 returns from Navigate first and raises the
            // event later on the message loop.
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return;
            Source = uri;
            SourceChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>No engine loads resources here, so there is nothing for a filter to select.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) { }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Certificate
    {
        readonly byte[] der;
        internal CoreWebView2Certificate(byte[] der) => this.der = der;
        public string ToPemEncoding() =>
            "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";
    }

    public sealed class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        internal CoreWebView2ServerCertificateErrorDetectedEventArgs(string requestUri, CoreWebView2WebErrorStatus errorStatus, CoreWebView2Certificate certificate)
        { RequestUri = requestUri; ErrorStatus = errorStatus; ServerCertificate = certificate; }
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
        public CoreWebView2WebErrorStatus ErrorStatus { get; }
        public string RequestUri { get; }
        public CoreWebView2Certificate ServerCertificate { get; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() => new();
    }

    public sealed class CoreWebView2Deferral : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
        public string Uri { get; }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        { Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers; }
        public Stream Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Headers { get; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext resourceContext)
        { Request = request; ResourceContext = resourceContext; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel }
    public enum CoreWebView2WebErrorStatus { CertificateIsInvalid = 5 }
    public enum CoreWebView2WebResourceContext { All = 0, Image = 5 }
    [Flags] public enum CoreWebView2WebResourceRequestSourceKinds { All = -1 }
}
