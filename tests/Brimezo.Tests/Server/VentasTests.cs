/*
 * Drives sales end to end against the shared test server: quotes, the quote PDF and its mail,
 * order acceptance, the fulfilment workflow, accounting entries, unpaid balances, carts,
 * instalment contracts and their payment page, and the MercadoLibre and Seldeza endpoints. Each
 * test starts from AdministradorAsync, which gets a fresh company and a client whose token names
 * that company, then seeds that company's catalogues with CatalogosAsync. Extra data goes straight
 * into ApplicationDbContext through a scope of its own that is disposed before the HTTP calls that
 * depend on it. Client pages are rendered with bUnit over the same authenticated HttpClient, so
 * what they save is checked through the API.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.Pages.contrato.ordenparacontrato;
using Brimezo.Client.Pages.metodopago.pagocontrato;
using Brimezo.Client.Repositorios;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Contabilidad;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace Brimezo.Tests.Server;

/// <summary>
/// All classes in this collection share one ServidorFixture, so data from other tests stays in the
/// database and each test works inside its own new company.
/// </summary>
[Collection(ServidorCollection.Nombre)]
public class VentasTests(ServidorFixture servidor)
{
    [Fact]
    public async Task UnaCotizacionSeEditaSeEnviaConSuPdfSeAceptaRegresaYSeCancela()
    {
        var (empresa, http) = await AdministradorAsync();
        var (cliente, producto, metodo) = await CatalogosAsync(empresa, folioCotizaciones: true);

        var alta = await http.PostAsJsonAsync("api/Orden", NuevaCotizacion(cliente, producto, metodo));
        Assert.True(alta.IsSuccessStatusCode, await alta.Content.ReadAsStringAsync());
        // The POST returns the new id as a JSON string, so the surrounding quotes are trimmed
        // before parsing.
        var id = Guid.Parse((await alta.Content.ReadAsStringAsync()).Trim('"'));
        int folio = await http.GetFromJsonAsync<int>($"api/Orden/Folio/{id}");
        Assert.True(folio > 0);

        // The wizard reads the quote back and saves it again with PUT.
        var cotizacion = (await http.GetFromJsonAsync<Orden>($"api/Orden/{id}"))!;
        // Only the comment changes, so a successful PUT shows that a quote read back from GET can
        // be saved again as it is.
        cotizacion.Comentario = "Entrega en sitio";
        var edicion = await http.PutAsJsonAsync("api/Orden/EditarCotizacion", cotizacion);
        Assert.True(edicion.IsSuccessStatusCode, await edicion.Content.ReadAsStringAsync());
        // A second save from the same, now stale, copy is refused as a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PutAsJsonAsync("api/Orden/EditarCotizacion", cotizacion)).StatusCode);

        string correo = $"c{Guid.NewGuid():N}@pruebas.test";
        var envio = await http.PostAsJsonAsync("api/cotizar2/enviar", new EnviarCotizacion2DTO { OrdenId = id, Destinatario = correo, Asunto = $"Cotización #{folio}", Mensaje = "Adjunta" });
        Assert.True(envio.IsSuccessStatusCode, await envio.Content.ReadAsStringAsync());
        using (var mailgun = new HttpClient())
        {
            // The mailbox listing uses Basic auth with user "api"; this test uses a fixed key
            // instead of reading it from configuration.
            mailgun.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String("api:local-mailgun-key"u8.ToArray()));
            var mensajes = await mailgun.GetFromJsonAsync<JsonObject>("http://127.0.0.1:5099/mailgun/v3/mg.facturacion.example/messages");
            var mensaje = mensajes!["items"]!.AsArray().Single(m => (string?)m!["to"] == correo)!;
            // The attachment name is built from the folio read above; a folio of 3, for instance,
            // expects "Cotizacion-3.pdf".
            Assert.Equal($"Cotizacion-{folio}.pdf", (string?)mensaje["attachments"]![0]);
        }

        var aceptada = await http.PostAsync($"api/Orden/{id}/workflow/aceptar", null);
        Assert.True(aceptada.IsSuccessStatusCode, await aceptada.Content.ReadAsStringAsync());
        // Acceptance answers with a JSON object whose folioOrden must be positive, the order folio
        // seeded by CatalogosAsync.
        Assert.True((int)(await aceptada.Content.ReadFromJsonAsync<JsonObject>())!["folioOrden"]! > 0);

        Assert.True((await http.PutAsJsonAsync("api/Orden/RegresarACotizacion", new RegresarACotizacionDTO { OrdenId = id })).IsSuccessStatusCode);
        // Going back to a quote must clear Aceptada, as seen on a fresh read of the order.
        Assert.False((await http.GetFromJsonAsync<Orden>($"api/Orden/{id}"))!.Aceptada);

        Assert.True((await http.PutAsJsonAsync("api/Orden/CancelarOrden", new CancelarOrdenDTO { OrdenId = id, MotivoCancelacion = "Sin presupuesto" })).IsSuccessStatusCode);
        // Cancellation is checked on a fresh read, through Cancelada.
        Assert.True((await http.GetFromJsonAsync<Orden>($"api/Orden/{id}"))!.Cancelada);
    }

    [Fact]
    public async Task ElPdfDeUnaCotizacionSinLogoPoneLasEtiquetasDelEncabezadoEnSuPrimeraColumna()
    {
        var (empresa, http) = await AdministradorAsync();
        var (cliente, producto, metodo) = await CatalogosAsync(empresa, folioCotizaciones: true);
        var id = Guid.Parse((await (await http.PostAsJsonAsync("api/Orden", NuevaCotizacion(cliente, producto, metodo))).Content.ReadAsStringAsync()).Trim('"'));

        var pdf = new iTextSharp.text.pdf.PdfReader(await http.GetByteArrayAsync($"api/PDF/Cotizacion/{id}"));
        // Page 1's content stream is decoded as Latin-1 so each byte maps to one character and
        // accented labels such as "Contácto:" match the pattern.
        var contenido = Encoding.Latin1.GetString(pdf.GetPageContent(1));
        // Each label is drawn at its cell's left edge, so the three labels share one x.
        var columnas = new[] { "Contácto:", "Fecha:", "Vigencia:" }
            .Select(etiqueta => Regex.Match(contenido, $@"1 0 0 1 ([\d.]+) [\d.]+ Tm[^()]*\({etiqueta}\)Tj").Groups[1].Value);
        // All three labels must sit at the same x, the expected 12.
        Assert.Equal(["12", "12", "12"], columnas);
    }

    [Fact]
    public async Task SinFolioDeCotizacionesConfiguradoLaCotizacionSeRechaza()
    {
        var (empresa, http) = await AdministradorAsync();
        // With folioCotizaciones false, only the order folio concept is seeded, so the company has
        // no quote folio.
        var (cliente, producto, metodo) = await CatalogosAsync(empresa, folioCotizaciones: false);

        var alta = await http.PostAsJsonAsync("api/Orden", NuevaCotizacion(cliente, producto, metodo));
        Assert.Equal(HttpStatusCode.BadRequest, alta.StatusCode);
        // The rejection body must name the missing quote folio.
        Assert.Contains("folio de cotizaciones", await alta.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UnaVentaConExistenciasSeSurteEmpacaEmbarcaYEntrega()
    {
        var (empresa, http) = await AdministradorAsync();
        // Five units in stock against the two the quote asks for, so acceptance can reserve all of
        // it.
        var (cliente, producto, metodo) = await CatalogosAsync(empresa, folioCotizaciones: true, existencias: 5);
        var id = Guid.Parse((await (await http.PostAsJsonAsync("api/Orden", NuevaCotizacion(cliente, producto, metodo))).Content.ReadAsStringAsync()).Trim('"'));
        var aceptada = (await (await http.PostAsync($"api/Orden/{id}/workflow/aceptar", null)).Content.ReadFromJsonAsync<JsonObject>())!;
        // reservaCompleta is true here because the stock of 5 covers the cart's quantity of 2.
        Assert.True((bool)aceptada["reservaCompleta"]!);

        // Shipping waits for packing.
        var temprano = await http.PostAsJsonAsync($"api/Orden/{id}/workflow/embarcar", new { transportista = "DHL", numeroGuia = "G1" });
        Assert.Equal(HttpStatusCode.BadRequest, temprano.StatusCode);
        // The steps run in this order, picking started, picked, packed; the action name is the
        // assertion message, so a failure shows which step was refused.
        foreach (var accion in new[] { "iniciar-surtido", "marcar-surtida", "marcar-empacada" })
            Assert.True((await http.PostAsync($"api/Orden/{id}/workflow/{accion}", null)).IsSuccessStatusCode, accion);

        var preparacion = (await http.GetFromJsonAsync<JsonObject>($"api/Orden/{id}/workflow/preparacion-envio"))!;
        var linea = preparacion["lineas"]!.AsArray().Single()!;
        // The only cart line offers its full 2 units for shipping once the order is packed.
        Assert.Equal(2m, (decimal)linea["cantidadDisponibleParaEnvio"]!);
        // Both units of that single line go in one shipment, named by articuloCarritoId, with a
        // carrier and a tracking number.
        var embarque = await http.PostAsJsonAsync($"api/Orden/{id}/workflow/embarcar", new { transportista = "DHL", numeroGuia = "G1", lineas = new[] { new { articuloCarritoId = (Guid)linea["articuloCarritoId"]!, cantidad = 2m } } });
        Assert.True(embarque.IsSuccessStatusCode, await embarque.Content.ReadAsStringAsync());
        // The shipment id returned here is the one marked delivered next, which moves the whole
        // order to Entregada.
        var envio = (Guid)(await embarque.Content.ReadFromJsonAsync<JsonObject>())!["envioOrdenId"]!;

        Assert.True((await http.PostAsync($"api/Orden/{id}/workflow/envios/{envio}/entregar", null)).IsSuccessStatusCode);
        Assert.Equal(EstadoCumplimientoOrden.Entregada, (await http.GetFromJsonAsync<Orden>($"api/Orden/{id}"))!.EstadoCumplimiento);
    }

    [Fact]
    public async Task ConContabilidadActivaAceptarPublicaLaPolizaDeLaOrden()
    {
        var (empresa, http) = await AdministradorAsync();
        var (cliente, producto, metodo) = await CatalogosAsync(empresa, folioCotizaciones: true);
        // One detail account per required role, assigned as /configuracion-contable does, then activated.
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Each required key gets its own detail account numbered from 701 in key order, for
            // example the third key gets 703, and an assignment that links the key to that
            // account.
            foreach (var (llave, i) in LlavesContables.Requeridas.Select((x, i) => (x, i)))
            {
                var cuenta = new CuentasContables { CuentasContablesId = Guid.NewGuid(), InquilinoId = empresa, Nivel = 2, Numero = 701 + i, Nombre = llave, Es_requerido = true, NiveldeCuenta = NiveldeCuenta.Auxiliar };
                db.AddRange(cuenta, new CuentaContableAsignacion { CuentaContableAsignacionId = Guid.NewGuid(), InquilinoId = empresa, Llave = llave, CuentasContablesId = cuenta.CuentasContablesId });
            }
            await db.SaveChangesAsync();
        }
        // Activation answers 204 only after the company has an account for each required key.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsync("api/ContabilidadConfig/activar", null)).StatusCode);
        var id = Guid.Parse((await (await http.PostAsJsonAsync("api/Orden", NuevaCotizacion(cliente, producto, metodo))).Content.ReadAsStringAsync()).Trim('"'));

        var aceptada = await http.PostAsync($"api/Orden/{id}/workflow/aceptar", null);
        Assert.True(aceptada.IsSuccessStatusCode, await aceptada.Content.ReadAsStringAsync());
        // Single works because the company is new and this acceptance is the only thing that
        // creates an entry for it.
        var poliza = (await http.GetFromJsonAsync<JsonArray>("api/PolizaContable"))!.Single()!;
        Assert.Equal((int)OrigenPoliza.MemorandumOrden, (int)poliza["origen"]!);
        // The entry's total1 must equal the order's Total as stored on the server.
        Assert.Equal((decimal)(await http.GetFromJsonAsync<Orden>($"api/Orden/{id}"))!.Total, (decimal)poliza["total1"]!);
    }

    [Fact]
    public async Task LasOrdenesSinPagoDelClienteSonLasAceptadasConSaldo()
    {
        var (empresa, http) = await AdministradorAsync();
        var (cliente, producto, metodo) = await CatalogosAsync(empresa, folioCotizaciones: true);
        // A customer with no orders has an empty list (its detail page opens).
        Assert.Empty((await http.GetFromJsonAsync<List<Orden>>($"api/Orden/OrdenesSinPago/{cliente.ClienteId}"))!);
        var id = Guid.Parse((await (await http.PostAsJsonAsync("api/Orden", NuevaCotizacion(cliente, producto, metodo))).Content.ReadAsStringAsync()).Trim('"'));
        Assert.True((await http.PostAsync($"api/Orden/{id}/workflow/aceptar", null)).IsSuccessStatusCode);
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // A 50 payment against the accepted order is written directly, with one detail line
            // pointing at its OrderId.
            db.Pagos.Add(new Pago { PagoId = Guid.NewGuid(), FechaPago = DateTime.Today, ClienteId = cliente.ClienteId, DetalledePagos = [new DetallePago { DetallePagoId = Guid.NewGuid(), OrdenId = id, ImportePagado = 50m }] });
            await db.SaveChangesAsync();
        }

        var pendiente = Assert.Single((await http.GetFromJsonAsync<List<Orden>>($"api/Orden/OrdenesSinPago/{cliente.ClienteId}"))!);
        // Id and balance are compared as one tuple, so the balance must be the stored Total less
        // the 50 paid.
        Assert.Equal((id, (decimal)pendiente.Total - 50m), (pendiente.OrdenId, pendiente.AdeudoPendiente));
    }

    [Fact]
    public async Task UnaVentaConFaltantesEsperaSuReservaYLaReintentaAlLlegarExistencias()
    {
        var (empresa, http) = await AdministradorAsync();
        // One unit in stock against two ordered leaves acceptance short.
        var (cliente, producto, metodo) = await CatalogosAsync(empresa, folioCotizaciones: true, existencias: 1);
        var id = Guid.Parse((await (await http.PostAsJsonAsync("api/Orden", NuevaCotizacion(cliente, producto, metodo))).Content.ReadAsStringAsync()).Trim('"'));
        var aceptada = (await (await http.PostAsync($"api/Orden/{id}/workflow/aceptar", null)).Content.ReadFromJsonAsync<AceptarOrdenResultadoDTO>())!;
        Assert.Equal(EstadoCumplimientoOrden.PendienteReserva, aceptada.EstadoCumplimiento);
        // Picking cannot start while the reservation is still pending.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync($"api/Orden/{id}/workflow/iniciar-surtido", null)).StatusCode);

        // The missing piece arrives and the reservation is retried.
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            (await db.StockProductos.SingleAsync(x => x.ProductoId == producto.ProductoId)).Cantidad = 5;
            await db.SaveChangesAsync();
        }
        // Retrying the reservation answers with the same result DTO as acceptance, now in
        // Reservada.
        var reserva = (await (await http.PostAsync($"api/Orden/{id}/workflow/reservar", null)).Content.ReadFromJsonAsync<AceptarOrdenResultadoDTO>())!;
        Assert.Equal(EstadoCumplimientoOrden.Reservada, reserva.EstadoCumplimiento);
        Assert.True((await http.PostAsync($"api/Orden/{id}/workflow/iniciar-surtido", null)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task UnCarritoSeGuardaYSeLeeConSusArticulos()
    {
        var (empresa, http) = await AdministradorAsync();
        var (_, producto, _) = await CatalogosAsync(empresa, folioCotizaciones: false);
        // Only the cart is used, so the customer and payment method are passed as null.
        var carrito = NuevaCotizacion(null!, producto, null!).Carrito;
        var alta = await http.PostAsJsonAsync("api/Carrito", carrito);
        Assert.True(alta.IsSuccessStatusCode, await alta.Content.ReadAsStringAsync());

        // The POST returns the new cart's Guid, which is used to read the cart back.
        var leido = (await http.GetFromJsonAsync<Carrito>($"api/Carrito/{await alta.Content.ReadFromJsonAsync<Guid>()}"))!;
        // The product's line must come back with the 2 units NuevaCotizacion put in it.
        Assert.Equal(2, leido.Articulos.Single(x => x.ProductoId == producto.ProductoId).Cantidad);
    }

    [Fact]
    public async Task UnContratoEnParcialidadesCuadraSuImporteYSeEdita()
    {
        var (empresa, http) = await AdministradorAsync();
        var (cliente, _, _) = await CatalogosAsync(empresa, folioCotizaciones: false);
        var alta = await http.PostAsJsonAsync("api/Contrato", new Contrato
        {
            Nombre = "Mantenimiento", TipodeContrato = TipodeContrato.Parcialidades, Cantidad_Parcialidades = 3, Importe = 1000, Importe_SinImpuesto = 1000,
            Importe_con_Impuesto = 1000, Inicio_del_Contrato = DateTime.Today, PrimerDia_de_Corte = DateTime.Today, Cliente = cliente,
        });
        Assert.True(alta.IsSuccessStatusCode, await alta.Content.ReadAsStringAsync());
        var contrato = (await http.GetFromJsonAsync<Contrato>($"api/Contrato/{await alta.Content.ReadFromJsonAsync<Guid>()}"))!;
        // 1000 in three instalments: the last one takes the rounding so they add up to the whole.
        Assert.Equal(3, contrato.ContratoenParcialidades.Count);
        // The rounded instalment amounts must add up to the contract's 1000.
        Assert.Equal(1000m, contrato.ContratoenParcialidades.Sum(x => x.PagoEsperadoRedondeado));

        contrato.Descripcion = "Servicio mensual";
        // The PUT goes out with an empty instalment list; afterwards only the description is
        // checked.
        contrato.ContratoenParcialidades = [];
        Assert.True((await http.PutAsJsonAsync("api/Contrato", contrato)).IsSuccessStatusCode);
        Assert.Equal("Servicio mensual", (await http.GetFromJsonAsync<Contrato>($"api/Contrato/{contrato.ContratoId}"))!.Descripcion);
    }

    /// <summary>A contract order paid from the client's payment form (/formulario-pagocontrato): the amount, date and
    /// comment typed there reach the saved payment, and the order's balance drops by the amount.</summary>
    [Fact]
    public async Task ElPagoDeUnaOrdenDeContratoGuardaImporteFechaYComentarioDelFormulario()
    {
        var (empresa, http) = await AdministradorAsync();
        var (cliente, _, metodo) = await CatalogosAsync(empresa, folioCotizaciones: false);
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // These rows feed the payment form's lists: an accounting account, a bank, a currency,
            // a payment form and an active bank account that ties them together.
            var contable = new CuentasContables { CuentasContablesId = Guid.NewGuid(), InquilinoId = empresa, Nivel = 1, Numero = 102, Nombre = "Bancos", SubId = Guid.NewGuid() };
            var banco = new Bancos { BancosId = Guid.NewGuid(), Nombre = "BANORTE", Num_Banco = 72 };
            var moneda = new Moneda { MonedaId = Guid.NewGuid(), NombreMoneda = "MXN", Decimales = 2 };
            db.AddRange(contable, banco, moneda, new FormadePago { FormadePagoId = Guid.NewGuid(), ClaveFormaPago = "03", Descripcion = "Transferencia" },
                new CuentasBancarias { CuentasBancariasId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Operativa", BancosId = banco.BancosId, CuentasContablesId = contable.CuentasContablesId, MonedaId = moneda.MonedaId, Estado = EstadoCuentaBancaria.Activa });
            // The contract and payment folios each start at "1" for this company.
            foreach (var tipo in new[] { TipoDeConcepto.FolioContrato, TipoDeConcepto.FolioPagos })
                db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = tipo, Valor = "1", Descripcion = "Folio", Activo = true });
            await db.SaveChangesAsync();
        }
        var alta = await http.PostAsJsonAsync("api/Contrato", new Contrato
        {
            Nombre = "Mantenimiento", TipodeContrato = TipodeContrato.Parcialidades, Cantidad_Parcialidades = 2, Importe = 10730, Importe_SinImpuesto = 10730,
            Importe_con_Impuesto = 10730, Inicio_del_Contrato = DateTime.Today, PrimerDia_de_Corte = DateTime.Today, Cliente = cliente,
        });
        var contrato = (await http.GetFromJsonAsync<Contrato>($"api/Contrato/{await alta.Content.ReadFromJsonAsync<Guid>()}"))!;
        var orden = await http.PostAsJsonAsync("api/Contrato/ParcialidadesOrden", new OrdenParaContrato
        {
            Cliente = cliente, MetododePago = metodo, Comentario = "", FechaCreacion = DateTime.Now, CarritoContrato = new CarritoContrato
            {
                Parcialidades = [new ParcialidadesCarrito { ContratoenParcialidades = contrato.ContratoenParcialidades.First(), Cantidad = 1, ImporteSinImpuestos = 5365, ImporteConImpuestos = 5365 }],
            },
        });
        Assert.True(orden.IsSuccessStatusCode, await orden.Content.ReadAsStringAsync());

        using var ctx = ServidorFixture.Paginas(http);
        // The customer is set on the shared state, so the form lists that customer's pending
        // contract orders.
        var estado = new ProveedorEstado { OrdenParaContrato = new OrdenParaContrato { ClienteId = cliente.ClienteId, Cliente = cliente } };
        var pagina = ctx.Render<CascadingValue<ProveedorEstado>>(p => p.Add(x => x.Value, estado).AddChildContent<FormularioPagosContrato>());
        // The form loads its lists over HTTP, so each step waits up to 30 seconds for its element
        // to appear.
        pagina.WaitForElement("#orden-pendiente-pago option[value='0']", TimeSpan.FromSeconds(30));
        // The option with value 0 is chosen in the pending-orders list.
        pagina.Find("#orden-pendiente-pago").Change("0");
        pagina.WaitForElement("button.btn-block", TimeSpan.FromSeconds(30)).Click();
        // 2000 is typed into the first input of the table, the amount paid on the chosen order.
        pagina.WaitForElement("table tbody input", TimeSpan.FromSeconds(30)).Change("2000");
        pagina.Find("input[type=date]").Change("2026-12-14");
        pagina.Find("#comentarios").Change("Parcialidad 1");
        foreach (var lista in new[] { "simple-banco", "simple-cuentacontable", "simple-formapago", "simple-tipodecambio" })
            pagina.WaitForElement($"#{lista} option[value='0']", TimeSpan.FromSeconds(30)).ParentElement!.Change("0");
        pagina.FindAll("button").Single(x => x.TextContent.Contains("Guardar")).Click();

        // Saving is done once the page navigates to the contract order index.
        pagina.WaitForAssertion(() => Assert.EndsWith("/indice-ordenescontrato", ctx.Services.GetRequiredService<NavigationManager>().Uri), TimeSpan.FromSeconds(30));
        var pendiente = (await http.GetFromJsonAsync<List<OrdenParaContrato>>($"api/Contrato/OrdenesSinPago/{cliente.ClienteId}"))!.Single();
        // 5365 ordered less 2000 paid leaves 3365.
        Assert.Equal(3365m, pendiente.AdeudoPendiente);
        var pago = pendiente.ListaDePagos!.Single();
        // The date is compared without its time, and amount, date and comment are checked as one
        // tuple against the stored payment.
        Assert.Equal((2000m, new DateTime(2026, 12, 14), "Parcialidad 1"), (pago.ImportePagado, pago.Pago.FechaPago!.Value.Date, pago.Pago.Comentarios));
    }

    /// <summary>A contract order stored without a date, opened by its address (/ordencontrato-detalles/{id}) with no order
    /// shared yet: the detail page loads it by itself and renders it.</summary>
    [Fact]
    public async Task LaOrdenDeContratoSinFechaSeAbrePorSuDireccion()
    {
        var (empresa, http) = await AdministradorAsync();
        var (cliente, _, metodo) = await CatalogosAsync(empresa, folioCotizaciones: false);
        // The order is written straight to the database with no FechaCreacion, with folio 7 and an
        // empty instalment cart.
        var orden = new OrdenParaContrato { OrdenParaContratoId = Guid.NewGuid(), InquilinoId = empresa, FolioOrdenParaContrato = 7, Comentario = "", ClienteId = cliente.ClienteId,
            MetododePagoId = metodo.MetododePagoId, CarritoContrato = new CarritoContrato { CarritoContratoId = Guid.NewGuid(), Parcialidades = [] } };
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.Add(orden);
            await db.SaveChangesAsync();
        }

        using var ctx = ServidorFixture.Paginas(http);
        // The shared state is empty, so the page gets only the order id and has to load the order
        // itself.
        var pagina = ctx.Render<CascadingValue<ProveedorEstado>>(p => p.Add(x => x.Value, new ProveedorEstado())
            .AddChildContent<DetallesOrdenContrato>(d => d.Add(x => x.OrdenParaContratoId, orden.OrdenParaContratoId)));
        // The heading shows folio 7, which proves the stored order was loaded and rendered.
        pagina.WaitForAssertion(() => Assert.Contains("Detalle de Orden para Contrato: #7", pagina.Markup), TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task MercadoLibreSeConectaListaEImportaUnaVenta()
    {
        var (_, http) = await AdministradorAsync();
        // The authorize call answers with the consent URL to open.
        var autorizacion = (await (await http.PostAsJsonAsync("api/mercadolibre/authorize", new { })).Content.ReadFromJsonAsync<JsonObject>())!;
        // The seller consents on the stand-in, which sends the browser back with code and state.
        using var navegador = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var consentimiento = await navegador.GetAsync((string)autorizacion["url"]!);
        var vuelta = HttpUtility.ParseQueryString(consentimiento.Headers.Location!.Query);
        // The code and state from the redirect are handed to the server's callback, which
        // completes the connection.
        var callback = await http.PostAsJsonAsync("api/mercadolibre/callback", new { code = vuelta["code"], state = vuelta["state"] });
        Assert.True(callback.IsSuccessStatusCode, await callback.Content.ReadAsStringAsync());

        // A one-item sale is created on the MercadoLibre side; its numeric id is what the server's
        // listing must show.
        var venta = await navegador.PostAsJsonAsync("http://127.0.0.1:5099/mercadolibre/orders", new { items = new[] { new { id = "MLM9", title = "Laptop", quantity = 1, unit_price = 1160 } } });
        long id = (long)(await venta.Content.ReadFromJsonAsync<JsonObject>())!["id"]!;
        // The order list is read as raw text, and the sale's id only has to appear in it.
        var ordenes = await http.GetStringAsync("api/mercadolibre/orders?limit=50");
        Assert.Contains(id.ToString(), ordenes);
        // After import, the same id must appear in the list of imports.
        Assert.True((await http.PostAsync($"api/mercadolibre/orders/{id}/import", null)).IsSuccessStatusCode);
        Assert.Contains(id.ToString(), await http.GetStringAsync("api/mercadolibre/imports"));
    }

    [Fact]
    public async Task SeldezaPublicaUnProductoRecibeUnaCotizacionAnonimaYLeDaSeguimiento()
    {
        // This administrator works in the fixed Seldeza catalogue company, not in a company of its
        // own.
        var (_, http) = await AdministradorAsync(SeldezaCatalogTenant);
        // A PUT to product id 0 creates a product and returns its id; the code is unique per run
        // so reruns don't clash.
        var alta = await http.PutAsJsonAsync("api/seldeza/products/0", new { codigo = $"T-{Guid.NewGuid():N}", marca = "Seldeza", producto = "Silla", precio_exhibicion = 116m, active = true });
        Assert.True(alta.IsSuccessStatusCode, await alta.Content.ReadAsStringAsync());
        int producto = (int)(await alta.Content.ReadFromJsonAsync<JsonObject>())!["id"]!;

        var anonimo = servidor.CreateClient();
        // An anonymous caller asking for the discount price list is refused with 401.
        var descuento = await anonimo.PostAsJsonAsync("api/seldeza/quotes", new { id = Guid.NewGuid(), priceList = "descuento", lines = new[] { new { id = producto, version = 1, quantity = 1 } } });
        Assert.Equal(HttpStatusCode.Unauthorized, descuento.StatusCode);
        var cotizacion = Guid.NewGuid();
        var pedida = await anonimo.PostAsJsonAsync("api/seldeza/quotes", new { id = cotizacion, customer = "Ana", lines = new[] { new { id = producto, version = 1, quantity = 3 } } });
        Assert.True(pedida.IsSuccessStatusCode, await pedida.Content.ReadAsStringAsync());
        // Three units at a display price of 116 give 3 × 116 = 348.
        Assert.Equal(348m, (decimal)(await pedida.Content.ReadFromJsonAsync<JsonObject>())!["total"]!);

        var seguimiento = await http.PostAsJsonAsync($"api/seldeza/quotes/{cotizacion}/activity", new { id = Guid.NewGuid(), revision = 1, status = "enviada", note = "Enviada" });
        Assert.True(seguimiento.IsSuccessStatusCode, await seguimiento.Content.ReadAsStringAsync());
        // After the activity with status "enviada", the quote must show up when the list is
        // filtered by that status.
        Assert.Contains(cotizacion.ToString(), await http.GetStringAsync("api/seldeza/quotes?status=enviada"));
    }

    /// <summary>The fixture's administrator, or an admin member of the given company (the InquilinoId claim names it).</summary>
    private async Task<(Guid, HttpClient)> AdministradorAsync(Guid? empresaFija = null)
    {
        // The fixture makes a new company with an admin user and a token for it.
        var (empresa, token) = await servidor.AdministradorAsync();
        if (empresaFija is Guid fija)
        {
            // Seldeza's catalogue lives in one fixed company: the administrator is made an admin member of it.
            using var alcance = servidor.Services.CreateScope();
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The fixed company is created only when missing, because it is shared by every run
            // against this database.
            if (!await db.Inquilinos.AnyAsync(x => x.InquilinoId == fija)) db.Inquilinos.Add(new Inquilino { InquilinoId = fija, TituloEmpresa = "Seldeza" });
            // The user id is read from the token, matching either the long or the short claim
            // type, whichever the written token carries.
            var usuario = new JwtSecurityTokenHandler().ReadJwtToken(token).Claims.First(c => c.Type == ClaimTypes.NameIdentifier || c.Type == "nameid").Value;
            // SingleAsync expects exactly one role named admin; the user becomes an active member
            // of the fixed company with that role.
            db.UsuarioEmpresas.Add(new UsuarioEmpresa { UserId = usuario, InquilinoId = fija, RoleId = (await db.Roles.SingleAsync(x => x.Name == "admin")).Id, Activo = true });
            await db.SaveChangesAsync();
            empresa = fija;
        }
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
        var llave = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(servidor.Services.GetRequiredService<IConfiguration>()["jwt:key"]!));
        var http = servidor.CreateClient();
        // The token is signed again with the server's jwt:key, with InquilinoId swapped for the
        // chosen company and exp dropped so that only the one set from the old expiry remains.
        http.DefaultRequestHeaders.Authorization = new("Bearer", new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            claims: jwt.Claims.Where(c => c.Type != "exp" && c.Type != "InquilinoId").Append(new Claim("InquilinoId", empresa.ToString())), expires: jwt.ValidTo,
            signingCredentials: new SigningCredentials(llave, SecurityAlgorithms.HmacSha256))));
        return (empresa, http);
    }

    /// <summary>
    /// The fixed company id is taken from the server's SeldezaCatalog class, so the test and the
    /// server use the same id.
    /// </summary>
    private static readonly Guid SeldezaCatalogTenant = Brimezo.Server.Services.Seldeza.SeldezaCatalog.TenantId;

    /// <summary>
    /// One cart line of 2 units at 100 before tax and 116 with tax, due in 15 days with 5 working
    /// days to deliver.
    /// </summary>
    private static Orden NuevaCotizacion(Cliente cliente, Producto producto, MetododePago metodo) => new()
    {
        Cliente = cliente, MetododePago = metodo, FechaCotizacion = DateTime.Today, FechaVencimiento = DateTime.Today.AddDays(15), DiasHabilesdeEntrega = 5,
        Carrito = new Carrito { CarritoId = Guid.NewGuid(), Articulos = [new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Producto = producto, ProductoId = producto.ProductoId, Cantidad = 2, PrecioSinImpuestos = 100, PrecioConImpuestos = 116 }] },
    };

    /// <summary>A customer, a product and a payment method for the company, the order folio, the quote folio and stock when asked.</summary>
    private async Task<(Cliente, Producto, MetododePago)> CatalogosAsync(Guid empresa, bool folioCotizaciones, decimal existencias = 0)
    {
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var cliente = new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Cliente de pruebas", Rfc = "XAXX010101000", Email = "cliente@pruebas.test" };
        var clave = new Claveprodserv { ClaveprodservId = Guid.NewGuid(), ClaveProdServ = "43211503", Descripcion = "Computadoras" };
        var unidad = new Claveunidad { ClaveunidadId = Guid.NewGuid(), ClaveUnidad = "H87", Nombre = "Pieza" };
        var producto = new Producto { ProductoId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Laptop", Activo = true, Precio_de_Venta = 116, Precio_de_Venta_SinImpuesto = 100, ClaveprodservId = clave.ClaveprodservId, ClaveunidadId = unidad.ClaveunidadId, ClavedeAlmacenaje = "Sin Almacen" };
        var metodo = new MetododePago { MetododePagoId = Guid.NewGuid(), ClaveMetodoPago = "PUE", Descripcion = "Pago en una sola exhibición" };
        db.AddRange(cliente, clave, unidad, producto, metodo);
        // The order folio is always seeded; the quote folio only when folioCotizaciones is true.
        // Both start at "1".
        foreach (var tipo in folioCotizaciones ? [TipoDeConcepto.FolioCotizaciones, TipoDeConcepto.FolioOrdenes] : new[] { TipoDeConcepto.FolioOrdenes })
            db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = tipo, Valor = "1", Descripcion = "Folio", Activo = true });
        // With the default of 0, no warehouse, container or stock row is made.
        if (existencias > 0)
        {
            var almacen = new Almacen { AlmacenId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Principal" };
            var contenedor = new Contenedor { ContenedorId = Guid.NewGuid(), Nombre = "A1", Numero = 1, AlmacenId = almacen.AlmacenId };
            db.AddRange(almacen, contenedor, new StockProducto { StockProductoId = Guid.NewGuid(), InquilinoId = empresa, ProductoId = producto.ProductoId, ContenedorId = contenedor.ContenedorId, Cantidad = existencias, UltimaActualizacion = DateTime.Now });
        }
        await db.SaveChangesAsync();
        // Customer and product are read back untracked from the database, while the payment method
        // is returned as it was built.
        return (await db.Clientes.AsNoTracking().SingleAsync(x => x.ClienteId == cliente.ClienteId), await db.Productos.AsNoTracking().SingleAsync(x => x.ProductoId == producto.ProductoId), metodo);
    }
}
