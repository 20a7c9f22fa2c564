/*
 * Client or supplier record for one tenant, holding the tax id, contact data, credit terms and the
 * billing mode that PoliticaFacturacionCliente reads to choose the invoice usage code. Contacts
 * and addresses hang off it as lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.ClienteModel
{
    public class Cliente
    {
        // -------- LLAVE PRIMARIA --------
        public Guid ClienteId { get; set; }

        // --- PROPIEDAD PARA EL TENANT OBLIGATOTIA ---
        public Guid InquilinoId { get; set; }

        /// <summary>
        /// Required rejects null, empty and whitespace-only names even though the property type is
        /// nullable; {0} becomes the property name in the message.
        /// </summary>
        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string? Nombre { get; set; }

        public string? Razon_social { get; set; }

        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string? Rfc { get; set; }

        public string? Email { get; set; }

        public long Telefono { get; set; }

        /// <summary>
        /// The pattern demands exactly ten digits. A null or empty value still passes, because
        /// RegularExpression only checks non-empty input.
        /// </summary>
        [DataType(DataType.PhoneNumber)]
        [RegularExpression("^([0-9]{10})$", ErrorMessage = "Número no Válido")]
        public string? Celular { get; set; }

        public ClienteProveedor ClienteProveedor { get; set; }

        public string? RegistroPatronal { get; set; }

        public bool FisicoMoral { get; set; }
        public bool Tiene_Credito { get; set; }

        public int? Dias_Credito { get; set; }

        public decimal? Limite_Credito { get; set; }

        public decimal? MontoCredito { get; set; }

        public DateTime? FechadeAlta { get; set; }

        public DateTime? FechadeBaja { get; set; }

        public bool Activo { get; set; }

        public string? PropietarioUserId { get; set; }
        
        public ModalidadFacturacionCliente ModalidadFacturacion { get; set; }

        // Relaciones con otras tablas

        // Relacion a Contacto
        public virtual List<Contacto> Contacto { get; set; } = new List<Contacto>();

        // Relacion a Direccion
        public virtual List<Direccion> Direccion { get; set; } = new List<Direccion>();

    }
}
