/*
 * Contract for a chart series over reference-type items. It holds its parent ApexChart, a name, an
 * expression that selects each item's X value, the source items, and data-label and stroke
 * settings. It produces its points through GetData and reports its chart kind through
 * GetChartType, and it must be disposable.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Gantt;
using Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Interfaces
{
    public interface IApexSeries<TItem> : IDisposable where TItem : class
    {
        ApexChart<TItem> Chart { get; set; }
        string Name { get; set; }
        Expression<Func<TItem, object>> XValue { get; set; }
        IEnumerable<TItem> Items { get; set; }
        bool ShowDataLabels { get; set; }
        SeriesStroke Stroke { get; set; }

        IEnumerable<IDataPoint<TItem>> GetData();
        ChartType GetChartType();
    }
}
