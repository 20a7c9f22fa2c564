/*
 * Whether an Impuesto is a federal tax (validated against the SAT Tasaocuota catalogue) or a local
 * one.
 */
namespace Brimezo.Shared.Models.ConfigProducto;

public enum LocalOFederal
{
    Federal,
    Local
}
