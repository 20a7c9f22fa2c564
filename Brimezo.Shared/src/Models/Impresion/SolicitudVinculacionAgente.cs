/*
 * Holds one pairing attempt between the agent and the web application. It starts with the code and
 * the hashed polling key, and AgenteId and the pending token are set when the operator accepts.
 */
using System;

namespace Brimezo.Shared.Models.Impresion
{
    /// <summary>
    /// Solicitud de emparejamiento entre el servicio de Windows y Brimezo Web,
    /// que no comparten el almacenamiento del explorador. El agente pide un
    /// codigo y una clave de sondeo; el operador lo acepta en Brimezo Web, y
    /// el agente recibe entonces el token definitivo por el sondeo.
    /// </summary>
    public class SolicitudVinculacionAgente
    {
        public Guid Id { get; set; }
        /// <summary>Codigo corto para teclear, p. ej. "K7QX-4MPD".</summary>
        public string Codigo { get; set; }
        /// <summary>
        /// Cifrado SHA-256 de la clave con que el agente sondea. Solo el agente
        /// conoce la clave, de modo que nadie acierta el codigo sin ella.
        /// </summary>
        public string ClaveSondeoHash { get; set; }
        public string? Equipo { get; set; }
        public string? Version { get; set; }
        public DateTime CreadaUtc { get; set; }
        /// <summary>
        /// This class does not compare ExpiraUtc with the clock, so whatever accepts the code or
        /// answers a poll has to check it.
        /// </summary>
        public DateTime ExpiraUtc { get; set; }
        /// <summary>Asignado al aceptarse; vincula al registro definitivo.</summary>
        public Guid? AgenteId { get; set; }
        /// <summary>
        /// Token definitivo a la espera de entregarse. Se consume en la primera
        /// lectura y se vacia, de modo que no permanece en la base de datos.
        /// </summary>
        public string? TokenPorEntregar { get; set; }
    }
}
