/*
 * Carries an issued token string and the moment it expires.
 */
namespace Brimezo.Shared.DTOs
{
    public class UserToken
    {
        public string Token { get; set; }
        public DateTime Expiration { get; set; }
    }
}
