/*
 * Stores one follow-up note for a client: the required text, an optional author id and name, and a
 * date.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Crm
{
    /// <summary>
    /// Bitacora persistente de seguimiento comercial. Es separada de Logs:
    /// logs describe errores tecnicos; esto describe lo que hizo el usuario.
    /// </summary>
    public class NotaCliente
    {
        [Key]
        public Guid NotaClienteId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid ClienteId { get; set; }

        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string Contenido { get; set; }

        /// <summary>
        /// Both author fields are optional, so a note can be saved without an author.
        /// </summary>
        public string? AutorUserId { get; set; }
        public string? AutorNombre { get; set; }

        public DateTime Fecha { get; set; }
    }
}
