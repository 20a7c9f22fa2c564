using System.Collections.Generic;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Interfaces
{
    /// <summary>
    /// Uno o mas <see cref="IDataPoint{TItem}"/> conforman una serie de datos, esta implementaciion
    /// estandariza la clase <see cref="DataPoint{TItem}"/> y <see cref="RangeDataPoint{TItem}"/>
    /// </summary>
    public interface IDataPoint<TItem>
    {
        /// <summary>
        /// Es la fuente de datos que principalmente alimenta la clase
        /// </summary>
        IEnumerable<TItem> Items { get; set; }
        /// <summary>
        /// Valor en el eje X de la serie dentro del grafico apexCharts
        /// </summary>
        object X { get; set; }
       
    }
}
