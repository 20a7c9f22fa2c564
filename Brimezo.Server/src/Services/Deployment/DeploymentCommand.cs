/*
 * Runs one deployment command, chosen by exact string match, and turns the outcome into a process
 * exit code. The code is 0 on success, 1 for a failed probe or any exception, and 2 for an
 * unrecognised command or a local check that does not apply. The probe only makes an HTTP call.
 * Every other command first builds configuration from appsettings.json and environment variables.
 * All commands except the manifest must then pass both policy validations and be running in a
 * managed deployment before any database or storage work starts.
 */
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Restaurante;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Brimezo.Server.Services.Deployment;

/// <summary>
/// Comandos explicitos ejecutados por Actions/operador sin inicializar el host web.
/// </summary>
public static class DeploymentCommand
{
    public static async Task<int> RunAsync(string command)
    {
        try
        {
            // The probe returns before any configuration is read, so it works even when the
            // settings would fail validation; any non-success readiness status gives exit code 1.
            if (command == "--deployment-probe")
            {
                // Sonda interna por loopback directo que ejercita la web sin
                // exponer un endpoint sintetico en produccion.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // The header marks the plain-HTTP loopback request as if it had originally arrived
                // over HTTPS.
                http.DefaultRequestHeaders.Add("X-Forwarded-Proto", "https");
                var response = await http.GetAsync("http://127.0.0.1:8080/readyz");
                return response.IsSuccessStatusCode ? 0 : 1;
            }

            // Environment variables are added last, so they override values from appsettings.json,
            // and a missing JSON file is tolerated.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();
            // The manifest only reads migration names, so it skips validation and may run with an
            // incomplete configuration.
            if (command != "--deployment-manifest")
            {
                DeploymentPolicy.Validate(configuration);
                LocalRestaurantPolicy.Validate(configuration);
                if (!DeploymentPolicy.Managed(configuration))
                    throw new InvalidOperationException("Explicit migration requires a managed deployment.");
            }
            if (command == "--deployment-local-validate")
            {
                // Exit code 2 tells the caller the local pilot is not enabled, as distinct from a
                // failure.
                if (!configuration.GetValue<bool>("Restaurante:Local")) return 2;
                Console.WriteLine("Local restaurant pilot configuration validated; no database connection was opened.");
                return 0;
            }
            if (command == "--deployment-local-storage-check")
            {
                await LocalRestaurantStorageGuard.RequireEmptyMongoAsync(configuration);
                Console.WriteLine("Local MongoDB target is empty. No data was changed.");
                return 0;
            }
            // The fallback string only serves the manifest path; every other path reaching here
            // has already passed managed validation, which requires
            // ConnectionStrings:SqlConnection.
            var connectionString = configuration.GetConnectionString("SqlConnection")
                ?? "Server=127.0.0.1;Database=Manifest;Integrated Security=True";
            var options = new DbContextOptionsBuilder<ApplicationDbContext>()
                .UseSqlServer(connectionString)
                .Options;
            using var db = new ApplicationDbContext(options, configuration: configuration);

            if (command == "--deployment-manifest")
            {
                // GetMigrations lists the migrations compiled into the assembly, so this JSON
                // array is produced without contacting the server.
                Console.WriteLine(JsonSerializer.Serialize(
                    db.Database.GetMigrations().ToArray()));
                return 0;
            }
            if (command == "--deployment-local-bootstrap")
            {
                // Bootstrap refuses a schema with pending migrations and then requires the MongoDB
                // target to be empty before it creates any data.
                var pending = await db.Database.GetPendingMigrationsAsync();
                if (pending.Any()) throw new InvalidOperationException("Apply the reviewed schema before bootstrap.");
                await LocalRestaurantStorageGuard.RequireEmptyMongoAsync(configuration);
                await LocalRestaurantBootstrap.RunAsync(db, configuration);
                Console.WriteLine("Local company and administrator created. No outbound providers were called.");
                return 0;
            }
            if (command is not "--deployment-migrate")
                return 2;

            // El workflow mantiene una misma conexion y tambien bloquea
            // migraciones concurrentes entre instancias.
            await db.Database.OpenConnectionAsync();
            // A session-owned app lock lasts until this connection closes, which is why the
            // connection is opened explicitly beforehand. The zero timeout makes a second instance
            // fail at once, and THROW turns a negative result into an exception handled below.
            await db.Database.ExecuteSqlRawAsync("""
                DECLARE @result int;
                EXEC @result = sp_getapplock @Resource = 'Brimezo:deployment:migrations',
                    @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 0;
                IF @result < 0 THROW 51000, 'Another Brimezo migration is running.', 1;
                """);
            // Migration runs on the connection opened above, so the lock is still held throughout.
            await db.Database.MigrateAsync();
            Console.WriteLine("Application database migrations completed.");
            return 0;
        }
        catch (Exception)
        {
            // Exception details are not written out; every failure collapses to the same message
            // and exit code 1.
            Console.Error.WriteLine("Deployment command failed. Inspect restricted server diagnostics; no credentials were logged.");
            return 1;
        }
    }
}
