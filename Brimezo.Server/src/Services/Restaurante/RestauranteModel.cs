/*
 * Maps restaurant tables, bills, orders, order lines, events and payments to database tables with
 * EF Core. Tenant-owned parents get an alternate key (InquilinoId, Id), and children point to it
 * with composite foreign keys. A child can therefore only reference a parent of the same tenant.
 * Every relationship uses Restrict, so deleting a parent that still has dependents fails instead
 * of cascading.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Models.Restaurante;

namespace Brimezo.Server.Services.Restaurante;

public static class RestauranteModel
{
    public static void Configure(ModelBuilder model)
    {
        model.Entity<MesaRestaurante>(e =>
        {
            e.ToTable("RestauranteMesas");
            e.HasKey(x => x.Id);
            // This composite key is the principal for the bills' table reference, tying each bill
            // to a table of the same tenant.
            e.HasAlternateKey(x => new { x.InquilinoId, x.Id });
            e.Property(x => x.Nombre).HasMaxLength(60).IsRequired();
            e.Property(x => x.Salon).HasMaxLength(60).IsRequired();
            // Table names are unique within a salon per tenant; the same name may appear in
            // different salons.
            e.HasIndex(x => new { x.InquilinoId, x.Salon, x.Nombre }).IsUnique();
        });

        model.Entity<CuentaRestaurante>(e =>
        {
            e.ToTable("RestauranteCuentas");
            e.HasKey(x => x.Id);
            e.HasAlternateKey(x => new { x.InquilinoId, x.Id });
            e.Property(x => x.MeseroId).HasMaxLength(450).IsRequired();
            // Updates include the original Version in their WHERE clause. A row changed
            // concurrently makes SaveChanges throw DbUpdateConcurrencyException.
            e.Property(x => x.Version).IsConcurrencyToken();
            e.HasOne(x => x.Mesa).WithMany().HasForeignKey(x => new { x.InquilinoId, x.MesaId }).HasPrincipalKey(x => new { x.InquilinoId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            // The filtered unique index allows at most one open bill (CerradaUtc null) per table
            // and tenant; any number of closed bills may exist.
            e.HasIndex(x => new { x.InquilinoId, x.MesaId }).HasFilter("[CerradaUtc] IS NULL").IsUnique();
        });

        model.Entity<ComandaRestaurante>(e =>
        {
            e.ToTable("RestauranteComandas");
            e.HasKey(x => x.Id);
            e.HasAlternateKey(x => new { x.InquilinoId, x.Id });
            e.Property(x => x.UsuarioId).HasMaxLength(450).IsRequired();
            // The order's tenant is part of the key to its bill, so an order cannot attach to
            // another tenant's bill.
            e.HasOne(x => x.Cuenta).WithMany(x => x.Comandas).HasForeignKey(x => new { x.InquilinoId, x.CuentaId }).HasPrincipalKey(x => new { x.InquilinoId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        });

        model.Entity<LineaComanda>(e =>
        {
            e.ToTable("RestauranteLineas");
            e.HasKey(x => x.Id);
            e.Property(x => x.Producto).HasMaxLength(300).IsRequired();
            // Prices keep six decimals, while tax amounts are stored at two.
            e.Property(x => x.Precio).HasPrecision(22, 6);
            e.Property(x => x.PrecioBase).HasPrecision(22, 6);
            e.Property(x => x.ImporteImpuestos).HasPrecision(18, 2);
            e.Property(x => x.Notas).HasMaxLength(300);
            e.Property(x => x.MotivoCancelacion).HasMaxLength(300);
            // Lines carry their own concurrency token, so concurrent edits to one line conflict
            // even when the bill is unchanged.
            e.Property(x => x.Version).IsConcurrencyToken();
            e.HasOne(x => x.Comanda).WithMany(x => x.Lineas).HasForeignKey(x => new { x.InquilinoId, x.ComandaId }).HasPrincipalKey(x => new { x.InquilinoId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        });

        model.Entity<EventoRestaurante>(e =>
        {
            e.ToTable("RestauranteEventos");
            e.HasKey(x => x.Id);
            e.Property(x => x.Tipo).HasMaxLength(60).IsRequired();
            e.Property(x => x.UsuarioId).HasMaxLength(450).IsRequired();
            e.Property(x => x.SolicitudHash).HasMaxLength(64).IsRequired();
            e.Property(x => x.DatosJson).IsRequired();
            // Supports reading a tenant's events in time order.
            e.HasIndex(x => new { x.InquilinoId, x.CreadoUtc });
        });

        model.Entity<CobroRestaurante>(e =>
        {
            e.ToTable("RestauranteCobros");
            e.HasKey(x => x.Id);
            // Unique indexes on CuentaId, OrdenId and PagoId allow each bill, order and payment to
            // be linked to at most one charge.
            e.HasIndex(x => x.CuentaId).IsUnique();
            e.HasIndex(x => x.OrdenId).IsUnique();
            e.HasIndex(x => x.PagoId).IsUnique();
            e.Property(x => x.UsuarioId).HasMaxLength(450).IsRequired();
            e.Property(x => x.FormaPago).HasMaxLength(100).IsRequired();
            e.Property(x => x.Referencia).HasMaxLength(100);
            e.Property(x => x.Total).HasPrecision(18, 2); e.Property(x => x.Recibido).HasPrecision(18, 2); e.Property(x => x.Cambio).HasPrecision(18, 2);
            // No navigation property is declared; the tenant-scoped composite key still requires
            // the bill to belong to the charge's tenant.
            e.HasOne<CuentaRestaurante>().WithMany().HasForeignKey(x => new { x.InquilinoId, x.CuentaId }).HasPrincipalKey(x => new { x.InquilinoId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            // Orden and Pago are referenced by single-column keys, so these two keys do not
            // enforce a tenant match.
            e.HasOne<Brimezo.Shared.Models.Ordenes.Orden>().WithMany().HasForeignKey(x => x.OrdenId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Brimezo.Shared.Models.Ordenes.Pago>().WithMany().HasForeignKey(x => x.PagoId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
