/*
 * Ten palette choices whose underlying values run from 0 to 9, one less than the digit in each
 * name.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Enum
{
    public enum PaletteType
    {
        Palette1,
        Palette2,
        Palette3,
        Palette4,
        Palette5,
        Palette6,
        Palette7,
        Palette8,
        Palette9,
        Palette10
    }
}
