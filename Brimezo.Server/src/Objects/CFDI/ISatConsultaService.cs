/*
 * Queries SAT about one CFDI identified by issuer RFC, receiver RFC, total and UUID.
 */
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Objects.CFDI
{
    public interface ISatConsultaService
    {
        Task<SatConsultaResult> ConsultarAsync(string rfcEmisor, string rfcReceptor, decimal total, string uuid, CancellationToken cancellationToken = default);
    }
}
