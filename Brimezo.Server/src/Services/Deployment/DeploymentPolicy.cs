/*
 * Reads the flags that decide whether a deployment is managed and whether startup initialization
 * and background jobs run. Unmanaged deployments get both enabled by default and skip validation.
 * A managed deployment must name a known environment and supply every connection and secret. It
 * must also keep schema creation out of startup, and on beta it must keep background workers off.
 */
using Microsoft.Extensions.Configuration;

namespace Brimezo.Server.Services.Deployment;

/// <summary>
/// La inicializacion y los trabajos de fondo desactivados no son una garantia de
/// seguridad por si sola: un entorno gestionado debe declarar su plan explicito.
/// </summary>
public static class DeploymentPolicy
{
    public static bool Managed(IConfiguration configuration) =>
        configuration.GetValue<bool>("Deployment:Managed");

    /// <summary>
    /// The default is the opposite of Managed: an unset value means on for unmanaged hosts and off
    /// for managed ones, while an explicit value always wins.
    /// </summary>
    public static bool Initialize(IConfiguration configuration) =>
        configuration.GetValue("Deployment:RunStartupInitialization", !Managed(configuration));

    public static bool RunJobs(IConfiguration configuration) =>
        configuration.GetValue("Deployment:RunBackgroundJobs", !Managed(configuration));

    public static void Validate(IConfiguration configuration)
    {
        if (!Managed(configuration)) return;
        var environment = configuration["Deployment:Environment"];
        if (environment is not ("dev" or "beta" or "prod"))
            throw new InvalidOperationException(
                "Deployment environment must be dev, beta, or prod.");
        // Because of that default, this only throws when a managed configuration explicitly sets
        // RunStartupInitialization to true.
        if (Initialize(configuration))
            throw new InvalidOperationException("Managed deployments cannot initialize databases at startup.");
        // Keys are read as written, so connection string entries and plain environment variable
        // names get the same blank-or-whitespace test.
        string[] required = [
            "ConnectionStrings:SqlConnection",
            "ConnectionStrings:AsistenciaCarpinteriaDB",
            "ConnectionStrings:Hangfire",
            "BRIMEZO_MONGODB_CONNECTION_STRING",
            "BRIMEZO_MONGODB_DATABASE",
            "jwt:key"
        ];
        foreach (var key in required)
            if (string.IsNullOrWhiteSpace(configuration[key]))
                throw new InvalidOperationException($"Managed deployment requires {key}.");
        if (configuration.GetValue("Hangfire:PrepareSchemaIfNecessary", false) ||
            configuration.GetValue("Serilog:AutoCreateSqlTable", false))
            throw new InvalidOperationException("Database schema provisioning must be performed outside application startup.");
        // Example: beta with RunBackgroundJobs unset gives RunJobs false and passes, while setting
        // it to true throws; dev and prod may run jobs.
        if (environment == "beta" && RunJobs(configuration))
            throw new InvalidOperationException("Beta background workers must remain disabled.");
    }
}
