/*
 * Holds one tenant's MercadoLibre link: the seller identity, the access and refresh tokens with
 * their expiry, and the pending OAuth authorization state. The state hash, verifier, authorizing
 * user and authorization expiry carry what the callback needs between starting the flow and
 * finishing it. The token fields describe the connection once it is made. All timestamps are UTC,
 * and the class has fields only for the protected forms of the secrets.
 */
using System;

namespace Brimezo.Server.Models.MercadoLibre
{
    /// <summary>
    /// Vínculo Mongo Inquilino(Brimezo) ↔ Cuenta(MercadoLibre).
    /// PK = InquilinoId. Tokens cifrados con IDataProtector (<see cref="IMercadoLibreCryptoService"/>).
    /// </summary>
    public class MercadoLibreAccount
    {
        /// <summary>Inquilino de Brimezo. PK del registro.</summary>
        public Guid InquilinoId { get; set; }

        /// <summary>ID de vendedor en MercadoLibre. Null hasta conexión exitosa.</summary>
        public long? SellerId { get; set; }

        /// <summary>
        /// Has no attribute or default, so it stays null until it is set.
        /// </summary>
        public string Nickname { get; set; }

        /// <summary>Token de acceso cifrado con <see cref="IMercadoLibreCryptoService"/>.</summary>
        public string AccessTokenProtected { get; set; }

        /// <summary>Token de refresh cifrado con <see cref="IMercadoLibreCryptoService"/>.</summary>
        public string RefreshTokenProtected { get; set; }

        /// <summary>Expiración del access_token (UTC).</summary>
        public DateTime ExpiresAtUtc { get; set; }

        /// <summary>Timestamp (UTC) de la última conexión exitosa. Null hasta el primer connect.</summary>
        public DateTime? ConnectedAtUtc { get; set; }

        /// <summary>SHA-256 del state OAuth (hex). Se compara con SHA256(state recibido).</summary>
        public string StateHash { get; set; }

        /// <summary>Code verifier para PKCE; cifrado en reposo. Primer uso de <see cref="IMercadoLibreCryptoService"/>.</summary>
        public string VerifierSecretProtected { get; set; }

        /// <summary>Usuario que inició el flujo OAuth. Lo usa el callback anónimo.</summary>
        public string AuthorizationUserId { get; set; }

        /// <summary>Expiración del state OAuth (UTC). Si <c>DateTime.UtcNow</c> es mayor, callback rechaza.</summary>
        public DateTime? AuthorizationExpiresAtUtc { get; set; }
    }
}
