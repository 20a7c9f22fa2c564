/*
 * Saves, reads and deletes tenant images in MongoDB, handing off to ArchivosRepositorio except for
 * WhatsApp uploads. For those, the record ID comes from the tenant and the content hash, so
 * repeated uploads of the same image by one tenant resolve to a single record. That record is
 * written by an upsert that sets fields only on insert. The interface's default SaveWhatsApp falls
 * back to plain Save.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Embarques;
using Brimezo.Shared.Models;

namespace Brimezo.Server.Services.Ocr;

public interface IImageFileStore
{
    Guid Save(byte[] content, string fileName, Guid tenantId);
    ArchivoMongo Get(Guid archivoId);
    void Delete(Guid archivoId);
    Guid SaveWhatsApp(byte[] content, string fileName, Guid tenantId) => Save(content, fileName, tenantId);
}

public class MongoImageFileStore : IImageFileStore
{
    public Guid Save(byte[] content, string fileName, Guid tenantId)
        => ArchivosRepositorio.GuardarArchivo(content, fileName, tenantId);

    public Guid SaveWhatsApp(byte[] content, string fileName, Guid tenantId)
    {
        var sha = EmbarqueService.Hash(content);
        // Hashing the tenant ID together with the content hash and taking the first 16 bytes as a
        // Guid gives the same ID for the same image within a tenant, and different IDs across
        // tenants.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{tenantId:N}:{sha}"));
        var id = new Guid(hash.AsSpan(0, 16));
        var collection = new MongoDbContext().Archivos;
        try
        {
            // SetOnInsert leaves an existing record untouched, so a repeat upload keeps the
            // original name and upload date.
            collection.UpdateOne(
                x => x.ArchivoId == id,
                Builders<ArchivoMongo>.Update
                    .SetOnInsert(x => x.InquilinoId, tenantId)
                    .SetOnInsert(x => x.NombreArchivo, fileName)
                    .SetOnInsert(x => x.ArchivoEnBytes, content)
                    .SetOnInsert(x => x.FechaDeSubida, DateTime.UtcNow)
                    .SetOnInsert(x => x.OrigenCarga, "whatsapp")
                    .SetOnInsert(x => x.Sha256, sha),
                new UpdateOptions { IsUpsert = true });
        }
        catch (MongoWriteException duplicate) when (duplicate.WriteError.Category == ServerErrorCategory.DuplicateKey)
        {
            // Otro webhook creó el mismo archivo una fracción antes; la consulta siguiente recupera su ID.
        }

        // No basta una recuperación sin tenant: un ID colisionado o preexistente
        // nunca debe enlazar la imagen de otro tenant al embarque.
        var stored = collection.Find(x => x.ArchivoId == id).FirstOrDefault();
        if (stored is null || stored.InquilinoId != tenantId || stored.Sha256 != sha)
            throw new InvalidOperationException("No se pudo verificar el contenido guardado.");
        return id;
    }

    public ArchivoMongo Get(Guid archivoId) => ArchivosRepositorio.ObtenerArchivo(archivoId);
    public void Delete(Guid archivoId) => ArchivosRepositorio.EliminarArchivoPorId(archivoId);
}
