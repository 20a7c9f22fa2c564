/*
 * Exercises invoicing end to end through the HTTP API. Each test builds its own company with a
 * self-signed CSD and an accepted order of 2 x 100.00 plus VAT, then requests the invoice and runs
 * the stamping job in-process. Payments are saved with freshly created bank records and posted
 * through the payments endpoint; their complements are then stamped and checked in the XML the
 * server returns. Every helper opens its own scope on the fixture's service provider, so each one
 * reads the previous helper's data from the database. The amounts all follow from the one order: a
 * 232 total, less whatever payments a test makes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Brimezo.Tests.Server;

/// <summary>
/// CFDI stamping, payments and their complements, cancellation and receivables, through the server against the
/// Multifacturas and SAT stand-ins (the company stamps in test mode with the demo PAC account unless a test sets it live).
/// </summary>
[Collection(ServidorCollection.Nombre)]
public class FacturacionPagosTests(ServidorFixture servidor)
{
    /// <summary>
    /// The issuer RFC: it is written into the CSD certificate subject and the issuer concepts, and
    /// reused as the supplier's RFC when an order is generated from a posted CFDI.
    /// </summary>
    private const string Rfc = "EKU9003173C9";

    [Fact]
    public async Task UnaOrdenDeVentaSeTimbraYLaFacturaApareceEnLaBiblioteca()
    {
        // Each test gets its own company and admin token, so the lists and searches below only see
        // that company's documents.
        var (http, empresa) = await EmpresaAsync();
        var orden = await OrdenAsync(empresa);

        var uuid = await FacturarAsync(http, orden);

        // The library search by order id must return exactly one invoice, and its total is 2 x
        // 100.00 x 1.16 = 232.
        var lista = await http.GetFromJsonAsync<JsonObject>($"api/Xml?pagina=1&filtro=true&buscar={orden}");
        var factura = Assert.Single(lista!["resultado"]!.AsArray())!;
        Assert.Equal(232m, factura["total"]!.GetValue<decimal>());
        // The detail endpoint returns the parsed CFDI; the first complement's TimbreFiscalDigital
        // carries the UUID that FacturarAsync read from CFDImetadata.
        Assert.Equal(uuid.ToString(), (await http.GetFromJsonAsync<JsonObject>($"api/Xml/{uuid}"))!["complemento"]![0]!["timbreFiscalDigital"]!["uuid"]!.ToString());
    }

    [Fact]
    public async Task UnPagoDeLaFacturaSeTimbraComoComplementoConPdfYXml()
    {
        var (http, empresa) = await EmpresaAsync();
        var orden = await OrdenAsync(empresa);
        // comoProduccion puts the UUID on the order, which the complement needs in order to relate
        // the invoice it pays.
        var factura = await FacturarAsync(http, orden, comoProduccion: true);

        var pago = await PagarAsync(http, empresa, orden, 100m);
        var complemento = await http.PostAsJsonAsync("api/Factura/FacturarPago", new Factura { OrdenId = orden, PagoId = pago });
        Assert.True(complemento.IsSuccessStatusCode, await complemento.Content.ReadAsStringAsync());

        var xml = await http.GetStringAsync($"api/PDF/Pago/{pago}/xml");
        // IdDocumento in the payment XML is the invoice's UUID, which proves the complement points
        // at that invoice.
        Assert.Contains($"IdDocumento=\"{factura}\"", xml);
        // The outstanding balance after this payment: 232.00 - 100.00 = 132.00.
        Assert.Contains("ImpSaldoInsoluto=\"132.00\"", xml);
        var pdf = await http.GetAsync($"api/PDF/Pago/{pago}");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task DosPagosDeUnaFacturaPpdSeTimbranEnProduccionDesdeLaListaDePagosComoParcialidadesUnoYDos()
    {
        // A company stamping live, so the stamp itself sets the order's FacturaId and
        // FacturarAsync needs no comoProduccion.
        var (http, empresa) = await EmpresaAsync(pruebas: false);
        var orden = await OrdenAsync(empresa);
        await FacturarAsync(http, orden);
        // The two payments sum to the 232 total, and the array order is the order they are stamped
        // in below.
        Guid[] pagos = [await PagarAsync(http, empresa, orden, 100m), await PagarAsync(http, empresa, orden, 132m)];

        // As the payments list (/cuentasXcobrar) does: the order comes from the listed payment's detail lines.
        var lista = await http.GetFromJsonAsync<List<Pago>>($"api/Pagos/rango-fechas?pagina=1&clienteId={await ClienteDeAsync(orden)}");
        // Zip pairs the first payment with installment 1 and the second with 2, so the expected
        // numbering follows the order of stamping.
        foreach (var (pago, parcialidad) in pagos.Zip([1, 2]))
        {
            // Takes the first detail line that carries an order; PagarAsync creates one line per
            // payment, pointing at this order.
            var detalle = lista!.Single(x => x.PagoId == pago).DetalledePagos.First(x => x.OrdenId.HasValue);
            var complemento = await http.PostAsJsonAsync("api/Factura/FacturarPago", new Factura { OrdenId = detalle.OrdenId!.Value, PagoId = pago });
            Assert.True(complemento.IsSuccessStatusCode, await complemento.Content.ReadAsStringAsync());
            Assert.Contains($"NumParcialidad=\"{parcialidad}\"", await http.GetStringAsync($"api/PDF/Pago/{pago}/xml"));
        }
    }

    [Fact]
    public async Task UnaFacturaConComplementoVigenteNoSeCancelaHastaCancelarElComplemento()
    {
        var (http, empresa) = await EmpresaAsync();
        var orden = await OrdenAsync(empresa);
        var factura = await FacturarAsync(http, orden, comoProduccion: true);
        var pago = await PagarAsync(http, empresa, orden, 232m);
        // The response body of FacturarPago is the complement's UUID, which is cancelled first
        // below.
        var complemento = await (await http.PostAsJsonAsync("api/Factura/FacturarPago", new Factura { OrdenId = orden, PagoId = pago })).Content.ReadFromJsonAsync<Guid>();

        // While a current complement relates the invoice, cancelling the invoice is refused with
        // 409 rather than attempted.
        var bloqueada = await http.PostAsJsonAsync("api/Factura/cancelar-cfdi", new CancelarCFDIDTO { ComprobanteId = factura, Motivo = 3 });
        Assert.Equal(HttpStatusCode.Conflict, bloqueada.StatusCode);

        // The order matters: the complement must be cancelled before the invoice, or the invoice
        // cancellation hits the same conflict as above.
        foreach (var uuid in new[] { complemento, factura })
        {
            var cancelacion = await http.PostAsJsonAsync("api/Factura/cancelar-cfdi", new CancelarCFDIDTO { ComprobanteId = uuid, Motivo = 2 });
            Assert.True((await cancelacion.Content.ReadFromJsonAsync<CancelarCFDIResultadoDTO>())!.Cancelada);
        }
        // The CFDI list search by the invoice UUID must still return a result block after the
        // cancellation.
        var busqueda = await http.GetFromJsonAsync<JsonObject>($"api/CFDImetadata?filtro=true&buscar={factura}&registros_por_pagina=100");
        Assert.NotNull(busqueda!["resultado"]);
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Cancelling the invoice marks its metadata as cancelled, takes the invoice off the order
        // and clears the payment's fiscal folio.
        Assert.True((await db.CFDImetadata.FindAsync(factura))!.Cancelada);
        Assert.Null((await db.Ordenes.FindAsync(orden))!.FacturaId);
        Assert.Null((await db.Pagos.FindAsync(pago))!.FolioFiscal);
    }

    [Fact]
    public async Task ElListadoDeCfdiFiltraPorRfcDeEmisorYReceptorYPorEstado()
    {
        var (http, empresa) = await EmpresaAsync();
        // A receiver of this test's own (the listing holds every run's CFDI).
        string receptor = "XIA" + Random.Shared.Next(100000, 999999) + Guid.NewGuid().ToString("N")[..3].ToUpperInvariant();
        var factura = await FacturarAsync(http, await OrdenAsync(empresa, rfc: receptor), comoProduccion: true);
        // Filters on the issuer and receiver RFC together with the given status, and returns only
        // the CFDI ids.
        async Task<IEnumerable<Guid>> ListaAsync(string estado) =>
            (await http.GetFromJsonAsync<PaginadorGenerico<CFDImetadata>>($"api/CFDImetadata?rfcEmisor={Rfc}&rfcReceptor={receptor}&estado={estado}"))!.Resultado!.Select(x => x.ComprobanteId);

        // Before the cancellation the invoice is listed as current and nowhere else.
        Assert.Equal([factura], await ListaAsync("vigente"));
        var cancelacion = await http.PostAsJsonAsync("api/Factura/cancelar-cfdi", new CancelarCFDIDTO { ComprobanteId = factura, Motivo = 2 });
        // The result also carries the JSON sent to Multifacturas, which the assertion below
        // searches for the key password.
        var resultado = (await cancelacion.Content.ReadFromJsonAsync<CancelarCFDIResultadoDTO>())!;
        Assert.True(resultado.Cancelada);
        // The request echoed back for the cancel page keeps the CSD key password out.
        Assert.DoesNotContain("12345678a", resultado.JsonEnviadoMultifacturas);
        // After the cancellation the same invoice moves from the current list to the cancelled
        // one.
        Assert.Equal([factura], await ListaAsync("cancelada"));
        Assert.Empty(await ListaAsync("vigente"));
    }

    [Fact]
    public async Task LaBusquedaDelListadoDeCfdiEncuentraLaFacturaPorSuSerie()
    {
        var (http, empresa) = await EmpresaAsync();
        string receptor = "XIA" + Random.Shared.Next(100000, 999999) + Guid.NewGuid().ToString("N")[..3].ToUpperInvariant();
        var factura = await FacturarAsync(http, await OrdenAsync(empresa, rfc: receptor));
        async Task<IEnumerable<Guid>> BuscarAsync(string buscar) =>
            (await http.GetFromJsonAsync<PaginadorGenerico<CFDImetadata>>($"api/CFDImetadata?rfcReceptor={receptor}&filtro=true&buscar={buscar}"))!.Resultado!.Select(x => x.ComprobanteId);

        Assert.Equal([factura], await BuscarAsync("PRUEBA")); // the series a test-mode stamp carries
        // A search text that matches nothing yields an empty page, not an error.
        Assert.Empty(await BuscarAsync("SIN-COINCIDENCIA"));
    }

    [Fact]
    public async Task UnClienteQueSiempreFacturaSeCreaConLosAjustesDeLaConsolaYSuFacturaLosLleva()
    {
        var (http, empresa) = await EmpresaAsync();
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Company-level concepts whose values all differ from OrdenAsync's per-customer
            // G03/03/PPD/601, so the final assertion can only pass with these values.
            foreach (var (tipo, valor) in new[] { (TipoDeConcepto.UsoCFDI, "G01"), (TipoDeConcepto.FormaPago, "04"), (TipoDeConcepto.MetodoPago, "PUE"), (TipoDeConcepto.RegimenFiscal, "612") })
                db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = tipo, Valor = valor, Descripcion = valor, Jerarquia = Jerarquia.Inquilino, Activo = true });
            await db.SaveChangesAsync();
        }

        // The customer form offers the company's concepts from AjustesConceptos and sends the chosen ones with the customer.
        var catalogo = await http.GetFromJsonAsync<List<ConfiguracionAjustes>>("api/Consola/AjustesConceptos");
        // The customer is created through the API rather than in the database, so its settings
        // come from what AjustesConceptos returned.
        var alta = await http.PostAsJsonAsync("api/Cliente", new ClienteConfiguracionAjuste
        {
            Cliente = new Cliente { Nombre = "Cliente Dos", Razon_social = "CLIENTE DOS", Rfc = "XIA190128J61", ClienteProveedor = ClienteProveedor.Cliente, ModalidadFacturacion = ModalidadFacturacionCliente.SiempreFacturar,
                Contacto = [], Direccion = [new Direccion { Codigo_postal = "86991", Dir_Fiscal = true, Activo = true }] },
            Conceptos = catalogo!.Select(x => x.Concepto).ToList(),
        });
        // The response body is the new customer's id, which is read again when the order is
        // created.
        Assert.True(alta.IsSuccessStatusCode, await alta.Content.ReadAsStringAsync());

        // Passing clienteId makes OrdenAsync reuse this customer and skip creating an address and
        // settings, so the invoice can only take the settings sent at creation.
        var uuid = await FacturarAsync(http, await OrdenAsync(empresa, clienteId: await alta.Content.ReadFromJsonAsync<Guid>()));
        var comprobante = (await http.GetFromJsonAsync<JsonObject>($"api/Xml/{uuid}"))!;
        // Compared in a fixed order: receiver CFDI use, payment form, payment method, receiver tax
        // regime.
        Assert.Equal(["G01", "04", "PUE", "612"], new[] { comprobante["receptor"]!["usoCFDI"], comprobante["formaPago"], comprobante["metodoPago"], comprobante["receptor"]!["regimenFiscalReceptor"] }.Select(x => x?.ToString()));
    }

    [Fact]
    public async Task ElReporteDeAdeudoRestaLosPagosDelCliente()
    {
        var (http, empresa) = await EmpresaAsync();
        var orden = await OrdenAsync(empresa);
        await FacturarAsync(http, orden);
        await PagarAsync(http, empresa, orden, 100m);
        var cliente = await ClienteDeAsync(orden);

        var reporte = await http.GetFromJsonAsync<ReporteAdeudoClienteDTO>($"api/Pagos/reporte-adeudo?clienteId={cliente}");
        // Pending for the customer: the 232 invoiced less the 100 paid = 132.
        Assert.Equal(132m, reporte!.TotalPendienteGeneral);
        var pdf = await http.GetAsync($"api/Pagos/reporte-adeudo/pdf?clienteId={cliente}");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task UnClienteDeNotaDeVentaNoSeFacturaYUnaSolicitudEnCursoNoSeRepite()
    {
        var (http, empresa) = await EmpresaAsync();
        // An order for a customer billed by sales note, which must not be invoiced.
        var nota = await OrdenAsync(empresa, ModalidadFacturacionCliente.NotaDeVenta);
        var rechazo = await http.PostAsJsonAsync("api/Factura/SolicitarFacturacion", new SolicitudFacturaRequest { OrdenId = nota });
        Assert.Equal(HttpStatusCode.BadRequest, rechazo.StatusCode);

        var orden = await OrdenAsync(empresa);
        // The first request succeeds and leaves a pending request, since no job runs here.
        Assert.True((await http.PostAsJsonAsync("api/Factura/SolicitarFacturacion", new SolicitudFacturaRequest { OrdenId = orden })).IsSuccessStatusCode);
        var repetida = await http.PostAsJsonAsync("api/Factura/SolicitarFacturacion", new SolicitudFacturaRequest { OrdenId = orden });
        // A second request for the same order while the first is still pending gets 409.
        Assert.Equal(HttpStatusCode.Conflict, repetida.StatusCode);
    }

    [Fact]
    public async Task UnaFacturaConTresConceptosGeneraUnaOrdenConSusTresArticulos()
    {
        var (http, empresa) = await EmpresaAsync();
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // A supplier whose RFC equals the issuer RFC of the CFDI posted below.
        db.Clientes.Add(new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Proveedor Uno", Rfc = Rfc, ClienteProveedor = ClienteProveedor.Proveedor, Activo = true });
        // Quote and order folio concepts starting at 1, saved for the company before the order is
        // generated.
        foreach (var tipo in new[] { TipoDeConcepto.FolioCotizaciones, TipoDeConcepto.FolioOrdenes })
            db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = tipo, Valor = "1", Descripcion = tipo.ToString(), Activo = true });
        await db.SaveChangesAsync();

        // Each line is priced at 100.00, so its amount is 100 x quantity; with 2.5 that gives
        // 250.00.
        Brimezo.Shared.Models.CFDI4.ComprobanteConcepto Concepto(string descripcion, decimal cantidad = 1) => new() { ClaveProdServ = "43232408", ClaveUnidad = "E48", Cantidad = cantidad, Descripcion = descripcion, ValorUnitario = 100m, Importe = 100m * cantidad };
        // Posts a CFDI 4.0 income comprobante whose TimbreFiscalDigital carries a random UUID, so
        // each call stands for a different stamped invoice.
        Task<HttpResponseMessage> GenerarAsync(params Brimezo.Shared.Models.CFDI4.ComprobanteConcepto[] conceptos) => http.PostAsJsonAsync("api/Xml/GenerarOrden", new Brimezo.Shared.Models.CFDI4.Comprobante
        {
            Fecha = DateTime.Today, TipoDeComprobante = "I", MetodoPago = "PUE", Emisor = new() { Rfc = Rfc, Nombre = "ESCUELA KEMPER URGATE" }, Receptor = new() { Rfc = "XIA190128J61" },
            Conceptos = conceptos,
            Complemento = [new() { TimbreFiscalDigital = new() { UUID = Guid.NewGuid().ToString() } }],
        });
        var respuesta = await GenerarAsync(Concepto("Primero"), Concepto("Segundo"), Concepto("Tercero"));
        Assert.True(respuesta.IsSuccessStatusCode, await respuesta.Content.ReadAsStringAsync());
        var orden = (await respuesta.Content.ReadFromJsonAsync<Orden>())!.OrdenId;
        // AsNoTracking reads the saved articles from the database instead of from this context's
        // tracked entities.
        var articulos = await db.Ordenes.AsNoTracking().Where(x => x.OrdenId == orden).SelectMany(x => x.Carrito.Articulos).Select(x => x.Producto.Nombre).ToListAsync();
        // Sorted before comparing, because the order of the article rows is not what is being
        // tested.
        Assert.Equal(["Primero", "Segundo", "Tercero"], articulos.Order());

        // A line's quantity is a whole number: 2.5 kg is refused rather than saved as 2.
        Assert.Equal(HttpStatusCode.BadRequest, (await GenerarAsync(Concepto("Harina", 2.5m))).StatusCode);
    }

    /// <summary>
    /// Requests the invoice and runs the job Hangfire would run (the tests start no background workers). In test
    /// mode the job leaves the order without FacturaId; comoProduccion sets it as a live stamp does, so that a
    /// payment complement can relate the invoice.
    /// </summary>
    private async Task<Guid> FacturarAsync(HttpClient http, Guid orden, bool comoProduccion = false)
    {
        // Only queues the request; the response body is the request id that the job takes.
        var respuesta = await http.PostAsJsonAsync("api/Factura/SolicitarFacturacion", new SolicitudFacturaRequest { OrdenId = orden });
        Assert.True(respuesta.IsSuccessStatusCode, await respuesta.Content.ReadAsStringAsync());
        var solicitud = await respuesta.Content.ReadFromJsonAsync<Guid>();
        using var alcance = servidor.Services.CreateScope();
        // Runs the job in its own scope, as Hangfire would.
        await alcance.ServiceProvider.GetRequiredService<FacturacionJob>().ProcesarFactura(solicitud);
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var resultado = await db.SolicitudFacturas.AsNoTracking().FirstAsync(x => x.SolicitudFacturaId == solicitud);
        // On failure, the request's stored error message becomes the assertion message.
        Assert.True(resultado.Estatus == EstadoFacturacion.Exitoso, resultado.MensajeError);
        // SingleAsync requires exactly one CFDI metadata row for the order and throws if there is
        // none or more than one.
        var uuid = await db.CFDImetadata.Where(x => x.OrdenVentaId == orden).Select(x => x.ComprobanteId).SingleAsync();
        if (comoProduccion)
        {
            // ExecuteUpdateAsync writes straight to the database without the change tracker, so
            // entities loaded elsewhere are not refreshed.
            await db.FacturaOrden.Where(x => x.OrdenId == orden).ExecuteUpdateAsync(x => x.SetProperty(f => f.Comentarios, (string)null));
            await db.Ordenes.Where(x => x.OrdenId == orden).ExecuteUpdateAsync(x => x.SetProperty(o => o.FacturaId, uuid));
        }
        return uuid;
    }

    /// <summary>
    /// Each call creates its own currency, payment form, bank, ledger account and bank account, so
    /// several payments on one order never share these rows.
    /// </summary>
    private async Task<Guid> PagarAsync(HttpClient http, Guid empresa, Guid orden, decimal importe)
    {
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var moneda = new Moneda { MonedaId = Guid.NewGuid(), NombreMoneda = "MXN", Decimales = 2 };
        var forma = new FormadePago { FormadePagoId = Guid.NewGuid(), ClaveFormaPago = "03", Descripcion = "Transferencia" };
        var banco = new Bancos { BancosId = Guid.NewGuid(), Nombre = "BANORTE", Num_Banco = 72 };
        var contable = new CuentasContables { CuentasContablesId = Guid.NewGuid(), InquilinoId = empresa, Nivel = 1, Numero = 102, Nombre = "Bancos", SubId = Guid.NewGuid() };
        var cuenta = new CuentasBancarias { CuentasBancariasId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Operativa", Num_Cuenta = "0123456789", Clabe = "072180001234567891", BancosId = banco.BancosId, CuentasContablesId = contable.CuentasContablesId, MonedaId = moneda.MonedaId, Estado = EstadoCuentaBancaria.Activa };
        db.AddRange(moneda, forma, banco, contable, cuenta);
        await db.SaveChangesAsync();
        // The first invoice-order link of the order; FirstAsync throws if the order has not been
        // invoiced yet.
        var relacion = await db.FacturaOrden.Where(x => x.OrdenId == orden).Select(x => x.FacturaOrdenId).FirstAsync();

        var respuesta = await http.PostAsJsonAsync("api/Pagos/crear", new CrearPagoDTO
        {
            ClienteId = await ClienteDeAsync(orden), FechaPago = DateTime.Now, BancosId = banco.BancosId, CuentasBancariasId = cuenta.CuentasBancariasId,
            FormadePagoId = forma.FormadePagoId, MonedaId = moneda.MonedaId,
            Detalles = [new CrearDetallePagoDTO { OrdenId = orden, FacturaOrdenId = relacion, ImportePagado = importe }],
        });
        Assert.True(respuesta.IsSuccessStatusCode, await respuesta.Content.ReadAsStringAsync());
        // The response body is the new payment's id.
        return await respuesta.Content.ReadFromJsonAsync<Guid>();
    }

    private async Task<Guid> ClienteDeAsync(Guid orden)
    {
        using var alcance = servidor.Services.CreateScope();
        // FirstAsync throws if the order does not exist.
        return await alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>().Ordenes.Where(x => x.OrdenId == orden).Select(x => x.ClienteId).FirstAsync();
    }

    /// <summary>A company set up to stamp: issuer data, folio, its CSD (certificate, key and key password), in test mode unless pruebas is false.</summary>
    private async Task<(HttpClient Http, Guid Empresa)> EmpresaAsync(bool pruebas = true)
    {
        // A new company and its admin's bearer token from the fixture.
        var (empresa, token) = await servidor.AdministradorAsync();
        using var rsa = RSA.Create(2048);
        var solicitud = new CertificateRequest($"CN=ESCUELA KEMPER URGATE, OID.2.5.4.45={Rfc}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day ago to a year ahead, so it is in force whenever the test runs.
        using var certificado = solicitud.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // The private key as encrypted PKCS#8 (AES-256-CBC, SHA-256, 10000 iterations) under the
        // same password that is stored below as the DIR concept.
        var llave = rsa.ExportEncryptedPkcs8PrivateKey("12345678a", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10000));

        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        (await db.Inquilinos.FindAsync(empresa))!.TimbradoCfdiPruebas = pruebas;
        // Issuer concepts: invoice folios start at 100, payment folios at 1, and the place of
        // issue is 42501.
        foreach (var (tipo, valor) in new[] { (TipoDeConcepto.RFC_EMISOR, Rfc), (TipoDeConcepto.NOMBRE_EMISOR, "ESCUELA KEMPER URGATE"), (TipoDeConcepto.REGIMEN_EMISOR, "601"),
                     (TipoDeConcepto.FolioFacturas, "100"), (TipoDeConcepto.FolioPagos, "1"), (TipoDeConcepto.LugarExpedicion, "42501"), (TipoDeConcepto.DIR, "12345678a") })
            db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = tipo, Valor = valor, Descripcion = tipo.ToString(), Jerarquia = Jerarquia.Inquilino, Activo = true });
        // The certificate is stored as its DER bytes and the key as the encrypted PKCS#8 bytes.
        db.InquilinoAssets.AddRange(
            new InquilinoAsset { InquilinoAssetId = Guid.NewGuid(), InquilinoId = empresa, Tipo = TipoActivo.CertificadoCsd, FileName = "csd.cer", Content = certificado.RawData, UpdatedAt = DateTime.UtcNow },
            new InquilinoAsset { InquilinoAssetId = Guid.NewGuid(), InquilinoId = empresa, Tipo = TipoActivo.LlavePrivadaCsd, FileName = "csd.key", Content = llave, UpdatedAt = DateTime.UtcNow });
        await db.SaveChangesAsync();
        var http = servidor.CreateClient();
        // Every request from this client carries the admin's token.
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return (http, empresa);
    }

    /// <summary>
    /// An accepted sales order: 2 x 100.00 plus 16% VAT, for the given customer or a new one (RFC rfc) with its fiscal
    /// address and CFDI settings.
    /// </summary>
    private async Task<Guid> OrdenAsync(Guid empresa, ModalidadFacturacionCliente modalidad = ModalidadFacturacionCliente.SiempreFacturar, string rfc = "XIA190128J61", Guid? clienteId = null)
    {
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Built even when clienteId is given, but only saved in that case's absence; otherwise the
        // order refers to the existing customer by id alone.
        var cliente = new Cliente { ClienteId = clienteId ?? Guid.NewGuid(), InquilinoId = empresa, Nombre = "Cliente Uno", Razon_social = "CLIENTE UNO", Rfc = rfc, ClienteProveedor = ClienteProveedor.Cliente, Activo = true, ModalidadFacturacion = modalidad };
        if (clienteId is null)
        {
            // The fiscal address with postal code 86991 that the receiver's data is taken from.
            db.Add(new Direccion { DireccionId = Guid.NewGuid(), InquilinoId = empresa, Cliente = cliente, Codigo_postal = "86991", Dir_Fiscal = true, Activo = true });
            // Links the customer to a settings record; the four concepts below hang from it.
            var ajustes = new ConfiguraciondelSistema { ConfiguraciondelSistemaId = Guid.NewGuid(), InquilinoId = empresa, ClienteId = cliente.ClienteId };
            db.AddRange(cliente, ajustes);
            // Customer-level CFDI settings: use G03, form 03, method PPD, regime 601.
            foreach (var (tipo, valor) in new[] { (TipoDeConcepto.UsoCFDI, "G03"), (TipoDeConcepto.FormaPago, "03"), (TipoDeConcepto.MetodoPago, "PPD"), (TipoDeConcepto.RegimenFiscal, "601") })
            {
                var concepto = new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = tipo, Valor = valor, Descripcion = valor, Jerarquia = Jerarquia.Menor, Activo = true };
                db.AddRange(concepto, new ConfiguracionAjustes { ConfiguraciondelSistemaId = ajustes.ConfiguraciondelSistemaId, ConceptoId = concepto.ConceptoId, TipoConcepto = tipo });
            }
        }
        // 16% VAT as a transferred tax at a rate, in both Tasa and ValorMaximo.
        var iva = new Impuesto { ImpuestoId = Guid.NewGuid(), ClaveImpuesto = "002", Descripcion = "IVA", Tasa = 0.16m, ValorMaximo = 0.16m, Traslado = true, Factor = Factor.Tasa, EntidadenlaqueAplica = "MX", Activo = true };
        var producto = new Producto
        {
            ProductoId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Servicio de instalacion", CodigoSKU = "SRV-1", Activo = true,
            ClaveprodservId = Guid.NewGuid(), ClaveunidadId = Guid.NewGuid(),
        };
        // Product and unit catalog rows with new ids on every call, matching the ids set on the
        // product.
        db.AddRange(new Claveprodserv { ClaveprodservId = producto.ClaveprodservId, ClaveProdServ = "43232408", Descripcion = "Software" },
            new Claveunidad { ClaveunidadId = producto.ClaveunidadId, ClaveUnidad = "E48", Nombre = "Unidad de servicio" });
        producto.Impuestos.Add(new ImpuestoProducto { Impuesto = iva, Producto = producto });
        var metodo = new MetododePago { MetododePagoId = Guid.NewGuid(), ClaveMetodoPago = "PPD", Descripcion = "Pago en parcialidades o diferido" };
        // One line of 2 at 100.00 before tax and 116.00 with it.
        var carrito = new Carrito { CarritoId = Guid.NewGuid(), UltimoAcceso = DateTime.Now, Articulos = [new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Producto = producto, NumeroDeLinea = 1, Cantidad = 2, PrecioSinImpuestos = 100m, PrecioConImpuestos = 116m }] };
        // Already accepted, with a balance of 2 x 116 = 232, matching the invoice total.
        var orden = new Orden { OrdenId = Guid.NewGuid(), InquilinoId = empresa, ClienteId = cliente.ClienteId, Carrito = carrito, MetododePagoId = metodo.MetododePagoId, Aceptada = true, FolioOrden = 1, FechaOrden = DateTime.Now, Saldo = 232 };
        db.AddRange(metodo, orden);
        await db.SaveChangesAsync();
        return orden.OrdenId;
    }
}
