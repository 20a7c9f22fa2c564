/*
 * Maps the relationships, indexes and column sizes of the expense records for Entity Framework
 * Core, and only takes effect when Configurar is called while a ModelBuilder is being built.
 * Nearly every relationship has no navigation property and uses DeleteBehavior.NoAction, so
 * deleting a branch, account, invoice or payment never removes dependent rows, and the database
 * refuses the delete while references remain. Ubicacion adds the shared location and account keys
 * to several entity types. Configurar adds the per-entity links, the unique indexes that block
 * duplicate payments, documents and accounting events, and the decimal precisions.
 */
using Microsoft.EntityFrameworkCore;

namespace Brimezo.Server.Contexts;

/// <summary>
/// Relaciones e índices del módulo Gastos (F3), separadas de <see cref="ApplicationDbContext"/>.
/// </summary>
internal static class ConfiguracionModeloGastos
{
    /// <summary>
    /// Adds foreign keys by property name: the three location keys always, and an account key only
    /// when cuenta is not null. When T has no CLR property with that name, EF Core creates a shadow
    /// property, so a misspelled name adds an extra column and raises no error.
    /// </summary>
    private static void Ubicacion<T>(ModelBuilder model, string? cuenta) where T : class
    {
        model.Entity<T>().HasOne<Shared.Models.Nomina.Sucursal>()
            .WithMany().HasForeignKey("SucursalId").OnDelete(DeleteBehavior.NoAction);
        model.Entity<T>().HasOne<Shared.Models.CajaChica.CentroCostos>()
            .WithMany().HasForeignKey("CentroCostosId").OnDelete(DeleteBehavior.NoAction);
        model.Entity<T>().HasOne<Shared.Models.Inventario.Almacen>()
            .WithMany().HasForeignKey("AlmacenId").OnDelete(DeleteBehavior.NoAction);
        if (cuenta is not null)
            model.Entity<T>().HasOne<Shared.Models.CuentasparaBancos.CuentasContables>()
                .WithMany().HasForeignKey(cuenta).OnDelete(DeleteBehavior.NoAction);
    }

    public static void Configurar(ModelBuilder model)
    {
        model.Entity<Shared.Models.Pendientes.ServicioRecurrente>()
            .HasOne<Shared.Models.ClienteModel.Cliente>()
            .WithMany()
            .HasForeignKey(x => x.ProveedorClienteId)
            .OnDelete(DeleteBehavior.NoAction);

        Ubicacion<Shared.Models.Pendientes.ServicioRecurrente>(model, "CuentaGastoId");
        Ubicacion<Shared.Models.Gastos.GastoDistribucion>(model, "CuentaContableId");
        // Passing null skips the account link, so MovimientoPoliza gets only the location keys;
        // the other two types each name their own account column.
        Ubicacion<Shared.Models.Ordenes.MovimientoPoliza>(model, null);

        // The GastoFacturaId link on MovimientoPoliza means an invoice cannot be deleted while
        // movements still point at it.
        model.Entity<Shared.Models.Ordenes.MovimientoPoliza>()
           .HasOne<Shared.Models.Gastos.GastoFactura>()
           .WithMany()
           .HasForeignKey(x => x.GastoFacturaId)
           .OnDelete(DeleteBehavior.NoAction);

        // GastoPago: invariantes que evitan doble pago (spec §5.2)
        model.Entity<Shared.Models.Gastos.GastoPago>()
            .HasOne<Shared.Models.CuentasparaBancos.CuentasContables>()
            .WithMany()
            .HasForeignKey(x => x.CuentaSalidaId)
            .OnDelete(DeleteBehavior.NoAction);
        // The unique key over tenant, invoice and Secuencia makes SaveChanges fail on a repeated
        // sequence: for tenant 1 and invoice 10, a second row with Secuencia 1 is rejected, while
        // one with Secuencia 2 is accepted.
        model.Entity<Shared.Models.Gastos.GastoPago>()
            .HasIndex(x => new { x.InquilinoId, x.FacturaProveedorId, x.Secuencia }).IsUnique();

        // Documento del pago (F5) — complemento de pago (D3)
        model.Entity<Shared.Models.Gastos.GastoDocumento>()
            .HasOne<Shared.Models.Gastos.GastoPago>().WithMany().HasForeignKey(x => x.PagoProveedorId).OnDelete(DeleteBehavior.NoAction);

        // Configuración de enlaces (F9)
        foreach (var campo in new[] { "CuentaProveedoresId", "CuentaAnticipadosId", "CuentaPerdidaCambiariaId", "CuentaGananciaCambiariaId" })
            model.Entity<Shared.Models.Gastos.ConfiguracionGastos>()
                .HasOne<Shared.Models.CuentasparaBancos.CuentasContables>().WithMany().HasForeignKey(campo).OnDelete(DeleteBehavior.NoAction);

        // Each allocation links through its typed properties to a branch, a cost centre, an
        // account and an existing PolizaContable, and none of these deletes cascades.
        model.Entity<Shared.Models.Gastos.GastoNominaAsignacion>()
            .HasOne<Shared.Models.Nomina.Sucursal>().WithMany().HasForeignKey(x => x.SucursalId).OnDelete(DeleteBehavior.NoAction);
        model.Entity<Shared.Models.Gastos.GastoNominaAsignacion>()
            .HasOne<Shared.Models.CajaChica.CentroCostos>().WithMany().HasForeignKey(x => x.CentroCostosId).OnDelete(DeleteBehavior.NoAction);
        model.Entity<Shared.Models.Gastos.GastoNominaAsignacion>()
            .HasOne<Shared.Models.CuentasparaBancos.CuentasContables>().WithMany().HasForeignKey(x => x.CuentaContableId).OnDelete(DeleteBehavior.NoAction);
        model.Entity<Shared.Models.Gastos.GastoNominaAsignacion>()
            .HasOne<Shared.Models.Ordenes.PolizaContable>().WithMany().HasForeignKey(x => x.PolizaExistenteId).OnDelete(DeleteBehavior.NoAction);

        // Three characters fits a currency code such as MXN; a longer value fails on save.
        model.Entity<Shared.Models.Pendientes.ServicioRecurrente>().Property(x => x.Moneda).HasMaxLength(3);
        model.Entity<Shared.Models.Pendientes.ServicioPago>().Property(x => x.Moneda).HasMaxLength(3);

        // Documento factura 1:1 al motor (FacturaProveedor es el principal). (spec §5.2)
        model.Entity<Shared.Models.Gastos.GastoFactura>()
            .HasOne(x => x.Factura)
            .WithOne()
            .HasForeignKey<Shared.Models.Gastos.GastoFactura>(x => x.FacturaProveedorId)
            .OnDelete(DeleteBehavior.NoAction);
        model.Entity<Shared.Models.Gastos.GastoFactura>()
            .HasOne<Shared.Models.Pendientes.ServicioRecurrente>().WithMany().HasForeignKey(x => x.ServicioRecurrenteId).OnDelete(DeleteBehavior.NoAction);
        // Distribution rows point at the invoice through FacturaProveedorId, so the invoice cannot
        // be deleted while any of them remain.
        model.Entity<Shared.Models.Gastos.GastoFactura>()
            .HasMany(x => x.Distribuciones).WithOne().HasForeignKey(x => x.FacturaProveedorId)
            .OnDelete(DeleteBehavior.NoAction);
        // ClaveDocumento has to be unique per tenant only among rows with Anulada = 0. A cancelled
        // row keeps its key but stops blocking: tenant 1 can hold key A once cancelled and once
        // active, but a second active row with key A fails. The filter is raw SQL, so the column
        // name has to match the table.
        model.Entity<Shared.Models.Gastos.GastoFactura>()
            .HasIndex(x => new { x.InquilinoId, x.ClaveDocumento }).IsUnique()
            .HasFilter("[Anulada] = 0");
        model.Entity<Shared.Models.Gastos.GastoFactura>()
            .HasIndex(x => new { x.InquilinoId, x.PeriodoDesde, x.PeriodoHasta });
        // Mirror idéntico del motor: precisión explícita (evita truncamiento silencioso). (D1=A)
        model.Entity<Shared.Models.Gastos.GastoFactura>()
            .Property(x => x.TipoCambioMxn).HasPrecision(18, 6);
        // Amounts keep two decimals, and 18 digits in total leave 16 for the integer part.
        model.Entity<Shared.Models.Gastos.GastoDistribucion>()
            .Property(x => x.Importe).HasPrecision(18, 2);

        // Documento pago 1:1 al PagoProveedor; lo DEVENGADO es inmutable. (spec §5.2)
        model.Entity<Shared.Models.Gastos.GastoPago>()
            .HasOne(x => x.Pago)
            .WithOne()
            .HasForeignKey<Shared.Models.Gastos.GastoPago>(x => x.PagoProveedorId)
            .OnDelete(DeleteBehavior.NoAction);
        model.Entity<Shared.Models.Gastos.GastoPago>()
            .HasOne<Shared.Models.Gastos.GastoFactura>().WithMany().HasForeignKey(x => x.FacturaProveedorId).OnDelete(DeleteBehavior.NoAction);
        model.Entity<Shared.Models.Gastos.GastoPago>()
            .Property(x => x.TipoCambioMxn).HasPrecision(18, 6);
        // doble disparo / consulta diferida (D6): índice simple, lo decide la etapa. (D2=B)
        model.Entity<Shared.Models.Gastos.GastoPago>()
            .HasIndex(x => new { x.InquilinoId, x.FacturaProveedorId });

        // GastoDocumento: invariantes (spec §5.4)
        model.Entity<Shared.Models.Gastos.GastoDocumento>()
            .HasOne<Shared.Models.Gastos.GastoFactura>().WithMany().HasForeignKey(x => x.FacturaProveedorId).OnDelete(DeleteBehavior.NoAction);
        // Allows one row per tenant, invoice, file hash and payment, so the same file cannot be
        // attached twice to the same invoice and payment. HasFilter(null) leaves the index
        // unfiltered, so every row takes part in the check, including rows whose columns are null.
        model.Entity<Shared.Models.Gastos.GastoDocumento>()
            .HasIndex(x => new { x.InquilinoId, x.FacturaProveedorId, x.Sha256, x.PagoProveedorId })
            .IsUnique()
            .HasFilter(null);

        // GastoEventoContable
        model.Entity<Shared.Models.Gastos.GastoEventoContable>()
            .HasIndex(x => new { x.InquilinoId, x.FacturaProveedorId, x.Clave })
            .IsUnique();
        // The unique index above lets each Clave occur only once per invoice and tenant, so
        // inserting the same event again fails.
        model.Entity<Shared.Models.Gastos.GastoEventoContable>()
            .HasOne<Shared.Models.Gastos.GastoFactura>().WithMany().HasForeignKey(x => x.FacturaProveedorId).OnDelete(DeleteBehavior.NoAction);
        model.Entity<Shared.Models.Gastos.GastoEventoContable>()
            .HasOne<Shared.Models.Ordenes.PolizaContable>().WithMany().HasForeignKey(x => x.PolizaContableId).OnDelete(DeleteBehavior.NoAction);

        // A one-to-one foreign key gets a unique index, so each ReciboNominaTimbrado can have at
        // most one GastoNominaAsignacion.
        model.Entity<Shared.Models.Gastos.GastoNominaAsignacion>()
            .HasOne<Shared.Models.Sua.ReciboNominaTimbrado>().WithOne().HasForeignKey<Shared.Models.Gastos.GastoNominaAsignacion>(x => x.ReciboNominaTimbradoId)
            .OnDelete(DeleteBehavior.NoAction);
        model.Entity<Shared.Models.Gastos.GastoNominaAsignacion>()
            .HasIndex(x => x.InquilinoId);
    }
}
