/*
 * The state the other parts of GastosMensuales read and write and that no part declared: the
 * services, the month shown, the current tab (Vista), the filters, the catalogues, the month's
 * data and the payroll list.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.gastos;

[Route("/gastos")]
public partial class GastosMensuales
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IRepositorio Repositorio { get; set; } = null!;

    private static readonly CultureInfo Cultura = new("es-MX");

    /// <summary>
    /// Pestaña visible: facturas, servicios, centros o nomina.
    /// </summary>
    private string Vista = "facturas";
    private DateTime Mes = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private bool Cargando = true;
    private string Busqueda = "";
    private string MonedaFiltro = "MXN";
    private string TipoFiltro = "";
    private string EstadoFiltro = "todas";

    private static readonly KeyValuePair<string, string>[] Estados =
    [
        new("todas", "Todas"),
        new("abiertas", "Abiertas"),
        new("vencidas", "Vencidas"),
        new("pagadas", "Pagadas"),
    ];

    private GastosCatalogosDTO Catalogos = new();
    private GastosMesDTO Datos = new();
    private List<GastoNominaDTO> Nomina = [];
}
