/*
 * Produces reconciliation suggestions for one import of one tenant, returned as a list of
 * SugerenciaConciliacionDTO.
 */
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Services.Conciliacion;

public interface IConciliacionMatcher
{
    /// <summary>
    /// Genera sugerencias para los depósitos de una importación: ancla los que
    /// traen referencia del celular y najusta el monto de los depósitos sin
    /// referencia (recibos/devoluciones) por exacto → acotado de feria → mínima.
    /// </summary>
    Task<List<SugerenciaConciliacionDTO>> GenerarSugerenciasAsync(Guid inquilinoId, Guid importacionId);
}
