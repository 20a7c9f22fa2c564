/*
 * Chart kinds a series can report; values follow declaration order, so BoxPlot is 15.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum ChartType
    {
        Area,
        Bar,
        Bubble,
        Candlestick,
        Donut,
        Heatmap,
        Histogram,
        Line,
        Pie,
        PolarArea,
        Radar,
        RadialBar,
        RangeBar,
        Scatter,
        Treemap,
        BoxPlot
    }
}
