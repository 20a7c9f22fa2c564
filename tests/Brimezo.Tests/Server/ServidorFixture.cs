using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Server;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Configuraciones;
using Bunit;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace Brimezo.Tests.Server;

/// <summary>
/// The server as Program joins it (Startup), against the stand-ins that scripts/brimezo.sh servicios starts:
/// PostgreSQL behind the SQL Server stand-in (a database of its own for the tests), the MongoDB stand-in and
/// the outside-services stand-in.
/// </summary>
public sealed class ServidorFixture : WebApplicationFactory<Startup>
{
    private const string Base = "Server=127.0.0.1,5432;Database=brimezo_pruebas;User Id=postgres;TrustServerCertificate=True";

    public ServidorFixture()
    {
        Environment.SetEnvironmentVariable("BRIMEZO_MONGODB_CONNECTION_STRING", "mongodb://127.0.0.1:27017/?directConnection=true");
        Environment.SetEnvironmentVariable("BRIMEZO_MONGODB_DATABASE", "BrimezoPruebas");
        // As on the Mexican Spanish machines the server was written for (scripts/brimezo.sh sets LANG=es_MX.UTF-8).
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("es-MX");
    }

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:SqlConnection"] = Base,
            ["ConnectionStrings:Hangfire"] = Base,
            ["Serilog:DefaultConnection"] = Base,
            ["Logging:LogLevel:Default"] = "Warning",
            // No Hangfire worker or recurring jobs in the tests: they call the job processors themselves.
            ["Deployment:RunBackgroundJobs"] = "false",
        }));

    /// <summary>A bUnit context whose client pages talk to this server through <paramref name="http"/>, with the services they inject.</summary>
    public static BunitContext Paginas(HttpClient http)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddSingleton(http);
        ctx.Services.AddScoped<IRepositorio, Repositorio>();
        ctx.Services.AddScoped<IMostrarMensaje, MostrarMensajes>();
        return ctx;
    }

    /// <summary>The upload body (api/Upload) of a stamped CFDI 4.0 of 116.00 with the given series, RFCs and UUID.</summary>
    public static ArchivoMongo FacturaXml(string serie, string emisor, string receptor, string uuid) => new()
    {
        NombreArchivo = "factura.xml",
        ArchivoEnBytes = Encoding.UTF8.GetBytes($"""
            <?xml version="1.0" encoding="utf-8"?>
            <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="4.0" Serie="{serie}" Folio="7" Fecha="2026-11-10T10:00:00" FormaPago="01" SubTotal="100.00" Moneda="MXN" Total="116.00" TipoDeComprobante="I" Exportacion="01" MetodoPago="PUE" LugarExpedicion="20000" NoCertificado="30001000000500003416" Sello="x" Certificado="x">
              <cfdi:Emisor Rfc="{emisor}" Nombre="EMISOR" RegimenFiscal="601"/>
              <cfdi:Receptor Rfc="{receptor}" Nombre="RECEPTOR" DomicilioFiscalReceptor="20000" RegimenFiscalReceptor="616" UsoCFDI="S01"/>
              <cfdi:Conceptos><cfdi:Concepto ClaveProdServ="01010101" Cantidad="1" ClaveUnidad="H87" Descripcion="Servicio" ValorUnitario="100.00" Importe="100.00" ObjetoImp="01"/></cfdi:Conceptos>
              <cfdi:Complemento><tfd:TimbreFiscalDigital Version="1.1" UUID="{uuid}" FechaTimbrado="2026-11-10T10:01:00" RfcProvCertif="SAT970701NN3" SelloCFD="x" NoCertificadoSAT="30001000000500003456" SelloSAT="x"/></cfdi:Complemento>
            </cfdi:Comprobante>
            """),
    };

    /// <summary>A company with an active user, and a bearer token for that user with the admin role in that company (as sign-in gives it).</summary>
    public async Task<(Guid Empresa, string Token)> AdministradorAsync()
    {
        using var alcance = Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var inquilino = new Inquilino { InquilinoId = Guid.NewGuid(), TituloEmpresa = "Restaurante de pruebas" };
        string id = Guid.NewGuid().ToString();
        db.Users.Add(new ApplicationUser { Id = id, UserName = id, Email = id + "@pruebas.test", Nombre = "Admin", EsActivo = true, Inquilino = inquilino });
        await db.SaveChangesAsync();
        var llave = alcance.ServiceProvider.GetRequiredService<IConfiguration>()["jwt:key"]!;
        string token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            claims: [new Claim(ClaimTypes.NameIdentifier, id), new Claim(ClaimTypes.Role, "admin"), new Claim("InquilinoId", inquilino.InquilinoId.ToString())],
            expires: DateTime.UtcNow.AddMinutes(10),
            signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(llave)), SecurityAlgorithms.HmacSha256)));
        return (inquilino.InquilinoId, token);
    }
}

[CollectionDefinition(Nombre)]
public sealed class ServidorCollection : ICollectionFixture<ServidorFixture>
{
    public const string Nombre = "Servidor";
}
