/*
 * bUnit tests that render the client's Blazor forms and pages, then check what the components
 * write into their bound models or show in their markup. Most of them use the shared test server's
 * HttpClient with an administrator's bearer token. Data the pages need is seeded straight into
 * ApplicationDbContext through a service scope, or uploaded through api/Upload, before rendering.
 * Steps are driven through the DOM with clicks, changes and submits, or by invoking component
 * callbacks inside the renderer. Results that come from the server arrive after the first render,
 * so they are awaited with WaitForElement or WaitForAssertion.
 */
using Brimezo.Client.BrimezoBlazor.Componentes.AutoCompletar;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.Pages.cliente;
using Brimezo.Client.Pages.contrato;
using Brimezo.Client.Pages.CuentasXCobrar;
using Brimezo.Client.Pages.email;
using Brimezo.Client.Pages.ordenes;
using Brimezo.Client.Pages.polizas;
using Brimezo.Client.Repositorios;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Correos;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using Brimezo.Tests.Server;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Json;

namespace Brimezo.Tests.Client;

/// <summary>The client's own forms, rendered with bUnit.</summary>
[Collection(ServidorCollection.Nombre)]
public class FormulariosTests(ServidorFixture servidor)
{
    /// <summary>The póliza form against the server: the company's free movements added in its dialog give Total1 the
    /// cargos, Total2 the abonos, and their difference.</summary>
    [Fact]
    public async Task LaPolizaLlevaCargosYAbonosASusTotalesYSuDiferencia()
    {
        var (empresa, token) = await servidor.AdministradorAsync();
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The account is attached to both movements through the navigation property, so
            // SaveChangesAsync inserts it along with them.
            var cuenta = new CuentasContables { CuentasContablesId = Guid.NewGuid(), InquilinoId = empresa, Nivel = 2, Numero = 601, Nombre = "Gastos" };
            // Movement 2 has a cargo of 1,005,800 and movement 1 an abono of 5,800. Total1 must
            // then be 1,005,800, Total2 5,800, and Diferencia 1,005,800 − 5,800 = 1,000,000.
            foreach (var (numero, cargo, abono) in new[] { (2, 1005800m, 0m), (1, 0m, 5800m) })
                db.MovimientoPoliza.Add(new MovimientoPoliza { MovimientoPolizaId = Guid.NewGuid(), InquilinoId = empresa, NumeroMoviemiento = numero, Concepto = "Mov " + numero, Referencia = "R", Cargo = cargo, Abono = abono, CuentasContables = cuenta });
            await db.SaveChangesAsync();
        }
        using var ctx = new BunitContext();
        // Loose mode makes any JS call the form makes return a default value instead of failing
        // the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        ctx.Services.AddSingleton(http);
        ctx.Services.AddScoped<IRepositorio, Repositorio>();
        ctx.Services.AddScoped<IMostrarMensaje, MostrarMensajes>();
        var poliza = new PolizaContable { Movimientos = [] };

        var formulario = ctx.Render<FormularioPoliza>(p => p.Add(x => x.PolizaContable, poliza));
        // Opens the movements dialog. Its options come from the server, so the option with value 1
        // is awaited for up to 30 seconds before any choice is made.
        await formulario.Find("button[class*='mr-1 mb-1']").ClickAsync(new());
        formulario.WaitForElement("#simple-movimiento option[value='1']", TimeSpan.FromSeconds(30));
        foreach (var opcion in new[] { "0", "1" })
        {
            // Each value is selected and then added with the dialog's button, so both seeded
            // movements reach the póliza one after the other.
            await formulario.Find("#simple-movimiento").ChangeAsync(new() { Value = opcion });
            await formulario.Find("button[class$='btn btn-sm btn-falcon-default']").ClickAsync(new());
        }

        Assert.Equal(1005800m, poliza.Total1);
        Assert.Equal(5800m, poliza.Total2);
        Assert.Equal(1000000m, poliza.Diferencia);
    }

    /// <summary>The e-mail form's one submit reads the editor's text into the message before validating, and sends.</summary>
    [Fact]
    public async Task ElCorreoLeeElTextoDelEditorYSeEnviaALaPrimera()
    {
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // The editor's text comes from a JS call, planned here to return a fixed string for any
        // arguments. The assertions show the text was copied into Mensaje before the single submit
        // sent it.
        ctx.JSInterop.Setup<string>("QuillFunctions.getQuillText", _ => true).SetResult("Hola desde el editor");
        ctx.Services.AddScoped<IModalService, ModalService>();
        var correo = new Correo { Destinatario = "cliente@pruebas.test", Asunto = "Cotización" };
        int enviados = 0;

        var formulario = ctx.Render<FormularioCorreo>(p => p.Add(x => x.Correo, correo).Add(x => x.OnValidSubmit, EventCallback.Factory.Create(this, () => enviados++)));
        await formulario.Find("form").SubmitAsync();

        // Exactly one callback after a single submit means the form sent on its first submit.
        Assert.Equal(1, enviados);
        Assert.Equal("Hola desde el editor", correo.Mensaje);
    }

    /// <summary>The contract form: a recurrence picked before the first cut-off works nothing out, and a quarterly one
    /// from 28 January ends on 28 April.</summary>
    [Fact]
    public async Task ElContratoTrimestralSinPrimerCorteEsperaYDesdeElVeintiochoDeEneroTerminaElVeintiochoDeAbril()
    {
        var (_, token) = await servidor.AdministradorAsync();
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        using var ctx = ServidorFixture.Paginas(http);
        ctx.Services.AddScoped<IModalService, ModalService>();
        var contrato = new Contrato();

        var formulario = ctx.Render<FormularioContrato>(p => p.Add(x => x.Contrato, contrato));
        // Picking Trimestral while PrimerDia_de_Corte is unset must leave UltimoDia_de_Corte null.
        await formulario.FindAll("a.dropdown-item").Single(x => x.TextContent == "Trimestral").ClickAsync(new());
        Assert.Null(contrato.UltimoDia_de_Corte);

        // The first cut-off is set on the bound model, then the same item is picked again. 28
        // January plus three months gives 28 April.
        contrato.PrimerDia_de_Corte = new DateTime(2025, 1, 28);
        await formulario.FindAll("a.dropdown-item").Single(x => x.TextContent == "Trimestral").ClickAsync(new());
        Assert.Equal(new DateTime(2025, 4, 28), contrato.UltimoDia_de_Corte);
    }

    /// <summary>The client form: each address and contact card puts its fields in the card's form-row.</summary>
    [Fact]
    public async Task LasTarjetasDeDireccionYContactoLlevanSusCamposEnSuFila()
    {
        var (_, token) = await servidor.AdministradorAsync();
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        using var ctx = ServidorFixture.Paginas(http);

        // One empty address and one empty contact, so each card renders once.
        var formulario = ctx.Render<FormularioCliente>(p => p.Add(x => x.Cliente, new Cliente { Direccion = [new Direccion()], Contacto = [new Contacto()] }));

        // #calle in the address card and #emailcontacto in the contact card must each sit in a
        // .form-row with 10 child elements. A missing .form-row gives null, which fails the
        // comparison.
        Assert.All(new[] { "#calle", "#emailcontacto" }, campo => Assert.Equal(10, formulario.Find(campo).Closest(".form-row")?.ChildElementCount));
    }

    /// <summary>The shared cart keeps its id when the app above it renders again.</summary>
    [Fact]
    public void ElCarritoConservaSuIdentificadorCuandoLaAppSeVuelveAPintar()
    {
        using var ctx = ServidorFixture.Paginas(servidor.CreateClient());
        var proveedor = ctx.Render<ProveedorEstado>(p => p.AddChildContent("Tienda"));
        // Both ids are read before the second render and compared after it.
        var (carrito, contrato) = (proveedor.Instance.Carrito.CarritoId, proveedor.Instance.CarritoContrato.CarritoContratoId);

        // Renders the provider again with the same child content, as a re-render from above would.
        proveedor.Render(p => p.AddChildContent("Tienda"));

        Assert.Equal(carrito, proveedor.Instance.Carrito.CarritoId);
        Assert.Equal(contrato, proveedor.Instance.CarritoContrato.CarritoContratoId);
    }

    /// <summary>The order form: a product picked after clearing one with an alternate price is added at its own price.</summary>
    [Fact]
    public async Task ElProductoElegidoTrasQuitarOtroConPrecioAlternoLlevaSuPropioPrecio()
    {
        var (_, token) = await servidor.AdministradorAsync();
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        using var ctx = ServidorFixture.Paginas(http);
        // Only the coffee carries the alternate Mayoreo price of 999; the juice costs 40.
        var mayoreo = new PrecioProducto { PrecioProductoId = Guid.NewGuid(), Nombre = "Mayoreo", PrecioSinImpuestos = 999m, PrecioConImpuestos = 999m };
        var cafe = new Producto { ProductoId = Guid.NewGuid(), Nombre = "Café", Precio_de_Venta_SinImpuesto = 35m, Precio_de_Venta = 35m, ListaPrecios = [mayoreo] };
        var jugo = new Producto { ProductoId = Guid.NewGuid(), Nombre = "Jugo", Precio_de_Venta_SinImpuesto = 40m, Precio_de_Venta = 40m };
        var app = ctx.Render<ProveedorEstado>(p => p.AddChildContent<FormularioOrdenes>());
        var formulario = app.FindComponent<FormularioOrdenes>();
        // Picks a product by invoking the autocomplete's ValueChanged on the renderer's
        // dispatcher, as choosing it from the list would.
        Task Elegir(Producto producto) => formulario.InvokeAsync(() => formulario.FindComponent<AutoCompletarTemplate<Producto>>().Instance.ValueChanged.InvokeAsync(producto));

        await Elegir(cafe);
        // Selects Mayoreo on the coffee's row, then clears the coffee with the close span before
        // the juice is picked.
        await formulario.Find("tr select").ChangeAsync(new() { Value = mayoreo.PrecioProductoId.ToString() });
        await formulario.Find("span.close").ClickAsync(new());
        await Elegir(jugo);
        await formulario.FindAll("button").Single(x => x.TextContent.Contains("Añadir")).ClickAsync(new());

        // Exactly one article, at the juice's 40 rather than the 999 left over from the coffee's
        // alternate price.
        Assert.Equal(40m, Assert.Single(app.Instance.Orden.Carrito.Articulos).PrecioSinImpuestos);
    }

    /// <summary>The order form: a quantity that is not a whole number is refused when Añadir is pressed, and no line is
    /// added.</summary>
    [Fact]
    public async Task UnaCantidadConDecimalesNoSeAgregaAlCarrito()
    {
        var (_, token) = await servidor.AdministradorAsync();
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        using var ctx = ServidorFixture.Paginas(http);
        var cafe = new Producto { ProductoId = Guid.NewGuid(), Nombre = "Café", Precio_de_Venta_SinImpuesto = 35m, Precio_de_Venta = 35m };
        var app = ctx.Render<ProveedorEstado>(p => p.AddChildContent<FormularioOrdenes>());
        var formulario = app.FindComponent<FormularioOrdenes>();
        await formulario.InvokeAsync(() => formulario.FindComponent<AutoCompletarTemplate<Producto>>().Instance.ValueChanged.InvokeAsync(cafe));

        // After a product is picked, the quantity field is the text field whose value is "1".
        var cantidad = formulario.FindComponents<CampoTexto<string>>().Single(x => x.Instance.Value == "1");
        // 1.5 goes in through ValueChanged as typing would, and pressing Añadir must then leave
        // the cart empty.
        await formulario.InvokeAsync(() => cantidad.Instance.ValueChanged.InvokeAsync("1.5"));
        await formulario.FindAll("button").Single(x => x.TextContent.Contains("Añadir")).ClickAsync(new());

        Assert.Empty(app.Instance.Orden.Carrito.Articulos);
    }

    /// <summary>The receivables page opens on the invoices its switch stands for: off, the received ones (which later
    /// pages and searches under that switch list too).</summary>
    [Fact]
    public async Task LasCuentasPorCobrarAbrenConLasFacturasQueMarcaSuInterruptor()
    {
        var (http, rfc) = await EmpresaConRfcAsync();
        // One invoice issued by the company's RFC with series EMI, and one received by it with
        // series REC.
        await SubirFacturaAsync(http, "EMI", rfc, "XAXX010101000");
        await SubirFacturaAsync(http, "REC", "XEXX010101000", rfc);
        using var ctx = ServidorFixture.Paginas(http);
        ctx.Services.AddScoped<IModalService, ModalService>();

        var pagina = ctx.Render<CuentasXCobrar>();

        // With the switch in its initial position, the seventh column of the listed rows must read
        // only REC.
        pagina.WaitForAssertion(() => Assert.Equal(["REC"], pagina.FindAll("#facturas tr td:nth-child(7)").Select(x => x.TextContent)), TimeSpan.FromSeconds(30));
    }

    /// <summary>The receivables page's file download: an invoice whose stored pdf is gone still downloads its xml.</summary>
    [Fact]
    public async Task LaDescargaDeUnaFacturaSinPdfBajaSuXml()
    {
        var (http, rfc) = await EmpresaConRfcAsync();
        var uuid = await SubirFacturaAsync(http, "EMI", rfc, "XAXX010101000");
        // Among the files matching the UUID, the stored pdf named after it is found and deleted
        // through the API, leaving only its xml.
        var pdf = (await http.GetFromJsonAsync<PaginadorGenerico<ArchivoMongoDTO>>($"api/Archivos?pagina=1&buscar={uuid}"))!.Resultado.Single(x => x.NombreArchivo == $"{uuid}.pdf");
        Assert.True((await http.DeleteAsync($"api/Archivos/{pdf.ArchivoId}")).IsSuccessStatusCode);
        using var ctx = ServidorFixture.Paginas(http);
        ctx.Services.AddScoped<IModalService, ModalService>();
        var pagina = ctx.Render<CuentasXCobrar>();
        // Turning the switch on is what brings the uploaded EMI invoice into the table.
        pagina.WaitForElement("#customSwitch1", TimeSpan.FromSeconds(30)).Change(true);

        // The link with the xml icon downloads through the saveAsFile JS call, whose first
        // argument is the file name checked below.
        await pagina.WaitForElement("#facturas a:has(img[src='/Img/xml.png'])", TimeSpan.FromSeconds(30)).ClickAsync(new());

        Assert.Equal($"{uuid}.xml", ctx.JSInterop.VerifyInvoke("saveAsFile").Arguments[0]);
    }

    /// <summary>The order's detail page shows the order's own delivery address (here a branch's, as the order form
    /// offers them), whatever addresses its client has, with or without an exterior number and postal code.</summary>
    [Theory]
    [InlineData("300", "20300", "Avenida Bodega,#300,Industrial")]
    [InlineData(null, null, "Avenida Bodega,#,Industrial")]
    public async Task ElDetalleDeLaOrdenMuestraSuDireccionDeEntrega(string? numero, string? codigoPostal, string muestra)
    {
        var (empresa, token) = await servidor.AdministradorAsync();
        // The client has two addresses of its own, while the order's Direccion belongs to a
        // branch. The page must show the order's address. With a null number the text keeps the
        // bare '#', as in "Avenida Bodega,#,Industrial".
        var orden = new Orden
        {
            OrdenId = Guid.NewGuid(), InquilinoId = empresa, Aceptada = true, FolioOrden = 1, FechaOrden = DateTime.Now,
            Carrito = new Carrito { CarritoId = Guid.NewGuid(), UltimoAcceso = DateTime.Now, Articulos = [] },
            MetododePago = new MetododePago { MetododePagoId = Guid.NewGuid(), ClaveMetodoPago = "PUE", Descripcion = "Pago en una sola exhibición" },
            Cliente = new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Cliente", Rfc = "XAXX010101000", Direccion =
                [new Direccion { DireccionId = Guid.NewGuid(), InquilinoId = empresa, Calle = "Calle Uno", Num_ext = "1", Codigo_postal = "20000" }, new Direccion { DireccionId = Guid.NewGuid(), InquilinoId = empresa, Calle = "Calle Dos", Num_ext = "2", Codigo_postal = "20010" }] },
            Direccion = new Direccion { DireccionId = Guid.NewGuid(), InquilinoId = empresa, Calle = "Avenida Bodega", Num_ext = numero, Colonia = "Industrial", Codigo_postal = codigoPostal, Ciudad = "Jesús María", Estado = "Aguascalientes",
                Sucursal = new Sucursal { SucursalId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Bodega" } },
        };
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.Add(orden);
            await db.SaveChangesAsync();
        }
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        using var ctx = ServidorFixture.Paginas(http);

        // DetallesOrden is given the order id and a ProveedorEstado as a cascading value.
        var pagina = ctx.Render<CascadingValue<ProveedorEstado>>(p => p.Add(x => x.Value, new ProveedorEstado()).AddChildContent<DetallesOrden>(d => d.Add(x => x.OrdenId, orden.OrdenId)));

        // The markup is checked again on each render until it contains the expected text or 30
        // seconds pass.
        pagina.WaitForAssertion(() => Assert.Contains(muestra, pagina.Markup), TimeSpan.FromSeconds(30));
    }

    /// <summary>A company whose user stands for a client with an RFC of this test's own (the MongoDB stand-in keeps earlier
    /// runs' invoices), and an HTTP client signed in as that user.</summary>
    private async Task<(HttpClient Http, string Rfc)> EmpresaConRfcAsync()
    {
        var (empresa, token) = await servidor.AdministradorAsync();
        // "EMP", six random digits and the first three hex digits of a new Guid in upper case, for
        // example EMP482913 followed by 7F0.
        string rfc = "EMP" + Random.Shared.Next(100000, 999999) + Guid.NewGuid().ToString("N")[..3].ToUpperInvariant();
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            (await db.Users.SingleAsync(x => x.Inquilino.InquilinoId == empresa)).Cliente = db.Clientes.Add(new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Empresa", Rfc = rfc }).Entity;
            await db.SaveChangesAsync();
        }
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return (http, rfc);
    }

    /// <summary>Uploads a stamped CFDI 4.0 of the given series between the two RFCs (which stores its xml and pdf) and
    /// returns its UUID.</summary>
    private static async Task<Guid> SubirFacturaAsync(HttpClient http, string serie, string emisor, string receptor)
    {
        var uuid = Guid.NewGuid();
        // The UUID goes into the XML in upper case, while callers keep the Guid itself.
        var subida = await http.PostAsJsonAsync("api/Upload", ServidorFixture.FacturaXml(serie, emisor, receptor, uuid.ToString().ToUpperInvariant()));
        Assert.True(subida.IsSuccessStatusCode, await subida.Content.ReadAsStringAsync());
        return uuid;
    }
}
