/*
 * Pairs BravoTro desktop devices with a company and hands them their signed policy. A device asks
 * for the server's public key, starts a pairing that shows a short code and polls the claim call
 * with its poll secret. An administrator of the company approves the code from the client page
 * (/bravotro?code=...), choosing name, site, role, printing and restaurant address; the next poll
 * hands over, once, the device id, the device secret and the signed policy. Afterwards the device
 * authenticates with the X-Brimezo-Device / X-Brimezo-Device-Token headers (the secret is stored
 * hashed and compared in fixed time) to refresh its policy or to register its restaurant server
 * certificate. The device reads these answers with camelCase names and enums as names, so they are
 * written with System.Text.Json in those settings instead of the MVC Newtonsoft formatter.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using BravoTro.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Models.BravoTro;
using Brimezo.Server.Services.BravoTro;
using Brimezo.Server.Services.Impresion;

namespace Brimezo.Server.Controllers.BravoTro;

[ApiController]
[Route(EnrollmentProtocol.BasePath)]
public class BravoTroController : ControllerBase
{
    private static readonly SystemTextJsonOutputFormatter FormatoEquipo = new(
        new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        });
    /// <summary>El equipo acepta códigos que venzan dentro de la siguiente hora.</summary>
    private static readonly TimeSpan VigenciaCodigo = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan VigenciaPolitica = TimeSpan.FromDays(7);
    private readonly ApplicationDbContext db;
    private readonly FirmaPoliticasBravoTro firma;

    public BravoTroController(ApplicationDbContext db, FirmaPoliticasBravoTro firma)
    {
        this.db = db;
        this.firma = firma;
    }

    private string UsuarioId => User.FindFirst(ClaimTypes.NameIdentifier)?.Value;

    [HttpGet("public-key")]
    [AllowAnonymous]
    public IActionResult ClavePublica() =>
        Json(new PublicKeyResponse(firma.ClaveId, firma.ClavePublicaPem, firma.Canal));

    /// <summary>El equipo pide un código corto para mostrarlo en su pantalla.</summary>
    [HttpPost("pairing/start")]
    [AllowAnonymous]
    [EnableRateLimiting(PrintAgentController.PoliticaVinculacion)]
    [RequestSizeLimit(4 * 1024)]
    public async Task<IActionResult> IniciarVinculacion(PairingStartRequest request)
    {
        if (request.Channel != firma.Canal)
            return BadRequest("Este equipo pertenece a otro entorno de Brimezo.");
        DateTime ahora = DateTime.UtcNow;
        // Como en el agente de impresión: se purgan las solicitudes vencidas hace más de una hora.
        db.SolicitudesVinculacionBravoTro.RemoveRange(
            await db.SolicitudesVinculacionBravoTro.Where(x => x.ExpiraUtc < ahora.AddHours(-1)).ToListAsync());
        string codigo;
        do
        {
            codigo = SecretosAgente.NuevoCodigo();
        } while (await db.SolicitudesVinculacionBravoTro.AnyAsync(x => x.Codigo == codigo));

        // La clave de sondeo viaja en claro solo en esta respuesta; se guarda su huella.
        string clave = SecretosAgente.NuevoToken();
        SolicitudVinculacionBravoTro solicitud = new()
        {
            Id = Guid.NewGuid(),
            Codigo = codigo,
            ClaveSondeoHash = SecretosAgente.Hash(clave),
            Equipo = Recortar(request.DeviceName, 100),
            Version = Recortar(request.AppVersion, 40),
            CreadaUtc = ahora,
            ExpiraUtc = ahora + VigenciaCodigo,
        };
        db.SolicitudesVinculacionBravoTro.Add(solicitud);
        await db.SaveChangesAsync();
        return Json(new PairingStartResponse(solicitud.Id, SecretosAgente.FormatearCodigo(codigo), clave,
            new DateTimeOffset(solicitud.ExpiraUtc, TimeSpan.Zero)));
    }

    /// <summary>
    /// Sondeo del equipo: Pending hasta que un administrador aprueba; Approved una sola vez, con el
    /// secreto y la política; Completed si el código venció, ya se entregó o no se reconoce.
    /// </summary>
    [HttpPost("pairing/claim")]
    [AllowAnonymous]
    [EnableRateLimiting(PrintAgentController.PoliticaVinculacion)]
    [RequestSizeLimit(4 * 1024)]
    public async Task<IActionResult> ReclamarVinculacion(PairingClaimRequest request)
    {
        SolicitudVinculacionBravoTro solicitud = await db.SolicitudesVinculacionBravoTro
            .FirstOrDefaultAsync(x => x.Id == request.PairingId);
        if (solicitud == null || !MismaHuella(request.PollSecret, solicitud.ClaveSondeoHash))
            return Json(new PairingClaimResponse(PairingStatus.Completed));

        if (solicitud.EquipoId != null && solicitud.SecretoPorEntregar != null)
        {
            EquipoBravoTro equipo = await db.EquiposBravoTro.FirstAsync(x => x.Id == solicitud.EquipoId);
            string empresa = await NombreEmpresaAsync(equipo.InquilinoId);
            PairingClaimResponse respuesta = new(PairingStatus.Approved, equipo.InquilinoId, equipo.Id,
                solicitud.SecretoPorEntregar, empresa, equipo.Sucursal, await PoliticaAsync(equipo, empresa));
            // Borrar la solicitud entrega el secreto una sola vez: el siguiente sondeo ya no la encuentra.
            equipo.Reclamado = true;
            db.SolicitudesVinculacionBravoTro.Remove(solicitud);
            await db.SaveChangesAsync();
            return Json(respuesta);
        }
        return Json(new PairingClaimResponse(solicitud.ExpiraUtc < DateTime.UtcNow
            ? PairingStatus.Completed : PairingStatus.Pending));
    }

    /// <summary>Empresas en las que el administrador puede autorizar equipos.</summary>
    [HttpGet("companies")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public async Task<IActionResult> Empresas() =>
        Json(await db.Users
            .Where(x => x.Id == UsuarioId && x.EsActivo && x.Inquilino != null)
            .Select(x => new AppCompany(x.Inquilino.InquilinoId, x.Inquilino.TituloEmpresa))
            .ToListAsync());

    /// <summary>El administrador autoriza el código que muestra el equipo.</summary>
    [HttpPost("pairing/approve")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    [RequestSizeLimit(8 * 1024)]
    public async Task<IActionResult> AprobarVinculacion(PairingApproveRequest request)
    {
        Guid? empresa = await db.Users
            .Where(x => x.Id == UsuarioId && x.EsActivo && x.Inquilino != null)
            .Select(x => (Guid?)x.Inquilino.InquilinoId)
            .FirstOrDefaultAsync();
        if (empresa is null || empresa != request.TenantId) return Forbid();

        string nombre = Recortar(request.DeviceName, 100);
        string url = Recortar(request.RestaurantUrl, 2048);
        if (nombre is null) return BadRequest("Escribe el nombre del equipo.");
        if (!Enum.IsDefined(request.Role)) return BadRequest("Elige la función del equipo.");
        // La política solo admite la dirección HTTPS exacta del restaurante (la que fija su certificado).
        try
        {
            if (url is not null) RestaurantCertificateTrust.Origin(url);
        }
        catch (InvalidDataException)
        {
            return BadRequest("La dirección del restaurante debe ser HTTPS, sin usuario ni parámetros.");
        }

        string codigo = SecretosAgente.NormalizarCodigo(request.Code);
        SolicitudVinculacionBravoTro solicitud = codigo is null ? null :
            await db.SolicitudesVinculacionBravoTro.FirstOrDefaultAsync(x => x.Codigo == codigo);
        if (solicitud is null || solicitud.ExpiraUtc < DateTime.UtcNow)
            return NotFound("El código no existe o ya venció. Pide al equipo un código nuevo.");
        if (solicitud.EquipoId is not null)
            return Conflict("Ese código ya se usó.");

        string secreto = SecretosAgente.NuevoToken();
        EquipoBravoTro equipo = new()
        {
            Id = Guid.NewGuid(),
            InquilinoId = empresa.Value,
            Nombre = nombre,
            Sucursal = Recortar(request.SiteName, 120),
            Version = solicitud.Version,
            Rol = request.Role,
            ManejaImpresion = request.HandlesPrinting,
            RestauranteUrl = url,
            SecretoHash = SecretosAgente.Hash(secreto),
            CreadoPor = UsuarioId,
            CreadoUtc = DateTime.UtcNow,
        };
        db.EquiposBravoTro.Add(equipo);
        solicitud.EquipoId = equipo.Id;
        solicitud.SecretoPorEntregar = secreto;
        await db.SaveChangesAsync();
        return Json(new AppDevice(equipo.Id, equipo.Nombre, equipo.Sucursal, equipo.Version, equipo.Rol,
            equipo.ManejaImpresion, equipo.RestauranteUrl, new DateTimeOffset(equipo.CreadoUtc, TimeSpan.Zero), null, false));
    }

    [HttpGet("device/policy")]
    [AllowAnonymous]
    public async Task<IActionResult> Politica()
    {
        EquipoBravoTro equipo = await EquipoAsync();
        if (equipo == null) return Unauthorized();
        return Json(await PoliticaAsync(equipo, await NombreEmpresaAsync(equipo.InquilinoId)));
    }

    /// <summary>
    /// El servidor de restaurante registra su certificado HTTPS; los demás equipos de la empresa
    /// con la misma dirección lo reciben en su política.
    /// </summary>
    [HttpPost("device/restaurant-certificate")]
    [AllowAnonymous]
    [RequestSizeLimit(64 * 1024)]
    public async Task<IActionResult> RegistrarCertificado(RegisterRestaurantCertificateRequest request)
    {
        EquipoBravoTro equipo = await EquipoAsync();
        if (equipo == null) return Unauthorized();
        if (equipo.Rol != DeviceRole.RestaurantServer || equipo.RestauranteUrl is null) return Forbid();
        Uri origen;
        RestaurantCertificateInfo info;
        try
        {
            origen = RestaurantCertificateTrust.Origin(equipo.RestauranteUrl);
            if (!RestaurantCertificateTrust.SameOrigin(origen, RestaurantCertificateTrust.Origin(request.RestaurantUrl)))
                return BadRequest("El certificado pertenece a otra dirección de restaurante.");
            info = RestaurantCertificateTrust.Inspect(
                Convert.FromBase64String(request.CertificateDerBase64), origen, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or FormatException
            or ArgumentException or InvalidOperationException)
        {
            return BadRequest(ex.Message);
        }

        CertificadoRestauranteBravoTro certificado =
            await db.CertificadosRestauranteBravoTro.FindAsync(equipo.InquilinoId, origen.AbsoluteUri);
        if (certificado == null)
        {
            certificado = new() { InquilinoId = equipo.InquilinoId, Origen = origen.AbsoluteUri };
            db.CertificadosRestauranteBravoTro.Add(certificado);
        }
        certificado.Sha256 = info.Sha256;
        certificado.ExpiraUtc = info.NotAfter.UtcDateTime;
        certificado.EquipoId = equipo.Id;
        certificado.RegistradoUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return Json(await PoliticaAsync(equipo, await NombreEmpresaAsync(equipo.InquilinoId)));
    }

    /// <summary>
    /// La política firmada del equipo. El servidor no guarda módulos por empresa, así que todos
    /// los módulos quedan habilitados; la función autorizada es la que eligió el administrador.
    /// </summary>
    private async Task<SignedPolicy> PoliticaAsync(EquipoBravoTro equipo, string empresa)
    {
        DateTime ahora = DateTime.UtcNow;
        CertificadoRestauranteBravoTro certificado = null;
        if (equipo.RestauranteUrl != null)
        {
            string origen = RestaurantCertificateTrust.Origin(equipo.RestauranteUrl).AbsoluteUri;
            certificado = await db.CertificadosRestauranteBravoTro.AsNoTracking().FirstOrDefaultAsync(x =>
                x.InquilinoId == equipo.InquilinoId && x.Origen == origen && x.ExpiraUtc > ahora);
        }
        DateTimeOffset emitida = new(ahora, TimeSpan.Zero);
        // Emitida unos minutos antes, para que un reloj del equipo algo atrasado no la rechace.
        return firma.Firmar(new DevicePolicy(1, equipo.InquilinoId, equipo.Id, firma.Canal,
            emitida.AddMinutes(-5), emitida + VigenciaPolitica, Enum.GetValues<Module>(), new[] { equipo.Rol },
            equipo.Sucursal, equipo.RestauranteUrl, equipo.Rol, equipo.ManejaImpresion, empresa,
            certificado?.Sha256, certificado == null ? null : new DateTimeOffset(certificado.ExpiraUtc, TimeSpan.Zero)));
    }

    private Task<string> NombreEmpresaAsync(Guid inquilinoId) =>
        db.Inquilinos.AsNoTracking().Where(x => x.InquilinoId == inquilinoId)
            .Select(x => x.TituloEmpresa).FirstOrDefaultAsync();

    /// <summary>El equipo vigente cuyo secreto coincide con la huella guardada, o null.</summary>
    private async Task<EquipoBravoTro> EquipoAsync()
    {
        if (!Guid.TryParse(Request.Headers[EnrollmentProtocol.DeviceHeader].ToString(), out Guid equipoId))
            return null;
        string secreto = Request.Headers[EnrollmentProtocol.TokenHeader].ToString();
        if (string.IsNullOrWhiteSpace(secreto)) return null;
        EquipoBravoTro equipo = await db.EquiposBravoTro
            .FirstOrDefaultAsync(x => x.Id == equipoId && x.RevocadoUtc == null);
        return equipo != null && MismaHuella(secreto, equipo.SecretoHash) ? equipo : null;
    }

    /// <summary>Comparación en tiempo fijo de las huellas.</summary>
    private static bool MismaHuella(string valor, string huella) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(SecretosAgente.Hash(valor)), Encoding.ASCII.GetBytes(huella));

    private static ObjectResult Json(object valor) => new(valor) { Formatters = { FormatoEquipo } };

    private static string Recortar(string texto, int max)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        texto = texto.Trim();
        return texto.Length <= max ? texto : texto[..max];
    }
}
