/*
 * Carries the email that starts a password recovery. The email is required and checked for email
 * format.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.DTOs
{
    public class RecoveryPassword
    {
        [Required(ErrorMessage = "El campo {0} es requerido")]
        [EmailAddress(ErrorMessage = "El correo no tiene el formato correcto")]
        public string Email { get; set; }
    }
}
