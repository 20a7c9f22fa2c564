/*
 * Configures the print-agent tables for Entity Framework Core through an extension method on
 * ModelBuilder, which has to be called while the model is built. Agents belong to a tenant, link
 * requests stand alone behind a unique code, and print jobs reach their agent through a composite
 * key that includes the tenant.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Impresion;

namespace Brimezo.Server.Contexts;

public static class ImpresionModelConfiguration
{
    public static void ConfigureImpresion(this ModelBuilder builder)
    {
        builder.Entity<AgenteImpresion>(entity =>
        {
            entity.ToTable("AgentesImpresion");
            // The alternate key on (InquilinoId, Id) lets TrabajoImpresion reference an agent
            // together with its tenant, so a job row can only point at an agent of its own tenant.
            entity.HasAlternateKey(x => new { x.InquilinoId, x.Id });
            // Restrict blocks deleting a tenant that still has agents.
            entity.HasOne<Inquilino>()
                .WithMany()
                .HasForeignKey(x => x.InquilinoId)
                .OnDelete(DeleteBehavior.Restrict);
            entity.Property(x => x.Nombre).HasMaxLength(120).IsRequired();
            entity.Property(x => x.Equipo).HasMaxLength(100);
            entity.Property(x => x.Version).HasMaxLength(40);
            entity.Property(x => x.TokenHash).HasMaxLength(64).IsRequired().IsUnicode(false);
            entity.Property(x => x.CreadoPor).HasMaxLength(450);
            // The unique index makes the stored hash usable as a lookup key and keeps two agents
            // from sharing one.
            entity.HasIndex(x => x.TokenHash).IsUnique();
        });

        builder.Entity<SolicitudVinculacionAgente>(entity =>
        {
            entity.ToTable("SolicitudesVinculacionAgente");
            entity.Property(x => x.Codigo).HasMaxLength(8).IsRequired().IsUnicode(false);
            entity.Property(x => x.ClaveSondeoHash).HasMaxLength(64).IsRequired().IsUnicode(false);
            entity.Property(x => x.Equipo).HasMaxLength(100);
            entity.Property(x => x.Version).HasMaxLength(40);
            entity.Property(x => x.TokenPorEntregar).HasMaxLength(64).IsUnicode(false);
            // Each code is unique, and the ExpiraUtc index supports queries by expiry.
            entity.HasIndex(x => x.Codigo).IsUnique();
            entity.HasIndex(x => x.ExpiraUtc);
        });

        builder.Entity<TrabajoImpresion>(entity =>
        {
            entity.ToTable("TrabajosImpresion");
            // Unlike the tenant link, this one cascades: deleting an agent deletes its jobs.
            entity.HasOne<AgenteImpresion>()
                .WithMany()
                .HasForeignKey(x => new { x.InquilinoId, x.AgenteId })
                .HasPrincipalKey(x => new { x.InquilinoId, x.Id })
                .OnDelete(DeleteBehavior.Cascade);
            entity.Property(x => x.Impresora).HasMaxLength(260);
            entity.Property(x => x.Documento).HasMaxLength(200).IsRequired();
            entity.Property(x => x.Error).HasMaxLength(1000);
            entity.Property(x => x.CreadoPor).HasMaxLength(450);
            // Serves queries that filter by agent and Estado and order by CreadoUtc.
            entity.HasIndex(x => new { x.AgenteId, x.Estado, x.CreadoUtc });
            entity.HasIndex(x => new { x.InquilinoId, x.CreadoUtc });
        });
    }
}
