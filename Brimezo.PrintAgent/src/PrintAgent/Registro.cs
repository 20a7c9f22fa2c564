using System;
using System.IO;

namespace Brimezo.PrintAgent;

/// <summary>
/// Appends timestamped, level-tagged lines to agente.log in the settings folder and keeps one
/// rotated copy once the file passes 2 MiB. A single lock serializes writers within the process,
/// and I/O or access failures are swallowed.
/// </summary>
internal static class Registro
{
    private static readonly object Candado = new();
    private const long TamanoMaximo = 2 * 1024 * 1024;

    public static string Archivo => Path.Combine(Configuracion.Carpeta, "agente.log");

    public static void Info(string mensaje) => Escribir("INFO", mensaje);

    /// <summary>
    /// Only the exception's type name and message are written, not its stack trace.
    /// </summary>
    public static void Error(string mensaje, Exception ex = null) =>
        Escribir("ERROR", ex is null ? mensaje : $"{mensaje} — {ex.GetType().Name}: {ex.Message}");

    private static void Escribir(string nivel, string mensaje)
    {
        try
        {
            lock (Candado)
            {
                Directory.CreateDirectory(Configuracion.Carpeta);
                var fi = new FileInfo(Archivo);
                // Once the log passes 2,097,152 bytes, it replaces agente.old.log, so only one
                // older file is ever kept.
                if (fi.Exists && fi.Length > TamanoMaximo)
                    File.Move(Archivo, Path.Combine(Configuracion.Carpeta, "agente.old.log"), overwrite: true);
                File.AppendAllText(Archivo, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{nivel}] {mensaje}{Environment.NewLine}");
            }
        }
        catch (IOException) { } // un log que falla no debe derribar la aplicación
        catch (UnauthorizedAccessException) { }
    }
}
