/*
 * Exercises customers, products, taxes, price margins, votes and the CRM through the HTTP api as
 * an administrator, and renders two product pages with bUnit against the same server.
 * ClienteHttpAsync returns a client for an administrator from the fixture, and one test depends on
 * two calls landing in different companies. ClavesAsync writes SAT product and unit keys straight
 * into the database so products can refer to them. Csf builds a small PDF for the tax certificate
 * upload, and LeerAsync asserts success before deserializing. Some checks bypass the api through a
 * scoped ApplicationDbContext, either to plant a mismatched price or to read what the api stored.
 */
using System.Net;
using System.Net.Http.Json;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.producto;
using Brimezo.Client.Repositorios;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Crm;
using Brimezo.Shared.Models.Sat;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Brimezo.Tests.Server;

/// <summary>Customers and suppliers, the product catalogue and the CRM, through the server as Startup joins it.</summary>
[Collection(ServidorCollection.Nombre)]
public class CatalogosCrmTests(ServidorFixture servidor)
{
    /// <summary>A SAT product key of the test's own and the piece unit, stored for its products.</summary>
    private async Task<(Claveprodserv, Claveunidad)> ClavesAsync(string claveProdServ, string descripcion)
    {
        // The caller picks the product key, so each test stores its own. The unit is always H87,
        // with a new id on each call.
        var clave = new Claveprodserv { ClaveprodservId = Guid.NewGuid(), ClaveProdServ = claveProdServ, Descripcion = descripcion };
        var unidad = new Claveunidad { ClaveunidadId = Guid.NewGuid(), ClaveUnidad = "H87", Nombre = "Pieza" };
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Both rows are saved in one call, before any product posted through the api refers to
        // them.
        db.AddRange(clave, unidad);
        await db.SaveChangesAsync();
        return (clave, unidad);
    }

    /// <summary>
    /// Each call gets a fresh administrator token from the fixture and sets it as the bearer on a
    /// new client.
    /// </summary>
    private async Task<HttpClient> ClienteHttpAsync()
    {
        var (_, token) = await servidor.AdministradorAsync();
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return http;
    }

    /// <summary>
    /// Asserts success, using the response body as the failure message, then reads the body as T.
    /// The result is assumed non-null.
    /// </summary>
    private static async Task<T> LeerAsync<T>(HttpResponseMessage respuesta)
    {
        Assert.True(respuesta.IsSuccessStatusCode, await respuesta.Content.ReadAsStringAsync());
        return (await respuesta.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Builds a one-page Letter PDF in memory with two Helvetica lines near the top: an RFC line
    /// and a business-name line. The upload test expects the RFC to be read from that text.
    /// </summary>
    private static byte[] Csf()
    {
        var builder = new PdfDocumentBuilder();
        var fuente = builder.AddStandard14Font(Standard14Font.Helvetica);
        var pagina = builder.AddPage(PageSize.Letter);
        pagina.AddText("RFC: CLA010101AB1", 9, new PdfPoint(30, 740), fuente);
        pagina.AddText("Denominacion/Razon Social: CONSTRUCTORA LAGO SA DE CV", 9, new PdfPoint(30, 726), fuente);
        return builder.Build();
    }

    /// <summary>
    /// Creates a customer from the data read off its tax certificate, edits it, and stores a copy
    /// of the certificate that only its own company can reach.
    /// </summary>
    [Fact]
    public async Task UnClienteSeCreaSeEditaYGuardaSuCsfEnMongo()
    {
        var http = await ClienteHttpAsync();
        var csf = new CsfUploadDTO { FileName = "csf.pdf", ContentType = "application/pdf", Content = Csf() };

        // The api parses the PDF and returns the RFC found on it.
        var datos = await LeerAsync<CsfClienteDataDTO>(await http.PostAsJsonAsync("api/Cliente/CSF", csf));
        Assert.Equal("CLA010101AB1", datos.Rfc);

        // NotaDeVenta mode is accepted here without a Uso CFDI. SiempreFacturar without one is
        // refused in the next test.
        var cliente = new Cliente { Nombre = datos.NombreCompleto, Rfc = datos.Rfc, ClienteProveedor = ClienteProveedor.Cliente, ModalidadFacturacion = ModalidadFacturacionCliente.NotaDeVenta };
        var id = await LeerAsync<Guid>(await http.PostAsJsonAsync("api/Cliente", new ClienteConfiguracionAjuste { Cliente = cliente }));

        // The edit endpoint returns the stored customer, so the PUT sends back all of its fields
        // with the two phone changes.
        var edicion = await LeerAsync<ClienteActualizacionDTO>(await http.GetAsync($"api/Cliente/Actualizar/{id}"));
        edicion.Cliente.Celular = "5598765432";
        // Telefono is numeric while Celular is text. Both are read back from the list.
        edicion.Cliente.Telefono = 5512345678;
        Assert.True((await http.PutAsJsonAsync("api/Cliente", edicion.Cliente)).IsSuccessStatusCode);
        var lista = await LeerAsync<List<Cliente>>(await http.GetAsync("api/Cliente"));
        Assert.Equal("5598765432", Assert.Single(lista, x => x.ClienteId == id).Celular);
        Assert.Equal(5512345678, Assert.Single(lista, x => x.ClienteId == id).Telefono);

        // The certificate is stored in Mongo and comes back byte for byte.
        var documento = await LeerAsync<ClienteDocumentoDTO>(await http.PostAsJsonAsync($"api/Cliente/{id}/Documentos/CSF", csf));
        Assert.Single(await LeerAsync<List<ClienteDocumentoDTO>>(await http.GetAsync($"api/Cliente/{id}/Documentos")));
        Assert.Equal(csf.Content, await http.GetByteArrayAsync($"api/Cliente/{id}/Documentos/{documento.ClienteDocumentoId}/Contenido"));

        // Another company's administrator reaches neither the customer nor its documents.
        var otra = await ClienteHttpAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await otra.GetAsync($"api/Cliente/{id}/Documentos")).StatusCode);
    }

    /// <summary>
    /// Always-invoice mode with no Uso CFDI is refused with 400, and the message names the missing
    /// field.
    /// </summary>
    [Fact]
    public async Task UnClienteQueSiempreFacturaSinUsoCfdiSeRechaza()
    {
        var http = await ClienteHttpAsync();
        var cliente = new Cliente { Nombre = "Sin uso", Rfc = "XAXX010101000", ClienteProveedor = ClienteProveedor.Cliente, ModalidadFacturacion = ModalidadFacturacionCliente.SiempreFacturar };

        var respuesta = await http.PostAsJsonAsync("api/Cliente", new ClienteConfiguracionAjuste { Cliente = cliente });

        Assert.Equal(HttpStatusCode.BadRequest, respuesta.StatusCode);
        Assert.Contains("Uso CFDI", await respuesta.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A product with a category-linked type, a fixed 16% local transfer tax, cost 100 and base
    /// price 150 checks the derived price, price history, the mismatch report, margin replacement
    /// and voting.
    /// </summary>
    [Fact]
    public async Task UnProductoConCategoriaImpuestoYMargenGuardaSuHistorialYSeNormalizaSuPrecio()
    {
        var http = await ClienteHttpAsync();
        var (clave, unidad) = await ClavesAsync("27111700", "Herramientas de mano");

        var categoria = await LeerAsync<Guid>(await http.PostAsJsonAsync("api/Categoria", new Categoria { Nombre = "Ferretería" }));
        // Creates the product type with its category link and reads the link back through the
        // category route.
        var tipo = await LeerAsync<Guid>(await http.PostAsJsonAsync("api/TipodeProducto", new TipodeProducto
        {
            Nombre = "Herramienta", CategoriaTipodeProducto = [new CategoriaTipodeProducto { CategoriaId = categoria }],
        }));
        Assert.Equal(categoria, Assert.Single(await LeerAsync<List<CategoriaTipodeProducto>>(await http.GetAsync($"api/TipodeProducto/Categoria/{tipo}"))).CategoriaId);

        // A fixed 0.16 transfer tax. The id from the api is set on the same object the product
        // then references.
        var iva = new Impuesto { ClaveImpuesto = "002", Descripcion = "IVA local", LocalOFederal = LocalOFederal.Local, RangoOFijo = RangoOFijo.Fijo, ValorMaximo = 0.16m, Traslado = true };
        iva.ImpuestoId = await LeerAsync<Guid>(await http.PostAsJsonAsync("api/Impuesto", iva));

        // Precio_de_Venta is not sent, and the next check expects it derived from the base price.
        var producto = new Producto
        {
            Nombre = "Martillo", Fecha_publicacion = DateTime.Today, ClaveProdServ = clave, Claveunidad = unidad, Costo = 100, Precio_de_Venta_SinImpuesto = 150,
            Impuestos = [new ImpuestoProducto { Impuesto = iva }],
        };
        var id = await LeerAsync<Guid>(await http.PostAsJsonAsync("api/Producto", producto));

        // The price with tax is computed from the base, and a new base shows in the price history.
        var edicion = await LeerAsync<ProductoActualizacionDTO>(await http.GetAsync($"api/Producto/Actualizar/{id}"));
        // 150 × 1.16 = 174.
        Assert.Equal(174m, edicion.Producto.Precio_de_Venta);
        edicion.Producto.Precio_de_Venta_SinImpuesto = 200;
        // With the price including tax zeroed, the api recomputes it from the new base: 200 × 1.16
        // = 232.
        edicion.Producto.Precio_de_Venta = 0;
        Assert.True((await http.PutAsJsonAsync("api/Producto", edicion.Producto)).IsSuccessStatusCode);
        var historial = await LeerAsync<List<HistorialPrecioDTO>>(await http.GetAsync($"api/Producto/historial/{id}"));
        // The history stores the new value as text with two decimals.
        Assert.Contains(historial, x => x.Campo == "Precio_de_Venta" && x.ValorNuevo == "232.00");

        // A price with tax that no longer matches its base is reported and normalized.
        using (var alcance = servidor.Services.CreateScope())
            await alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>().Productos.Where(x => x.ProductoId == id)
                .ExecuteUpdateAsync(x => x.SetProperty(p => p.Precio_de_Venta, 250m));
        // The 250 written past the api no longer matches its base, so the report lists the product
        // with 232 expected. Single assumes no other product of this company mismatches.
        var reporte = await LeerAsync<PreciosInconsistentesReporteDTO>(await http.GetAsync("api/PreciosReporte"));
        Assert.Equal(232m, Assert.Single(reporte.Productos).PrecioConEsperado);
        // Normalizes the one listed id, after which the report is empty.
        var resultado = await LeerAsync<NormalizarPreciosResultadoDTO>(await http.PostAsJsonAsync("api/PreciosReporte/normalizar", new List<Guid> { id }));
        Assert.Equal(1, resultado.Normalizados);
        Assert.Empty((await LeerAsync<PreciosInconsistentesReporteDTO>(await http.GetAsync("api/PreciosReporte"))).Productos);

        // A margin for a price list and a speciality is saved once and then replaced.
        var precio = new Concepto { Tipo = TipoDeConcepto.ListadoPrecios, Valor = "Público", Descripcion = "Público", Activo = true };
        var especialidad = new Concepto { Tipo = TipoDeConcepto.ListadoEspecialidad, Valor = "General", Descripcion = "General", Activo = true };
        // The ids from the api are set back on the concept objects that the margins below refer
        // to.
        precio.ConceptoId = await LeerAsync<Guid>(await http.PostAsJsonAsync("api/Concepto", precio));
        especialidad.ConceptoId = await LeerAsync<Guid>(await http.PostAsJsonAsync("api/Concepto", especialidad));
        // Two margins for the same price list and speciality, 30 first and then 35.
        foreach (var utilidad in new[] { 30m, 35m })
            await LeerAsync<Guid>(await http.PostAsJsonAsync("api/MatrizUtilidad", new MatrizdeUtilidades { Utilidad = utilidad, TipoPrecio = precio, TipoEspecialidad = especialidad }));
        var matriz = await LeerAsync<List<MatrizdeUtilidades>>(await http.GetAsync("api/MatrizUtilidad"));
        // One row remains for the pair, holding the later 35.
        Assert.Equal(35m, Assert.Single(matriz, x => x.TipoPrecioId == precio.ConceptoId).Utilidad);

        // The detail page's vote: one per user and product, the last one kept.
        foreach (var voto in new[] { 2, 4 })
            Assert.True((await http.PostAsJsonAsync("api/Votos", new VotoProducto { ProductoId = id, Voto = voto })).IsSuccessStatusCode);
        // Votes of 2 and then 4 from the same user leave one row holding 4.
        using (var alcance = servidor.Services.CreateScope())
            Assert.Equal(4, Assert.Single(alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>().VotoProductos.Where(x => x.ProductoId == id)).Voto);
    }

    /// <summary>"Nuevo" opens /crear-producto: the form in create mode posts to api/Producto, which refuses a product
    /// without its SAT key with its own message and saves it with one, and the page goes back to the list.</summary>
    [Fact]
    public async Task LaPaginaCrearProductoGuardaElProductoYVuelveALaLista()
    {
        // Stores the product and unit keys first. The first submit sets only the unit, so the
        // server's missing-key refusal comes up.
        var (clave, unidad) = await ClavesAsync("27112700", "Herramientas eléctricas");
        // Paginas gives a bUnit context wired to this authorised client.
        using var ctx = ServidorFixture.Paginas(await ClienteHttpAsync());
        // Registered before Render so the page can resolve IModalService.
        ctx.Services.AddScoped<IModalService, ModalService>();

        var pagina = ctx.Render<CrearProducto>();
        // Waits for the price field so the form has loaded before it is filled, giving it up to 30
        // seconds.
        pagina.WaitForElement("#precioventa", TimeSpan.FromSeconds(30));
        pagina.Find("#producto").Change("Taladro de banco");
        // Sets the unit directly on the form's model instead of through its picker.
        pagina.FindComponent<FormularioProducto>().Instance.Producto.Claveunidad = unidad;
        pagina.Find("form").Submit();
        // The refusal reaches the user through the MostrarAlerta JS interop call, so its string
        // arguments must include the missing-key message.
        pagina.WaitForAssertion(() => Assert.Contains("Se requiere una Clave de Producto o Servicio",
            ctx.JSInterop.Invocations["MostrarAlerta"].SelectMany(x => x.Arguments).OfType<string>()), TimeSpan.FromSeconds(30));

        // With the key set, the same form submits again.
        pagina.FindComponent<FormularioProducto>().Instance.Producto.ClaveProdServ = clave;
        pagina.Find("form").Submit();
        // Success navigates to the product list.
        pagina.WaitForAssertion(() => Assert.EndsWith("/lista-producto", ctx.Services.GetRequiredService<NavigationManager>().Uri), TimeSpan.FromSeconds(30));
        // The saved row, found by name and unit, holds the key that was set on the form.
        using (var alcance = servidor.Services.CreateScope())
            Assert.Equal(clave.ClaveprodservId, (await alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>().Productos.SingleAsync(x => x.Nombre == "Taladro de banco" && x.ClaveunidadId == unidad.ClaveunidadId)).ClaveprodservId);
    }

    /// <summary>The top bar's search opens another product on the product page already shown, whose route id alone
    /// changes: the page loads and shows that product.</summary>
    [Fact]
    public async Task LaPaginaDeProductoMuestraElProductoDeSuNuevaDireccion()
    {
        var http = await ClienteHttpAsync();
        var (clave, unidad) = await ClavesAsync("27111600", "Herramientas de corte");
        var ids = new List<Guid>();
        // Creates two products through the api, and the detail page first renders the one at
        // ids[0].
        foreach (var nombre in new[] { "Martillo de bola", "Pinza de corte" })
            ids.Add(await LeerAsync<Guid>(await http.PostAsJsonAsync("api/Producto", new Producto { Nombre = nombre, ClaveProdServ = clave, Claveunidad = unidad })));
        using var ctx = ServidorFixture.Paginas(http);

        var pagina = ctx.Render<DetallesProducto>(p => p.Add(x => x.ProductoId, ids[0]));
        pagina.WaitForAssertion(() => Assert.Contains("Martillo de bola", pagina.Markup), TimeSpan.FromSeconds(30));
        // Re-rendering with only the ProductoId parameter changed must load and show the second
        // product.
        pagina.Render(p => p.Add(x => x.ProductoId, ids[1]));
        pagina.WaitForAssertion(() => Assert.Contains("Pinza de corte", pagina.Markup), TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task UnImpuestoSinTrasladoNiRetencionSeRechaza()
    {
        var http = await ClienteHttpAsync();
        // Neither Traslado nor Retención is set on the tax.
        var impuesto = new Impuesto { ClaveImpuesto = "ISH", Descripcion = "Hospedaje", LocalOFederal = LocalOFederal.Local, Tasa = 0.03m };

        var respuesta = await http.PostAsJsonAsync("api/Impuesto", impuesto);

        Assert.Equal(HttpStatusCode.BadRequest, respuesta.StatusCode);
    }

    /// <summary>
    /// A lead goes from contacted to converted with an opportunity. Conversion is final, and the
    /// won opportunity and a note then show in the new customer's overview.
    /// </summary>
    [Fact]
    public async Task UnLeadSeContactaSeConvierteYSuOportunidadSeGanaEnElPanoramaDelCliente()
    {
        var http = await ClienteHttpAsync();
        var lead = await LeerAsync<Guid>(await http.PostAsJsonAsync("api/Lead", new Lead { Nombre = "Laura Gómez", Empresa = "Constructora Lago", Email = "laura@lago.mx" }));
        Assert.True((await http.PutAsJsonAsync("api/Lead/estado", new CambiarEstadoLeadDTO { LeadId = lead, Estado = EstadoLead.Contactado })).IsSuccessStatusCode);

        // With CrearOportunidad set, conversion also creates an opportunity valued at 5,000, and
        // the result carries both the customer id and the opportunity id.
        var conversion = await LeerAsync<ResultadoConvertirLeadDTO>(await http.PostAsJsonAsync("api/Lead/convertir",
            new ConvertirLeadDTO { LeadId = lead, CrearOportunidad = true, OportunidadNombre = "Martillos", ValorEstimado = 5000 }));
        // Single, because this company's board holds only the one lead, now converted.
        Assert.Equal(EstadoLead.Convertido, Assert.Single(await LeerAsync<List<LeadBoardDTO>>(await http.GetAsync("api/Lead"))).Estado);

        // A converted lead keeps its state.
        var regreso = await http.PutAsJsonAsync("api/Lead/estado", new CambiarEstadoLeadDTO { LeadId = lead, Estado = EstadoLead.Nuevo });
        Assert.Equal(HttpStatusCode.BadRequest, regreso.StatusCode);

        // OportunidadId has a value because the conversion asked for an opportunity.
        Assert.True((await http.PutAsJsonAsync("api/Oportunidad/etapa", new CambiarEtapaOportunidadDTO { OportunidadId = conversion.OportunidadId!.Value, Etapa = EtapaOportunidad.Ganada })).IsSuccessStatusCode);
        await LeerAsync<NotaCliente>(await http.PostAsJsonAsync("api/Cliente360/nota", new NotaCliente { ClienteId = conversion.ClienteId, Contenido = "Llamar el lunes" }));

        var panorama = await LeerAsync<Cliente360DTO>(await http.GetAsync($"api/Cliente360/{conversion.ClienteId}"));
        // The customer's name comes from the lead's Empresa field, not from its contact Nombre.
        Assert.Equal("Constructora Lago", panorama.Nombre);
        var oportunidad = Assert.Single(panorama.Oportunidades);
        // A won stage comes with probability 100.
        Assert.Equal((EtapaOportunidad.Ganada, 100), (oportunidad.Etapa, oportunidad.Probabilidad));
        Assert.Equal("Llamar el lunes", Assert.Single(panorama.Notas).Contenido);
    }
}
