/*
 * Builds the Entity Framework Core model for the server's single SQL Server database.
 * OnModelCreating first hands the builder to static configurators for the restaurant, printing and
 * expense areas, then sets keys, indexes, column types, delete behaviors and default values for
 * the remaining entities, grouped by business area. Most entities carry an InquilinoId, and most
 * indexes lead with it, so a tenant's rows can be filtered before any other column. Filtered
 * unique indexes use SQL Server bracket syntax and enforce uniqueness only where the keyed columns
 * are set. Identity roles are seeded last, and the base call then adds the Identity tables.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Models.MercadoLibre;
using Brimezo.Server.Services.Restaurante;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Auditoria;
using Brimezo.Shared.Models.CajaChica;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Contabilidad;
using Brimezo.Shared.Models.Crm;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.DocumentIntake;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Ocr;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Pendientes;
using Brimezo.Shared.Models.Proyectos;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Server.Contexts;

public partial class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    /// <summary>
    /// EF Core calls this once when it builds the model and caches the result, so a change here
    /// takes effect only through a new migration. When two calls configure the same facet of the
    /// same property, the later call wins.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // These three helpers receive the same builder; anything they configure for an entity that
        // is also configured below can be overridden by the later call.
        RestauranteModel.Configure(modelBuilder);
        ImpresionModelConfiguration.ConfigureImpresion(modelBuilder);

        // ---- MercadoLibre ----
        modelBuilder.Entity<MercadoLibreAccount>(entity =>
        {
            // The tenant id is the primary key, so each tenant can have at most one
            // MercadoLibreAccount row; adding a second one for the same tenant fails on insert.
            entity.HasKey(x => x.InquilinoId);
            entity.Property(x => x.Nickname).HasMaxLength(200);
            entity.Property(x => x.StateHash).HasMaxLength(64);
            // 450 characters is the length Identity uses by default for user key columns, so this
            // column can hold any ApplicationUser id.
            entity.Property(x => x.AuthorizationUserId).HasMaxLength(450);
        });
        modelBuilder.Entity<MercadoLibreImportedOrder>(entity =>
        {
            // The three-part key makes an order unique per tenant and seller, so importing the
            // same external order again collides with the stored row instead of creating a copy;
            // the index below supports listing a tenant's imports by creation date.
            entity.HasKey(x => new { x.InquilinoId, x.SellerId, x.ExternalOrderId });
            entity.HasIndex(x => new { x.InquilinoId, x.DateCreatedUtc });
            // IsRequired makes the column NOT NULL, so an order cannot be saved without its JSON
            // payload.
            entity.Property(x => x.OrderJson).IsRequired();
        });

        // ---- Llaves compuestas ----
        modelBuilder.Entity<CategoriaProducto>().HasKey(x => new { x.CategoriaId, x.ProductoId });
        modelBuilder.Entity<CategoriaTipodeProducto>().HasKey(x => new { x.CategoriaId, x.TipodeProductoId });
        modelBuilder.Entity<ImpuestoProducto>().HasKey(x => new { x.ImpuestoId, x.ProductoId });
        modelBuilder.Entity<ConfiguracionAjustes>().HasKey(x => new { x.ConfiguraciondelSistemaId, x.ConceptoId });
        modelBuilder.Entity<ContratoOrden>().HasKey(x => new { x.ContratoId, x.OrdenId });
        modelBuilder.Entity<PolizaconMovimiento>().HasKey(x => new { x.PolizaContableId, x.MovimientoPolizaId });
        modelBuilder.Entity<DepartamentoEmpleado>().HasKey(x => new { x.DepartamentoId, x.EmpleadoId });
        // The key includes the TipoDePuesto value itself, so one employee can hold several
        // position types but each type only once.
        modelBuilder.Entity<EmpleadoPuestos>().HasKey(x => new { x.EmpleadoId, x.TipoDePuesto });
        modelBuilder.Entity<TareaEmpleadosAsignados>().HasKey(x => new { x.TareaId, x.EmpleadoId });
        modelBuilder.Entity<PlantillaEtapas>().HasKey(x => new { x.PlantillaProyectoId, x.EtapaId });
        // Because RoleId is part of the key, a user can hold several roles in the same tenant and
        // the same role in several tenants, but not the same role twice in one tenant.
        modelBuilder.Entity<UsuarioEmpresa>().HasKey(x => new { x.UserId, x.InquilinoId, x.RoleId });

        // When the CLR value is false, which is also the CLR default, EF leaves the column out of
        // the INSERT and the database default of false is used, so both paths store the same
        // value.
        modelBuilder.Entity<Inquilino>().Property(x => x.TimbradoCfdiPruebas).HasDefaultValue(false);

        // One sequence row exists per tenant and series. The series is part of the key, which is
        // why its length is capped at 64.
        modelBuilder.Entity<FolioSecuencia>().HasKey(x => new { x.InquilinoId, x.Serie });
        modelBuilder.Entity<FolioSecuencia>().Property(x => x.Serie).HasMaxLength(64);

        // ---- Tareas ----
        modelBuilder.Entity<Tarea>().Property(x => x.Estado).HasDefaultValue(default(EstadoTarea));
        modelBuilder.Entity<Tarea>().Property(x => x.Prioridad).HasDefaultValue(default(PrioridadTarea));
        // These two indexes serve tenant-scoped lookups of tasks by state and by due date. The
        // TareaHistorial indexes below serve lookups by task and by tenant and date.
        modelBuilder.Entity<Tarea>().HasIndex(x => new { x.InquilinoId, x.Estado });
        modelBuilder.Entity<Tarea>().HasIndex(x => new { x.InquilinoId, x.FechaVencimiento });
        modelBuilder.Entity<TareaHistorial>().HasIndex(x => x.TareaId);
        modelBuilder.Entity<TareaHistorial>().HasIndex(x => new { x.InquilinoId, x.Fecha });

        // ---- Empleado ↔ usuario ----
        modelBuilder.Entity<Empleado>()
            .HasOne<ApplicationUser>()
            .WithMany()
            .HasForeignKey(x => x.ApplicationUserId)
            .OnDelete(DeleteBehavior.SetNull);
        // A user can be linked to at most one employee per tenant. The filter leaves unlinked
        // employees out of the index, so any number of them may have a null ApplicationUserId, and
        // the same user can still be linked to one employee in each of several tenants.
        modelBuilder.Entity<Empleado>()
            .HasIndex(x => new { x.InquilinoId, x.ApplicationUserId })
            .IsUnique()
            .HasFilter("[ApplicationUserId] IS NOT NULL");

        // Tax rows belong to their cart item through ListaImpuestos; deleting the ArticuloCarrito
        // deletes its taxes.
        modelBuilder.Entity<ArticuloCarritoImpuesto>()
            .HasOne<ArticuloCarrito>()
            .WithMany(x => x.ListaImpuestos)
            .HasForeignKey(x => x.ArticuloCarritoId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ArticuloCarritoImpuesto>().HasIndex(x => x.ArticuloCarritoId);

        // ---- CRM ----
        modelBuilder.Entity<CotizacionActividad>().HasIndex(x => new { x.InquilinoId, x.UltimaActividad });
        // decimal(18,2) stores two decimal places and up to sixteen integer digits. The same type
        // is used below for ValorEstimado and most other money columns.
        modelBuilder.Entity<CotizacionActividad>().Property(x => x.TotalEstimado).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<Lead>().HasIndex(x => new { x.InquilinoId, x.Estado });
        modelBuilder.Entity<Oportunidad>().HasIndex(x => new { x.InquilinoId, x.Etapa });
        modelBuilder.Entity<Oportunidad>().HasIndex(x => x.ClienteId);
        modelBuilder.Entity<Oportunidad>().Property(x => x.ValorEstimado).HasColumnType("decimal(18,2)");
        // NoAction means the database neither cascades nor nulls: a Cliente still referenced by an
        // Oportunidad cannot be removed from the database.
        modelBuilder.Entity<Oportunidad>()
            .HasOne(x => x.Cliente)
            .WithMany()
            .HasForeignKey(x => x.ClienteId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<NotaCliente>().HasIndex(x => new { x.InquilinoId, x.ClienteId });

        // ---- Ordenes ----
        modelBuilder.Entity<Orden>().HasIndex(x => x.OportunidadId);
        modelBuilder.Entity<Orden>().HasIndex(x => new { x.InquilinoId, x.EstadoCumplimiento });
        modelBuilder.Entity<Orden>().HasIndex(x => new { x.InquilinoId, x.EstadoCompra });
        // RowVersion is a SQL Server rowversion concurrency token. An update or delete whose
        // stored token no longer matches the one read makes SaveChanges throw
        // DbUpdateConcurrencyException. FacturaProveedor, ConciliacionCompra, CuentasPorPagar and
        // CuentasBancarias use the same token below.
        modelBuilder.Entity<Orden>().Property(x => x.RowVersion).IsRowVersion();

        // Reservations are indexed per order and state, and per product, container and state, so
        // both sides of a stock reservation can be looked up within a tenant.
        modelBuilder.Entity<ReservaInventarioOrden>().HasIndex(x => new { x.InquilinoId, x.OrdenId, x.Estado });
        modelBuilder.Entity<ReservaInventarioOrden>().HasIndex(x => new { x.InquilinoId, x.ProductoId, x.ContenedorId, x.Estado });
        // Only the link to Orden cascades, so deleting an order removes its reservations. The cart
        // line, product, container and lot links below are NoAction, so any of those still
        // referenced by a reservation cannot be deleted.
        modelBuilder.Entity<ReservaInventarioOrden>()
            .HasOne(x => x.Orden)
            .WithMany(x => x.ReservasInventario)
            .HasForeignKey(x => x.OrdenId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ReservaInventarioOrden>()
            .HasOne(x => x.ArticuloCarrito)
            .WithMany()
            .HasForeignKey(x => x.ArticuloCarritoId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<ReservaInventarioOrden>()
            .HasOne(x => x.Producto)
            .WithMany()
            .HasForeignKey(x => x.ProductoId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<ReservaInventarioOrden>()
            .HasOne(x => x.Contenedor)
            .WithMany()
            .HasForeignKey(x => x.ContenedorId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<ReservaInventarioOrden>()
            .HasOne(x => x.LoteSerial)
            .WithMany()
            .HasForeignKey(x => x.LoteSerialId)
            .OnDelete(DeleteBehavior.NoAction);

        // NumeroGuia is indexed but not unique, so two shipments in a tenant may share a tracking
        // number.
        modelBuilder.Entity<EnvioOrden>().HasIndex(x => new { x.InquilinoId, x.OrdenId, x.Estado });
        modelBuilder.Entity<EnvioOrden>().HasIndex(x => new { x.InquilinoId, x.NumeroGuia });
        // The cascade chain runs Orden to EnvioOrden to EnvioOrdenLinea, so deleting an order
        // removes its shipments and their lines in one step.
        modelBuilder.Entity<EnvioOrden>()
            .HasOne(x => x.Orden)
            .WithMany(x => x.Envios)
            .HasForeignKey(x => x.OrdenId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<EnvioOrdenLinea>()
            .HasOne(x => x.EnvioOrden)
            .WithMany(x => x.Lineas)
            .HasForeignKey(x => x.EnvioOrdenId)
            .OnDelete(DeleteBehavior.Cascade);
        // Shipment lines reference the cart item, product, container and lot without cascading, so
        // those rows cannot be deleted while a line still points at them.
        modelBuilder.Entity<EnvioOrdenLinea>()
            .HasOne(x => x.ArticuloCarrito)
            .WithMany()
            .HasForeignKey(x => x.ArticuloCarritoId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<EnvioOrdenLinea>()
            .HasOne(x => x.Producto)
            .WithMany()
            .HasForeignKey(x => x.ProductoId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<EnvioOrdenLinea>()
            .HasOne(x => x.Contenedor)
            .WithMany()
            .HasForeignKey(x => x.ContenedorId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<EnvioOrdenLinea>()
            .HasOne(x => x.LoteSerial)
            .WithMany()
            .HasForeignKey(x => x.LoteSerialId)
            .OnDelete(DeleteBehavior.NoAction);

        // Order events are indexed by tenant, order and date for timelines, and they are deleted
        // together with their order.
        modelBuilder.Entity<EventoOrden>().HasIndex(x => new { x.InquilinoId, x.OrdenId, x.Fecha });
        modelBuilder.Entity<EventoOrden>()
            .HasOne(x => x.Orden)
            .WithMany(x => x.Eventos)
            .HasForeignKey(x => x.OrdenId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<EventoCompraOrden>().HasIndex(x => new { x.InquilinoId, x.OrdenId, x.Fecha });
        // Each inventory transaction can back at most one purchase event. Events without a
        // transaction are left out of the index, so any number of them may have a null
        // TransaccionArticulosId.
        modelBuilder.Entity<EventoCompraOrden>()
            .HasIndex(x => x.TransaccionArticulosId)
            .IsUnique()
            .HasFilter("[TransaccionArticulosId] IS NOT NULL");
        modelBuilder.Entity<EventoCompraOrden>()
            .HasOne(x => x.Orden)
            .WithMany(x => x.EventosCompra)
            .HasForeignKey(x => x.OrdenId)
            .OnDelete(DeleteBehavior.Cascade);
        // Deleting the inventory transaction keeps the purchase event but sets its link to null,
        // which also takes it out of the unique index above.
        modelBuilder.Entity<EventoCompraOrden>()
            .HasOne(x => x.TransaccionArticulos)
            .WithMany()
            .HasForeignKey(x => x.TransaccionArticulosId)
            .OnDelete(DeleteBehavior.SetNull);

        // ---- Compras: facturas de proveedor y conciliacion ----
        modelBuilder.Entity<ConfiguracionConciliacionCompra>().HasIndex(x => x.InquilinoId).IsUnique();
        // A fiscal UUID can appear only once per tenant, while invoices without a UUID are
        // unrestricted. The same UUID may still exist under another tenant.
        modelBuilder.Entity<FacturaProveedor>()
            .HasIndex(x => new { x.InquilinoId, x.UuidCfdi })
            .IsUnique()
            .HasFilter("[UuidCfdi] IS NOT NULL");
        // This index has no filter, so two supplier invoices in the same tenant with the same
        // IdempotencyKey value are always rejected, and a retried create fails instead of
        // duplicating the invoice.
        modelBuilder.Entity<FacturaProveedor>().HasIndex(x => new { x.InquilinoId, x.IdempotencyKey }).IsUnique();
        // The supplier is a Cliente row reached through ProveedorClienteId. A supplier that still
        // has invoices cannot be deleted.
        modelBuilder.Entity<FacturaProveedor>()
            .HasOne(x => x.Proveedor)
            .WithMany()
            .HasForeignKey(x => x.ProveedorClienteId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<FacturaProveedor>().Property(x => x.RowVersion).IsRowVersion();

        // Invoice lines are deleted with their invoice. Their optional links to an order and to a
        // receiving transaction do not cascade, so those rows cannot be deleted while a line
        // references them.
        modelBuilder.Entity<FacturaProveedorLinea>()
            .HasOne(x => x.FacturaProveedor)
            .WithMany(x => x.Lineas)
            .HasForeignKey(x => x.FacturaProveedorId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<FacturaProveedorLinea>()
            .HasOne(x => x.Orden)
            .WithMany()
            .HasForeignKey(x => x.OrdenId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<FacturaProveedorLinea>()
            .HasOne(x => x.TransaccionRecepcion)
            .WithMany()
            .HasForeignKey(x => x.TransaccionRecepcionId)
            .OnDelete(DeleteBehavior.NoAction);

        // The composite key makes FacturaProveedorOrden a many-to-many link in which each
        // invoice–order pair appears once. Deleting the invoice removes its links, but an order
        // that still has linked invoices cannot be deleted.
        modelBuilder.Entity<FacturaProveedorOrden>().HasKey(x => new { x.FacturaProveedorId, x.OrdenId });
        modelBuilder.Entity<FacturaProveedorOrden>()
            .HasOne(x => x.FacturaProveedor)
            .WithMany(x => x.Ordenes)
            .HasForeignKey(x => x.FacturaProveedorId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<FacturaProveedorOrden>()
            .HasOne(x => x.Orden)
            .WithMany(x => x.FacturasProveedor)
            .HasForeignKey(x => x.OrdenId)
            .OnDelete(DeleteBehavior.NoAction);

        // This link works the same way for receiving transactions: each invoice–receipt pair
        // appears once, links go with the invoice, and a linked transaction cannot be deleted.
        modelBuilder.Entity<FacturaProveedorRecepcion>().HasKey(x => new { x.FacturaProveedorId, x.TransaccionArticulosId });
        modelBuilder.Entity<FacturaProveedorRecepcion>()
            .HasOne(x => x.FacturaProveedor)
            .WithMany(x => x.Recepciones)
            .HasForeignKey(x => x.FacturaProveedorId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<FacturaProveedorRecepcion>()
            .HasOne(x => x.TransaccionArticulos)
            .WithMany(x => x.FacturasProveedor)
            .HasForeignKey(x => x.TransaccionArticulosId)
            .OnDelete(DeleteBehavior.NoAction);

        // The unique index and the one-to-one mapping together allow at most one reconciliation
        // per order within a tenant. Deleting the order deletes its reconciliation.
        modelBuilder.Entity<ConciliacionCompra>().HasIndex(x => new { x.InquilinoId, x.OrdenId }).IsUnique();
        modelBuilder.Entity<ConciliacionCompra>()
            .HasOne(x => x.Orden)
            .WithOne(x => x.ConciliacionCompra)
            .HasForeignKey<ConciliacionCompra>(x => x.OrdenId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ConciliacionCompra>().Property(x => x.RowVersion).IsRowVersion();
        // Within a reconciliation each Clave appears once, so recording a difference that already
        // exists has to update the existing row; inserting a second row with the same Clave fails.
        modelBuilder.Entity<DiferenciaConciliacionCompra>().HasIndex(x => new { x.ConciliacionCompraId, x.Clave }).IsUnique();
        modelBuilder.Entity<DiferenciaConciliacionCompra>()
            .HasOne(x => x.ConciliacionCompra)
            .WithMany(x => x.Diferencias)
            .HasForeignKey(x => x.ConciliacionCompraId)
            .OnDelete(DeleteBehavior.Cascade);
        // Purchase audit rows are only indexed, by tenant, order and date; no relationship is
        // configured for them here.
        modelBuilder.Entity<AuditoriaCompra>().HasIndex(x => new { x.InquilinoId, x.OrdenId, x.Fecha });

        // A supplier payment's IdempotencyKey is unique per tenant without a filter. Payments are
        // deleted together with the payable they belong to.
        modelBuilder.Entity<PagoProveedor>().HasIndex(x => new { x.InquilinoId, x.IdempotencyKey }).IsUnique();
        modelBuilder.Entity<PagoProveedor>()
            .HasOne(x => x.CuentaPorPagar)
            .WithMany(x => x.PagosProveedor)
            .HasForeignKey(x => x.CuentasPorPagarId)
            .OnDelete(DeleteBehavior.Cascade);

        // A supplier invoice can back at most one payable per tenant. Payables created without an
        // invoice are left out of this index, and the next index applies the same rule to
        // idempotency keys.
        modelBuilder.Entity<CuentasPorPagar>()
            .HasIndex(x => new { x.InquilinoId, x.FacturaProveedorId })
            .IsUnique()
            .HasFilter("[FacturaProveedorId] IS NOT NULL");
        modelBuilder.Entity<CuentasPorPagar>()
            .HasIndex(x => new { x.InquilinoId, x.IdempotencyKey })
            .IsUnique()
            .HasFilter("[IdempotencyKey] IS NOT NULL");
        // This is a one-to-one link from payable to invoice. Because it is NoAction, an invoice
        // that already has a payable cannot be deleted.
        modelBuilder.Entity<CuentasPorPagar>()
            .HasOne(x => x.FacturaProveedor)
            .WithOne(x => x.CuentaPorPagar)
            .HasForeignKey<CuentasPorPagar>(x => x.FacturaProveedorId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<CuentasPorPagar>().Property(x => x.RowVersion).IsRowVersion();

        // Each inventory transaction has at most one supplier-return metadata row, and that row is
        // deleted with the transaction.
        modelBuilder.Entity<DevolucionProveedorMetadata>().HasIndex(x => x.TransaccionArticulosId).IsUnique();
        modelBuilder.Entity<DevolucionProveedorMetadata>()
            .HasOne(x => x.TransaccionArticulos)
            .WithOne(x => x.DevolucionProveedorMetadata)
            .HasForeignKey<DevolucionProveedorMetadata>(x => x.TransaccionArticulosId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Pendiente>().HasIndex(x => x.OrdenId);
        // An invoice–order pair can be recorded only once. DetallePago rows are indexed by the
        // FacturaOrdenId they point to.
        modelBuilder.Entity<FacturaOrden>().HasIndex(x => new { x.FacturaId, x.OrdenId }).IsUnique();
        modelBuilder.Entity<FacturaOrden>().HasIndex(x => x.OrdenId);
        modelBuilder.Entity<DetallePago>().HasIndex(x => x.FacturaOrdenId);

        // ---- OCR de guias ----
        modelBuilder.Entity<ShippingLabelOcrJob>().Property(x => x.UserId).HasMaxLength(450).IsRequired();
        modelBuilder.Entity<ShippingLabelOcrJob>().Property(x => x.Stage).HasMaxLength(200);
        modelBuilder.Entity<ShippingLabelOcrJob>().Property(x => x.MediaType).HasMaxLength(100);
        modelBuilder.Entity<ShippingLabelOcrJob>().Property(x => x.ErrorMessage).HasMaxLength(2000);
        modelBuilder.Entity<ShippingLabelOcrJob>().Property(x => x.HangfireJobId).HasMaxLength(100);
        modelBuilder.Entity<ShippingLabelOcrJob>().HasIndex(x => new { x.UserId, x.InquilinoId, x.CreatedAtUtc });
        modelBuilder.Entity<ShippingLabelOcrJob>().HasIndex(x => new { x.Status, x.CreatedAtUtc });
        modelBuilder.Entity<ShippingLabelOcrJob>().Property(x => x.AssignedQueue).HasMaxLength(50);
        modelBuilder.Entity<ShippingLabelOcrJob>().Property(x => x.ProcessedBy).HasMaxLength(128);
        // OCR node text columns are capped. A longer value makes the SQL Server insert or update
        // fail with a truncation error rather than being cut silently.
        modelBuilder.Entity<OcrNode>().Property(x => x.MachineName).HasMaxLength(128);
        modelBuilder.Entity<OcrNode>().Property(x => x.QueueName).HasMaxLength(50);
        modelBuilder.Entity<OcrNode>().Property(x => x.Model).HasMaxLength(100);
        modelBuilder.Entity<OcrNode>().Property(x => x.OllamaVersion).HasMaxLength(100);
        modelBuilder.Entity<OcrNode>().Property(x => x.LastError).HasMaxLength(2000);

        // ---- Recepcion de documentos ----
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.UserId).HasMaxLength(450).IsRequired();
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.FileName).HasMaxLength(260).IsRequired();
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.ContentType).HasMaxLength(100);
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.Stage).HasMaxLength(200);
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.MerchantName).HasMaxLength(300);
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.IssuerRfc).HasMaxLength(20);
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.FiscalUuid).HasMaxLength(50);
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.DocumentNumber).HasMaxLength(100);
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.Currency).HasMaxLength(10);
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.SuggestedRoute).HasMaxLength(300);
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.SuggestedRouteLabel).HasMaxLength(150);
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.HangfireJobId).HasMaxLength(100);
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.ErrorMessage).HasMaxLength(2000);
        // HasPrecision(18, 2) gives the same decimal(18,2) column that HasColumnType sets
        // elsewhere.
        modelBuilder.Entity<DocumentIntakeRequest>().Property(x => x.Total).HasPrecision(18, 2);
        // The indexes mirror the OCR job ones: a user's requests within a tenant by creation time,
        // and requests by status and age.
        modelBuilder.Entity<DocumentIntakeRequest>().HasIndex(x => new { x.UserId, x.InquilinoId, x.CreatedAtUtc });
        modelBuilder.Entity<DocumentIntakeRequest>().HasIndex(x => new { x.Status, x.CreatedAtUtc });

        // ---- Cuentas bancarias ----
        modelBuilder.Entity<CuentasBancarias>().Property(x => x.RowVersion).IsRowVersion();
        // As with Tarea, EF leaves a zero enum value out of the INSERT, and the database default
        // stores the same zero.
        modelBuilder.Entity<CuentasBancarias>().Property(x => x.Estado).HasDefaultValue(default(EstadoCuentaBancaria));
        modelBuilder.Entity<CuentasBancarias>().Property(x => x.Proposito).HasDefaultValue(default(PropositoCuentaBancaria));
        modelBuilder.Entity<CuentasBancarias>().Property(x => x.MotivoCierre).HasMaxLength(500);
        // Only rows with EsPredeterminada = 1 enter this index, so a tenant can have one default
        // bank account per currency and any number of non-default ones. To move the default, the
        // old account's flag must be cleared by the time the new one is set; any statement that
        // leaves two flagged rows for a tenant and currency fails.
        modelBuilder.Entity<CuentasBancarias>()
            .HasIndex(x => new { x.InquilinoId, x.MonedaId })
            .IsUnique()
            .HasFilter("[EsPredeterminada] = 1");
        modelBuilder.Entity<CuentasBancarias>().HasIndex(x => new { x.InquilinoId, x.Estado });
        modelBuilder.Entity<CuentaBancariaBitacora>().HasIndex(x => new { x.InquilinoId, x.CuentasBancariasId, x.Fecha });
        modelBuilder.Entity<CuentaBancariaBitacora>().Property(x => x.EstadoAnterior).HasMaxLength(100);
        modelBuilder.Entity<CuentaBancariaBitacora>().Property(x => x.EstadoNuevo).HasMaxLength(100);
        modelBuilder.Entity<CuentaBancariaBitacora>().Property(x => x.Comentario).HasMaxLength(500);
        modelBuilder.Entity<CuentaBancariaBitacora>().Property(x => x.UsuarioId).HasMaxLength(450);
        // The account's change log belongs to the account and is deleted with it. UsuarioId uses
        // the Identity key length of 450.
        modelBuilder.Entity<CuentaBancariaBitacora>()
            .HasOne(x => x.CuentaBancaria)
            .WithMany(x => x.Bitacora)
            .HasForeignKey(x => x.CuentasBancariasId)
            .OnDelete(DeleteBehavior.Cascade);

        // ---- Conciliacion bancaria ----
        modelBuilder.Entity<MovimientoBancario>().HasIndex(x => new { x.InquilinoId, x.HashMovimiento }).IsUnique();
        modelBuilder.Entity<MovimientoBancario>().HasIndex(x => new { x.InquilinoId, x.Estado });
        modelBuilder.Entity<MovimientoBancario>().HasIndex(x => x.ImportacionEstadoCuentaId);
        modelBuilder.Entity<MovimientoBancario>().HasIndex(x => x.PagoId);
        // Bank movements are deleted together with the statement import that brought them in. The
        // links to a payment, a ledger account and a journal entry below do not cascade, so those
        // rows cannot be deleted while a movement references them.
        modelBuilder.Entity<MovimientoBancario>()
            .HasOne(x => x.Importacion)
            .WithMany(x => x.Movimientos)
            .HasForeignKey(x => x.ImportacionEstadoCuentaId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<MovimientoBancario>()
            .HasOne(x => x.Pago)
            .WithMany()
            .HasForeignKey(x => x.PagoId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<ImportacionEstadoCuenta>().HasIndex(x => new { x.InquilinoId, x.FechaImportacion });
        // Each counterpart account number maps to a single client per tenant; a second mapping of
        // the same number is rejected.
        modelBuilder.Entity<CuentaContraparteCliente>().HasIndex(x => new { x.InquilinoId, x.CuentaContraparte }).IsUnique();
        modelBuilder.Entity<CuentaContraparteCliente>()
            .HasOne(x => x.Cliente)
            .WithMany()
            .HasForeignKey(x => x.ClienteId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<MovimientoBancario>()
            .HasOne(x => x.CuentaContable)
            .WithMany()
            .HasForeignKey(x => x.CuentaContableId)
            .OnDelete(DeleteBehavior.NoAction);
        // Classification rules are indexed by tenant and Activa so that a tenant's active rules
        // can be selected; each rule points to a ledger account, which cannot be deleted while a
        // rule uses it.
        modelBuilder.Entity<ReglaClasificacionBancaria>().HasIndex(x => new { x.InquilinoId, x.Activa });
        modelBuilder.Entity<ReglaClasificacionBancaria>()
            .HasOne(x => x.CuentaContable)
            .WithMany()
            .HasForeignKey(x => x.CuentaContableId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<MovimientoBancario>()
            .HasOne(x => x.PolizaContable)
            .WithMany()
            .HasForeignKey(x => x.PolizaContableId)
            .OnDelete(DeleteBehavior.NoAction);

        // ---- Contabilidad ----
        modelBuilder.Entity<MovimientoPoliza>()
            .HasOne(x => x.Orden)
            .WithMany()
            .HasForeignKey(x => x.OrdenId)
            .OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<MovimientoPoliza>()
            .HasIndex(x => new { x.InquilinoId, x.OrdenId })
            .HasFilter("[OrdenId] IS NOT NULL");
        // Only journal lines with a PagoId enter this index, which serves lookups of the lines for
        // a payment within a tenant.
        modelBuilder.Entity<MovimientoPoliza>()
            .HasIndex(x => new { x.InquilinoId, x.PagoId })
            .HasFilter("[PagoId] IS NOT NULL");
        modelBuilder.Entity<MovimientoPoliza>().HasIndex(x => new { x.InquilinoId, x.CuentasContablesId });
        // Journal entries are looked up by tenant, source kind and source id, which ties an entry
        // back to the record that produced it.
        modelBuilder.Entity<PolizaContable>().HasIndex(x => new { x.InquilinoId, x.Origen, x.OrigenId });
        // Each Llave maps to one ledger account per tenant, and the key is capped at 64
        // characters. A ledger account that is still assigned cannot be deleted.
        modelBuilder.Entity<CuentaContableAsignacion>().HasIndex(x => new { x.InquilinoId, x.Llave }).IsUnique();
        modelBuilder.Entity<CuentaContableAsignacion>().Property(x => x.Llave).HasMaxLength(64);
        modelBuilder.Entity<CuentaContableAsignacion>()
            .HasOne(x => x.CuentasContables)
            .WithMany()
            .HasForeignKey(x => x.CuentasContablesId)
            .OnDelete(DeleteBehavior.NoAction);

        // The expense model is configured by its own helper at this point; anything it sets for
        // entities configured earlier in this method replaces those earlier settings.
        ConfiguracionModeloGastos.Configurar(modelBuilder);

        // ---- Pendientes y servicios recurrentes ----
        modelBuilder.Entity<Pendiente>().HasIndex(x => new { x.InquilinoId, x.Estado });
        modelBuilder.Entity<Pendiente>()
            .HasOne(x => x.Empleado)
            .WithMany()
            .HasForeignKey(x => x.EmpleadoId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<Pendiente>()
            .HasOne(x => x.ServicioRecurrente)
            .WithMany()
            .HasForeignKey(x => x.ServicioRecurrenteId)
            .OnDelete(DeleteBehavior.NoAction);
        // A recurring service can have only one Pendiente per year and month. A row with a null in
        // any of the three columns is left out, so manual pendientes are unlimited. For example, a
        // second row with ServicioRecurrenteId 7, the same PeriodoAnio and PeriodoMes 3 is
        // rejected.
        modelBuilder.Entity<Pendiente>()
            .HasIndex(x => new { x.ServicioRecurrenteId, x.PeriodoAnio, x.PeriodoMes })
            .IsUnique()
            .HasFilter("[ServicioRecurrenteId] IS NOT NULL AND [PeriodoAnio] IS NOT NULL AND [PeriodoMes] IS NOT NULL");
        modelBuilder.Entity<ServicioRecurrente>().HasIndex(x => new { x.InquilinoId, x.Activo });
        modelBuilder.Entity<ServicioRecurrente>()
            .HasOne(x => x.Empleado)
            .WithMany()
            .HasForeignKey(x => x.EmpleadoId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<ServicioRecurrente>().Property(x => x.MontoEstimado).HasColumnType("decimal(18,2)");
        // Payments follow the same rule without a filter: one ServicioPago per service, year and
        // month, deleted with its service.
        modelBuilder.Entity<ServicioPago>().HasIndex(x => new { x.ServicioRecurrenteId, x.Anio, x.Mes }).IsUnique();
        modelBuilder.Entity<ServicioPago>()
            .HasOne(x => x.ServicioRecurrente)
            .WithMany(x => x.Pagos)
            .HasForeignKey(x => x.ServicioRecurrenteId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ServicioPago>().Property(x => x.Monto).HasColumnType("decimal(18,2)");

        // ---- Inventario ----
        modelBuilder.Entity<StockProducto>().HasIndex(x => new { x.ProductoId, x.ContenedorId }).IsUnique();
        modelBuilder.Entity<StockProducto>().HasIndex(x => x.InquilinoId);
        // A lot or serial code is unique per product and Tipo, and StockLote keeps one quantity
        // row per lot per container.
        modelBuilder.Entity<LoteSerial>().HasIndex(x => new { x.ProductoId, x.Tipo, x.Codigo }).IsUnique();
        modelBuilder.Entity<LoteSerial>().HasIndex(x => x.InquilinoId);
        modelBuilder.Entity<StockLote>().HasIndex(x => new { x.LoteSerialId, x.ContenedorId }).IsUnique();
        // Each inventory transaction has at most one receiving metadata row.
        modelBuilder.Entity<RecepcionMetadata>().HasIndex(x => x.TransaccionArticulosId).IsUnique();
        modelBuilder.Entity<TransaccionArticulos>().HasIndex(x => new { x.InquilinoId, x.Folio });
        modelBuilder.Entity<TransaccionArticulos>().HasIndex(x => new { x.InquilinoId, x.Fecha });
        // When an IdempotencyKey is present it is unique per tenant; transactions without one are
        // left out of the index.
        modelBuilder.Entity<TransaccionArticulos>()
            .HasIndex(x => new { x.InquilinoId, x.IdempotencyKey })
            .IsUnique()
            .HasFilter("[IdempotencyKey] IS NOT NULL");
        modelBuilder.Entity<TransaccionArticulos>()
            .HasIndex(x => x.EnvioOrdenId)
            .HasFilter("[EnvioOrdenId] IS NOT NULL");
        // Deleting a shipment, including through the cascade from its order, leaves its inventory
        // transactions in place and sets their EnvioOrdenId to null.
        modelBuilder.Entity<TransaccionArticulos>()
            .HasOne(x => x.EnvioOrden)
            .WithMany()
            .HasForeignKey(x => x.EnvioOrdenId)
            .OnDelete(DeleteBehavior.SetNull);
        // Import receipts are indexed within a tenant by folio, tracking number and state; none of
        // these indexes is unique.
        modelBuilder.Entity<ReciboImportacion>().HasIndex(x => new { x.InquilinoId, x.Folio });
        modelBuilder.Entity<ReciboImportacion>().HasIndex(x => new { x.InquilinoId, x.NumeroGuia });
        modelBuilder.Entity<ReciboImportacion>().HasIndex(x => new { x.InquilinoId, x.Estado });
        // Photos point to a package without a navigation back to it, and because this is NoAction
        // a package that still has photos cannot be deleted.
        modelBuilder.Entity<ReciboImportacionFoto>()
            .HasOne<ReciboImportacionPaquete>()
            .WithMany(p => p.Fotos)
            .HasForeignKey(x => x.ReciboImportacionPaqueteId)
            .OnDelete(DeleteBehavior.NoAction);

        // ---- Roles sembrados ----
        var rolAdmin = new IdentityRole
        {
            Id = "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
            Name = "admin",
            NormalizedName = "admin",
            ConcurrencyStamp = "6bc90c26-da36-4934-9831-12e8be332725"
        };
        modelBuilder.Entity<IdentityRole>().HasData(rolAdmin);

        var rolCliente = new IdentityRole
        {
            Id = "b7c1f2d4-6a90-4f3e-9c58-1d0e6a2b74c3",
            Name = "cliente",
            NormalizedName = "CLIENTE",
            ConcurrencyStamp = "0d4a9f61-3c27-4c8b-9a15-7e2f5b8d0a46"
        };
        modelBuilder.Entity<IdentityRole>().HasData(rolCliente);

        // The three restaurant roles are seeded in one HasData call; their ids and stamps are
        // fixed for the same reason.
        modelBuilder.Entity<IdentityRole>().HasData(
            new IdentityRole
            {
                Id = "d4a63971-b413-43b8-b44d-332a050e2401",
                Name = "restaurante_mesero",
                NormalizedName = "RESTAURANTE_MESERO",
                ConcurrencyStamp = "restaurante-mesero-v1"
            },
            new IdentityRole
            {
                Id = "d4a63971-b413-43b8-b44d-332a050e2402",
                Name = "restaurante_cocina",
                NormalizedName = "RESTAURANTE_COCINA",
                ConcurrencyStamp = "restaurante-cocina-v1"
            },
            new IdentityRole
            {
                Id = "d4a63971-b413-43b8-b44d-332a050e2403",
                Name = "restaurante_caja",
                NormalizedName = "RESTAURANTE_CAJA",
                ConcurrencyStamp = "restaurante-caja-v1"
            });

        // ---- Documentos ----
        modelBuilder.Entity<InquilinoAsset>().HasIndex(x => new { x.InquilinoId, x.Tipo }).IsUnique();
        modelBuilder.Entity<ClienteDocumento>().HasIndex(x => new { x.InquilinoId, x.ClienteId, x.Tipo }).IsUnique();
        // Client and employee documents are deleted together with their owner.
        modelBuilder.Entity<ClienteDocumento>()
            .HasOne(x => x.Cliente)
            .WithMany()
            .HasForeignKey(x => x.ClienteId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<EmpleadoDocumento>().HasIndex(x => new { x.InquilinoId, x.EmpleadoId, x.Tipo });
        modelBuilder.Entity<EmpleadoDocumento>()
            .HasOne(x => x.Empleado)
            .WithMany()
            .HasForeignKey(x => x.EmpleadoId)
            .OnDelete(DeleteBehavior.Cascade);

        // ---- CFDI ----
        modelBuilder.Entity<CFDIPagoRelacion>().HasIndex(x => x.PagoComprobanteId);
        modelBuilder.Entity<CFDIPagoRelacion>().HasIndex(x => x.FacturaUUID);
        modelBuilder.Entity<CFDIPagoRelacion>().HasIndex(x => new { x.PagoComprobanteId, x.FacturaUUID, x.NumParcialidad }).IsUnique();
        modelBuilder.Entity<CFDIMaintenanceRun>().HasIndex(x => new { x.Kind, x.StartedAt });
        // These single-column indexes serve filtering by issue date, voucher type, issuer and
        // receiver RFC, and by substitution links in either direction.
        modelBuilder.Entity<CFDImetadata>().HasIndex(x => x.FechaEmision);
        modelBuilder.Entity<CFDImetadata>().HasIndex(x => x.TipoDeComprobante);
        modelBuilder.Entity<CFDImetadata>().HasIndex(x => x.RFCEmisor);
        modelBuilder.Entity<CFDImetadata>().HasIndex(x => x.RFCReceptor);
        modelBuilder.Entity<CFDImetadata>().HasIndex(x => x.SustituyeComprobanteId);
        modelBuilder.Entity<CFDImetadata>().HasIndex(x => x.SustituidoPorComprobanteId);
        // The Dim text columns that have a source in the row are its values as text, computed by the
        // database for every row (the listing's search reads them); the others stay plain columns.
        modelBuilder.Entity<CFDImetadata>().Property(x => x.DimSerie).HasComputedColumnSql("[Serie]");
        modelBuilder.Entity<CFDImetadata>().Property(x => x.DimFolio).HasComputedColumnSql("[Folio]");
        modelBuilder.Entity<CFDImetadata>().Property(x => x.DimTipoDeComprobante).HasComputedColumnSql("[TipoDeComprobante]");
        modelBuilder.Entity<CFDImetadata>().Property(x => x.DimFormaPago).HasComputedColumnSql("[FormaPago]");
        modelBuilder.Entity<CFDImetadata>().Property(x => x.DimMetodoPago).HasComputedColumnSql("[MetodoPago]");
        modelBuilder.Entity<CFDImetadata>().Property(x => x.DimMoneda).HasComputedColumnSql("[Moneda]");
        modelBuilder.Entity<CFDImetadata>().Property(x => x.DimTotal).HasComputedColumnSql("CONVERT(nvarchar(40), [Total])");
        modelBuilder.Entity<CFDImetadata>().Property(x => x.DimFechaEmision).HasComputedColumnSql("CONVERT(nvarchar(30), [FechaEmision], 126)");
        modelBuilder.Entity<CFDImetadata>().Property(x => x.Emisor_DimNombre).HasComputedColumnSql("[Emisor_Nombre]");
        modelBuilder.Entity<CFDImetadata>().Property(x => x.Receptor_DimNombre).HasComputedColumnSql("[Receptor_Nombre]");

        // The list of strings is stored as one JSON array in an nvarchar(max) column, using
        // default serializer options. A stored JSON null reads back as an empty list instead of
        // null. No value comparer is set, so change tracking compares the list reference, and
        // assigning a new list is what marks the column as changed.
        modelBuilder.Entity<SolicitudFactura>()
            .Property(x => x.Logs)
            .HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null),
                v => JsonSerializer.Deserialize<List<string>>(v, (JsonSerializerOptions)null) ?? new List<string>())
            .HasColumnType("nvarchar(max)");
        // UsoCfdi is capped at three characters.
        modelBuilder.Entity<SolicitudFactura>().Property(x => x.UsoCfdi).HasMaxLength(3);

        // A Cliente saved with the zero ModalidadFacturacion value gets the same zero from the
        // database default.
        modelBuilder.Entity<Cliente>().Property(x => x.ModalidadFacturacion).HasDefaultValue(default(ModalidadFacturacionCliente));

        // ---- Ordenes de trabajo y WhatsApp ----
        modelBuilder.Entity<OrdenTrabajo>()
            .HasOne(x => x.Cliente)
            .WithMany()
            .HasForeignKey(x => x.ClienteId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<OrdenTrabajo>()
            .HasOne<ApplicationUser>()
            .WithMany()
            .HasForeignKey(x => x.AsignadoUserId)
            .OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<OrdenTrabajo>().HasIndex(x => new { x.InquilinoId, x.Folio });
        // Interactions belong to their work order and are deleted with it; they are indexed by
        // work order and date for timelines.
        modelBuilder.Entity<OrdenTrabajoInteraccion>()
            .HasOne(x => x.OrdenTrabajo)
            .WithMany(x => x.Interacciones)
            .HasForeignKey(x => x.OrdenTrabajoId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<OrdenTrabajoInteraccion>().HasIndex(x => new { x.OrdenTrabajoId, x.Fecha });
        // This index keeps an external message from being stored twice for the same source tenant
        // and WhatsApp instance. A row missing any of the three values is left out of the index.
        modelBuilder.Entity<OrdenTrabajoInteraccion>()
            .HasIndex(x => new { x.OrigenInquilinoId, x.WhatsAppInstancia, x.MensajeExternoId })
            .IsUnique()
            .HasFilter("[OrigenInquilinoId] IS NOT NULL AND [WhatsAppInstancia] IS NOT NULL AND [MensajeExternoId] IS NOT NULL");
        // This index serves queries that filter interactions by attachment state and by the two
        // download timestamps.
        modelBuilder.Entity<OrdenTrabajoInteraccion>().HasIndex(x => new { x.EstadoAdjunto, x.DescargaSiguienteUtc, x.DescargaReservaUtc });
        // Each tenant, instance and chat maps to one conversation. Restrict means a work order
        // still referenced by a conversation cannot be deleted.
        modelBuilder.Entity<WhatsAppConversacion>().HasIndex(x => new { x.InquilinoId, x.Instancia, x.ChatId }).IsUnique();
        modelBuilder.Entity<WhatsAppConversacion>()
            .HasOne<OrdenTrabajo>()
            .WithMany()
            .HasForeignKey(x => x.OrdenTrabajoId)
            .OnDelete(DeleteBehavior.Restrict);

        // ---- Embarques ----
        modelBuilder.Entity<EmbarqueRegistro>().HasIndex(x => new { x.InquilinoId, x.OperacionId }).IsUnique();
        modelBuilder.Entity<EmbarqueRegistro>().HasIndex(x => new { x.InquilinoId, x.Paqueteria, x.CodigoRastreo });
        // All embarque links use Restrict, so an analysis, shipment record or interaction that is
        // still referenced cannot be deleted.
        modelBuilder.Entity<EmbarqueRegistro>()
            .HasOne<EmbarqueAnalisis>()
            .WithMany()
            .HasForeignKey(x => x.AnalisisId)
            .OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<EmbarqueVinculo>()
            .HasOne<EmbarqueRegistro>()
            .WithMany()
            .HasForeignKey(x => x.EmbarqueId)
            .OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<EmbarqueVinculo>()
            .HasOne<OrdenTrabajoInteraccion>()
            .WithMany()
            .HasForeignKey(x => x.InteraccionId)
            .OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<EmbarqueAuditoria>()
            .HasOne<EmbarqueRegistro>()
            .WithMany()
            .HasForeignKey(x => x.EmbarqueId)
            .OnDelete(DeleteBehavior.Restrict);

        // decimal(9,6) keeps three integer digits and six decimals, which covers ±180 degrees; six
        // decimal places resolve to roughly a tenth of a metre.
        modelBuilder.Entity<Direccion>().Property(x => x.Latitud).HasColumnType("decimal(9,6)");
        modelBuilder.Entity<Direccion>().Property(x => x.Longitud).HasColumnType("decimal(9,6)");

        // ---- Herramientas y entregas ----
        modelBuilder.Entity<Herramienta>().HasIndex(x => new { x.InquilinoId, x.Estado });
        modelBuilder.Entity<Herramienta>()
            .HasOne(x => x.OrdenCompra)
            .WithMany()
            .HasForeignKey(x => x.OrdenCompraId)
            .OnDelete(DeleteBehavior.NoAction);
        // Movements are deleted with their tool. The delivery and employee links below do not
        // cascade, so those rows cannot be deleted while a movement points at them.
        modelBuilder.Entity<HerramientaMovimiento>()
            .HasOne(x => x.Herramienta)
            .WithMany(x => x.Movimientos)
            .HasForeignKey(x => x.HerramientaId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<HerramientaMovimiento>()
            .HasOne(x => x.Entrega)
            .WithMany()
            .HasForeignKey(x => x.EntregaId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<HerramientaMovimiento>()
            .HasOne(x => x.Empleado)
            .WithMany()
            .HasForeignKey(x => x.EmpleadoId)
            .OnDelete(DeleteBehavior.NoAction);
        // This index serves lookups of a tool's movements by return date.
        modelBuilder.Entity<HerramientaMovimiento>().HasIndex(x => new { x.HerramientaId, x.FechaRetorno });
        modelBuilder.Entity<TransaccionArticulos>()
            .HasOne(x => x.Entrega)
            .WithMany()
            .HasForeignKey(x => x.EntregaId)
            .OnDelete(DeleteBehavior.NoAction);
        // Deliveries refer to a project without cascading, and inventory transactions refer to a
        // delivery the same way, so neither a project nor a delivery can be deleted while still
        // referenced.
        modelBuilder.Entity<Entrega>()
            .HasOne(x => x.Proyecto)
            .WithMany()
            .HasForeignKey(x => x.ProyectoId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<Entrega>().HasIndex(x => new { x.InquilinoId, x.ProyectoId });

        // ---- Caja chica ----
        modelBuilder.Entity<CentroCostos>().HasIndex(x => new { x.InquilinoId, x.Nombre }).IsUnique();
        modelBuilder.Entity<CajaChicaMovimiento>().HasIndex(x => new { x.InquilinoId, x.FechaPago });
        modelBuilder.Entity<CajaChicaMovimiento>().HasIndex(x => new { x.InquilinoId, x.CentroCostosId });
        modelBuilder.Entity<CajaChicaMovimiento>()
            .HasOne(x => x.CentroCostos)
            .WithMany()
            .HasForeignKey(x => x.CentroCostosId)
            .OnDelete(DeleteBehavior.NoAction);
        // Petty-cash amounts keep four decimal places, unlike the two-place money columns used
        // elsewhere.
        modelBuilder.Entity<CajaChicaMovimiento>().Property(x => x.Monto).HasColumnType("decimal(18,4)");
        modelBuilder.Entity<GuiaFlete>().HasIndex(x => new { x.InquilinoId, x.NumeroGuia });
        modelBuilder.Entity<GuiaFlete>().HasIndex(x => new { x.InquilinoId, x.Pagada });
        // A freight guide can reference a supplier and a petty-cash movement, and neither can be
        // deleted while a guide points at it. Indexes cover tracking number and paid status per
        // tenant.
        modelBuilder.Entity<GuiaFlete>()
            .HasOne(x => x.Proveedor)
            .WithMany()
            .HasForeignKey(x => x.ProveedorClienteId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<GuiaFlete>()
            .HasOne(x => x.CajaChicaMovimiento)
            .WithMany()
            .HasForeignKey(x => x.CajaChicaMovimientoId)
            .OnDelete(DeleteBehavior.NoAction);
        // MontoUsd keeps two decimals, while the exchange rate and the MXN conversion, shipping
        // and total columns keep four.
        modelBuilder.Entity<GuiaFlete>().Property(x => x.MontoUsd).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<GuiaFlete>().Property(x => x.TipoCambio).HasColumnType("decimal(18,4)");
        modelBuilder.Entity<GuiaFlete>().Property(x => x.ConversionMxn).HasColumnType("decimal(18,4)");
        modelBuilder.Entity<GuiaFlete>().Property(x => x.EnvioPaqueteriaMxn).HasColumnType("decimal(18,4)");
        modelBuilder.Entity<GuiaFlete>().Property(x => x.TotalMxn).HasColumnType("decimal(18,4)");

        // ---- SUA / nomina ----
        modelBuilder.Entity<RegistroPatronal>().HasIndex(x => new { x.InquilinoId, x.Registro }).IsUnique();
        modelBuilder.Entity<RegistroPatronal>().Property(x => x.PrimaRiesgoTrabajo).HasColumnType("decimal(9,6)");
        // Premiums are indexed by registration and Anio but not unique, so more than one row per
        // year is allowed. They are deleted with their registration.
        modelBuilder.Entity<PrimaRiesgoTrabajo>().HasIndex(x => new { x.RegistroPatronalId, x.Anio });
        modelBuilder.Entity<PrimaRiesgoTrabajo>().Property(x => x.Prima).HasColumnType("decimal(9,6)");
        modelBuilder.Entity<PrimaRiesgoTrabajo>()
            .HasOne(x => x.RegistroPatronal)
            .WithMany(x => x.PrimasRiesgoTrabajo)
            .HasForeignKey(x => x.RegistroPatronalId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<MovimientoAfiliatorio>().HasIndex(x => new { x.InquilinoId, x.EmpleadoId, x.Fecha });
        modelBuilder.Entity<MovimientoAfiliatorio>().HasIndex(x => new { x.RegistroPatronalId, x.Fecha });
        modelBuilder.Entity<MovimientoAfiliatorio>().Property(x => x.SalarioDiarioIntegrado).HasColumnType("decimal(18,2)");
        // A SUA period is unique per tenant, registration, Clave and Tipo, and a registration that
        // has periods cannot be deleted.
        modelBuilder.Entity<PeriodoSua>().HasIndex(x => new { x.InquilinoId, x.RegistroPatronalId, x.Clave, x.Tipo }).IsUnique();
        modelBuilder.Entity<PeriodoSua>()
            .HasOne(x => x.RegistroPatronal)
            .WithMany()
            .HasForeignKey(x => x.RegistroPatronalId)
            .OnDelete(DeleteBehavior.NoAction);
        modelBuilder.Entity<PeriodoSua>().Property(x => x.ValorUma).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<PeriodoSua>().Property(x => x.SalarioMinimo).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<PeriodoSua>().Property(x => x.TotalPatron).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<PeriodoSua>().Property(x => x.TotalObrero).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<PeriodoSua>().Property(x => x.TotalRecargos).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<PeriodoSua>().Property(x => x.TotalActualizacion).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<PeriodoSua>().Property(x => x.Total).HasColumnType("decimal(18,2)");
        // Employee IMSS contributions are deleted together with their SUA period.
        modelBuilder.Entity<CuotaImssEmpleado>().HasIndex(x => new { x.PeriodoSuaId, x.EmpleadoId });
        modelBuilder.Entity<CuotaImssEmpleado>().HasIndex(x => new { x.InquilinoId, x.EmpleadoId });
        modelBuilder.Entity<CuotaImssEmpleado>()
            .HasOne(x => x.PeriodoSua)
            .WithMany(x => x.Cuotas)
            .HasForeignKey(x => x.PeriodoSuaId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<CuotaImssEmpleado>().Property(x => x.SalarioDiarioIntegrado).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<CuotaImssEmpleado>().Property(x => x.TasaCesantiaVejezPatron).HasColumnType("decimal(9,6)");
        modelBuilder.Entity<ValorUma>().Property(x => x.Valor).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<SalarioMinimoVigente>().Property(x => x.ZonaGeneral).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<SalarioMinimoVigente>().Property(x => x.ZonaFrontera).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<ValorInfonavit>().Property(x => x.Valor).HasColumnType("decimal(18,2)");
        // The tariff tables are indexed by Anio; the UMA bounds keep six decimals and the employer
        // percentage is decimal(9,6).
        modelBuilder.Entity<TarifaCesantiaVejez>().HasIndex(x => x.Anio);
        modelBuilder.Entity<TarifaCesantiaVejez>().Property(x => x.LimiteInferiorUma).HasColumnType("decimal(18,6)");
        modelBuilder.Entity<TarifaCesantiaVejez>().Property(x => x.LimiteSuperiorUma).HasColumnType("decimal(18,6)");
        modelBuilder.Entity<TarifaCesantiaVejez>().Property(x => x.PorcentajePatron).HasColumnType("decimal(9,6)");
        modelBuilder.Entity<TarifaIsr>().HasIndex(x => x.Anio);
        modelBuilder.Entity<TarifaIsr>().Property(x => x.LimiteInferior).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<TarifaIsr>().Property(x => x.LimiteSuperior).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<TarifaIsr>().Property(x => x.CuotaFija).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<TarifaIsr>().Property(x => x.PorcentajeExcedente).HasColumnType("decimal(9,4)");
        modelBuilder.Entity<SubsidioEmpleoVigente>().Property(x => x.MontoMensual).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<SubsidioEmpleoVigente>().Property(x => x.PorcentajeUma).HasColumnType("decimal(9,4)");
        modelBuilder.Entity<SubsidioEmpleoVigente>().Property(x => x.LimiteIngresoMensual).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<PercepcionFijaEmpleado>().HasIndex(x => new { x.InquilinoId, x.EmpleadoId });
        modelBuilder.Entity<PercepcionFijaEmpleado>().Property(x => x.ImportePorDia).HasColumnType("decimal(18,4)");
        modelBuilder.Entity<ReciboNominaTimbrado>().HasIndex(x => new { x.InquilinoId, x.RegistroPatronal });
        modelBuilder.Entity<ReciboNominaTimbrado>().HasIndex(x => new { x.InquilinoId, x.NumSeguridadSocial });
        // A stamped UUID is unique per tenant, and receipts not yet stamped are left out of the
        // index.
        modelBuilder.Entity<ReciboNominaTimbrado>()
            .HasIndex(x => new { x.InquilinoId, x.Uuid })
            .IsUnique()
            .HasFilter("[Uuid] IS NOT NULL");
        // An employee can have only one real receipt per pay-period start, end and payroll type.
        // Test receipts (EsPrueba = 1) and receipts without an employee are left out, so repeated
        // test stamping of the same period is accepted.
        modelBuilder.Entity<ReciboNominaTimbrado>()
            .HasIndex(x => new { x.InquilinoId, x.EmpleadoId, x.FechaInicialPago, x.FechaFinalPago, x.TipoNomina })
            .IsUnique()
            .HasFilter("[EmpleadoId] IS NOT NULL AND [EsPrueba] = 0");
        modelBuilder.Entity<ReciboNominaTimbrado>().Property(x => x.TotalPercepciones).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<ReciboNominaTimbrado>().Property(x => x.TotalDeducciones).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<ReciboNominaTimbrado>().Property(x => x.Total).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<IncidenciaNomina>().HasIndex(x => new { x.InquilinoId, x.EmpleadoId, x.FechaInicio, x.FechaFin });
        modelBuilder.Entity<IncidenciaNomina>().Property(x => x.ImportePagadoPatron).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<IncidenciaNomina>().Property(x => x.PrimaVacacionalPorcentaje).HasColumnType("decimal(9,4)");
        modelBuilder.Entity<IncidenciaNomina>().Property(x => x.ExencionAplicada).HasColumnType("decimal(18,2)");
        // Each employee has at most one payroll configuration row per tenant.
        modelBuilder.Entity<ConfiguracionNominaEmpleado>().HasIndex(x => new { x.InquilinoId, x.EmpleadoId }).IsUnique();
        modelBuilder.Entity<ConfiguracionNominaEmpleado>().Property(x => x.SalarioBaseCotApor).HasColumnType("decimal(18,2)");
        modelBuilder.Entity<ConfiguracionNominaEmpleado>().Property(x => x.SalarioDiarioIntegrado).HasColumnType("decimal(18,2)");

        // ---- Auditoria ----
        modelBuilder.Entity<RegistroAuditoria>().HasIndex(x => x.FechaHora);
        modelBuilder.Entity<RegistroAuditoria>().HasIndex(x => new { x.InquilinoId, x.FechaHora });
        modelBuilder.Entity<RegistroAuditoria>().Property(x => x.MetodoHttp).HasMaxLength(16);
        modelBuilder.Entity<RegistroAuditoria>().Property(x => x.Ruta).HasMaxLength(1024);
        modelBuilder.Entity<RegistroAuditoria>().Property(x => x.TraceId).HasMaxLength(128);

        // This adds the Identity tables and keys for users, roles, claims, logins and tokens,
        // including the IdentityRole entity that the seed data above attaches to.
        base.OnModelCreating(modelBuilder);
    }
}
