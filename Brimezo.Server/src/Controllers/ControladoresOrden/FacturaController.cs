using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Identity;
using Hangfire;
using Brimezo.Shared;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Server.Contexts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.CFDI33;
using Brimezo.Server.Objects;
using Brimezo.Server.Objects.CFDI;
using System.Globalization;
using Brimezo.Shared.Models.Contabilidad;
using Brimezo.Server.Services.Facturacion;
using Brimezo.Server.Services.Assets;
using Brimezo.Server.Services.Contabilidad;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Connections;
using MongoDB.Driver;
using System.Net.Mail;
using Microsoft.AspNetCore.RateLimiting;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brimezo.Server.Controllers.ControladoresOrden;

[Route("api/[controller]")]
[ApiController]
public partial class FacturaController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ICFDIService cfdi;
    private readonly ICFDIPagoRelacionService pagoRelaciones;
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly ITimbradoService _timbradoService;
    private readonly ISatConsultaService _satConsultaService;
    private readonly IAmbienteTimbradoCfdiService _ambienteTimbrado;
    private readonly IInquilinoAssetStore _assetStore;
    private readonly IPolizaOrdenService polizas;
    private readonly ILogger<FacturaController> logger;
    private MongoDbContext db = new MongoDbContext();
    private const string FacturaOrdenPruebaComentario = "PRUEBA";
    private const string MultifacturasUsuarioPruebas = "DEMO700101XXX";
    private const string MultifacturasPasswordPruebas = "DEMO700101XXX";
    private const string MultifacturasUsuarioProduccion = "<MULTIFACTURAS_USUARIO>";
    private const string MultifacturasPasswordProduccion = "<MULTIFACTURAS_PASSWORD>";

    public FacturaController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ICFDIService cfdi,
        ICFDIPagoRelacionService pagoRelaciones,
        IBackgroundJobClient backgroundJobClient,
        ITimbradoService timbradoService,
        ISatConsultaService satConsultaService,
        IAmbienteTimbradoCfdiService ambienteTimbrado,
        IInquilinoAssetStore assetStore,
        IPolizaOrdenService polizas,
        ILogger<FacturaController> logger)
    {
        this.context = context;
        this._userManager = userManager;
        this.cfdi = cfdi;
        this.pagoRelaciones = pagoRelaciones;
        this._backgroundJobClient = backgroundJobClient;
        this._timbradoService = timbradoService;
        this._satConsultaService = satConsultaService;
        this._ambienteTimbrado = ambienteTimbrado;
        this._assetStore = assetStore;
        this.polizas = polizas;
        this.logger = logger;
    }

    [HttpGet("AmbienteTimbrado")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public async Task<ActionResult<AmbienteTimbradoCfdiDTO>> ObtenerAmbienteTimbrado()
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        if (user == null)
        {
            return Unauthorized();
        }

        var inquilinoId = await context.Users
            .Where(x => x.Id == user.Id && x.Inquilino != null)
            .Select(x => (Guid?)x.Inquilino!.InquilinoId)
            .FirstOrDefaultAsync();

        if (!inquilinoId.HasValue)
        {
            return BadRequest("El usuario no pertenece a una empresa.");
        }

        return new AmbienteTimbradoCfdiDTO
        {
            Pruebas = await _ambienteTimbrado.UsaPruebasAsync(inquilinoId.Value)
        };
    }

    // Copia repetida: se compila Facturacion de FacturaController.SolicitarFacturacion.cs
#if false
    [HttpPost("SolicitarFacturacion")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public async Task<ActionResult<Guid>> SolicitarFacturacion(
        [FromBody] SolicitudFacturaRequest request)
    {
        if (request.FacturaId == Guid.Empty)
        {
            return BadRequest("Factura no válida.");
        }

        var factura = await context.Facturas
            .FirstOrDefaultAsync(x => x.FacturaId == request.FacturaId);

        if (factura == null)
        {
            return NotFound("No se encontró la factura.");
        }

        if (factura.Tipo == TipoDocumentoCFDI.PAGO && request.ModoPruebas == true)
        {
            return BadRequest("La facturacion en pruebas de complementos de pago queda deshabilitada.");
        }

        if (factura.ComprobanteId.HasValue && factura.ComprobanteId.Value != Guid.Empty)
        {
            return BadRequest("La factura ya cuenta con UUID.");
        }

        factura.MetodoPago = request.MetodoPago;
        factura.FormaPago = request.FormaPago;
        factura.TipoRelacion = request.TipoRelacion;

        context.Set<Factura>().Update(factura);
        await context.SaveChangesAsync();

        // Encolar FacturarInmediato en background
        _backgroundJobClient.Enqueue(() =>
            FacturarInmediato(factura.FacturaId, request.ModoPruebas));

        return Ok(factura.FacturaId);
    }
#endif

    // Copia repetida: se compila SolicitudReemisionCFDI de FacturaController.ReemisionCFDI.cs
#if false
    [HttpPost("SolicitarReemision")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public async Task<ActionResult<Guid>> SolicitarReemision(
        [FromBody] SolicitudReemisionCFDIRequest request)
    {
        if (request.FacturaId == Guid.Empty)
        {
            return BadRequest("Factura no valida.");
        }

        var factura = await context.Facturas
            .FirstOrDefaultAsync(x => x.FacturaId == request.FacturaId);

        if (factura == null)
        {
            return NotFound("No se encontro la factura.");
        }

        if (factura.Tipo != TipoDocumentoCFDI.INGRESO)
        {
            return BadRequest("Solo se pueden reemitir facturas de ingreso (PPD).");
        }

        if (factura.StatusCFDI != StatusCFDI.Cancelado)
        {
            return BadRequest("La factura debe estar cancelada ante el SAT para poder reemitirse.");
        }

        if (factura.Saldo != factura.Subtotal)
        {
            return BadRequest("La factura ya tiene pagos aplicados. No se puede reemitir hasta cancelar los pagos primero.");
        }

        factura.MetodoPago = request.MetodoPago;
        factura.FormaPago = request.FormaPago;
        factura.TipoRelacion = request.TipoRelacion;

        context.Set<Factura>().Update(factura);
        await context.SaveChangesAsync();

        _backgroundJobClient.Enqueue(() =>
            FacturarInmediato(factura.FacturaId, request.ModoPruebas));

        return Ok(factura.FacturaId);
    }
#endif

    [HttpPost]
    public async Task<ActionResult<Guid>> Post(Factura factura)
    {
        await Task.CompletedTask;
        return BadRequest("Endpoint legacy de facturacion directa deshabilitado; use api/Factura/SolicitarFacturacion.");
    }

    // Copia repetida: se compila CrearFacturaComplementoPago de FacturaController.ComplementoPago.cs
#if false
    [HttpPost]
    [Route("FacturarPago/")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public async Task<ActionResult<Guid>> PostPago(Factura factura)
    {
        var result = await FacturarPagoRest(factura);
        return result;
    }

    private async Task<ActionResult<Guid>> FacturarPagoRest(Factura factura)
    {
        var modelo = await pagoRelaciones.ObtenerModeloComplementoPagoAsync(factura);
        if (modelo == null)
        {
            return BadRequest("No se encontro ningun modelo de complemento de pago.");
        }

        var emisor = ObtenerEmisor(modelo.InquilinoId);
        var pruebasEmisor = await _ambienteTimbrado.UsaPruebasAsync(modelo.InquilinoId);

        var pagoNuevo = new Pagos
        {
            Comentarios = factura.Comentarios,
            ClienteId = modelo.DocumentoRelacionado.Pago.ClienteId,
            FacturaId = modelo.DocumentoRelacionado.Pago.FacturaId,
            FormaPago = factura.FormaPago,
            MetodoPago = factura.MetodoPago,
            CfdiRelacionado = modelo.DocumentoRelacionado.Pago.CfdiRelacionado,
            FormaPagoId = modelo.DocumentoRelacionado.Pago.FormaPagoId,
            MetodoDePagoId = modelo.DocumentoRelacionado.Pago.MetodoDePagoId,
            Estado = PagoStatus.Timbrado,
            Monto = modelo.DocumentoRelacionado.TotalPagado,
            FechaPago = modelo.DocumentoRelacionado.FechaPago
        };

        var pago = await context.PagoOrden.AddAsync(pagoNuevo);
        await context.SaveChangesAsync();
        modelo.DocumentoRelacionado.Pago.Id = Guid.NewGuid();
        modelo.DocumentoRelacionado.Pago.PagoId = pago.Entity.Id;
        pago.Entity.CfdiRelacionado = modelo.DocumentoRelacionado.Pago.Id;

        context.PagoOrden.Update(pago.Entity);
        await context.SaveChangesAsync();

        var productServiceId = GetRequiredConcepto(modelo.InquilinoId, TipoDeConcepto.CFDIKeyProdutoServicePagoNomina).Valor;
        var version33 = GetConceptoValue(modelo.InquilinoId, TipoDeConcepto.VersionComplementoPagos33);

        if (factura.Version.Equals("33") || (string.Equals(version33, "true", StringComparison.OrdinalIgnoreCase)))
        {
            cfdi.FacturaPago33(pagoNuevo, modelo, pruebasEmisor);
            await context.SaveChangesAsync();
            return Ok(factura.FacturaId);
        }

        modelo.DocumentoRelacionado.Pago.Id = Guid.NewGuid();
        modelo.DocumentoRelacionado.Pago.PagoId = pago.Entity.Id;
        pago.Entity.CfdiRelacionado = modelo.DocumentoRelacionado.Pago.Id;
        pago.Entity.ProductoServicio = productServiceId;
        pago.Entity.LugarExpedicion = ObtenerLugarExpedicion(modelo.InquilinoId, GetRequiredConcepto(modelo.InquilinoId, TipoDeConcepto.CFDILugarExpedicion).Valor);

        context.PagoOrden.Update(pago.Entity);
        await context.SaveChangesAsync();

        pruebasEmisor = await _ambienteTimbrado.UsaPruebasAsync(modelo.InquilinoId);
        await cfdi.FacturaPago(pagoNuevo, modelo, pruebasEmisor);
        await context.SaveChangesAsync();
        return Ok(factura.FacturaId);
    }
#endif

    private Concepto GetRequiredConcepto(Guid inquilinoId, TipoDeConcepto tipo)
    {
        var concepto = context.Conceptos.FirstOrDefault(x => x.InquilinoId == inquilinoId && x.Tipo == tipo);
        if (concepto == null || string.IsNullOrWhiteSpace(concepto.Valor))
        {
            throw new InvalidOperationException($"No esta configurado {tipo} para el inquilino {inquilinoId}");
        }

        return concepto;
    }

    private string GetConceptoValue(Guid inquilinoId, TipoDeConcepto tipo)
    {
        return context.Conceptos
            .Where(x => x.InquilinoId == inquilinoId && x.Tipo == tipo)
            .Select(x => x.Valor)
            .FirstOrDefault();
    }

    private (string Rfc, string Nombre, string RegimenFiscal) ObtenerEmisor(Guid inquilinoId)
    {
        var rfc = GetConceptoValue(inquilinoId, TipoDeConcepto.RFC_EMISOR);
        var nombre = GetConceptoValue(inquilinoId, TipoDeConcepto.NOMBRE_EMISOR);
        var regimen = GetConceptoValue(inquilinoId, TipoDeConcepto.REGIMEN_EMISOR);

        if (!string.IsNullOrWhiteSpace(rfc) && !string.IsNullOrWhiteSpace(nombre) && !string.IsNullOrWhiteSpace(regimen))
        {
            return (rfc, nombre, regimen);
        }

        if (inquilinoId == Guid.Parse("f54e6b72-2fb3-442f-20c2-08d859954c80"))
        {
            return ("EJUA900101AB1", "EMISOR EJEMPLO UNO", "612");
        }

        if (inquilinoId == Guid.Parse("4b174552-cc9a-4456-8f58-7448299a0bd2"))
        {
            return ("EJDO580101CD2", "EMISOR EJEMPLO DOS", "612");
        }

        if (inquilinoId == Guid.Parse("0a8f671d-490a-422e-a1f0-c074aa697e14"))
        {
            return ("EJE210101EF3", "BRIMEZOMX", "601");
        }

        throw new InvalidOperationException($"Datos del emisor no configurados para el inquilino {inquilinoId}");
    }

    private string ObtenerLugarExpedicion(Guid inquilinoId, string fallback = null)
    {
        var lugar = GetConceptoValue(inquilinoId, TipoDeConcepto.LugarExpedicion);
        if (!string.IsNullOrWhiteSpace(lugar))
        {
            return lugar;
        }

        return fallback;
    }

    private static string Money(decimal value)
    {
        return value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    // ============================================================
    // INGRESO
    // ============================================================
    [HttpPost]
    [Route("FacturarIngreso/{idIngreso}/{prueba}")]
    public async Task<ActionResult<Guid>> PostIngreso(Guid idIngreso, bool prueba)
    {
        await Task.CompletedTask;
        return BadRequest("Endpoint legacy de ingreso pendiente de migrar a APIREST.");
    }

    // ============================================================
    // NOMINA
    // ============================================================
    [HttpPost]
    [Route("FacturarNomina/{idNomina}/{idEmpleado}/{prueba}")]
    public async Task<ActionResult<Guid>> PostNomina(Guid idNomina, Guid idEmpleado, bool prueba)
    {
        await Task.CompletedTask;
        return BadRequest("Endpoint legacy de nomina pendiente de migrar a APIREST.");
    }

    // Copia repetida: se compila CancelarCFDI de FacturaController.CancelarCFDI.cs
#if false
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    [HttpPut("CancelarCFDI")]
    public async Task<ActionResult<CancelarCFDIResultadoDTO>> CancelarCFDI(
        [FromBody] CancelarCFDIDTO dto)
    {
        if (dto.FacturaId == Guid.Empty)
        {
            return BadRequest("Factura no válida.");
        }

        if (!new[] { "01", "02", "03", "04" }.Contains(dto.MotivoCancelacion))
        {
            return BadRequest("Motivo de cancelación inválido. Usa 01, 02, 03 o 04.");
        }

        var factura = await context.Facturas
            .FirstOrDefaultAsync(f => f.FacturaId == dto.FacturaId);

        if (factura is null)
        {
            return NotFound("Factura no encontrada.");
        }

        if (factura.StatusCFDI == Brimezo.Shared.Models.Ordenes.StatusCFDI.Cancelado)
        {
            return BadRequest("La factura ya está cancelada.");
        }

        // --- 1. Leer certificados ---
        var credentialBag = _assetStore.GetCredentialBag(factura.InquilinoId);
        if (string.IsNullOrEmpty(credentialBag.CerB64) || string.IsNullOrEmpty(credentialBag.KeyB64))
        {
            return BadRequest(
                $"Los archivos CSD del emisor no están configurados para el inquilino {factura.InquilinoId}."
            );
        }

        var cerBytes = Convert.FromBase64String(credentialBag.CerB64);
        var keyBytes = Convert.FromBase64String(credentialBag.KeyB64);

        var pruebasEmisor = await _ambienteTimbrado.UsaPruebasAsync(factura.InquilinoId);
        var finkok = new FinkokService(pruebasEmisor);

        // --- 2. Intentar recovery del metadata si no existe ---
        var metadata = await context.CFDImetadata
            .FirstOrDefaultAsync(c => c.ComprobanteId == dto.FacturaId);

        if (metadata is null)
        {
            var totalFactura = ObtenerTotalDesdeMongo(dto.FacturaId);
            metadata = ReconstruirMetadataDesdeMongo(dto.FacturaId);
        }

        if (metadata is not null && await CfdiFueEmitidoEnPruebasAsync(metadata) != pruebasEmisor)
        {
            return BadRequest("La cancelacion debe realizarse con el mismo proveedor usado para el timbrado.");
        }

        if (metadata is not null)
        {
            if (TieneSolicitudCancelacionPendiente(metadata))
            {
                var consulta = dto.PreferirSatAutoritativo
                    ? await _satConsultaService.ConsultarPorMetadataAsync(metadata)
                    : await finkok.ConsultarCFDI(new FinkokQueryParamsDTO
                    {
                        RfcEmisor = metadata.RFCEmisor,
                        RfcReceptor = metadata.RFCReceptor,
                        Total = metadata.Total ?? default,
                        Uuid = dto.FacturaId
                    });

                if (!consulta.EsconsultaValida
                    || consulta.Status != FinkokConsultaStatus.Cancelado)
                {
                    return BadRequest(consulta.Message);
                }

                var cancelacionYaRegistrada = await context.CFDIsCanceladas
                    .AnyAsync(c => c.FacturaId == factura.FacturaId);

                if (!cancelacionYaRegistrada)
                {
                    context.CFDIsCanceladas.Add(new CFDICancelado
                    {
                        FacturaReferenciaId = factura.FacturaId,
                        MotivoCancelacion = "Recuperada de consulta",
                        NumeroRelacion = dto.FolioSustitucion,
                        UsuarioQueCancela = factura.Emisor,
                        FacturaId = dto.FacturaId,
                        Vencida = consulta.EsVencida == true,
                        CFDI = consulta.Comprobante
                    });

                    factura.StatusCFDI = Brimezo.Shared.Models.Ordenes.StatusCFDI.Cancelado;
                    metadata.Cancelada = true;
                    metadata.FechaCancelacion = consulta.FechaCancelacionUtc;
                    metadata.EstadoCancelacion = "Vigente";

                    context.CFDImetadata.Update(metadata);
                    context.Facturas.Update(factura);
                    await context.SaveChangesAsync();
                }

                return Ok(new CancelarCFDIResultadoDTO
                {
                    Exito = true,
                    Mensaje = "La factura ya aparecia cancelada en el proveedor/SAT; se registro la cancelacion.",
                    Uuid = dto.FacturaId,
                    MotivoCancelacion = dto.MotivoCancelacion,
                    FechaCancelacion = consulta.FechaCancelacionUtc,
                    Vencida = consulta.EsVencida == true
                });
            }

            try
            {
                var devolucionIvaOnTransit = await finkok.ObtenerDevolucionIvaOnTransitAsync(metadata);
                if (devolucionIvaOnTransit.Exito && devolucionIvaOnTransit.ConsultaPendiente)
                {
                    return BadRequest(devolucionIvaOnTransit.Mensaje);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "CancelarCFDI - Error consultando OnTransit para UUID {Uuid}", dto.FacturaId);
            }
        }
        else
        {
            logger.LogWarning(
                "CancelarCFDI - No se localizó CFDImetadata para {FacturaId}, uso de defaults",
                dto.FacturaId
            );
        }

        // --- 3. Firmar la serie MF_Timbra_CFDI_40 ---
        var acuseRecibo = await _timbradoService.ObtenerAcuseAceptacionCancelacionAsync(
            factura.InquilinoId,
            dto.FacturaId);

        if (!acuseRecibo.Exito)
        {
            return BadRequest(new
            {
                error = acuseRecibo.Mensaje,
                codigoSat = acuseRecibo.CodigoSat
            });
        }

        var certificadoAcuse = !string.IsNullOrWhiteSpace(acuseRecibo.CertificadoAcuse)
            ? acuseRecibo.CertificadoAcuse
            : acuseRecibo.CertificadoSat;

        if (string.IsNullOrWhiteSpace(acuseRecibo.SignatureAcuse)
            || string.IsNullOrWhiteSpace(certificadoAcuse))
        {
            return BadRequest(new
            {
                error = "SAT no devolvió firma o certificado del acuse.",
                codigoSat = acuseRecibo.CodigoSat,
                serieFirmar = acuseRecibo.SerieFirmar,
                timeStampSerie = acuseRecibo.TimeStampSerie,
                sat_signature = acuseRecibo.SignatureAcuse,
                codeAuth = acuseRecibo.CodeAuth,
                mensajeSat = acuseRecibo.Mensaje,
                mensaje = acuseRecibo.Mensaje,
                // Debug: payload exacto para probar en Postman
                debugSerieFirmar = acuseRecibo.SerieFirmar,
                debugTimeStampSerie = acuseRecibo.TimeStampSerie,
                debugCertificadoPrefix = certificadoAcuse?[..Math.Min(60, certificadoAcuse?.Length ?? 0)]
            });
        }

        // --- 4. Llamar cancel con todos los parámetros ---
        var result = await finkok.CancelarTimbre(new FinkokCancelDTO
        {
            Uuid = dto.FacturaId.ToString(),
            RfcEmisor = factura.Emisor,
            CertificadoCer = cerBytes,
            PrivateKeyKey = keyBytes,
            PassPhrase = credentialBag.Password,
            MotivoCancelacion = dto.MotivoCancelacion,
            FolioSustitucion = dto.FolioSustitucion,
            // Parámetros obligatorios SAT desde cancel v0.2
            CodeAuth = acuseRecibo.CodeAuth,
            SerieFirmar = acuseRecibo.SerieFirmar,
            TimeStampSerie = acuseRecibo.TimeStampSerie,
            SatSignature = acuseRecibo.SignatureAcuse,
            CertificadoCfdiSat = certificadoAcuse
        });

        if (!result.Exito)
        {
            var payloadDebug = new Dictionary<string, object>
            {
                ["uuid"] = dto.FacturaId.ToString(),
                ["rfcEmisor"] = factura.Emisor,
                ["motivoCancelacion"] = dto.MotivoCancelacion,
                ["folioSustitucionLongitud"] = dto.FolioSustitucion?.Length ?? 0,
                ["codeAuth"] = acuseRecibo.CodeAuth,
                ["serieFirmar"] = acuseRecibo.SerieFirmar,
                ["timeStampSerie"] = acuseRecibo.TimeStampSerie,
                ["satSignatureLongitud"] = acuseRecibo.SignatureAcuse.Length,
                ["certificadoAcuseLongitud"] = certificadoAcuse.Length,
                ["passwordLongitud"] = credentialBag.Password?.Length ?? 0
            };

            return BadRequest(new
            {
                error          = result.Mensaje,
                codigoSatLocal = result.CodigoSat,
                detalleProveedor = result.DetalleProveedor,
                payloadDebug = SerializarCancelacionParaDepuracion(payloadDebug),
                rawXmlEnviado  = result.RawXmlEnviado,
                rawXmlRecibido = result.RawXmlRecibido,
                jsonEnviado    = FormatearJsonParaDepuracion(result.RawRequest),
                jsonRespuesta  = FormatearJsonParaDepuracion(result.RawResponse)
            });
        }

        if (pruebasEmisor && !string.IsNullOrWhiteSpace(result.RawResponse))
        {
            var csvRecord = new Brimezo.Server.Objects.CFDI.CvsCancelRecord();
            if (csvRecord.DeserializerCsv(result.RawResponse.Split('\n')[0] + "\n" + string.Join("\n", result.RawResponse.Split('\n').Skip(1).Where(l => string.IsNullOrWhiteSpace(l) == false))))
            {
            }
        }

        // --- 5. Actualizar BD ---
        if  (metadata is not null)
        {
            metadata.Cancelada          = true;
            metadata.FechaCancelacion   = result.FechaCancelacion ?? DateTime.UtcNow;
            metadata.EstadoCancelacion  = "Pendiente de aceptar";

            context.CFDImetadata.Update(metadata);
            await context.SaveChangesAsync();
        }

        // Hangfire: consulta status final del SAT en 5 min (async_cancel_response v0.2)
        if (metadata is not null)
        {
            _backgroundJobClient.Enqueue(() =>
                ConsultarEstadoCancelacionPostSat(
                    dto.FacturaId,
                    metadata.RFCEmisor!,
                    metadata.RFCReceptor!,
                    metadata.Total ?? 0,
                    factura.InquilinoId));
        }

        return Ok(new CancelarCFDIResultadoDTO
        {
            Exito            = true,
            Mensaje          = result.Mensaje,
            Uuid             = dto.FacturaId,
            MotivoCancelacion = dto.MotivoCancelacion,
            FechaCancelacion = result.FechaCancelacion
        });
    }
#endif

    // --- Helpers privados ---

    private static string SerializarCancelacionParaDepuracion(
        Dictionary<string, object> payload)
    {
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    private static string? FormatearJsonParaDepuracion(string? rawResponse)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            return null;
        }

        try
        {
            var jsonNode = System.Text.Json.Nodes.JsonNode.Parse(rawResponse);
            if (jsonNode is null)
            {
                return rawResponse;
            }

            return jsonNode.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }
        catch (System.Text.Json.JsonException)
        {
            return rawResponse;
        }
    }

    private static decimal? ObtenerTotalDesdeMongo(Guid uuid)
    {
        try
        {
            var ctx = new Contexts.MongoDbContext();
            const string field = "Complemento.TimbreFiscalDigital.UUID";
            var uuidValues = new[] { uuid.ToString().ToUpperInvariant(), uuid.ToString().ToLowerInvariant() };

            var f40 = MongoDB.Driver.Builders<Brimezo.Shared.Models.CFDI4.Comprobante>.Filter.In(field, uuidValues);
            var d40 = ctx.XML4.Find(f40).FirstOrDefault();
            if (d40 != null) return d40.Total;

            var f33 = MongoDB.Driver.Builders<Brimezo.Shared.Models.CFDI33.Comprobante>.Filter.In(field, uuidValues);
            var d33 = ctx.XMLs.Find(f33).FirstOrDefault();
            return d33?.Total;
        }
        catch
        {
            return null;
        }
    }

    private static CFDImetadata? ReconstruirMetadataDesdeMongo(Guid uuid)
    {
        try
        {
            var ctx = new Contexts.MongoDbContext();
            const string field = "Complemento.TimbreFiscalDigital.UUID";
            var uuidValues = new[] { uuid.ToString().ToUpperInvariant(), uuid.ToString().ToLowerInvariant() };

            var f40 = MongoDB.Driver.Builders<Brimezo.Shared.Models.CFDI4.Comprobante>.Filter.In(field, uuidValues);
            var d40 = ctx.XML4.Find(f40).FirstOrDefault();
            if (d40 != null)
            {
                return new CFDImetadata
                {
                    ComprobanteId = uuid,
                    TipoDeComprobante = d40.TipoDeComprobante?.ToString(),
                    VersionCFDI = string.IsNullOrWhiteSpace(d40.Version) ? "40" : d40.Version.Replace(".", string.Empty),
                    RFCEmisor = d40.Emisor?.Rfc,
                    RFCReceptor = d40.Receptor?.Rfc,
                    FechaEmision = d40.Fecha,
                    Serie = d40.Serie,
                    Folio = d40.Folio,
                    Cancelada = false
                };
            }

            var f33 = MongoDB.Driver.Builders<Brimezo.Shared.Models.CFDI33.Comprobante>.Filter.In(field, uuidValues);
            var d33 = ctx.XMLs.Find(f33).FirstOrDefault();
            if (d33 == null)
            {
                return null;
            }

            return new CFDImetadata
            {
                ComprobanteId = uuid,
                TipoDeComprobante = d33.TipoDeComprobante.ToString(),
                VersionCFDI = string.IsNullOrWhiteSpace(d33.Version) ? "33" : d33.Version.Replace(".", string.Empty),
                RFCEmisor = d33.Emisor?.Rfc,
                RFCReceptor = d33.Receptor?.Rfc,
                FechaEmision = d33.Fecha,
                Serie = d33.Serie,
                Folio = d33.Folio,
                Cancelada = false
            };
        }
        catch
        {
            return null;
        }
    }

    private async Task<bool> CfdiFueEmitidoEnPruebasAsync(CFDImetadata metadata)
    {
        if (AmbienteTimbradoCfdiService.CfdiFueEmitidoEnPruebas(metadata))
        {
            return true;
        }

        return await context.FacturaOrden
            .AsNoTracking()
            .AnyAsync(x => x.FacturaId == metadata.ComprobanteId
                        && x.Comentarios == FacturaOrdenPruebaComentario);
    }

    private static string? ExtraerCodigoSatMultifacturas(string? rawResponse)
    {
        var codigoSat = ExtraerDatoMultifacturas(
            rawResponse,
            "codigo_sat",
            "codigoSat",
            "codigo_cancelacion",
            "estatus_uuid",
            "EstatusUUID");

        if (EsCodigoCancelacionSat(codigoSat))
        {
            return codigoSat;
        }

        var acuse = ExtraerDatoMultifacturas(rawResponse, "acuse", "acuse_cancelacion", "acuseCancelacion", "archivo_cancelacion", "xml");
        var acuseDecodificado = DecodificarBase64SiAplica(acuse);

        if (!string.IsNullOrWhiteSpace(acuseDecodificado)
            && acuseDecodificado.TrimStart().StartsWith("<", StringComparison.Ordinal))
        {
            try
            {
                var acuseXml = new System.Xml.XmlDocument { XmlResolver = null };
                acuseXml.LoadXml(acuseDecodificado);

                codigoSat = acuseXml
                    .SelectSingleNode("//*[local-name()='EstatusUUID']")
                    ?.InnerText?.Trim();

                if (EsCodigoCancelacionSat(codigoSat))
                {
                    return codigoSat;
                }
            }
            catch (System.Xml.XmlException)
            {
                // Algunos proveedores devuelven el acuse en un formato que no conviene asumir.
            }
        }

        var mensaje = ExtraerDatoMultifacturas(
            rawResponse,
            "codigo_mf_texto",
            "Codigo_MF_Texto",
            "mensaje",
            "message",
            "mf_texto");

        var match = Regex.Match(
            mensaje ?? string.Empty,
            @"(?<!\d)(20[1-9]|21[0-2])(?!\d)");

        if (!match.Success)
        {
            return null;
        }

        return match.Value;
    }

    private static bool EsCodigoCancelacionSat(string? valor)
    {
        return !string.IsNullOrWhiteSpace(valor)
            && Regex.IsMatch(valor.Trim(), @"^(20[1-9]|21[0-2])$");
    }

    private static string? ExtraerDatoMultifacturas(string? rawResponse, params string[] nombres)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            return null;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(rawResponse);
            return BuscarDatoJson(doc.RootElement, nombres);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string? BuscarDatoJson(
        System.Text.Json.JsonElement elemento,
        IReadOnlyCollection<string> nombres)
    {
        if (elemento.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var propiedad in elemento.EnumerateObject())
            {
                if (nombres.Any(nombre => string.Equals(propiedad.Name, nombre, StringComparison.OrdinalIgnoreCase)))
                {
                    if (propiedad.Value.ValueKind != System.Text.Json.JsonValueKind.Object
                        && propiedad.Value.ValueKind != System.Text.Json.JsonValueKind.Array)
                    {
                        return propiedad.Value.ValueKind == System.Text.Json.JsonValueKind.String
                            ? propiedad.Value.GetString()
                            : propiedad.Value.ToString();
                    }
                }
            }

            foreach (var propiedad in elemento.EnumerateObject())
            {
                var valor = BuscarDatoJson(propiedad.Value, nombres);
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    return valor;
                }
            }
        }
        else if (elemento.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var valorArray in elemento.EnumerateArray())
            {
                var valor = BuscarDatoJson(valorArray, nombres);
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    return valor;
                }
            }
        }

        return null;
    }

    private static string? DecodificarBase64SiAplica(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return null;
        }

        var limpio = valor.Trim();
        if (limpio.StartsWith("<", StringComparison.Ordinal))
        {
            return limpio;
        }

        try
        {
            var bytes = Convert.FromBase64String(limpio);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (FormatException)
        {
            return limpio;
        }
    }

    private static bool TieneSolicitudCancelacionPendiente(CFDImetadata? metadata)
    {
        return metadata is not null
            && !metadata.Cancelada
            && !string.IsNullOrWhiteSpace(metadata.EstadoCancelacion)
            && !string.Equals(metadata.EstadoCancelacion, "Vigente", StringComparison.OrdinalIgnoreCase);
    }

    // Copia repetida: se compila ObtenerPagosIdDeFacturaUUID de FacturaController.PagosDeFactura.cs
#if false
    private async Task<List<Guid>> ObtenerComplementosPagoVigentes(Guid facturaId)
    {
        const int tipoIngreso = (int)TipoDocumentoCFDI.INGRESO;
        const int tipoPago = (int)TipoDocumentoCFDI.PAGO;
        const int estadoCancelado = (int)Brimezo.Shared.Models.Ordenes.StatusCFDI.Cancelado;

        var idsCadena = await context.Database
            .SqlQuery<string>($@"
        SELECT CAST(cfdi_pago.FacturaId AS NVARCHAR(36)) AS Value
        FROM Facturas factura
        INNER JOIN Facturas cfdi_pago
            ON cfdi_pago.ComprobanteId = factura.CFDIPagoId
            AND cfdi_pago.Tipo = {tipoPago}
            AND cfdi_pago.StatusCFDI <> {estadoCancelado}
        WHERE factura.FacturaId = {facturaId}
            AND factura.Tipo = {tipoIngreso}
            AND factura.CFDIPagoId IS NOT NULL

        UNION

        SELECT CAST(cfdi_pago.FacturaId_ AS NVARCHAR(36)) AS Value
        FROM FacturaPagadaPagada relacion
        INNER JOIN Facturas cfdi_pago
            ON cfdi_pago.FacturaId = relacion.FacturaId_
            AND cfdi_pago.Tipo = {tipoPago}
            AND cfdi_pago.StatusCFDI <> {estadoCancelado}
        WHERE relacion.FacturaId = {facturaId}
    ")
            .ToListAsync();

        return idsCadena
            .Where(id => Guid.TryParse(id, out _))
            .Select(id => Guid.Parse(id))
            .Distinct()
            .ToList();
    }
#endif

    private static string DescripcionCodigoSat(string? codigo)
    {
        return codigo switch
        {
            "201" => "Solicitud de cancelacion aceptada",
            "202" => "CFDI previamente cancelado",
            "203" => "El UUID no corresponde a un CFDI del emisor (revisa el certificado y RFC)",
            "204" => "CFDI no aplicable para cancelacion",
            "205" => "El UUID no existe en el SAT (puede tardar unas horas en registrarse)",
            "206" => "El UUID no corresponde a un CFDI apto para cancelacion",
            "207" => "No se especificó un motivo válido o el CFDI de sustitución no cumple los requisitos",
            "208" => "El folio de sustitución es inválido",
            "209" => "El folio de sustitución no debe enviarse para este motivo",
            "210" => "La solicitud está fuera de la fecha límite de cancelación",
            "211" => "La factura global está fuera de la fecha límite de cancelación",
            "212" => "La relación de sustitución no es válida o no existe",
            _     => "Codigo no reconocido; revisa el detalle en el portal del SAT"
        };
    }
}
