/*
 * Starts the shared test server and checks that its readiness endpoint answers with the plain body
 * Ready.
 */
namespace Brimezo.Tests.Server;

[Collection(ServidorCollection.Nombre)]
public class ArranqueTests(ServidorFixture servidor)
{
    [Fact]
    public async Task ElServidorArrancaConSuEsquemaYReadyzContestaReady()
    {
        var respuesta = await servidor.CreateClient().GetAsync("/readyz");
        Assert.Equal("Ready", await respuesta.Content.ReadAsStringAsync());
    }
}
