using Microsoft.Extensions.Configuration;

namespace Brimezo.Server.Services.Restaurante;

/// <summary>
/// Reglas del piloto de restaurante local (<c>Restaurante:Local</c>). Fuera de ese modo no valida
/// nada; dentro de él, el API de restaurante debe estar habilitado, porque sin
/// <c>Restaurante:Habilitado</c> todo el API responde 404.
/// </summary>
public static class LocalRestaurantPolicy
{
    public static void Validate(IConfiguration configuration)
    {
        if (!configuration.GetValue<bool>("Restaurante:Local")) return;
        if (!configuration.GetValue<bool>("Restaurante:Habilitado"))
            throw new InvalidOperationException("The local restaurant pilot requires Restaurante:Habilitado.");
    }
}
