/*
 * Every read and write addresses an asset by the pair inquilinoId and TipoActivo. The metadata
 * calls return InquilinoAsset without the content, so listings stay light, while GetBytesAsync and
 * GetBase64Async carry the content itself.
 */
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Server.Services.Assets;

/// <summary>
/// Almacén de archivos por inquilino (logo, certificado, sello SAT, etc.) en
/// MSSQL. Los bytes viven en <c>InquilinoActivos</c> junto con sus metadatos —
/// no hay carpeta por inquilino ni montos que administrar. Cada método toma
/// el <c>inquilinoId</c> explícitamente: es el servidor quien decide el
/// inquilino (desde la sesión o el hostname), nunca el cliente.
/// </summary>
public interface IInquilinoAssetStore
{
    /// <summary>Bytes del activo, o <c>null</c> si ese activo no está registrado para el inquilino.</summary>
    Task<byte[]?> GetBytesAsync(Guid inquilinoId, TipoActivo tipo, CancellationToken ct = default);

    /// <summary>Mismo orden que <see cref="GetBytesAsync" />, de una sola lectura. Cadena vacía si no existe.</summary>
    Task<string> GetBase64Async(Guid inquilinoId, TipoActivo tipo, CancellationToken ct = default);

    /// <summary>Solo metadatos de un activo (sin los bytes), o <c>null</c> si no está registrado (404).</summary>
    Task<InquilinoAsset?> GetMetadataAsync(Guid inquilinoId, TipoActivo tipo, CancellationToken ct = default);

    /// <summary>Metadatos de todos los activos del inquilino; vacío si no tiene ninguno.</summary>
    Task<IReadOnlyList<InquilinoAsset>> ListMetadataAsync(Guid inquilinoId, CancellationToken ct = default);

    /// <summary>
    /// Takes the whole file as one byte array, plus its name and content type, keyed by tenant and
    /// TipoActivo.
    /// </summary>
    Task SaveAsync(Guid inquilinoId, TipoActivo tipo, string fileName, string contentType, byte[] content, CancellationToken ct = default);

    /// <summary>
    /// Removes the asset of that one type for the tenant; each other type is addressed by its own
    /// call.
    /// </summary>
    Task DeleteAsync(Guid inquilinoId, TipoActivo tipo, CancellationToken ct = default);
}
