/*
 * Holds the four text fields of a menu entry: title, link target, section and icon.
 */
namespace Brimezo.Shared.DTOs;

public class BusquedaMenuDTO
{
    public string Titulo { get; set; }
    public string Href { get; set; }
    public string Seccion { get; set; }
    public string Icono { get; set; }
}
