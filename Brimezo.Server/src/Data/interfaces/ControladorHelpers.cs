using System.Security.Claims;

namespace Brimezo.Server.Data.interfaces;

/// <summary>Datos de la sesión que vienen en el token (JWT) del usuario.</summary>
public static class ControladorHelpers
{
    /// <summary>
    /// Empresa (claim InquilinoId) y usuario (NameIdentifier) del token; null si falta alguno o
    /// la empresa no es un Guid válido.
    /// </summary>
    public static (Guid Inquilino, string Usuario)? ObtenerUsuarioActual(HttpContext httpContext)
    {
        var usuario = httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrEmpty(usuario)
            || !Guid.TryParse(httpContext.User.FindFirstValue("InquilinoId"), out var inquilino)
            || inquilino == Guid.Empty)
            return null;
        return (inquilino, usuario);
    }
}
