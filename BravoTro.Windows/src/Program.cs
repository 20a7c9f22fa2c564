/*
 * Starts the desktop app and holds its helpers. Main allows one instance per Windows session
 * through a named mutex and loads the stored configuration. It then either runs the main window
 * or, with --smoke-test, writes a JSON report and exits. ReleaseBundle reads releases/catalog.json
 * beside the executable and verifies it with an RSA key embedded as a resource. RestaurantWindow
 * hosts WebView2 confined to the policy's restaurant origin. Navigations, new windows and every
 * resource request outside that origin are cancelled or answered with 403, and an invalid server
 * certificate is accepted only if it matches the policy's pinned certificate.
 */
namespace BravoTro.Windows;

using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BravoTro.Core;
using BravoTro.Installation;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The flag must match exactly, including case.
        var smoke = args.Contains("--smoke-test", StringComparer.Ordinal);
        ApplicationConfiguration.Initialize();
        // Exceptions raised on the UI thread go to ShowError instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ShowError(e.Exception);
        try
        {
            // The Local\ prefix scopes the mutex to the current session; the using declaration
            // holds it until Main returns, and first is false when another process already owns
            // it.
            using var instance = new Mutex(true, @"Local\BravoTro.Desktop", out bool first);
            if (!first)
            {
                MessageBox.Show("BravoTro ya está abierta en esta sesión de Windows.", "BravoTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var store = new ConfigurationStore();
            var configuration = store.Load();
            // Smoke mode never shows a window, so it can run unattended.
            if (smoke)
            {
                // Records whether the store's encryption round trip succeeded.
                var encrypted = store.CheckEncryptionRoundTrip();
                // Loading the key proves the embedded resource exists and parses; only its size is
                // reported.
                using var key = ReleaseBundle.CreateTrustKey();
                var smoke_result = new
                {
                    app = "BravoTro",
                    version = Application.ProductVersion,
                    windows = OperatingSystem.IsWindows(),
                    dpapiRoundTrip = encrypted,
                    catalogTrustKeyBits = key.KeySize,
                    server = configuration.Server,
                    paired = configuration.IsPaired
                };
                File.WriteAllText(Path.Combine(ConfigurationStore.DirectoryPath, "smoke-test.json"), JsonSerializer.Serialize(smoke_result));
                return;
            }
            Application.Run(new MainWindow(store, configuration));
        }
        catch (Exception ex) when (smoke)
        {
            Environment.ExitCode = 1;
            // The directory is created because the failure may have come before anything created
            // it.
            Directory.CreateDirectory(ConfigurationStore.DirectoryPath);
            File.WriteAllText(Path.Combine(ConfigurationStore.DirectoryPath, "smoke-test.error.txt"), FriendlyError.Describe(ex));
        }
        catch (Exception ex)
        {
            // Outside smoke mode, startup failures are shown to the user, and the exit code
            // becomes 1.
            Environment.ExitCode = 1;
            ShowError(ex);
        }
    }

    private static void ShowError(Exception ex) => MessageBox.Show("No se pudo completar la operación.\n\n" + FriendlyError.Describe(ex), "BravoTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
}

/// <summary>
/// Locates the component bundle that ships beside the executable and verifies its signed catalog.
/// </summary>
internal static class ReleaseBundle
{
    public static string DirectoryPath => Path.Combine(AppContext.BaseDirectory, "releases");
    public static string PackageDirectory => Path.Combine(DirectoryPath, "packages");
    /// <summary>
    /// Checks only that the file is present, not that it verifies.
    /// </summary>
    public static bool Exists => File.Exists(Path.Combine(DirectoryPath, "catalog.json"));

    public static VerifiedReleaseCatalog Load(ReleaseChannel channel)
    {
        var catalogPath = Path.Combine(DirectoryPath, "catalog.json");
        if (!File.Exists(catalogPath)) throw new InvalidDataException("No se encontró el catálogo de componentes. Extrae el paquete completo de BravoTro y conserva la carpeta releases junto a BravoTro.exe.");
        // The size cap of 192 KiB, which is 196,608 bytes, is checked before the file is read.
        if (new FileInfo(catalogPath).Length > 192 * 1024) throw new InvalidDataException("El catálogo excede el tamaño permitido.");
        // A file whose JSON is the literal null deserializes to null and is reported as empty.
        var envelope = JsonSerializer.Deserialize<SignedCatalog>(File.ReadAllText(catalogPath), PolicyCodec.CreateOptions()) ?? throw new InvalidDataException("El catálogo está vacío.");
        using var key = CreateTrustKey();
        // The catalog is verified for the requested channel at the current UTC time, and the key
        // is disposed afterwards.
        return ReleaseCatalogVerifier.Verify(envelope, key, channel, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The caller owns the returned key and must dispose it; a missing resource throws.
    /// </summary>
    public static RSA CreateTrustKey()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BravoTro.Windows.Trust.catalog-public.pem") ?? throw new InvalidDataException("Esta versión no contiene una clave de distribución.");
        using var reader = new StreamReader(stream);
        var key = RSA.Create();
        key.ImportFromPem(reader.ReadToEnd());
        return key;
    }
}

internal sealed class RestaurantWindow : Form
{
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 browser = new() { Dock = DockStyle.Fill };
    private readonly VerifiedDevicePolicy policy;
    private readonly Uri address;
    private readonly Uri origin;
    /// <summary>
    /// True for the window created to host an about:blank popup such as printing; it never
    /// navigates on its own and also permits about:blank.
    /// </summary>
    private readonly bool printPopup;
    public RestaurantWindow(VerifiedDevicePolicy policy, Uri address, bool printPopup = false)
    {
        this.policy = policy; this.address = address; this.printPopup = printPopup;
        // An expired pinned certificate makes the window fail at construction.
        if (policy.RestaurantCertificateSha256 is not null && policy.RestaurantCertificateExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidDataException("El certificado del servidor de restaurante venció. Renueva su certificado y actualiza la configuración.");
        origin = RestaurantCertificateTrust.Origin(policy.RestaurantUrl ?? "");
        // The installed address must share the origin of the policy's restaurant URL.
        if (!RestaurantCertificateTrust.SameOrigin(origin, address)) throw new InvalidDataException("La dirección instalada no coincide con el servidor aprobado.");
        Text = "Restaurante · " + policy.TenantName; Width = 1280; Height = 850; StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(browser);
        // A popup's browser is prepared by the window that opened it, in NewWindowRequested.
        if (!printPopup) Shown += async (_, _) => await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // The profile key is the SHA-256 hex of origin plus pin, so a new server or pinned
            // certificate gets a separate browser profile. A null pin adds nothing to the text.
            var profileKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin.AbsoluteUri + policy.RestaurantCertificateSha256)));
            // Profiles are also split per tenant; the "N" format writes the id as 32 hex digits
            // without hyphens.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimezo", "BravoTro", "RestaurantWebView", policy.TenantId.ToString("N"), profileKey);
            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, folder);
            await PrepareAsync(environment);
            browser.CoreWebView2.Navigate(address.AbsoluteUri);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, FriendlyError.Describe(ex), "No se pudo abrir el restaurante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
        }
    }

    private async Task PrepareAsync(Microsoft.Web.WebView2.Core.CoreWebView2Environment environment)
    {
        // Every property set below needs the core created with this environment.
        await browser.EnsureCoreWebView2Async(environment);
        var web = browser.CoreWebView2;
        web.Settings.AreDevToolsEnabled = false; web.Settings.AreDefaultContextMenusEnabled = false;
        web.ServerCertificateErrorDetected += (_, args) =>
        {
            // The default is Cancel, so any early return or exception rejects the certificate.
            args.Action = Microsoft.Web.WebView2.Core.CoreWebView2ServerCertificateErrorAction.Cancel;
            // Only CertificateIsInvalid can be overridden; every other certificate error stays
            // cancelled.
            if (args.ErrorStatus != Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.CertificateIsInvalid ||
                !Uri.TryCreate(args.RequestUri, UriKind.Absolute, out var uri)) return;
            try
            {
                using var certificate = X509Certificate2.CreateFromPem(args.ServerCertificate.ToPemEncoding());
                // AlwaysAllow makes WebView2 reuse this decision for the host and certificate for
                // the rest of the session.
                if (RestaurantCertificateTrust.Matches(policy.RestaurantUrl, uri, policy.RestaurantCertificateSha256, policy.RestaurantCertificateExpiresAt, certificate.RawData, DateTimeOffset.UtcNow))
                    args.Action = Microsoft.Web.WebView2.Core.CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            }
            catch (CryptographicException) { }
        };
        // Off-origin navigations are cancelled, except about:blank inside a print popup.
        web.NavigationStarting += (_, args) => args.Cancel = !Allowed(args.Uri) && (!printPopup || args.Uri != "about:blank");
        web.NewWindowRequested += async (_, args) =>
        {
            // Marking the event handled stops WebView2 from opening its own window.
            args.Handled = true;
            // An about:blank request from the main window gets a popup that shares the
            // environment. The deferral holds the request until the popup's core exists. A popup's
            // own about:blank requests fall to the branch below, where Allowed rejects them.
            if (args.Uri == "about:blank" && !printPopup)
            {
                using var deferral = args.GetDeferral();
                var popup = new RestaurantWindow(policy, address, printPopup: true);
                try { popup.Show(this); await popup.PrepareAsync(environment); args.NewWindow = popup.browser.CoreWebView2; }
                catch { popup.Close(); }
            }
            else if (Allowed(args.Uri)) web.Navigate(args.Uri);
        };
        // A page calling window.close() closes the form.
        web.WindowCloseRequested += (_, _) => Close();
        // Filters every URL and context so each request passes through the handler below.
        web.AddWebResourceRequestedFilter("*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestSourceKinds.All);
        web.WebResourceRequested += (_, args) =>
        {
            // Inline PNG, JPEG and WebP data URIs for images are exempt so print previews can
            // render.
            bool printPreview = args.ResourceContext == Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.Image &&
                new[] { "data:image/png;base64,", "data:image/jpeg;base64,", "data:image/webp;base64," }
                    .Any(prefix => args.Request.Uri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            // Blocked requests get an empty 403 response instead of reaching the network.
            if (!Allowed(args.Request.Uri) && !printPreview)
                args.Response = environment.CreateWebResourceResponse(Stream.Null, 403, "Unapproved restaurant origin", "Content-Type: text/plain");
        };
    }

    /// <summary>
    /// Accepts only absolute URLs with the approved origin, and nothing at all once the pinned
    /// certificate has expired.
    /// </summary>
    private bool Allowed(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        if (policy.RestaurantCertificateSha256 is not null && policy.RestaurantCertificateExpiresAt <= DateTimeOffset.UtcNow) return false;
        return RestaurantCertificateTrust.SameOrigin(origin, uri);
    }
}
