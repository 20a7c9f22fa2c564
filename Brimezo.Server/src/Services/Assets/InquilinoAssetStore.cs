/*
 * Stores and reads each tenant's binary assets as rows in InquilinoAssets, looked up by tenant id
 * and asset type, using the first matching row. Reads use untracked queries, and the metadata
 * methods project every column except Content so the blob is never fetched. SaveAsync inserts or
 * updates the row for the pair, storing the bytes with a lowercase hex SHA-256 and a UTC
 * timestamp, and commits at once, as DeleteAsync also does.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Server.Services.Assets;

/// <summary>
/// EF-backed implementation of IInquilinoAssetStore.
/// </summary>
public class InquilinoAssetStore : IInquilinoAssetStore
{
    private readonly ApplicationDbContext _context;

    public InquilinoAssetStore(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<byte[]?> GetBytesAsync(
        Guid inquilinoId,
        TipoActivo tipo,
        CancellationToken ct = default)
    {
        // Loads the whole row, including Content. It returns null when the tenant has no asset of
        // that type.
        var row = await _context.InquilinoAssets
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId && x.Tipo == tipo, ct);

        return row?.Content;
    }

    public async Task<string?> GetBase64Async(
        Guid inquilinoId,
        TipoActivo tipo,
        CancellationToken ct = default)
    {
        var bytes = await GetBytesAsync(inquilinoId, tipo, ct);
        // A missing asset stays null instead of becoming an empty string.
        return bytes == null ? null : Convert.ToBase64String(bytes);
    }

    public Task<InquilinoAsset?> GetMetadataAsync(
        Guid inquilinoId,
        TipoActivo tipo,
        CancellationToken ct = default)
    {
        return _context.InquilinoAssets
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId && x.Tipo == tipo)
            .Select(x => new InquilinoAsset
            {
                InquilinoAssetId = x.InquilinoAssetId,
                InquilinoId = x.InquilinoId,
                Tipo = x.Tipo,
                FileName = x.FileName,
                ContentType = x.ContentType,
                Sha256 = x.Sha256,
                UpdatedAt = x.UpdatedAt
            })
            .FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<InquilinoAsset>> ListMetadataAsync(
        Guid inquilinoId,
        CancellationToken ct = default)
    {
        return await _context.InquilinoAssets
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId)
            .Select(x => new InquilinoAsset
            {
                InquilinoAssetId = x.InquilinoAssetId,
                InquilinoId = x.InquilinoId,
                Tipo = x.Tipo,
                FileName = x.FileName,
                ContentType = x.ContentType,
                Sha256 = x.Sha256,
                UpdatedAt = x.UpdatedAt
            })
            .ToListAsync(ct);
    }

    public async Task SaveAsync(
        Guid inquilinoId,
        TipoActivo tipo,
        string fileName,
        string contentType,
        byte[] content,
        CancellationToken ct = default)
    {
        // Null or zero-length content is rejected before any query, so every stored row has bytes
        // and a hash.
        if (content == null || content.Length == 0)
            throw new ArgumentException("Asset content is empty", nameof(content));

        var sha = ComputeSha256(content);

        // This query is tracked, so changes to the row it finds are written by SaveChangesAsync
        // below.
        var existing = await _context.InquilinoAssets
            .FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId && x.Tipo == tipo, ct);

        if (existing == null)
        {
            // A new row gets only its id and key here. The assignments below fill in the rest on
            // both the insert and the update path.
            existing = new InquilinoAsset
            {
                InquilinoAssetId = Guid.NewGuid(),
                InquilinoId = inquilinoId,
                Tipo = tipo
            };
            _context.InquilinoAssets.Add(existing);
        }

        existing.FileName = fileName;
        existing.ContentType = contentType;
        existing.Content = content;
        existing.Sha256 = sha;
        // Replaced on every save, so it records the time of the last overwrite in UTC.
        existing.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(
        Guid inquilinoId,
        TipoActivo tipo,
        CancellationToken ct = default)
    {
        // Deleting an asset that does not exist is a no-op, with no write after this lookup.
        var row = await _context.InquilinoAssets
            .FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId && x.Tipo == tipo, ct);

        if (row == null)
            return;

        _context.InquilinoAssets.Remove(row);
        await _context.SaveChangesAsync(ct);
    }

    private static string ComputeSha256(byte[] content)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(content);
        // The 32-byte hash becomes 64 lowercase hex characters, which is the format stored in
        // Sha256.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
