/*
 * Installs, verifies and launches suite components under one root directory and records them in an
 * inventory JSON file. InstallAsync walks a setup plan while holding an exclusive install.lock
 * handle. Each component either gets a browser shortcut or goes through AcquireAsync (cache, local
 * bundle or HTTPS download) and StageAsync (re-hash, extract, publisher check, move into a
 * versioned folder). The inventory is then saved, and print startup is registered if requested.
 * Later calls (verify, launch, provisioning, certificate refresh) rebuild the package identity
 * from the inventory, re-verify the signed catalog stored beside the payload, and re-hash the
 * installed files before acting.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BravoTro.Core;

namespace BravoTro.Installation;

/// <summary>
/// catalogTrustKey is optional here, but ReadInstalledPackage throws without it, so every operation
/// that re-reads an installed package needs it. channel defaults to Dev and also decides whether
/// ValidateServerUri accepts plain HTTP on loopback.
/// </summary>
public sealed class ComponentInstaller(string rootDirectory, HttpClient httpClient, RSA? catalogTrustKey = null, ReleaseChannel channel = ReleaseChannel.Development)
{
    /// <summary>
    /// Shared options for the inventory, package.json and catalog.json, so the files written here
    /// deserialize the same way they were serialized.
    /// </summary>
    static readonly JsonSerializerOptions Json = PolicyCodec.CreateOptions();
    HttpClient http = httpClient;
    ReleaseChannel releaseChannel = channel;
    /// <summary>
    /// Only the exported SubjectPublicKeyInfo bytes are kept. ReadInstalledPackage builds and
    /// disposes a fresh RSA from them for each check, so the caller's RSA instance is not used
    /// after construction.
    /// </summary>
    readonly byte[]? catalogTrust = catalogTrustKey?.ExportSubjectPublicKeyInfo();
    /// <summary>
    /// Normalized to a full path once, so every path combined from it below is absolute.
    /// </summary>
    public string RootDirectory { get; } = Path.GetFullPath(rootDirectory);
    string InventoryFile => Path.Combine(RootDirectory, "inventory.json");
    /// <summary>
    /// The package cache is keyed by the lowercased hash, not the version. Identical content
    /// therefore shares one file, and a hash given as "AB12…" with Zip format maps to
    /// packages/ab12….zip.
    /// </summary>
    string PackagePath(CatalogPackage p) => Path.Combine(RootDirectory, "packages", p.Sha256.ToLowerInvariant() + (p.Format == PackageFormat.Zip ? ".zip" : ".exe"));
    /// <summary>
    /// Settable at initialization from inside the assembly, so the launcher used by LaunchAsync can
    /// be substituted. The default refuses to run off Windows.
    /// </summary>
    internal Action<ProcessStartInfo> StartProcess { get; init; } = StartWindowsProcess;
    /// <summary>
    /// Reading rejects a reparse point on the root first. A missing file means an empty inventory,
    /// and a null deserialization result also becomes empty.
    /// </summary>
    public IReadOnlyList<InstalledComponent> GetInventory()
    {
        SafePackages.EnsureNoReparsePoints(RootDirectory);
        if (!File.Exists(InventoryFile)) return [];
        // The 64 KiB cap is checked before the file is read or parsed.
        if (new FileInfo(InventoryFile).Length > 64 * 1024) throw new InvalidDataException("Invalid installation inventory.");
        var values = JsonSerializer.Deserialize<InstalledComponent[]>(File.ReadAllText(InventoryFile), Json) ?? [];
        // The whole file is rejected if it has more than four entries, two entries for one
        // component, an undefined enum value or a version that fails SafeVersion. Callers can then
        // key a dictionary by component without a duplicate-key error.
        if (values.Length > 4 || values.Select(x => x.Component).Distinct().Count() != values.Length ||
            values.Any(x => !Enum.IsDefined(x.Component) || !Enum.IsDefined(x.State) || !SafeVersion(x.Version)))
            throw new InvalidDataException("Invalid installation inventory.");
        return values;
    }
    /// <summary>
    /// Returns one result per plan item in plan order. A failure in one component is recorded as a
    /// Failed entry and the loop continues with the next.
    /// </summary>
    public async Task<InstallationResult> InstallAsync(SetupPlan plan, VerifiedReleaseCatalog catalog, InstallationOptions options, IProgress<InstallationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The catalog, the plan and this installer must all name the same channel, and the catalog
        // must not have expired. Nothing is written before this check.
        if (catalog.Channel != plan.Channel || plan.Channel != releaseChannel || catalog.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("Refresh the release catalog before installation.");
        // Duplicate components are rejected up front, before the lock is taken or any file
        // changes.
        if (plan.Components.Select(x => x.Component).Distinct().Count() != plan.Components.Count)
            throw new InvalidDataException("Duplicate components in setup plan.");
        Directory.CreateDirectory(RootDirectory); SafePackages.EnsureNoReparsePoints(RootDirectory);
        // FileShare.None makes this handle exclusive. A second installer, certificate update or
        // provisioning run in another process fails to open install.lock with an IOException until
        // this method returns. The lock is taken outside the per-component try, so that failure
        // ends the whole call.
        using var installationLock = new FileStream(Path.Combine(RootDirectory, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Read only after the lock is held, so it reflects what other holders last committed.
        var inventory = GetInventory().ToDictionary(x => x.Component);
        var results = new List<InstalledComponent>();
        // Only IO, data, operation, cryptographic, HTTP, access and Win32 exceptions become Failed
        // entries with version "unknown" and an empty folder. Any other exception type aborts the
        // remaining components.
        foreach (var item in plan.Components)
        {
            // Checked before each component. OperationCanceledException is rethrown by the first
            // catch, so cancellation stops the plan instead of being recorded as a failure.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                InstalledComponent installed;
                // The workstation has no package. It is a .url shortcut to the restaurant page
                // under a fixed folder "1", recorded with version "1" and no package hash.
                if (item.Component == Component.RestaurantWorkstation)
                {
                    var uri = ValidateServerUri(options.RestaurantBaseUri ?? throw new InvalidOperationException("Enter the restaurant LAN HTTPS address."), releaseChannel);
                    var folder = Path.Combine(RootDirectory, Component.RestaurantWorkstation.ToString(), "1");
                    Directory.CreateDirectory(folder); SafePackages.EnsureNoReparsePoints(folder);
                    var target = new Uri(uri, "/restaurante-local/index.html").AbsoluteUri;
                    await File.WriteAllTextAsync(Path.Combine(folder, "Brimezo Restaurante.url"), $"[InternetShortcut]\r\nURL={target}\r\n", cancellationToken);
                    installed = new(item.Component, "1", folder, target, InstallationState.Installed, "Acceso al servidor local configurado; los permisos del personal se comprueban en el servidor.", DateTimeOffset.UtcNow);
                }
                else
                {
                    var package = catalog.Get(item.Component);
                    // An existing server record must belong to the same tenant. If it is already
                    // Installed with the same package hash, its files are re-verified and the old
                    // record is kept, skipping restaging. A different hash is refused. A record
                    // still in RequiresProvisioning falls through and is staged again.
                    if (item.Component == Component.RestaurantServer && inventory.TryGetValue(item.Component, out var existingServer))
                    {
                        if (existingServer.TenantId != plan.TenantId) throw new InvalidOperationException("An existing restaurant server belongs to a different company. Preserve its data and use a reviewed migration.");
                        if (existingServer.State == InstallationState.Installed)
                        {
                            if (!string.Equals(existingServer.PackageSha256, package.Sha256, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException("A restaurant server is already installed. A new server release requires a reviewed backup and update; the running release was preserved.");
                            // Throws on any mismatch. The catch below then reports Failed while
                            // the existing inventory entry stays untouched.
                            await VerifyInstalledAsync(item.Component, cancellationToken);
                            results.Add(existingServer);
                            continue;
                        }
                    }
                    // Unsigned pilot packages need explicit consent through the options.
                    // StageAsync also skips publisher verification for them.
                    if (package.UnsignedPilot && !options.AllowUnsignedPilotPackages) throw new InvalidOperationException("This Dev pilot package has no publisher signature; explicit pilot acknowledgement is required.");
                    if (item.Component == Component.PrintAgent)
                    {
                        var serverUri = ValidateServerUri(options.PrintServerUri ?? throw new InvalidOperationException("Select the print agent server before installation."), releaseChannel);
                        if (options.PrintServerCertificateSha256 is { } pin && (pin.Length != 64 || !pin.All(Uri.IsHexDigit) ||
                            options.PrintServerCertificateExpiresAt is null || options.PrintServerCertificateExpiresAt <= DateTimeOffset.UtcNow ||
                            serverUri.Scheme != Uri.UriSchemeHttps || options.RestaurantBaseUri is null ||
                            serverUri.GetLeftPart(UriPartial.Authority) != options.RestaurantBaseUri.GetLeftPart(UriPartial.Authority)))
                            throw new InvalidDataException("Print certificate pin must be current and belong to the approved restaurant origin.");
                        // Pin and expiry must come as a pair. An expiry alone is rejected, and the
                        // check above already requires an expiry whenever a pin is given.
                        if (options.PrintServerCertificateSha256 is null && options.PrintServerCertificateExpiresAt is not null)
                            throw new InvalidDataException("Print certificate expiry requires a certificate pin.");
                    }
                    var archive = await AcquireAsync(package, options.LocalPackageDirectory, progress, cancellationToken);
                    installed = await StageAsync(package, catalog, archive, options, progress, cancellationToken);
                }
                // The plan's tenant is stamped on every record, including the workstation
                // shortcut. Later launch and update calls compare against it.
                installed = installed with { TenantId = plan.TenantId };
                // The previous entry is kept so that, if saving fails, the in-memory dictionary is
                // restored. Later components in the same plan then save only committed records.
                var previous = inventory.GetValueOrDefault(item.Component);
                inventory[item.Component] = installed;
                // A cancellation that arrives after staging leaves the inventory file unchanged
                // for this component.
                cancellationToken.ThrowIfCancellationRequested();
                try { SaveInventory(inventory.Values); }
                catch { if (previous is null) inventory.Remove(item.Component); else inventory[item.Component] = previous; throw; }
                // Startup registration runs only after the record is saved. If the registry write
                // fails, the old entry is restored and saved again before the exception becomes a
                // Failed result.
                if (item.Component == Component.PrintAgent && options.EnablePrintAgentStartup)
                {
                    try { SetPrintStartup(installed); }
                    catch { if (previous is null) inventory.Remove(item.Component); else inventory[item.Component] = previous; SaveInventory(inventory.Values); throw; }
                }
                results.Add(installed); progress?.Report(new(item.Component, installed.State.ToString(), 0));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or CryptographicException or HttpRequestException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            { results.Add(new(item.Component, "unknown", "", null, InstallationState.Failed, exception.Message, DateTimeOffset.UtcNow)); progress?.Report(new(item.Component, "Failed", 0)); }
        }
        return new(results.AsReadOnly());
    }
    /// <summary>
    /// Reuses a cached package only after VerifyAsync passes. Otherwise it writes a new copy to a
    /// unique .partial file, verifies it, and moves it into the cache. The finally removes the
    /// partial on any failure; after a successful move the file no longer exists there.
    /// </summary>
    async Task<string> AcquireAsync(CatalogPackage package, string? localDirectory, IProgress<InstallationProgress>? progress, CancellationToken ct)
    {
        string final = PackagePath(package);
        Directory.CreateDirectory(Path.GetDirectoryName(final)!); SafePackages.EnsureNoReparsePoints(final);
        if (File.Exists(final)) { await SafePackages.VerifyAsync(final, package, ct); return final; }
        // The random suffix with FileMode.CreateNew keeps two concurrent acquisitions from writing
        // the same partial file.
        string partial = final + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The bundle file name comes from the catalog entry and is combined with the full
                // path of the chosen directory.
                string? localPath = localDirectory is null ? null : Path.Combine(Path.GetFullPath(localDirectory), package.FileName);
                if (localPath is not null && File.Exists(localPath))
                {
                    SafePackages.EnsureNoReparsePoints(localPath);
                    using var source = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    await CopyBoundedAsync(source, output, package, progress, ct);
                }
                else
                {
                    // Once a local bundle directory is chosen, a missing file is an error rather
                    // than a reason to fall back to downloading.
                    if (localDirectory is not null) throw new FileNotFoundException("The selected installation bundle is missing " + package.FileName + ". Obtain the complete bundle before retrying.");
                    // ResponseHeadersRead lets the body stream through CopyBoundedAsync instead of
                    // being buffered whole.
                    using var response = await http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, ct);
                    response.EnsureSuccessStatusCode();
                    // The request URI recorded on the response, after any redirects, must still be
                    // HTTPS. A declared Content-Length must equal the catalog length. A response
                    // without a length passes here, and CopyBoundedAsync enforces the size.
                    if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps || response.Content.Headers.ContentLength is long length && length != package.Length) throw new InvalidDataException("Unexpected download URL or length.");
                    using var source = await response.Content.ReadAsStreamAsync(ct);
                    await CopyBoundedAsync(source, output, package, progress, ct);
                }
                // Flushed before the stream closes so verification below reads the complete file.
                await output.FlushAsync(ct);
            }
            // File.Move without overwrite throws if the final file appeared meanwhile. The
            // verified partial is then deleted in the finally.
            await SafePackages.VerifyAsync(partial, package, ct); File.Move(partial, final); return final;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
    /// <summary>
    /// Copies in chunks and fails as soon as the running total exceeds the catalog length, before
    /// that chunk is written. With Length 1000, a source yielding 1100 bytes throws at the chunk
    /// crossing 1000, and one yielding 900 throws "Incomplete" at the end.
    /// </summary>
    static async Task CopyBoundedAsync(Stream source, Stream output, CatalogPackage package, IProgress<InstallationProgress>? progress, CancellationToken ct)
    {
        var buffer = new byte[128 * 1024]; long total = 0; int n;
        while ((n = await source.ReadAsync(buffer, ct)) > 0)
        { total += n; if (total > package.Length) throw new InvalidDataException("Download exceeds the catalog size."); await output.WriteAsync(buffer.AsMemory(0, n), ct); progress?.Report(new(package.Component, "Download", total, package.Length)); }
        if (total != package.Length) throw new InvalidDataException("Incomplete package download.");
    }
    /// <summary>
    /// Extracts into a random .stage- folder and checks the required files and the publisher
    /// signature there. It writes package.json and catalog.json, then moves the stage into place.
    /// If the target folder already exists, that folder is verified against the archive and kept,
    /// and the stage is discarded.
    /// </summary>
    async Task<InstalledComponent> StageAsync(CatalogPackage package, VerifiedReleaseCatalog catalog, string archivePath, InstallationOptions options, IProgress<InstallationProgress>? progress, CancellationToken ct)
    {
        string componentDirectory = Path.Combine(RootDirectory, package.Component.ToString());
        Directory.CreateDirectory(componentDirectory);
        // The folder name is the version plus the first 12 hex digits of the hash. Version 2.1.0
        // with hash ABCDEF1234567… gives "2.1.0-abcdef123456", the same name
        // ResolveInstalledDirectory rebuilds later.
        string directory = Path.Combine(componentDirectory, $"{package.Version}-{package.Sha256[..12].ToLowerInvariant()}");
        string stage = Path.Combine(componentDirectory, ".stage-" + Guid.NewGuid().ToString("N"));
        // The final directory is checked for reparse points even before it exists, so a link
        // planted at that name is rejected before the move.
        Directory.CreateDirectory(stage); SafePackages.EnsureNoReparsePoints(stage); SafePackages.EnsureNoReparsePoints(directory);
        try
        {
            using var file = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Re-hash the exact open handle used for ZIP extraction/copy, closing the replace-after-verify gap.
            if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(file, ct)), package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("The staged package changed before installation.");
            // Hashing consumed the stream, so it is rewound before the same handle is extracted or
            // copied.
            file.Position = 0;
            progress?.Report(new(package.Component, "Extract", 0));
            // Zip extraction is capped at 4 GiB of output. A non-zip package is copied as a single
            // file under the support executable name, so the entry-point check below passes only
            // for the Support component.
            if (package.Format == PackageFormat.Zip) SafePackages.ExtractZip(file, stage, 4L * 1024 * 1024 * 1024);
            else using (var target = new FileStream(Path.Combine(stage, "BrimezoSoporte.exe"), FileMode.CreateNew, FileAccess.Write)) await file.CopyToAsync(target, ct);
            string entry = EntryPoint(package.Component);
            if (!File.Exists(Path.Combine(stage, entry))) throw new InvalidDataException($"Package is missing {entry}.");
            // The server package must also carry its server assembly and the setup SQL script, not
            // just the provisioning script.
            if (package.Component == Component.RestaurantServer && (!File.Exists(Path.Combine(stage, "server", "Brimezo.Server.dll")) || !File.Exists(Path.Combine(stage, "setup", "hangfire-install.sql")))) throw new InvalidDataException("Restaurant package is incomplete.");
            // The Authenticode check runs on the staged entry point, before anything is moved into
            // the versioned folder.
            if (!package.UnsignedPilot) await VerifyPublisherAsync(Path.Combine(stage, entry), package.PublisherThumbprint, ct);
            await File.WriteAllTextAsync(Path.Combine(stage, "package.json"), JsonSerializer.Serialize(package, Json), ct);
            // The catalog envelope is stored with the payload so ReadInstalledPackage can
            // re-verify its signature later. These two metadata files are the only extras
            // VerifyInstalledFilesAsync tolerates.
            await File.WriteAllTextAsync(Path.Combine(stage, "catalog.json"), JsonSerializer.Serialize(catalog.Envelope, Json), ct);
            if (Directory.Exists(directory))
            {
                await VerifyInstalledFilesAsync(directory, package, archivePath, ct);
                Directory.Delete(stage, true);
            }
            else Directory.Move(stage, directory);
            // The server is recorded as RequiresProvisioning. LaunchAsync and GetRestaurantLaunchUri refuse
            // that state until ProvisionRestaurantServerAsync marks it Installed.
            bool informational = package.Component == Component.RestaurantServer;
            return new(package.Component, package.Version, directory, Path.Combine(directory, entry), informational ? InstallationState.RequiresProvisioning : InstallationState.Installed,
                informational ? "Paquete verificado. Preparar el servidor comprueba dependencias, crea bases nuevas y registra el servicio; aún no está instalado." :
                package.Component == Component.PrintAgent ? "Agente instalado; abrir y vincular con esta empresa y el servidor elegido." : "Soporte instalado; sólo se abre cuando se solicita.",
                DateTimeOffset.UtcNow, package.Sha256, options.PrintServerUri?.AbsoluteUri, RestaurantUrl: options.RestaurantBaseUri?.AbsoluteUri,
                PrintServerCertificateSha256: options.PrintServerCertificateSha256, PrintServerCertificateExpiresAt: options.PrintServerCertificateExpiresAt);
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }
    /// <summary>
    /// For the workstation only the saved address is re-validated. For packaged components the
    /// folder is rebuilt from the record, the stored catalog is re-verified, and every payload file
    /// is re-hashed against the cached archive.
    /// </summary>
    public async Task<InstalledComponent> VerifyInstalledAsync(Component component, CancellationToken cancellationToken = default)
    {
        var installed = GetInventory().SingleOrDefault(x => x.Component == component) ?? throw new InvalidOperationException("Component is not installed.");
        if (component == Component.RestaurantWorkstation)
        {
            ValidateServerUri(new Uri(installed.LaunchTarget ?? throw new InvalidDataException("Missing restaurant address.")), releaseChannel);
            return installed;
        }
        var directory = ResolveInstalledDirectory(installed);
        var package = ReadInstalledPackage(directory, installed);
        await VerifyInstalledFilesAsync(directory, package, PackagePath(package), cancellationToken).ConfigureAwait(false);
        return installed;
    }
    /// <summary>
    /// The role only has to be a defined value. The record must carry the same non-empty tenant and
    /// be Installed, and for the server the stored signed catalog must still verify.
    /// </summary>
    public Uri GetRestaurantLaunchUri(Component component, DeviceRole role, Guid tenantId)
    {
        if (component is not Component.RestaurantServer and not Component.RestaurantWorkstation || !Enum.IsDefined(role))
            throw new InvalidOperationException("This component has no restaurant launch address.");
        var installed = GetInventory().SingleOrDefault(x => x.Component == component) ?? throw new InvalidOperationException("Restaurant is not configured.");
        if (tenantId == Guid.Empty || installed.TenantId != tenantId || installed.State != InstallationState.Installed)
            throw new InvalidOperationException("The installed restaurant does not belong to this paired company or still needs provisioning.");
        if (component == Component.RestaurantServer) ReadInstalledPackage(ResolveInstalledDirectory(installed), installed);
        return new Uri(ValidateServerUri(new Uri(installed.LaunchTarget ?? throw new InvalidDataException("Missing restaurant address.")), releaseChannel), "/restaurante-local/index.html");
    }
    /// <summary>
    /// Restaurant components open their page through the shell. Executables are re-verified first
    /// and then started directly with an argument list.
    /// </summary>
    public async Task LaunchAsync(Component component, DeviceRole role = DeviceRole.Support, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var installed = GetInventory().SingleOrDefault(x => x.Component == component) ?? throw new InvalidOperationException("Component is not installed.");
        // The record's own message becomes the exception text, so a RequiresProvisioning server reports what
        // still has to be done.
        if (installed.State != InstallationState.Installed) throw new InvalidOperationException(installed.Message);
        if (component is Component.RestaurantServer or Component.RestaurantWorkstation)
        {
            var uri = ValidateServerUri(new Uri(installed.LaunchTarget ?? throw new InvalidDataException("Missing restaurant address.")), releaseChannel);
            cancellationToken.ThrowIfCancellationRequested();
            StartProcess(new(new Uri(uri, "/restaurante-local/index.html").AbsoluteUri) { UseShellExecute = true });
            return;
        }
        var directory = ResolveInstalledDirectory(installed);
        var package = ReadInstalledPackage(directory, installed);
        // Re-hashing right before start means a payload changed after installation is refused
        // rather than launched.
        await VerifyInstalledFilesAsync(directory, package, PackagePath(package), cancellationToken).ConfigureAwait(false);
        // UseShellExecute is false so ArgumentList passes each value as a separate argument, with
        // the install folder as the working directory.
        var start = new ProcessStartInfo(Path.Combine(directory, EntryPoint(component))) { UseShellExecute = false, WorkingDirectory = directory };
        if (component == Component.PrintAgent)
        {
            // Only the scheme, host and port of the saved print server are passed.
            start.ArgumentList.Add("--servidor"); start.ArgumentList.Add(PrintServerOrigin(installed));
            start.ArgumentList.Add("--inquilino"); start.ArgumentList.Add(installed.TenantId?.ToString() ?? throw new InvalidDataException("Missing print company."));
            // The same flag is also part of the command that BuildPrintStartupCommand writes for
            // logon.
            start.ArgumentList.Add("--no-configurar-inicio");
            if (installed.PrintServerCertificateSha256 is not null)
            {
                // A stored pin is re-validated at each launch. An expired pin or mismatched origin
                // throws instead of launching without the pin.
                ValidatePrintTrust(installed);
                start.ArgumentList.Add("--certificado-sha256"); start.ArgumentList.Add(installed.PrintServerCertificateSha256);
                // The "O" round-trip format keeps the offset and full precision.
                start.ArgumentList.Add("--certificado-expira"); start.ArgumentList.Add(installed.PrintServerCertificateExpiresAt!.Value.ToString("O"));
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        StartProcess(start);
    }
    /// <summary>
    /// The workstation has no executable and falls into the throwing default.
    /// </summary>
    static string EntryPoint(Component component) => component switch
    {
        Component.PrintAgent => "BrimezoPrintAgent.exe",
        Component.Support => "BrimezoSoporte.exe",
        Component.RestaurantServer => "Provision-Restaurant.ps1",
        _ => throw new InvalidDataException("Unknown executable component.") };
    /// <summary>
    /// Allows 1 to 96 ASCII letters, digits, '-', '.' or '_', excluding "." and "..". "1.2.0-rc_1"
    /// passes, while "../x" fails on '/', so a version can never leave its component folder when
    /// combined into a path.
    /// </summary>
    static bool SafeVersion(string value) => value.Length is > 0 and <= 96 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') && value is not "." and not "..";
    /// <summary>
    /// The folder is rebuilt from the version and hash rather than taken from the stored path. A
    /// tampered InstallDirectory value therefore has no effect.
    /// </summary>
    string ResolveInstalledDirectory(InstalledComponent installed)
    {
        if (!SafeVersion(installed.Version) || installed.PackageSha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid installed package identity.");
        string directory = Path.Combine(RootDirectory, installed.Component.ToString(), installed.Version + "-" + hash[..12].ToLowerInvariant());
        SafePackages.EnsureNoReparsePoints(directory);
        return directory;
    }
    /// <summary>
    /// Trusts the installed folder only if its catalog.json verifies against the provisioned key
    /// for this channel at the current time. The verified entry's version and hash must also equal
    /// the inventory record.
    /// </summary>
    CatalogPackage ReadInstalledPackage(string directory, InstalledComponent installed)
    {
        if (catalogTrust is null) throw new CryptographicException("An application-provisioned release verification key is required.");
        string catalogPath = Path.Combine(directory, "catalog.json");
        SafePackages.EnsureNoReparsePoints(catalogPath);
        // FileInfo.Length throws FileNotFoundException when the catalog is missing. That is an
        // IOException, which InstallAsync records as a failure.
        if (new FileInfo(catalogPath).Length > 150000) throw new InvalidDataException("Invalid installed catalog size.");
        using var trust = RSA.Create(); trust.ImportSubjectPublicKeyInfo(catalogTrust, out _);
        var catalog = ReleaseCatalogVerifier.VerifyInstalled(JsonSerializer.Deserialize<SignedCatalog>(File.ReadAllText(catalogPath), Json) ?? throw new InvalidDataException("Missing signed catalog."), trust, releaseChannel, DateTimeOffset.UtcNow);
        var package = catalog.Get(installed.Component);
        if (package.Version != installed.Version || !string.Equals(package.Sha256, installed.PackageSha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Installed package does not match the signed release catalog.");
        return package;
    }
    /// <summary>
    /// The cached archive is verified first, then the installed folder is compared with it file by
    /// file.
    /// </summary>
    static async Task VerifyInstalledFilesAsync(string directory, CatalogPackage package, string archivePath, CancellationToken ct)
    {
        await SafePackages.VerifyAsync(archivePath, package, ct).ConfigureAwait(false);
        if (package.Format == PackageFormat.Executable)
        {
            string entry = Path.Combine(directory, EntryPoint(package.Component)); SafePackages.EnsureNoReparsePoints(entry);
            // For an executable package the package hash is the hash of the file itself, so the
            // installed entry point is compared directly against it.
            using (var entryStream = File.OpenRead(entry))
                if (!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(entryStream, ct).ConfigureAwait(false), Convert.FromHexString(package.Sha256)))
                    throw new CryptographicException("Installed executable does not match the verified package.");
            // File-system entries include subdirectories, so any folder or unexpected name at the
            // top level fails the check.
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                SafePackages.EnsureNoReparsePoints(path);
                string name = Path.GetFileName(path);
                if (name != "BrimezoSoporte.exe" && name != "package.json" && name != "catalog.json") throw new CryptographicException("Unexpected file in the installed support payload.");
            }
            return;
        }
        using var zip = ZipFile.OpenRead(archivePath);
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries ending in '/' are directory records and carry no content to compare.
        foreach (var entry in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
        {
            // Backslashes are normalized and the set ignores case, matching how Windows paths
            // compare in the scan below.
            string relative = entry.FullName.Replace('\\', '/'); expected.Add(relative);
            string target = Path.Combine(directory, relative);
            SafePackages.EnsureNoReparsePoints(target);
            using var actual = File.OpenRead(target);
            using var source = entry.Open();
            byte[] actualHash = await SHA256.HashDataAsync(actual, ct).ConfigureAwait(false);
            byte[] expectedHash = await SHA256.HashDataAsync(source, ct).ConfigureAwait(false);
            // Both length and hash must match. The length is read after hashing, so it is the full
            // length of the file on disk.
            if (actual.Length != entry.Length || !CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
                throw new CryptographicException("Installed payload does not match the verified package.");
        }
        // Every file on disk must be a zip entry or one of the two metadata files, so an added
        // file fails even if all expected files match.
        foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            SafePackages.EnsureNoReparsePoints(path);
            string relative = Path.GetRelativePath(directory, path).Replace('\\', '/');
            if (relative is not ("package.json" or "catalog.json") && !expected.Contains(relative))
                throw new CryptographicException("Unexpected file in the installed payload.");
        }
    }
    public static Uri ValidateServerUri(Uri uri, ReleaseChannel channel = ReleaseChannel.Production)
    {
        if (!uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttps && (channel != ReleaseChannel.Development || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath is not ("/" or "/restaurante-local/index.html")) throw new InvalidDataException("Use an HTTPS server address without credentials, query or fragment.");
        return uri;
    }
    /// <summary>
    /// Writes a uniquely named temporary file and moves it over the inventory with overwrite. If
    /// the write or move throws, the finally deletes the temporary file and the previous inventory
    /// file stays unchanged.
    /// </summary>
    void SaveInventory(IEnumerable<InstalledComponent> values)
    {
        SafePackages.EnsureNoReparsePoints(InventoryFile);
        string temporary = InventoryFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(values.ToArray(), Json)); File.Move(temporary, InventoryFile, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Writes the per-user Run value, replacing any existing command under the same name.
    /// </summary>
    void SetPrintStartup(InstalledComponent installed)
    {
        if (!OperatingSystem.IsWindows() && !MonoRuntime) throw new PlatformNotSupportedException("Startup registration requires Windows.");
        string command = BuildPrintStartupCommand(installed);
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        key.SetValue("BrimezoPrintAgent", command);
    }
    string PrintServerOrigin(InstalledComponent installed) => ValidateServerUri(new Uri(installed.PrintServerUrl ?? throw new InvalidDataException("Missing print server.")), releaseChannel).GetLeftPart(UriPartial.Authority);
    /// <summary>
    /// Builds a logon command with the quoted executable path from the rebuilt install folder, the
    /// tenant and the quoted print origin. Pin arguments are added only when a pin is stored, and
    /// ValidatePrintTrust then throws if the pin has expired or the origins differ.
    /// </summary>
    internal string BuildPrintStartupCommand(InstalledComponent installed)
    {
        string server = PrintServerOrigin(installed);
        string tenantId = installed.TenantId?.ToString() ?? throw new InvalidDataException("Missing print company.");
        string pinArguments = "";
        if (installed.PrintServerCertificateSha256 is not null)
        {
            ValidatePrintTrust(installed);
            pinArguments = $" --certificado-sha256 {installed.PrintServerCertificateSha256} --certificado-expira {installed.PrintServerCertificateExpiresAt!.Value:O}";
        }
        return $"\"{Path.Combine(ResolveInstalledDirectory(installed), "BrimezoPrintAgent.exe")}\" --segundo-plano --no-configurar-inicio --inquilino {tenantId} --servidor \"{server}\"{pinArguments}";
    }
    /// <summary>
    /// Returns false when no print agent is installed. Otherwise the tenant and server authority
    /// must match and the package catalog must still verify. The pin is stored in uppercase and
    /// saved, and the Run value is rewritten only if it already points at this agent's executable,
    /// so a removed or foreign startup entry is not recreated.
    /// </summary>
    public bool UpdatePrintServerCertificate(Guid tenantId, Uri restaurantUri, string sha256, DateTimeOffset expiresAt)
    {
        // The Production default applies here, so the restaurant address must be HTTPS even on
        // Dev.
        ValidateServerUri(restaurantUri);
        if (tenantId == Guid.Empty || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit) || expiresAt <= DateTimeOffset.UtcNow)
            throw new CryptographicException("A current signed restaurant certificate is required.");
        Directory.CreateDirectory(RootDirectory); SafePackages.EnsureNoReparsePoints(RootDirectory);
        // The same exclusive lock as InstallAsync, so a certificate refresh cannot interleave with
        // an installation.
        using var installationLock = new FileStream(Path.Combine(RootDirectory, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var inventory = GetInventory().ToDictionary(x => x.Component);
        if (!inventory.TryGetValue(Component.PrintAgent, out var previous)) return false;
        if (previous.TenantId != tenantId ||
            previous.PrintServerUrl is null || new Uri(previous.PrintServerUrl).GetLeftPart(UriPartial.Authority) != restaurantUri.GetLeftPart(UriPartial.Authority))
            throw new InvalidOperationException("The installed printer belongs to a different company or server.");
        ReadInstalledPackage(ResolveInstalledDirectory(previous), previous);
        var updated = previous with { RestaurantUrl = restaurantUri.AbsoluteUri, PrintServerCertificateSha256 = sha256.ToUpperInvariant(), PrintServerCertificateExpiresAt = expiresAt };
        ValidatePrintTrust(updated);
        inventory[Component.PrintAgent] = updated;
        SaveInventory(inventory.Values);
        // Off Windows only the inventory changes and no startup entry is touched.
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            string expected = "\"" + Path.Combine(ResolveInstalledDirectory(previous), "BrimezoPrintAgent.exe") + "\" ";
            if (key?.GetValue("BrimezoPrintAgent") is string existing && existing.StartsWith(expected, StringComparison.OrdinalIgnoreCase))
                SetPrintStartup(updated);
        }
        return true;
    }
    /// <summary>
    /// Requires a 64-hex-digit pin, a future expiry, and restaurant and print URLs that share
    /// scheme, host and port. The failure is a CryptographicException so callers treat stale trust
    /// like a failed verification.
    /// </summary>
    static void ValidatePrintTrust(InstalledComponent installed)
    {
        if (installed.PrintServerCertificateSha256 is not { Length: 64 } pin || !pin.All(Uri.IsHexDigit) ||
            installed.PrintServerCertificateExpiresAt is null || installed.PrintServerCertificateExpiresAt <= DateTimeOffset.UtcNow ||
            installed.RestaurantUrl is null || installed.PrintServerUrl is null ||
            new Uri(installed.RestaurantUrl).GetLeftPart(UriPartial.Authority) != new Uri(installed.PrintServerUrl).GetLeftPart(UriPartial.Authority))
            throw new CryptographicException("Refresh the print server's signed certificate trust before connecting.");
    }

    /// <summary>
    /// Checks the Authenticode signature of a file through Windows PowerShell. The status must be
    /// Valid and the signer thumbprint must equal the catalog value, otherwise the script exits
    /// nonzero and a CryptographicException follows.
    /// </summary>
    static async Task VerifyPublisherAsync(string path, string thumbprint, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Publisher verification requires Windows.");
        // The path and thumbprint are embedded as Base64 of UTF-8, so quotes or other characters
        // in them cannot change the script.
        var path64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(path));
        string command = "$ErrorActionPreference='Stop'; $p=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + path64 +
            "')); $t=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + ToBase64Utf8(thumbprint ?? "") +
            "')); $s=Get-AuthenticodeSignature -LiteralPath $p; if($s.Status -ne 'Valid' -or $s.SignerCertificate.Thumbprint -ne $t){exit 17}";
        // An explicit system-folder path is used rather than a PATH lookup.
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true };
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        start.ArgumentList.Add("-NoProfile"); start.ArgumentList.Add("-NonInteractive"); start.ArgumentList.Add("-EncodedCommand"); start.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(command)));
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Unable to verify publisher.");
        await process.WaitForExitAsync(ct); if (process.ExitCode != 0) throw new CryptographicException("Package publisher verification failed.");
    }
    /// <summary>
    /// Manifest resource name of the bootstrap script embedded in this assembly, loaded during
    /// provisioning.
    /// </summary>
    const string RestaurantRuntimeResource = "BravoTro.Installation.Bootstrap-Windows.ps1";
    /// <summary>Provisions restaurant mode from the verified package and the separately signed organization policy.</summary>
    public async Task<InstalledComponent> ProvisionRestaurantServerAsync(VerifiedDevicePolicy policy, string tenantName, IProgress<InstallationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The policy must be unexpired, on the Dev channel, enable the restaurant module and allow
        // the server role. Its tenant name must match the caller's exactly and be at most 200
        // characters.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Restaurant service provisioning requires Windows.");
        if (policy.ExpiresAt <= DateTimeOffset.UtcNow || policy.Channel != ReleaseChannel.Development || !policy.Enables(Module.RestaurantOperations) || !policy.Allows(DeviceRole.RestaurantServer))
            throw new InvalidOperationException("Refresh an authorized restaurant-server policy before provisioning.");
        if (string.IsNullOrWhiteSpace(policy.TenantName) || tenantName != policy.TenantName || tenantName.Length > 200)
            throw new InvalidOperationException("The signed policy must identify the restaurant company by name.");
        using var installationLock = new FileStream(Path.Combine(RootDirectory, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var inventory = GetInventory().ToDictionary(x => x.Component);
        // Requires an earlier InstallAsync of the server package for the same tenant.
        var installed = inventory.GetValueOrDefault(Component.RestaurantServer) ?? throw new InvalidOperationException("Download the restaurant server package first.");
        if (installed.TenantId != policy.TenantId) throw new InvalidOperationException("The server package belongs to a different company.");
        var lanUri = ValidateServerUri(new Uri(policy.RestaurantUrl ?? throw new InvalidOperationException("Configure the restaurant's HTTPS LAN address before provisioning.")), releaseChannel);
        var packageDirectory = ResolveInstalledDirectory(installed);
        var package = ReadInstalledPackage(packageDirectory, installed);
        var archive = PackagePath(package);
        // The payload and archive are fully re-verified before the elevated script is given the
        // archive path.
        await VerifyInstalledFilesAsync(packageDirectory, package, archive, cancellationToken);
        var pwsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        // Keep the immutable payload open through administrator launch so a second agent using
        // FileShare.None cannot replace the file between verification and Provision-Restaurant.ps1 opening it.
        using var packageLock = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The bootstrap script comes from the assembly's own resources, not from the package
        // folder.
        using var resource = typeof(ComponentInstaller).Assembly.GetManifestResourceStream(RestaurantRuntimeResource) ?? throw new InvalidDataException("Missing trusted bootstrap adapter.");
        using var reader = new StreamReader(resource);
        string runtime = await reader.ReadToEndAsync(cancellationToken);
        // Every free-text value is passed as Base64 UTF-8 and decoded inside the script by D. Only
        // the hex hash and the tenant GUID are inlined. On failure the script prints the message
        // in red, waits for Enter and exits with 1.
        string script = "$ErrorActionPreference='Stop'; function D([string]$v){[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($v))}; " +
            "try { & ([ScriptBlock]::Create((D '" + ToBase64Utf8(runtime) + "'))) -PackagePath (D '" + ToBase64Utf8(archive) + "') -ExpectedSha256 '" + package.Sha256 + "' -TenantId '" + policy.TenantId +
            "' -TenantName (D '" + ToBase64Utf8(tenantName) + "') -RestaurantUrl (D '" + ToBase64Utf8(lanUri.AbsoluteUri) + "'); exit 0 } catch { Write-Host $_.Exception.Message -ForegroundColor Red; Read-Host 'Presione Intro para cerrar'; exit 1 }";
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // Verb "runas" requests elevation, which needs UseShellExecute, so arguments go in a
        // single string rather than ArgumentList.
        var start = new ProcessStartInfo(pwsh) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System), Arguments = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encoded };
        progress?.Report(new(Component.RestaurantServer, "Provisioning", 0));
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start restaurant provisioning.");
        await process.WaitForExitAsync();
        // A nonzero exit leaves the inventory as it was, with the server still in RequiresProvisioning.
        if (process.ExitCode != 0) throw new InvalidOperationException("Restaurant provisioning did not complete. Existing files and databases were preserved; review the administrator window and protected setup log before retrying.");
        RestaurantTrustReceipt? receipt = null;
        // For HTTPS the server must have written a trust receipt for this tenant and the same
        // authority. The health probe then trusts only that exact certificate.
        if (lanUri.Scheme == Uri.UriSchemeHttps)
        {
            receipt = ReadRestaurantTrustReceipt(policy.TenantId) ?? throw new InvalidDataException("The server did not produce a public certificate receipt.");
            if (new Uri(receipt.RestaurantUrl).GetLeftPart(UriPartial.Authority) != lanUri.GetLeftPart(UriPartial.Authority))
                throw new InvalidDataException("The installed restaurant certificate belongs to a different URL.");
            // Redirects and cookies are off, so /readyz must be answered directly by the pinned
            // host.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            // Chain errors such as a self-signed root are tolerated because only the
            // missing-certificate and name-mismatch flags are masked. Acceptance then rests on the
            // same authority and the SHA-256 of the certificate's raw DER matching the receipt.
            handler.ServerCertificateCustomValidationCallback = (request, certificate, _, errors) =>
                request.RequestUri?.GetLeftPart(UriPartial.Authority) == lanUri.GetLeftPart(UriPartial.Authority) && certificate is not null &&
                (errors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable | System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)) == 0 &&
                string.Equals(Convert.ToHexString(SHA256.HashData(certificate.RawData)), receipt.TlsCertificateSha256, StringComparison.OrdinalIgnoreCase);
            using var healthClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            // The request times out after 20 seconds, and a non-success status throws and leaves
            // the inventory unchanged.
            using var response = await healthClient.GetAsync(new Uri(lanUri, "/readyz"), cancellationToken); response.EnsureSuccessStatusCode();
        }
        else
        {
            // Dev-only plaintext loopback has no certificate to pin; still prove the locally started API is healthy.
            using var response = await http.GetAsync(new Uri(lanUri, "/readyz"), cancellationToken); response.EnsureSuccessStatusCode();
        }
        // Marking the server Installed with the LAN address as launch target is what lets
        // LaunchAsync and GetRestaurantLaunchUri accept it.
        installed = installed with { State = InstallationState.Installed, LaunchTarget = lanUri.AbsoluteUri, RestaurantUrl = lanUri.AbsoluteUri,
            Message = "Servicio instalado y acceso HTTPS del restaurante verificado. Preparar usuarios, catálogo e impresoras antes de operar.", UpdatedAt = DateTimeOffset.UtcNow };
        inventory[Component.RestaurantServer] = installed;
        SaveInventory(inventory.Values);
        progress?.Report(new(Component.RestaurantServer, "Installed", 0));
        return installed;
    }
    /// <summary>
    /// Reads the receipt from the machine-wide common application data folder and returns null if
    /// it is absent. It must be at most 32 KiB and match the tenant, and its URL must pass the
    /// HTTPS-only default rules. The embedded DER must hash to the stated SHA-256 and describe a
    /// certificate valid right now.
    /// </summary>
    public RestaurantTrustReceipt? ReadRestaurantTrustReceipt(Guid expectedTenantId)
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrimezoRestaurant", "public", "trust.json");
        SafePackages.EnsureNoReparsePoints(path);
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 32768) throw new InvalidDataException("Restaurant trust receipt is too large.");
        var value = JsonSerializer.Deserialize<RestaurantTrustReceipt>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Missing restaurant trust receipt.");
        if (expectedTenantId == Guid.Empty || value.TenantId != expectedTenantId ||
            value.TlsCertificateDerBase64.Length > 16384) throw new InvalidDataException("Restaurant certificate receipt belongs to a different company.");
        ValidateServerUri(new Uri(value.RestaurantUrl));
        byte[] der = Convert.FromBase64String(value.TlsCertificateDerBase64);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(der)), value.TlsCertificateSha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Restaurant certificate receipt hash does not match.");
        using var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(der);
        if (certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow || certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
            throw new CryptographicException("Restaurant certificate is not currently valid.");
        return value;
    }
    /// <summary>
    /// Shared by the PowerShell command builders to pass strings as Base64 of UTF-8.
    /// </summary>
    internal static string ToBase64Utf8(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// Mono runs the net48 programs in Windows' place off Windows: its registry (files under ~/.mono/registry, read by
    /// nothing at sign-in) takes the print agent's startup entry, and its process start runs the installed programs.
    /// </summary>
    static readonly bool MonoRuntime = Type.GetType("Mono.Runtime") is not null;
    /// <summary>
    /// Starts the process and returns at once without waiting for it or tracking it.
    /// </summary>
    static void StartWindowsProcess(ProcessStartInfo start)
    {
        if (!OperatingSystem.IsWindows() && !MonoRuntime) throw new PlatformNotSupportedException("Windows is required to launch components.");
        Process.Start(start);
    }
}
