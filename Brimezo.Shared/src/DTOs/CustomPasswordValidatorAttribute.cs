/*
 * Password rule shared by sign-up, login and password reset forms; it asks what the server's
 * Identity options ask (Startup): at least 8 characters, one digit, one lower-case letter, one
 * upper-case letter and one character that is not a letter or digit. An empty value is left to
 * [Required].
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Helpers
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class CustomPasswordValidatorAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var password = value as string;
            if (string.IsNullOrEmpty(password)) return ValidationResult.Success;

            if (password.Length < 8)
                return new ValidationResult("La contraseña debe tener al menos 8 caracteres.");
            if (!password.Any(char.IsDigit))
                return new ValidationResult("La contraseña debe tener al menos un número.");
            if (!password.Any(char.IsLower))
                return new ValidationResult("La contraseña debe tener al menos una minúscula.");
            if (!password.Any(char.IsUpper))
                return new ValidationResult("La contraseña debe tener al menos una mayúscula.");
            if (password.All(char.IsLetterOrDigit))
                return new ValidationResult("La contraseña debe tener al menos un carácter especial.");

            return ValidationResult.Success;
        }
    }
}
