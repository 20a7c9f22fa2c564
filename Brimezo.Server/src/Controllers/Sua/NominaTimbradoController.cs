/*
 * Prepares, stamps, stores and renders payroll receipts, always scoped to the tenant of the
 * signed-in user. PrepararInterno builds a draft from three sources: the employee record, a saved
 * per-employee configuration, and the XML of the employee's last ordinary receipt. It seeds the
 * perception and deduction lines, adds the period's incidences, recomputes the social-security
 * deduction, ISR and subsidy, and collects warnings and missing items. Timbrar reruns that draft,
 * swaps in the lines the client confirmed and revalidates. It then takes a folio, sends a
 * dictionary payload to the stamping service, and saves the receipt, a metadata row and the
 * applied incidences in one SaveChanges. The PDF endpoints read the stored XML, falling back to a
 * gzip copy held in a second SQL database.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Data.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Brimezo.Server.Contexts;
using Brimezo.Server.Objects.CFDI;
using Brimezo.Server.Reportes;
using Brimezo.Server.Services.Assets;
using Brimezo.Server.Services.Facturacion;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Sat;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Server.Controllers.Sua;

/// <summary>
/// Only bearer-authenticated users in role admin reach these actions, and the tenant is never taken
/// from the request: every action resolves it through InquilinoActualAsync and filters each query
/// by it.
/// </summary>
[ApiController]
[Route("api/Sua/nomina-timbrado")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class NominaTimbradoController : ControllerBase
{
    /// <summary>
    /// Account pairs for the stamping service's test and production modes. ConstruirPayload writes
    /// one pair into the PAC block, chosen by the test flag that Timbrar gets from the server-side
    /// environment service.
    /// </summary>
    private const string UsuarioPruebas       = "DEMO700101XXX";
    private const string PasswordPruebas      = "DEMO700101XXX";
    private const string UsuarioProduccion    = "PAC_USUARIO_PRODUCCION";
    private const string PasswordProduccion   = "PAC_PASSWORD_PRODUCCION";

    /// <summary>
    /// One context serves every query here; in Timbrar the receipt, the metadata row and the
    /// incidence updates are only tracked until the single SaveChangesAsync near the end commits
    /// them together.
    /// </summary>
    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> userManager;
    private readonly ITimbradoService timbrado;
    private readonly IFolioService folios;
    /// <summary>
    /// Source of the tenant's certificate and private key as base64 strings; both the preview check
    /// and the stamping call read them fresh on each request.
    /// </summary>
    private readonly IInquilinoAssetStore assets;
    private readonly ICFDIService cfdi;
    private readonly ICFDIPagoRelacionService pagoRelaciones;
    /// <summary>
    /// Decides per tenant whether stamping runs in test mode; Timbrar overwrites whatever test flag
    /// the client sent with its answer.
    /// </summary>
    private readonly IAmbienteTimbradoCfdiService ambienteTimbrado;
    /// <summary>
    /// Null when no NominaSource connection string is configured; CargarXmlFuente then returns null
    /// at once, so only XML stored on the receipts can be used.
    /// </summary>
    private readonly string? conexionNominaFuente;

    public NominaTimbradoController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ITimbradoService timbrado,
        IFolioService folios,
        IInquilinoAssetStore assets,
        ICFDIService cfdi,
        ICFDIPagoRelacionService pagoRelaciones,
        IAmbienteTimbradoCfdiService ambienteTimbrado,
        IConfiguration configuration)
    {
        this.context = context;
        this.userManager = userManager;
        this.timbrado = timbrado;
        this.folios = folios;
        this.assets = assets;
        this.cfdi = cfdi;
        this.pagoRelaciones = pagoRelaciones;
        this.ambienteTimbrado = ambienteTimbrado;
        conexionNominaFuente = configuration.GetConnectionString("NominaSource");
    }

    /// <summary>
    /// Read-only preview of what Timbrar would stamp, including warnings and missing items.
    /// Validation failures surface as exceptions from PrepararInterno, mapped here to 404 for an
    /// unknown employee and 400 for bad arguments or a mismatched employer registry.
    /// </summary>
    [HttpGet("preparar")]
    public async Task<ActionResult<PreparacionTimbradoNominaDTO>> Preparar(
        [FromQuery] Guid empleadoId,
        [FromQuery] Guid registroPatronalId,
        [FromQuery] DateTime inicio,
        [FromQuery] DateTime fin,
        [FromQuery] int diasPagados,
        [FromQuery] string periodicidad = "03",
        [FromQuery] string serie = "N")
    {
        try
        {
            var (inquilinoId, _) = await InquilinoActualAsync();
            // NormalizarSerie runs inside the try, so an invalid series also becomes a 400 rather
            // than an unhandled ArgumentException.
            return await PrepararInterno(inquilinoId, empleadoId, registroPatronalId,
                inicio, fin, diasPagados, periodicidad, NormalizarSerie(serie));
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(ex.Message);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Returns the merged configuration (saved values, employee data, last receipt, defaults)
    /// without a period, so the periodicity shown is the merged one and not a request override.
    /// </summary>
    [HttpGet("empleados/{empleadoId:guid}/configuracion")]
    public async Task<ActionResult<ConfiguracionNominaEmpleadoDTO>> ObtenerConfiguracion(Guid empleadoId)
    {
        var (inquilinoId, _) = await InquilinoActualAsync();
        var empleado = await ObtenerEmpleado(inquilinoId, empleadoId);

        if (empleado is null)
        {
            return NotFound("Empleado no encontrado.");
        }

        // A null template only removes one source from the merge; the configuration is still built
        // from saved values, employee data and defaults.
        var plantilla = await ObtenerPlantilla(inquilinoId, empleadoId);
        return await ConstruirConfiguracion(inquilinoId, empleado, plantilla?.Xml);
    }

    /// <summary>
    /// Upserts the per-employee configuration; the route id and the body id must match so a body
    /// cannot be saved under another employee's URL.
    /// </summary>
    [HttpPut("empleados/{empleadoId:guid}/configuracion")]
    public async Task<ActionResult> GuardarConfiguracion(Guid empleadoId, ConfiguracionNominaEmpleadoDTO dto)
    {
        var (inquilinoId, userId) = await InquilinoActualAsync();

        if (dto is null || empleadoId != dto.EmpleadoId)
        {
            return BadRequest("El empleado de la configuración no coincide.");
        }

        // Confirms the employee belongs to the caller's tenant before any row is created for it.
        var existeEmpleado = await context.Empleados
            .AnyAsync(x => x.InquilinoId == inquilinoId && x.EmpleadoId == empleadoId);

        if (!existeEmpleado)
        {
            return NotFound("Empleado no encontrado.");
        }

        var configuracion = await context.ConfiguracionesNominaEmpleado
            .FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId && x.EmpleadoId == empleadoId);

        if (configuracion is null)
        {
            // First save for this employee creates the row; later saves update it in place, so
            // there is at most one per tenant and employee as written here.
            configuracion = new ConfiguracionNominaEmpleado
            {
                ConfiguracionNominaEmpleadoId = Guid.NewGuid(),
                InquilinoId = inquilinoId,
                EmpleadoId = empleadoId,
            };

            context.ConfiguracionesNominaEmpleado.Add(configuracion);
        }

        // Limpiar turns blank input into null. ConstruirConfiguracion's Primero skips nulls, so
        // clearing a field here makes it fall back to employee data or the last receipt instead of
        // staying empty.
        configuracion.NumEmpleado = Limpiar(dto.NumEmpleado);
        configuracion.Nombre = Limpiar(dto.Nombre)?.ToUpperInvariant();
        configuracion.Rfc = Limpiar(dto.Rfc)?.ToUpperInvariant();
        configuracion.Curp = Limpiar(dto.Curp)?.ToUpperInvariant();
        configuracion.NumSeguridadSocial = Limpiar(dto.NumSeguridadSocial);
        // Def puts the default back when the input is blank, so these code fields (use, regime,
        // risk, contract, regime type, periodicity) are never stored empty.
        configuracion.UsoCfdi = Def(Limpiar(dto.UsoCfdi)?.ToUpperInvariant(), "CN01");
        configuracion.DomicilioFiscalCp = Limpiar(dto.DomicilioFiscalCp);
        configuracion.RegimenFiscalReceptor = Def(Limpiar(dto.RegimenFiscalReceptor), "605");
        configuracion.ClaveEntFed = Limpiar(dto.ClaveEntFed)?.ToUpperInvariant();
        configuracion.Puesto = Limpiar(dto.Puesto);
        configuracion.RiesgoPuesto = Def(Limpiar(dto.RiesgoPuesto), "2");
        configuracion.TipoContrato = Def(Limpiar(dto.TipoContrato), "01");
        configuracion.TipoRegimen = Def(Limpiar(dto.TipoRegimen), "02");
        configuracion.PeriodicidadPago = Def(Limpiar(dto.PeriodicidadPago), "03");
        // Only the date part is kept; a time sent by the client is dropped.
        configuracion.FechaInicioRelLaboral = dto.FechaInicioRelLaboral?.Date;
        configuracion.Banco = Limpiar(dto.Banco);
        configuracion.CuentaBancaria = Limpiar(dto.CuentaBancaria);
        // Salaries are stored as sent, including zero; PrimeroPositivo treats zero or negative as
        // unset and falls back to the receipt XML or the employee record.
        configuracion.SalarioBaseCotApor = dto.SalarioBaseCotApor;
        configuracion.SalarioDiarioIntegrado = dto.SalarioDiarioIntegrado;
        // The timestamp is UTC and the user id comes from InquilinoActualAsync, not from the body.
        configuracion.FechaActualizacion = DateTime.UtcNow;
        configuracion.ActualizadoPorUserId = userId;

        await context.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// Stamping flow: recheck the request, rebuild the draft, replace its lines with the confirmed
    /// ones, revalidate, block duplicate production periods, take a folio, send, then persist. Any
    /// early return leaves the database untouched.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<TimbrarNominaResultadoDTO>> Timbrar(TimbrarNominaFaltanteDTO? solicitud)
    {
        var (inquilinoId, _) = await InquilinoActualAsync();

        if (solicitud is null)
        {
            return BadRequest("Solicitud vacía.");
        }

        // El servidor decide el ambiente; el cliente no puede timbrar en producción por su cuenta.
        solicitud.Pruebas = await ambienteTimbrado.UsaPruebasAsync(inquilinoId, HttpContext.RequestAborted);

        // The client must explicitly confirm it reviewed the amounts; without the flag nothing is
        // prepared or sent.
        if (!solicitud.ConfirmoImportes)
        {
            return BadRequest("Confirma que revisaste percepciones, deducciones y neto.");
        }

        // These request checks repeat the ones in PrepararInterno so that obvious errors return
        // before the preparation queries run.
        if (solicitud.Inicio.Date > solicitud.Fin.Date)
        {
            return BadRequest("El inicio del periodo no puede ser posterior al fin.");
        }

        if (solicitud.DiasPagados <= 0)
        {
            return BadRequest("Los días pagados deben ser mayores que cero.");
        }

        if (solicitud.PeriodicidadPago != "02" && solicitud.PeriodicidadPago != "03")
        {
            return BadRequest("La periodicidad debe ser semanal (02) o catorcenal (03).");
        }

        var serie = NormalizarSerie(solicitud.Serie);
        PreparacionTimbradoNominaDTO preparacion;

        try
        {
            // The draft is rebuilt on the server to get the configuration, incidences, emitter and
            // certificate checks; only its lines are replaced by the client's below.
            preparacion = await PrepararInterno(inquilinoId, solicitud.EmpleadoId, solicitud.RegistroPatronalId,
                solicitud.Inicio, solicitud.Fin, solicitud.DiasPagados, solicitud.PeriodicidadPago, serie);
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(ex.Message);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }

        // Client lines replace the computed ones. A perception is kept only if gravado plus exento
        // is above zero, and a deduction only if its amount is above zero. An other payment is
        // kept when it has an amount or a SubsidioCausado value, so a zero-amount subsidy line
        // survives.
        preparacion.Percepciones = (solicitud.Percepciones ?? [])!
            .Where(x => x is not null && (x.ImporteGravado + x.ImporteExento) > 0)
            .ToList();
        preparacion.Deducciones = (solicitud.Deducciones ?? [])!
            .Where(x => x is not null && x.Importe > 0)
            .ToList();
        preparacion.OtrosPagos = (solicitud.OtrosPagos ?? [])!
            .Where(x => x is not null && (x.Importe > 0 || x.SubsidioCausado.HasValue))
            .ToList();
        // The client's payment date replaces the draft default of end date plus two days.
        preparacion.FechaPago = solicitud.FechaPago.Date;

        // Faltantes already holds the items found during preparation; this adds any problems in
        // the client's lines, and Distinct below collapses repeated messages.
        ValidarLineas(preparacion);

        if (preparacion.Faltantes.Count > 0)
        {
            return BadRequest("No se puede timbrar: " + string.Join("; ", preparacion.Faltantes.Distinct()));
        }

        // Totals come from the DTO over the replaced lines, so a request whose lines were all
        // filtered out fails here.
        if (preparacion.TotalPercepciones <= 0)
        {
            return BadRequest("La nómina debe tener percepciones mayores que cero.");
        }

        if (preparacion.Neto < 0)
        {
            return BadRequest("El neto de la nómina no puede ser negativo.");
        }

        // A production receipt counts as a duplicate only when the ordinary type and both period
        // dates match exactly; a period shifted by one day is not caught.
        var yaExiste = await context.RecibosNominaTimbrados.AnyAsync(x =>
            x.InquilinoId == inquilinoId &&
            x.EmpleadoId == solicitud.EmpleadoId &&
            !x.EsPrueba &&
            x.TipoNomina == "O" &&
            x.FechaInicialPago == solicitud.Inicio.Date &&
            x.FechaFinalPago == solicitud.Fin.Date);

        // Test stamping skips the duplicate check, so the same period can be stamped in test mode
        // repeatedly.
        if (!solicitud.Pruebas && yaExiste)
        {
            return Conflict("Este empleado y periodo ya tienen una nómina ordinaria timbrada.");
        }

        // Test and production keep separate folio sequences per series, for example
        // "NominaPrueba:N" and "Nomina:N"; the callback supplies the highest folio already stamped
        // for the same series and test flag.
        var claveFolio = solicitud.Pruebas ? "NominaPrueba:" + serie : "Nomina:" + serie;
        var folio = await folios.SiguienteAsync(inquilinoId, claveFolio, () => UltimoFolioHistorico(inquilinoId, serie, solicitud.Pruebas));

        // Loaded again because the preview result is not reused; it carries its own missing list
        // that blocks stamping.
        var datosEmisor = await ObtenerDatosEmisor(inquilinoId, preparacion.PlantillaUuid);

        if (datosEmisor.Faltantes.Count > 0)
        {
            return BadRequest("No se puede timbrar: " + string.Join("; ", datosEmisor.Faltantes));
        }

        var cer = await assets.GetBase64Async(inquilinoId, TipoActivo.CertificadoCsd);
        var key = await assets.GetBase64Async(inquilinoId, TipoActivo.LlavePrivadaCsd);
        // The key password is a tenant concept value, not an asset; all three must be present.
        var password = ValorConcepto(inquilinoId, TipoDeConcepto.DIR);

        if (string.IsNullOrWhiteSpace(cer) || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(password))
        {
            return BadRequest("Faltan CER, KEY o contraseña del CSD en Configuraciones > Inquilino Assets.");
        }

        var payload = ConstruirPayload(preparacion, datosEmisor, folio, solicitud.Pruebas, cer, key, password);

        TimbradoResult resultado;

        try
        {
            // The caller's abort token is passed through, so a cancelled request cancels the
            // stamping call.
            resultado = await timbrado.TimbrarJsonAsync(payload, HttpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            // Any exception from the call becomes a 502 carrying the exception text; nothing is
            // saved.
            return StatusCode(StatusCodes.Status502BadGateway, "No fue posible comunicarse con Multifacturas: " + ex.Message);
        }

        if (!resultado.Success)
        {
            // A rejection becomes a 400 that carries the service's code, or "sin código" when it
            // sent none.
            return BadRequest($"Multifacturas rechazó la nómina ({resultado.Codigo ?? "sin código"}): {resultado.Mensaje}");
        }

        var uuidTexto = resultado.Uuid;
        // CargarXml returns null for empty or unparseable bytes, so the fallback below simply
        // finds nothing.
        var xml = CargarXml(resultado.XmlBytes);

        // The UUID field of the result wins; only when it is blank is the UUID attribute of the
        // first TimbreFiscalDigital element anywhere in the returned XML used.
        uuidTexto = Def(uuidTexto, Attr(Desc(xml?.Root, "TimbreFiscalDigital"), "UUID"));

        // Without a parseable UUID the stamp is not recorded locally; the response is 502.
        if (!Guid.TryParse(uuidTexto, out var uuidGuid))
        {
            return StatusCode(StatusCodes.Status502BadGateway, "Multifacturas respondió sin un UUID válido.");
        }

        // The UUID is stored in Guid's default form, lowercase with hyphens, and PdfRecibo
        // compares it as an exact string.
        var recibo = new ReciboNominaTimbrado
        {
            ReciboNominaTimbradoId = Guid.NewGuid(),
            InquilinoId = inquilinoId,
            RegistroPatronalId = solicitud.RegistroPatronalId,
            RegistroPatronal = preparacion.Configuracion.RegistroPatronal,
            Uuid = uuidGuid.ToString(),
            Serie = serie,
            Folio = folio.ToString(CultureInfo.InvariantCulture),
            RfcReceptor = preparacion.Configuracion.Rfc,
            NombreReceptor = preparacion.Configuracion.Nombre,
            NumSeguridadSocial = preparacion.Configuracion.NumSeguridadSocial,
            NumEmpleado = preparacion.Configuracion.NumEmpleado,
            EmpleadoId = solicitud.EmpleadoId,
            PeriodicidadPago = preparacion.Configuracion.PeriodicidadPago,
            TipoNomina = "O",
            FechaInicialPago = solicitud.Inicio.Date,
            FechaFinalPago = solicitud.Fin.Date,
            FechaPago = solicitud.FechaPago.Date,
            NumDiasPagados = solicitud.DiasPagados,
            TotalPercepciones = preparacion.TotalPercepciones,
            TotalDeducciones = preparacion.TotalDeducciones,
            Total = preparacion.Neto,
            FechaTimbrado = DateTime.UtcNow,
            FechaImportacion = DateTime.UtcNow,
            EsPrueba = solicitud.Pruebas,
            XmlTimbrado = resultado.XmlBytes,
        };

        context.RecibosNominaTimbrados.Add(recibo);

        // The metadata row is keyed by the UUID and added only if no row with it exists yet.
        var yaEstaEnMetadata = await context.CFDImetadata.AnyAsync(x => x.ComprobanteId == uuidGuid);

        if (!yaEstaEnMetadata)
        {
            // Emission time here is local server time, while the receipt's FechaTimbrado and
            // FechaImportacion above use UTC.
            context.CFDImetadata.Add(new CFDImetadata
            {
                ComprobanteId = uuidGuid,
                TipoDeComprobante = "N",
                VersionCFDI = "40",
                RFCEmisor = datosEmisor.Rfc,
                RFCReceptor = preparacion.Configuracion.Rfc,
                FechaEmision = DateTime.Now,
                Serie = serie,
                Folio = folio.ToString(CultureInfo.InvariantCulture),
                Comentarios = solicitud.Pruebas ? "PRUEBA NOMINA" : null,
                Cancelada = false,
            });
        }

        // Las incidencias aplicadas dejan de contarse en la bandeja de cada empleado.
        if (!solicitud.Pruebas && preparacion.Incidencias.Count > 0)
        {
            // Incidences are reread as tracked entities and only those still unapplied are marked,
            // so one applied by another stamp in the meantime keeps its first receipt.
            var ids = preparacion.Incidencias.Select(x => x.IncidenciaNominaId).ToList();
            var aplicadas = await context.IncidenciasNomina
                .Where(x => x.InquilinoId == inquilinoId && ids.Contains(x.IncidenciaNominaId) && !x.Aplicada)
                .ToListAsync();

            foreach (var incidencia in aplicadas)
            {
                incidencia.Aplicada = true;
                incidencia.ReciboUuid = uuidGuid.ToString();
                incidencia.FechaAplicacion = DateTime.Now;
                // The exemption comes from the matching prepared DTO (0 when none).
                // AplicarIncidencias later sums these for the year's vacation incidences to shrink
                // the remaining vacation-premium exemption.
                incidencia.ExencionAplicada = ExencionDeIncidencia(preparacion, incidencia);
            }
        }

        // One save commits the receipt, the metadata row and the incidence marks together.
        await context.SaveChangesAsync();

        return new TimbrarNominaResultadoDTO
        {
            Timbrado = true,
            Uuid = uuidGuid.ToString(),
            Serie = serie,
            Folio = folio.ToString(CultureInfo.InvariantCulture),
            Total = preparacion.Neto,
            Mensaje = solicitud.Pruebas ? "Nómina timbrada en pruebas; no cubre el faltante real." : "Nómina timbrada correctamente.",
        };
    }

    /// <summary>
    /// Arma el PDF del recibo a partir del XML guardado al timbrar; si el recibo
    /// no tiene el XML guardado, lo toma de la base de origen de nómina.
    /// </summary>
    [HttpGet("{uuid}/pdf")]
    public async Task<IActionResult> PdfRecibo(string uuid)
    {
        // Looks up by tenant and the exact stored UUID string, so the caller must pass the
        // lowercase hyphenated form written by Timbrar.
        var (inquilinoId, _) = await InquilinoActualAsync();

        var recibo = await context.RecibosNominaTimbrados.AsNoTracking()
            .FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId && x.Uuid == uuid);

        if (recibo is null)
        {
            return NotFound("Recibo no encontrado.");
        }

        var xmlBytes = recibo.XmlTimbrado;

        if (xmlBytes is null || xmlBytes.Length == 0)
        {
            // Only receipts with no stored bytes try the source database; stored bytes that fail
            // to parse go straight to Leer.
            var xmlFuente = await CargarXmlFuente(recibo.Uuid);

            if (xmlFuente is null)
            {
                return BadRequest("Este recibo no tiene el XML guardado; no se puede generar el PDF.");
            }

            using var ms = new MemoryStream();
            // The loaded document is written back to bytes because the PDF reader works on bytes,
            // not on an XDocument.
            xmlFuente.Save(ms);
            xmlBytes = ms.ToArray();
        }

        // The test flag is passed with the XML so the reader knows the receipt is a test stamp; a
        // null result means the XML could not be read.
        var datos = PDF_ReciboNomina.Leer(xmlBytes, recibo.EsPrueba);

        if (datos is null)
        {
            return BadRequest("El XML del recibo no se pudo leer.");
        }

        var pdf = new PDF_ReciboNomina().Report(datos);
        // The file name uses the receipt's series and folio, for example recibo-nomina-N-121.pdf.
        var nombre = $"recibo-nomina-{recibo.Serie}-{recibo.Folio}.pdf";

        return File(pdf, "application/pdf", nombre);
    }

    /// <summary>
    /// Lote de recibos timbrados del rango como ZIP, con un PDF por recibo.
    /// </summary>
    [HttpGet("pdf-lote")]
    public async Task<IActionResult> PdfLote(
        [FromQuery] Guid registroPatronalId,
        [FromQuery] DateTime desde,
        [FromQuery] DateTime hasta,
        [FromQuery] bool incluirPruebas = false)
    {
        var (inquilinoId, _) = await InquilinoActualAsync();

        // Rows arrive sorted by receiver name and then end date, which fixes the order of entries
        // in the archive.
        var recibos = await RecibosDelRango(inquilinoId, registroPatronalId, desde, hasta, incluirPruebas);

        if (recibos.Count == 0)
        {
            return NotFound("No hay recibos timbrados en el rango.");
        }

        using var zipStream = new MemoryStream();
        // The true argument leaves zipStream open when the archive is disposed; disposing at the
        // end of this block writes the archive's central directory before ToArray reads the bytes.
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
        {
            foreach (var recibo in recibos)
            {
                // Unlike PdfRecibo, receipts without stored XML are skipped here with no
                // source-database fallback; if every receipt is skipped the archive is returned
                // empty.
                if (recibo.XmlTimbrado is null || recibo.XmlTimbrado.Length == 0)
                {
                    continue;
                }

                var datos = PDF_ReciboNomina.Leer(recibo.XmlTimbrado, recibo.EsPrueba);

                if (datos is null)
                {
                    continue;
                }

                var pdf = new PDF_ReciboNomina().Report(datos);
                // Entry names combine the cleaned receiver name, series-folio and end date; for
                // example a name "A B" with N-121 ending on some day becomes A_B_N-121_ followed
                // by that date as yyyy-MM-dd.
                var nombre = $"{Sanear(recibo.NombreReceptor)}_{recibo.Serie}-{recibo.Folio}_{recibo.FechaFinalPago:yyyy-MM-dd}.pdf";
                var entrada = zip.CreateEntry(nombre, CompressionLevel.Optimal);

                // Each entry stream is closed at the end of the iteration, before the next
                // CreateEntry, because an archive in create mode writes one entry at a time.
                using var salida = entrada.Open();
                await salida.WriteAsync(pdf, 0, pdf.Length);
            }
        }

        var archivo = $"recibos-nomina-{desde:yyyyMMdd}-{hasta:yyyyMMdd}.zip";

        return File(zipStream.ToArray(), "application/zip", archivo);
    }

    /// <summary>
    /// Reporte general de nómina del rango en PDF.
    /// </summary>
    [HttpGet("reporte")]
    public async Task<IActionResult> ReporteGeneral(
        [FromQuery] Guid registroPatronalId,
        [FromQuery] DateTime desde,
        [FromQuery] DateTime hasta,
        [FromQuery] bool incluirPruebas = false)
    {
        var (inquilinoId, _) = await InquilinoActualAsync();

        // The employer registry must belong to the tenant; it supplies the fallback company name
        // and RFC and the registry number printed on the report.
        var rp = await context.RegistrosPatronales.AsNoTracking()
            .FirstOrDefaultAsync(x => x.RegistroPatronalId == registroPatronalId && x.InquilinoId == inquilinoId);

        if (rp is null)
        {
            return BadRequest("Registro patronal no válido.");
        }

        var recibos = await RecibosDelRango(inquilinoId, registroPatronalId, desde, hasta, incluirPruebas);

        var datos = new PDF_ReporteNomina.Datos
        {
            EmpresaNombre = Def(ValorConcepto(inquilinoId, TipoDeConcepto.NOMBRE_EMISOR), rp.RazonSocial),
            EmpresaRfc = Def(ValorConcepto(inquilinoId, TipoDeConcepto.RFC_EMISOR), rp.Rfc),
            RegistroPatronal = rp.Registro,
            Desde = desde.Date,
            Hasta = hasta.Date,
        };

        // An empty range still yields a report with no rows, unlike PdfLote, which returns 404.
        foreach (var recibo in recibos)
        {
            datos.Renglones.Add(new PDF_ReporteNomina.Renglon
            {
                Empleado = recibo.NombreReceptor,
                Nss = recibo.NumSeguridadSocial,
                Comprobante = recibo.Serie + "-" + recibo.Folio,
                Inicio = recibo.FechaInicialPago,
                Fin = recibo.FechaFinalPago,
                FechaPago = recibo.FechaPago,
                Dias = recibo.NumDiasPagados,
                Percepciones = recibo.TotalPercepciones,
                Deducciones = recibo.TotalDeducciones,
                Neto = recibo.Total,
                Uuid = recibo.Uuid,
                EsPrueba = recibo.EsPrueba,
            });
        }

        var pdf = new PDF_ReporteNomina().Report(datos);
        var archivo = $"reporte-nomina-{desde:yyyyMMdd}-{hasta:yyyyMMdd}.pdf";

        return File(pdf, "application/pdf", archivo);
    }

    /// <summary>
    /// Selects by the period's end date only, inclusive on both ends after dropping time parts, so
    /// a period that starts before desde but ends within the range is included.
    /// </summary>
    private async Task<List<ReciboNominaTimbrado>> RecibosDelRango(
        Guid inquilinoId, Guid registroPatronalId, DateTime desde, DateTime hasta, bool incluirPruebas)
    {
        var consulta = context.RecibosNominaTimbrados.AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId
                && x.RegistroPatronalId == registroPatronalId
                && x.FechaFinalPago >= desde.Date
                && x.FechaFinalPago <= hasta.Date);

        if (!incluirPruebas)
        {
            consulta = consulta.Where(x => !x.EsPrueba);
        }

        return await consulta.OrderBy(x => x.NombreReceptor).ThenBy(x => x.FechaFinalPago).ToListAsync();
    }

    /// <summary>
    /// Blank input becomes "recibo"; every character that is not a letter or digit becomes an
    /// underscore, and the result is cut to 60 characters. Accented letters count as letters and
    /// are kept.
    /// </summary>
    private static string Sanear(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return "recibo";
        }

        var limpio = new string(valor.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        return limpio.Length > 60 ? limpio[..60] : limpio;
    }

    /// <summary>
    /// Builds the draft in a fixed order. Incidences come first because they set DiasCotizados and
    /// AjusteBaseGravable. The IMSS fee comes next because it reads DiasCotizados. ISR comes last
    /// because it taxes the sum of every gravado amount added before it.
    /// </summary>
    private async Task<PreparacionTimbradoNominaDTO> PrepararInterno(
        Guid inquilinoId,
        Guid empleadoId,
        Guid registroPatronalId,
        DateTime inicio,
        DateTime fin,
        int diasPagados,
        string periodicidad,
        string serie)
    {
        if (inicio.Date > fin.Date)
        {
            throw new ArgumentException("El inicio del periodo no puede ser posterior al fin.");
        }

        if (diasPagados <= 0)
        {
            throw new ArgumentException("Los días pagados deben ser mayores que cero.");
        }

        if (periodicidad != "02" && periodicidad != "03")
        {
            throw new ArgumentException("La periodicidad debe ser semanal (02) o catorcenal (03).");
        }

        var empleado = await ObtenerEmpleado(inquilinoId, empleadoId);

        if (empleado is null)
        {
            throw new KeyNotFoundException("Empleado no encontrado.");
        }

        // The employee's own registry must equal the requested one, so a receipt cannot be
        // prepared under another employer registry of the tenant.
        if (empleado.RegistroPatronalId != registroPatronalId)
        {
            throw new InvalidOperationException("El empleado no pertenece al registro patronal seleccionado.");
        }

        var plantilla = await ObtenerPlantilla(inquilinoId, empleadoId);
        var config = await ConstruirConfiguracion(inquilinoId, empleado, plantilla?.Xml);

        // The requested periodicity always overrides the merged configuration, so the stamped
        // receipt uses the value validated above.
        config.PeriodicidadPago = periodicidad;

        var preparacion = new PreparacionTimbradoNominaDTO
        {
            EmpleadoId = empleadoId,
            RegistroPatronalId = registroPatronalId,
            Inicio = inicio.Date,
            Fin = fin.Date,
            FechaPago = fin.Date.AddDays(2),
            DiasPagados = diasPagados,
            Serie = serie,
            FolioSugerido = await SiguienteFolioSugerido(inquilinoId, serie),
            PlantillaUuid = plantilla?.Recibo?.Uuid,
            UsaPlantilla = plantilla?.Xml is not null,
            Configuracion = config,
        };

        if (plantilla?.Xml is not null)
        {
            // The last receipt's lines are scaled to the new day count, and Advertencias records
            // which receipt was copied.
            CargarImportesDesdePlantilla(preparacion, plantilla.Xml);
            preparacion.Advertencias.Add(
                $"Importes copiados de la última nómina ordinaria ({plantilla.Recibo.Serie}-{plantilla.Recibo.Folio}); revísalos antes de timbrar.");
        }
        else
        {
            // With no usable previous XML the draft starts from base salary and fixed perceptions;
            // the IMSS and ISR lines are added by the steps below.
            await CrearImportesIniciales(preparacion, inquilinoId);
            preparacion.Advertencias.Add(
                "Este empleado no tiene nómina ordinaria previa. Se propone sueldo base e IMSS; captura/revisa el ISR y cualquier otra percepción o deducción.");
        }

        await AplicarIncidencias(preparacion, inquilinoId, registroPatronalId);
        await AplicarCuotaImss(preparacion);
        await AplicarIsrYSubsidio(preparacion);

        // Compares paid days with the calendar span counted inclusively: a period from a Monday to
        // the following Sunday gives 6 + 1 = 7, so 7 paid days raises no warning and 6 does.
        if (diasPagados != (fin.Date - inicio.Date).Days + 1)
        {
            preparacion.Advertencias.Add("Los días pagados no coinciden con la longitud calendario del periodo.");
        }

        // Only inactive employees with no termination date get a warning; an inactive employee
        // with a termination date passes silently.
        if (!empleado.Activo)
        {
            if (empleado.FechaBaja is null)
            {
                preparacion.Advertencias.Add("El empleado está inactivo pero no tiene fecha de baja; confirma que este periodo sí debe pagarse.");
            }
        }

        // These checks only append to Faltantes and never throw; the preview returns them and
        // Timbrar refuses to stamp while any remain.
        ValidarConfiguracion(preparacion);
        ValidarLineas(preparacion);
        await ValidarEmisorYCertificados(preparacion, inquilinoId);

        return preparacion;
    }

    /// <summary>
    /// Single projected query per employee; the registry number comes from a subquery, and tax ids
    /// and salaries come from the IMSS data, defaulting to null or 0 when that record is absent.
    /// </summary>
    private async Task<EmpleadoFuente?> ObtenerEmpleado(Guid inquilinoId, Guid empleadoId)
    {
        return await context.Empleados
            .Where(x => x.InquilinoId == inquilinoId && x.EmpleadoId == empleadoId)
            .Select(x => new EmpleadoFuente
            {
                EmpleadoId = x.EmpleadoId,
                Nombre = (x.Nombre + " " + x.Ap_Paterno + " " + x.Ap_Materno).Trim(),
                NumEmpleado = x.Num_Empleado,
                Activo = x.Activo,
                FechaAlta = x.Fecha_Alta,
                FechaBaja = x.Fecha_Baja,
                RegistroPatronalId = x.RegistroPatronalId,
                RegistroPatronal = context.RegistrosPatronales.Where(r => r.RegistroPatronalId == x.RegistroPatronalId).Select(r => r.Registro).FirstOrDefault(),
                Rfc = x.DatosImss != null ? x.DatosImss.Rfc : null,
                Curp = x.DatosImss != null ? x.DatosImss.Curp : null,
                Nss = x.DatosImss != null ? x.DatosImss.Num_Seguro : null,
                SalarioBase = x.DatosImss != null ? x.DatosImss.Salario_Diario : 0m,
                SalarioIntegrado = x.DatosImss != null ? x.DatosImss.Salario_Integrado : 0m,
                Periodicidad = x.FrecuenciaPago != null ? x.FrecuenciaPago.Clave_Periodicidad_Sat : null,
                RegimenFiscal = x.RegimenFiscal != null ? x.RegimenFiscal.ClaveRegimenFiscal : null,
                Banco = x.Bancos != null ? x.Bancos.Clave_Fiscal : null,
                Cuenta = x.CuentasBancarias != null ? x.CuentasBancarias.Num_Cuenta ?? x.CuentasBancarias.Clabe : null,
                CodigoPostal = x.Direccion
                    .Where(d => d.Dir_Fiscal).Select(d => d.Codigo_postal).FirstOrDefault(),
                PuestoNumero = x.EmpleadoPuestos.Select(p => (int?)p.TipoDePuesto).FirstOrDefault(),
            })
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Merges each field from several sources, first non-blank wins. Saved configuration always
    /// comes first. For name, employee number, use code and the job codes the last receipt comes
    /// before the employee record; for RFC, CURP, NSS, postal code, regime, position, periodicity
    /// and bank data the employee record comes first.
    /// </summary>
    private async Task<ConfiguracionNominaEmpleadoDTO> ConstruirConfiguracion(
        Guid inquilinoId,
        EmpleadoFuente empleado,
        XDocument? plantilla)
    {
        var guardada = await context.ConfiguracionesNominaEmpleado.AsNoTracking()
            .FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId && x.EmpleadoId == empleado.EmpleadoId);

        var raiz = plantilla?.Root;
        // Receptor here is a direct child of the root, the receipt's receiver, while Nomina is
        // searched at any depth and its own Receptor and Emisor are its direct children.
        var receptor = Elem(raiz, "Receptor");
        var nomina = Desc(raiz, "Nomina");
        var receptorNomina = Elem(nomina, "Receptor");
        var emisor = Elem(nomina, "Emisor");

        var nombre = empleado.Nombre?.Trim();
        // The stored number is cast to the TipoDePuesto enum and its name is used; a number with
        // no enum member yields its digits as text.
        var tipoPuesto = empleado.PuestoNumero is null ? null : ((TipoDePuesto)empleado.PuestoNumero.Value).ToString();

        return new ConfiguracionNominaEmpleadoDTO
        {
            EmpleadoId = empleado.EmpleadoId,
            Nombre = Primero(guardada?.Nombre, Attr(receptor, "Nombre"), nombre),
            NumEmpleado = Primero(guardada?.NumEmpleado, Attr(receptorNomina, "NumEmpleado"), empleado.NumEmpleado > 0 ? empleado.NumEmpleado.ToString(CultureInfo.InvariantCulture) : null),
            Rfc = Primero(guardada?.Rfc, empleado.Rfc, Attr(receptor, "Rfc")),
            Curp = Primero(guardada?.Curp, empleado.Curp, Attr(receptorNomina, "Curp")),
            NumSeguridadSocial = Primero(guardada?.NumSeguridadSocial, empleado.Nss, Attr(receptorNomina, "NumSeguridadSocial")),
            UsoCfdi = Primero(guardada?.UsoCfdi, Attr(receptor, "UsoCFDI"), "CN01"),
            DomicilioFiscalCp = Primero(guardada?.DomicilioFiscalCp, int.TryParse(empleado.CodigoPostal, out var cp) && cp > 0 ? cp.ToString("00000") : null, Attr(receptor, "DomicilioFiscalReceptor")),
            RegimenFiscalReceptor = Primero(guardada?.RegimenFiscalReceptor, empleado.RegimenFiscal, Attr(receptor, "RegimenFiscalReceptor"), "605"),
            ClaveEntFed = Primero(guardada?.ClaveEntFed, Attr(receptorNomina, "ClaveEntFed")),
            Puesto = Primero(guardada?.Puesto, tipoPuesto, Attr(receptorNomina, "Puesto")),
            RiesgoPuesto = Primero(guardada?.RiesgoPuesto, Attr(receptorNomina, "RiesgoPuesto"), "2"),
            TipoContrato = Primero(guardada?.TipoContrato, Attr(receptorNomina, "TipoContrato"), "01"),
            TipoRegimen = Primero(guardada?.TipoRegimen, Attr(receptorNomina, "TipoRegimen"), "02"),
            PeriodicidadPago = Primero(guardada?.PeriodicidadPago, empleado.Periodicidad, Attr(receptorNomina, "PeriodicidadPago"), "03"),
            FechaInicioRelLaboral = guardada?.FechaInicioRelLaboral
                ?? Fecha(Attr(receptorNomina, "FechaInicioRelLaboral"))
                ?? (empleado.FechaAlta?.Date),
            RegistroPatronal = Primero(empleado.RegistroPatronal, Attr(emisor, "RegistroPatronal")),
            Banco = Primero(guardada?.Banco, empleado.Banco, Attr(receptorNomina, "Banco")),
            CuentaBancaria = Primero(guardada?.CuentaBancaria, empleado.Cuenta, Attr(receptorNomina, "CuentaBancaria")),
            SalarioBaseCotApor = PrimeroPositivo(guardada?.SalarioBaseCotApor, Decimal(Attr(receptorNomina, "SalarioBaseCotApor")), empleado.SalarioBase),
            SalarioDiarioIntegrado = PrimeroPositivo(guardada?.SalarioDiarioIntegrado, Decimal(Attr(receptorNomina, "SalarioDiarioIntegrado")), empleado.SalarioIntegrado),
        };
    }

    /// <summary>
    /// Picks the latest production ordinary receipt by period end, breaking ties by stamp time. It
    /// returns it even when its XML cannot be loaded; then Xml is null, the draft takes the
    /// initial-amounts branch, and PlantillaUuid still points at that receipt.
    /// </summary>
    private async Task<PlantillaNomina?> ObtenerPlantilla(Guid inquilinoId, Guid empleadoId)
    {
        var recibo = await context.RecibosNominaTimbrados.AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId
                && x.EmpleadoId == empleadoId
                && !x.EsPrueba
                && x.TipoNomina == "O")
            .OrderByDescending(x => x.FechaFinalPago)
            .ThenByDescending(x => x.FechaTimbrado)
            .FirstOrDefaultAsync();

        if (recibo is null)
        {
            return null;
        }

        var xml = CargarXml(recibo.XmlTimbrado);

        if (xml is null)
        {
            var desdeFuente = await CargarXmlFuente(recibo.Uuid);
            xml = desdeFuente;
        }

        return new PlantillaNomina { Recibo = recibo, Xml = xml };
    }

    /// <summary>
    /// Busca el XML comprimido del recibo en la base de origen de nómina.
    /// </summary>
    private async Task<XDocument?> CargarXmlFuente(string uuid)
    {
        if (string.IsNullOrWhiteSpace(conexionNominaFuente) || string.IsNullOrWhiteSpace(uuid))
        {
            return null;
        }

        try
        {
            await using var conexion = new SqlConnection(conexionNominaFuente);
            await conexion.OpenAsync();

            await using var comando = conexion.CreateCommand();
            comando.CommandText = "SELECT TOP(1) XmlCompressed FROM dbo.Cfdis WHERE UUID = @uuid AND TipoComprobante = 'N'";
            comando.Parameters.AddWithValue("@uuid", uuid);

            var valor = await comando.ExecuteScalarAsync();

            // Null, DBNull or an empty array all mean no copy exists.
            if (valor is not byte[] comprimido || comprimido.Length == 0)
            {
                return null;
            }

            using var raw = new MemoryStream(comprimido);
            using var gz = new GZipStream(raw, CompressionMode.Decompress);
            return XDocument.Load(gz);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Empty input and any parse failure both return null, so callers treat a corrupt stored XML
    /// the same as a missing one.
    /// </summary>
    private static XDocument? CargarXml(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        try
        {
            using var ms = new MemoryStream(bytes);
            return XDocument.Load(ms);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scales each amount by new days over the template's days. For example a 14-day receipt reused
    /// for 7 days gives factor 0.5, so 5000.00 becomes 2500.00, and 3333.33 becomes 1666.67 after
    /// rounding half away from zero. A missing or zero day count uses the current days, giving
    /// factor 1.
    /// </summary>
    private static void CargarImportesDesdePlantilla(PreparacionTimbradoNominaDTO preparacion, XDocument xml)
    {
        var raiz = xml.Root;
        var nomina = Desc(raiz, "Nomina");
        var diasPlantilla = Entero(Attr(nomina, "NumDiasPagados"));

        if (diasPlantilla <= 0)
        {
            diasPlantilla = preparacion.DiasPagados;
        }

        var factor = diasPlantilla > 0 ? (decimal)preparacion.DiasPagados / diasPlantilla : 1m;

        var percepciones = Elem(nomina, "Percepciones");

        foreach (var elemento in Elems(percepciones, "Percepcion"))
        {
            var tipo = Attr(elemento, "TipoPercepcion");

            // Types produced by incidences are skipped with a warning, because AplicarIncidencias
            // regenerates them from this period's incidences and copying would count them twice.
            if (ClavesDeIncidenciaPercepcion.Contains(tipo))
            {
                preparacion.Advertencias.Add(
                    $"La percepción {tipo} ({Attr(elemento, "Concepto")}) del recibo anterior no se copió: depende de las incidencias del periodo.");
                continue;
            }

            preparacion.Percepciones.Add(new PercepcionNominaDTO
            {
                TipoPercepcion = tipo,
                Clave = Attr(elemento, "Clave"),
                Concepto = Attr(elemento, "Concepto"),
                ImporteGravado = Escalar(Decimal(Attr(elemento, "ImporteGravado")), factor),
                ImporteExento = Escalar(Decimal(Attr(elemento, "ImporteExento")), factor),
            });
        }

        var deducciones = Elem(nomina, "Deducciones");

        foreach (var elemento in Elems(deducciones, "Deduccion"))
        {
            var tipo = Attr(elemento, "TipoDeduccion");

            if (ClavesDeIncidenciaDeduccion.Contains(tipo))
            {
                preparacion.Advertencias.Add(
                    $"La deducción {tipo} ({Attr(elemento, "Concepto")}) del recibo anterior no se copió: depende de las incidencias del periodo.");
                continue;
            }

            preparacion.Deducciones.Add(new DeduccionNominaDTO
            {
                TipoDeduccion = tipo,
                Clave = Attr(elemento, "Clave"),
                Concepto = Attr(elemento, "Concepto"),
                Importe = Escalar(Decimal(Attr(elemento, "Importe")), factor),
            });
        }

        var otros = Elem(nomina, "OtrosPagos");

        foreach (var elemento in Elems(otros, "OtroPago"))
        {
            // The subsidy is scaled and copied like any other line, but AplicarIsrYSubsidio later
            // removes every 002 other payment and adds its own.
            var subsidio = Elem(elemento, "SubsidioAlEmpleo");

            preparacion.OtrosPagos.Add(new OtroPagoNominaDTO
            {
                TipoOtroPago = Attr(elemento, "TipoOtroPago"),
                Clave = Attr(elemento, "Clave"),
                Concepto = Attr(elemento, "Concepto"),
                Importe = Escalar(Decimal(Attr(elemento, "Importe")), factor),
                SubsidioCausado = subsidio is null ? null : Escalar(Decimal(Attr(subsidio, "SubsidioCausado")), factor),
            });
        }
    }

    /// <summary>
    /// Used when no previous receipt exists: salary is the contribution base salary times paid
    /// days, all gravado; for example 300.00 × 14 = 4200.00.
    /// </summary>
    private async Task CrearImportesIniciales(PreparacionTimbradoNominaDTO preparacion, Guid inquilinoId)
    {
        var sueldo = Math.Round(preparacion.Configuracion.SalarioBaseCotApor * preparacion.DiasPagados, 2, MidpointRounding.AwayFromZero);

        preparacion.Percepciones.Add(new PercepcionNominaDTO
        {
            TipoPercepcion = "001",
            Clave = "001",
            Concepto = "Sueldos, Salarios Rayas y Jornales",
            ImporteGravado = sueldo,
            ImporteExento = 0m,
        });

        var percepcionesFijas = await context.PercepcionesFijasEmpleado
            .Where(x => x.InquilinoId == inquilinoId && x.EmpleadoId == preparacion.EmpleadoId && x.Activo)
            .ToListAsync();

        foreach (var fija in percepcionesFijas)
        {
            // Fixed perceptions are per-day amounts times paid days, rounded to cents; zero or
            // negative results are skipped, and EsGravado decides whether the amount goes to
            // gravado or exento.
            var importe = Math.Round(fija.ImportePorDia * preparacion.DiasPagados, 2, MidpointRounding.AwayFromZero);

            if (importe <= 0m)
            {
                continue;
            }

            preparacion.Percepciones.Add(new PercepcionNominaDTO
            {
                TipoPercepcion = fija.TipoPercepcion,
                Clave = fija.Clave,
                Concepto = fija.Concepto,
                ImporteGravado = fija.EsGravado ? importe : 0m,
                ImporteExento = fija.EsGravado ? 0m : importe,
            });
        }
    }

    /// <summary>
    /// Convierte las incidencias activas del periodo en percepciones, deducciones,
    /// horas extra e incapacidades SAT.
    /// </summary>
    private async Task AplicarIncidencias(PreparacionTimbradoNominaDTO preparacion, Guid inquilinoId, Guid registroPatronalId)
    {
        // Set before any early return because AplicarCuotaImss reads DiasCotizados even when the
        // period has no incidences.
        preparacion.DiasCotizados = preparacion.DiasPagados;

        // Takes unapplied incidences that overlap the period at all, so one starting before Inicio
        // or ending after Fin is included whole and CalculadoraIncidencias receives its full
        // dates.
        var incidencias = await context.IncidenciasNomina.AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId
                && x.EmpleadoId == preparacion.EmpleadoId
                && !x.Aplicada
                && x.FechaInicio <= preparacion.Fin
                && x.FechaFin >= preparacion.Inicio)
            .OrderBy(x => x.FechaInicio)
            .ToListAsync();

        if (incidencias.Count == 0)
        {
            return;
        }

        var valores = await ValoresEnFecha(preparacion.Fin);

        var zona = await context.RegistrosPatronales
            .Where(x => x.RegistroPatronalId == registroPatronalId)
            .Select(x => x.Zona)
            .FirstOrDefaultAsync();

        // Only the border zone uses the border minimum wage; any other zone, or no registry found,
        // uses the general one.
        var salarioMinimo = zona == ZonaSalarioMinimo.Frontera
            ? valores.SalarioMinimoFrontera
            : valores.SalarioMinimoGeneral;

        // Vacaciones pagadas este año fiscal: cuentan para los 15 UMA exentos de la prima vacacional.
        var vacacionesPagadas = await context.IncidenciasNomina
            .Where(x => x.InquilinoId == inquilinoId
                && x.EmpleadoId == preparacion.EmpleadoId
                && x.Tipo == TipoIncidenciaNomina.Vacaciones
                && x.Aplicada
                && x.FechaFin.Year == preparacion.Fin.Year)
            .SumAsync(x => x.ExencionAplicada ?? 0m);

        var resultado = CalculadoraIncidencias.Calcular(incidencias, new ParametrosIncidencias
        {
            SalarioDiario = preparacion.Configuracion.SalarioBaseCotApor,
            ValorUma = valores.Uma,
            SalarioMinimo = salarioMinimo,
            DiasPeriodo = preparacion.DiasPagados,
            ExencionPrimaVacacionalDisponible = Math.Max(0m,
                Math.Round(15m * valores.Uma, 2, MidpointRounding.AwayFromZero) - vacacionesPagadas),
        });

        foreach (var percepcion in resultado.Percepciones)
        {
            preparacion.Percepciones.Add(new PercepcionNominaDTO
            {
                TipoPercepcion = percepcion.TipoPercepcion,
                Clave = percepcion.Clave,
                Concepto = percepcion.Concepto,
                ImporteGravado = percepcion.ImporteGravado,
                ImporteExento = percepcion.ImporteExento,
            });
        }

        foreach (var deduccion in resultado.Deducciones)
        {
            preparacion.Deducciones.Add(new DeduccionNominaDTO
            {
                TipoDeduccion = deduccion.TipoDeduccion,
                Clave = deduccion.Clave,
                Concepto = deduccion.Concepto,
                Importe = deduccion.Importe,
            });
        }

        foreach (var horas in resultado.HorasExtras)
        {
            preparacion.HorasExtras.Add(new HorasExtraNominaDTO
            {
                Dias = horas.Dias,
                TipoHoras = horas.TipoHoras,
                HorasExtra = horas.HorasExtra,
                ImportePagado = horas.ImportePagado,
            });
        }

        foreach (var incapacidad in resultado.Incapacidades)
        {
            preparacion.Incapacidades.Add(new IncapacidadNominaDTO
            {
                DiasIncapacidad = incapacidad.DiasIncapacidad,
                TipoIncapacidad = incapacidad.TipoIncapacidad,
                ImporteMonetario = incapacidad.ImporteMonetario,
            });
        }

        // The DTO copies kept here are what Timbrar later marks as applied and reads exemptions
        // from.
        preparacion.Incidencias.AddRange(incidencias.Select(ADto));
        preparacion.AjusteBaseGravable = resultado.AjusteBaseGravable;
        // A negative count from the calculator is clamped to 0 here and also recorded below as a
        // missing item, which blocks stamping.
        preparacion.DiasCotizados = Math.Max(0, resultado.DiasCotizados);
        preparacion.Advertencias.AddRange(resultado.Advertencias);

        if (valores.Uma <= 0m)
        {
            preparacion.Advertencias.Add("No hay UMA vigente para la fecha del periodo; las exenciones de las incidencias se calcularon en cero.");
        }

        if (resultado.DiasCotizados < 0)
        {
            preparacion.Faltantes.Add("fechas de incidencias congruentes con el periodo");
        }

        // The reduction is subtracted from the gravado total in AplicarIsrYSubsidio, not from any
        // single perception line.
        if (resultado.AjusteBaseGravable > 0m)
        {
            preparacion.Advertencias.Add(
                $"Base gravable del ISR reducida en {resultado.AjusteBaseGravable:N2} por incapacidad/ausentismo " +
                $"({resultado.DiasIncapacidad} día(s) de incapacidad, {resultado.DiasFalta} de falta).");
        }
    }

    /// <summary>
    /// Cuota obrera del IMSS calculada con el SDI y la UMA vigente en la fecha del
    /// periodo, sobre los días cotizados; reemplaza la deducción copiada de la plantilla.
    /// </summary>
    private async Task AplicarCuotaImss(PreparacionTimbradoNominaDTO preparacion)
    {
        // With no positive integrated salary, or no UMA row covering the period end, this step
        // returns early and any 001 deduction copied from the template stays untouched.
        var sdi = preparacion.Configuracion.SalarioDiarioIntegrado;

        if (sdi <= 0m)
        {
            return;
        }

        var uma = await context.ValoresUma
            .Where(x => x.FechaInicio <= preparacion.Fin && x.FechaFin >= preparacion.Fin)
            .Select(x => x.Valor)
            .FirstOrDefaultAsync();

        if (uma <= 0m)
        {
            return;
        }

        // Incidences can cut the days that count for contributions; if that leaves zero, the paid
        // days are used instead.
        var dias = preparacion.DiasCotizados > 0 ? preparacion.DiasCotizados : preparacion.DiasPagados;
        var cuota = CalculadoraImss.CuotaObreraPorDias(sdi, uma, dias);
        var cuotaPlantilla = preparacion.Deducciones
            .Where(d => d.TipoDeduccion == "001")
            .Sum(d => d.Importe);

        // All 001 deductions are removed and at most one recalculated line is added back, so a
        // template with several social-security lines ends with one.
        preparacion.Deducciones.RemoveAll(d => d.TipoDeduccion == "001");

        if (cuota > 0m)
        {
            preparacion.Deducciones.Add(new DeduccionNominaDTO
            {
                TipoDeduccion = "001",
                Clave = "012",
                Concepto = "Seguridad social",
                Importe = cuota,
            });
        }

        // Warns only when a template amount existed and the new one differs by at least 1.00; for
        // example 250.00 against 249.40 gives no warning.
        if (cuotaPlantilla > 0m && Math.Abs(cuotaPlantilla - cuota) >= 1m)
        {
            preparacion.Advertencias.Add(
                $"La cuota del IMSS de la plantilla ({cuotaPlantilla:N2}) se recalculó a {cuota:N2} sobre {dias} día(s) cotizado(s).");
        }
    }

    /// <summary>
    /// Takes the first UMA and minimum-wage rows whose range covers the date; a missing row yields
    /// 0, which callers check for.
    /// </summary>
    private async Task<ValoresVigentesDTO> ValoresEnFecha(DateTime fecha)
    {
        var uma = await context.ValoresUma
            .Where(x => x.FechaInicio <= fecha && x.FechaFin >= fecha)
            .Select(x => x.Valor)
            .FirstOrDefaultAsync();

        var salarios = await context.SalariosMinimos
            .Where(x => x.FechaInicio <= fecha && x.FechaFin >= fecha)
            .Select(x => new { x.ZonaGeneral, x.ZonaFrontera })
            .FirstOrDefaultAsync();

        return new ValoresVigentesDTO
        {
            Fecha = fecha,
            Uma = uma,
            SalarioMinimoGeneral = salarios?.ZonaGeneral ?? 0m,
            SalarioMinimoFrontera = salarios?.ZonaFrontera ?? 0m,
        };
    }

    /// <summary>
    /// When Dias is zero or negative the natural-day count is used instead.
    /// </summary>
    private static IncidenciaNominaDTO ADto(IncidenciaNomina x) => new()
    {
        IncidenciaNominaId = x.IncidenciaNominaId,
        EmpleadoId = x.EmpleadoId,
        Tipo = x.Tipo,
        FechaInicio = x.FechaInicio,
        FechaFin = x.FechaFin,
        Dias = x.Dias > 0 ? x.Dias : x.DiasNaturales,
        Horas = x.Horas,
        TipoHoras = x.TipoHoras,
        TipoIncapacidad = x.TipoIncapacidad,
        FolioIncapacidad = x.FolioIncapacidad,
        ImportePagadoPatron = x.ImportePagadoPatron,
        PrimaVacacionalPorcentaje = x.PrimaVacacionalPorcentaje,
        Notas = x.Notas,
        Aplicada = x.Aplicada,
        ReciboUuid = x.ReciboUuid,
        FechaAplicacion = x.FechaAplicacion,
        ExencionAplicada = x.ExencionAplicada,
    };

    /// <summary>
    /// Returns the exemption on the prepared DTO with the same id, or 0 when none is found or the
    /// value is null.
    /// </summary>
    private static decimal ExencionDeIncidencia(PreparacionTimbradoNominaDTO preparacion, IncidenciaNomina incidencia)
    {
        return preparacion.Incidencias.FirstOrDefault(x => x.IncidenciaNominaId == incidencia.IncidenciaNominaId)?.ExencionAplicada ?? 0m;
    }

    /// <summary>
    /// Replaces any ISR and subsidy copied from the template with values computed from the tax
    /// table of the period-end year and the subsidy row in force at the period end. It must run
    /// after every perception line is in place.
    /// </summary>
    private async Task AplicarIsrYSubsidio(PreparacionTimbradoNominaDTO preparacion)
    {
        var anio = preparacion.Fin.Year;
        var tarifa = await context.TarifasIsr.Where(t => t.Anio == anio).ToListAsync();

        var subsidioVigente = await context.SubsidiosEmpleo
            .Where(s => s.FechaInicio <= preparacion.Fin && s.FechaFin >= preparacion.Fin)
            .FirstOrDefaultAsync();

        // Taxable base is all gravado amounts minus the incidence reduction, floored at zero:
        // 4200.00 gravado with a 600.00 reduction gives 3600.00.
        var percepcionesGravables = preparacion.Percepciones.Sum(x => x.ImporteGravado) - preparacion.AjusteBaseGravable;

        if (percepcionesGravables < 0m)
        {
            percepcionesGravables = 0m;
        }

        var resultado = CalculadoraIsr.Calcular(tarifa, subsidioVigente, anio, percepcionesGravables, preparacion.DiasPagados);
        var isrPlantilla = preparacion.Deducciones.Where(d => d.TipoDeduccion == "002").Sum(d => d.Importe);

        // Both the ISR deductions and the subsidy other payments are cleared first, so running
        // this again never leaves two of either.
        preparacion.Deducciones.RemoveAll(d => d.TipoDeduccion == "002");
        preparacion.OtrosPagos.RemoveAll(o => o.TipoOtroPago == "002");

        // Inserted at position 0 so the ISR line is the first deduction in the payload; it is
        // added even when the amount is zero.
        preparacion.Deducciones.Insert(0, new DeduccionNominaDTO
        {
            TipoDeduccion = "002",
            Clave = "001",
            Concepto = "ISR",
            Importe = resultado.IsrRetenido,
        });

        // A 002 other payment is always added, even with zero subsidy, and always carries
        // SubsidioCausado, which ValidarLineas requires for that type.
        preparacion.OtrosPagos.Add(new OtroPagoNominaDTO
        {
            TipoOtroPago = "002",
            Clave = "999",
            Concepto = resultado.SubsidioEntregado > 0m ? "Subsidio para el empleo" : "Subsidio para el empleo cero",
            Importe = resultado.SubsidioEntregado,
            SubsidioCausado = resultado.SubsidioCausado,
        });

        if (tarifa.Count == 0)
        {
            preparacion.Advertencias.Add($"No hay tarifa de ISR cargada para {anio}; el ISR se propuso en cero y debe capturarse.");
        }

        if (subsidioVigente is null)
        {
            preparacion.Advertencias.Add("No hay subsidio al empleo vigente para la fecha del periodo; se calculó sin subsidio.");
        }

        // Warns only when the template carried ISR and the new figure differs by at least 1.00.
        if (isrPlantilla > 0m && Math.Abs(isrPlantilla - resultado.IsrRetenido) >= 1m)
        {
            preparacion.Advertencias.Add(
                $"El ISR de la plantilla ({isrPlantilla:N2}) se recalculó a {resultado.IsrRetenido:N2} con las tablas vigentes (subsidio {resultado.SubsidioCausado:N2}).");
        }
    }

    /// <summary>
    /// Records every missing or malformed field as a Faltantes entry instead of stopping at the
    /// first.
    /// </summary>
    private static void ValidarConfiguracion(PreparacionTimbradoNominaDTO p)
    {
        var c = p.Configuracion;

        if (c is null)
        {
            p.Faltantes.Add("configuración del empleado");
            return;
        }

        Requerir(p, c.NumEmpleado, "número de empleado");
        Requerir(p, c.Nombre, "nombre fiscal del empleado");
        // RequerirValido trims and upper-cases before matching. The RFC must be 3 or 4 letters
        // (including & and Ñ), 6 digits and 3 alphanumerics, so 12 or 13 characters in all.
        RequerirValido(p, c.Rfc, @"^[A-Z&Ñ]{3,4}\d{6}[A-Z0-9]{3}$", "RFC del empleado");
        // The CURP pattern fixes 18 characters: 4 letters, 6 digits, H or M, 5 letters, one letter
        // or digit, and a final digit.
        RequerirValido(p, c.Curp, @"^[A-Z]{4}\d{6}[HM][A-Z]{5}[A-Z0-9]\d$", "CURP del empleado");
        RequerirValido(p, c.NumSeguridadSocial, @"^\d{11}$", "NSS de 11 dígitos");
        RequerirValido(p, c.DomicilioFiscalCp, @"^\d{5}$", "código postal fiscal del empleado");
        Requerir(p, c.RegimenFiscalReceptor, "régimen fiscal del receptor");
        Requerir(p, c.ClaveEntFed, "clave de entidad federativa");
        Requerir(p, c.Puesto, "puesto");
        Requerir(p, c.RiesgoPuesto, "riesgo del puesto");
        Requerir(p, c.TipoContrato, "tipo de contrato");
        Requerir(p, c.TipoRegimen, "tipo de régimen");
        Requerir(p, c.PeriodicidadPago, "periodicidad de pago");
        Requerir(p, c.RegistroPatronal, "registro patronal");

        if (c.FechaInicioRelLaboral is null)
        {
            p.Faltantes.Add("fecha de inicio de la relación laboral");
        }

        if (c.SalarioBaseCotApor <= 0)
        {
            p.Faltantes.Add("salario base de cotización");
        }

        if (c.SalarioDiarioIntegrado <= 0)
        {
            p.Faltantes.Add("salario diario integrado");
        }

        // Bank and account must come as a pair; either one alone is reported, while neither is
        // accepted.
        if (!string.IsNullOrWhiteSpace(c.Banco) && string.IsNullOrWhiteSpace(c.CuentaBancaria))
        {
            p.Faltantes.Add("cuenta bancaria (hay banco capturado)");
        }

        if (string.IsNullOrWhiteSpace(c.Banco) && !string.IsNullOrWhiteSpace(c.CuentaBancaria))
        {
            p.Faltantes.Add("clave SAT del banco (hay cuenta capturada)");
        }
    }

    /// <summary>
    /// Each bad line adds the same message again; Timbrar collapses repeats with Distinct before
    /// answering.
    /// </summary>
    private static void ValidarLineas(PreparacionTimbradoNominaDTO p)
    {
        if (p.Percepciones is null || p.Percepciones.Count == 0)
        {
            p.Faltantes.Add("al menos una percepción");
        }

        foreach (var percepcion in p.Percepciones ?? [])
        {
            if (string.IsNullOrWhiteSpace(percepcion!.TipoPercepcion) ||
                string.IsNullOrWhiteSpace(percepcion.Clave) ||
                string.IsNullOrWhiteSpace(percepcion.Concepto))
            {
                p.Faltantes.Add("datos SAT completos en las percepciones");
            }

            if (percepcion.ImporteGravado < 0 || percepcion.ImporteExento < 0)
            {
                p.Faltantes.Add("importes no negativos en las percepciones");
            }
        }

        foreach (var deduccion in p.Deducciones ?? [])
        {
            if (string.IsNullOrWhiteSpace(deduccion!.TipoDeduccion) ||
                string.IsNullOrWhiteSpace(deduccion.Clave) ||
                string.IsNullOrWhiteSpace(deduccion.Concepto))
            {
                p.Faltantes.Add("datos SAT completos en las deducciones");
            }

            if (deduccion.Importe < 0)
            {
                p.Faltantes.Add("importes no negativos en las deducciones");
            }
        }

        foreach (var otro in p.OtrosPagos ?? [])
        {
            if (string.IsNullOrWhiteSpace(otro!.TipoOtroPago) ||
                string.IsNullOrWhiteSpace(otro.Clave) ||
                string.IsNullOrWhiteSpace(otro.Concepto))
            {
                p.Faltantes.Add("datos SAT completos en otros pagos");
            }

            // For a null SubsidioCausado the lifted comparison with zero is false, so only a
            // negative value fails here; a missing value is caught only on type 002 lines below.
            if (otro.Importe < 0 || otro.SubsidioCausado < 0)
            {
                p.Faltantes.Add("importes no negativos en otros pagos");
            }

            if (otro.TipoOtroPago == "002" && otro.SubsidioCausado is null)
            {
                p.Faltantes.Add("subsidio causado en el otro pago tipo 002");
            }
        }
    }

    /// <summary>
    /// Checks only that the emitter fields, certificate, key and password are present; their
    /// contents are not examined here.
    /// </summary>
    private async Task ValidarEmisorYCertificados(PreparacionTimbradoNominaDTO preparacion, Guid inquilinoId)
    {
        var datos = await ObtenerDatosEmisor(inquilinoId, preparacion.PlantillaUuid);
        preparacion.Faltantes.AddRange(datos.Faltantes);

        var cer = await assets.GetBase64Async(inquilinoId, TipoActivo.CertificadoCsd);
        var key = await assets.GetBase64Async(inquilinoId, TipoActivo.LlavePrivadaCsd);

        if (string.IsNullOrWhiteSpace(cer))
        {
            preparacion.Faltantes.Add("certificado CER del emisor");
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            preparacion.Faltantes.Add("llave KEY del emisor");
        }

        if (string.IsNullOrWhiteSpace(ValorConcepto(inquilinoId, TipoDeConcepto.DIR)))
        {
            preparacion.Faltantes.Add("contraseña del CSD");
        }
    }

    private async Task<DatosEmisor> ObtenerDatosEmisor(Guid inquilinoId, string? plantillaUuid)
    {
        // Datos del emisor desde los conceptos configurados del inquilino.
        var datos = new DatosEmisor
        {
            Rfc = ValorConcepto(inquilinoId, TipoDeConcepto.RFC_EMISOR),
            Nombre = ValorConcepto(inquilinoId, TipoDeConcepto.NOMBRE_EMISOR),
            Regimen = ValorConcepto(inquilinoId, TipoDeConcepto.REGIMEN_EMISOR),
            LugarExpedicion = ValorConcepto(inquilinoId, TipoDeConcepto.LugarExpedicion),
        };

        // Respaldo: completar con los datos del emisor del último recibo timbrado.
        if (!string.IsNullOrWhiteSpace(plantillaUuid) &&
            (string.IsNullOrWhiteSpace(datos.Rfc) || string.IsNullOrWhiteSpace(datos.Nombre) ||
             string.IsNullOrWhiteSpace(datos.Regimen) || string.IsNullOrWhiteSpace(datos.LugarExpedicion)))
        {
            // The source database is tried first, then the XML stored on the tenant's own receipt
            // with that UUID.
            var xml = await CargarXmlFuente(plantillaUuid);
            xml ??= CargarXml(await context.RecibosNominaTimbrados.Where(x => x.InquilinoId == inquilinoId && x.Uuid == plantillaUuid).Select(x => x.XmlTimbrado).FirstOrDefaultAsync());

            var raiz = xml?.Root;
            var emisor = Elem(raiz, "Emisor");
            // Primero keeps a configured value when present, so the receipt only fills fields that
            // are blank.
            datos.Rfc = Primero(datos.Rfc, Attr(emisor, "Rfc"));
            datos.Nombre = Primero(datos.Nombre, Attr(emisor, "Nombre"));
            datos.Regimen = Primero(datos.Regimen, Attr(emisor, "RegimenFiscal"));
            // LugarExpedicion is read from the root element of the receipt, not from its Emisor.
            datos.LugarExpedicion = Primero(datos.LugarExpedicion, Attr(raiz, "LugarExpedicion"));
        }

        if (string.IsNullOrWhiteSpace(datos.Rfc))
        {
            datos.Faltantes.Add("RFC del emisor");
        }

        if (string.IsNullOrWhiteSpace(datos.Nombre))
        {
            datos.Faltantes.Add("nombre del emisor");
        }

        if (string.IsNullOrWhiteSpace(datos.Regimen))
        {
            datos.Faltantes.Add("régimen fiscal del emisor");
        }

        if (string.IsNullOrWhiteSpace(datos.LugarExpedicion))
        {
            datos.Faltantes.Add("lugar de expedición");
        }

        return datos;
    }

    /// <summary>
    /// Builds the nested dictionary the stamping service takes as JSON. Subtotal is perceptions
    /// plus other payments and the total subtracts deductions: 4200.00 + 50.00 − 480.00 gives
    /// subtotal 4250.00 and total 3770.00. Line groups are dictionaries keyed "0", "1" and so on in
    /// list order.
    /// </summary>
    private Dictionary<string, object> ConstruirPayload(
        PreparacionTimbradoNominaDTO p,
        DatosEmisor emisor,
        int folio,
        bool pruebas,
        string cer,
        string key,
        string passwordCsd)
    {
        var totalPercepciones = p.TotalPercepciones;
        var totalDeducciones = p.TotalDeducciones;
        var totalOtrosPagos = p.TotalOtrosPagos;
        var subTotal = totalPercepciones + totalOtrosPagos;
        var neto = subTotal - totalDeducciones;

        var nomina12Percepciones = new Dictionary<string, object>
        {
            ["TotalExento"] = Money(p.Percepciones.Sum(x => x.ImporteExento)),
            ["TotalGravado"] = Money(p.Percepciones.Sum(x => x.ImporteGravado)),
            ["TotalSueldos"] = Money(totalPercepciones),
        };

        for (var i = 0; i < p.Percepciones.Count; i++)
        {
            var percepcion = p.Percepciones[i];

            var nodo = new Dictionary<string, object>
            {
                ["TipoPercepcion"] = percepcion.TipoPercepcion!,
                ["Clave"] = percepcion.Clave!,
                ["Concepto"] = percepcion.Concepto!,
                ["ImporteGravado"] = Money(percepcion.ImporteGravado),
                ["ImporteExento"] = Money(percepcion.ImporteExento),
            };

            // Desglose de horas extra dentro del nodo de la percepción 019.
            if (percepcion.TipoPercepcion == "019" && p.HorasExtras.Count > 0)
            {
                var horasExtra = new Dictionary<string, object>();

                for (var h = 0; h < p.HorasExtras.Count; h++)
                {
                    var horas = p.HorasExtras[h];

                    horasExtra[h.ToString(CultureInfo.InvariantCulture)] = new Dictionary<string, object>
                    {
                        ["Dias"] = horas.Dias.ToString(CultureInfo.InvariantCulture),
                        ["TipoHoras"] = horas.TipoHoras!,
                        ["HorasExtra"] = horas.HorasExtra.ToString(CultureInfo.InvariantCulture),
                        ["ImportePagado"] = Money(horas.ImportePagado),
                    };
                }

                nodo["HorasExtras"] = horasExtra;
            }

            nomina12Percepciones[i.ToString(CultureInfo.InvariantCulture)] = nodo;
        }

        var nomina12Deducciones = new Dictionary<string, object>();
        // Deductions of type 002 (the ISR line) are totalled as withheld taxes and the rest as
        // other deductions; each total is written only when above zero.
        var impuestosRetenidos = p.Deducciones.Where(x => x.TipoDeduccion == "002").Sum(x => x.Importe);
        var otrasDeducciones = totalDeducciones - impuestosRetenidos;

        if (impuestosRetenidos > 0m)
        {
            nomina12Deducciones["TotalImpuestosRetenidos"] = Money(impuestosRetenidos);
        }

        if (otrasDeducciones > 0m)
        {
            nomina12Deducciones["TotalOtrasDeducciones"] = Money(otrasDeducciones);
        }

        for (var i = 0; i < p.Deducciones.Count; i++)
        {
            var deduccion = p.Deducciones[i];

            nomina12Deducciones[i.ToString(CultureInfo.InvariantCulture)] = new Dictionary<string, object>
            {
                ["TipoDeduccion"] = deduccion.TipoDeduccion!,
                ["Clave"] = deduccion.Clave!,
                ["Concepto"] = deduccion.Concepto!,
                ["Importe"] = Money(deduccion.Importe),
            };
        }

        var nomina12OtrosPagos = new Dictionary<string, object>();

        for (var i = 0; i < p.OtrosPagos.Count; i++)
        {
            var otro = p.OtrosPagos[i];

            var nodo = new Dictionary<string, object>
            {
                ["TipoOtroPago"] = otro.TipoOtroPago!,
                ["Clave"] = otro.Clave!,
                ["Concepto"] = otro.Concepto!,
                ["Importe"] = Money(otro.Importe),
            };

            if (otro.SubsidioCausado.HasValue)
            {
                nodo["SubsidioAlEmpleo"] = new Dictionary<string, object>
                {
                    ["SubsidioCausado"] = Money(otro.SubsidioCausado.Value),
                };
            }

            nomina12OtrosPagos[i.ToString(CultureInfo.InvariantCulture)] = nodo;
        }

        var receptorNomina = new Dictionary<string, object>
        {
            ["TipoContrato"] = p.Configuracion.TipoContrato!,
            ["TipoRegimen"] = p.Configuracion.TipoRegimen!,
            ["RiesgoPuesto"] = p.Configuracion.RiesgoPuesto!,
            ["PeriodicidadPago"] = p.Configuracion.PeriodicidadPago!,
            ["NumEmpleado"] = p.Configuracion.NumEmpleado!,
            ["NumSeguridadSocial"] = p.Configuracion.NumSeguridadSocial!,
            ["FechaInicioRelLaboral"] = p.Configuracion.FechaInicioRelLaboral?.ToString("yyyy-MM-dd")!,
            ["SalarioBaseCotApor"] = Money(p.Configuracion.SalarioBaseCotApor),
            ["SalarioDiarioIntegrado"] = Money(p.Configuracion.SalarioDiarioIntegrado),
            ["Curp"] = p.Configuracion.Curp!,
            ["Puesto"] = p.Configuracion.Puesto!,
            ["ClaveEntFed"] = p.Configuracion.ClaveEntFed!,
            ["Antigüedad"] = Antiguedad(p.Configuracion.FechaInicioRelLaboral, p.Fin)!,
        };

        // Banco y cuenta se mandan solo si hay banco capturado.
        if (!string.IsNullOrWhiteSpace(p.Configuracion.Banco))
        {
            receptorNomina["Banco"] = p.Configuracion.Banco!;
            receptorNomina["CuentaBancaria"] = p.Configuracion.CuentaBancaria!;
        }

        var nomina = new Dictionary<string, object>
        {
            ["TipoNomina"] = "O",
            ["FechaPago"] = p.FechaPago.ToString("yyyy-MM-dd"),
            ["FechaInicialPago"] = p.Inicio.ToString("yyyy-MM-dd"),
            ["FechaFinalPago"] = p.Fin.ToString("yyyy-MM-dd"),
            ["NumDiasPagados"] = p.DiasPagados.ToString(CultureInfo.InvariantCulture),
            ["TotalPercepciones"] = Money(totalPercepciones),
            ["Emisor"] = new Dictionary<string, object> { ["RegistroPatronal"] = p.Configuracion.RegistroPatronal! },
            ["Receptor"] = receptorNomina,
            ["Percepciones"] = nomina12Percepciones,
        };

        // Los grupos de deducciones y otros pagos se omiten cuando están vacíos.
        if (totalDeducciones > 0m)
        {
            nomina["TotalDeducciones"] = Money(totalDeducciones);
            nomina["Deducciones"] = nomina12Deducciones;
        }

        // Other payments are included whenever any line exists, even at zero amount, which keeps
        // the zero-subsidy line in the payload.
        if (p.OtrosPagos.Count > 0)
        {
            nomina["TotalOtrosPagos"] = Money(totalOtrosPagos);
            nomina["OtrosPagos"] = nomina12OtrosPagos;
        }

        if (p.Incapacidades.Count > 0)
        {
            var incapacidades = new Dictionary<string, object>();

            for (var i = 0; i < p.Incapacidades.Count; i++)
            {
                var incapacidad = p.Incapacidades[i];

                incapacidades[i.ToString(CultureInfo.InvariantCulture)] = new Dictionary<string, object>
                {
                    ["DiasIncapacidad"] = incapacidad.DiasIncapacidad.ToString(CultureInfo.InvariantCulture),
                    ["TipoIncapacidad"] = incapacidad.TipoIncapacidad!,
                    ["ImporteMonetario"] = Money(incapacidad.ImporteMonetario),
                };
            }

            nomina["Incapacidades"] = incapacidades;
        }

        return new Dictionary<string, object>
        {
            ["version_cfdi"] = "4.0",
            ["complemento"] = "nomina12",
            ["validacion_local"] = "SI",
            ["PAC"] = new Dictionary<string, object>
            {
                ["usuario"] = pruebas ? UsuarioPruebas : UsuarioProduccion,
                ["pass"] = pruebas ? PasswordPruebas : PasswordProduccion,
                ["produccion"] = pruebas ? "NO" : "SI",
            },
            ["conf"] = new Dictionary<string, object>
            {
                ["cer"] = cer,
                ["key"] = key,
                ["pass"] = passwordCsd,
            },
            ["factura"] = new Dictionary<string, object>
            {
                ["Exportacion"] = "01",
                ["descuento"] = Money(totalDeducciones),
                ["folio"] = folio.ToString(CultureInfo.InvariantCulture),
                ["total"] = Money(neto),
                ["subtotal"] = Money(subTotal),
                ["LugarExpedicion"] = emisor.LugarExpedicion!,
                ["fecha_expedicion"] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture),
                ["moneda"] = "MXN",
                ["tipocomprobante"] = "N",
                ["serie"] = p.Serie,
                ["metodo_pago"] = "PUE",
            },
            ["emisor"] = new Dictionary<string, object>
            {
                ["rfc"] = emisor.Rfc!,
                ["nombre"] = emisor.Nombre!,
                ["RegimenFiscal"] = emisor.Regimen!,
            },
            ["receptor"] = new Dictionary<string, object>
            {
                ["rfc"] = p.Configuracion.Rfc!,
                ["nombre"] = p.Configuracion.Nombre!,
                ["UsoCFDI"] = p.Configuracion.UsoCfdi!,
                ["DomicilioFiscalReceptor"] = p.Configuracion.DomicilioFiscalCp!,
                ["RegimenFiscalReceptor"] = p.Configuracion.RegimenFiscalReceptor!,
            },
            ["conceptos"] = new List<Dictionary<string, object>>
            {
                new()
                {
                    // The whole payroll is one concept with quantity 1 whose unit value and amount
                    // both equal the subtotal.
                    ["cantidad"] = "1",
                    ["ObjetoImp"] = "01",
                    ["Descuento"] = Money(totalDeducciones),
                    ["valorunitario"] = Money(subTotal),
                    ["importe"] = Money(subTotal),
                    ["ClaveProdServ"] = "84111505",
                    ["ClaveUnidad"] = "ACT",
                    ["descripcion"] = "Pago de nómina",
                },
            },
            ["nomina12"] = nomina,
        };
    }

    /// <summary>
    /// Uses the production sequence key "Nomina:{serie}", the same key Timbrar uses outside test
    /// mode. Returns one more than the larger of the history and the sequence: history 120 and
    /// sequence 118 give 121.
    /// </summary>
    private async Task<int> SiguienteFolioSugerido(Guid inquilinoId, string serie)
    {
        var historico = await UltimoFolioHistorico(inquilinoId, serie, false);

        var secuencia = await context.FolioSecuencias
            .Where(x => x.InquilinoId == inquilinoId && x.Serie == $"Nomina:{serie}")
            .Select(x => (int?)x.UltimoFolio)
            .FirstOrDefaultAsync();

        return Math.Max(historico, secuencia ?? 0) + 1;
    }

    /// <summary>
    /// Último folio usado en la historia para la serie: MAX numérico de los recibos
    /// timbrados, para que la siembra inicial no repita folios de timbres previos.
    /// </summary>
    private async Task<int> UltimoFolioHistorico(Guid inquilinoId, string serie, bool esPrueba)
    {
        // All folios of the series and test flag are loaded into memory because they are strings
        // and must be parsed before taking a maximum.
        var folios = await context.RecibosNominaTimbrados
            .Where(x => x.InquilinoId == inquilinoId && x.Serie == serie && x.EsPrueba == esPrueba)
            .Select(x => x.Folio)
            .ToListAsync();

        // Non-numeric folios count as 0 and no receipts gives 0: folios "15", "A7" and "9" give
        // 15.
        return folios.Select(x => int.TryParse(x, out var valor) ? valor : 0).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Runs synchronously; among active concepts of the type the lowest ConceptoId wins, and null
    /// means none is configured.
    /// </summary>
    private string? ValorConcepto(Guid inquilinoId, TipoDeConcepto tipo)
    {
        return context.Conceptos
            .Where(x => x.InquilinoId == inquilinoId && x.Tipo == tipo && x.Activo)
            .OrderBy(x => x.ConceptoId)
            .Select(x => x.Valor)
            .FirstOrDefault();
    }

    /// <summary>
    /// Throws UnauthorizedAccessException when the user or its tenant row cannot be found; the user
    /// id is returned for audit fields such as ActualizadoPorUserId.
    /// </summary>
    private async Task<(Guid InquilinoId, string UserId)> InquilinoActualAsync()
    {
        var user = await userManager.GetUserAsync(HttpContext.User);

        if (user is null)
        {
            throw new UnauthorizedAccessException();
        }

        var inquilino = await context.Users
            .Where(x => x.Id == user.Id)
            .Select(x => new { x.Id, x.Inquilino!.InquilinoId })
            .FirstOrDefaultAsync();

        if (inquilino is null)
        {
            throw new UnauthorizedAccessException();
        }

        return (inquilino.InquilinoId, inquilino.Id);
    }

    /// <summary>
    /// Perception and deduction types that only incidences may produce;
    /// CargarImportesDesdePlantilla skips them when copying the last receipt.
    /// </summary>
    private static readonly HashSet<string> ClavesDeIncidenciaPercepcion = new() { "019", "021", "014" };
    private static readonly HashSet<string> ClavesDeIncidenciaDeduccion = new() { "006", "020" };

    /// <summary>
    /// Null becomes "N"; the value is trimmed and upper-cased and must be 1 to 25 characters of
    /// A–Z, digits or hyphen. " n-2 " becomes "N-2", while a value containing Ñ is rejected with
    /// ArgumentException.
    /// </summary>
    private static string NormalizarSerie(string? serie)
    {
        var valor = (serie ?? "N").Trim().ToUpperInvariant();

        if (!Regex.IsMatch(valor, "^[A-Z0-9-]{1,25}$"))
        {
            throw new ArgumentException("La serie solo puede contener letras, números y guion (máximo 25).");
        }

        return valor;
    }

    private static void Requerir(PreparacionTimbradoNominaDTO p, string? valor, string nombre)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            p.Faltantes.Add(nombre);
        }
    }

    /// <summary>
    /// Matching runs on the trimmed, upper-cased value, so lowercase input passes; the value stored
    /// in the configuration is not changed.
    /// </summary>
    private static void RequerirValido(PreparacionTimbradoNominaDTO p, string? valor, string patron, string nombre)
    {
        if (string.IsNullOrWhiteSpace(valor) || !Regex.IsMatch(valor.Trim().ToUpperInvariant(), patron))
        {
            p.Faltantes.Add(nombre);
        }
    }

    /// <summary>
    /// Whole weeks, rounded down, as an ISO 8601 duration: 20 days gives 20 / 7 = 2.86, truncated
    /// to "P2W". A missing start, or a start after the end, gives null.
    /// </summary>
    private static string? Antiguedad(DateTime? inicio, DateTime fin)
    {
        if (inicio is null || fin.Date < inicio.Value.Date)
        {
            return null;
        }

        var semanas = (int)((fin.Date - inicio.Value.Date).TotalDays / 7d);
        return $"P{semanas}W";
    }

    /// <summary>
    /// Always two decimals with a dot regardless of server culture: 1234.5 becomes "1234.50".
    /// </summary>
    private static string Money(decimal valor)
    {
        return valor.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds half away from zero to cents, so 1666.665 becomes 1666.67.
    /// </summary>
    private static decimal Escalar(decimal valor, decimal factor)
    {
        return Math.Round(valor * factor, 2, MidpointRounding.AwayFromZero);
    }

    private static string? Limpiar(string? valor)
    {
        return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
    }

    private static string? Def(string? valor, string? porDefecto)
    {
        // Unlike Limpiar, the value is returned untrimmed when not blank.
        return string.IsNullOrWhiteSpace(valor) ? porDefecto : valor;
    }

    private static string? Primero(params string?[] valores)
    {
        // Returns the first non-blank value trimmed, or null when all are blank or null.
        return valores.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim();
    }

    private static decimal PrimeroPositivo(params decimal?[] valores)
    {
        // Skips nulls and values at or below zero; if none is positive the result is 0.
        return valores.FirstOrDefault(x => x is > 0m) ?? 0m;
    }

    private static decimal Decimal(string? valor)
    {
        // Any number style under the invariant culture, so "1,234.50" parses as 1234.50;
        // unparseable or null input gives 0.
        return decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var numero)
            ? numero
            : 0m;
    }

    private static int Entero(string? valor)
    {
        return int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero)
            ? numero
            : 0;
    }

    private static DateTime? Fecha(string? valor)
    {
        // Only the date part is returned; unparseable or null input gives null.
        return DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
            ? fecha.Date
            : null;
    }

    /// <summary>
    /// Matching by local name ignores XML namespaces; Elem looks only at direct children and
    /// returns the first match.
    /// </summary>
    private static XElement? Elem(XElement? padre, string nombre)
    {
        return padre?.Elements().FirstOrDefault(x => x.Name.LocalName == nombre);
    }

    /// <summary>
    /// Searches all depths and returns the first match in document order.
    /// </summary>
    private static XElement? Desc(XElement? padre, string nombre)
    {
        return padre?.Descendants().FirstOrDefault(x => x.Name.LocalName == nombre);
    }

    private static IEnumerable<XElement> Elems(XElement? padre, string nombre)
    {
        // A null parent yields an empty sequence, so the loops over missing groups simply do not
        // run.
        return padre?.Elements().Where(x => x.Name.LocalName == nombre) ?? [];
    }

    private static string? Attr(XElement? elemento, string nombre)
    {
        return elemento?.Attributes().FirstOrDefault(x => x.Name.LocalName == nombre)?.Value;
    }

    /// <summary>
    /// Projection target of ObtenerEmpleado; values that cannot be read are null or 0, and
    /// ConstruirConfiguracion treats those as missing.
    /// </summary>
    private sealed class EmpleadoFuente
    {
        public Guid EmpleadoId { get; set; }
        public string? Nombre { get; set; }
        public int NumEmpleado { get; set; }
        public bool Activo { get; set; }
        public DateTime? FechaAlta { get; set; }
        public DateTime? FechaBaja { get; set; }
        public Guid? RegistroPatronalId { get; set; }
        public string? RegistroPatronal { get; set; }
        public string? Rfc { get; set; }
        public string? Curp { get; set; }
        public string? Nss { get; set; }
        public decimal SalarioBase { get; set; }
        public decimal SalarioIntegrado { get; set; }
        public string? Periodicidad { get; set; }
        public string? RegimenFiscal { get; set; }
        public string? Banco { get; set; }
        public string? Cuenta { get; set; }
        public string? CodigoPostal { get; set; }
        public int? PuestoNumero { get; set; }
    }

    /// <summary>
    /// Recibo is always set when this object exists; Xml can still be null when neither stored
    /// bytes nor the source database gave a readable document.
    /// </summary>
    private sealed class PlantillaNomina
    {
        public ReciboNominaTimbrado Recibo { get; set; } = null!;
        public XDocument? Xml { get; set; }
    }

    private sealed class DatosEmisor
    {
        public string? Rfc { get; set; }
        public string? Nombre { get; set; }
        public string? Regimen { get; set; }
        public string? LugarExpedicion { get; set; }
        /// <summary>
        /// Filled by ObtenerDatosEmisor with one entry per blank emitter field; a non-empty list
        /// blocks stamping.
        /// </summary>
        public List<string> Faltantes { get; } = [];
    }
}
