/*
 * Drives the print-agent pairing and job routes end to end against the shared test server with two
 * clients: an agent client, anonymous until paired and then identified by the agent id and token
 * headers, and an administrator client holding a bearer token. The order is required: the agent
 * starts pairing and claims while pending, the administrator binds with the code, the next claim
 * returns the binding, and only then does the agent report printers, take a queued job, download
 * it and report the result. Deleting the agent afterwards makes the same credentials fail. Leer
 * reads every response and fails with the body text on any error status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Impresion;
using Brimezo.Tests.Server;

namespace Brimezo.Tests.PrintAgent;

/// <summary>The routes the print agent (ClienteServidor) calls, driven as the agent and the /impresoras page call them.</summary>
[Collection(ServidorCollection.Nombre)]
public class RutasAgenteImpresionTests(ServidorFixture servidor)
{
    [Fact]
    public async Task UnAgenteVinculadoTomaImprimeYReportaUnTrabajoYRevocadoQuedaFuera()
    {
        var agente = servidor.CreateClient();
        var inicio = await Leer<InicioVinculacionResponse>(await agente.PostAsJsonAsync("api/print-agent/pairing/start",
            new InicioVinculacionRequest { Equipo = "CAJA-1", Version = "1.0.0" }));
        // The same request id and probe key are reused for every claim, so each claim polls one
        // pairing request.
        var reclamo = new ReclamoVinculacionRequest { SolicitudId = inicio.SolicitudId, ClaveSondeo = inicio.ClaveSondeo };
        // Before an administrator binds, the claim reports Pendiente and carries no agent or
        // tenant.
        Assert.Equal(EstadoVinculacion.Pendiente, (await Reclamar(agente, reclamo)).Estado);

        var (empresa, token) = await servidor.AdministradorAsync();
        var admin = servidor.CreateClient();
        admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The code is sent in lowercase and Leer requires success, so binding must match the code
        // without regard to case.
        var agenteId = await Leer<Guid>(await admin.PostAsJsonAsync("api/impresion/agentes/vincular",
            new VincularAgenteInput { Codigo = inicio.Codigo!.ToLowerInvariant(), Nombre = "Caja 1" }));

        var vinculado = await Reclamar(agente, reclamo);
        // A single tuple comparison checks the state, the agent id and the tenant of the binding
        // together.
        Assert.Equal((EstadoVinculacion.Vinculado, agenteId, empresa), (vinculado.Estado, vinculado.AgenteId!.Value, vinculado.InquilinoId!.Value));
        // Added to DefaultRequestHeaders, so every later agent call carries the agent id and
        // token.
        agente.DefaultRequestHeaders.Add(ProtocoloAgenteImpresion.HeaderAgente, agenteId.ToString());
        agente.DefaultRequestHeaders.Add(ProtocoloAgenteImpresion.HeaderToken, vinculado.Token);
        Assert.Equal(HttpStatusCode.NoContent, (await agente.PostAsJsonAsync("api/print-agent/printers",
            new ReporteImpresorasRequest { Impresoras = [new ImpresoraLocalDTO { Nombre = "PDF", Predeterminada = true }] })).StatusCode);

        // The test print queues one job for the reported PDF printer and returns its id.
        var trabajo = await Leer<Guid>(await admin.PostAsJsonAsync("api/impresion/prueba", new PruebaImpresionInput { AgenteId = agenteId, Impresora = "PDF" }));
        var tomados = await Leer<TrabajoAgenteDTO[]>(await agente.PostAsync("api/print-agent/jobs/take", null));
        // Exactly one job is taken, and it is the one just queued.
        Assert.Equal(trabajo, Assert.Single(tomados).Id);
        var pdf = await agente.GetByteArrayAsync($"api/print-agent/jobs/{trabajo}/content");
        // The first four bytes of any PDF file are %PDF.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.Equal(HttpStatusCode.NoContent, (await agente.PostAsJsonAsync($"api/print-agent/jobs/{trabajo}/result", new ResultadoTrabajoRequest { Exito = true })).StatusCode);
        var lista = await Leer<List<TrabajoImpresionDTO>>(await admin.GetAsync($"api/impresion/trabajos?agenteId={agenteId}"));
        Assert.Equal(EstadoTrabajoImpresion.Impreso, Assert.Single(lista).Estado);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"api/impresion/agentes/{agenteId}")).StatusCode);
        // After deletion, the same headers that worked before are answered with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agente.PostAsync("api/print-agent/jobs/take", null)).StatusCode);
    }

    private static async Task<ReclamoVinculacionResponse> Reclamar(HttpClient http, ReclamoVinculacionRequest reclamo) =>
        await Leer<ReclamoVinculacionResponse>(await http.PostAsJsonAsync("api/print-agent/pairing/claim", reclamo));

    /// <summary>
    /// Checks success first so a failing call shows the server's response body, then deserializes
    /// it.
    /// </summary>
    private static async Task<T> Leer<T>(HttpResponseMessage respuesta)
    {
        Assert.True(respuesta.IsSuccessStatusCode, await respuesta.Content.ReadAsStringAsync());
        return (await respuesta.Content.ReadFromJsonAsync<T>())!;
    }
}
