/*
 * Drives the inventory, purchase-workflow, supplier reconciliation and import-receipt HTTP
 * endpoints end to end against a shared test server, then asserts stock, order states and balances
 * after each sequence of calls. Each test gets an administrator token and company id from
 * ClienteAsync. It seeds a supplier, two products and a payment method straight into the database
 * through CatalogosAsync and creates two containers over HTTP. Where an order is needed, it
 * inserts one with OrdenCompraAsync. OrdenCompraAsync reads the first stored payment method, so
 * CatalogosAsync has to run before it. Most quantities below trace back to that order's lines of
 * 10 and 5 units at 10 each.
 */
using System.Net;
using System.Net.Http.Json;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using Microsoft.Extensions.DependencyInjection;

namespace Brimezo.Tests.Server;

/// <summary>
/// Tests in this xUnit collection share one ServidorFixture instance and do not run in parallel
/// with each other, so the Single() checks on list endpoints rely on the listings showing only the
/// data of the company each test gets from its own AdministradorAsync call.
/// </summary>
[Collection(ServidorCollection.Nombre)]
public class ComprasInventarioTests(ServidorFixture servidor)
{
    [Fact]
    public async Task UnaRecepcionUnTraspasoYUnAjusteMuevenLasExistenciasPorContenedor()
    {
        // Setup order matters: seeding catalogs needs the company id from ClienteAsync, and
        // containers are created through the authenticated client.
        var (http, empresa) = await ClienteAsync();
        var (proveedor, productos) = await CatalogosAsync(empresa);
        var (a, b) = await ContenedoresAsync(http);

        // Stock trace for the first product: 10 units enter container a here, 4 move to b, and 1
        // leaves a as a shortage adjustment. That leaves 10 - 4 - 1 = 5 in a and 4 in b.
        var recepcion = await http.PostAsJsonAsync("api/Inventario/recepciones", new CrearRecepcionDTO
        {
            ContenedorId = a, ProveedorClienteId = proveedor, FacturaFolio = "F-7", FacturaTotal = 100,
            Lineas = [new CrearRecepcionLineaDTO { ProductoId = productos[0], Cantidad = 10, CostoUnitario = 10 }],
        });
        // The response body is passed as the assertion message, so a failing call shows the
        // server's error text.
        Assert.True(recepcion.IsSuccessStatusCode, await recepcion.Content.ReadAsStringAsync());
        var traspaso = await http.PostAsJsonAsync("api/Inventario/traspasos", new CrearTraspasoDTO
        {
            ContenedorOrigenId = a, ContenedorDestinoId = b, Lineas = [new CrearMovimientoLineaDTO { ProductoId = productos[0], Cantidad = 4 }],
        });
        Assert.True(traspaso.IsSuccessStatusCode, await traspaso.Content.ReadAsStringAsync());
        var ajuste = await http.PostAsJsonAsync("api/Inventario/ajustes", new CrearAjusteDTO
        {
            TipoDeOperacion = TipoDeOperacion.AjusteFaltante, ContenedorId = a, Lineas = [new CrearMovimientoLineaDTO { ProductoId = productos[0], Cantidad = 1 }],
        });
        Assert.True(ajuste.IsSuccessStatusCode, await ajuste.Content.ReadAsStringAsync());

        var existencias = await http.GetFromJsonAsync<List<ExistenciaProductoDTO>>($"api/Inventario/existencias?productoId={productos[0]}");
        // Single() also asserts that existence rows are kept per container, with exactly one row
        // each for a and b.
        Assert.Equal(5, existencias!.Single(x => x.ContenedorId == a).Cantidad);
        Assert.Equal(4, existencias.Single(x => x.ContenedorId == b).Cantidad);
        var kardex = await http.GetFromJsonAsync<List<KardexEntryDTO>>($"api/Inventario/kardex?productoId={productos[0]}&contenedorId={a}");
        // With Signo applied, the kardex for a holds +10, -4 and -1. These sum to the same 5 as
        // the stock row, so the movement history and the balance must agree.
        Assert.Equal(5, kardex!.Sum(x => x.Signo * x.Cantidad));
        var lista = await http.GetFromJsonAsync<List<RecepcionResumenDTO>>("api/Inventario/recepciones");
        // Only one reception exists in this listing; its summary carries the supplier name seeded
        // by CatalogosAsync and the folio sent above.
        Assert.Equal(("Proveedor de pruebas", "F-7"), (lista!.Single().ProveedorNombre, lista.Single().FacturaFolio));
    }

    [Fact]
    public async Task UnTraspasoAlMismoContenedorYUnAjusteConTipoDeVentaSeRechazan()
    {
        var (http, empresa) = await ClienteAsync();
        var (_, productos) = await CatalogosAsync(empresa);
        var (a, _) = await ContenedoresAsync(http);
        // No reception precedes these calls, so container a holds none of the product. The test
        // only checks each status code, not which rule rejected each request.
        var linea = new List<CrearMovimientoLineaDTO> { new() { ProductoId = productos[0], Cantidad = 1 } };

        var traspaso = await http.PostAsJsonAsync("api/Inventario/traspasos", new CrearTraspasoDTO { ContenedorOrigenId = a, ContenedorDestinoId = a, Lineas = linea });
        Assert.Equal(HttpStatusCode.BadRequest, traspaso.StatusCode);
        var ajuste = await http.PostAsJsonAsync("api/Inventario/ajustes", new CrearAjusteDTO { TipoDeOperacion = TipoDeOperacion.Venta, ContenedorId = a, Lineas = linea });
        Assert.Equal(HttpStatusCode.BadRequest, ajuste.StatusCode);
    }

    [Fact]
    public async Task UnaVentaAceptadaSinAplicarDescuentaElInventarioAlAplicarla()
    {
        var (http, empresa) = await ClienteAsync();
        var (_, productos) = await CatalogosAsync(empresa);
        var (a, _) = await ContenedoresAsync(http);
        // 12 units of the first product and 5 of the second are received, which covers the sale
        // order's 10 and 5.
        Assert.True((await http.PostAsJsonAsync("api/Inventario/recepciones", new CrearRecepcionDTO
        {
            ContenedorId = a, Lineas = [new() { ProductoId = productos[0], Cantidad = 12, CostoUnitario = 10 }, new() { ProductoId = productos[1], Cantidad = 5, CostoUnitario = 10 }],
        })).IsSuccessStatusCode);
        // With aceptada set to true and a container on each line, this is an accepted customer
        // order that has not yet touched stock. It must show up as the single pending order.
        var venta = await OrdenCompraAsync(empresa, await ClienteDeVentaAsync(empresa), productos, aceptada: true, contenedor: a);

        Assert.Equal(venta, (await http.GetFromJsonAsync<List<OrdenPendienteDTO>>("api/Inventario/ordenes-pendientes"))!.Single().OrdenId);
        // Applying pending orders takes no body. Afterwards the pending list is empty and a holds
        // 12 - 10 = 2 of the first product.
        var aplicar = await http.PostAsync("api/Inventario/aplicar-ordenes-pendientes", null);
        Assert.True(aplicar.IsSuccessStatusCode, await aplicar.Content.ReadAsStringAsync());
        Assert.Empty((await http.GetFromJsonAsync<List<OrdenPendienteDTO>>("api/Inventario/ordenes-pendientes"))!);
        Assert.Equal(2, (await http.GetFromJsonAsync<List<ExistenciaProductoDTO>>($"api/Inventario/existencias?productoId={productos[0]}"))!.Single().Cantidad);
    }

    [Fact]
    public async Task UnPedidoAProveedorSeEmiteSeConfirmaViajaYSuRecepcionLoDejaParcial()
    {
        var (http, empresa) = await ClienteAsync();
        var (proveedor, productos) = await CatalogosAsync(empresa);
        var (a, _) = await ContenedoresAsync(http);
        // The order starts not accepted, so the workflow begins with aceptar. Its two lines order
        // 10 + 5 = 15 units.
        var orden = await OrdenCompraAsync(empresa, proveedor, productos);

        Assert.True((await http.PostAsync($"api/Orden/{orden}/compra-workflow/aceptar", null)).IsSuccessStatusCode);
        // A second aceptar on the same order is rejected, so the step is not repeatable.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync($"api/Orden/{orden}/compra-workflow/aceptar", null)).StatusCode);
        // Successful confirm and transit calls answer 204 NoContent, whereas aceptar is only
        // checked for success.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsync($"api/Orden/{orden}/compra-workflow/confirmar-proveedor", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsync($"api/Orden/{orden}/compra-workflow/marcar-transito", null)).StatusCode);
        // From in transit the order can't go back to confirmed.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync($"api/Orden/{orden}/compra-workflow/confirmar-proveedor", null)).StatusCode);

        // This local factory makes each reception differ only in the quantity of the first
        // product; each one is linked to the order and to container a.
        CrearRecepcionDTO Recepcion(decimal cantidad) => new()
        {
            ContenedorId = a, OrdenCompraId = orden, Lineas = [new CrearRecepcionLineaDTO { ProductoId = productos[0], Cantidad = cantidad, CostoUnitario = 10 }],
        };
        // 11 exceeds the 10 units ordered for the first product and is rejected; the later 4 is
        // accepted.
        var demasiado = await http.PostAsJsonAsync("api/Inventario/recepciones", Recepcion(11));
        Assert.Equal(HttpStatusCode.BadRequest, demasiado.StatusCode);
        var recepcion = await http.PostAsJsonAsync("api/Inventario/recepciones", Recepcion(4));
        Assert.True(recepcion.IsSuccessStatusCode, await recepcion.Content.ReadAsStringAsync());

        var tablero = (await http.GetFromJsonAsync<List<OrdenCompraPipelineDTO>>("api/ordenes-compra/pipeline"))!.Single();
        // The board compares 4 received against 15 ordered across both lines, which leaves the
        // order partly received.
        Assert.Equal((EstadoCompraOrden.ParcialmenteRecibida, 4m, 15m), (tablero.EstadoCompra, tablero.CantidadRecibida, tablero.CantidadOrdenada));
        var eventos = await http.GetFromJsonAsync<List<EventoCompraOrdenDTO>>($"api/Orden/{orden}/compra-workflow/eventos");
        // The expected count of four events is tied to the calls made above, so changing that
        // sequence means revisiting this number.
        Assert.Equal(4, eventos!.Count);
    }

    [Fact]
    public async Task UnaDevolucionDeUnPedidoParcialLoDejaParcialYAdmiteElResto()
    {
        var (http, empresa) = await ClienteAsync();
        var (proveedor, productos) = await CatalogosAsync(empresa);
        var (a, _) = await ContenedoresAsync(http);
        var orden = await OrdenCompraAsync(empresa, proveedor, productos);
        Assert.True((await http.PostAsync($"api/Orden/{orden}/compra-workflow/aceptar", null)).IsSuccessStatusCode);
        CrearRecepcionDTO Recepcion(decimal cantidad) => new()
        {
            ContenedorId = a, OrdenCompraId = orden, Lineas = [new CrearRecepcionLineaDTO { ProductoId = productos[0], Cantidad = cantidad, CostoUnitario = 10 }],
        };
        // 6 of the 10 units of the first product are received against the accepted order before
        // the return.
        Assert.True((await http.PostAsJsonAsync("api/Inventario/recepciones", Recepcion(6))).IsSuccessStatusCode);

        // The return carries its own IdempotencyKey and sends 1 damaged unit from container a back
        // against the order.
        var devolucion = await http.PostAsJsonAsync($"api/compras/conciliacion/orden/{orden}/devoluciones", new RegistrarDevolucionProveedorDTO
        {
            IdempotencyKey = Guid.NewGuid(), ContenedorId = a, Motivo = "Dañado", Lineas = [new RegistrarDevolucionProveedorLineaDTO { ProductoId = productos[0], Cantidad = 1, CostoUnitario = 10 }],
        });
        Assert.True(devolucion.IsSuccessStatusCode, await devolucion.Content.ReadAsStringAsync());
        // After the 1-unit return the order is still partly received. A further 4 units are then
        // accepted: 6 + 4 = 10 stays within the 10 ordered, whether or not the return counts
        // against it.
        Assert.Equal(EstadoCompraOrden.ParcialmenteRecibida, (await http.GetFromJsonAsync<List<OrdenCompraPipelineDTO>>("api/ordenes-compra/pipeline"))!.Single().EstadoCompra);
        var resto = await http.PostAsJsonAsync("api/Inventario/recepciones", Recepcion(4));
        Assert.True(resto.IsSuccessStatusCode, await resto.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LaFacturaDelProveedorSeConciliaSeApruebaYSuCuentaPorPagarSePaga()
    {
        var (http, empresa) = await ClienteAsync();
        var (proveedor, productos) = await CatalogosAsync(empresa);
        var (a, _) = await ContenedoresAsync(http);
        var orden = await OrdenCompraAsync(empresa, proveedor, productos);
        Assert.True((await http.PostAsync($"api/Orden/{orden}/compra-workflow/aceptar", null)).IsSuccessStatusCode);
        // Invoice lines come from the product index. i = 0 gives 10 units, tax 16 and total 116; i
        // = 1 gives 5 units, tax 8 and total 58. Together they give subtotal 150, taxes 24 and
        // total 174. Each call creates a new IdempotencyKey, so the second registration carries a
        // different key from the rejected first one.
        RegistrarFacturaProveedorDTO Factura() => new()
        {
            ProveedorClienteId = proveedor, Folio = "A-1", IdempotencyKey = Guid.NewGuid(), OrdenIds = [orden], Subtotal = 150, Impuestos = 24, Total = 174,
            Lineas = productos.Select((p, i) => new RegistrarFacturaProveedorLineaDTO { OrdenId = orden, ProductoId = p, Cantidad = 10 - 5 * i, PrecioUnitario = 10, ImporteImpuestos = 16 - 8 * i, Total = 116 - 58 * i }).ToList(),
        };

        // Quantities map to products by position, so a single value only touches the first
        // product.
        async Task Recibir(params decimal[] cantidades) => Assert.True((await http.PostAsJsonAsync("api/Inventario/recepciones", new CrearRecepcionDTO
        {
            ContenedorId = a, OrdenCompraId = orden,
            Lineas = cantidades.Select((c, i) => new CrearRecepcionLineaDTO { ProductoId = productos[i], Cantidad = c, CostoUnitario = 10 }).ToList(),
        })).IsSuccessStatusCode);
        // After receiving 4 and 5, the second product is complete at 5 of 5, but the first has
        // only 4 of 10.
        await Recibir(4, 5);
        // A partly received order takes no invoice yet.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/compras/conciliacion/facturas", Factura())).StatusCode);
        // 6 more units bring the first product to 10 of 10, so the order is fully received and the
        // same invoice is now accepted.
        await Recibir(6);
        var factura = await http.PostAsJsonAsync("api/compras/conciliacion/facturas", Factura());
        Assert.True(factura.IsSuccessStatusCode, await factura.Content.ReadAsStringAsync());

        // Recalculation runs before approval, and approval sends its own comment and
        // IdempotencyKey.
        Assert.True((await http.PostAsync($"api/compras/conciliacion/orden/{orden}/recalcular", null)).IsSuccessStatusCode);
        var aprobacion = await http.PostAsJsonAsync($"api/compras/conciliacion/orden/{orden}/aprobar", new AprobarConciliacionCompraDTO { Comentario = "Conforme", IdempotencyKey = Guid.NewGuid() });
        Assert.True(aprobacion.IsSuccessStatusCode, await aprobacion.Content.ReadAsStringAsync());
        var cuenta = (await http.GetFromJsonAsync<ConciliacionCompraDetalleDTO>($"api/compras/conciliacion/orden/{orden}"))!.CuentasPorPagar.Single();
        // The single payable opens at the invoice total of 174.
        Assert.Equal(174, cuenta.Saldo);
        var pago = await http.PostAsJsonAsync($"api/compras/conciliacion/cuentas/{cuenta.CuentasPorPagarId}/pagos", new RegistrarPagoProveedorDTO { IdempotencyKey = Guid.NewGuid(), Importe = 174, Referencia = "TRF-1" });
        Assert.True(pago.IsSuccessStatusCode, await pago.Content.ReadAsStringAsync());
        var detalle = (await http.GetFromJsonAsync<ConciliacionCompraDetalleDTO>($"api/compras/conciliacion/orden/{orden}"))!;
        // Paying the full 174 brings the balance to 0 and the order's financial state to Pagada.
        Assert.Equal((0m, EstadoFinancieroCompra.Pagada), (detalle.CuentasPorPagar.Single().Saldo, detalle.EstadoFinanciero));
    }

    [Fact]
    public async Task UnaFacturaQueDifiereDeLaRecepcionMuestraSusDiferenciasAlRegistrarse()
    {
        var (http, empresa) = await ClienteAsync();
        var (proveedor, productos) = await CatalogosAsync(empresa);
        var (a, _) = await ContenedoresAsync(http);
        var orden = await OrdenCompraAsync(empresa, proveedor, productos);
        Assert.True((await http.PostAsync($"api/Orden/{orden}/compra-workflow/aceptar", null)).IsSuccessStatusCode);
        // Receives 10 and 5 units, which is the full order.
        Assert.True((await http.PostAsJsonAsync("api/Inventario/recepciones", new CrearRecepcionDTO
        {
            ContenedorId = a, OrdenCompraId = orden, Lineas = productos.Select((p, i) => new CrearRecepcionLineaDTO { ProductoId = p, Cantidad = 10 - 5 * i, CostoUnitario = 10 }).ToList(),
        })).IsSuccessStatusCode);

        // 8 of the 10 received screws are invoiced: the match runs with the registration, no "Recalcular" needed.
        var factura = await http.PostAsJsonAsync("api/compras/conciliacion/facturas", new RegistrarFacturaProveedorDTO
        {
            ProveedorClienteId = proveedor, Folio = "A-2", IdempotencyKey = Guid.NewGuid(), OrdenIds = [orden], Subtotal = 130, Impuestos = 20.8m, Total = 150.8m,
            Lineas = productos.Select((p, i) => new RegistrarFacturaProveedorLineaDTO { OrdenId = orden, ProductoId = p, Cantidad = 8 - 3 * i, PrecioUnitario = 10, ImporteImpuestos = 12.8m - 4.8m * i, Total = 92.8m - 34.8m * i }).ToList(),
        });
        // The invoice lines bill 8 and 5 units (8 - 3 * i), with taxes 12.8 and 8.0 and totals
        // 92.8 and 58.0. That gives subtotal 80 + 50 = 130, taxes 20.8 and total 150.8. Only the
        // first product falls short of the 10 received.
        Assert.True(factura.IsSuccessStatusCode, await factura.Content.ReadAsStringAsync());
        var detalle = (await http.GetFromJsonAsync<ConciliacionCompraDetalleDTO>($"api/compras/conciliacion/orden/{orden}"))!;
        // The invoice is accepted despite the mismatch, and the difference on the first product is
        // recorded as pending a decision.
        Assert.Equal(EstadoFinancieroCompra.ConDiferencias, detalle.EstadoFinanciero);
        Assert.Contains(detalle.Diferencias, x => x.ProductoId == productos[0] && x.Estado == EstadoDecisionDiferencia.Pendiente);
    }

    [Fact]
    public async Task UnaIncidenciaManualPideComentarioYSobreviveAlRecalculo()
    {
        var (http, empresa) = await ClienteAsync();
        var (proveedor, productos) = await CatalogosAsync(empresa);
        // No containers or receptions are needed here, because incidences are registered directly
        // on the accepted order.
        var orden = await OrdenCompraAsync(empresa, proveedor, productos);
        Assert.True((await http.PostAsync($"api/Orden/{orden}/compra-workflow/aceptar", null)).IsSuccessStatusCode);
        var ruta = $"api/compras/conciliacion/orden/{orden}/incidencias";

        // The rejected request has a whitespace-only comment and no product, while the accepted
        // one has both. The test therefore does not isolate which of the two the server checks.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync(ruta, new RegistrarIncidenciaConciliacionCompraDTO { Tipo = TipoDiferenciaCompra.Danio, Comentario = " " })).StatusCode);
        var alta = await http.PostAsJsonAsync(ruta, new RegistrarIncidenciaConciliacionCompraDTO { Tipo = TipoDiferenciaCompra.Danio, ProductoId = productos[1], Comentario = "Caja golpeada" });
        Assert.True(alta.IsSuccessStatusCode, await alta.Content.ReadAsStringAsync());
        // Recalculating after the manual incidence must keep it among the differences, still
        // pending.
        Assert.True((await http.PostAsync($"api/compras/conciliacion/orden/{orden}/recalcular", null)).IsSuccessStatusCode);
        var diferencia = (await http.GetFromJsonAsync<ConciliacionCompraDetalleDTO>($"api/compras/conciliacion/orden/{orden}"))!.Diferencias.Single(x => x.Tipo == TipoDiferenciaCompra.Danio);
        Assert.Equal(EstadoDecisionDiferencia.Pendiente, diferencia.Estado);
    }

    [Fact]
    public async Task UnPaqueteDeImportacionConFotoSeLigaAlPedidoEnTransitoYSeRecibeUnaSolaVez()
    {
        var (http, empresa) = await ClienteAsync();
        var (proveedor, productos) = await CatalogosAsync(empresa);
        var (a, _) = await ContenedoresAsync(http);
        var orden = await OrdenCompraAsync(empresa, proveedor, productos);
        // Supplier confirmation is skipped: the order goes straight from accepted to in transit.
        foreach (var paso in new[] { "aceptar", "marcar-transito" })
            Assert.True((await http.PostAsync($"api/Orden/{orden}/compra-workflow/{paso}", null)).IsSuccessStatusCode);

        // Fixed sample bytes are decoded here so the same array can be compared byte for byte with
        // what the images endpoint returns.
        var foto = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        // The upload returns the stored file's Guid, which becomes the photo's ArchivoId.
        var subida = await http.PostAsJsonAsync("api/Upload", new Brimezo.Shared.Models.ArchivoMongo { NombreArchivo = "caja.png", ArchivoEnBytes = foto });
        Assert.True(subida.IsSuccessStatusCode, await subida.Content.ReadAsStringAsync());
        var archivo = await subida.Content.ReadFromJsonAsync<Guid>();
        // The package names the supplier but no order yet; the receipt's id comes back as a Guid.
        var alta = await http.PostAsJsonAsync("api/ReciboImportacion", new ReciboImportacion
        {
            NumeroGuia = "GUIA-1", Bultos = 1, FechaRecepcion = DateTime.Now,
            Paquetes = [new ReciboImportacionPaquete { Descripcion = "Caja", ProveedorClienteId = proveedor, Fotos = [new ReciboImportacionFoto { ArchivoId = archivo, NombreArchivo = "Foto 1" }] }],
        });
        Assert.True(alta.IsSuccessStatusCode, await alta.Content.ReadAsStringAsync());
        var id = await alta.Content.ReadFromJsonAsync<Guid>();
        // The in-transit list must offer this order as a candidate for linking.
        Assert.Contains(orden, (await http.GetFromJsonAsync<List<PedidoTransitoDTO>>("api/ReciboImportacion/pedidos-transito"))!.Select(x => x.OrdenId));
        var recibo = (await http.GetFromJsonAsync<ReciboImportacion>($"api/ReciboImportacion/{id}"))!;
        // The package photo is found in the receipt's Fotos list by its non-null package id, and
        // the original-image endpoint must return exactly the uploaded bytes.
        Assert.Equal(foto, await http.GetByteArrayAsync($"api/Imagenes/original/{recibo.Fotos.Single(x => x.ReciboImportacionPaqueteId != null).ArchivoId}/"));
        // The package is linked to the order by editing the fetched receipt and sending it back
        // whole with PUT.
        recibo.Paquetes.Single().OrdenId = orden;
        Assert.True((await http.PutAsJsonAsync("api/ReciboImportacion", recibo)).IsSuccessStatusCode);

        var paquete = recibo.Paquetes.Single().ReciboImportacionPaqueteId;
        // The reception names the package instead of an OrdenCompraId, so the order link comes
        // from the package set above; that link is what lets the board count these 5 units.
        CrearRecepcionDTO Recepcion() => new()
        {
            ContenedorId = a, ReciboImportacionPaqueteId = paquete, Lineas = [new() { ProductoId = productos[1], Cantidad = 5, CostoUnitario = 10 }],
        };
        var recepcion = await http.PostAsJsonAsync("api/Inventario/recepciones", Recepcion());
        Assert.True(recepcion.IsSuccessStatusCode, await recepcion.Content.ReadAsStringAsync());
        // Repeating the same reception for an already received package is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/Inventario/recepciones", Recepcion())).StatusCode);
        recibo = (await http.GetFromJsonAsync<ReciboImportacion>($"api/ReciboImportacion/{id}"))!;
        // After the single reception, both the package and the whole receipt are processed.
        Assert.Equal((EstadoPaqueteRecibo.Procesado, EstadoReciboImportacion.Procesado), (recibo.Paquetes.Single().Estado, recibo.Estado));
        var tablero = (await http.GetFromJsonAsync<List<OrdenCompraPipelineDTO>>("api/ordenes-compra/pipeline"))!.Single();
        // Only the 5 units of the second product were received, out of the 15 ordered.
        Assert.Equal(5m, tablero.CantidadRecibida);
    }

    /// <summary>
    /// Each call asks the fixture for an administrator. It returns the company id together with a
    /// client that sends that administrator's token as a Bearer header on every request.
    /// </summary>
    private async Task<(HttpClient, Guid)> ClienteAsync()
    {
        var (empresa, token) = await servidor.AdministradorAsync();
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return (http, empresa);
    }

    /// <summary>A warehouse with two containers, made through the warehouse form's calls.</summary>
    private static async Task<(Guid, Guid)> ContenedoresAsync(HttpClient http)
    {
        // The warehouse id is read from the POST response and links both containers to it.
        var almacen = await http.PostAsJsonAsync("api/Inventario/almacenes", new Almacen { Nombre = "Central", ClavedeAlmacenaje = "C1" });
        Assert.True(almacen.IsSuccessStatusCode, await almacen.Content.ReadAsStringAsync());
        var almacenId = await almacen.Content.ReadFromJsonAsync<Guid>();
        var ids = new List<Guid>();
        // Numero follows creation order, so Rack A gets 1 and Rack B gets 2; the returned tuple
        // keeps that order, with Rack A first.
        foreach (var nombre in new[] { "Rack A", "Rack B" })
            ids.Add(await (await http.PostAsJsonAsync("api/Inventario/contenedores", new Contenedor { AlmacenId = almacenId, Numero = ids.Count + 1, Nombre = nombre })).Content.ReadFromJsonAsync<Guid>());
        return (ids[0], ids[1]);
    }

    /// <summary>A supplier, two stock products, a payment method and the order folio of the company.</summary>
    private async Task<(Guid, Guid[])> CatalogosAsync(Guid empresa)
    {
        // Rows are written directly through a scoped context that is disposed after
        // SaveChangesAsync, and only the returned ids are kept by the tests.
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var proveedor = new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Proveedor de pruebas", Rfc = "XAXX010101000", ClienteProveedor = ClienteProveedor.Proveedor };
        var clave = new Claveprodserv { ClaveprodservId = Guid.NewGuid(), ClaveProdServ = "31161500", Descripcion = "Tornillos" };
        var unidad = new Claveunidad { ClaveunidadId = Guid.NewGuid(), ClaveUnidad = "H87", Nombre = "Pieza" };
        // Both products belong to the test's company, cost 10 and share one product key and one
        // unit.
        var productos = new[] { "Tornillo", "Tuerca" }.Select(n => new Producto { ProductoId = Guid.NewGuid(), InquilinoId = empresa, Nombre = n, Activo = true, Costo = 10, ClaveprodservId = clave.ClaveprodservId, ClaveunidadId = unidad.ClaveunidadId, ClavedeAlmacenaje = "Sin Almacen" }).ToArray();
        db.AddRange(proveedor, clave, unidad);
        db.AddRange(productos);
        // The payment method has no company set. OrdenCompraAsync takes the first one in the
        // table, so that call throws unless some method has already been saved, as here.
        db.MetodosdePago.Add(new MetododePago { MetododePagoId = Guid.NewGuid(), ClaveMetodoPago = "PPD", Descripcion = "Pago en parcialidades" });
        db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = TipoDeConcepto.FolioOrdenes, Valor = "1", Descripcion = "Folio", Activo = true });
        await db.SaveChangesAsync();
        return (proveedor.ClienteId, productos.Select(x => x.ProductoId).ToArray());
    }

    private async Task<Guid> ClienteDeVentaAsync(Guid empresa)
    {
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Seeds a customer rather than a supplier, used only as the buyer of the sale order.
        var cliente = new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Cliente de mostrador", Rfc = "XAXX010101000", ClienteProveedor = ClienteProveedor.Cliente };
        db.Clientes.Add(cliente);
        await db.SaveChangesAsync();
        return cliente.ClienteId;
    }

    /// <summary>A quote of the given client (a supplier, or a customer) for 10 of the first product and 5 of the second, taken from the container given.</summary>
    private async Task<Guid> OrdenCompraAsync(Guid empresa, Guid proveedor, Guid[] productos, bool aceptada = false, Guid? contenedor = null)
    {
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Lines are built by index: i = 0 gives 10 units of the first product and i = 1 gives 5 of
        // the second. Both are priced at 10 before tax and 11.6 with it, numbered 1 and 2, with
        // ContenedorId null unless a container is passed.
        var orden = new Orden
        {
            OrdenId = Guid.NewGuid(), InquilinoId = empresa, ClienteId = proveedor, MetododePagoId = db.MetodosdePago.First().MetododePagoId,
            FechaCotizacion = DateTime.Today, DiasHabilesdeEntrega = 5, Aceptada = aceptada,
            Carrito = new Carrito { CarritoId = Guid.NewGuid(), Articulos = productos.Select((p, i) => new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), ProductoId = p, NumeroDeLinea = i + 1, Cantidad = 10 - 5 * i, PrecioSinImpuestos = 10, PrecioConImpuestos = 11.6m, ContenedorId = contenedor }).ToList() },
        };
        // The order is written directly, without the API. Aceptada defaults to false, so purchase
        // tests start the workflow with aceptar.
        db.Ordenes.Add(orden);
        await db.SaveChangesAsync();
        return orden.OrdenId;
    }
}
