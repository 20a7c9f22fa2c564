/*
 * Maps message text to a CategoriaInteraccion; the result may be null.
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Services.Crm;

public interface ICustomerMessageClassifier
{
    Task<CategoriaInteraccion?> ClassifyAsync(string mensaje, CancellationToken ct = default);
}
