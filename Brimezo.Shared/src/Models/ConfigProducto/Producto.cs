/*
 * Tenant-scoped product with names, dates, costs and prices, tax, category and price lists,
 * storage settings and SAT catalog links. Two computed properties, a sale status derived from
 * today's date and a shortened display name, are never stored. Categories, taxes and price lists
 * start as empty lists, so entries can be added without null checks.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Shared.Models.ConfigProducto;

public class Producto
{
   
    [Key]
    public Guid ProductoId { get; set; }
    public Guid InquilinoId { get; set; }
    [Required(ErrorMessage = "El campo Nombre es requerido")]
    public string Nombre { get; set; }// puede ser nombre largo.
    public string NombreCorto { get; set; }
    public string Descripcion { get; set; }
    public DateTime? Fecha_publicacion { get; set; }
    public DateTime? Fecha_de_Caudocidad { get; set; }
    public Guid Img_Producto { get; set; }
    public bool Activo { get; set; }
    public bool Es_Servicio { get; set; }

    public string? CodigoSKU { get; set; }
    public string? CodigoBarras { get; set; }

    /// <summary>
    /// Checks in a fixed order and returns the first match: Vencido when the expiry date is today
    /// or earlier, Nuevo when the publish date equals today, PorVencer when today is exactly fifteen
    /// days before expiry, else EnVenta. Example: with expiry on the 30th and today the 15th, and
    /// no publication today, it returns PorVencer. The other tests are exact equality with
    /// DateTime.Today at midnight, so a date that carries a time of day never matches them.
    /// </summary>
    public StatusdelProducto StatusdelProducto
    {
        get
        {
            DateTime? hoyDiaDeHoy = DateTime.Today;
            // Without an expiry date this keeps DateTime's default value, which never equals
            // today, so PorVencer cannot be returned.
            DateTime a15dias = default;
            if (Fecha_de_Caudocidad != null)
            {
                a15dias = Fecha_de_Caudocidad.Value.AddDays(-15);
            }

                if (Fecha_de_Caudocidad != null && Fecha_de_Caudocidad <= hoyDiaDeHoy)
                return StatusdelProducto.Vencido;

            if (Fecha_publicacion != null && Fecha_publicacion == hoyDiaDeHoy)
                return StatusdelProducto.Nuevo;

            if (a15dias != null && a15dias == hoyDiaDeHoy)
                return StatusdelProducto.PorVencer;

            return StatusdelProducto.EnVenta;

        }
    }
    /// <summary>
    /// Returns null for an empty or whitespace name, and a name longer than 60 characters as its
    /// first 60 followed by ..., so 75 characters become 63.
    /// </summary>
    public string NombreCortado
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Nombre))
            {
                return null;
            }
	
            // Verificar si la cadena original tiene más de 60 caracteres
            if (Nombre.Length > 60)
            {
                return Nombre.Substring(0, 60) + "...";
            }
            return Nombre;
        }
    }
    public decimal Costo { get; set; }
    public decimal Precio_de_Venta { get; set; }
    public decimal Margen_de_Ganancia { get; set; }
    public decimal Precio_de_Venta_SinImpuesto { get; set; }
    public decimal Descuento { get; set; }
    public int Tiempo_Entrega { get; set; } //Campo no obligado, 
    public bool Es_Almacenable { get; set; }
    public int Dias_de_Garantia { get; set; }
    public bool Es_Importado { get; set; }
    public int Duracion_plan { get; set; }
    public bool Es_Seriado { get; set; }
    public bool Es_Recurrente { get; set; }
    public virtual List<CategoriaProducto> CategoriaProducto { get; set; } = new List<CategoriaProducto>();
    public virtual List<ImpuestoProducto> Impuestos { get; set; } = new List<ImpuestoProducto>();
    public virtual List<PrecioProducto> ListaPrecios { get; set; } = new List<PrecioProducto>();
    public decimal PesoUnitario { get; set; }
    public bool PesoVariable { get; set; }

    public string? ClavedeAlmacenaje { get; set; }

    public TipoTracking TrackingMode { get; set; }
    public Guid? ContenedorDefaultId { get; set; }
    public virtual Contenedor? ContenedorDefault { get; set; }

    public Guid? AlmacenId { get; set; }
    public Guid ClaveprodservId { get; set; }
    public Guid ClaveunidadId { get; set; }
    public virtual Almacen? Almacen { get; set; }
    public virtual Claveprodserv ClaveProdServ { get; set; }
    public virtual Claveunidad Claveunidad { get; set; }
}
