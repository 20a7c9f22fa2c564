/*
 * Whether a Cliente record is a customer or a supplier (stored as int: 0 customer, 1 supplier);
 * Ninguno is a contact not yet classified, as a lead converted without a role.
 */
namespace Brimezo.Shared.Models.ClienteModel
{
    public enum ClienteProveedor
    {
        Cliente,
        Proveedor,
        Ninguno
    }
}
