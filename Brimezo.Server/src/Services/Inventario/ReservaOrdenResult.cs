/*
 * Describes an order's reservation outcome with two flags and a list of shortfalls.
 */
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Services.Inventario;

public class ReservaOrdenResult
{
    /// <summary>
    /// True si alguna transaccion hija reservo stock.
    /// </summary>
    public bool RequiereEnvio { get; set; }

    /// <summary>
    /// True si todas las transacciones hijas quedaron reservadas.
    /// </summary>
    public bool Completa { get; set; }

    /// <summary>
    /// Detalle por transaccion que no quedo reservada.
    /// </summary>
    public List<FaltanteReservaOrdenDTO> Faltantes { get; set; } = new();
}
