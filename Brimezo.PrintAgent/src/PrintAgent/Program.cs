/*
 * Starts the agent by checking the command-line server, tenant and certificate-pin arguments
 * against the saved configuration. It then allows only one running instance per session, saves the
 * accepted values and runs the tray application until it exits. Arguments are checked before the
 * single-instance mutex, so a bad value is reported even when an agent is already open, and
 * nothing is saved until the mutex is won. Exit code 0 means a normal end or an already running
 * instance that needs no change, 2 a malformed argument, and 3 a conflict with the saved pairing
 * or stored trust.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BravoTro.Core;
using Brimezo.PrintAgent.UI;

namespace Brimezo.PrintAgent;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // CatchException routes UI-thread exceptions to the ThreadException handler below, where
        // they are logged instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Registro.Error("Excepción no controlada en la UI.", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Registro.Error("Excepción no controlada.", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Registro.Error("Tarea con excepción no observada.", e.Exception);
            // Marking the exception observed keeps the runtime from treating the faulted task as
            // unhandled.
            e.SetObserved();
        };

        var config = Configuracion.Cargar();
        var servidorSolicitado = Argumento(args, "--servidor");
        // A --servidor value that normalizes to null is rejected here rather than silently
        // ignored.
        var servidor = servidorSolicitado is null ? null : Configuracion.NormalizarServidor(servidorSolicitado);
        if (servidorSolicitado is not null && servidor is null)
        {
            MessageBox.Show("Servidor inválido.", "Agente de impresión Brimezo");
            return 2;
        }
        var inquilinoArg = Argumento(args, "--inquilino");
        var expectedTenant = config.InquilinoEsperado;
        if (inquilinoArg is not null)
        {
            // The empty GUID is refused because BindingGuard.AcceptClaim could never match it
            // against a claimed tenant.
            if (!Guid.TryParse(inquilinoArg, out var parsedTenant) || parsedTenant == Guid.Empty)
            {
                MessageBox.Show("Empresa inválida.", "Agente de impresión Brimezo");
                return 2;
            }
            expectedTenant = parsedTenant;
        }
        // This check runs before any argument is saved, so a paired agent cannot be moved to
        // another server or tenant from the command line.
        var conflictoIdentidad = BindingGuard.ValidateExisting(
            config.Vinculado, config.Servidor, config.InquilinoId, servidor, expectedTenant);
        if (conflictoIdentidad is not null)
        {
            MessageBox.Show(conflictoIdentidad, "Agente de impresión Brimezo",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 3;
        }
        var confianzaSolicitada = Argumento(args, "--certificado-sha256");
        var confianzaExpiraSolicitada = Argumento(args, "--certificado-expira");
        ConfianzaServidor requestedTrust = null, currentTrust = null;
        // An unreadable stored trust is tolerated only when both pin arguments are present,
        // because it is about to be replaced; currentTrust then stays null.
        try { requestedTrust = currentTrust = config.Confianza; }
        catch when (confianzaSolicitada is not null && confianzaExpiraSolicitada is not null) { }
        catch
        {
            MessageBox.Show("La confianza HTTPS guardada no es válida. Abra el agente desde BravoTro para repararla.",
                "Agente de impresión Brimezo");
            return 3;
        }
        if (confianzaSolicitada is not null || confianzaExpiraSolicitada is not null)
        {
            // For example, a 64-character hex hash whose expiry is already past fails the last
            // test and exits with code 2, as does any pin for a non-HTTPS server.
            if (servidor is null || !servidor.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || confianzaSolicitada?.Length != 64
                || !confianzaSolicitada.All(Uri.IsHexDigit)
                || !DateTimeOffset.TryParse(confianzaExpiraSolicitada,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var trustExpiry)
                || trustExpiry <= DateTimeOffset.UtcNow)
            {
                MessageBox.Show("La confianza HTTPS del restaurante no es válida o venció. Actualice BravoTro.",
                    "Agente de impresión Brimezo");
                return 2;
            }
            // Uppercasing gives a hash passed in either letter case one stored form, so the record
            // comparison below does not depend on case.
            requestedTrust = new ConfianzaServidor(servidor, confianzaSolicitada.ToUpperInvariant(), trustExpiry);
        }
        else if (!config.Vinculado && servidor is not null && servidor != config.Servidor)
        {
            requestedTrust = null;
        }
        // A session-local named mutex; esLaUnica is false when another instance already owns it.
        using var instancia = new Mutex(true, "Local\\GalriRo", out var esLaUnica);
        if (!esLaUnica)
        {
            // A second instance cannot change the tenant or server of the one already running,
            // because only the owning instance saves configuration.
            if (!config.Vinculado && (expectedTenant != config.InquilinoEsperado
                || (servidor is not null && servidor != config.Servidor)))
            {
                MessageBox.Show("Cierre el agente que ya está abierto antes de cambiar la empresa o servidor.",
                    "Agente de impresión Brimezo");
                return 3;
            }
            // Record equality compares server, hash and expiry by value, so an identical pin
            // counts as no change.
            if (requestedTrust != currentTrust)
            {
                MessageBox.Show("Cierre el agente y ábralo desde BravoTro para actualizar su confianza HTTPS.",
                    "Agente de impresión Brimezo");
                return 3;
            }
            return 0;
        }
        // Only the instance that owns the mutex gets here; an already paired agent keeps its saved
        // server.
        config.Confianza = requestedTrust;
        if (servidor is not null && !config.Vinculado)
            config.Servidor = servidor;
        config.InquilinoEsperado = expectedTenant;
        if (args.Contains("--no-configurar-inicio"))
            config.PrimeraEjecucionHecha = true;
        config.Guardar();

        Registro.Info($"Inicio v{VersionAgente.Actual} en {Environment.MachineName} " +
                      $"(usuario {Environment.UserName}), servidor {config.Servidor}.");
        Application.Run(new AplicacionBandeja(config, args.Contains("--segundo-plano")));
        Registro.Info("Agente detenido.");
        return 0;
    }

    /// <summary>
    /// Returns the value after the flag, or null when the flag is absent or is the last argument;
    /// for ["--inquilino", "x"] it returns "x".
    /// </summary>
    private static string Argumento(string[] args, string nombre)
    {
        var i = Array.IndexOf(args, nombre);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
