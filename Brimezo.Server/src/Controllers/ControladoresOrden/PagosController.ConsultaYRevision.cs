/*
 * Serves tenant-scoped payment endpoints and the helpers behind them. Every action first resolves
 * the current tenant through ObtenerInquilinoActualAsync and stops on an error, returning
 * Unauthorized for admins and BadRequest for everyone else.
 * ObtenerDocumentosPendientesInternoAsync turns accepted orders and their invoice links into
 * pending-balance documents, using one shared lookup of invoice XML. The audit endpoint reads
 * payments in a date window and builds one row per invoice group of payment details, taking
 * invoice data from CFDI metadata, from XML or from the order. It then groups rows by an invoice
 * signature string to spread negative-balance and overpayment alerts across every payment of the
 * same invoice.
 */
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Contabilidad;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;
using Microsoft.AspNetCore.Authorization;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class PagosController : ControllerBase
    {
        /// <summary>
        /// Takes both contexts as parameters instead of using instance fields, so it runs without a
        /// controller instance. clienteId narrows the orders to one client, and excludePagoId is
        /// passed unchanged to CrearDocumentoPendiente for every document built.
        /// </summary>
        internal static async Task<List<DocumentoPendientePagoDTO>> ObtenerDocumentosPendientesInternoAsync(
            ApplicationDbContext context,
            MongoDbContext db,
            Guid inquilinoId,
            Guid? clienteId = null,
            Guid? excludePagoId = null)
        {
            // Read-only, so tracking is off. The includes load the client, cart articles and
            // payment list that CrearDocumentoPendiente reaches through the order. Only accepted,
            // non-cancelled orders of the tenant qualify.
            var query = context.Ordenes.AsNoTracking()
                .Include(x => x.Cliente)
                .Include(x => x.Carrito!)
                .ThenInclude(x => x.Articulos)
                .Include(x => x.ListaDePagos)
                .Where(x => x.InquilinoId == inquilinoId)
                .Where(x => x.Aceptada == true)
                .Where(x => x.Cancelada == false);

            if (clienteId.HasValue)
            {
                query = query.Where(x => x.ClienteId == clienteId.Value);
            }

            // Orders are materialised first so their ids can drive a single FacturaOrden query
            // through Contains instead of one query per order; with no orders the id list is empty
            // and no links come back.
            var ordenes = await query.ToListAsync();
            var ordenIds = ordenes.Select(x => x.OrdenId).ToList();

            var facturasLigadas = await context.FacturaOrden.AsNoTracking()
                .Where(x => ordenIds.Contains(x.OrdenId))
                .ToListAsync();

            // One lookup for every linked invoice id, keyed by factura id; the same dictionary
            // feeds both the income filter and document creation below.
            var xmlsPorFactura = BuscarXmlFacturas(db, facturasLigadas.Select(x => x.FacturaId));
            // Groups links by order so each order finds its own links directly; an order with no
            // links has no key here.
            var relacionesPorOrden = facturasLigadas.GroupBy(x => x.OrdenId)
                .ToDictionary(x => x.Key, x => x.ToList());

            var documentos = new List<DocumentoPendientePagoDTO>();

            foreach (var orden in ordenes)
            {
                // For an order with no links, TryGetValue leaves relaciones null and that null
                // goes to FiltrarRelacionesIngreso; the Any call below relies on that method
                // returning a non-null list.
                relacionesPorOrden.TryGetValue(orden.OrdenId, out var relaciones);
                relaciones = FiltrarRelacionesIngreso(relaciones, xmlsPorFactura);

                // An order with surviving links yields one document per link, each told how many
                // links the order has; the continue then skips the order-level document so the
                // order isn't counted twice.
                if (relaciones.Any())
                {
                    foreach (var relacion in relaciones)
                    {
                        xmlsPorFactura.TryGetValue(relacion.FacturaId, out var xml);
                        var documento = CrearDocumentoPendiente(orden, relacion, relaciones.Count, xml, excludePagoId);
                        // Documents with a pending amount of zero or below (fully paid or
                        // overpaid) are dropped.
                        if (documento.Pendiente <= 0)
                        {
                            continue;
                        }

                        documentos.Add(documento);
                    }

                    continue;
                }

                // Only orders with no surviving links reach here, becoming a single order-level
                // document with no link, a count of 0 and no XML.
                var documentoOrden = CrearDocumentoPendiente(orden, null, 0, null, excludePagoId);
                if (documentoOrden.Pendiente <= 0)
                {
                    continue;
                }

                documentos.Add(documentoOrden);
            }

            return documentos;
        }

        /// <summary>
        /// Builds a key that tells link documents from order documents: a detail with
        /// FacturaOrdenId set gives "factura-orden:&lt;link id&gt;", any other gives
        /// "orden:&lt;order id&gt;". The prefixes keep an order id and a link id from matching each
        /// other.
        /// </summary>
        private static string ObtenerLlaveDocumento(DetallePago detalle)
        {
            return detalle.FacturaOrdenId != null
                ? $"factura-orden:{detalle.FacturaOrdenId.Value}"
                : $"orden:{detalle.OrdenId}";
        }

        /// <summary>
        /// Uses the invoice XML total when the detail's link has an entry in the lookup; otherwise
        /// falls back to the order total as decimal, or 0 when the order isn't loaded.
        /// </summary>
        private static decimal ObtenerTotalDocumento(
            DetallePago detalle,
            Dictionary<Guid, Brimezo.Shared.Models.CFDI4.Comprobante?> xmlsPorFactura)
        {
            if (detalle.FacturaOrden is not null &&
                xmlsPorFactura.TryGetValue(detalle.FacturaOrden.FacturaId, out var xmlFactura))
            {
                return xmlFactura!.Total;
            }

            return detalle.Orden is null ? 0 : Convert.ToDecimal(detalle.Orden.Total);
        }

        /// <summary>
        /// Payments belong to the tenant through their client's InquilinoId. Both date filters
        /// compare date parts only, so each bound covers its whole day: a fechaFin of a day at
        /// 09:00 still matches a payment made at 18:00 that day.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<Pago>>> Get(
            [FromQuery] PaginacionDTO paginacion,
            [FromQuery] Guid? clienteId = null,
            [FromQuery] DateTime? fechaInicio = null,
            [FromQuery] DateTime? fechaFin = null)
        {
            var (inquilinoId, isAdmin, error) = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(error))
            {
                return isAdmin ? Unauthorized(error) : BadRequest(error);
            }

            var query = context.Pagos.Include(x => x.Cliente)
                .AsSingleQuery()
                .Where(x => x.Cliente!.InquilinoId == inquilinoId)
                .AsQueryable();

            if (clienteId.HasValue)
            {
                query = query.Where(x => x.ClienteId == clienteId.Value);
            }

            if (fechaInicio.HasValue)
                query = query.Where(f => f.FechaPago.Value.Date >= fechaInicio.Value.Date);

            if (fechaFin.HasValue)
                query = query.Where(f => f.FechaPago.Value.Date <= fechaFin.Value.Date);

            // InsertarParametrosPaginacionEnRespuesta gets the fully filtered query before Paginar cuts out the
            // page, so both work on the same filters.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(query, paginacion.CantidadRegistros);
            return await query.Paginar(paginacion).ToListAsync();
        }

        /// <summary>
        /// The route id picks the payment, not pago.PagoId. Only the date, the modality and the
        /// amounts of details already on the payment are copied; every other field in the body is
        /// ignored.
        /// </summary>
        [HttpPut("revisar/{id:guid}")]
        public async Task<ActionResult> Revisar(Guid id, [FromBody] Pago pago)
        {
            var (inquilinoId, isAdmin, error) = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(error))
            {
                return isAdmin ? Unauthorized(error) : BadRequest(error);
            }

            // The configuration check runs before anything is loaded or changed, so a tenant that
            // fails it gets 400 with nothing saved.
            var configError = await polizas.ErrorDeConfiguracionAsync(inquilinoId);
            if (configError is not null)
            {
                return BadRequest(configError);
            }

            // Loaded with tracking so SaveChangesAsync persists the edits. The tenant filter makes
            // another tenant's payment id return 404.
            var existing = await context.Pagos
                .Include(x => x.DetalledePagos)
                .Include(x => x.Cliente)
                .FirstOrDefaultAsync(x => x.PagoId == id && x.Cliente!.InquilinoId == inquilinoId);

            if (existing is null)
            {
                return NotFound();
            }

            existing.FechaPago = pago.FechaPago;
            existing.ModalidaddePago = pago.ModalidaddePago;

            // A null detail list counts as empty. Body details whose DetallePagoId isn't already
            // on the payment are skipped, and existing details missing from the body keep their
            // amount.
            foreach (var detalle in pago.DetalledePagos ?? [])
            {
                var detalleExistente = existing.DetalledePagos.FirstOrDefault(x => x.DetallePagoId == detalle.DetallePagoId);
                if (detalleExistente is null)
                {
                    continue;
                }

                detalleExistente.ImportePagado = detalle.ImportePagado;
            }

            // Changes are saved before the sync call, which gets only the tenant and payment ids.
            // If the sync throws, the saved edits stay in place.
            await context.SaveChangesAsync();
            await SincronizarPagoContabilidad(inquilinoId, existing.PagoId);

            return NoContent();
        }

        // Copia repetida: se compila GetPagosMensuales de PagosController.PagosMensuales.cs
#if false
        [HttpGet("resumen-mensual")]
        public async Task<ActionResult<List<PagosMensualesDTO>>> GetResumenMensual(
            [FromQuery] Guid? clienteId = null,
            [FromQuery] int? year = null)
        {
            var (inquilinoId, isAdmin, error) = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(error))
            {
                return isAdmin ? Unauthorized(error) : BadRequest(error);
            }

            // With no year given, the server's local clock decides the current year.
            var currentYear = year ?? DateTime.Now.Year;
            // Loads every tenant order (or one client's orders) with payment details and their
            // payments; the year is applied in memory, so orders from other years still add
            // payments dated in the chosen year.
            var query = context.Ordenes
                .Include(o => o.ListaDePagos)
                .ThenInclude(d => d.Pago)
                .Include(o => o.Cliente)
                .Where(o => o.Cliente!.InquilinoId == inquilinoId);

            if (clienteId.HasValue)
            {
                query = query.Where(o => o.ClienteId == clienteId.Value);
            }

            var ordenes = await query.ToListAsync();

            var resumen = new List<PagosMensualesDTO>();
            // For each month, billed sums orders created in that month, while paid sums detail
            // amounts whose payment falls in that month, whatever the order's date. An order
            // created last December and paid in January adds to January's paid total only, so
            // Pendiente can go negative.
            for (int month = 1; month <= 12; month++)
            {
                decimal totalGenerado = 0;
                decimal totalPagado = 0;

                foreach (var orden in ordenes)
                {
                    if (orden.FechaDeCreacion.Year == currentYear && orden.FechaDeCreacion.Month == month)
                    {
                        totalGenerado += Convert.ToDecimal(orden.Total);
                    }

                    // A null payment list counts as empty, and details whose Pago isn't loaded are
                    // skipped.
                    var pagosEnMes = orden.ListaDePagos?
                        .Where(d => d.Pago != null &&
                                    d.Pago.FechaPago.Year == currentYear &&
                                    d.Pago.FechaPago.Month == month)
                        ?? [];

                    totalPagado += pagosEnMes.Sum(d => d.ImportePagado);
                }

                // MesNombre is formatted with the current culture's month name.
                resumen.Add(new PagosMensualesDTO
                {
                    Mes = month,
                    MesNombre = new DateTime(currentYear, month, 1).ToString("MMMM"),
                    TotalGenerado = totalGenerado,
                    TotalPagado = totalPagado,
                    Pendiente = totalGenerado - totalPagado
                });
            }

            return resumen;
        }
#endif

        // Copia repetida: se compila ObtenerAuditoriaPagos de PagosController.AuditoriaPagos.cs, con sus ayudantes
#if false
        [HttpGet("auditoria-facturas")]
        public async Task<ActionResult<AuditoriaPagosRespuestaDTO>> GetAuditoriaFacturas(
            [FromQuery] DateTime? fechaInicio = null,
            [FromQuery] DateTime? fechaFin = null)
        {
            var (inquilinoId, isAdmin, error) = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(error))
            {
                return isAdmin ? Unauthorized(error) : BadRequest(error);
            }

            // The default window is the last 30 days up to today. The end is pushed to the last
            // tick of its day so that day is included whole: a fechaFin on 10 March becomes 10
            // March 23:59:59.9999999.
            var fechaDesde = fechaInicio?.Date ?? DateTime.Now.Date.AddDays(-30);
            var fechaHasta = (fechaFin?.Date ?? DateTime.Now.Date).AddDays(1).AddTicks(-1);

            // Each detail comes with its link, its order and the order's cart articles; newest
            // payments come first.
            var pagos = await context.Pagos.AsNoTracking()
                .Include(x => x.Cliente)
                .Include(x => x.DetalledePagos)
                    .ThenInclude(x => x.FacturaOrden)
                .Include(x => x.DetalledePagos)
                    .ThenInclude(x => x.Orden)
                .Include(x => x.DetalledePagos)
                    .ThenInclude(x => x.Orden!.Carrito!)
                        .ThenInclude(x => x.Articulos)
                .Where(x => x.Cliente!.InquilinoId == inquilinoId)
                .Where(x => x.FechaPago >= fechaDesde && x.FechaPago <= fechaHasta)
                .OrderByDescending(x => x.FechaPago)
                .ToListAsync();

            var filas = new List<PagoFacturaAuditoriaDTO>();

            foreach (var pago in pagos)
            {
                var detalles = (pago.DetalledePagos ?? []).ToList();
                // Distinct invoice ids this payment reaches through a link or through an order, as
                // resolved by ObtenerFacturaIdAuditoria.
                var facturaIds = detalles
                    .Select(ObtenerFacturaIdAuditoria)
                    .Where(x => x.HasValue)
                    .Select(x => x!.Value)
                    .Distinct()
                    .ToList();

                // Buscar XML de facturas ligadas
                var xmlsPorFactura = facturaIds.Count == 0
                    ? new Dictionary<Guid, Brimezo.Shared.Models.CFDI.CFDImetadata?>()
                    : await BuscarMetadatosFacturasAsync(db, facturaIds);

                // Invoice ids set directly on a detail but not reached through a link or order;
                // empty Guids are left out.
                var facturasDesligadas = detalles
                    .Select(d => d.FacturaId)
                    .Where(x => x != Guid.Empty && !facturaIds.Contains(x))
                    .Distinct()
                    .ToList();
                // Both metadata and XML are fetched for these ids, so a row can fall back from one
                // source to the other; an empty list skips both lookups.
                var metadatosFacturasDesligadas = facturasDesligadas.Count == 0
                    ? new Dictionary<Guid, Brimezo.Shared.Models.CFDI.CFDImetadata?>()
                    : await BuscarMetadatosFacturasAsync(db, facturasDesligadas);
                var comprobantesDesligados = facturasDesligadas.Count == 0
                    ? new Dictionary<Guid, Brimezo.Shared.Models.CFDI4.Comprobante?>()
                    : BuscarXmlFacturas(db, facturasDesligadas);

                // One signature shared by every row of this payment. Two details for invoice A
                // paying 100 and 50.5 give "<A>:150.5"; invoices are ordered by id so the same
                // allocation always gives the same string.
                var firmaFacturaPago = ObtenerFirmaFacturasAuditoria(pago);

                // The payment id as text lets rows from the same payment be grouped together.
                var grupoCobro = pago.PagoId.ToString();
                // Groups details by the link's FacturaId; details with no link fall into a single
                // null-key group. ObtenerFacturaIdAuditoria also falls back to the order's
                // FacturaId, so a null-key group can still resolve an invoice id.
                var facturas = detalles.GroupBy(x => x.FacturaOrden?.FacturaId);
                foreach (var grupo in facturas)
                {
                    // The first detail stands for its whole group when resolving invoice and
                    // order.
                    var primero = grupo.First();
                    var facturaId = ObtenerFacturaIdAuditoria(primero);
                    Brimezo.Shared.Models.CFDI.CFDImetadata? cfdiMetadata = null;

                    if (facturaId.HasValue)
                    {
                        xmlsPorFactura.TryGetValue(facturaId.Value, out cfdiMetadata);
                    }

                    // ImportePagadoTotal is the payment's whole total, so a payment split over
                    // several groups carries the full amount on each row. The client name is
                    // trimmed so missing surnames leave no trailing spaces.
                    var fila = new PagoFacturaAuditoriaDTO
                    {
                        PagoId = pago.PagoId,
                        GrupoCobro = grupoCobro,
                        ClienteNombre = pago.Cliente is not null
                            ? $"{pago.Cliente.NombreCompleto} {pago.Cliente.ApellidoPaterno} {pago.Cliente.ApellidoMaterno}".Trim()
                            : "Cliente inexistente",
                        ClienteId = pago.Cliente?.ClienteId,
                        FechaPago = pago.FechaPago,
                        Modalidad = pago.ModalidaddePago,
                        ImportePagadoTotal = pago.TotalPagado,
                        FirmaFacturasPago = firmaFacturaPago
                    };

                    // The unlinked path runs for a null or empty key, or when no metadata exists
                    // for the resolved id. It tries metadata for the detail's own FacturaId first,
                    // then its XML, and only then reports no invoice.
                    if (grupo.Key == null || grupo.Key == Guid.Empty || cfdiMetadata == null)
                    {
                        var facturaDesligadaId = primero.FacturaId;
                        // The order comes from the first detail or else from any detail of the
                        // payment that has one.
                        var ordenRelacionada = primero.Orden
                            ?? detalles.Select(x => x.Orden).FirstOrDefault(x => x is not null);
                        if (facturaDesligadaId != Guid.Empty &&
                            metadatosFacturasDesligadas.TryGetValue(facturaDesligadaId, out var cfdiDesligado))
                        {
                            cfdiMetadata = cfdiDesligado;
                            fila.FacturaOrdenId = null;
                            fila.FacturaId = facturaDesligadaId;
                            fila.SerieFolio = ObtenerSerieFolioAuditoria(cfdiDesligado, detalles);
                            fila.UUID = cfdiDesligado.UUID;
                            fila.FechaCreacionFactura = cfdiDesligado.FechaTimbrado;
                            fila.TotalFactura = cfdiDesligado.Total;
                            fila.PendienteActual = cfdiDesligado.SaldoPendiente;
                            // Signature is invoice id plus total with two decimals in invariant
                            // culture, so rows for the same invoice and total get equal strings
                            // for the grouping later on.
                            fila.FirmaFactura = $"{facturaDesligadaId:N}:{fila.TotalFactura.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
                            fila.Estatus = EstadosFacturacion.ObtenerEstatusCalculado(cfdiDesligado.EstatusTimbrado, cfdiDesligado.SaldoPendiente);
                            fila.Alertas.Add("Pago huérfano recuperado desde XML CFDI; revisa si debe ligarse a la orden correcta.");
                        }
                        else if (facturaDesligadaId != Guid.Empty &&
                            comprobantesDesligados.TryGetValue(facturaDesligadaId, out var comprobanteDesligado) &&
                            comprobanteDesligado is not null)
                        {
                            fila.FacturaOrdenId = null;
                            fila.FacturaId = facturaDesligadaId;
                            fila.SerieFolio = ObtenerSerieFolioAuditoria(null, detalles);
                            fila.UUID = comprobanteDesligado.TimbreFiscalDigital?.UUID ?? string.Empty;
                            fila.FechaCreacionFactura = comprobanteDesligado.Fecha;
                            fila.TotalFactura = comprobanteDesligado.Total;
                            // XML carries no balance, so the pending amount stays null here.
                            fila.PendienteActual = null;
                            fila.FirmaFactura = $"{facturaDesligadaId:N}:{comprobanteDesligado.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
                            fila.Estatus = "Xml timbrado";
                            if (!string.IsNullOrWhiteSpace(fila.UUID))
                            {
                                fila.Alertas.Add("Pago huérfano con XML timbrado encontrado; el saldo pendiente no está calculado desde CFDI.");
                            }
                            else
                            {
                                fila.Alertas.Add("Pago huérfano con XML sin timbre; revisa la captura o vincula el timbrado correcto.");
                            }
                        }
                        else
                        {
                            fila.SerieFolio = ObtenerSerieFolioAuditoria(null, detalles);
                            fila.Alertas.Add("Pago sin factura ligada");
                        }

                        if (ordenRelacionada is not null)
                        {
                            fila.OrdenId = ordenRelacionada.OrdenId;
                            // When the detail's own FacturaId found neither metadata nor XML, the
                            // order supplies folio, total, date and an order-keyed signature.
                            if (facturaDesligadaId == Guid.Empty ||
                                (!metadatosFacturasDesligadas.ContainsKey(facturaDesligadaId) &&
                                 !comprobantesDesligados.ContainsKey(facturaDesligadaId)))
                            {
                                fila.SerieFolio = ObtenerSerieFolioAuditoria(null, detalles);
                                fila.TotalFactura = ordenRelacionada.Total;
                                fila.FechaCreacionFactura = ordenRelacionada.FechaDeCreacion;
                                fila.FirmaFactura = $"{ordenRelacionada.OrdenId:N}:{ordenRelacionada.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
                            }

                            // Alert added for any row whose related order isn't accepted, whatever
                            // source the invoice data came from.
                            if (!ordenRelacionada.Aceptada)
                            {
                                fila.Alertas.Add("Pago asociado a orden no aceptada");
                            }
                        }

                        filas.Add(fila);
                        continue;
                    }

                    // Linked path: the metadata supplies every invoice field and the link id marks
                    // the row as linked.
                    fila.OrdenId = primero.OrdenId;
                    fila.FacturaOrdenId = primero.FacturaOrdenId;
                    fila.FacturaId = cfdiMetadata.FacturaId;
                    fila.SerieFolio = ObtenerSerieFolioAuditoria(cfdiMetadata, grupo);
                    fila.UUID = cfdiMetadata.UUID;
                    fila.FechaCreacionFactura = cfdiMetadata.FechaTimbrado;
                    fila.TotalFactura = cfdiMetadata.Total;
                    fila.PendienteActual = cfdiMetadata.SaldoPendiente;
                    fila.FirmaFactura = $"{cfdiMetadata.FacturaId:N}:{cfdiMetadata.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
                    fila.Estatus = EstadosFacturacion.ObtenerEstatusCalculado(cfdiMetadata.EstatusTimbrado, cfdiMetadata.SaldoPendiente);
                    // A timbrado status of "SinTimbrado" overrides the status computed just above.
                    fila.Estatus = cfdiMetadata.EstatusTimbrado == "SinTimbrado"
                        ? "XML sin timbre"
                        : fila.Estatus;

                    filas.Add(fila);
                }
            }

            // Second pass over all rows; AgregarAlerta skips alerts already present. The status of
            // unlinked rows is read back from the alert texts, so those texts must match the ones
            // added above exactly.
            foreach (var fila in filas)
            {
                if (fila.ImportePagadoTotal <= 0)
                {
                    AgregarAlerta(fila, "Importe pagado en cero");
                }

                // The pattern is false for null, so rows without a pending amount never get this
                // alert.
                if (fila.PendienteActual is < 0)
                {
                    AgregarAlerta(fila, "Factura con saldo pendiente negativo");
                }

                if (fila.Pagos.Any(x => x.Alertas.Contains("Sobrepago")))
                {
                    AgregarAlerta(fila, "Factura marcada con sobrepago");
                }

                // Unlinked rows get a status from their alerts: a metadata-recovered row becomes
                // "Huérfano recuperado", an XML-only row "Huérfano con XML", and anything else
                // "Sin ligar".
                if (fila.FacturaOrdenId is null)
                {
                    fila.Estatus = fila.Alertas.Contains("Pago huérfano recuperado desde XML CFDI; revisa si debe ligarse a la orden correcta.")
                        ? "Huérfano recuperado"
                        : fila.Alertas.Contains("Pago huérfano con XML timbrado encontrado; el saldo pendiente no está calculado desde CFDI.") ||
                          fila.Alertas.Contains("Pago huérfano con XML sin timbre; revisa la captura o vincula el timbrado correcto.")
                            ? "Huérfano con XML"
                            : "Sin ligar";
                }
                else if (fila.PendienteActual == null)
                {
                    // A linked row with no pending amount gets this status.
                    fila.Estatus = "XML sin timbre";
                }
            }

            // Keeps rows whose payment day falls inside the window's days, then sorts newest first
            // again.
            filas = filas
                .Where(x => x.FechaPago.Date >= fechaDesde.Date && x.FechaPago.Date <= (fechaHasta.Date.AddDays(1).AddTicks(-1).Date))
                .OrderByDescending(x => x.FechaPago)
                .ToList();

            // Rows are grouped by invoice signature, ignoring case, and each group is sorted by
            // date then payment id, so First is always the earliest payment.
            var pagosPorFirmaFactura = filas
                .GroupBy(x => x.FirmaFactura, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.OrderBy(y => y.FechaPago).ThenBy(y => y.PagoId).ToList(), StringComparer.OrdinalIgnoreCase);

            foreach (var grupoFirma in pagosPorFirmaFactura)
            {
                // Sums whole-payment totals for the invoice. Invoice total 1000 with payments of
                // 600 and 500 gives 1100 > 1000, so excedente is 100.00 and every row of that
                // invoice gets the overpayment alert and an entry reading "Sobrepago: 100.00".
                var totalPagos = grupoFirma.Value.Sum(x => x.ImportePagadoTotal);
                var facturaReferencia = grupoFirma.Value.First();

                // A negative pending amount on the earliest row is spread to every row sharing the
                // signature.
                if (facturaReferencia.PendienteActual is < 0)
                {
                    foreach (var fila in grupoFirma.Value)
                    {
                        AgregarAlerta(fila, "Factura con saldo pendiente negativo");
                    }
                }

                // Invoices with a zero or negative total are never flagged as overpaid.
                if (facturaReferencia.TotalFactura > 0 && totalPagos > facturaReferencia.TotalFactura)
                {
                    var excedente = Math.Round(totalPagos - facturaReferencia.TotalFactura, 2);
                    foreach (var fila in grupoFirma.Value)
                    {
                        AgregarAlerta(fila, "Factura con sobrepago");
                        fila.Pagos.Add(new PagoAuditoriaDTO
                        {
                            PagoId = fila.PagoId,
                            GrupoCobro = fila.GrupoCobro,
                            FechaPago = fila.FechaPago,
                            Modalidad = fila.Modalidad,
                            ImportePagado = fila.ImportePagadoTotal,
                            Observacion = $"Sobrepago: {excedente:0.00}"
                        });
                    }
                }
            }

            // Rows with a link count as reviewed invoices and rows without one as unlinked, so
            // those two counts always add up to TotalPagos.
            return new AuditoriaPagosRespuestaDTO
            {
                FechaInicio = fechaDesde,
                FechaFin = fechaHasta,
                Filas = filas,
                TotalPagos = filas.Count,
                TotalFacturasRevisadas = filas.Count(x => x.FacturaOrdenId != null),
                TotalSinFacturaLigada = filas.Count(x => x.FacturaOrdenId == null),
                TotalConAlertas = filas.Count(x => x.Alertas.Count > 0)
            };
        }

        /// <summary>
        /// The link's FacturaId wins over the order's; empty Guids count as none, and a null detail
        /// or missing navigation gives null.
        /// </summary>
        private static Guid? ObtenerFacturaIdAuditoria(DetallePago detalle)
        {
            if (detalle?.FacturaOrden?.FacturaId is Guid facturaIdFacturaOrden && facturaIdFacturaOrden != Guid.Empty)
            {
                return facturaIdFacturaOrden;
            }

            if (detalle?.Orden?.FacturaId is Guid facturaIdOrden && facturaIdOrden != Guid.Empty)
            {
                return facturaIdOrden;
            }

            return null;
        }

        /// <summary>
        /// Details with no resolvable invoice are left out; when none resolve, the signature is
        /// "SIN-FACTURA".
        /// </summary>
        private static string ObtenerFirmaFacturasAuditoria(Pago pago)
        {
            var asignaciones = (pago.DetalledePagos ?? [])
                .Select(d => new
                {
                    FacturaId = ObtenerFacturaIdAuditoria(d),
                    ImportePagado = d.ImportePagado
                })
                .Where(x => x.FacturaId.HasValue)
                .GroupBy(x => x.FacturaId!.Value)
                .OrderBy(g => g.Key)
                .Select(g => $"{g.Key:N}:{Math.Round(g.Sum(x => x.ImportePagado), 2).ToString(System.Globalization.CultureInfo.InvariantCulture)}")
                .ToList();

            return asignaciones.Count == 0
                ? "SIN-FACTURA"
                : string.Join("|", asignaciones);
        }

        /// <summary>
        /// Uses metadata serie and folio when either is non-blank after trimming; otherwise the
        /// first non-blank FacturaFolio among the details' orders, or an empty string.
        /// </summary>
        private static string ObtenerSerieFolioAuditoria(Brimezo.Shared.Models.CFDI.CFDImetadata? metadata, IEnumerable<DetallePago> detalles)
        {
            if (metadata is not null)
            {
                var serieFolioMongo = $"{metadata.Serie} {metadata.Folio}".Trim();
                if (!string.IsNullOrWhiteSpace(serieFolioMongo))
                {
                    return serieFolioMongo;
                }
            }

            return detalles
                .Select(x => x.Orden?.FacturaFolio)
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        }

        /// <summary>
        /// Keeps the alert list free of duplicates while keeping insertion order.
        /// </summary>
        private static void AgregarAlerta(PagoFacturaAuditoriaDTO fila, string alerta)
        {
            if (!fila.Alertas.Contains(alerta))
            {
                fila.Alertas.Add(alerta);
            }
        }
#endif
    }
}
