/*
 * Hands out folio numbers per tenant and series. SiguienteDesdeConceptoAsync first turns a
 * TipoDeConcepto into a series, then reserves the same way. For example, once a series stands at
 * 41, the next call returns 42 and the one after returns 43.
 */
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Server.Services.Folios;

/// <summary>
/// Folios come back as int. The concept variant returns int?, so types without folios yield null
/// rather than a sentinel number.
/// </summary>
public interface IFolioService
{
    /// <summary>
    /// Reserva y devuelve el siguiente folio de una serie por el camino
    /// multi-PC (tabla CatalogFolio). <paramref name="serie" /> usa las
    /// constantes de <see cref="FolioSeries" />; valores legacy ("Orden",
    /// "Venta", "Compra", "Pago") se siguen aceptando directamente como serie.
    /// <para>
    /// <paramref name="ultimoFolioActual" />: se invoca SOLO en la primera
    /// reserva de la serie, para fijar el contador en el folio que estemos a
    /// punto de usar manualmente (el control ya actualizado por la app vieja).
    /// Las reservas siguientes ignoran este parámetro y devuelven ultimo+1, de
    /// modo que dos PCs simultáneas jamás reciben el mismo número.
    /// </para>
    /// </summary>
    Task<int> SiguienteAsync(Guid inquilinoId, string serie, Func<Task<int>>? ultimoFolioActual = null);

    /// <summary>
    /// Mapea un <see cref="TipoDeConcepto" /> a su serie y reserva el folio.
    /// Devuelve <c>null</c> si el tipo no maneja folios (Servicio, Descuento,
    /// Gasto, TarjetaServicio).
    /// </summary>
    Task<int?> SiguienteDesdeConceptoAsync(Guid inquilinoId, TipoDeConcepto tipo);
}
