/*
 * Recalculates the reconciliation of one supplier order. Inside a serializable transaction run by
 * TransaccionResiliente, it loads the tracked order and builds its comparison detail. It detects
 * differences using the tenant's tolerances and syncs the stored difference rows by key. It then
 * derives the financial status, queues an audit entry, saves and commits. After the transaction it
 * can clear the change tracker and return a freshly read detail. Small helpers resolve the
 * session's tenant, normalize identifiers and derive deterministic idempotency keys.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class ConciliacionComprasController : ControllerBase
{
    /// <summary>
    /// Returns NotFound when the order is missing for this tenant. Otherwise it returns a DTO
    /// holding only OrdenId when devolverDetalle is false, or the full rebuilt detail. The Error
    /// member of sesion is not checked here.
    /// </summary>
    private async Task<ActionResult<ConciliacionCompraDetalleDTO>> RecalcularInterno(
        Guid ordenId,
        (Guid InquilinoId, string UsuarioId, string Error) sesion,
        bool devolverDetalle)
    {
        var resultado = await Helpers.TransaccionResiliente.EjecutarAsync<ActionResult<ConciliacionCompraDetalleDTO>>(
            context,
            System.Data.IsolationLevel.Serializable,
            async tx =>
            {
                // Loaded with tracking so that the status assigned to orden later is written by
                // SaveChangesAsync.
                var orden = await CargarOrdenCompra(ordenId, sesion.InquilinoId, true);
                if (orden == null)
                    return NotFound();

                var detalle = await ConstruirDetalle(orden, sesion.InquilinoId);
                var config = await ObtenerConfiguracionEntidad(sesion.InquilinoId);
                // The identity lambda relies on each LineaComparacionCompraDTO being convertible
                // to LineaComparacionCompra.
                var calculadas = MotorConciliacionCompra.Detectar(
                    detalle.Lineas.Select<LineaComparacionCompraDTO, LineaComparacionCompra>(x => x),
                    config.ToleranciaCantidad,
                    config.ToleranciaMonto);

                var conciliacion = await context.ConciliacionesCompra
                    .Include(x => x.Diferencias)
                    .FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.InquilinoId);
                // The first recalculation creates the reconciliation row, and later ones reuse it,
                // matched by order and tenant.
                if (conciliacion == null)
                {
                    conciliacion = new ConciliacionCompra
                    {
                        ConciliacionCompraId = Guid.NewGuid(),
                        InquilinoId = sesion.InquilinoId,
                        OrdenId = ordenId
                    };

                    context.ConciliacionesCompra.Add(conciliacion);
                }

                conciliacion.ToleranciaCantidad = config.ToleranciaCantidad;
                conciliacion.ToleranciaMonto = config.ToleranciaMonto;
                conciliacion.FechaCalculo = DateTime.Now;

                // Deletes stored differences whose key was not recomputed, but keeps keys starting
                // with "manual:". A null key counts as not manual. Example: stored {a, b,
                // manual:x} and computed {a, c} removes b, updates a, adds c and keeps manual:x.
                var clavesVigentes = calculadas.Select(x => x.Clave).ToHashSet();
                foreach (var stale in conciliacion.Diferencias
                             .Where(x => !(x.Clave?.StartsWith("manual:") ?? false) && !clavesVigentes.Contains(x.Clave))
                             .ToList())
                    context.DiferenciasConciliacionCompra.Remove(stale);

                foreach (var calculada in calculadas)
                {
                    // Matching by Clave keeps an existing row's Estado, so a prior decision
                    // survives a recalculation while its quantities and amounts are overwritten.
                    // Only new rows start as Pendiente.
                    var existente = conciliacion.Diferencias.FirstOrDefault(x => x.Clave == calculada.Clave);
                    if (existente == null)
                    {
                        existente = new DiferenciaConciliacionCompra
                        {
                            DiferenciaConciliacionCompraId = Guid.NewGuid(),
                            InquilinoId = sesion.InquilinoId,
                            Clave = calculada.Clave,
                            Estado = EstadoDecisionDiferencia.Pendiente
                        };
                        conciliacion.Diferencias.Add(existente);
                        // Added explicitly: with its key already set, a row only reached through a
                        // tracked conciliation would be taken as existing and updated.
                        context.DiferenciasConciliacionCompra.Add(existente);
                    }

                    existente.ProductoId = calculada.ProductoId;
                    existente.Tipo = calculada.Tipo;
                    existente.Descripcion = calculada.Descripcion;
                    existente.CantidadEsperada = calculada.CantidadEsperada;
                    existente.CantidadReal = calculada.CantidadReal;
                    existente.MontoEsperado = calculada.MontoEsperado;
                    existente.MontoReal = calculada.MontoReal;
                }

                var anterior = orden.EstadoFinancieroCompra;
                // Also true when the order has no lines, because All on an empty sequence is true.
                bool receptionPresent = detalle.Recepciones.Count > 0 ||
                    detalle.Lineas.All(x => x.CantidadOrdenada == 0);
                // Removed rows stay in the Diferencias collection until saving, so they are
                // filtered by entry state. Every remaining row counts toward hayPendientes
                // whatever its Estado, manual ones included.
                var estadosAbiertos = conciliacion.Diferencias.Where(x => context.Entry(x).State != EntityState.Deleted).ToList();
                bool hayPendientes = estadosAbiertos.Count > 0;
                bool aprobacionVigente = conciliacion.FechaAprobacion != null &&
                    MotorConciliacionCompra.PuedeAprobar(estadosAbiertos.Select(x => x.Estado));

                // Example: receptions present, one invoice, two open differences and no valid
                // approval gives ConDiferencias. The same case with a valid approval gives
                // Conciliada.
                var estadoFinanciero = !receptionPresent
                    ? EstadoFinancieroCompra.PendienteRecepcion
                    : detalle.Facturas.Count == 0
                        ? EstadoFinancieroCompra.PendienteFactura
                        : hayPendientes && !aprobacionVigente
                            ? EstadoFinancieroCompra.ConDiferencias
                            : EstadoFinancieroCompra.ListaParaPagar;

                // An approval is dropped as soon as the current difference states no longer pass
                // PuedeAprobar. This runs before the Cerrada/Cancelada check, so closed or
                // cancelled orders lose it too.
                if (conciliacion.FechaAprobacion != null && !aprobacionVigente)
                {
                    conciliacion.FechaAprobacion = null;
                    conciliacion.AprobadaPorId = null;
                    conciliacion.ComentarioAprobacion = null;
                }

                // Closed and cancelled orders keep their status, although their differences are
                // still refreshed.
                if (anterior is EstadoFinancieroCompra.Pagada or EstadoFinancieroCompra.Cancelada)
                    estadoFinanciero = anterior;

                conciliacion.Estado = estadoFinanciero;
                orden.EstadoFinancieroCompra = estadoFinanciero;
                // The audit entry is written even when the status did not change.
                AgregarAuditoria(sesion, ordenId, TipoAccionAuditoriaCompra.ConciliacionCalculada, anterior.ToString(), estadoFinanciero.ToString(),
                    $"Conciliación recalculada con tolerancias cantidad {config.ToleranciaCantidad:0.####} y monto {config.ToleranciaMonto:0.####}.");

                await context.SaveChangesAsync();
                await tx.CommitAsync();
                return new ConciliacionCompraDetalleDTO { OrdenId = ordenId };
            },
            true);

        // A non-null Result means the lambda returned an ActionResult such as NotFound rather than
        // a value, so it is passed through unchanged.
        if (resultado.Result != null)
            return resultado;

        if (!devolverDetalle)
            return resultado;

        // Clearing the tracker keeps the reload from reusing entities tracked during the
        // transaction.
        context.ChangeTracker.Clear();
        var ordenDetalle = await CargarOrdenCompra(ordenId, sesion.InquilinoId, tracking: false);
        return await ConstruirDetalle(ordenDetalle, sesion.InquilinoId);
    }

    /// <summary>
    /// Only orders whose client is a supplier match, so any other order yields null, just like a
    /// missing one.
    /// </summary>
    private async Task<Orden?> CargarOrdenCompra(Guid ordenId, Guid inquilinoId, bool tracking = false)
    {
        var query = context.Ordenes
            .Include(x => x.Cliente)
            .Include(x => x.Carrito).ThenInclude(x => x.Articulos).ThenInclude(x => x.Producto)
            .Where(x => x.OrdenId == ordenId
                && x.InquilinoId == inquilinoId
                && x.Cliente.ClienteProveedor == ClienteProveedor.Proveedor);

        if (!tracking) query = query.AsNoTracking();
        return await query.FirstOrDefaultAsync();
    }

    private async Task<ConfiguracionConciliacionCompra> ObtenerConfiguracionEntidad(Guid inquilinoId)
    {
        var config = await context.ConfiguracionesConciliacionCompra.AsNoTracking()
            .FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId);

        // Without a stored configuration the defaults are zero tolerances and 7 alert days. This
        // object is never added to the context, so it is not persisted.
        return config ?? new ConfiguracionConciliacionCompra
        {
            InquilinoId = inquilinoId,
            ToleranciaCantidad = 0,
            ToleranciaMonto = 0,
            DiasAlertaVencimiento = 7
        };
    }

    /// <summary>
    /// Only queues the entry in the context, so it is stored by the caller's next SaveChangesAsync.
    /// The optional ids link it to an invoice, payable, difference or article transaction.
    /// </summary>
    private void AgregarAuditoria(
        (Guid InquilinoId, string UsuarioId, string Error) sesion,
        Guid ordenId,
        TipoAccionAuditoriaCompra accion,
        string? anterior,
        string? nuevo,
        string? comentario,
        Guid? facturaId = null,
        Guid? cuentaId = null,
        Guid? diferenciaId = null,
        Guid? transaccionId = null)
    {
        context.AuditoriasCompra.Add(new AuditoriaCompra
        {
            AuditoriaCompraId = Guid.NewGuid(),
            InquilinoId = sesion.InquilinoId,
            OrdenId = ordenId,
            FacturaProveedorId = facturaId,
            CuentasPorPagarId = cuentaId,
            DiferenciaConciliacionCompraId = diferenciaId,
            TransaccionArticulosId = transaccionId,
            Accion = accion,
            EstadoAnterior = anterior,
            EstadoNuevo = nuevo,
            Fecha = DateTime.Now,
            UsuarioId = sesion.UsuarioId,
            Comentario = comentario
        });
    }

    private static string? NormalizarUuid(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        var normalizado = uuid.Trim().ToUpperInvariant();
        // Any text that parses as a Guid is rewritten in the uppercase hyphenated form, so a
        // braced input and a plain input compare equal. Other text is returned trimmed and
        // uppercased.
        return Guid.TryParse(normalizado, out var valor) ? valor.ToString().ToUpperInvariant() : normalizado;
    }

    /// <summary>
    /// Keeps only letters and digits and uppercases them, e.g. " abc-123 " becomes "ABC123". Blank
    /// input gives null.
    /// </summary>
    private static string? NormalizarRfc(string? rfc) => string.IsNullOrWhiteSpace(rfc)
        ? null
        : new string(rfc.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// XORs the two Guids byte by byte. The same pair always gives the same result, and so does the
    /// pair with its arguments swapped. Different entities under one base key give different Guids.
    /// </summary>
    private static Guid DerivarIdempotencia(Guid baseKey, Guid entidadId)
    {
        var baseBytes = baseKey.ToByteArray();
        var entidadBytes = entidadId.ToByteArray();
        for (int i = 0; i < baseBytes.Length; i++) baseBytes[i] ^= entidadBytes[i];
        return new Guid(baseBytes);
    }

    /// <summary>
    /// Error is null only on success. A missing user yields an empty tenant and a null user id,
    /// while a user without a tenant keeps its id alongside the error.
    /// </summary>
    private async Task<(Guid inquilinoId, string? usuarioId, string? error)> ObtenerSesion()
    {
        var userSesion = HttpContext.User;
        var user = await userManager.GetUserAsync(userSesion);
        if (user == null)
            return (Guid.Empty, null, "Sesión inválida, favor de iniciar sesión de nuevo.");

        var inquilino = await context.Users.Where(x => x.Id == user.Id)
            .Select(x => x.Inquilino != null ? x.Inquilino.InquilinoId : (Guid?)null)
            .FirstOrDefaultAsync();

        return inquilino.HasValue
            ? (inquilino.Value, user.Id, null)
            : (Guid.Empty, user.Id, "Este usuario no pertenece a ninguna empresa.");
    }
}
