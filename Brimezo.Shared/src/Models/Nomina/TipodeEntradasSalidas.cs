/*
 * Kind of clock entry or exit, including meal breaks; SinEntrada is 0.
 */
namespace Brimezo.Shared.Models.Nomina;

public enum TipodeEntradasSalidas
{
    SinEntrada,
    Entrada,
    Salida,
    SalidaComer,
    EntradaComer
}
