/*
 * Two lists of product models sent to the home page: the active products and the upcoming
 * products.
 */
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Shared.DTOs;

public class HomePageDTO
{
    public List<Producto> productosActivos { get; set; }
    public List<Producto> proximosProductos { get; set; }
}
