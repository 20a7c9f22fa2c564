/*
 * Processes classification for one CRM interaction identified by interaccionId.
 */
namespace Brimezo.Server.Services.Crm;

public interface ICustomerMessageClassificationJobProcessor
{
    Task ProcessAsync(Guid interaccionId);
}
