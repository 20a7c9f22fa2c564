using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Brimezo.Server.Helpers;

/// <summary>
/// Rutas guardadas desde Windows (<c>E:\carpeta</c>) fallan en Linux; aquí se convierten a
/// <c>/carpeta</c> antes de <c>File.Exists</c>, <c>SendAsync</c>, etc.
/// </summary>
public static class PathHelper
{
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return value;
        }

        Match match = Regex.Match(value, @"^[A-Za-z]:[\\/](.*)$");

        if (!match.Success)
        {
            return value;
        }

        return "/" + match.Groups[1].Value.Replace('\\', '/');
    }
}
