/*
 * Describes a registered print agent: its tenant scope, the name the operator gives it, its hashed
 * long-lived credential, the printers from its last heartbeat, and its creation and
 * last-connection times.
 */
using System;

namespace Brimezo.Shared.Models.Impresion
{
    /// <summary>
    /// Agente de impresion registrado para un inquilino. Brimezo Web y los
    /// procesos automaticos solo producen uno de estos y lo colocan en cola;
    /// el agente lo reclama, imprime localmente y confirma el resultado.
    /// </summary>
    public class AgenteImpresion
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        /// <summary>Nombre que le asigna el operador, p. ej. "Caja 1".</summary>
        public string Nombre { get; set; }
        /// <summary>Equipo, usuario y carpeta de instalacion, informativos.</summary>
        public string? Equipo { get; set; }
        public string? Version { get; set; }
        /// <summary>
        /// Credencial del agente. A diferencia de los tokens de impersonacion
        /// (efimeros y de un solo uso), esta es de larga vida y se envia sin
        /// prefijo en la cabecera Authorization.
        /// </summary>
        public string TokenHash { get; set; }
        /// <summary>
        /// Impresoras que declara el agente en el ultimo latido, como texto
        /// JSON. El inquilino basta para fijar el alcance; el usuario acotaria
        /// mas este listado y carece de sentido conservarlo.
        /// </summary>
        public string? ImpresorasJson { get; set; }
        /// <summary>
        /// Defaults to true, so a newly constructed agent counts as active until something sets it
        /// to false.
        /// </summary>
        public bool Activo { get; set; } = true;
        /// <summary>
        /// CreadoPor is optional text, and CreadoUtc has no default, so the code that creates the
        /// row has to set it.
        /// </summary>
        public string? CreadoPor { get; set; }
        public DateTime CreadoUtc { get; set; }
        /// <summary>
        /// Nullable, so an agent that has not yet connected carries no value here.
        /// </summary>
        public DateTime? UltimaConexionUtc { get; set; }
    }
}
