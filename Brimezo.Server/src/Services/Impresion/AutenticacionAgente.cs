using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Impresion;
using Brimezo.Shared.Models.Impresion;

namespace Brimezo.Server.Services.Impresion;

/// <summary>
/// Identifica al agente de impresión por los encabezados que manda en cada petición REST y en el
/// handshake del hub: <see cref="ProtocoloAgenteImpresion.HeaderAgente"/> (su id) y
/// <see cref="ProtocoloAgenteImpresion.HeaderToken"/> (el token que recibió al vincularse).
/// </summary>
public static class AutenticacionAgente
{
    /// <summary>
    /// Devuelve el agente activo (con seguimiento, para que el llamador pueda guardar cambios)
    /// cuyo token coincide con la huella guardada, o null.
    /// </summary>
    public static async Task<AgenteImpresion?> ValidarAsync(ApplicationDbContext db, HttpRequest request)
    {
        if (!Guid.TryParse(request.Headers[ProtocoloAgenteImpresion.HeaderAgente].ToString(), out Guid agenteId))
            return null;
        string token = request.Headers[ProtocoloAgenteImpresion.HeaderToken].ToString();
        if (string.IsNullOrWhiteSpace(token)) return null;

        AgenteImpresion? agente = await db.AgentesImpresion
            .FirstOrDefaultAsync(x => x.Id == agenteId && x.Activo);
        if (agente?.TokenHash == null) return null;

        // Comparación en tiempo fijo de las huellas.
        bool valido = CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(SecretosAgente.Hash(token)),
            Encoding.ASCII.GetBytes(agente.TokenHash));
        return valido ? agente : null;
    }
}
