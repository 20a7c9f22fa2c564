/*
 * Stamps a payment receipt (CFDI 4.0 with the pagos20 complement) for a payment that settles
 * invoiced orders of the caller's tenant. The single action resolves the user and tenant, picks
 * the payment detail to stamp, and checks that every order in the payment belongs to that tenant
 * and to a single customer. It then loads the emitter's certificate, key and password. For each
 * order it reads the originally stamped XML from MongoDB and prorates that invoice's taxes by the
 * share being paid. The resulting nested dictionaries go to the stamping service, and on success
 * the new UUID is stored on the payment, in CFDI metadata and in a FacturaOrden link.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Facturacion;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Globalization;
using System.Net.Http;
using System.Xml.XPath;
using System.IO;
using System.Xml.Serialization;
using File = System.IO.File;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class FacturaController: ControllerBase
    {
        [HttpPost("crearComplementoPago")]
        [HttpPost("FacturarPago")]
        public async Task<ActionResult<Guid>> CrearFacturaComplementoPago([FromBody] Factura factura)
        {
            if (factura == null || factura.OrdenId == Guid.Empty)
                return BadRequest("Debe indicar la orden del pago a timbrar.");

            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesion invalida, favor de iniciar sesion de nuevo");

            // The user is loaded again with Inquilino included, because the tenant id scopes every
            // later query.
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo?.Inquilino == null)
                return BadRequest("No se encontro el inquilino del usuario.");

            // The query is only composed here and not yet run. Restricting it to orders of the
            // caller's tenant makes another tenant's OrdenId yield no row, which is reported as no
            // payment found.
            var detallesPago = context.DetallePago
                .Where(x => x.OrdenId == factura.OrdenId
                    && x.Orden.InquilinoId == usercontodo.Inquilino.InquilinoId);
            // With a PagoId, only that payment's detail rows are considered. Without one, the
            // newest payment by FolioPago is chosen below.
            if (factura.PagoId != null)
                detallesPago = detallesPago.Where(x => x.PagoId == factura.PagoId.Value);

            // The highest FolioPago wins: for folios 7 and 9, the detail of payment 9 is used.
            var detallePago = detallesPago
                .Include(x => x.Orden)
                    .ThenInclude(x => x.Cliente)
                .OrderByDescending(x => x.Pago.FolioPago)
                .FirstOrDefault();
            if (detallePago == null)
                return BadRequest("No se encontro un pago para timbrar.");

            // The whole payment is reloaded with all its detail rows because one payment can cover
            // several orders. Every check and tax calculation from here on applies to all of them.
            var pago = context.Pagos.Where(x => x.PagoId == detallePago.PagoId)
                .Include(x => x.DetalledePagos).ThenInclude(x => x.Orden).ThenInclude(x => x.Cliente)
                .FirstOrDefault();
            if (pago == null)
                return BadRequest("Error al cargar el pago");

            // This return makes repeated calls for an already stamped payment give back the same
            // UUID instead of stamping twice.
            if (pago.FolioFiscal != null && pago.FolioFiscal != Guid.Empty)
                return pago.FolioFiscal.Value;

            // A detail row with a null Orden is rejected here too, so the later x.Orden
            // dereferences always have an order.
            if (pago.DetalledePagos.Any(x => x.Orden == null || x.Orden.InquilinoId != usercontodo.Inquilino.InquilinoId))
                return BadRequest("El pago contiene una orden que no pertenece al flujo de ventas de esta empresa.");

            if (pago.DetalledePagos.Any(x => x.Orden.Cliente.ModalidadFacturacion == ModalidadFacturacionCliente.NotaDeVenta))
                return BadRequest("No se puede timbrar complemento de pago para un cliente configurado con nota de venta.");

            // One payment receipt has a single receiver, so all orders must share one ClienteId.
            var clientesPago = pago.DetalledePagos.Select(x => x.Orden.ClienteId).Distinct().ToList();
            if (clientesPago.Count != 1)
                return BadRequest("El complemento de pago debe corresponder a un solo cliente.");

            // The customer of the selected order is used as the receiver. The check above makes it
            // the same customer for every order in the payment.
            factura.Cliente = detallePago.Orden.Cliente;
            if(factura.Cliente?.Rfc == null)
            {
                return BadRequest("RFC del cliente vacio");
            }
            // Only an RFC shorter than 10 characters is rejected; no other format check is made
            // here.
            if(factura.Cliente.Rfc.Length < 10)
            {
                return BadRequest("RFC del cliente incorrecto");
            }

            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            // Test mode decides the stamping credentials, the produccion flag, and the test marker
            // written on the saved rows.
            var usaPruebas = await _ambienteTimbrado.UsaPruebasAsync(inquilinoId);
            var (rfcEmisor, nombreEmisor, regimenEmis) = ObtenerEmisor(inquilinoId);

            // The certificate and private key are fetched as base64 text and passed unchanged to
            // the stamping request.
            var cer64 = await _assetStore.GetBase64Async(inquilinoId, TipoActivo.CertificadoCsd);
            var cer = cer64;
            var key64 = await _assetStore.GetBase64Async(inquilinoId, TipoActivo.LlavePrivadaCsd);
            var key = key64;

            // The message names exactly what is missing: with only the key absent it reads "Falta
            // KEY del emisor…", and with both absent it reads "Falta CER y KEY…".
            if (cer == null || key == null)
            {
                var faltantes = new List<string>();
                if (cer == null) faltantes.Add("CER");
                if (key == null) faltantes.Add("KEY");
                return BadRequest($"Falta {string.Join(" y ", faltantes)} del emisor. Subelo en Configuraciones > Inquilino Assets para el inquilino {inquilinoId}.");
            }

            // The password comes from the tenant's DIR concept and travels together with
            // the certificate and key.
            var conf_p = new Dictionary<string, object>
            {
                { "cer", cer },
                { "key", key },
                { "pass", GetRequiredConcepto(inquilinoId, TipoDeConcepto.DIR).Valor }
                };

            // First throws when the customer has no RegimenFiscal setting or no address
            // flagged as fiscal. Both are therefore required setup and surface as an exception
            // rather than a 400.
            var regimenFiscalReceptor = context.ConfiguracionAjustes.Include(x => x.Concepto)
                .Where(x => x.ConfiguraciondelSistema.ClienteId == factura.Cliente.ClienteId)
                .First(x => x.TipoConcepto == TipoDeConcepto.RegimenFiscal).Concepto.Valor;
            var direccion = context.Direcciones.Where(x => x.Cliente.ClienteId == factura.Cliente.ClienteId)
                .First(x => x.Dir_Fiscal == true);

            // The payment's total is used both as the Monto of the single payment node and as
            // MontoTotalPagos.
            var total_monto = pago.TotalImporte;

            // These payment-level maps accumulate taxes across all related invoices, keyed by
            // Impuesto|TipoFactor|rate. doctosRelacionados gets one entry per detail row.
            var trasladosP = new Dictionary<string, (string Impuesto, string TipoFactor, decimal TasaOCuota, decimal Base, decimal Importe)>();
            var retencionesP = new Dictionary<string, (string Impuesto, string TipoFactor, decimal TasaOCuota, decimal Base, decimal Importe)>();
            var doctosRelacionados = new List<Dictionary<string, object?>>();

            foreach (var detalle in pago.DetalledePagos)
            {
                // When the order has no FacturaId, one is inferred from FacturaOrden rows,
                // ignoring those marked as tests. It is used only when exactly one row matches;
                // zero or several leave it empty and fail at the next check. The order is a
                // tracked entity, so the SaveChanges after stamping also persists an inferred
                // FacturaId.
                if (detalle.Orden != null && (detalle.Orden.FacturaId == null || detalle.Orden.FacturaId == Guid.Empty))
                {
                    var facturaOrden = context.FacturaOrden
                        .Where(x => x.OrdenId == detalle.OrdenId)
                        .Where(x => x.Comentarios == null || x.Comentarios != FacturaOrdenPruebaComentario)
                        .ToList();
                    if (facturaOrden.Count == 1)
                        detalle.Orden.FacturaId = facturaOrden[0].FacturaId;
                }

                if (detalle.Orden?.FacturaId == null || detalle.Orden.FacturaId == Guid.Empty)
                    return BadRequest($"La orden {detalle.OrdenId} no tiene una factura UUID asignada. Verifica que la orden haya sido timbrada antes de generar el complemento de pago.");

                // Load the original CFDI from MongoDB to get Serie, Folio and taxes
                var uuidFactura = detalle.Orden.FacturaId.Value;
                // The stored UUID may be in either case, so the lowercase form is tried first and
                // the uppercase form second. Mixed-case values match neither.
                var uuidBuscado = uuidFactura.ToString().ToLowerInvariant();
                var filtroXmlOriginal = new BsonDocument("Complemento.TimbreFiscalDigital.UUID", uuidBuscado);
                var xmlOriginal = db.XML4.Find(filtroXmlOriginal).FirstOrDefault();
                if (xmlOriginal == null)
                {
                    var uuidMayus = uuidBuscado.ToUpperInvariant();
                    var filtroXmlOriginalMayus = new BsonDocument("Complemento.TimbreFiscalDigital.UUID", uuidMayus);
                    xmlOriginal = db.XML4.Find(filtroXmlOriginalMayus).FirstOrDefault();
                }

                if (xmlOriginal == null)
                    return BadRequest($"No se encontro el XML en MongoDB para la factura UUID: {uuidBuscado}. El XML debe ser subido antes de generar el complemento de pago.");

                // The order is read untracked so its payment list can be counted without touching
                // the tracked instance loaded with the payment.
                var orden = context.Ordenes
                    .Include(x => x.Cliente)
                    .Include(x => x.ListaDePagos).ThenInclude(x => x.Pago)
                    .Include(x => x.Carrito).ThenInclude(x => x.Articulos)
                    .AsNoTracking()
                    .FirstOrDefault(x => x.OrdenId == detalle.OrdenId);
                if (orden == null)
                    return BadRequest($"No se encontro la orden relacionada al pago: {detalle.OrdenId}");
                // Earlier settlements are this order's detail rows whose payment already has a
                // fiscal UUID. The payment being stamped has no UUID yet, so it never counts here.
                var cobrosValidosOrden = (orden.ListaDePagos ?? new List<DetallePago>())
                    .Where(x => x.OrdenId == orden.OrdenId
                        && x.Pago != null
                        && x.Pago.FolioFiscal != null
                        && x.Pago.FolioFiscal != Guid.Empty)
                    .ToList();
                // The installment number is the count of already stamped settlements plus one: two
                // earlier stamped payments give NumParcialidad 3.
                var numeroParcialidad = cobrosValidosOrden.Count(x => x.Pago != null && x.Pago.FolioFiscal != null && x.Pago.FolioFiscal != Guid.Empty) + 1;

                // The balances come from the original invoice total. For example, total 1160,
                // earlier stamped payments 500 and this payment 300 give ImpSaldoAnt 660 and
                // ImpSaldoInsoluto 360.
                var totalDr = xmlOriginal.Total;
                var importePagado = cobrosValidosOrden.Sum(x => x.ImportePagado);
                var saldoAnt = Math.Round(totalDr - importePagado, 2, MidpointRounding.AwayFromZero);
                var saldoInsoluto = Math.Round(saldoAnt - detalle.ImportePagado, 2, MidpointRounding.AwayFromZero);

                // The factor is the share of the invoice paid now; 300 / 1160 ≈ 0.2586. A zero
                // total gives factor 0, which avoids a division by zero and makes every prorated
                // amount 0.
                var factorPago = totalDr == 0 ? 0 : detalle.ImportePagado / totalDr;
                var trasladosDR = new Dictionary<string, (string Impuesto, string TipoFactor, decimal TasaOCuota, decimal Base, decimal Importe)>();
                var retencionesDR = new Dictionary<string, (string Impuesto, string TipoFactor, decimal TasaOCuota, decimal Base, decimal Importe)>();

                if (xmlOriginal.Conceptos != null)
                {
                    foreach (var concepto in xmlOriginal.Conceptos)
                    {
                        var impuestos = concepto.Impuestos;
                        if (impuestos?.Traslados != null)
                        {
                            foreach (var traslado in impuestos.Traslados)
                            {
                                // Exempt transfers are skipped, so they never appear in the DR or
                                // P tax nodes.
                                if (string.Equals(traslado.TipoFactor, "Exento", StringComparison.OrdinalIgnoreCase))
                                    continue;

                                // Formatting the rate to six decimals groups equal rates under one
                                // key, such as "…|Tasa|0.160000", so the bases and amounts of all
                                // concepts with that tax add up together.
                                var keyT = $"{traslado.Impuesto}|{traslado.TipoFactor}|{traslado.TasaOCuota:0.000000}";
                                // A missing key leaves the default tuple with zero Base and
                                // Importe, so the first concept's values are added to 0.
                                trasladosDR.TryGetValue(keyT, out var curT);
                                trasladosDR[keyT] = (traslado.Impuesto, traslado.TipoFactor, traslado.TasaOCuota, curT.Base + traslado.Base, curT.Importe + traslado.Importe);
                            }
                        }

                        if (impuestos?.Retenciones != null)
                        {
                            foreach (var retencion in impuestos.Retenciones)
                            {
                                var keyR = $"{retencion.Impuesto}|{retencion.TipoFactor}|{retencion.TasaOCuota:0.000000}";
                                retencionesDR.TryGetValue(keyR, out var curR);
                                retencionesDR[keyR] = (retencion.Impuesto, retencion.TipoFactor, retencion.TasaOCuota, curR.Base + retencion.Base, curR.Importe + retencion.Importe);
                            }
                        }
                    }
                }

                var trasladosDRJson = new List<Dictionary<string, object?>>();
                foreach (var item in trasladosDR.Values)
                {
                    // The base is scaled by the paid share and rounded. For Tasa the tax is
                    // recomputed from that rounded base; otherwise the original amount is scaled.
                    // Example: base 1000 at 0.16 with factor 0.2586 gives BaseDR 258.62 and
                    // ImporteDR 41.38.
                    var baseDr = Math.Round(item.Base * factorPago, 2, MidpointRounding.AwayFromZero);
                    var impuestoDr = string.Equals(item.TipoFactor, "Tasa", StringComparison.OrdinalIgnoreCase)
                        ? Math.Round(baseDr * item.TasaOCuota, 2, MidpointRounding.AwayFromZero)
                        : Math.Round(item.Importe * factorPago, 2, MidpointRounding.AwayFromZero);

                    trasladosDRJson.Add(new Dictionary<string, object?>
                    {
                        { "BaseDR", Money(baseDr) },
                        { "ImpuestoDR", item.Impuesto },
                        { "TipoFactorDR", item.TipoFactor },
                        { "TasaOCuotaDR", item.TasaOCuota.ToString("0.000000", CultureInfo.InvariantCulture) },
                        { "ImporteDR", Money(impuestoDr) }
                    });

                    // The rounded per-invoice values are added into the payment-level map, so each
                    // P amount equals the sum of its DR amounts.
                    var keyTP = $"{item.Impuesto}|{item.TipoFactor}|{item.TasaOCuota:0.000000}";
                    trasladosP.TryGetValue(keyTP, out var cur);
                    trasladosP[keyTP] = (item.Impuesto, item.TipoFactor, item.TasaOCuota, cur.Base + baseDr, cur.Importe + impuestoDr);
                }

                var retencionesDRJson = new List<Dictionary<string, object?>>();
                foreach (var item in retencionesDR.Values)
                {
                    // Retentions are prorated by the same rule as transfers: a recomputed amount
                    // for Tasa and a scaled amount otherwise.
                    var baseDr = Math.Round(item.Base * factorPago, 2, MidpointRounding.AwayFromZero);
                    var retencionDr = string.Equals(item.TipoFactor, "Tasa", StringComparison.OrdinalIgnoreCase)
                        ? Math.Round(baseDr * item.TasaOCuota, 2, MidpointRounding.AwayFromZero)
                        : Math.Round(item.Importe * factorPago, 2, MidpointRounding.AwayFromZero);

                    retencionesDRJson.Add(new Dictionary<string, object?>
                    {
                        { "BaseDR", Money(baseDr) },
                        { "ImpuestoDR", item.Impuesto },
                        { "TipoFactorDR", item.TipoFactor },
                        { "TasaOCuotaDR", item.TasaOCuota.ToString("0.000000", CultureInfo.InvariantCulture) },
                        { "ImporteDR", Money(retencionDr) }
                    });

                    var keyRP = $"{item.Impuesto}|{item.TipoFactor}|{item.TasaOCuota:0.000000}";
                    retencionesP.TryGetValue(keyRP, out var curP);
                    retencionesP[keyRP] = (item.Impuesto, item.TipoFactor, item.TasaOCuota, curP.Base + baseDr, curP.Importe + retencionDr);
                }

                // Empty lists are left out entirely. ObjetoImpDR below becomes "02" when any tax
                // node exists and "01" otherwise.
                var impuestosDR = new Dictionary<string, object?>();
                if (trasladosDRJson.Count > 0)
                    impuestosDR["TrasladoDR"] = trasladosDRJson;
                if (retencionesDRJson.Count > 0)
                    impuestosDR["RetencionDR"] = retencionesDRJson;

                // A blank Serie in the original XML is sent as "A". The currency is fixed to MXN
                // with equivalence 1 for every related invoice.
                var doctoRelacionado = new Dictionary<string, object?>
                {
                    { "IdDocumento", detalle.Orden.FacturaId.Value.ToString() },
                    { "Serie", string.IsNullOrWhiteSpace(xmlOriginal.Serie) ? "A" : xmlOriginal.Serie },
                    { "Folio", xmlOriginal.Folio },
                    { "MonedaDR", "MXN" },
                    { "NumParcialidad", numeroParcialidad.ToString(CultureInfo.InvariantCulture) },
                    { "EquivalenciaDR", "1" },
                    { "ObjetoImpDR", impuestosDR.Count > 0 ? "02" : "01" },
                    { "ImpSaldoAnt", Money(saldoAnt) },
                    { "ImpPagado", Money(detalle.ImportePagado) },
                    { "ImpSaldoInsoluto", Money(saldoInsoluto) }
                };
                if (impuestosDR.Count > 0)
                    doctoRelacionado["ImpuestosDR"] = impuestosDR;
                doctosRelacionados.Add(doctoRelacionado);
            }

            // The payment-level tax nodes are built from the accumulated maps and, like the DR
            // nodes, are included only when non-empty.
            var impuestosP = new Dictionary<string, object?>();
            if (trasladosP.Count > 0)
            {
                impuestosP["TrasladosP"] = trasladosP.Values.Select(g => new Dictionary<string, object?>
                {
                    { "BaseP", Money(g.Base) },
                    { "ImpuestoP", g.Impuesto },
                    { "TipoFactorP", g.TipoFactor },
                    { "TasaOCuotaP", g.TasaOCuota.ToString("0.000000", CultureInfo.InvariantCulture) },
                    { "ImporteP", Money(g.Importe) }
                }).ToList();
            }

            if (retencionesP.Count > 0)
            {
                impuestosP["RetencionesP"] = retencionesP.Values.Select(g => new Dictionary<string, object?>
                {
                    { "BaseP", Money(g.Base) },
                    { "ImpuestoP", g.Impuesto },
                    { "TipoFactorP", g.TipoFactor },
                    { "TasaOCuotaP", g.TasaOCuota.ToString("0.000000", CultureInfo.InvariantCulture) },
                    { "ImporteP", Money(g.Importe) }
                }).ToList();
            }

            // FechaPago uses the sortable "s" format, and a null date is sent as null.
            // FormaDePagoP is fixed for every payment.
            var pagoJson = new Dictionary<string, object?>
            {
                { "FechaPago", pago.FechaPago?.ToString("s", CultureInfo.InvariantCulture) },
                { "FormaDePagoP", "03" },
                { "MonedaP", "MXN" },
                { "TipoCambioP", "1" },
                { "Monto", Money(total_monto) },
                { "DoctoRelacionado", doctosRelacionados }
            };

            if (impuestosP.Count > 0)
                pagoJson["ImpuestosP"] = impuestosP;

            var totales = new Dictionary<string, object?>();
            // Only tax code 002 at rates 0.16, 0.08 and 0 feeds these totals; any other rate is
            // left out. Decimal equality ignores trailing zeros, so 0.160000 matches 0.16m.
            decimal tBase16 = 0, tImp16 = 0, tBase8 = 0, tImp8 = 0, tBase0 = 0, tImp0 = 0;
            foreach (var g in trasladosP.Values)
            {
                if (g.Impuesto != "002") continue;
                if (g.TasaOCuota == 0.16m) { tBase16 += g.Base; tImp16 += g.Importe; }
                else if (g.TasaOCuota == 0.08m) { tBase8 += g.Base; tImp8 += g.Importe; }
                else if (g.TasaOCuota == 0.00m) { tBase0 += g.Base; tImp0 += g.Importe; }
            }

            // A rate's pair is emitted only when its base is positive. At rate 0 this yields the
            // base together with an amount of 0.
            if (tBase16 > 0) { totales["TotalTrasladosBaseIVA16"] = Money(tBase16); totales["TotalTrasladosImpuestoIVA16"] = Money(tImp16); }
            if (tBase8 > 0) { totales["TotalTrasladosBaseIVA8"] = Money(tBase8); totales["TotalTrasladosImpuestoIVA8"] = Money(tImp8); }
            if (tBase0 > 0) { totales["TotalTrasladosBaseIVA0"] = Money(tBase0); totales["TotalTrasladosImpuestoIVA0"] = Money(tImp0); }

            // Retention amounts are summed per tax code into the three totals, and each total is
            // emitted only when positive.
            decimal retIva = 0, retIsr = 0, retIeps = 0;
            foreach (var g in retencionesP.Values)
            {
                if (g.Impuesto == "002") retIva += g.Importe;
                else if (g.Impuesto == "001") retIsr += g.Importe;
                else if (g.Impuesto == "003") retIeps += g.Importe;
            }

            if (retIva > 0) totales["TotalRetencionesIVA"] = Money(retIva);
            if (retIsr > 0) totales["TotalRetencionesISR"] = Money(retIsr);
            if (retIeps > 0) totales["TotalRetencionesIEPS"] = Money(retIeps);
            totales["MontoTotalPagos"] = Money(total_monto);

            // The request combines the PAC credentials chosen by test mode, the emitter's CSD
            // files, a fixed zero-value "Pago" concept and the pagos20 node. fecha_expedicion uses
            // the server's local time.
            var body = new Dictionary<string, object>
            {
                { "version_cfdi", "4.0" },
                { "complemento", "pagos20" },
                { "validacion_local", "SI" },
                { "PAC", new Dictionary<string, object>
                    {
                        { "usuario", usaPruebas ? "DEMO700101XXX" : MultifacturasUsuarioProduccion },
                        { "pass", usaPruebas ? "DEMO700101XXX" : MultifacturasPasswordProduccion },
                        { "produccion", usaPruebas ? "NO" : "SI" }
                    }
                },
                { "conf", conf_p },
                { "factura", new Dictionary<string, object>
                    {
                        { "serie", "PAGOS19" },     //es constante
                        { "folio", pago.FolioPago.ToString(CultureInfo.InvariantCulture) },
                        { "Exportacion", "01" },    //es constante
                        { "fecha_expedicion", DateTime.Now.ToString("s", CultureInfo.InvariantCulture) },
                        { "tipocomprobante", "P" }, //es constante
                        { "moneda", "XXX" }, //es constante
                        { "LugarExpedicion", ObtenerLugarExpedicion(inquilinoId) },
                        { "subtotal", "0" },
                        {"total","0" }
                    }
                },
                {
                    "emisor", new Dictionary<string, object>
                    {
                        { "rfc", rfcEmisor },
                        { "nombre", nombreEmisor },
                        { "RegimenFiscal",regimenEmis }
                    }
                },
                { "receptor", new Dictionary<string, object>
                    {
                        { "rfc", factura.Cliente.Rfc },//aleatorio
                        { "nombre",factura.Cliente.Razon_social }, //aleatorio
                        { "UsoCFDI", "CP01" },     // es constante para pagos
                        { "DomicilioFiscalReceptor", direccion.Codigo_postal.ToString(CultureInfo.InvariantCulture) }, //aleatorio
                        { "RegimenFiscalReceptor", regimenFiscalReceptor } //aleatorio
                    }
                },
                {
                    "conceptos", new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>{
                            { "ClaveProdServ", "84111506" }, //es constante
                            { "ClaveUnidad", "ACT" }, //es constante
                            { "cantidad", "1" }, //es constante
                            { "descripcion", "Pago" },
                            { "valorunitario", "0" },
                            { "importe", "0" },
                            { "ObjetoImp", "01" },  //es constante
                        }
                    }
                },
                {
                    "pagos20", new Dictionary<string, object>
                    {
                        { "Pagos", new List<Dictionary<string, object?>> { pagoJson } },
                        { "Totales", totales }
                    }
                }
            };

            var timbradoResult = await _timbradoService.TimbrarJsonAsync(body);

            // A failed stamping returns the provider's code and message, and nothing is saved.
            if (!timbradoResult.Success)
            {
                return BadRequest($"error: ({timbradoResult.Codigo}) {timbradoResult.Mensaje}");
            }

            var uuidNuevo_str = timbradoResult.Uuid;
            // Guid.Parse throws if the returned UUID is not in GUID format.
            var uuidNuevo = Guid.Parse(uuidNuevo_str);

            // Guardar UUID y estado antes de subir el XML
            pago.FolioFiscal = uuidNuevo;
            factura.Estatus = EstadoFacturacion.Exitoso;
            // The UUID is saved before the XML upload. If a later step fails, a retry returns this
            // UUID at the early return instead of stamping again.
            context.SaveChanges();

            // On success, the XML bytes are assumed to be present.
            var xmlBytes = timbradoResult.XmlBytes!;
            using var xmlStream = new MemoryStream(xmlBytes);

            // Guardar XML
            var repositorio = new ArchivosRepositorio(cfdi, pagoRelaciones, logger);
            repositorio.UploadXML(xmlStream, inquilinoId);

            // Verificar que el CFDI se guardó correctamente en la DB
            var cfdiGuardado = await context.CFDImetadata.FirstOrDefaultAsync(x => x.ComprobanteId == uuidNuevo);
            // If no metadata row exists after the upload, one is rebuilt from the XML in MongoDB.
            // If that also yields null, the PagoId link is skipped but the FacturaOrden row is
            // still created.
            if (cfdiGuardado == null)
            {
                // Fallback: reconstruir desde el XML guardado en MongoDB
                cfdiGuardado = ReconstruirMetadataDesdeMongo(uuidNuevo);
                if (cfdiGuardado != null)
                    context.CFDImetadata.Add(cfdiGuardado);
            }
            // Establecer PagoId
            if (cfdiGuardado != null)
            {
                cfdiGuardado.PagoId = pago.PagoId;
                // The test marker set here is the same one excluded when inferring an order's
                // invoice, so test stamps never stand in for a real invoice.
                cfdiGuardado.Comentarios = usaPruebas ? FacturaOrdenPruebaComentario : null;
            }

            // Crear FacturaOrden
            var facturaOrdenNueva = new FacturaOrden
            {
                FacturaOrdenId = Guid.NewGuid(),
                FacturaId = uuidNuevo,
                OrdenId = factura.OrdenId,
                Comentarios = usaPruebas ? FacturaOrdenPruebaComentario : null,
            };
            // The new receipt is linked only to the request's OrdenId, even when the payment
            // covers several orders. The final SaveChangesAsync stores this link together with the
            // metadata changes.
            context.Add(facturaOrdenNueva);
            await context.SaveChangesAsync();
            return uuidNuevo;
        }
    }
}
