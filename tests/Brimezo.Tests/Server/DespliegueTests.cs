/*
 * Runs the deployment commands end to end against a fresh database, with their settings passed in
 * as process environment variables. The migrate command builds the schema, and the local bootstrap
 * creates the owner account and its company. The bootstrap is run twice: the first password it is
 * given makes it fail with exit code 1, and it only succeeds once that variable is changed. The
 * test then reads the owner back straight from the database. Whatever the outcome, it restores the
 * variables and drops the database.
 */
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Deployment;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Brimezo.Tests.Server;

/// <summary>
/// The deployment commands as an operator runs them: settings from appsettings.json and the process's environment
/// variables. In the Servidor collection, so that no server test runs while the variables are set.
/// </summary>
[Collection(ServidorCollection.Nombre)]
public class DespliegueTests
{
    [Fact]
    public async Task Migrar_y_sembrar_el_piloto_local_en_una_base_nueva()
    {
        // The database name is unique per run (a prefix plus 12 hex characters of a new Guid), so
        // runs never share a schema; empresa is a Guid string that is parsed back at the final
        // assertion to check the company id.
        string nombre = "brimezo_despliegue_" + Guid.NewGuid().ToString("N")[..12], empresa = Guid.NewGuid().ToString();
        string conexion = $"Server=127.0.0.1,5432;Database={nombre};User Id=postgres;TrustServerCertificate=True";
        var variables = new Dictionary<string, string>
        {
            ["Deployment__Managed"] = "true",
            ["Deployment__RunStartupInitialization"] = "false",
            ["Hangfire__PrepareSchemaIfNecessary"] = "false",
            ["Serilog__AutoCreateSqlTable"] = "false",
            ["ConnectionStrings__SqlConnection"] = conexion,
            ["BRIMEZO_MONGODB_CONNECTION_STRING"] = "mongodb://127.0.0.1:27017/?directConnection=true",
            ["BRIMEZO_MONGODB_DATABASE"] = "Brimezo_" + nombre,
            ["Restaurante__Local"] = "true",
            ["Restaurante__BootstrapEmail"] = "duena@despliegue.test",
            ["Restaurante__BootstrapPassword"] = "Corta.1a",
            ["Restaurante__BootstrapTenantId"] = empresa,
            ["Restaurante__BootstrapTenantName"] = "Cocina de despliegue",
        };
        // Captures each variable's prior value, null where it was unset, so the finally block can
        // put the process back as it was; setting a variable to null removes it.
        var antes = variables.Keys.ToDictionary(x => x, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var (clave, valor) in variables) Environment.SetEnvironmentVariable(clave, valor);
            Assert.Equal(0, await DeploymentCommand.RunAsync("--deployment-migrate"));
            // Exit code 1 is the bootstrap refusing the first password; the call that follows
            // differs only in that one variable.
            Assert.Equal(1, await DeploymentCommand.RunAsync("--deployment-local-bootstrap"));
            Environment.SetEnvironmentVariable("Restaurante__BootstrapPassword", "Duena.Clave.2026");
            Assert.Equal(0, await DeploymentCommand.RunAsync("--deployment-local-bootstrap"));

            // A separate context on the new database, so the check reads what the commands
            // committed rather than anything they held in memory.
            using var db = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>().UseSqlServer(conexion).Options);
            var duena = await db.Users.Include(x => x.Inquilino).SingleAsync(x => x.Email == "duena@despliegue.test");
            Assert.Equal((Guid.Parse(empresa), "Cocina de despliegue"), (duena.Inquilino.InquilinoId, duena.Inquilino.TituloEmpresa));
        }
        finally
        {
            // Restores the variables first, so later tests in the collection see the process as it
            // was even if the drop below throws.
            foreach (var (clave, valor) in antes) Environment.SetEnvironmentVariable(clave, valor);
            using var postgres = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Database=postgres");
            await postgres.OpenAsync();
            // Runs even when an assertion failed; WITH (FORCE) closes connections still open on
            // the database so the drop is not blocked by them.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{nombre}\" WITH (FORCE)", postgres).ExecuteNonQueryAsync();
        }
    }
}
