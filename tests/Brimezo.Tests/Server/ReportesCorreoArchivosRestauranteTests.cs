/*
 * Drives the file library, upload, e-mail, monthly-report and restaurant endpoints over HTTP
 * against the shared server fixture, as a company admin. ClienteAsync supplies the company id and
 * an authorized client, and EnBaseAsync runs a change against a scoped ApplicationDbContext and
 * saves it, so tests can seed rows or break state the API would not allow. RestauranteAsync builds
 * on both, seeding a company membership, a dish, a customer, a cash account, payment catalogs and
 * folio counters. PostAsync posts a body and reads back a typed result, failing with the URL,
 * status and body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Correos;
using Brimezo.Shared.Models.Sat;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Brimezo.Tests.Server;

/// <summary>Monthly report, e-mail outbox, the company's file library and restaurant ordering, through the server.</summary>
[Collection(ServidorCollection.Nombre)]
public class ReportesCorreoArchivosRestauranteTests(ServidorFixture servidor)
{
    /// <summary>
    /// No numbering concept is seeded here, unlike the client helper in the project tests.
    /// </summary>
    private async Task<(Guid Empresa, HttpClient Http)> ClienteAsync()
    {
        var (empresa, token) = await servidor.AdministradorAsync();
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (empresa, http);
    }

    /// <summary>
    /// The change may be synchronous and return Task.CompletedTask. Saving happens once, after it,
    /// in the same scope.
    /// </summary>
    private async Task EnBaseAsync(Func<ApplicationDbContext, Task> cambio)
    {
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        await cambio(db);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Bytes named Png, decoded once and reused for every upload in this class.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAEElEQVR4nGNgSDmBHQ0tCQAce0sBEpoWjQAAAABJRU5ErkJggg==");

    [Fact]
    public async Task La_biblioteca_de_archivos_pagina_de_diez_en_diez_y_borra()
    {
        var (_, http) = await ClienteAsync();
        var ids = new List<Guid>();
        // Eleven uploads put ten records on page 1 and one on page 2 at ten per page.
        for (int i = 0; i < 11; i++)
        {
            var subida = await http.PostAsJsonAsync("api/Upload", new ArchivoMongo { NombreArchivo = $"foto{i}.png", ArchivoEnBytes = Png });
            Assert.Equal(HttpStatusCode.OK, subida.StatusCode);
            ids.Add(await subida.Content.ReadFromJsonAsync<Guid>());
        }

        // Page 2 must report 2 pages in all and hold a single record.
        var pagina2 = await http.GetFromJsonAsync<PaginadorGenerico<ArchivoMongoDTO>>("api/Archivos?pagina=2");
        Assert.Equal(2, pagina2!.TotalPaginas);
        Assert.Single(pagina2.Resultado);

        // Deleting the first upload leaves ten records, which assumes the company holds only the
        // files uploaded here.
        Assert.True((await http.DeleteAsync($"api/Archivos/{ids[0]}")).IsSuccessStatusCode);
        var resto = await http.GetFromJsonAsync<PaginadorGenerico<ArchivoMongoDTO>>("api/Archivos?pagina=1");
        Assert.Equal(10, resto!.TotalRegistros);
        Assert.DoesNotContain(resto.Resultado, x => x.ArchivoId == ids[0]);
    }

    [Fact]
    public async Task Una_foto_con_extension_en_mayusculas_se_sube()
    {
        var (_, http) = await ClienteAsync();
        // An upper-case .PNG extension is accepted the same as a lower-case one.
        var subida = await http.PostAsJsonAsync("api/Upload", new ArchivoMongo { NombreArchivo = "FOTO.PNG", ArchivoEnBytes = Png });
        Assert.Equal(HttpStatusCode.OK, subida.StatusCode);
    }

    [Fact]
    public async Task Un_usuario_sin_empresa_recibe_un_aviso_al_ver_la_biblioteca()
    {
        var (empresa, http) = await ClienteAsync();
        // The admin user's company link is set to null, so the token stays valid while the user
        // belongs to no company.
        await EnBaseAsync(async db => (await db.Users.Include(x => x.Inquilino).SingleAsync(x => x.Inquilino.InquilinoId == empresa)).Inquilino = null);
        foreach (var ruta in new[] { "api/Imagenes/List", "api/Archivos?pagina=1", "api/Archivos/buscar/foto" })
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(ruta)).StatusCode);
    }

    [Fact]
    public async Task Un_correo_enviado_se_lista_con_su_entrega()
    {
        var (_, http) = await ClienteAsync();
        // The upload and mail tests each get their own company, so the mail list below holds only
        // this message.
        var envio = await http.PostAsJsonAsync("api/Correo", new Correo { Destinatario = "cliente@pruebas.test", Asunto = "Cotización", Mensaje = "Hola" });
        Assert.Equal(HttpStatusCode.OK, envio.StatusCode);
        var id = await envio.Content.ReadFromJsonAsync<Guid>();

        var lista = await http.GetFromJsonAsync<List<Correo>>("api/Correo");
        // The single listed mail must already show the delivered status.
        Assert.Equal("delivered", Assert.Single(lista!).Estado_Mensajes);
        Assert.Equal("Cotización", (await http.GetFromJsonAsync<Correo>($"api/Correo/{id}"))!.Asunto);
    }

    [Fact]
    public async Task El_reporte_mensual_lista_las_facturas_emitidas_del_mes_y_las_exporta()
    {
        var (empresa, http) = await ClienteAsync();
        // An RFC of this test's own (the MongoDB stand-in keeps earlier runs' invoices).
        string rfc = string.Concat(Enumerable.Range(0, 3).Select(_ => (char)Random.Shared.Next('A', 'Z' + 1))) + "261110" + Guid.NewGuid().ToString("N")[..3].ToUpperInvariant();
        string uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        // Recording the RFC as the issuer's RFC is what makes the uploaded invoice count as issued
        // by this company.
        await EnBaseAsync(db => { db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = TipoDeConcepto.RFC_EMISOR, Valor = rfc, Descripcion = "RFC", Activo = true }); return Task.CompletedTask; });
        Assert.True((await http.PostAsJsonAsync("api/Upload", ServidorFixture.FacturaXml("A", rfc, "XAXX010101000", uuid))).IsSuccessStatusCode);

        // November 2026 is the month the report must place the uploaded invoice in.
        var reporte = await http.GetFromJsonAsync<MonthlyReportDTO>("api/MonthlyReport?month=11&year=2026");
        var factura = Assert.Single(reporte!.Invoices);
        // The single invoice must be issued, with a total of 116.
        Assert.Equal(("Emitida", 116m), (factura.Tipo, factura.Total));
        Assert.Equal(116m, reporte.TotalInvoiced);
        // The text export must include the invoice UUID.
        Assert.Contains(uuid, await http.GetStringAsync("api/MonthlyReport/export?month=11&year=2026"));
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(await http.GetByteArrayAsync("api/MonthlyReport/export/pdf?month=11&year=2026"), 0, 4));
        // Month 13 is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("api/MonthlyReport?month=13")).StatusCode);
    }

    [Fact]
    public async Task Una_factura_xml_subida_devuelve_el_id_de_su_archivo_en_la_biblioteca()
    {
        var (_, http) = await ClienteAsync();
        var uuid = Guid.NewGuid();
        string rfc = "XYZ261110" + Guid.NewGuid().ToString("N")[..3].ToUpperInvariant();
        // The XML carries the UUID upper-cased, and the response body is read as the id of the
        // stored library file.
        var subida = await http.PostAsJsonAsync("api/Upload", ServidorFixture.FacturaXml("A", rfc, "XAXX010101000", uuid.ToString().ToUpperInvariant()));
        var id = await subida.Content.ReadFromJsonAsync<Guid>();

        var biblioteca = await http.GetFromJsonAsync<PaginadorGenerico<ArchivoMongoDTO>>($"api/Archivos?pagina=1&buscar={uuid}");
        // The library names the file after the UUID in its default lower-case Guid text, not the
        // upper-case form sent in the XML.
        Assert.Equal($"{uuid}.xml", Assert.Single(biblioteca!.Resultado, x => x.ArchivoId == id).NombreArchivo);
    }

    /// <summary>A company member with the admin role, a dish the restaurant sells, and what a charge needs (a customer,
    /// an MXN cash account, cash payment, PUE, quote, order and payment folios).</summary>
    private async Task<(HttpClient Http, Guid Producto, Guid Cliente, Guid Caja, Guid Efectivo)> RestauranteAsync()
    {
        var (empresa, http) = await ClienteAsync();
        // efectivo stays Empty until the lambda assigns the id of the payment form that was found
        // or added.
        Guid producto = Guid.NewGuid(), cliente = Guid.NewGuid(), caja = Guid.NewGuid(), efectivo = Guid.Empty;
        await EnBaseAsync(async db =>
        {
            var usuario = await db.Users.SingleAsync(x => x.Inquilino.InquilinoId == empresa);
            // The admin membership is what lets this user reach the restaurant routes; without it
            // they answer 403.
            db.UsuarioEmpresas.Add(new UsuarioEmpresa { UserId = usuario.Id, InquilinoId = empresa, RoleId = "admin", Activo = true, EsPredeterminada = true });
            db.Productos.Add(new Producto { ProductoId = producto, InquilinoId = empresa, Nombre = "Chilaquiles", Activo = true, Es_Servicio = true, Precio_de_Venta = 90m,
                ClaveProdServ = new Claveprodserv { ClaveprodservId = Guid.NewGuid(), ClaveProdServ = "01010101" }, Claveunidad = new Claveunidad { ClaveunidadId = Guid.NewGuid(), ClaveUnidad = "H87" } });
            db.Clientes.Add(new Cliente { ClienteId = cliente, InquilinoId = empresa, Nombre = "Público en general", Rfc = "XAXX010101000", Activo = true, ClienteProveedor = ClienteProveedor.Cliente });
            // An existing MXN currency is reused if there is one. A new one is created only
            // through the account that refers to it.
            var mxn = await db.Moneda.FirstOrDefaultAsync(x => x.NombreMoneda == "MXN") ?? new Moneda { MonedaId = Guid.NewGuid(), NombreMoneda = "MXN", Decimales = 2 };
            // Add returns an EntityEntry, and .Entity gives the new payment form so its id can be
            // read either way.
            var forma = await db.FormasdePago.FirstOrDefaultAsync(x => x.ClaveFormaPago == "01") ?? db.FormasdePago.Add(new FormadePago { FormadePagoId = Guid.NewGuid(), ClaveFormaPago = "01", Descripcion = "Efectivo" }).Entity;
            efectivo = forma.FormadePagoId;
            if (!await db.MetodosdePago.AnyAsync(x => x.ClaveMetodoPago == "PUE")) db.MetodosdePago.Add(new MetododePago { MetododePagoId = Guid.NewGuid(), ClaveMetodoPago = "PUE", Descripcion = "Pago en una sola exhibición" });
            db.CuentasBancarias.Add(new CuentasBancarias { CuentasBancariasId = caja, InquilinoId = empresa, Nombre = "Caja", Moneda = mxn, Estado = EstadoCuentaBancaria.Activa,
                Bancos = new Bancos { BancosId = Guid.NewGuid(), Nombre = "Banco de pruebas" },
                CuentasContables = new CuentasContables { CuentasContablesId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Caja", Numero = 1.0m, Nivel = 3 } });
            // Quote, order and payment folios start at "1", which the charge below expects for
            // order and payment.
            foreach (var folio in new[] { TipoDeConcepto.FolioCotizaciones, TipoDeConcepto.FolioOrdenes, TipoDeConcepto.FolioPagos })
                db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = folio, Valor = "1", Descripcion = folio.ToString(), Activo = true });
        });
        return (http, producto, cliente, caja, efectivo);
    }

    /// <summary>
    /// The URL, numeric status and body go into the failure message. A successful body is read as
    /// T.
    /// </summary>
    private static async Task<T> PostAsync<T>(HttpClient http, string url, object cuerpo)
    {
        var respuesta = await http.PostAsJsonAsync(url, cuerpo);
        Assert.True(respuesta.IsSuccessStatusCode, $"{url}: {(int)respuesta.StatusCode} {await respuesta.Content.ReadAsStringAsync()}");
        return (await respuesta.Content.ReadFromJsonAsync<T>())!;
    }

    [Fact]
    public async Task Un_servicio_de_mesa_va_de_la_comanda_a_la_entrega_y_al_cobro()
    {
        var (http, producto, cliente, caja, efectivo) = await RestauranteAsync();
        // Table, service and order ids are made here, so the later routes can use them without
        // reading responses.
        var mesa = new CrearMesaRequest { Id = Guid.NewGuid(), Nombre = "Mesa 1" };
        await PostAsync<object>(http, "api/restaurante/mesas", mesa);
        var cuenta = new AbrirCuentaRequest { Id = Guid.NewGuid(), MesaId = mesa.Id, Comensales = 2 };
        await PostAsync<object>(http, "api/restaurante/cuentas", cuenta);
        // Searching "chila" must find the dish named "Chilaquiles".
        Assert.Equal("Chilaquiles", Assert.Single(await http.GetFromJsonAsync<List<ProductoComandaDTO>>("api/restaurante/productos?buscar=chila")!)!.Nombre);
        var comanda = new EnviarComandaRequest { Id = Guid.NewGuid(), CuentaId = cuenta.Id, Lineas = [new NuevaLineaComanda { ProductoId = producto, Estacion = EstacionRestaurante.Cocina, Cantidad = 2 }] };
        await PostAsync<object>(http, "api/restaurante/comandas", comanda);

        // Re-reads the board each time, so every step works from the service's current version.
        async Task<CuentaRestauranteDTO> ServicioAsync() => (await http.GetFromJsonAsync<RestauranteTableroDTO>("api/restaurante/tablero"))!.Cuentas.Single(x => x.Id == cuenta.Id);
        // Two dishes at 90 each give a total of 180.
        Assert.Equal(180m, (await ServicioAsync()).Total);

        // The charge needs every dish delivered or cancelled first.
        var pendiente = await ServicioAsync();
        // Every id in this charge is random, and the 409 comes back while the line is still
        // pending.
        var cobro = await http.PostAsJsonAsync($"api/restaurante/cuentas/{cuenta.Id}/cobrar", new CobrarRestauranteRequest { OperacionId = Guid.NewGuid(), Version = pendiente.Version, ClienteId = Guid.NewGuid(), CuentaDestinoId = Guid.NewGuid(), FormaPagoId = Guid.NewGuid(), TotalEsperado = 180m, Recibido = 200m });
        Assert.Equal(HttpStatusCode.Conflict, cobro.StatusCode);

        // Each state change is sent with the line's latest version, read again on every pass.
        foreach (var estado in new[] { EstadoLineaComanda.Preparando, EstadoLineaComanda.Lista, EstadoLineaComanda.Entregada })
        {
            var linea = Assert.Single((await ServicioAsync()).Lineas);
            await PostAsync<object>(http, $"api/restaurante/lineas/{linea.Id}/estado", new CambiarLineaRequest { OperacionId = Guid.NewGuid(), Version = linea.Version, Estado = estado });
        }
        var entregado = await ServicioAsync();
        Assert.Equal(EstadoLineaComanda.Entregada, Assert.Single(entregado.Lineas).Estado);
        // A line state sent with a stale version is refused.
        var vieja = await http.PostAsJsonAsync($"api/restaurante/lineas/{entregado.Lineas[0].Id}/estado", new CambiarLineaRequest { OperacionId = Guid.NewGuid(), Version = Guid.NewGuid(), Estado = EstadoLineaComanda.Cancelada, Motivo = "x" });
        Assert.Equal(HttpStatusCode.Conflict, vieja.StatusCode);

        // The kitchen ticket for the order shows the table name and the single line with its
        // quantity of 2.
        var ticket = await http.GetFromJsonAsync<TicketRestauranteDTO>($"api/restaurante/comandas/{comanda.Id}/ticket?estacion=Cocina");
        Assert.Equal(("Mesa 1", 2), (ticket!.Mesa, Assert.Single(ticket.Lineas).Cantidad));
        // A table with consumption is freed by charging it, not by closing the service.
        var cierre = await http.PostAsJsonAsync($"api/restaurante/cuentas/{cuenta.Id}/cerrar-servicio", new CerrarServicioRequest { OperacionId = Guid.NewGuid(), Version = entregado.Version });
        Assert.Equal(HttpStatusCode.Conflict, cierre.StatusCode);

        // The charge uses the version read after delivery, the seeded customer, cash account and
        // cash payment form, and pays 200 against 180.
        var pagado = await PostAsync<CobroRestauranteDTO>(http, $"api/restaurante/cuentas/{cuenta.Id}/cobrar", new CobrarRestauranteRequest { OperacionId = Guid.NewGuid(), Version = entregado.Version,
            ClienteId = cliente, CuentaDestinoId = caja, FormaPagoId = efectivo, TotalEsperado = 180m, Recibido = 200m });
        // Both folios start at 1, and the change is 200 − 180 = 20.
        Assert.Equal((1, 1, 20m), (pagado.FolioOrden, pagado.FolioPago, pagado.Cambio));
        var cobrado = await ServicioAsync();
        // Charging closes the service, so the close time is set.
        Assert.NotNull(cobrado.CerradaUtc);
        Assert.Equal(pagado.OrdenId, cobrado.Cobro!.OrdenId);
        // The service ticket can still be read after the service is closed.
        Assert.Equal("Mesa 1", (await http.GetFromJsonAsync<TicketRestauranteDTO>($"api/restaurante/cuentas/{cuenta.Id}/ticket"))!.Mesa);

        // The sale it made prints as a sale ticket, with the header the reports page sets.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsJsonAsync("api/Ticket", new TicketVenta { Encabezado = "Restaurante de pruebas", Atendio = "Caja", Pie = "Gracias" })).StatusCode);
        // The sale ticket is reached through the order the charge created, and its first four
        // bytes must be the PDF signature.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(await http.GetByteArrayAsync($"api/Ticket/iframe/{pagado.OrdenId}/TicketVenta"), 0, 4));
    }

    [Fact]
    public async Task El_restaurante_no_atiende_a_quien_no_es_miembro_de_la_empresa()
    {
        // ClienteAsync alone adds no company membership, so the restaurant board answers 403 even
        // to the company admin.
        var (_, http) = await ClienteAsync();
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("api/restaurante/tablero")).StatusCode);
    }
}
