/*
 * Sends text through one of a tenant's WhatsApp accounts, chosen by cuentaKey from those
 * ObtenerCuentas lists.
 */
namespace Brimezo.Server.Services.WhatsApp;

public interface IWhatsAppSender
{
    bool Configurado { get; }

    /// <summary>Cuentas de WhatsApp que le pertenecen a este inquilino (de sus contextos), aunque no todas estén "configuradas" con credenciales.</summary>
    IReadOnlyList<WhatsAppAccountInfo> ObtenerCuentas(Guid inquilinoId);

    /// <summary>
    /// The outcome comes back as a tuple: ok flags success and resultado carries text.
    /// </summary>
    Task<(bool ok, string resultado)> EnviarTextoAsync(Guid inquilinoId, string cuentaKey, string telefono,
        string mensaje, CancellationToken ct = default);
}
