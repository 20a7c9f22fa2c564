/*
 * Storage zone for stock; General is 0, the default zone.
 */
namespace Brimezo.Shared.Models.Inventario;

public enum ZonaAlmacenaje
{
    General,
    Especial,
    Alimentos,
    Quimicos,
    ConfirmarRecibo
}
