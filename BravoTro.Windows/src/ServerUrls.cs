/*
 * Validates server and restaurant addresses and turns exceptions into user-facing text.
 * ParseOrigin reduces a server address to its HTTPS scheme and authority. Restaurant accepts an
 * HTTPS address with a path and query. Api builds request URLs that cannot leave an origin.
 * FriendlyError maps exception types to short messages in Spanish.
 */
namespace BravoTro.Windows;

using System.Security.Cryptography;

internal static class ServerAddress
{
    public const string DefaultServer = "https://dev.server.example";

    public static Uri ParseOrigin(string? value)
    {
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException("El servidor de Brimezo debe ser una dirección HTTPS, sin ruta, usuario ni parámetros.");
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }

    public static Uri Restaurant(string? value)
    {
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException("La dirección del restaurante debe usar HTTPS y no incluir credenciales.");
        // Unlike ParseOrigin, a path and query are kept.
        return uri;
    }

    public static Uri Api(Uri origin, string relative)
    {
        // The prefix and ".." check runs before the path is resolved against the origin.
        if (!relative.StartsWith("api/bravotro/", StringComparison.Ordinal) || relative.Contains("..", StringComparison.Ordinal))
            throw new InvalidOperationException("Ruta de BravoTro no permitida.");
        var uri = new Uri(origin, relative);
        // After resolution the scheme and authority are compared again, so an absolute or
        // scheme-relative path cannot leave the origin.
        if (uri.Scheme != origin.Scheme || uri.Authority != origin.Authority)
            throw new InvalidOperationException("No se enviarán credenciales a otro servidor.");
        return uri;
    }
}

internal static class FriendlyError
{
    /// <summary>
    /// Order matters: TaskCanceledException derives from OperationCanceledException, so timeouts
    /// land in the first arm; other messages longer than 800 characters are replaced with generic
    /// text.
    /// </summary>
    public static string Describe(Exception error) => error switch
    {
        OperationCanceledException => "La operación se canceló o el servidor tardó demasiado. Puedes volver a intentarlo.",
        HttpRequestException => "No se pudo conectar con Brimezo. Revisa internet y la dirección del servidor. El restaurante instalado puede seguir funcionando en la red local.",
        CryptographicException => "No se pudo verificar la configuración o leer la vinculación protegida de este usuario de Windows. Conservamos los archivos existentes.",
        UnauthorizedAccessException => "Windows no permitió acceder a los archivos. Revisa los permisos de esta sesión.",
        _ => error.Message.Length <= 800 ? error.Message : "La operación no se completó. Revisa la configuración e inténtalo de nuevo."
    };
}
