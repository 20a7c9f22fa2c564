/*
 * Issues one CFDI 4.0 income invoice for a sales order as a background job, recording each step on
 * the SolicitudFactura row. ProcesarFactura loads the request, tenant and order, and runs the
 * business checks. It then builds a nested dictionary payload from tenant configuration, client
 * settings and cart lines, sends it to the stamping service, and on success stores the XML, the
 * link rows and the metadata. Every log or error line goes through AgregarLog or MarcarError,
 * which save the shared DbContext and push the whole request to a SignalR group, so progress
 * appears live and pending entity edits are written at each step.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Hubs;
using Brimezo.Server.Objects.CFDI;
using Brimezo.Server.Services.Assets;
using Brimezo.Server.Services.Contabilidad;
using Brimezo.Server.Services.Facturacion;
using Brimezo.Shared.Impuestos;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using System.Globalization;

namespace Brimezo.Server.Helpers
{
    /// <summary>
    /// Holds one scoped DbContext for the whole job, so entity changes made anywhere in
    /// ProcesarFactura are written by the next SaveChangesAsync, including the saves inside the
    /// logging helpers.
    /// </summary>
    public class FacturacionJob
    {
        /// <summary>
        /// Serves two purposes: it is the serie for test-environment invoices, and it is the
        /// Comentarios marker on FacturaOrden and CFDImetadata rows that the duplicate check later
        /// ignores.
        /// </summary>
        private const string FacturaOrdenPruebaComentario = "PRUEBA";
        private readonly ApplicationDbContext _context;
        private readonly IHubContext<FacturacionHub> _hubContext;
        private readonly ICFDIService _cfdi;
        private readonly ICFDIPagoRelacionService _pagoRelaciones;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ITimbradoService _timbradoService;
        private readonly IAmbienteTimbradoCfdiService _ambienteTimbrado;
        private readonly IInquilinoAssetStore _assetStore;
        private readonly IPolizaOrdenService _polizas;
        private readonly ILogger<FacturacionJob> _logger;

        /// <summary>
        /// All collaborators come from dependency injection; the job keeps no other state between
        /// calls.
        /// </summary>
        public FacturacionJob(
            ApplicationDbContext context,
            IHubContext<FacturacionHub> hubContext,
            ICFDIService cfdi,
            ICFDIPagoRelacionService pagoRelaciones,
            UserManager<ApplicationUser> userManager,
            ITimbradoService timbradoService,
            IAmbienteTimbradoCfdiService ambienteTimbrado,
            IInquilinoAssetStore assetStore,
            IPolizaOrdenService polizas,
            ILogger<FacturacionJob> logger)
        {
            _context = context;
            _hubContext = hubContext;
            _cfdi = cfdi;
            _pagoRelaciones = pagoRelaciones;
            _userManager = userManager;
            _timbradoService = timbradoService;
            _ambienteTimbrado = ambienteTimbrado;
            _assetStore = assetStore;
            _polizas = polizas;
            _logger = logger;
        }

        /// <summary>
        /// Hangfire does not retry a failed run, because a second run could stamp the same order
        /// twice; failures are recorded on the request through MarcarError instead.
        /// </summary>
        [Hangfire.AutomaticRetry(Attempts = 0)]
        public async Task ProcesarFactura(Guid solicitudFacturaId)
        {
            // 1. Cargar solicitud (PRIMERO para poder escribir logs)
            var solicitud = await _context.SolicitudFacturas
                .FindAsync(solicitudFacturaId);
            // Without a request there is nowhere to write logs or status, so the job ends
            // silently.
            if (solicitud == null) return;

            // 2. Marcar como procesando y resetear logs
            solicitud.Estatus = EstadoFacturacion.Facturando;
            solicitud.FechaActualizacion = DateTime.Now;
            // Logs are cleared on each execution, so a re-queued request shows only the current
            // attempt.
            solicitud.Logs = new List<string>(); // iniciar logs para esta ejecución
            await _context.SaveChangesAsync();
            await AgregarLog(solicitud, "Iniciando proceso de facturacion...");

            try
            {
                // Resolver ambiente (PRUEBAS | PRODUCCIÓN) del INQUILINO (no del usuario).
                var usaPruebas = false;

                // 3. Cargar usuario e inquilino
                await AgregarLog(solicitud, "Cargando usuario e inquilino...");
                // UserId on the request decides the tenant, so the job works without an HTTP
                // context.
                var user = await _userManager.FindByIdAsync(solicitud.UserId);
                if (user == null)
                {
                    await MarcarError(solicitud, "Sesion invalida, favor de iniciar sesion de nuevo");
                    return;
                }

                // The user is loaded again through the DbContext because the UserManager result
                // does not carry the Inquilino navigation.
                var usercontodo = await _context.Users
                    .Where(x => x.Id == user.Id)
                    .Include(x => x.Inquilino)
                    .FirstOrDefaultAsync();

                if (usercontodo?.Inquilino == null)
                {
                    await MarcarError(solicitud, "No se encontro el inquilino del usuario");
                    return;
                }

                // Inquilino desde el usuario de la solicitud
                var inquilinoId = usercontodo.Inquilino.InquilinoId;
                // The tenant's setting overrides whatever Pruebas value the request was created
                // with, and it is saved only when it changed. Every later branch reads
                // solicitud.Pruebas: serie, folio consumption, PAC flag and whether the order is
                // updated.
                usaPruebas = await _ambienteTimbrado.UsaPruebasAsync(inquilinoId);
                if (solicitud.Pruebas != usaPruebas)
                {
                    solicitud.Pruebas = usaPruebas;
                    solicitud.FechaActualizacion = DateTime.Now;
                    await _context.SaveChangesAsync();
                }
                await AgregarLog(solicitud, $"Inquilino: {inquilinoId}");
                await AgregarLog(solicitud, $"Ambiente CFDI del inquilino: {(solicitud.Pruebas ? "PRUEBAS" : "PRODUCCION")}");

                // 4. Cargar orden
                await AgregarLog(solicitud, "Cargando orden...");
                // Filtering by InquilinoId as well as OrdenId means an order id that belongs to
                // another tenant loads as null and ends in the error below.
                var orden = await _context.Ordenes
                    .Where(x => x.OrdenId == solicitud.OrdenId && x.InquilinoId == usercontodo.Inquilino.InquilinoId)
                    .Include(x => x.Cliente)
                    .Include(x => x.Direccion)
                    .Include(x => x.MetododePago)
                    .Include(x => x.ListaDePagos).ThenInclude(x => x.Pago)
                    .Include(x => x.Contacto).Include(x => x.Comprador)
                    .Include(x=>x.Carrito).ThenInclude(x => x.Articulos)
                    .Include(x => x.Carrito).ThenInclude(x => x.Articulos).ThenInclude(x => x.Producto)
                    .ThenInclude(p => p.Impuestos).ThenInclude(ip => ip.Impuesto)
                    .Include(x => x.Carrito).ThenInclude(x => x.Articulos).ThenInclude(x => x.ListaImpuestos)
                    .Include(x => x.ListaDePagos).ThenInclude(x => x.Pago).ThenInclude(x => x.DetalledePagos)
                    .Include(x=>x.ListaDePagos).ThenInclude(x => x.Pago).ThenInclude(x => x.CuentasBancarias)
                    .Include(x => x.ListaTransaccionesArticulos).ThenInclude(x =>x.TransaccionArticulos)
                    .ThenInclude(x=>x.DetalleDeTransaccionArticulos)
                    .FirstOrDefaultAsync();
                if (orden == null)
                {
                    await MarcarError(solicitud, "Error al cargar la orden");
                    return;
                }

                // Only accepted, non-cancelled orders whose client is of type Cliente pass. A null
                // Cliente also fails, because null never equals ClienteProveedor.Cliente, so later
                // lines can dereference orden.Cliente.
                if (!orden.Aceptada || orden.Cancelada || orden.Cliente?.ClienteProveedor != ClienteProveedor.Cliente)
                {
                    await MarcarError(solicitud, "Solo se pueden facturar órdenes de venta vigentes.");
                    return;
                }
                await AgregarLog(solicitud, $"Orden cargada: {orden.OrdenId}");

                // 4b. Reemisión sustituida: valida que el original pertenezca a la misma orden
                // y que ambos CFDI hayan sido emitidos en el mismo ambiente del PAC.
                CFDImetadata? comprobanteSustituido = null;
                // Substitution path: the request names an existing CFDI that the new one will
                // replace.
                if (solicitud.SustituyeComprobanteId != null)
                {
                    comprobanteSustituido = await _context.CFDImetadata
                        .FirstOrDefaultAsync(x => x.ComprobanteId == solicitud.SustituyeComprobanteId.Value);
                    // The original must still exist, must not be cancelled, and must have type "I"
                    // (compared case-insensitively).
                    if (comprobanteSustituido == null
                        || comprobanteSustituido.Cancelada
                        || !string.Equals(comprobanteSustituido.TipoDeComprobante, "I", StringComparison.OrdinalIgnoreCase))
                    {
                        await MarcarError(solicitud, "El CFDI a sustituir ya no está disponible o no es un CFDI de ingreso vigente.");
                        return;
                    }

                    // The original counts as linked when its OrdenVentaId matches, or when a
                    // FacturaOrden row ties it to this order.
                    var relacionadoConOrden = comprobanteSustituido.OrdenVentaId == solicitud.OrdenId
                        || await _context.FacturaOrden.AnyAsync(x =>
                            x.OrdenId == solicitud.OrdenId
                            && x.FacturaId == comprobanteSustituido.ComprobanteId);
                    if (!relacionadoConOrden)
                    {
                        await MarcarError(solicitud, "El CFDI a sustituir ya no está vinculado a esta orden.");
                        return;
                    }

                    // Mixing environments is rejected in both directions, for example a test
                    // original with a production replacement.
                    var pruebasOriginal = AmbienteTimbradoCfdiService.CfdiFueEmitidoEnPruebas(comprobanteSustituido);
                    if (pruebasOriginal != solicitud.Pruebas)
                    {
                        await MarcarError(solicitud, "El CFDI original y su sustitucion deben usar el mismo ambiente del PAC. Cambie al inquilino correspondiente antes de reemitir.");
                        return;
                    }

                    // True when any other FacturaOrden of this order points to a non-cancelled
                    // type "I" CFDI. The original being replaced is excluded, so only a second
                    // live invoice blocks the reissue.
                    var maxFolioSolicitado = await _context.FacturaOrden
                        .Where(x =>
                            x.OrdenId == solicitud.OrdenId
                            && x.FacturaId != comprobanteSustituido.ComprobanteId)
                        .AnyAsync(x => _context.CFDImetadata.Any(m =>
                            m.ComprobanteId == x.FacturaId
                            && m.TipoDeComprobante == "I"
                            && !m.Cancelada));
                    if (maxFolioSolicitado)
                    {
                        await MarcarError(solicitud, "La orden ya tiene otro CFDI de ingreso vigente. Se canceló el proceso para evitar duplicados.");
                        return;
                    }

                    await AgregarLog(solicitud, $"Reemisión: el nuevo CFDI sustituirá a {comprobanteSustituido.ComprobanteId} con TipoRelacion 04.");
                }
                else
                {
                    // Checked only in production: any FacturaOrden of this order whose Comentarios
                    // is null or anything other than "PRUEBA" blocks a new invoice. Test runs can
                    // be repeated on an already invoiced order.
                    var maxFolio = !solicitud.Pruebas
                        && _context.FacturaOrden.Any(x =>
                            x.OrdenId == solicitud.OrdenId
                            && (x.Comentarios == null || x.Comentarios != FacturaOrdenPruebaComentario));
                    if (maxFolio)
                    {
                        await MarcarError(solicitud, "Esta orden ya tiene una factura timbrada. Se canceló el proceso para evitar duplicados.");
                        return;
                    }
                }

                // 5. Validar RFC del cliente
                await AgregarLog(solicitud, $"Verificando RFC del cliente: '{orden.Cliente.Rfc}'...");
                // Rejects a blank RFC or one shorter than 10 characters; no other format check
                // happens here.
                if (string.IsNullOrWhiteSpace(orden.Cliente.Rfc) || orden.Cliente.Rfc.Length < 10)
                {
                    await MarcarError(solicitud, "RFC del cliente invalido o vacio");
                    return;
                }
                await AgregarLog(solicitud, "RFC del cliente valido");

                // 6. Cargar folio del sistema
                string serie = solicitud.Pruebas ? FacturaOrdenPruebaComentario : "A";
                var concepto = await _context.Conceptos
                    .Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId && x.Tipo == TipoDeConcepto.FolioFacturas)
                    .FirstOrDefaultAsync();
                // The folio counter is a per-tenant Concepto of type FolioFacturas; without it no
                // invoice can be numbered.
                if (concepto == null)
                {
                    await MarcarError(solicitud, "Folio de facturas no configurado para el inquilino " + usercontodo.Inquilino.InquilinoId);
                    return;
                }

                // PRUEBAS no consume folio.
                if (!solicitud.Pruebas)
                {
                    concepto.Valor = (int.Parse(concepto.Valor, CultureInfo.InvariantCulture) + 1)
                        .ToString(CultureInfo.InvariantCulture);
                    _context.Update(concepto);
                }
                // This AgregarLog saves the context, so the incremented folio Concepto is
                // persisted at this point.
                await AgregarLog(solicitud, $"Folio asignado: {serie}-{concepto.Valor}");

                // 7. Verificar que existan CER/KEY/pass del emisor del inquilino (no hay
                //    fallback global; el job sólo timbra con la configuración del inquilino de la orden).
                await AgregarLog(solicitud, "Verificando certificados del emisor (CER/KEY)...");
                // A null result from the asset store counts as a missing certificate or key.
                var cerBase64 = await _assetStore.GetBase64Async(usercontodo.Inquilino.InquilinoId, TipoActivo.CertificadoCsd);
                var cveBase64 = await _assetStore.GetBase64Async(usercontodo.Inquilino.InquilinoId, TipoActivo.LlavePrivadaCsd);
                // The private key password is read from the tenant's Concepto of type DIR.
                var certificadoPass = GetConcepto(usercontodo.Inquilino.InquilinoId, TipoDeConcepto.DIR);

                // Missing items are collected so that one error message names all of them. The
                // thrown exception reaches the outer catch, which records its message through
                // MarcarError.
                if (cerBase64 == null || cveBase64 == null || certificadoPass == null)
                {
                    var falta = new List<string>();
                    if (cerBase64 == null) falta.Add("CER (subir en Configuraciones > Inquilino Assets)");
                    if (cveBase64 == null) falta.Add("KEY (subir en Configuraciones > Inquilino Assets)");
                    if (certificadoPass == null) falta.Add("contrasena de la llave privada (crear Concepto con Tipo 'Directorio' / DIR)");
                    throw new Exception($"Faltan los siguientes datos del certificado del emisor para el inquilino {usercontodo.Inquilino.InquilinoId}: {string.Join("; ", falta)}");
                }

                // Becomes the "conf" section of the payload; the certificate and key stay base64
                // strings.
                var certificadoConf = new Dictionary<string, object>
                {
                    ["cer"] = cerBase64,   // string base64 del certificado
                    ["key"] = cveBase64,   // string base64 de la llave privada
                    ["pass"] = certificadoPass.Valor
                };

                await AgregarLog(solicitud, "Certificados del emisor verificados");

                // 8. Datos emisor
                await AgregarLog(solicitud, "Verificando datos del emisor (RFC, Nombre, Regimen Fiscal)...");
                // Each emisor field is a separate tenant Concepto. A missing one throws with the
                // concept type in the message, which ends up as the request's error text.
                var emisorRfc = GetConcepto(usercontodo.Inquilino.InquilinoId, TipoDeConcepto.RFC_EMISOR);
                var emisorNombre = GetConcepto(usercontodo.Inquilino.InquilinoId, TipoDeConcepto.NOMBRE_EMISOR);
                var emisorRegimen = GetConcepto(usercontodo.Inquilino.InquilinoId, TipoDeConcepto.REGIMEN_EMISOR);
                if (emisorRfc == null) throw new Exception($"Falta RFC del emisor (TipoDeConcepto.RFC_EMISOR) para InquilinoId {usercontodo.Inquilino.InquilinoId}");
                if (emisorNombre == null) throw new Exception($"Falta Nombre del emisor (TipoDeConcepto.NOMBRE_EMISOR) para InquilinoId {usercontodo.Inquilino.InquilinoId}");
                if (emisorRegimen == null) throw new Exception($"Falta Regimen Fiscal del emisor (TipoDeConcepto.REGIMEN_EMISOR) para InquilinoId {usercontodo.Inquilino.InquilinoId}");
                await AgregarLog(solicitud, $"Emisor: {emisorRfc.Valor} - {emisorNombre.Valor} - Regimen {emisorRegimen.Valor}");

                // 9. Datos receptor
                await AgregarLog(solicitud, $"Verificando datos fiscales del receptor (cliente: {orden.Cliente.Rfc})...");
                // A client-level default UsoCFDI for this tenant; it may be null when none is
                // configured.
                var usoCfdiDefault = _context.ConfiguracionAjustes
                    .Include(x => x.Concepto)
                    .Where(x => x.ConfiguraciondelSistema.InquilinoId == usercontodo.Inquilino.InquilinoId && x.ConfiguraciondelSistema.ClienteId == orden.Cliente.ClienteId && x.TipoConcepto == TipoDeConcepto.UsoCFDI)
                    .Select(x => x.Concepto.Valor).FirstOrDefault();
                // Rechecked at stamping time because the client's billing mode can change after
                // the request was queued.
                if (orden.Cliente.ModalidadFacturacion == ModalidadFacturacionCliente.NotaDeVenta)
                    throw new InvalidOperationException("El cliente cambió a nota de venta antes de timbrar; la solicitud fue detenida.");
                // An explicit UsoCfdi on the request wins and is normalised, for example " g03 "
                // becomes "G03". Only when it is blank does PoliticaFacturacionCliente pick one
                // from the client's mode and the configured default.
                string usoCfdi = string.IsNullOrWhiteSpace(solicitud.UsoCfdi)
                    ? Brimezo.Shared.Models.ClienteModel.PoliticaFacturacionCliente.ResolverUsoCfdi(
                        orden.Cliente.ModalidadFacturacion,
                        usoCfdiDefault,
                        solicitud.UsoCfdi)
                    : solicitud.UsoCfdi.Trim().ToUpperInvariant();
                await AgregarLog(solicitud, $"Uso CFDI seleccionado: {usoCfdi}");
                // First() throws when the client has no RegimenFiscal setting, which ends the run
                // through the outer catch.
                var regimenReceptorDefault = _context.ConfiguracionAjustes
                    .Include(x => x.Concepto)
                    .Where(x => x.ConfiguraciondelSistema.ClienteId == orden.Cliente.ClienteId && x.TipoConcepto == TipoDeConcepto.RegimenFiscal)
                    .First().Concepto.Valor;
                // Uses the client's first address flagged Dir_Fiscal; its postal code becomes
                // DomicilioFiscalReceptor. First() throws when there is none.
                var domicilio = _context.Direcciones
                    .Where(x => x.Cliente.ClienteId == orden.Cliente.ClienteId && x.Dir_Fiscal == true).First();
                await AgregarLog(solicitud, "Datos del receptor verificados");

                // 10. Conceptos
                var conceptos = new List<Dictionary<string, object>>();
                // These running totals cover all lines: subTotal sums line SubTotal, impTras sums
                // non-exempt transfers and impRet sums withholdings.
                decimal subTotal = 0m;
                decimal impTras = 0m;
                decimal impRet = 0m;
                // Agrupa por impuesto y tasa para reflejar TotalImpuestos.
                var totalTraslados = new Dictionary<string, (string Impuesto, decimal Tasa, string TipoFactor, decimal Base, decimal Importe)>();
                // Withholdings are grouped by impuesto code alone, so different rates of the same
                // tax add into one amount.
                var totalRetenciones = new Dictionary<string, decimal>();
                // Lines are processed in NumeroDeLinea order, so the payload's conceptos follow
                // the cart's line numbering.
                foreach (var legacy in orden.Carrito.Articulos.OrderBy(x => x.NumeroDeLinea))
                {
                    // First() throws if the product's catalogue keys have no matching row, which
                    // aborts the whole invoice.
                    var claveProdServ = _context.Claveprodserv.Where(x => x.ClaveprodservId == legacy.Producto.ClaveprodservId).First();
                    var claveUnidad = _context.Claveunidad.Where(x => x.ClaveunidadId == legacy.Producto.ClaveunidadId).First();
                    var fuenteSubtotal = legacy.SubTotal;

                    var traslados = new List<Dictionary<string, object>>();
                    var retenciones = new List<Dictionary<string, object>>();
                    var secuencia = new List<(string claveImp, decimal tasa, Factor factor, bool esRetencion)>();
                    // Tax lines stored on the cart line take precedence; only when there are none
                    // does the product's current tax configuration apply. Entries with a blank
                    // ClaveImpuesto are skipped in both sources.
                    if (legacy.ListaImpuestos != null && legacy.ListaImpuestos.Count > 0)
                    {
                        foreach (var linLegacy in legacy.ListaImpuestos)
                        {
                            if (string.IsNullOrWhiteSpace(linLegacy.ClaveImpuesto)) continue;
                            secuencia.Add((
                                linLegacy.ClaveImpuesto,
                                linLegacy.Tasa,
                                linLegacy.Factor,
                                linLegacy.EsRetencion));
                        }
                    }
                    else
                    {
                        foreach (var linLegacy in legacy.Producto.Impuestos ?? new List<ImpuestoProducto>())
                        {
                            var impLegacy = linLegacy.Impuesto;
                            if (impLegacy == null || string.IsNullOrWhiteSpace(impLegacy.ClaveImpuesto)) continue;
                            secuencia.Add((impLegacy.ClaveImpuesto, impLegacy.Tasa, impLegacy.Factor, impLegacy.Retención));
                        }
                    }

                    foreach (var (claveImpuesto, tasa, factor, esRetencion) in secuencia)
                    {
                        var tipoFactor = factor.ToString();
                        // An exempt tax is sent as a transfer with Base, Impuesto and TipoFactor
                        // only. It adds nothing to impTras or to totalTraslados, so it never shows
                        // up in the document-level Impuestos block.
                        if (factor == Factor.Exento)
                        {
                            traslados.Add(new Dictionary<string, object>
                            {
                                ["Base"] = Money(fuenteSubtotal),
                                ["Impuesto"] = claveImpuesto,
                                ["TipoFactor"] = "Exento"
                            });
                            continue;
                        }

                        // The line amount comes from the shared CalculadoraImpuestos using the
                        // line subtotal, quantity, rate and factor; the same value feeds the line
                        // entry, the grouped totals and the running sums.
                        var importeImp = CalculadoraImpuestos.ImporteImpuesto(
                            fuenteSubtotal, legacy.Cantidad, tasa, factor);
                        var obj = new Dictionary<string, object>
                        {
                            ["Base"] = Money(fuenteSubtotal),
                            ["Importe"] = Money(importeImp),
                            ["Impuesto"] = claveImpuesto,
                            ["TasaOCuota"] = Tasa6(tasa),
                            ["TipoFactor"] = tipoFactor
                        };
                        // Withholdings go into the line's Retenciones and into impRet; everything
                        // else is a transfer.
                        if (esRetencion)
                        {
                            retenciones.Add(obj);
                            totalRetenciones.TryGetValue(claveImpuesto, out var prevRet);
                            totalRetenciones[claveImpuesto] = prevRet + importeImp;
                            impRet += importeImp;
                        }
                        else
                        {
                            traslados.Add(obj);
                            var clave = $"{claveImpuesto}|{tipoFactor}|{Tasa6(tasa)}";
                            if (totalTraslados.TryGetValue(clave, out var prev))
                            {
                                totalTraslados[clave] = (prev.Impuesto, prev.Tasa, prev.TipoFactor, prev.Base + fuenteSubtotal, prev.Importe + importeImp);
                            }
                            else
                            {
                                totalTraslados[clave] = (claveImpuesto, tasa, tipoFactor, fuenteSubtotal, importeImp);
                            }
                            impTras += importeImp;
                        }
                    }

                    // True when the line ended with at least one transfer or withholding, exempt
                    // entries included. That selects ObjetoImp "02" and attaches the Impuestos
                    // block; otherwise the line is sent as "01" with no taxes.
                    bool sinImpuestos = traslados.Count > 0 || retenciones.Count > 0;
                    var conceptoLinea = new Dictionary<string, object>
                    {
                        ["cantidad"] = legacy.Cantidad.ToString(CultureInfo.InvariantCulture),
                        ["unidad"] = claveUnidad.Nombre,
                        ["ID"] = legacy.Producto.CodigoSKU,
                        ["descripcion"] = legacy.Producto.Nombre,
                        ["valorunitario"] = Money(legacy.PrecioSinImpuestos),
                        ["importe"] = Money(legacy.SubTotal),
                        ["ClaveProdServ"] = claveProdServ.ClaveProdServ,
                        ["ClaveUnidad"] = claveUnidad.ClaveUnidad,
                        ["ObjetoImp"] = sinImpuestos ? "02" : "01"
                    };
                    if (sinImpuestos)
                    {
                        // Only non-empty lists are added, so a line with only withholdings has no
                        // Traslados key.
                        var impuestos = new Dictionary<string, object>();
                        if (traslados.Count > 0) impuestos["Traslados"] = traslados;
                        if (retenciones.Count > 0) impuestos["Retenciones"] = retenciones;
                        conceptoLinea["Impuestos"] = impuestos;
                    }
                    conceptos.Add(conceptoLinea);

                    subTotal += legacy.SubTotal;
                }

                // Total = subtotal + traslados - retenciones (no hardcodear 1.16m).
                decimal total = subTotal + impTras - impRet;

                // 11. Objeto Timbrado

                // Bloque Impuestos del CFDI (agrupa los totales por impuesto para
                // que el PAC reconcilie con la sumatoria de los Importes por línea).
                var impuestosCuerpo = new Dictionary<string, object>();
                // Each section appears only when it has entries; Money rounds to two decimals when
                // printing, and the sums were built from unrounded values.
                if (totalTraslados.Count > 0)
                {
                    impuestosCuerpo["TotalImpuestosTrasladados"] = Money(impTras);
                    impuestosCuerpo["translados"] = totalTraslados.Values
                        .Select(g => new Dictionary<string, object>
                        {
                            ["Base"] = Money(g.Base),
                            ["impuesto"] = g.Impuesto,
                            ["tasa"] = Tasa6(g.Tasa),
                            ["importe"] = Money(g.Importe),
                            ["TipoFactor"] = g.TipoFactor
                        })
                        .ToList();
                }
                if (totalRetenciones.Count > 0)
                {
                    impuestosCuerpo["TotalImpuestosRetenidos"] = Money(impRet);
                    impuestosCuerpo["retenciones"] = totalRetenciones
                        .Select(kv => new Dictionary<string, object>
                        {
                            ["Impuesto"] = kv.Key,
                            ["Importe"] = Money(kv.Value)
                        })
                        .ToList();
                }
                // Forma and metodo de pago come from the client's settings; First() throws when
                // either is missing.
                string formaPago = _context.ConfiguracionAjustes
                    .Include(x => x.Concepto)
                    .Where(x => x.ConfiguraciondelSistema.ClienteId == orden.Cliente.ClienteId && x.TipoConcepto == TipoDeConcepto.FormaPago)
                    .First().Concepto.Valor;
                string metodoPago = _context.ConfiguracionAjustes
                    .Include(x => x.Concepto)
                    .Where(x => x.ConfiguraciondelSistema.ClienteId == orden.Cliente.ClienteId && x.TipoConcepto == TipoDeConcepto.MetodoPago)
                    .First().Concepto.Valor;
                // The whole CFDI is a nested dictionary that TimbrarJsonAsync serialises. The PAC
                // credentials and the "produccion" flag follow solicitud.Pruebas, and folio and
                // serie come from the earlier folio step.
                var timbradoObj = new Dictionary<string, object>
                {
                    ["version_cfdi"] = "4.0",
                    ["validacion_local"] = "SI",
                    ["PAC"] = new Dictionary<string, object>
                    {
                        ["usuario"] = solicitud.Pruebas ? "DEMO700101XXX" : "PAC_USUARIO_PRODUCCION",
                        ["pass"] = solicitud.Pruebas ? "DEMO700101XXX" : "PAC_PASSWORD_PRODUCCION",
                        ["produccion"] = solicitud.Pruebas ? "NO" : "SI"
                    },
                    ["conf"] = certificadoConf,
                    ["factura"] = new Dictionary<string, object>
                    {
                        ["forma_pago"] = formaPago,
                        ["folio"] = concepto.Valor,
                        ["LugarExpedicion"] = usercontodo.Inquilino.InquilinoId == Guid.Parse("f54e6b72-2fb3-442f-20c2-08d859954c80") ? "27010" : "27140",
                        ["serie"] = serie,
                        ["fecha_expedicion"] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture),
                        ["condicionesDePago"] = "Credito 30 dias",
                        ["tipocomprobante"] = "I",
                        ["moneda"] = "MXN",
                        ["metodo_pago"] = metodoPago,
                        ["tipocambio"] = "1",
                        ["Exportacion"] = "01",
                        ["subtotal"] = Money(subTotal),
                        ["total"] = Money(total)
                    },
                    ["emisor"] = new Dictionary<string, object>
                    {
                        ["rfc"] = emisorRfc.Valor,
                        ["nombre"] = emisorNombre.Valor,
                        ["RegimenFiscal"] = emisorRegimen.Valor
                    },
                    ["receptor"] = new Dictionary<string, object>
                    {
                        ["rfc"] = orden.Cliente.Rfc,
                        ["nombre"] = orden.Cliente.Razon_social,
                        ["UsoCFDI"] = usoCfdi,
                        ["DomicilioFiscalReceptor"] = domicilio.Codigo_postal.ToString(CultureInfo.InvariantCulture),
                        ["RegimenFiscalReceptor"] = regimenReceptorDefault
                    },
                    ["conceptos"] = conceptos
                };
                // When no line had any non-exempt tax, the payload has no "impuestos" key at all.
                if (impuestosCuerpo.Count > 0) timbradoObj["impuestos"] = impuestosCuerpo;

                // 9b. Reemisión: relación CFDI 4.0 en el payload antes de enviar.
                if (comprobanteSustituido != null)
                {
                    // The relation entry is added only for reissues, just before the payload is
                    // sent.
                    timbradoObj["CfdisRelacionados"] = Brimezo.Shared.Models.CFDI.CFDILifecycle
                        .CrearRelacionSustitucionPac(comprobanteSustituido.ComprobanteId);
                }

                await AgregarLog(solicitud, "Enviando al SAT para timbrado (CFDI 4.0)...");
                var pacTimbrado = await _timbradoService.TimbrarJsonAsync(timbradoObj);

                if (pacTimbrado.Success)
                {
                    // The PAC's UUID becomes the key of both the FacturaOrden link and the
                    // metadata row; a malformed UUID makes Guid.Parse throw into the outer catch.
                    var cfdiGuid = Guid.Parse(pacTimbrado.Uuid);
                    await AgregarLog(solicitud, $"Timbrado exitoso. UUID: {pacTimbrado.Uuid}");

                    if (!solicitud.Pruebas)
                        await _context.SaveChangesAsync();

                    await AgregarLog(solicitud, "Guardando XML timbrado...");
                    using MemoryStream archivo = new MemoryStream(pacTimbrado.XmlBytes);

                    // The tenant's logo bytes are handed to the repository together with the
                    // stamped XML.
                    var fotoBytes = await _assetStore.GetBytesAsync(usercontodo.Inquilino.InquilinoId, TipoActivo.Logotipo);
                    ArchivosRepositorio repo = new ArchivosRepositorio(_cfdi, _pagoRelaciones, _logger);
                    repo.UploadXML(archivo, usercontodo.Inquilino.InquilinoId, orden.Comentario, fotoBytes);

                    // Test invoices carry the "PRUEBA" marker here, which is what lets the
                    // production duplicate check skip them later.
                    var docFactura = new FacturaOrden
                    {
                        FacturaOrdenId = Guid.NewGuid(),
                        FacturaId = cfdiGuid,
                        OrdenId = solicitud.OrdenId,
                        Comentarios = solicitud.Pruebas ? FacturaOrdenPruebaComentario : null,
                    };
                    _context.Add(docFactura);

                    var cfdi = new CFDImetadata
                    {
                        ComprobanteId = cfdiGuid,
                        TipoDeComprobante = "I",
                        VersionCFDI = "40",
                        RFCEmisor = emisorRfc.Valor,
                        RFCReceptor = orden.Cliente.Rfc,
                        FechaEmision = DateTime.Now,
                        Serie = serie,
                        Folio = concepto.Valor,
                        OrdenVentaId = solicitud.OrdenId,
                        Comentarios = solicitud.Pruebas ? FacturaOrdenPruebaComentario : null,
                        Cancelada = false,
                    };
                    // For reissues, CFDILifecycle ties the original metadata to the new one before
                    // both are saved.
                    if (comprobanteSustituido != null)
                        Brimezo.Shared.Models.CFDI.CFDILifecycle.VincularSustitucion(comprobanteSustituido, cfdi);
                    _context.CFDImetadata.Add(cfdi);
                    // Only production invoices are recorded on the order itself; test stamps leave
                    // FacturaId and FacturaFolio untouched.
                    if (!solicitud.Pruebas)
                    {
                        orden.FacturaId = cfdiGuid;
                        orden.FacturaFolio = $"{serie}-{concepto.Valor}";
                    }

                    await AgregarLog(solicitud, "Vinculando factura con la orden...");
                    solicitud.Estatus = EstadoFacturacion.Exitoso;
                    solicitud.FechaActualizacion = DateTime.Now;
                    // This one save writes the link, the metadata, the order fields and the
                    // Exitoso status together.
                    await _context.SaveChangesAsync();

                    // Accounting sync runs after the invoice is committed. Its failure is only
                    // logged as a warning and the request stays Exitoso.
                    if (!solicitud.Pruebas)
                    {
                        try
                        {
                            await _polizas.SincronizarOrdenAsync(
                                usercontodo.Inquilino.InquilinoId, solicitud.OrdenId, usercontodo.Id);
                        }
                        catch (Exception exPoliza)
                        {
                            await AgregarLog(solicitud,
                                $"Aviso contabilidad: {exPoliza.Message}");
                        }
                    }
                    // Final push so clients see the terminal state together with the last log
                    // lines.
                    await NotificarCambio(solicitud);
                }
                else
                {
                    // A rejected stamp records the PAC code and message as the request's error; no
                    // link or metadata row is created.
                    string errorCompleto = $"Error del PAC ({pacTimbrado.Codigo}): {pacTimbrado.Mensaje}";
                    await MarcarError(solicitud, errorCompleto);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including the deliberate throws for missing
                // configuration, becomes an ErrorFacturacion status carrying the exception
                // message.
                await MarcarError(solicitud, ex.Message);
            }
        }
        /// <summary>
        /// Returns the first Concepto of that type for the tenant, or null; it is a synchronous
        /// query on the shared context.
        /// </summary>
        private Concepto? GetConcepto(Guid inquilinoId, TipoDeConcepto tipo)
        {
            return _context.Conceptos
             .Where(x => x.InquilinoId == inquilinoId && x.Tipo == tipo)
             .FirstOrDefault();
        }

        /// <summary>
        /// Always two decimals with a dot, for example 1234.5 becomes "1234.50", whatever the
        /// server culture.
        /// </summary>
        private static string Money(decimal value)
            => value.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Six decimals as the payload expects rates, for example 0.16 becomes "0.160000"; also
        /// used in the grouping key so equal rates collapse together.
        /// </summary>
        private static string Tasa6(decimal tasa)
            => tasa.ToString("0.000000", CultureInfo.InvariantCulture);

        /// <summary>
        /// Lines are prefixed with local time, for example "[14:05:09] Cargando orden...". Because
        /// it saves the shared context, any entity changes pending at that moment are written too;
        /// it then pushes the update to listeners.
        /// </summary>
        private async Task AgregarLog(SolicitudFactura solicitud, string mensaje)
        {
            string log = $"[{DateTime.Now:HH:mm:ss}] {mensaje}";
            solicitud.Logs.Add(log);
            solicitud.FechaActualizacion = DateTime.Now;

            _context.Update(solicitud);
            await _context.SaveChangesAsync();
            await NotificarCambio(solicitud);
        }

        /// <summary>
        /// Appends an ERROR line, sets ErrorFacturacion and MensajeError, saves and notifies. It
        /// relies on the request being tracked rather than calling Update.
        /// </summary>
        private async Task MarcarError(SolicitudFactura solicitud, string mensaje)
        {
            solicitud.Logs.Add($"[{DateTime.Now:HH:mm:ss}] ERROR {mensaje}");
            solicitud.Estatus = EstadoFacturacion.ErrorFacturacion;
            solicitud.MensajeError = mensaje;
            solicitud.FechaActualizacion = DateTime.Now;
            await _context.SaveChangesAsync();
            await NotificarCambio(solicitud);
        }
        /// <summary>
        /// Clients listening on the group named after the request id receive the entire
        /// SolicitudFactura, including Logs, Estatus and MensajeError, under
        /// "FacturacionActualizada".
        /// </summary>
        private async Task NotificarCambio(SolicitudFactura solicitud)
        {
            await _hubContext.Clients.Group(solicitud.SolicitudFacturaId.ToString())
                .SendAsync("FacturacionActualizada", solicitud);
        }
    }
}
