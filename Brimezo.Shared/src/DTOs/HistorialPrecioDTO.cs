/*
 * One recorded field change: when, by whom, which action and field, and the old and new values as
 * text.
 */
namespace Brimezo.Shared.DTOs;

public class HistorialPrecioDTO
{
    public DateTime FechaHora { get; set; }
    public string? Usuario { get; set; }
    public string? Accion { get; set; }
    public string? Campo { get; set; }
    public string? ValorAnterior { get; set; }
    public string? ValorNuevo { get; set; }
}
