/*
 * Imports tenant certificate, private key and logo files from disk into the asset store once, when
 * the host starts. StartAsync opens a service scope, resolves the database context and
 * IInquilinoAssetStore, and runs the certificate import before the logo import. Both imports read
 * tenant settings from Conceptos and skip any tenant whose asset of that type already has a row.
 * Otherwise they read the file bytes and pass them to SaveAsync with a content type guessed from
 * the extension. A missing file or directory is logged at debug level and skipped, and a file that
 * fails is logged as a warning without stopping the loop.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Server.Services.Assets;

/// <summary>
/// Copies configured binary assets (certificates, logos) into inquilino_assets
/// when the server boots.
///
/// Idempotent: only imports when there is no asset row yet.
///
/// Runs only on application startup.
/// </summary>
public class InquilinoAssetSeeder : IHostedService
{
    /// <summary>
    /// The database context and store are resolved from a scope created on this provider, because
    /// StartAsync runs outside any request scope.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<InquilinoAssetSeeder> _logger;

    public InquilinoAssetSeeder(IServiceProvider services, ILogger<InquilinoAssetSeeder> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The scope, and the context and store resolved from it, are disposed when this block
            // ends, after both imports have run.
            using var scope = _services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var store = scope.ServiceProvider.GetRequiredService<IInquilinoAssetStore>();

            // Each SaveAsync commits on its own, so a later logo failure does not undo
            // certificates that were already stored.
            await ImportarCertificadosAsync(context, store, cancellationToken);
            await ImportarLogosAsync(context, store, cancellationToken);
        }
        catch (Exception e)
        {
            // Any exception, including cancellation, is logged and not rethrown, so host startup
            // continues even if the import stopped partway. Rows saved before the failure remain.
            _logger.LogError(e, "Asset migration failed");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task ImportarCertificadosAsync(
        ApplicationDbContext context,
        IInquilinoAssetStore store,
        CancellationToken ct)
    {
        // Certificate and private-key settings for every tenant are loaded in one query. Valor
        // holds the file path to import.
        var conceptos = await context.Conceptos
            .Where(x => x.Tipo == TipoDeConcepto.CERT_DIR || x.Tipo == TipoDeConcepto.KEY_DIR)
            .ToListAsync(ct);

        foreach (var concepto in conceptos)
        {
            if (string.IsNullOrWhiteSpace(concepto.Valor))
                continue;

            // Maps the setting type to the matching asset type. Any row that is not CERT_DIR
            // must be KEY_DIR, because of the filter above.
            var tipo = concepto.Tipo == TipoDeConcepto.CERT_DIR
                ? TipoActivo.CertificadoCsd
                : TipoActivo.LlavePrivadaCsd;

            // A metadata lookup is enough to detect an existing row, and it avoids loading the
            // stored bytes.
            var existing = await store.GetMetadataAsync(concepto.InquilinoId, tipo, ct);
            if (existing != null)
                continue; // Already migrated; leave DB content as the source of truth.

            var path = PathHelper.Normalize(concepto.Valor);
            if (!File.Exists(path))
            {
                _logger.LogDebug(
                    "Migracion de activo omitida para el inquilino {Inquilino}; el archivo configurado de tipo {Tipo} no esta disponible",
                    concepto.InquilinoId,
                    tipo);
                continue;
            }

            try
            {
                // An empty file makes SaveAsync throw ArgumentException. The catch below logs it
                // as a warning and moves on to the next setting.
                var bytes = await File.ReadAllBytesAsync(path, ct);
                await store.SaveAsync(
                    concepto.InquilinoId,
                    tipo,
                    Path.GetFileName(path),
                    GuessContentType(path),
                    bytes,
                    ct);

                _logger.LogInformation(
                    "Seeder: imported {Tipo} for inquilino {Inquilino} ({Bytes} bytes)",
                    tipo, concepto.InquilinoId, bytes.Length);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e,
                    "Seeder: failed importing {Tipo} for inquilino {Inquilino}",
                    tipo, concepto.InquilinoId);
            }
        }
    }

    private async Task ImportarLogosAsync(
        ApplicationDbContext context,
        IInquilinoAssetStore store,
        CancellationToken ct)
    {
        // Only the tenant id and Valor are selected. Here Valor is a base file name that is looked
        // up in the fixed directory below, not a full path.
        var conceptos = await context.Conceptos
            .Where(x => x.Tipo == TipoDeConcepto.RutaLogotipos && !string.IsNullOrEmpty(x.Valor))
            .Select(x => new { x.InquilinoId, x.Valor })
            .ToListAsync(ct);

        // The directory check runs after the query. When the directory is absent, the method
        // returns without calling the store at all.
        var dir = PathHelper.Normalize(@"C:\SDK2\dev");
        if (!Directory.Exists(dir))
        {
            _logger.LogDebug("Migracion de logotipos omitida; el directorio de origen no esta disponible");
            return;
        }

        foreach (var concepto in conceptos)
        {
            // The same skip rule as for certificates applies: an existing logo row is never
            // overwritten from disk.
            var existing = await store.GetMetadataAsync(concepto.InquilinoId, TipoActivo.Logotipo, ct);
            if (existing != null)
                continue;

            var sourcePath = ResolveLogoPath(dir, concepto.Valor);
            if (sourcePath == null)
            {
                _logger.LogDebug(
                    "No se encontro un logotipo para el inquilino {Inquilino}",
                    concepto.InquilinoId);
                continue;
            }

            try
            {
                var bytes = await File.ReadAllBytesAsync(sourcePath, ct);
                await store.SaveAsync(
                    concepto.InquilinoId,
                    TipoActivo.Logotipo,
                    Path.GetFileName(sourcePath),
                    GuessContentType(sourcePath),
                    bytes,
                    ct);

                _logger.LogInformation(
                    "Logotipo importado para el inquilino {Inquilino} desde el archivo {FileName}",
                    concepto.InquilinoId,
                    Path.GetFileName(sourcePath));
            }
            catch (Exception e)
            {
                _logger.LogWarning(e,
                    "Seeder: failed importing logo for inquilino {Inquilino}",
                    concepto.InquilinoId);
            }
        }
    }

    /// <summary>
    /// Logo filenames are not predictable; best-guess:
    /// try common extensions against the configured base name.
    /// </summary>
    private static string? ResolveLogoPath(string dir, string rfc)
    {
        // Candidates are tried in this order and the first existing file wins. For Valor "abc" the
        // order is abc.png, ABC.png, abc.PNG, ABC.PNG, abc.jpg, abc.jpeg. Only the png forms vary
        // in case, and the result is null when none of the files exists.
        var candidates = new[]
        {
            Path.Combine(dir, rfc + ".png"),
            Path.Combine(dir, rfc.ToUpperInvariant() + ".png"),
            Path.Combine(dir, rfc + ".PNG"),
            Path.Combine(dir, rfc.ToUpperInvariant() + ".PNG"),
            Path.Combine(dir, rfc + ".jpg"),
            Path.Combine(dir, rfc + ".jpeg"),
        };

        return candidates.FirstOrDefault(File.Exists);
    }

    private static string GuessContentType(string path)
    {
        // The extension is lower-cased first, so "logo.PNG" gives ".png" and then "image/png". A
        // path with no extension gives an empty string, which falls to application/octet-stream,
        // as .key does.
        var ext = Path.GetExtension(path)?.ToLowerInvariant();
        return ext switch
        {
            ".png"  => "image/png",
            ".jpg"  => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".gif"  => "image/gif",
            ".cer"  => "application/x-x509-ca-cert",
            ".key"  => "application/octet-stream",
            _       => "application/octet-stream"
        };
    }
}
