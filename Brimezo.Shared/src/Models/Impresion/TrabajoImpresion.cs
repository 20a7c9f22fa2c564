/*
 * Stores a queued print job with its full content, target agent, optional printer, format, copies,
 * status and failure reason, plus its creation, dispatch and completion times.
 */
using System;
using Brimezo.Shared.Impresion;

namespace Brimezo.Shared.Models.Impresion
{
    /// <summary>
    /// Documento encolado para impresion. Se almacena completo para que el
    /// agente pueda reclamarlo y que reimprimir un documento antiguo no
    /// dependa de que su archivo original siga existiendo.
    /// </summary>
    public class TrabajoImpresion
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid AgenteId { get; set; }
        /// <summary>Cola seleccionada por el operador. Nulo usa la predeterminada del agente.</summary>
        public string? Impresora { get; set; }
        public FormatoImpresion Formato { get; set; }
        public string Documento { get; set; }
        public byte[] Contenido { get; set; }
        /// <summary>
        /// Defaults to one copy, and the class sets no upper limit.
        /// </summary>
        public int Copias { get; set; } = 1;
        /// <summary>
        /// Holds the enum's default value until the code that queues the job sets it.
        /// </summary>
        public EstadoTrabajoImpresion Estado { get; set; }
        /// <summary>Motivo cuando el agente informa un fallo.</summary>
        public string? Error { get; set; }
        public string? CreadoPor { get; set; }
        public DateTime CreadoUtc { get; set; }
        public DateTime? EnviadoUtc { get; set; }
        /// <summary>
        /// EnviadoUtc and CompletadoUtc are nullable and stay empty until something records those
        /// stages.
        /// </summary>
        public DateTime? CompletadoUtc { get; set; }
    }
}
