/*
 * Drives the bank account, statement reconciliation, accounting set-up, manual póliza, supplier
 * expense and petty cash endpoints over HTTP against the shared test server, and each test starts
 * from a company built by EmpresaAsync. EmpresaAsync gets an administrator and company from the
 * fixture, writes the catalogue rows straight into the database through a scoped
 * ApplicationDbContext, and returns a client that carries the bearer token. FoliosAsync seeds the
 * number sequences that póliza creation needs, and tests call it just before they reach that step.
 * JsonAsync turns each response that should succeed into a JsonNode, or fails with the status and
 * body, and CuentaBancariaAsync and ImportarAsync wrap the two calls that several tests repeat.
 * Many assertions use Single or exact counts on list endpoints, so they depend on those lists
 * holding only the new company's data.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CajaChica;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Contabilidad;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using Microsoft.Extensions.DependencyInjection;

namespace Brimezo.Tests.Server;

/// <summary>
/// Bank accounts, statement reconciliation, order accounting set-up, manual pólizas, supplier expenses and petty
/// cash, each through its api as the client pages call it.
/// </summary>
[Collection(ServidorCollection.Nombre)]
public class BancosContabilidadTests(ServidorFixture servidor)
{
    /// <summary>
    /// Statement CSV with a quoted header and three movements: a 2,900 deposit and withdrawals of
    /// 100 and 500, with comma thousands separators and an empty cell on the side that does not
    /// apply. Its running balances start from the 1,000 opening balance that CuentaBancariaAsync
    /// sets: 1,000 + 2,900 = 3,900, then 3,800, then 3,300. The deposit's concept holds the RFC
    /// that the suggestion test gives its customer, and only the 100 withdrawal contains COMISION,
    /// the pattern of the classification rule.
    /// </summary>
    private const string Banorte = "\"Fecha\",\"Movimiento\",\"Cód. Trans.\",\"Concepto\",\"Retiros\",\"Depósitos\",\"Saldos\"\n"
        + "\"04-Dic.-2025\",\"101\",\"3\",\"SPEI RECIBIDO DEL CLIENTE JUAN  PEREZ R.F.C. PEJJ800101AB1 PAGO A1234\",\"\",\"2,900.00\",\"3,900.00\"\n"
        + "\"05-Dic.-2025\",\"102\",\"0\",\"COMISION MANEJO DE CUENTA\",\"100.00\",\"\",\"3,800.00\"\n"
        + "\"06-Dic.-2025\",\"103\",\"0\",\"PAGO CFE SUMINISTRO\",\"500.00\",\"\",\"3,300.00\"\n";

    /// <summary>The catalogues a company starts from: a bank, the two currencies, detail ledger accounts by number, a supplier.</summary>
    private sealed record Catalogo(Guid Banco, Guid Moneda, Dictionary<int, Guid> Cuentas, Guid Proveedor);

    /// <summary>
    /// Builds a fresh company with the catalogues these tests use and returns it with a client
    /// already authorised as its administrator.
    /// </summary>
    private async Task<(HttpClient Http, Catalogo Catalogo, Guid Empresa)> EmpresaAsync()
    {
        // Each call gives a company id and a token for its administrator, so the later Single and
        // Count checks start from a company with no data of its own.
        var (empresa, token) = await servidor.AdministradorAsync();
        // The scope gives this method its own DbContext. It is disposed when the method returns,
        // after the save.
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Bank rows carry no company id here, so each call adds another bank with a new id.
        var banco = new Bancos { BancosId = Guid.NewGuid(), Nombre = "BANORTE", Num_Banco = 72 };
        db.Bancos.Add(banco);
        // The currency is looked up by name, so the first call creates MXN and later calls reuse
        // that row instead of adding a duplicate.
        var moneda = db.Moneda.FirstOrDefault(x => x.NombreMoneda == "MXN");
        if (moneda == null) db.Moneda.Add(moneda = new Moneda { MonedaId = Guid.NewGuid(), NombreMoneda = "MXN", Decimales = 2 });
        // Eleven detail accounts keyed by account number, each with a new id. Tests pick them by
        // number, for example c.Cuentas[102] for the bank ledger and c.Cuentas[601] for expenses.
        var cuentas = new[] { 101, 102, 105, 201, 206, 208, 209, 401, 601, 701, 702 }.ToDictionary(n => n, _ => Guid.NewGuid());
        // Nature follows the number. Below 200 or from 600 up is debit (101, 601, 702), and 200 to
        // 599 is credit (201, 401).
        foreach (var (numero, id) in cuentas)
            db.CuentasContables.Add(new CuentasContables
            {
                CuentasContablesId = id, InquilinoId = empresa, Nivel = 2, Numero = numero, Nombre = "Cuenta " + numero, Es_requerido = true,
                NiveldeCuenta = NiveldeCuenta.Auxiliar, Naturaleza = numero < 200 || numero >= 600 ? Naturaleza.Deudora : Naturaleza.Acreedora,
            });
        // The supplier that the expense and freight tests reach through Catalogo.Proveedor.
        var proveedor = new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "CFE Suministrador", Rfc = "CSS160330CP7", ClienteProveedor = ClienteProveedor.Proveedor, Activo = true };
        db.Clientes.Add(proveedor);
        // One save writes the bank, the currency if it is new, the accounts and the supplier
        // before any api call reads them.
        await db.SaveChangesAsync();
        var http = servidor.CreateClient();
        // Every request on this client carries the administrator token. The api calls below that
        // send no company id depend on this.
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // moneda is non-null here in both cases, either found above or just created.
        return (http, new Catalogo(banco.BancosId, moneda.MonedaId, cuentas, proveedor.ClienteId), empresa);
    }

    /// <summary>The póliza and movement number sequences (Conceptos) that activating order accounting seeds.</summary>
    private async Task FoliosAsync(Guid empresa)
    {
        // Writes the two sequences straight to the database with start value 1. generar-polizas
        // answers 400 while the company lacks them, as the import test checks.
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        foreach (var tipo in new[] { TipoDeConcepto.FolioPoliza, TipoDeConcepto.NumerodeMovimientoPoliza })
            db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = tipo, Valor = "1", Descripcion = tipo.ToString(), Activo = true });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// When the call fails, the assertion message holds the status code and raw body, so a server
    /// error shows in the test output. Otherwise the body is parsed and must be JSON.
    /// </summary>
    private static async Task<JsonNode> JsonAsync(HttpResponseMessage respuesta)
    {
        string texto = await respuesta.Content.ReadAsStringAsync();
        Assert.True(respuesta.IsSuccessStatusCode, $"{(int)respuesta.StatusCode}: {texto}");
        return JsonNode.Parse(texto)!;
    }

    /// <summary>
    /// Registers the bank account through the administration api, tied to ledger account 102, with
    /// a 1,000 opening balance and reconciliation turned on. The api returns the new id as a bare
    /// JSON value.
    /// </summary>
    private static async Task<Guid> CuentaBancariaAsync(HttpClient http, Catalogo c, Guid empresa) =>
        (await JsonAsync(await http.PostAsJsonAsync("api/CuentasBancarias/administracion", new GuardarCuentaBancariaDTO
        {
            InquilinoId = empresa, Nombre = "Banorte operación", NumeroCuenta = "0123456789", Clabe = "072180001234567897",
            BancosId = c.Banco, MonedaId = c.Moneda, CuentasContablesId = c.Cuentas[102], SaldoInicial = 1000m,
            FechaSaldoInicial = new DateTime(2025, 12, 1), ConciliarConBanco = true,
        }))).GetValue<Guid>();

    /// <summary>
    /// Sends the statement as base64 of its UTF-8 bytes. With vistaPrevia true the api reports what
    /// it would import without creating an import, so the preview result has no import id.
    /// </summary>
    private static async Task<JsonNode> ImportarAsync(HttpClient http, Guid cuenta, bool vistaPrevia) =>
        await JsonAsync(await http.PostAsJsonAsync("api/ConciliacionBancaria/importar", new ImportarEstadoCuentaDTO
        {
            CuentasBancariasId = cuenta, NombreArchivo = "banorte.csv", SoloVistaPrevia = vistaPrevia,
            ContenidoBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Banorte)),
        }));

    /// <summary>
    /// A new account's detail shows its opening balance and one log entry. Freezing the account
    /// adds a second entry and shows in the per-company list.
    /// </summary>
    [Fact]
    public async Task CuentaBancariaSeRegistraSeCongelaYMuestraSuDetalleConBitacora()
    {
        var (http, c, empresa) = await EmpresaAsync();
        Guid cuenta = await CuentaBancariaAsync(http, c, empresa);

        var detalle = await JsonAsync(await http.GetAsync($"api/CuentasBancarias/administracion/{cuenta}/detalle"));
        // There are no movements yet, so the computed balance equals the 1,000 opening balance.
        Assert.Equal(1000m, detalle["saldoCalculado"]!.GetValue<decimal>());
        Assert.Single(detalle["bitacora"]!.AsArray());

        // Sends back the rowVersion just read from the detail, turned from its JSON base64 form
        // into bytes.
        var estado = await http.PostAsJsonAsync($"api/CuentasBancarias/administracion/{cuenta}/estado", new CambiarEstadoCuentaBancariaDTO
        {
            Estado = EstadoCuentaBancaria.Congelada, Comentario = "Revisión", RowVersion = detalle["cuenta"]!["rowVersion"]!.Deserialize<byte[]>(),
        });
        Assert.Equal(HttpStatusCode.NoContent, estado.StatusCode);

        detalle = await JsonAsync(await http.GetAsync($"api/CuentasBancarias/administracion/{cuenta}/detalle"));
        Assert.Equal((int)EstadoCuentaBancaria.Congelada, detalle["cuenta"]!["estado"]!.GetValue<int>());
        // Two log entries: one from creation and one from the freeze.
        Assert.Equal(2, detalle["bitacora"]!.AsArray().Count);
        var lista = await JsonAsync(await http.GetAsync("api/CuentasBancarias/administracion"));
        // The list groups accounts under each company, so this company's entry holds just the
        // account created above.
        Assert.Contains(lista.AsArray(), e => e!["inquilinoId"]!.GetValue<Guid>() == empresa && e["cuentas"]!.AsArray().Count == 1);
    }

    /// <summary>
    /// Runs preview, import, duplicate detection, rule classification, matching a deposit to a
    /// payment, ignore and reopen, póliza generation and a refused cut-off, in that order, on one
    /// statement.
    /// </summary>
    [Fact]
    public async Task EstadoDeCuentaBanorteSeImportaClasificaConReglasYGeneraSuPoliza()
    {
        var (http, c, empresa) = await EmpresaAsync();
        Guid cuenta = await CuentaBancariaAsync(http, c, empresa);

        var vista = await ImportarAsync(http, cuenta, true);
        // A preview creates nothing, so the real import that follows still counts all three
        // movements as new.
        Assert.Null(vista["importacionEstadoCuentaId"]);
        var importada = await ImportarAsync(http, cuenta, false);
        Assert.Equal(3, importada["movimientosNuevos"]!.GetValue<int>());
        // This import id scopes every later reconciliation call in the test.
        Guid importacion = importada["importacionEstadoCuentaId"]!.GetValue<Guid>();
        // The same file again brings nothing new.
        Assert.Equal(3, (await ImportarAsync(http, cuenta, true))["movimientosDuplicados"]!.GetValue<int>());

        // The rule matches withdrawals whose concept contains COMISION and sends them to expense
        // account 601.
        var regla = await http.PostAsJsonAsync("api/ConciliacionBancaria/reglas", new GuardarReglaClasificacionDTO
        {
            Patron = "COMISION", AplicaA = AplicaAMovimiento.Retiros, Accion = AccionReglaClasificacion.CuentaContable, CuentaContableId = c.Cuentas[601], Activa = true,
        });
        Assert.True(regla.IsSuccessStatusCode);
        var aplicadas = await JsonAsync(await http.PostAsJsonAsync("api/ConciliacionBancaria/aplicar-reglas", new AplicarReglasDTO { ImportacionEstadoCuentaId = importacion }));
        // Only the 100 withdrawal matches. The deposit is not a withdrawal, and the 500
        // withdrawal's concept lacks the pattern.
        Assert.Equal(1, aplicadas["clasificados"]!.GetValue<int>());

        // Movements are listed per import and picked out by the movement number from the CSV's
        // second column.
        var movimientos = (await JsonAsync(await http.GetAsync($"api/ConciliacionBancaria/movimientos?importacionId={importacion}"))).AsArray();
        // The deposit is matched to the customer's payment of the same amount, which then awaits its payment receipt.
        Guid deposito = movimientos.Single(m => m!["numeroMovimiento"]!.GetValue<string>() == "101")!["movimientoBancarioId"]!.GetValue<Guid>();
        // The payment has the deposit's day and one detail line, and its customer is saved along
        // with it through the navigation property.
        var pago = new Pago
        {
            PagoId = Guid.NewGuid(), FechaPago = new DateTime(2025, 12, 4), DetalledePagos = [new DetallePago { DetallePagoId = Guid.NewGuid(), ImportePagado = 2900m }],
            Cliente = new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Juan Pérez", Rfc = "PEJJ800101AB1", Activo = true },
        };
        // The scope closes before the next api call, so the payment is saved before reconciliation
        // reads it.
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.Pagos.Add(pago);
            await db.SaveChangesAsync();
        }
        // Links the deposit to that payment. The call answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsJsonAsync("api/ConciliacionBancaria/conciliar", new ConciliarMovimientoDTO { MovimientoBancarioId = deposito, PagoId = pago.PagoId })).StatusCode);
        var complementos = (await JsonAsync(await http.GetAsync($"api/ConciliacionBancaria/{importacion}/pagos-pendientes"))).AsArray();
        Assert.Equal(pago.PagoId, complementos.Single()!["pagoId"]!.GetValue<Guid>());
        Guid cfe = movimientos.Single(m => m!["numeroMovimiento"]!.GetValue<string>() == "103")!["movimientoBancarioId"]!.GetValue<Guid>();
        // Ignoring and then reopening the 500 withdrawal leaves it pending once more. Both calls
        // answer 204.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsJsonAsync("api/ConciliacionBancaria/ignorar", new IgnorarMovimientoDTO { MovimientoBancarioId = cfe, Motivo = "Duplicado" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsync($"api/ConciliacionBancaria/reabrir/{cfe}", null)).StatusCode);
        // Only checks that the suggestions endpoint answers with JSON.
        Assert.NotNull(await JsonAsync(await http.GetAsync($"api/ConciliacionBancaria/sugerencias?importacionId={importacion}")));

        // Pólizas take their number from the company's folio sequence, which must be set up first.
        var sinFolio = await http.PostAsJsonAsync("api/ConciliacionBancaria/generar-polizas", new GenerarPolizasDTO { ImportacionEstadoCuentaId = importacion });
        Assert.Equal(HttpStatusCode.BadRequest, sinFolio.StatusCode);
        // After the sequences are seeded, the same generation request succeeds.
        await FoliosAsync(empresa);
        var polizas = await JsonAsync(await http.PostAsJsonAsync("api/ConciliacionBancaria/generar-polizas", new GenerarPolizasDTO { ImportacionEstadoCuentaId = importacion }));
        // One póliza. The 100 commission is the only movement classified to an account, and the
        // reconciled deposit and the reopened withdrawal yield none here.
        Assert.Equal(1, polizas["generadas"]!.GetValue<int>());
        var poliza = (await JsonAsync(await http.GetAsync("api/PolizaContable"))).AsArray().Single()!;
        // Both totals are 100, the commission amount. Equal totals mean the póliza balances.
        Assert.Equal(100m, poliza["total1"]!.GetValue<decimal>());
        Assert.Equal(100m, poliza["total2"]!.GetValue<decimal>());

        // A cut-off is refused while a movement up to that day is pending, and the account detail shows the import.
        var detalle = await JsonAsync(await http.GetAsync($"api/CuentasBancarias/administracion/{cuenta}/detalle"));
        // 1,000 + 2,900 − 100 − 500 = 3,300, so every imported movement counts toward the computed
        // balance, including the pending one.
        Assert.Equal(3300m, detalle["saldoCalculado"]!.GetValue<decimal>());
        Assert.Single(detalle["importaciones"]!.AsArray());
        // The cut-off date is after every movement and its balance of 3,300 matches, yet the
        // reopened withdrawal is still pending, so the api answers 409.
        var corte = await http.PostAsJsonAsync($"api/CuentasBancarias/administracion/{cuenta}/corte", new RegistrarCorteCuentaBancariaDTO
        {
            Fecha = new DateTime(2025, 12, 31), Saldo = 3300m, Comentario = "Cierre", RowVersion = detalle["cuenta"]!["rowVersion"]!.Deserialize<byte[]>(),
        });
        Assert.Equal(HttpStatusCode.Conflict, corte.StatusCode);
    }

    /// <summary>The deposit whose RFC names a customer with an accepted order of the same amount is suggested as the
    /// payment to create over that order, the suggestion the page's "Crear pago" button acts on.</summary>
    [Fact]
    public async Task DepositoDeUnClienteConUnaOrdenDelMismoMontoSugiereCrearSuPago()
    {
        var (http, c, empresa) = await EmpresaAsync();
        Guid cuenta = await CuentaBancariaAsync(http, c, empresa);
        // Uses the RFC written in the deposit's concept.
        var cliente = new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Juan Pérez", Rfc = "PEJJ800101AB1", ClienteProveedor = ClienteProveedor.Cliente, Activo = true };
        // The SAT product and unit keys are created inline so the order saves as one object graph.
        var producto = new Producto { ProductoId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Servicio", CodigoSKU = "SRV-1", Activo = true,
            ClaveProdServ = new Claveprodserv { ClaveprodservId = Guid.NewGuid(), ClaveProdServ = "43232408" }, Claveunidad = new Claveunidad { ClaveunidadId = Guid.NewGuid(), ClaveUnidad = "E48" } };
        // 25 units at 116 with tax = 2,900, the deposit amount. Without tax it would be 25 × 100 =
        // 2,500.
        var carrito = new Carrito { CarritoId = Guid.NewGuid(), UltimoAcceso = DateTime.Now, Articulos = [new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Producto = producto, NumeroDeLinea = 1, Cantidad = 25, PrecioSinImpuestos = 100m, PrecioConImpuestos = 116m }] };
        // db.Add below saves the order, customer, cart, product and payment method together
        // through the navigation properties.
        var orden = new Orden { OrdenId = Guid.NewGuid(), InquilinoId = empresa, Cliente = cliente, Carrito = carrito, Aceptada = true, FolioOrden = 103, FechaOrden = DateTime.Now,
            MetododePago = new MetododePago { MetododePagoId = Guid.NewGuid(), ClaveMetodoPago = "PUE", Descripcion = "Pago en una sola exhibición" } };
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.Add(orden);
            await db.SaveChangesAsync();
        }
        Guid importacion = (await ImportarAsync(http, cuenta, false))["importacionEstadoCuentaId"]!.GetValue<Guid>();

        // Single, because the two withdrawals give no suggestion and only the deposit does.
        var sugerencia = (await JsonAsync(await http.GetAsync($"api/ConciliacionBancaria/sugerencias?importacionId={importacion}"))).AsArray().Single()!;
        Assert.Equal((int)TipoSugerenciaConciliacion.CrearPago, sugerencia["tipo"]!.GetValue<int>());
        Assert.Equal((int)ConfianzaSugerencia.Alta, sugerencia["confianza"]!.GetValue<int>());
        Assert.Equal(cliente.ClienteId, sugerencia["clienteId"]!.GetValue<Guid>());
        var documento = sugerencia["documentos"]!.AsArray().Single()!;
        Assert.Equal(orden.OrdenId, documento["ordenId"]!.GetValue<Guid>());
        // The whole 2,900 deposit is assigned to the one order.
        Assert.Equal(2900m, documento["importeAsignado"]!.GetValue<decimal>());
    }

    /// <summary>
    /// Order accounting activates only once all eight account roles are set and then refuses
    /// reassignment. After that, a back-posting run turns a payment into a balanced póliza.
    /// </summary>
    [Fact]
    public async Task ContabilidadDeOrdenesSeActivaSoloConTodosLosRolesYLuegoLosBloquea()
    {
        var (http, c, empresa) = await EmpresaAsync();
        // With no roles assigned, the refusal's body names the missing Clientes role.
        var sinCuentas = await http.PostAsJsonAsync("api/ContabilidadConfig/activar", new { });
        Assert.Equal(HttpStatusCode.BadRequest, sinCuentas.StatusCode);
        Assert.Contains("Clientes", await sinCuentas.Content.ReadAsStringAsync());

        // Eight roles mapped to the catalogue's account numbers, for example Ventas to 401 and
        // CajaOtrosMedios to 101.
        var roles = new Dictionary<string, int>
        {
            [LlavesContables.Clientes] = 105, [LlavesContables.Ventas] = 401, [LlavesContables.IVANoCobrado] = 209, [LlavesContables.IVACobrado] = 208,
            [LlavesContables.AnticiposClientes] = 206, [LlavesContables.OrdenPedidosDeudora] = 701, [LlavesContables.OrdenPedidosAcreedora] = 702,
            [LlavesContables.CajaOtrosMedios] = 101,
        };
        foreach (var (llave, numero) in roles)
            Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsJsonAsync("api/ContabilidadConfig/asignar",
                new GuardarAsignacionContableDTO { Llave = llave, CuentasContablesId = c.Cuentas[numero] })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsJsonAsync("api/ContabilidadConfig/activar", new { })).StatusCode);
        var config = await JsonAsync(await http.GetAsync("api/ContabilidadConfig"));
        Assert.True(config["contabilidadOrdenesActiva"]!.GetValue<bool>());
        // Reassigning Ventas after activation is refused, even though 601 is an existing account
        // of this company.
        var bloqueada = await http.PostAsJsonAsync("api/ContabilidadConfig/asignar", new GuardarAsignacionContableDTO { Llave = LlavesContables.Ventas, CuentasContablesId = c.Cuentas[601] });
        Assert.Equal(HttpStatusCode.BadRequest, bloqueada.StatusCode);

        // Back-posting history turns each customer receipt into its póliza (cash against customer advances).
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // A 1,160 customer payment with EfectoDelPago.debe, written directly so that only the
            // sync run can create its póliza.
            db.Pagos.Add(new Pago
            {
                PagoId = Guid.NewGuid(), FechaPago = DateTime.Today, EfectoDelPago = EfectoDelPago.debe, DetalledePagos = [new DetallePago { DetallePagoId = Guid.NewGuid(), ImportePagado = 1160m }],
                Cliente = new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Juan Pérez", Rfc = "PEJJ800101AB1", Activo = true },
            });
            await db.SaveChangesAsync();
        }
        var lote = await JsonAsync(await http.PostAsync("api/Contabilidad/sincronizar-pagos", null));
        // procesados counts the one payment.
        Assert.Equal(1, lote["procesados"]!.GetValue<int>());
        Assert.Empty(lote["errores"]!.AsArray());
        // Running it again changes nothing.
        Assert.Empty((await JsonAsync(await http.PostAsync("api/Contabilidad/sincronizar-pagos", null)))["errores"]!.AsArray());
        // Single after two runs, so the second run did not add a second póliza for the same
        // payment.
        var poliza = (await JsonAsync(await http.GetAsync("api/PolizaContable"))).AsArray().Single()!;
        Assert.Equal((int)OrigenPoliza.PagoCliente, poliza["origen"]!.GetValue<int>());
        // Both totals equal the 1,160 paid.
        Assert.Equal(1160m, poliza["total1"]!.GetValue<decimal>());
        Assert.Equal(1160m, poliza["total2"]!.GetValue<decimal>());
        var verificador = await JsonAsync(await http.GetAsync("api/Contabilidad/verificador?soloDiferencias=true"));
        // With soloDiferencias=true the verifier reports only differences. Zero unbalanced
        // pólizas.
        Assert.Equal(0, verificador["polizasDesbalanceadas"]!.GetValue<int>());
    }

    /// <summary>
    /// A level-3 account created under 102 without a number gets one derived from its parent, and
    /// once deactivated it can no longer take a role.
    /// </summary>
    [Fact]
    public async Task CuentaContableNuevaSeNumeraBajoSuPadreYSeDesactiva()
    {
        var (http, c, _) = await EmpresaAsync();
        // No Numero is sent. The api derives it from the parent given in SubId.
        Guid nueva = (await JsonAsync(await http.PostAsJsonAsync("api/CuentasContables/Contable", new CuentasContables
        {
            Nombre = "Banorte 6789", Nivel = 3, SubId = c.Cuentas[102], Es_requerido = true, Clasificacion = Clasificacion.Activo,
        }))).GetValue<Guid>();
        var catalogo = (await JsonAsync(await http.GetAsync("api/CuentasContables/catalogo"))).AsArray();
        // 102.001 is the parent number 102 with a three-digit suffix. 001 fits because 102 has no
        // other sub-account in this company.
        Assert.Equal(102.001m, catalogo.Single(x => x!["cuentasContablesId"]!.GetValue<Guid>() == nueva)!["numero"]!.GetValue<decimal>());

        var baja = await JsonAsync(await http.PostAsJsonAsync("api/CuentasContables/activacion", new ActivacionCuentaContableDTO { CuentasContablesId = nueva, Activa = false }));
        // Contains rather than Single, because the affected list includes the account itself but
        // may also hold others.
        Assert.Contains(baja["cuentasAfectadas"]!.AsArray(), x => x!.GetValue<Guid>() == nueva);
        var inactiva = await http.PostAsJsonAsync("api/ContabilidadConfig/asignar", new GuardarAsignacionContableDTO { Llave = LlavesContables.Clientes, CuentasContablesId = nueva });
        // The inactive account cannot take the Clientes role, so the assignment answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, inactiva.StatusCode);
    }

    /// <summary>
    /// Movements are posted on their own first and then gathered into a póliza by id: 500 charged
    /// to 601 against 500 credited to 102.
    /// </summary>
    [Fact]
    public async Task PolizaManualSeCapturaConSusMovimientosYSeLee()
    {
        var (http, c, empresa) = await EmpresaAsync();
        // The folio sequences go in first so the póliza can take its number.
        await FoliosAsync(empresa);
        var movimientos = new List<PolizaconMovimiento>();
        // Each tuple is (account number, charge, credit).
        foreach (var (numero, cargo, abono) in new[] { (601, 500m, 0m), (102, 0m, 500m) })
        {
            Guid id = (await JsonAsync(await http.PostAsJsonAsync("api/PolizaContable/Movimiento", new MovimientoPoliza
            {
                Concepto = "Renta diciembre", Referencia = "R1", Cargo = cargo, Abono = abono, CuentasContables = new CuentasContables { CuentasContablesId = c.Cuentas[numero], Nombre = "Cuenta " + numero },
            }))).GetValue<Guid>();
            // The póliza carries each movement by id and concept only, not its amounts or account.
            movimientos.Add(new PolizaconMovimiento { MovimientoPoliza = new MovimientoPoliza { MovimientoPolizaId = id, Concepto = "Renta diciembre" } });
        }

        // Totals are set by hand to 500 on each side. No concept is set on the póliza itself.
        var poliza = new PolizaContable { PolizaContableId = Guid.NewGuid(), Fecha = DateTime.Today, Total1 = 500m, Total2 = 500m, Movimientos = movimientos };
        Assert.True((await http.PostAsJsonAsync("api/PolizaContable", poliza)).IsSuccessStatusCode);

        var detalle = await JsonAsync(await http.GetAsync($"api/PolizaContable/{poliza.PolizaContableId}"));
        Assert.Equal(2, detalle["movimientoPoliza"]!.AsArray().Count);
        // The concept read back matches the movements' concept, although the póliza was posted
        // without one.
        Assert.Equal("Renta diciembre", detalle["polizaContable"]!["concepto"]!.GetValue<string>());
        // Once in a póliza, its movements no longer show among the free ones.
        Assert.Empty((await JsonAsync(await http.GetAsync("api/PolizaContable/ListaMovimientos"))).AsArray());
    }

    /// <summary>
    /// A supplier invoice from capture to the monthly view, its póliza and full payment, and then a
    /// refusal for an unknown account.
    /// </summary>
    [Fact]
    public async Task FacturaDeProveedorSeRegistraSeContabilizaYSePaga()
    {
        var (http, c, empresa) = await EmpresaAsync();
        var catalogos = await JsonAsync(await http.GetAsync("api/gastos/catalogos"));
        // Single fails unless the expense catalogue offers account 601 exactly once.
        Guid cuenta = catalogos["cuentas"]!.AsArray().Select(x => x!["id"]!.GetValue<Guid>()).Single(x => x == c.Cuentas[601]);
        var hoy = DateTime.Today;
        // 1,000 + 160 tax = 1,160, all on one concept charged to account 601. The idempotency key
        // identifies this one capture.
        var factura = new GuardarGastoFacturaDTO
        {
            IdempotencyKey = Guid.NewGuid(), ProveedorClienteId = c.Proveedor, Folio = "F-1001", Moneda = "MXN",
            FechaEmision = hoy, FechaVencimiento = hoy, PeriodoDesde = hoy, PeriodoHasta = hoy, Subtotal = 1000m, Impuestos = 160m,
            Distribuciones = [new GastoDistribucionDTO { Concepto = "Energía", Importe = 1160m, CuentaContableId = cuenta }],
        };
        Guid id = (await JsonAsync(await http.PostAsJsonAsync("api/gastos/facturas", factura))).GetValue<Guid>();

        var mes = await JsonAsync(await http.GetAsync($"api/gastos/mes/{hoy.Year}/{hoy.Month}"));
        // An unpaid invoice's balance is its full total.
        Assert.Equal(1160m, mes["facturas"]!.AsArray().Single()!["saldo"]!.GetValue<decimal>());

        // With the suppliers account configured, the invoice posts a balanced póliza, once.
        Assert.True((await http.PostAsJsonAsync("api/gastos/configuracion", new { CuentaProveedoresId = c.Cuentas[201] })).IsSuccessStatusCode);
        // The sequences are seeded only after the suppliers account has been configured.
        await FoliosAsync(empresa);
        // The póliza id comes back as a bare JSON value and is compared with a repeat of the same
        // request.
        Guid poliza = (await JsonAsync(await http.PostAsync($"api/gastos/facturas/{id}/poliza?clave=factura", null))).GetValue<Guid>();
        Assert.Equal(poliza, (await JsonAsync(await http.PostAsync($"api/gastos/facturas/{id}/poliza?clave=factura", null))).GetValue<Guid>());
        var registrada = (await JsonAsync(await http.GetAsync("api/PolizaContable"))).AsArray().Single()!;
        // Both totals equal the 1,160 invoice total.
        Assert.Equal(1160m, registrada["total1"]!.GetValue<decimal>());
        Assert.Equal(1160m, registrada["total2"]!.GetValue<decimal>());

        // Pays the full 1,160 with a new idempotency key of its own.
        var pago = await http.PostAsJsonAsync($"api/gastos/facturas/{id}/pagos", new GuardarGastoPagoDTO { IdempotencyKey = Guid.NewGuid(), Monto = 1160m, Fecha = hoy, Medio = "Transferencia" });
        Assert.True(pago.IsSuccessStatusCode, await pago.Content.ReadAsStringAsync());
        var detalle = await JsonAsync(await http.GetAsync($"api/gastos/facturas/{id}/{hoy.Year}/{hoy.Month}"));
        // 1,160 − 1,160 = 0 left to pay.
        Assert.Equal(0m, detalle["saldo"]!.GetValue<decimal>());

        // An account outside the company's auxiliaries is refused.
        factura.IdempotencyKey = Guid.NewGuid(); factura.Folio = "F-1002"; factura.Distribuciones[0].CuentaContableId = Guid.NewGuid();
        // The new key and folio rule out a repeat of the first capture, so the random account id
        // is the only thing left to refuse.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/gastos/facturas", factura)).StatusCode);
    }

    /// <summary>
    /// Petty cash keeps a running balance from funding and spending, refuses negative amounts, and
    /// converts freight paid in dollars to pesos.
    /// </summary>
    [Fact]
    public async Task CajaChicaLlevaElSaldoYConvierteLosFletesAPesos()
    {
        var (http, c, _) = await EmpresaAsync();
        // Funding of 2,000, then spending of 450.
        foreach (var (tipo, persona, monto) in new[] { (TipoMovimientoCaja.Fondeo, "Marta", 2000m), (TipoMovimientoCaja.Gasto, "Elena", 450m) })
            Assert.True((await http.PostAsJsonAsync("api/CajaChica/movimientos", new GuardarMovimientoCajaDTO { Tipo = tipo, Persona = persona, Concepto = "Limpieza", Monto = monto, FechaPago = DateTime.Today })).IsSuccessStatusCode);
        var negativo = await http.PostAsJsonAsync("api/CajaChica/movimientos", new GuardarMovimientoCajaDTO { Tipo = TipoMovimientoCaja.Gasto, Persona = "Elena", Monto = -5m, FechaPago = DateTime.Today });
        // The negative amount answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, negativo.StatusCode);

        var consulta = await JsonAsync(await http.GetAsync("api/CajaChica/movimientos"));
        // 2,000 − 450 = 1,550. The refused movement neither counts toward the balance nor appears
        // in the list, which holds two.
        Assert.Equal(1550m, consulta["saldo"]!["saldo"]!.GetValue<decimal>());
        Assert.Equal(2, consulta["movimientos"]!.AsArray().Count);

        // 100 USD at 18.5 pesos each, plus 50 pesos for parcel shipping.
        Guid guia = (await JsonAsync(await http.PostAsJsonAsync("api/CajaChica/fletes", new GuardarGuiaFleteDTO
        {
            ProveedorClienteId = c.Proveedor, NumeroGuia = "9211245525340", FechaEmbarque = DateTime.Today, MontoUsd = 100m, TipoCambio = 18.5m, EnvioPaqueteriaMxn = 50m,
        }))).GetValue<Guid>();
        // Marking the guide as paid answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsync($"api/CajaChica/fletes/{guia}/pagada", null)).StatusCode);
        var flete = (await JsonAsync(await http.GetAsync("api/CajaChica/fletes"))).AsArray().Single()!;
        // 100 × 18.5 = 1,850, and + 50 gives 1,900.
        Assert.Equal(1900m, flete["totalMxn"]!.GetValue<decimal>());
        Assert.True(flete["pagada"]!.GetValue<bool>());
    }
}
