/*
 * Sign-up form model whose DataAnnotations attributes drive validation. Every text field is
 * required, the email must be well formed and the password must pass CustomPasswordValidator. The
 * mobile number must be exactly ten digits.
 */
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.DTOs
{
    public class UserInfo
    {
        /// <summary>
        /// {0} in these messages is filled with the member name, here Email, because no Display
        /// attribute renames it.
        /// </summary>
        [Required(ErrorMessage = "El campo {0} es requerido")]
        [EmailAddress(ErrorMessage = "El correo no tiene el formato correcto")]
        public string Email { get; set; }

        [Required(ErrorMessage = "El campo {0} es requerido")]
        [CustomPasswordValidator]
        public string Password { get; set; }
        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string Nombre { get; set; }
        [Required(ErrorMessage = "El campo Apellido Paterno es requerido")]
        public string ApellidoPaterno { get; set; }
        [Required(ErrorMessage = "El campo Apellido Materno es requerido")]
        public string ApellidoMaterno { get; set; }
        [Required(ErrorMessage = "El campo {0} es requerido")]
        [RegularExpression("^([0-9]{10})$", ErrorMessage = "Número no Válido")]
        public string Celular { get; set; }

        /// <summary>
        /// Optional related records that none of the validation attributes check.
        /// </summary>
        public virtual Inquilino? Inquilino { get; set; }
        public virtual Cliente? Cliente { get; set; }
    }
}
