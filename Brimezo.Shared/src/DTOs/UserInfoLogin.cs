/*
 * Login form model. Email accepts a user name or an email address, so it is only checked for
 * presence and a length of at most 256 characters, not for email format. The password goes through
 * the same CustomPasswordValidator as at sign-up.
 */
using Brimezo.Shared.Helpers;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.DTOs
{
    public class UserInfoLogin
    {
        [Required(ErrorMessage = "El campo {0} es requerido")]
        [Display(Name = "Usuario o correo")]
        [StringLength(256, ErrorMessage = "El usuario o correo debe tener hasta 256 caracteres")]
        public string Email { get; set; }

        [Required(ErrorMessage = "El campo {0} es requerido")]
        [CustomPasswordValidator]
        public string Password { get; set; }
    }
}
