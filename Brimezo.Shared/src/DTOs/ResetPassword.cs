/*
 * Carries a password reset: the email, the new password given twice and the token.
 */
using Brimezo.Shared.Helpers;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.DTOs
{
    public class ResetPassword
    {
        /// <summary>
        /// Email and Token carry no validation attributes.
        /// </summary>
        public string Email { get; set; }
        [Required(ErrorMessage = "El campo {0} es requerido")]
        [CustomPasswordValidator]
        [DataType(DataType.Password)]
        public string Password { get; set; }
        [Required(ErrorMessage = "El campo confirmar password es requerido")]
        [CustomPasswordValidator]
        [DataType(DataType.Password)]
        [Compare(nameof(Password), ErrorMessage = "Las contraseñas no coinciden.")]
        public string ConfirmarPassword { get; set; }
        public string Token { get; set; }
    }
}
