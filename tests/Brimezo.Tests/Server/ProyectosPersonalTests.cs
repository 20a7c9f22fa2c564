/*
 * Exercises the project, tool-loan, work-item, pending-board, employee, attendance, SUA and
 * payroll-stamping endpoints end to end over HTTP against the shared server fixture. Most tests
 * begin with ClienteAsync, which gets a company admin token, seeds the employee-numbering concept
 * that employee creation reads, and returns a client carrying the bearer token. Helpers then build
 * employees, projects, employer registrations and a signing certificate, either by posting to the
 * API or by writing through a scoped ApplicationDbContext. IdAsync is the common step that awaits
 * a post, fails with the response body when it is not successful, and reads back the new entity's
 * Guid. Each test feeds ids returned by earlier calls into later ones, so the order of calls
 * inside a test matters.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Assets;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Sua;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Brimezo.Tests.Server;

/// <summary>Projects, site visits and tools, work items, the pending board, employees, attendance, SUA and payroll stamping.</summary>
[Collection(ServidorCollection.Nombre)]
public class ProyectosPersonalTests(ServidorFixture servidor)
{
    [Fact]
    public async Task UnProyectoSeCreaDesdeUnaPlantillaYBajaAEtapasTareasYActividades()
    {
        var (http, empresa) = await ClienteAsync();
        var empleado = await EmpleadoAsync(http);
        // The stage sent here has only a name and a description. ProyectoAsync posts a stage with
        // an employee but no hours and expects success, so this 400 comes from the missing
        // responsible employee.
        var sinResponsable = await http.PostAsJsonAsync("api/Proyecto/Etapa", new { nombre = "Diseño", descripcion = "d" });
        Assert.Equal(HttpStatusCode.BadRequest, sinResponsable.StatusCode);

        var etapa = await IdAsync(http.PostAsJsonAsync("api/Proyecto/Etapa", new { nombre = "Diseño", descripcion = "d", horasAsignadas = 10, empleado = new { empleadoId = empleado } }));
        // A template refers to its stages by id only; the stage must already exist for this
        // company.
        var plantilla = await IdAsync(http.PostAsJsonAsync("api/Proyecto/CrearPlantillas", new { nombre = "Cocinas", plantillaEtapas = new[] { new { etapaId = etapa } } }));
        // The client is written straight to the database and comes back as a JsonObject, which is
        // serialized as the project's nested cliente field.
        var cliente = await ClienteDeLaEmpresaAsync(empresa);
        var proyecto = await IdAsync(http.PostAsJsonAsync("api/Proyecto/CrearProyecto", new
        {
            nombre = "Cocina integral", descripcion = "x", fechaInicio = DateTime.Today, fechaFinal = DateTime.Today.AddDays(30),
            empleado = new { empleadoId = empleado }, cliente, plantillaProyecto = new { plantillaProyectoId = plantilla },
        }));
        // The stage is nested with its id plus name and description. The employee list is what
        // makes the task count as assigned in the check further down.
        var tarea = await IdAsync(http.PostAsJsonAsync("api/Proyecto/Tarea", new
        {
            nombre = "Medir", descripcion = "m", fechaFinal = DateTime.Today.AddDays(3),
            etapa = new { etapaId = etapa, nombre = "Diseño", descripcion = "d" }, empleadosAsignados = new[] { new { empleadoId = empleado } },
        }));
        await IdAsync(http.PostAsJsonAsync("api/Proyecto/Actividad", new { nombre = "Tomar medidas", descripcion = "a", tarea = new { tareaId = tarea, nombre = "Medir", descripcion = "m" }, empleado = new { empleadoId = empleado } }));

        // Stages are listed by template id and paged, and the stage created above must be the
        // first result.
        var etapas = await http.GetFromJsonAsync<JsonNode>($"api/Proyecto/Etapa/{plantilla}?pagina=1");
        Assert.Equal(etapa, (Guid)etapas!["resultado"]![0]!["etapaId"]!);
        var tareas = await http.GetFromJsonAsync<JsonNode>($"api/Proyecto/Tarea/{etapa}?pagina=1");
        Assert.Equal(1, (int)tareas!["resultado"]![0]!["estado"]!); // asignada al crearse con un empleado
        var actividades = await http.GetFromJsonAsync<JsonNode>($"api/Proyecto/ListaActividades/{tarea}?pagina=1");
        Assert.Equal("Tomar medidas", (string)actividades!["resultado"]![0]!["nombre"]!);
        // Single fails unless this company's dashboard holds exactly the one project created in
        // this test.
        var tablero = await http.GetFromJsonAsync<JsonArray>("api/Proyecto/Dashboard");
        Assert.Equal(proyecto, (Guid)tablero!.Single()!["proyectoId"]!);
    }

    [Fact]
    public async Task UnaVisitaPrestaHerramientasQueQuedanPendientesHastaDevolverse()
    {
        var (http, empresa) = await ClienteAsync();
        var empleado = await EmpleadoAsync(http);
        var proyecto = await ProyectoAsync(http, empresa, empleado);
        var herramienta = await IdAsync(http.PostAsJsonAsync("api/Herramienta", new { nombre = "Taladro", codigoActivo = "T-1", categoria = "Eléctrica" }));
        // The visit id is generated here and sent in the body, so the later visit routes can use
        // it without reading the create response.
        var visita = Guid.NewGuid();
        await IdAsync(http.PostAsJsonAsync("api/Entrega", new
        {
            entregaId = visita, proyectoId = proyecto, clienteId = (Guid)(await ClienteDeLaEmpresaAsync(empresa))["clienteId"]!, empleadoId = empleado,
            nombre = "Visita 1", nombreRecibe = "Ana", fechaInicio = DateTime.Today, carrito = new { carritoId = Guid.NewGuid(), articulos = Array.Empty<object>() },
        }));
        (await http.PostAsJsonAsync($"api/Entrega/{visita}/sacar-herramientas", new { empleadoId = empleado, herramientaIds = new[] { herramienta } })).EnsureSuccessStatusCode();

        // After checkout, the list filtered to available tools must hold no entry with estado 0,
        // so the loaned tool no longer counts as available.
        Assert.Empty((await http.GetFromJsonAsync<JsonArray>("api/Herramienta?soloDisponibles=true"))!.Where(h => (int)h!["estado"]! == 0));
        // The project's installed-material view lists every tool still out on a visit of that
        // project, by name.
        var enSitio = await http.GetFromJsonAsync<JsonNode>($"api/Proyecto/{proyecto}/material-instalado");
        Assert.Equal("Taladro", (string)enSitio!["herramientasPendientes"]![0]!["nombre"]!);
        // Sin material no hay salida que aplicar al inventario.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"api/Entrega/{visita}/aplicar-salida", new { })).StatusCode);

        (await http.PostAsJsonAsync($"api/Entrega/{visita}/devolver-herramientas", new { devoluciones = new[] { new { herramientaId = herramienta, condicion = 1 } } })).EnsureSuccessStatusCode();
        // After the return the same view must show no pending tools, even though the tool came
        // back with a condition other than good.
        enSitio = await http.GetFromJsonAsync<JsonNode>($"api/Proyecto/{proyecto}/material-instalado");
        Assert.Empty(enSitio!["herramientasPendientes"]!.AsArray());
        var devuelta = await http.GetFromJsonAsync<JsonNode>($"api/Herramienta/{herramienta}");
        Assert.Equal(2, (int)devuelta!["estado"]!); // dañada: queda en reparación
    }

    [Fact]
    public async Task UnaTareaAsignadaCambiaDeEstadoProgresoYAsignadosConHistorial()
    {
        var (http, empresa) = await ClienteAsync();
        // The two employees are created one after the other, and both get the next employee
        // number.
        var (uno, otro) = (await EmpleadoAsync(http), await EmpleadoAsync(http));
        var proyecto = await ProyectoAsync(http, empresa, uno);
        // Single assumes the only stage this company has is the one ProyectoAsync created. A
        // second stage would fail the test here.
        var etapa = (Guid)(await http.GetFromJsonAsync<JsonArray>("api/Proyecto/ListaEtapas"))!.Single()!["etapaId"]!;
        var tarea = await IdAsync(http.PostAsJsonAsync("api/Proyecto/Tarea", new { nombre = "Armar", descripcion = "a", etapa = new { etapaId = etapa, nombre = "E", descripcion = "d" }, empleadosAsignados = new[] { new { empleadoId = uno } } }));

        // A status change carries a comment and returns 204 with no body, like the progress and
        // assignee updates after it.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsJsonAsync($"api/WorkItems/{tarea}/estado", new { estado = 3, comentario = "empiezo" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsJsonAsync($"api/WorkItems/{tarea}/progreso", new { progreso = 50 })).StatusCode);
        // Reasignar a quien ya la tenía, más otro empleado.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsJsonAsync($"api/WorkItems/{tarea}/asignados", new { empleadoIds = new[] { uno, otro } })).StatusCode);
        // An employee id that does not exist makes the whole reassignment fail with 400, and the
        // assignees saved earlier stay as they were.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"api/WorkItems/{tarea}/asignados", new { empleadoIds = new[] { Guid.NewGuid() } })).StatusCode);

        var detalle = await http.GetFromJsonAsync<JsonNode>($"api/WorkItems/{tarea}");
        // Re-sending an employee who was already assigned, together with a new one, still gives
        // exactly two assignees, so the duplicate is not counted twice.
        Assert.Equal(2, detalle!["asignados"]!.AsArray().Count);
        Assert.Equal(50m, (decimal)detalle["tarea"]!["progreso"]!);
        // The history only has to hold at least four entries, so extra entries written by creation
        // or assignment do not break the test.
        Assert.True(detalle["historial"]!.AsArray().Count >= 4);
        Assert.NotEqual(Guid.Empty, proyecto);
    }

    [Fact]
    public async Task UnPendienteDelTableroAvanzaDeEstado()
    {
        var (http, _) = await ClienteAsync();
        var empleado = await EmpleadoAsync(http);
        var pendiente = await IdAsync(http.PostAsJsonAsync("api/Pendiente", new { titulo = "Llamar al cliente", empleadoId = empleado }));
        // The state change names the item in the body, not in the route.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsJsonAsync("api/Pendiente/estado", new { pendienteId = pendiente, estado = 2 })).StatusCode);

        var tablero = await http.GetFromJsonAsync<JsonArray>("api/Pendiente/board");
        // The board can hold other items, so the item is picked out by its id.
        var item = tablero!.Single(x => (Guid)x!["pendienteId"]! == pendiente)!;
        Assert.Equal(2, (int)item["estado"]!);
        // Moving the item to state 2 must also stamp a completion date.
        Assert.NotNull((string?)item["fechaCompletado"]);
    }

    [Fact]
    public async Task UnEmpleadoSeDaDeAltaConTurnoYExpedienteYSeDaDeBaja()
    {
        var (http, _) = await ClienteAsync();
        // Entry, exit and tolerance are sent as full date-time strings on one fixed day.
        var turno = await IdAsync(http.PostAsJsonAsync("api/Turnos", new { nombre = "Matutino", horadeEntrada = "2026-01-01T08:00:00", horadeSalida = "2026-01-01T17:00:00", tolerancia = "2026-01-01T00:10:00" }));
        var empleado = await EmpleadoAsync(http, turno);
        // The employee number is read once, so the next employee can be compared against it.
        var numero = (int)(await http.GetFromJsonAsync<JsonNode>($"api/Persona/{empleado}"))!["empleado"]!["num_Empleado"]!;
        // The phone is read as a long because 5512345678 is larger than the int maximum of
        // 2147483647.
        Assert.Equal(5512345678, (long)(await http.GetFromJsonAsync<JsonNode>($"api/Persona/{empleado}"))!["empleado"]!["telefono"]!);
        // A second employee in the same company must get numero + 1, so numbering moves up by one
        // for each new employee from the seeded concept.
        Assert.Equal(numero + 1, (int)(await http.GetFromJsonAsync<JsonNode>($"api/Persona/{await EmpleadoAsync(http)}"))!["empleado"]!["num_Empleado"]!);

        // The document type is the last route segment. The byte array goes out as a base64 JSON
        // string, which is how System.Text.Json writes byte[].
        var acta = await http.PostAsJsonAsync($"api/Empleados/{empleado}/Documentos/0", new { fileName = "acta.pdf", contentType = "application/pdf", content = "%PDF-1.4 acta"u8.ToArray() });
        var documento = (Guid)(await acta.Content.ReadFromJsonAsync<JsonNode>())!["empleadoDocumentoId"]!;
        // Reading the content back must return exactly the uploaded bytes, compared here as text.
        Assert.Equal("%PDF-1.4 acta", await http.GetStringAsync($"api/Empleados/{empleado}/Documentos/{documento}/Contenido"));
        // Type 99 in the route is rejected with 400 even though a file name and content are given.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"api/Empleados/{empleado}/Documentos/99", new { fileName = "x.pdf", content = new byte[] { 1 } })).StatusCode);

        // The edit view's employee object is reused as the dismissal body, so every field the
        // server sent comes back unchanged apart from the reason.
        var editar = (await http.GetFromJsonAsync<JsonNode>($"api/Persona/Actualizar/{empleado}"))!["empleado"]!;
        Assert.Equal(turno, (Guid)editar["turnosId"]!);
        editar["motivosdeBaja"] = 1;
        (await http.PutAsJsonAsync("api/Persona/DarDeBaja", editar)).EnsureSuccessStatusCode();
        // A dismissed employee drops out of the employee list.
        Assert.DoesNotContain((await http.GetFromJsonAsync<JsonArray>("api/Persona"))!, x => (Guid)x!["empleadoId"]! == empleado);
    }

    [Fact]
    public async Task LaAsistenciaDevuelveLasChecadasDelRango()
    {
        // The "N" format gives 32 hex digits with no dashes, a person id that matches only this
        // test's rows.
        var persona = Guid.NewGuid().ToString("N");
        // 2 March 2026 at 14:05 UTC, as Unix milliseconds. It is used for both the UTC and the
        // local time columns.
        var hora = new DateTimeOffset(2026, 3, 2, 14, 5, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        // Attendance rows go straight into the attendance context with raw SQL.
        // ExecuteSqlInterpolatedAsync turns the interpolated values into parameters.
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<AsistenciaCarpinteriaDB>();
            // The second row is 10 × 86,400,000 ms later, which is 12 March and outside the 1–7
            // March range asked for below.
            foreach (var ms in new[] { hora, hora + 86_400_000L * 10 })
                await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO AttendanceRecordInfo (PersonID, AttendanceUTCTime, AttendanceDateTime) VALUES ({persona}, {ms}, {ms})");
        }
        // This client carries no bearer token.
        var http = servidor.CreateClient();
        var respuesta = await http.PostAsJsonAsync("api/Asistencia", new { start = new DateTime(2026, 3, 1), end = new DateTime(2026, 3, 7) });
        // The response can include rows from other tests, so only this person's rows are kept.
        var checadas = (await respuesta.Content.ReadFromJsonAsync<JsonArray>())!.Where(x => (string)x!["personID"]! == persona).ToList();
        // Exactly the in-range row must come back, with its stored timestamp unchanged.
        Assert.Equal(hora, (long)Assert.Single(checadas)!["attendanceDateTime"]!);
    }

    [Fact]
    public async Task UnPeriodoSuaSeCalculaYSePagaConLasCuotasDelRegistroPatronal()
    {
        var (http, _) = await ClienteAsync();
        var empleado = await EmpleadoAsync(http);
        var registro = await RegistroPatronalAsync(http, empleado);
        // The employee assigned in RegistroPatronalAsync must be the only affiliate of the new
        // registration.
        var afiliado = (await http.GetFromJsonAsync<JsonArray>($"api/Sua/empleados?registroPatronalId={registro}"))!.Single()!;
        // The social security number is the num_Seguro sent by EmpleadoAsync.
        Assert.Equal("12345678901", (string)afiliado["numeroSeguroSocial"]!);
        var periodo = await IdAsync(http.PostAsJsonAsync("api/Sua/periodos", new { registroPatronalId = registro, anio = 2026, mes = 3, tipo = 0 }));
        // A second period with the same registration, year, month and type is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/Sua/periodos", new { registroPatronalId = registro, anio = 2026, mes = 3, tipo = 0 })).StatusCode);
        // This payment comes before calcular and without a capture line, and it is refused. The
        // accepted payment later in the test has both.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync("api/Sua/periodos/pagar", new { periodoSuaId = periodo })).StatusCode);

        var calculo = await (await http.PostAsJsonAsync($"api/Sua/periodos/{periodo}/calcular", new { })).Content.ReadFromJsonAsync<JsonNode>();
        // March has 31 days, and the computed period must span all of them.
        Assert.Equal(31, (int)calculo!["periodo"]!["diasDelPeriodo"]!);
        Assert.Equal(empleado, (Guid)calculo["cuotas"]!.AsArray().Single()!["empleadoId"]!);
        // Only the order of the two totals is checked, not their amounts.
        Assert.True((decimal)calculo["periodo"]!["totalPatron"]! > (decimal)calculo["periodo"]!["totalObrero"]!);
        Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsJsonAsync("api/Sua/periodos/pagar", new { periodoSuaId = periodo, lineaCaptura = "LC1" })).StatusCode);
        // A paid period can no longer be deleted.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.DeleteAsync($"api/Sua/periodos/{periodo}")).StatusCode);

        var incidencia = await http.PostAsJsonAsync("api/Sua/incidencias", new { empleadoId = empleado, tipo = 3, fechaInicio = "2026-03-02", fechaFin = "2026-03-03", dias = 5 });
        Assert.Equal(HttpStatusCode.BadRequest, incidencia.StatusCode); // más días que el rango
    }

    [Fact]
    public async Task UnReciboDeNominaSePreparaSeTimbraYSeImprime()
    {
        var (http, empresa) = await ClienteAsync();
        var empleado = await EmpleadoAsync(http);
        var registro = await RegistroPatronalAsync(http, empleado);
        // The issuer data and the CSD must be stored before preparar, or it would list them as
        // missing.
        await EmisorConCsdAsync(empresa);
        // The configuration is read, completed with postal code, state key and hire date, then
        // written back whole.
        var configuracion = (await http.GetFromJsonAsync<JsonObject>($"api/Sua/nomina-timbrado/empleados/{empleado}/configuracion"))!;
        configuracion["domicilioFiscalCp"] = "06600";
        configuracion["claveEntFed"] = "CMX";
        configuracion["fechaInicioRelLaboral"] = "2026-01-05";
        (await http.PutAsJsonAsync($"api/Sua/nomina-timbrado/empleados/{empleado}/configuracion", configuracion)).EnsureSuccessStatusCode();

        // A weekly period from 2 to 8 March with 7 days paid. The missing items are serialized as
        // the assertion message, so a failure shows what blocked stamping.
        var preparacion = (await http.GetFromJsonAsync<JsonObject>($"api/Sua/nomina-timbrado/preparar?empleadoId={empleado}&registroPatronalId={registro}&inicio=2026-03-02&fin=2026-03-08&diasPagados=7&periodicidad=02&serie=N"))!;
        Assert.True((bool)preparacion["puedeTimbrar"]!, preparacion["faltantes"]!.ToJsonString());
        // Amounts are copied from the preparation. DeepClone is needed because a System.Text.Json
        // node can belong to only one parent.
        var sinConfirmar = new JsonObject
        {
            ["empleadoId"] = empleado, ["registroPatronalId"] = registro, ["inicio"] = "2026-03-02", ["fin"] = "2026-03-08", ["fechaPago"] = "2026-03-09",
            ["diasPagados"] = 7, ["periodicidadPago"] = "02", ["serie"] = "N", ["percepciones"] = preparacion["percepciones"]!.DeepClone(),
            ["deducciones"] = preparacion["deducciones"]!.DeepClone(), ["otrosPagos"] = preparacion["otrosPagos"]!.DeepClone(),
        };
        // Without confirmoImportes the stamp request is refused with 400, even though the amounts
        // come straight from the preparation.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/Sua/nomina-timbrado", sinConfirmar)).StatusCode);
        sinConfirmar["confirmoImportes"] = true;
        var timbre = await http.PostAsJsonAsync("api/Sua/nomina-timbrado", sinConfirmar);
        // The response body is the failure message, so a refusal shows the server's reason.
        Assert.True(timbre.IsSuccessStatusCode, await timbre.Content.ReadAsStringAsync());
        var resultado = (await timbre.Content.ReadFromJsonAsync<JsonNode>())!;
        Assert.True((bool)resultado["timbrado"]!);

        // The UUID of the stamped receipt keys its PDF, and the first four bytes must be the PDF
        // signature.
        var pdf = await http.GetByteArrayAsync($"api/Sua/nomina-timbrado/{resultado["uuid"]}/pdf");
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        // incluirPruebas=true is needed because this company stamps in test mode.
        var reporte = await http.GetAsync($"api/Sua/nomina-timbrado/reporte?registroPatronalId={registro}&desde=2026-03-01&hasta=2026-03-31&incluirPruebas=true");
        Assert.Equal("application/pdf", reporte.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task LaNominaFaltanteCuentaComoTimbradoElReciboDeUnaSemanaAntesDelCorte()
    {
        var (http, empresa) = await ClienteAsync();
        var empleado = await EmpleadoAsync(http);
        var registro = await RegistroPatronalAsync(http, empleado);
        using (var alcance = servidor.Services.CreateScope())
        {
            // The receipt is inserted directly, with a pay period from 2 to 8 March and a payment
            // date of 9 March, and no stamping call is made.
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.RecibosNominaTimbrados.Add(new ReciboNominaTimbrado { ReciboNominaTimbradoId = Guid.NewGuid(), InquilinoId = empresa, RegistroPatronalId = registro, EmpleadoId = empleado,
                FechaInicialPago = new DateTime(2026, 3, 2), FechaFinalPago = new DateTime(2026, 3, 8), FechaPago = new DateTime(2026, 3, 9), FechaImportacion = DateTime.Now });
            await db.SaveChangesAsync();
        }

        // A weekly query up to a 15 March cutoff covers the week that starts on 2 March.
        var consulta = (await http.GetFromJsonAsync<NominaFaltantesConsultaDTO>($"api/Sua/nomina-faltantes?registroPatronalId={registro}&periodicidad=02&corte=2026-03-15"))!;
        // The period that starts on 2 March must be the only one with that start date and must
        // count as stamped from the stored receipt alone.
        Assert.Equal("Timbrado", Assert.Single(Assert.Single(consulta.Empleados).Periodos, x => x.Inicio == new DateTime(2026, 3, 2)).Estatus);
    }

    /// <summary>
    /// Each call gets a token and a company from AdministradorAsync, and that company is the one
    /// the numbering concept is seeded for.
    /// </summary>
    private async Task<(HttpClient Http, Guid Empresa)> ClienteAsync()
    {
        var (empresa, token) = await servidor.AdministradorAsync();
        using (var alcance = servidor.Services.CreateScope())
        {
            // La numeración de empleados es un concepto que cada empresa configura.
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Numbering starts from the value "1"; without this concept the employee posts in
            // EmpleadoAsync would have no number to read.
            db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = TipoDeConcepto.NumeracionEmpleado, Valor = "1", Descripcion = "Numeración", Activo = true });
            await db.SaveChangesAsync();
        }
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (http, empresa);
    }

    /// <summary>
    /// Takes the post before it is awaited, so callers can wrap http.PostAsJsonAsync(...) directly.
    /// Any non-success status fails the test with the response body.
    /// </summary>
    private static async Task<Guid> IdAsync(Task<HttpResponseMessage> peticion)
    {
        var respuesta = await peticion;
        Assert.True(respuesta.IsSuccessStatusCode, await respuesta.Content.ReadAsStringAsync());
        return await respuesta.Content.ReadFromJsonAsync<Guid>();
    }

    /// <summary>
    /// Every call sends the same personal, IMSS and post data, so employees created in one company
    /// differ only by id and number. The shift is left empty unless one is given.
    /// </summary>
    private static Task<Guid> EmpleadoAsync(HttpClient http, Guid? turno = null) => IdAsync(http.PostAsJsonAsync("api/Persona", new
    {
        nombre = "Juan", ap_Paterno = "Pérez", email = "juan@pruebas.test", celular = "5512345678", telefono = 5512345678, turnosId = turno,
        datosImss = new { salario_Diario = 300m, salario_Deseado = 4000m, curp = "PEPJ800101HDFRRN09", rfc = "PEPJ800101AB1", num_Seguro = "12345678901" },
        empleadoPuestos = new[] { new { tipoDePuesto = 1 } },
    }));

    /// <summary>A client of the company, as the clients page leaves it (its own job).</summary>
    private async Task<JsonObject> ClienteDeLaEmpresaAsync(Guid empresa)
    {
        // The client is written through the context, not the API, under the given company id.
        var cliente = new Cliente { ClienteId = Guid.NewGuid(), InquilinoId = empresa, Nombre = "Cliente de obra", Rfc = "XAXX010101000", Activo = true };
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        db.Add(cliente);
        await db.SaveChangesAsync();
        // Only id, name and RFC are returned, which is the client shape the project endpoint is
        // sent.
        return new JsonObject { ["clienteId"] = cliente.ClienteId, ["nombre"] = cliente.Nombre, ["rfc"] = cliente.Rfc };
    }

    /// <summary>
    /// The stage has an employee but no hours, and the project has no dates; each step feeds its id
    /// into the next.
    /// </summary>
    private async Task<Guid> ProyectoAsync(HttpClient http, Guid empresa, Guid empleado)
    {
        var etapa = await IdAsync(http.PostAsJsonAsync("api/Proyecto/Etapa", new { nombre = "Instalación", descripcion = "i", empleado = new { empleadoId = empleado } }));
        var plantilla = await IdAsync(http.PostAsJsonAsync("api/Proyecto/CrearPlantillas", new { nombre = "Obra", plantillaEtapas = new[] { new { etapaId = etapa } } }));
        return await IdAsync(http.PostAsJsonAsync("api/Proyecto/CrearProyecto", new
        {
            nombre = "Obra", descripcion = "o", empleado = new { empleadoId = empleado }, cliente = await ClienteDeLaEmpresaAsync(empresa),
            plantillaProyecto = new { plantillaProyectoId = plantilla },
        }));
    }

    private static async Task<Guid> RegistroPatronalAsync(HttpClient http, Guid empleado)
    {
        // Random.Next leaves out its upper bound, so the suffix is an 8-digit number from 10000000
        // to 99999998, giving separate registrations across tests.
        var registro = await IdAsync(http.PostAsJsonAsync("api/Sua/registros-patronales", new { registro = "Y54" + Random.Shared.Next(10_000_000, 99_999_999), razonSocial = "Empresa de pruebas", claseRiesgo = 1, primaRiesgoTrabajo = 0.54355m, activo = true }));
        (await http.PostAsJsonAsync("api/Sua/empleados/asignar", new { empleadoId = empleado, registroPatronalId = registro, salarioDiarioIntegrado = 315.5m })).EnsureSuccessStatusCode();
        // The employee is already assigned to the registration, with the integrated daily wage,
        // when this id comes back.
        return registro;
    }

    /// <summary>Stamping in test mode, the issuer's data and a CSD (certificate and password-protected key) as the company configures them.</summary>
    private async Task EmisorConCsdAsync(Guid empresa)
    {
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The DIR concept holds the same string that is later used as the password for the
        // exported private key.
        foreach (var (tipo, valor) in new[] { (TipoDeConcepto.DIR, "12345678a"), (TipoDeConcepto.LugarExpedicion, "06600"), (TipoDeConcepto.RFC_EMISOR, "EKU9003173C9"), (TipoDeConcepto.NOMBRE_EMISOR, "ESCUELA KEMPER URGATE"), (TipoDeConcepto.REGIMEN_EMISOR, "601") })
            db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = tipo, Valor = valor, Descripcion = tipo.ToString(), Activo = true });
        (await db.Inquilinos.SingleAsync(x => x.InquilinoId == empresa)).TimbradoCfdiPruebas = true; // the PAC's test account
        // The concepts and the test-mode flag are saved before the certificate files are stored.
        await db.SaveChangesAsync();
        // A 2048-bit RSA key pair. It is disposed at the end of the method, after both files are
        // saved.
        using var llave = RSA.Create(2048);
        // The self-signed certificate is valid from a day ago to a year ahead, so it is already
        // valid when it is used.
        var certificado = new CertificateRequest("CN=ESCUELA KEMPER URGATE", llave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var activos = alcance.ServiceProvider.GetRequiredService<IInquilinoAssetStore>();
        // The certificate is stored as raw DER bytes.
        await activos.SaveAsync(empresa, TipoActivo.CertificadoCsd, "csd.cer", "application/octet-stream", certificado.RawData);
        // The private key is stored as encrypted PKCS#8, using AES-256-CBC with SHA-256 and 1000
        // iterations to derive the key from the password.
        await activos.SaveAsync(empresa, TipoActivo.LlavePrivadaCsd, "csd.key", "application/octet-stream",
            llave.ExportEncryptedPkcs8PrivateKey("12345678a", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));
    }
}
