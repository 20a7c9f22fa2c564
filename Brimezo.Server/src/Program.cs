/*
 * Starts the server. When exactly one argument is given and it begins with --deployment-
 * (case-sensitive), DeploymentCommand handles it and its result becomes the exit code. Any other
 * arguments build and run the web host configured by Startup.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Brimezo.Server.Services.Deployment;

namespace Brimezo.Server
{
    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Los verbos --deployment-* corren sin levantar el host web (ver DeploymentCommand).
            if (args.Length == 1 && args[0].StartsWith("--deployment-", StringComparison.Ordinal))
                return await DeploymentCommand.RunAsync(args[0]);

            await CreateHostBuilder(args).Build().RunAsync();
            // Reached only after the host has stopped.
            return 0;
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());
    }
}
