/*
 * Builds an attendance page that shows, for each employee, the time-clock punches of every day in
 * a chosen range, reduced to four times and a worked-hours figure. On initialization
 * CargarAsistencia fills Dias with every date in the range and loads the punches, sorted by UTC
 * time, into ListaAsistencia. Cargar then fills the employee lists, and _render is raised so the
 * data cards appear. During rendering GetAttendance sorts each day's punches into slots by fixed
 * clock windows, Attendance turns the slots into hours, and TotalAtendance sums them. The Filtrar
 * button reloads punches for the edited dates, and the department selector narrows Empleados
 * without touching the punch data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Shared;
using Brimezo.Shared.Models.Nomina;
using System.Linq.Expressions;

namespace Brimezo.Client.Pages.personas
{
    /// <summary>
    /// Blazor routes the relative address /indice-personas to this component. The class renders
    /// itself in BuildRenderTree rather than through Razor markup, so every element and sequence
    /// number below is written by hand.
    /// </summary>
    [Microsoft.AspNetCore.Components.RouteAttribute("/indice-personas")]
    public class Indice_Personas : ComponentBase
    {
        /// <summary>
        /// Page number last chosen in the pager. It starts at 1 and is passed back to the
        /// Paginacion component on each render.
        /// </summary>
        int paginaActual = 1;
        /// <summary>
        /// Passed to Paginacion as PaginasTotales, alongside paginaActual.
        /// </summary>
        int paginasTotales;

        /// <summary>
        /// Gate for the employee and records cards. It stays false until OnInitializedAsync has
        /// loaded punches and employees, so BuildRenderTree never walks Empleados while it is still
        /// null.
        /// </summary>
        public bool _render;
        /// <summary>
        /// When true, the Registros card lists every raw punch in ListaAsistencia. When false, that
        /// table shows only its header row.
        /// </summary>
        public bool debug_render;

        /// <summary>
        /// Services that Blazor's dependency injection supplies when the component is created.
        /// </summary>
        [Microsoft.AspNetCore.Components.InjectAttribute] private IJSRuntime JS { get; set; }
        [Microsoft.AspNetCore.Components.InjectAttribute] private NavigationManager navigationManager { get; set; }
        [Microsoft.AspNetCore.Components.InjectAttribute] private Brimezo.Client.Helpers.IMostrarMensaje mostrarMensajes { get; set; }
        /// <summary>
        /// Data access that CargarAsistencia uses to post the date range and receive the punches.
        /// </summary>
        [Microsoft.AspNetCore.Components.InjectAttribute] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Full employee list built by Cargar. Department filtering always reads from here, so one
        /// filter never narrows the result of an earlier one.
        /// </summary>
        public List<Empleado> TodosLosEmpleados { get; set; }
        public List<Empleado> Empleados { get; set; }
        /// <summary>
        /// Department currently chosen in the Select2 control. It is both the displayed value and
        /// the property named by ValueExpression.
        /// </summary>
        public Departamento DepartamentoSeleccionado { get; set; }
        /// <summary>
        /// Fixed pay groups offered by the selector. Cargar finds each group by its exact Nombre
        /// and copies its DepartamentoId into employees' FormadePagoId. If an entry here is renamed
        /// without the same change in Cargar, that lookup returns null and reading DepartamentoId
        /// throws.
        /// </summary>
        List<Departamento> ListaDepartamentos { get; set; } = new List<Departamento> { 
            new Departamento { Nombre = "Taller Ejemplo\\Grupo A",DepartamentoId = Guid.Parse("00000000-0000-0000-0000-000000000000")},
            new Departamento {Nombre = "Taller Ejemplo\\Grupo B",DepartamentoId = Guid.Parse("00000000-0000-0000-0000-000000000001")}, 
            new Departamento {Nombre = "Taller Ejemplo\\Varios",DepartamentoId = Guid.Parse("00000000-0000-0000-0000-000000000002")}
        };
        /// <summary>
        /// Load order matters. Punches and Dias are ready before the employees are set, and _render
        /// is raised last, so the data cards are built only once both lists exist.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await CargarAsistencia();
            await Cargar();
            // Because the flag is set after both awaits, any render that happens while loading
            // shows only the filter card.
            this._render = true;
        }


        /// <summary>
        /// Handler for the pager's PaginaSeleccionada event. It remembers the page for the next
        /// render, then reloads the employees.
        /// </summary>
        private async Task paginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            await Cargar(pagina);
        }
        private async Task Cargar(int pagina = 1)
        {
            // Each entry takes its FormadePagoId from the ListaDepartamentos item whose Nombre
            // matches exactly. Employees 18 to 266 go to Grupo A, the 1000s to Grupo B and the
            // 2000s to Varios, and CargarEmpleadosFiltro compares against these values.
            // Num_Empleado must also equal the punch PersonID as text for punches to be matched.
            TodosLosEmpleados = new List<Empleado> {
                new Empleado { Num_Empleado = 18, Nombre = "EMPLEADO EJEMPLO 18",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 96, Nombre = "EMPLEADO EJEMPLO 96",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 130, Nombre = "EMPLEADO EJEMPLO 130",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 137, Nombre = "EMPLEADO EJEMPLO 137",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 145, Nombre = "EMPLEADO EJEMPLO 145",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 162, Nombre = "EMPLEADO EJEMPLO 162",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 163, Nombre = "EMPLEADO EJEMPLO 163",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 172, Nombre = "EMPLEADO EJEMPLO 172",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 175, Nombre = "EMPLEADO EJEMPLO 175",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 196, Nombre = "EMPLEADO EJEMPLO 196",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 197, Nombre = "EMPLEADO EJEMPLO 197",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 208, Nombre = "EMPLEADO EJEMPLO 208",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 209, Nombre = "EMPLEADO EJEMPLO 209",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 211, Nombre = "EMPLEADO EJEMPLO 211",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 216, Nombre = "EMPLEADO EJEMPLO 216",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 217, Nombre = "EMPLEADO EJEMPLO 217",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 219, Nombre = "EMPLEADO EJEMPLO 219",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 230, Nombre = "EMPLEADO EJEMPLO 230",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 231, Nombre = "EMPLEADO EJEMPLO 231",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 247, Nombre = "EMPLEADO EJEMPLO 247",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 251, Nombre = "EMPLEADO EJEMPLO 251",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 258, Nombre = "EMPLEADO EJEMPLO 258",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 260, Nombre = "EMPLEADO EJEMPLO 260",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 261, Nombre = "EMPLEADO EJEMPLO 261",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 262, Nombre = "EMPLEADO EJEMPLO 262",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 264, Nombre = "EMPLEADO EJEMPLO 264",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 265, Nombre = "EMPLEADO EJEMPLO 265",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 266, Nombre = "EMPLEADO EJEMPLO 266",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo A").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1004, Nombre = "EMPLEADO EJEMPLO 1004",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1001, Nombre = "EMPLEADO EJEMPLO 1001",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1016, Nombre = "EMPLEADO EJEMPLO 1016",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1031, Nombre = "EMPLEADO EJEMPLO 1031",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1064, Nombre = "EMPLEADO EJEMPLO 1064",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1099, Nombre = "EMPLEADO EJEMPLO 1099",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1100, Nombre = "EMPLEADO EJEMPLO 1100",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1120, Nombre = "EMPLEADO EJEMPLO 1120",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1140, Nombre = "EMPLEADO EJEMPLO 1140",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1145, Nombre = "EMPLEADO EJEMPLO 1145",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1153, Nombre = "EMPLEADO EJEMPLO 1153",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1154, Nombre = "EMPLEADO EJEMPLO 1154",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1162, Nombre = "EMPLEADO EJEMPLO 1162",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1164, Nombre = "EMPLEADO EJEMPLO 1164",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1167, Nombre = "EMPLEADO EJEMPLO 1167",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1169, Nombre = "EMPLEADO EJEMPLO 1169",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1170, Nombre = "EMPLEADO EJEMPLO 1170",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1175, Nombre = "EMPLEADO EJEMPLO 1175",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1181, Nombre = "EMPLEADO EJEMPLO 1181",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1183, Nombre = "EMPLEADO EJEMPLO 1183",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1188, Nombre = "EMPLEADO EJEMPLO 1188",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1189, Nombre = "EMPLEADO EJEMPLO 1189",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1194, Nombre = "EMPLEADO EJEMPLO 1194",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1195, Nombre = "EMPLEADO EJEMPLO 1195",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1196, Nombre = "EMPLEADO EJEMPLO 1196",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1197, Nombre = "EMPLEADO EJEMPLO 1197",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 1198, Nombre = "EMPLEADO EJEMPLO 1198",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Grupo B").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2000, Nombre = "EMPLEADO EJEMPLO 2000",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2004, Nombre = "EMPLEADO EJEMPLO 2004",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2005, Nombre = "EMPLEADO EJEMPLO 2005",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2006, Nombre = "EMPLEADO EJEMPLO 2006",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2009, Nombre = "EMPLEADO EJEMPLO 2009",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2010, Nombre = "EMPLEADO EJEMPLO 2010",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2012, Nombre = "EMPLEADO EJEMPLO 2012",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2013, Nombre = "EMPLEADO EJEMPLO 2013",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2014, Nombre = "EMPLEADO EJEMPLO 2014",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2015, Nombre = "EMPLEADO EJEMPLO 2015",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
                new Empleado { Num_Empleado = 2020, Nombre = "EMPLEADO EJEMPLO 2020",FormadePagoId= ListaDepartamentos.Where(x=>x.Nombre=="Taller Ejemplo\\Varios").FirstOrDefault().DepartamentoId},
            }; 
            // Shares the reference instead of copying. This causes no trouble because filtering
            // builds new lists rather than editing this one.
            Empleados = TodosLosEmpleados;
        }

        /// <summary>
        /// Rebuilds Dias for the selected range, then fetches punches for that range and stores
        /// them sorted by UTC time. Dias is rebuilt before the await, so a render during the
        /// request already shows the new day rows while ListaAsistencia still holds the previous
        /// punches.
        /// </summary>
        private async Task CargarAsistencia()
        {
            // With no start date the range begins today. With no end date it ends one day after
            // the start, so the default view has two day rows: today and tomorrow.
            DateTime inicio = FechaInicio ?? DateTime.Now;
            DateTime fin = FechaFin ?? inicio.AddDays(1);

            // Cleared in place because rendering and TotalAtendance both read this same Dias
            // instance.
            Dias.Clear();

            // Both ends are included. A start on the 3rd and an end on the 5th adds the 3rd, 4th
            // and 5th. An end before the start adds no days, which means no day rows and a total
            // of 00:00.
            foreach (DateTime day in EachDay(inicio, fin))
            {
                Dias.Add(new Dia() { dia = day });
            }

            // Posts the start and end as a DateRangeFilter and reads the returned
            // AttendanceRecordInfo punches from the Response property.
            var respuestaHTTPSAE = await repositorio.Post<DateRangeFilter, List<AttendanceRecordInfo>>("api/Asistencia?inicio={inicio}", new DateRangeFilter(inicio, fin));
            // Sorting by AttendanceUTCTime matters. GetAttendance filters with Where, which keeps
            // this order, and then takes the first match, so each window yields its earliest
            // punch.
            ListaAsistencia = respuestaHTTPSAE.Response.OrderBy(x => x.AttendanceUTCTime).ToList();
            // Requests a redraw once the punches have arrived. When Filtrar starts this method,
            // the click's own redraw happens before the request completes, so without this call
            // the new data would not appear.
            StateHasChanged();
        }


        /// <summary>
        /// Yields one midnight DateTime per calendar day from from to thru, both included. Times of
        /// day are dropped, so 23:00 on the 3rd through 01:00 on the 5th still gives three days.
        /// </summary>
        public IEnumerable<DateTime> EachDay(DateTime from, DateTime thru)
        {
            for (var day = from.Date; day.Date <= thru.Date; day = day.AddDays(1))
                yield return day;
        }
        /// <summary>
        /// Bound to the two date inputs. Editing them changes nothing on screen until Filtrar
        /// reloads, and null means the defaults chosen in CargarAsistencia.
        /// </summary>
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFin { get; set; }
        /// <summary>
        /// Days shown for every employee, in date order. Only CargarAsistencia fills it.
        /// </summary>
        private List<Dia> Dias = new List<Dia>();

        /// <summary>
        /// One calendar day of the range, with its weekday name in Mexican Spanish.
        /// </summary>
        public class Dia
        {
            /// <summary>
            /// The day itself. Matching and display use only its date part.
            /// </summary>
            public DateTime dia { get; set; }
            /// <summary>
            /// Every Dia creates its own es-MX culture, so Nombre does not depend on the browser's
            /// culture. GetAttendance relies on this name to recognise Saturdays.
            /// </summary>
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("es-MX");
            public string Nombre
            {
                get
                {
                    // Returns the es-MX name of the weekday. GetAttendance compares it with the
                    // exact text sábado to choose the Saturday rules, and the day column shows it
                    // beside the date.
                    return culture.DateTimeFormat.GetDayName(dia.DayOfWeek);
                }
            }
        }
        private class semana
        {
        }

        /// <summary>
        /// The four punch times chosen for one employee on one day. DateTime.MinValue marks a slot
        /// with no punch, and the table shows such a slot as a dash.
        /// </summary>
        public class Attendance
        {
            public DateTime Entrada { get; set; }
            public DateTime InicioDescanso { get; set; }
            public DateTime FinDescanso { get; set; }
            public DateTime Salida { get; set; }
            /// <summary>
            /// Worked time for the day: entry to exit, minus the break. For entry 08:00, break
            /// 13:05 to 14:10 and exit 18:00, it gives 10:00 minus 1:05, which is 8:55. With both
            /// break slots empty their difference is zero, so on Saturdays the result is simply
            /// exit minus entry.
            /// </summary>
            public TimeSpan Asistencia
            {
                get
                {
                    // A day with no entry punch yields TimeSpan.MinValue. This negative value
                    // appears as a dash in the hours column and is skipped by TotalAtendance.
                    if (Entrada == DateTime.MinValue)
                        return TimeSpan.MinValue;

                    TimeSpan descanso = (InicioDescanso == DateTime.MinValue || FinDescanso == DateTime.MinValue) ? TimeSpan.Zero : FinDescanso - InicioDescanso;
                    return (Salida - Entrada) - descanso;
                }

            }
        }
        /// <summary>
        /// Punches for the loaded range, sorted by UTC time. Every CargarAsistencia call replaces
        /// the whole list, and every render reads it.
        /// </summary>
        List<AttendanceRecordInfo> ListaAsistencia = new List<AttendanceRecordInfo>();

        /// <summary>
        /// Selects the employee's punches for one day and assigns them to slots by fixed clock
        /// windows; any slot without a punch becomes DateTime.MinValue. It runs for every employee
        /// and day during rendering, and again for each day inside TotalAtendance, so its cost
        /// grows with employees times days times punches.
        /// </summary>
        public Attendance GetAttendance(Empleado empleado, Dia dia)
        {

            // A punch belongs to the employee when PersonID equals Num_Empleado written as plain
            // decimal text, so employee 18 matches 18 but not 018. The day is matched on the date
            // of AttendanceDateTimeFormated, not on the UTC time.
            var asistencia = ListaAsistencia.Where(x => x.PersonID == empleado.Num_Empleado.ToString()).ToList().Where(x => x.AttendanceDateTimeFormated.Date == dia.dia.Date).ToList();
            asistencia.OrderBy(x => x.AttendanceDateTimeFormated).ToList();

            // Saturday uses a two-punch schedule with no break. The test compares the es-MX
            // weekday name, so any other day name falls through to the weekday branch.
            if (dia.Nombre == "sábado")
            {
                // Entry is the first punch strictly before 11:45 that day. Each boundary is built
                // by appending a clock time to the day's short date string and parsing the result
                // back, both under the current culture.
                DateTime? Entrada = asistencia.Where(x => x.AttendanceDateTimeFormated < DateTime.Parse($"{dia.dia.Date.ToShortDateString()} 11:45"))?.ToList().FirstOrDefault()?.AttendanceDateTimeFormated;
                // Left null so that both break slots become MinValue and cancel out in
                // Attendance.Asistencia.
                DateTime? InicioDescanso = null;
                DateTime? FinDescanso = null;
                // Exit is the first punch strictly after 11:45. With punches at 07:58, 12:02 and
                // 13:10 it picks 12:02, and a punch at exactly 11:45 fits neither slot.
                DateTime? Salida = asistencia.Where(x => x.AttendanceDateTimeFormated > DateTime.Parse($"{dia.dia.Date.ToShortDateString()} 11:45"))?.ToList().FirstOrDefault()?.AttendanceDateTimeFormated;

                return new Attendance { Entrada = Entrada ?? DateTime.MinValue, InicioDescanso = InicioDescanso ?? DateTime.MinValue, FinDescanso = FinDescanso ?? DateTime.MinValue, Salida = Salida ?? DateTime.MinValue };
            }
            else
            {
                // Weekday entry follows the same rule as Saturday: the first punch strictly before
                // 11:45.
                DateTime? Entrada = asistencia.Where(x => x.AttendanceDateTimeFormated < DateTime.Parse($"{dia.dia.Date.ToShortDateString()} 11:45"))?.ToList().FirstOrDefault()?.AttendanceDateTimeFormated;

                // Break start is the first punch strictly between 12:30 and 13:29. A punch at
                // exactly 12:30, or at any moment from 13:29 through 13:30, falls outside both
                // break windows.
                DateTime? InicioDescanso = asistencia.Where(x => x.AttendanceDateTimeFormated > DateTime.Parse($"{dia.dia.Date.ToShortDateString()} 12:30") && x.AttendanceDateTimeFormated < DateTime.Parse($"{dia.dia.Date.ToShortDateString()} 13:29"))?.ToList().FirstOrDefault()?.AttendanceDateTimeFormated;

                // Break end is the first punch strictly between 13:30 and 14:55. With punches at
                // 13:02 and 14:07, the day shows a break from 13:02 to 14:07.
                DateTime? FinDescanso = asistencia.Where(x => x.AttendanceDateTimeFormated > DateTime.Parse($"{dia.dia.Date.ToShortDateString()} 13:30") && x.AttendanceDateTimeFormated < DateTime.Parse($"{dia.dia.Date.ToShortDateString()} 14:55"))?.ToList().FirstOrDefault()?.AttendanceDateTimeFormated;

                // Exit is the first punch after 15:45, not the last, so with punches at 17:50 and
                // 18:20 the exit is 17:50. Punches from 14:55 through 15:45 fill no slot.
                DateTime? Salida = asistencia.Where(x => x.AttendanceDateTimeFormated > DateTime.Parse($"{dia.dia.Date.ToShortDateString()} 15:45"))?.ToList().FirstOrDefault()?.AttendanceDateTimeFormated;

                // Nulls become MinValue, so callers check a single sentinel instead of handling
                // nullable times.
                return new Attendance { Entrada = Entrada ?? DateTime.MinValue, InicioDescanso = InicioDescanso ?? DateTime.MinValue, FinDescanso = FinDescanso ?? DateTime.MinValue, Salida = Salida ?? DateTime.MinValue };
            }
        }
        /// <summary>
        /// Sums the daily worked time across all loaded days and formats it as hours and minutes.
        /// </summary>
        public string TotalAtendance(Empleado empleado)
        {
            TimeSpan Asistencia = TimeSpan.Zero;
            foreach (Dia dia in Dias)
            {
                // Each day is recomputed from ListaAsistencia rather than taken from an earlier
                // result.
                var atendence = GetAttendance(empleado, dia).Asistencia;
                // Only positive days are added. Days without an entry, which return
                // TimeSpan.MinValue, and any other negative result leave the total unchanged.
                if (atendence > TimeSpan.Zero)
                    Asistencia = Asistencia + atendence;
            }
            // Hours come from TotalHours cut to a whole number, so totals beyond 24 are not rolled
            // into days: 9:00 plus 8:55 plus 9:10 gives 27:05. The 00 format pads to at least two
            // digits and grows as needed, so 105 hours prints as 105.
            return ((int)Asistencia.TotalHours).ToString("00") + ":" + Asistencia.Minutes.ToString("00");
        }
        /// <summary>
        /// Handler for the department selector. It stores the choice and, for a non-null
        /// department, shows only employees whose FormadePagoId equals its DepartamentoId.
        /// </summary>
        private async Task CargarEmpleadosFiltro(Departamento item)
        {
            DepartamentoSeleccionado = item;
            // A cleared selection returns early and leaves Empleados as it was last filtered. Only
            // Cargar restores the full list.
            if (item == null)
            {
                return;
            }
            else
            {
                Empleados = TodosLosEmpleados.Where(x => x.FormadePagoId == item.DepartamentoId).ToList();
            }
            // Requests a redraw with the new list.
            StateHasChanged();

        }

        /// <summary>
        /// Click handler of the Filtrar button. It reloads Dias and the punches for the current
        /// FechaInicio and FechaFin and leaves the employee list as it is. CargarAsistencia
        /// requests its own redraw once the punches arrive.
        /// </summary>
        private void Filtrar(MouseEventArgs e)
        {
            CargarAsistencia();
        }

        /// <summary>
        /// Writes the whole page. The filter card is always present; the employee attendance card
        /// and the raw records card follow once _render is true. Each local helper opens a region,
        /// so its internal sequence numbers restart at 0, and the same helper can be called twice
        /// under one parent using different outer sequence numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Adds an h5 Texto heading. The id attribute is added only when one is given.
            void AgregarTitulo(RenderTreeBuilder destino, int secuencia, string texto, string id)
            {
                destino.OpenRegion(secuencia);
                destino.OpenComponent<Texto>(0);
                destino.AddAttribute(1, "Typo", Typo.h5);
                destino.AddAttribute(2, "Class", "mb-0");
                if (id != null)
                    destino.AddAttribute(3, "id", id);
                destino.AddAttribute(4, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(0, texto)));
                destino.CloseComponent();
                destino.CloseRegion();
            }

            // Adds a labelled date input column. The value is passed in and written back through
            // asignar, so the same helper serves both FechaInicio and FechaFin.
            void AgregarFecha(RenderTreeBuilder destino, int secuencia, string etiqueta, DateTime? valor, Action<DateTime?> asignar)
            {
                destino.OpenRegion(secuencia);
                destino.OpenElement(0, "div");
                destino.AddAttribute(1, "class", "col-sm-3");
                destino.OpenElement(2, "div");
                destino.AddAttribute(3, "class", "form-group");
                destino.OpenComponent<InputLabel>(4);
                destino.AddAttribute(5, "for", "fechapago");
                destino.AddAttribute(6, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, etiqueta)));
                destino.CloseComponent();
                destino.OpenComponent<InputFecha<DateTime?>>(7);
                destino.AddAttribute(8, "Value", valor);
                // Creating the callback with this as receiver makes Blazor re-render this
                // component after the assignment, so the input keeps showing the stored value.
                destino.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, asignar));
                destino.CloseComponent();
                destino.CloseElement();
                destino.CloseElement();
                destino.CloseRegion();
            }

            // Adds an Enlace button link with an icon and a label. The d-none d-sm-inline-block
            // classes hide the label on the smallest screens.
            void AgregarEnlace(RenderTreeBuilder destino, int secuencia, string clase, string href, string icono, string texto)
            {
                destino.OpenRegion(secuencia);
                destino.OpenComponent<Enlace>(0);
                destino.AddAttribute(1, "Class", clase);
                destino.AddAttribute(2, "Href", href);
                destino.AddAttribute(3, "ChildContent", (RenderFragment)(enlace =>
                {
                    enlace.OpenComponent<Icono>(0);
                    enlace.AddAttribute(1, "Icon", icono);
                    enlace.AddAttribute(2, "data-fa-transform", "shrink-3 down-2");
                    enlace.CloseComponent();
                    enlace.OpenComponent<Texto>(3);
                    enlace.AddAttribute(4, "Typo", Typo.normal);
                    enlace.AddAttribute(5, "Class", "d-none d-sm-inline-block ml-1");
                    enlace.AddAttribute(6, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(0, texto)));
                    enlace.CloseComponent();
                }));
                destino.CloseComponent();
                destino.CloseRegion();
            }

            // Adds a card with one CardPerfil tile per employee in Empleados. Every tile gets the
            // same edit, details and documents routes, plus that employee's PersonaId and Foto;
            // the delete action is hidden and details is shown.
            void AgregarPerfiles(RenderTreeBuilder destino, int secuencia)
            {
                destino.OpenRegion(secuencia);
                destino.OpenComponent<CardContenido>(0);
                destino.AddAttribute(1, "Class", "card-body bg-light p-0");
                destino.AddAttribute(2, "ChildContent", (RenderFragment)(contenido =>
                {
                    // ListadoGenerico receives Empleados as Listado, and the tile loop inside
                    // reads the same property.
                    contenido.OpenComponent<ListadoGenerico<Empleado>>(0);
                    contenido.AddAttribute(1, "Listado", Empleados);
                    contenido.AddAttribute(2, "HayRegistrosCompleto", (RenderFragment)(listado =>
                    {
                        listado.OpenElement(0, "div");
                        listado.AddAttribute(1, "class", "row no-gutters text-center fs--4");
                        foreach (var empleado in Empleados)
                        {
                            listado.OpenComponent<CardPerfil>(2);
                            listado.AddAttribute(3, "Nombre", empleado.Nombre);
                            listado.AddAttribute(4, "UrlEditar", "editar-personas");
                            listado.AddAttribute(5, "UrlDetalles", "detalles-persona");
                            listado.AddAttribute(6, "UrlDocumentos", "empleados");
                            listado.AddAttribute(7, "Id", empleado.PersonaId);
                            listado.AddAttribute(8, "Imagen", empleado.Foto);
                            listado.AddAttribute(9, "VerBorrar", false);
                            listado.AddAttribute(10, "VerDetalles", true);
                            listado.CloseComponent();
                        }
                        listado.CloseElement();
                    }));
                    contenido.CloseComponent();
                }));
                destino.CloseComponent();
                destino.CloseRegion();
            }

            // Adds a footer holding the pager, which passes each page choice to
            // paginaSeleccionada.
            void AgregarPaginacion(RenderTreeBuilder destino, int secuencia)
            {
                destino.OpenRegion(secuencia);
                destino.OpenComponent<CardAcciones>(0);
                destino.AddAttribute(1, "Class", "card-footer border-top d-flex justify-content-center");
                destino.AddAttribute(2, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Paginacion>(0);
                    acciones.AddAttribute(1, "PaginaActual", paginaActual);
                    acciones.AddAttribute(2, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, paginaSeleccionada));
                    acciones.AddAttribute(3, "PaginasTotales", paginasTotales);
                    acciones.CloseComponent();
                }));
                destino.CloseComponent();
                destino.CloseRegion();
            }

            // Filter card with a title, the two date inputs and the Filtrar button. It does not
            // depend on loaded data, so it appears from the very first render.
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(0);
                tarjeta.AddAttribute(1, "Class", "card-header");
                tarjeta.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(0, "div");
                    cabecera.AddAttribute(1, "class", "row align-items-center");
                    cabecera.OpenElement(2, "div");
                    cabecera.AddAttribute(3, "class", "col");
                    AgregarTitulo(cabecera, 4, "Filtrar", null);
                    cabecera.CloseElement();
                    cabecera.CloseElement();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(3);
                tarjeta.AddAttribute(4, "Class", "card-body bg-light border-top");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(0, "div");
                    contenido.AddAttribute(1, "class", "form-row");
                    // These lambdas are the asignar callbacks; each writes the chosen date
                    // straight into its bound property.
                    AgregarFecha(contenido, 2, "Fecha Inicio", FechaInicio, valor => FechaInicio = valor);
                    AgregarFecha(contenido, 3, "Fecha Fin", FechaFin, valor => FechaFin = valor);
                    contenido.CloseElement();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardAcciones>(6);
                tarjeta.AddAttribute(7, "Class", "card-footer border-top text-right");
                tarjeta.AddAttribute(8, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Boton>(0);
                    acciones.AddAttribute(1, "Class", "btn btn-falcon-default btn-sm mr-2");
                    // The button only reloads attendance. The department filter and the employee
                    // list stay as they are.
                    acciones.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Filtrar));
                    acciones.AddAttribute(3, "ChildContent", (RenderFragment)(boton =>
                    {
                        boton.OpenComponent<Icono>(0);
                        boton.AddAttribute(1, "Icon", "fas fa-check fs--2 mr-1");
                        boton.CloseComponent();
                        boton.AddContent(2, "Filtrar");
                    }));
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // Everything below reads Empleados, Dias and ListaAsistencia, so it waits until
            // OnInitializedAsync sets _render.
            if (_render)
            {
                builder.OpenComponent<Card>(3);
                builder.AddAttribute(4, "Class", "card");
                builder.AddAttribute(5, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(0);
                    tarjeta.AddAttribute(1, "Class", "card-header bg-light");
                    tarjeta.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenElement(0, "div");
                        cabecera.AddAttribute(1, "class", "row align-items-center");
                        cabecera.OpenElement(2, "div");
                        cabecera.AddAttribute(3, "class", "col");
                        // Employee card header: the title, links to the records and create pages,
                        // and the department selector.
                        AgregarTitulo(cabecera, 4, "Empleados", "followers");
                        cabecera.CloseElement();
                        cabecera.OpenElement(5, "div");
                        cabecera.AddAttribute(6, "id", "persona-table-actions");
                        AgregarEnlace(cabecera, 7, "btn btn-falcon-default btn-sm mr-2", "expedientes-empleados", "fas fa-folder-open", "Expedientes");
                        AgregarEnlace(cabecera, 8, "btn btn-falcon-default btn-sm", "crear-personas", "fas fa-plus", "Nuevo");
                        cabecera.CloseElement();
                        cabecera.OpenElement(9, "div");
                        cabecera.AddAttribute(10, "class", "col");
                        cabecera.OpenElement(11, "form");
                        cabecera.OpenElement(12, "div");
                        cabecera.AddAttribute(13, "class", "row no-gutters");
                        cabecera.OpenElement(14, "div");
                        cabecera.AddAttribute(15, "class", "col d-md-block d-none");
                        cabecera.OpenElement(16, "div");
                        cabecera.AddAttribute(17, "class", "col-sm-6");
                        // Select2 lists ListaDepartamentos by Nombre. Value and ValueChanged bind
                        // it to DepartamentoSeleccionado, and ValueExpression names that property
                        // for the component.
                        cabecera.OpenComponent<Select2<Departamento>>(18);
                        cabecera.AddAttribute(19, "Placeholder", "Departamentos");
                        cabecera.AddAttribute(20, "Id", "simple-departamento");
                        cabecera.AddAttribute(21, "Data", ListaDepartamentos);
                        cabecera.AddAttribute(22, "TextExpression", new Func<Departamento, string>(departamento => departamento.Nombre));
                        cabecera.AddAttribute(23, "ValueExpression", (Expression<Func<Departamento>>)(() => DepartamentoSeleccionado));
                        cabecera.AddAttribute(24, "Value", DepartamentoSeleccionado);
                        // A changed selection goes through CargarEmpleadosFiltro, which also
                        // stores the value, rather than being assigned to the property directly.
                        cabecera.AddAttribute(25, "ValueChanged", EventCallback.Factory.Create<Departamento>(this, departamento => CargarEmpleadosFiltro(departamento)));
                        cabecera.CloseComponent();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardContenido>(3);
                    tarjeta.AddAttribute(4, "ChildContent", (RenderFragment)(contenido =>
                    {
                        // Each employee gets two tables. The first is a one-row summary with
                        // number, name and an actions menu; the second lists each day and ends
                        // with a total row.
                        foreach (var empleado in Empleados)
                        {
                            contenido.OpenElement(0, "div");
                            contenido.AddAttribute(1, "class", "falcon-data-table table-responsive");
                            contenido.OpenElement(2, "table");
                            contenido.AddAttribute(3, "class", "table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200");
                            contenido.AddMarkupContent(4, "<thead class=\"bg-200 text-900\"><tr><th class=\"align-middle sort\">Numero</th><th class=\"align-middle sort\">Nombre</th><th class=\"align-middle sort\">Asistencia</th></tr></thead>");
                            contenido.OpenElement(5, "tbody");
                            contenido.AddAttribute(6, "id", "facturas");
                            contenido.OpenElement(7, "tr");
                            contenido.AddAttribute(8, "class", "btn-reveal-trigger");
                            contenido.OpenElement(9, "td");
                            contenido.AddAttribute(10, "class", "py-2 align-middle");
                            contenido.AddContent(11, empleado.Num_Empleado);
                            contenido.CloseElement();
                            contenido.OpenElement(12, "td");
                            contenido.AddAttribute(13, "class", "py-2 align-middle");
                            contenido.AddContent(14, empleado.Nombre);
                            contenido.CloseElement();
                            contenido.OpenElement(15, "td");
                            contenido.AddAttribute(16, "class", "py-2 align-middle white-space-nowrap");
                            contenido.OpenComponent<Desplegable<string>>(17);
                            contenido.AddAttribute(18, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
                            contenido.AddAttribute(19, "ClassDropdown", "dropdown text-sans-serif");
                            contenido.AddAttribute(20, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                            contenido.AddAttribute(21, "InitialTip", (RenderFragment)(tip =>
                            {
                                tip.OpenComponent<Icono>(0);
                                tip.AddAttribute(1, "Icon", "fas fa-ellipsis-h fs--1");
                                tip.CloseComponent();
                            }));
                            contenido.AddAttribute(22, "ChildContent", (RenderFragment)(menu =>
                            {
                                // The record link needs a real id, so an employee whose EmpleadoId
                                // is Guid.Empty gets an empty menu.
                                if (empleado.EmpleadoId != Guid.Empty)
                                {
                                    menu.OpenComponent<DesplegableLink>(0);
                                    menu.AddAttribute(1, "Href", $"empleados/{empleado.EmpleadoId}/documentos");
                                    menu.AddAttribute(2, "ChildContent", (RenderFragment)(opcion =>
                                    {
                                        opcion.OpenComponent<Icono>(0);
                                        opcion.AddAttribute(1, "Icon", "fas fa-folder-open");
                                        opcion.CloseComponent();
                                        opcion.AddContent(2, " Expediente");
                                    }));
                                    menu.CloseComponent();
                                }
                            }));
                            contenido.CloseComponent();
                            contenido.CloseElement();
                            contenido.CloseElement();
                            contenido.CloseElement();
                            contenido.CloseElement();
                            contenido.CloseElement();

                            contenido.OpenElement(23, "div");
                            contenido.AddAttribute(24, "class", "falcon-data-table table-responsive");
                            contenido.OpenElement(25, "table");
                            contenido.AddAttribute(26, "class", "table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200");
                            contenido.AddMarkupContent(27, "<thead class=\"bg-200 text-900\"><tr><th class=\"align-middle sort\"></th><th class=\"align-middle sort\">Dia</th><th class=\"align-middle sort\">Entrada</th><th class=\"align-middle sort\">Ini Descanso</th><th class=\"align-middle sort\">Fin Descanso</th><th class=\"align-middle sort\">Salida</th><th class=\"align-middle sort\">Horas</th></tr></thead>");
                            contenido.OpenElement(28, "tbody");
                            contenido.AddAttribute(29, "id", "facturas");
                            // One row per Dia, in range order. GetAttendance is called once per
                            // row, and its result feeds all the cells of that row.
                            foreach (Dia dia in Dias)
                            {
                                var asistencia = GetAttendance(empleado, dia);
                                contenido.OpenElement(30, "tr");
                                contenido.AddAttribute(31, "class", "btn-reveal-trigger");
                                contenido.AddMarkupContent(32, "<td>-</td>");
                                contenido.OpenElement(33, "td");
                                contenido.AddAttribute(34, "class", "py-2 align-middle");
                                contenido.AddContent(35, $"{dia.Nombre} ({dia.dia.ToShortDateString()})");
                                contenido.CloseElement();
                                contenido.OpenElement(36, "td");
                                contenido.AddAttribute(37, "class", "py-2 align-middle ");
                                // HH\\:mm escapes the colon so it always prints as a literal
                                // colon, not the culture's time separator. A MinValue slot shows
                                // as a dash.
                                contenido.AddContent(38, asistencia.Entrada == DateTime.MinValue ? "-" : asistencia.Entrada.ToString("HH\\:mm"));
                                contenido.CloseElement();
                                contenido.OpenElement(39, "td");
                                contenido.AddAttribute(40, "class", "py-2 align-middle ");
                                contenido.AddContent(41, asistencia.InicioDescanso == DateTime.MinValue ? "-" : asistencia.InicioDescanso.ToString("HH\\:mm"));
                                contenido.CloseElement();
                                contenido.OpenElement(42, "td");
                                contenido.AddAttribute(43, "class", "py-2 align-middle ");
                                contenido.AddContent(44, asistencia.FinDescanso == DateTime.MinValue ? "-" : asistencia.FinDescanso.ToString("HH\\:mm"));
                                contenido.CloseElement();
                                contenido.OpenElement(45, "td");
                                contenido.AddAttribute(46, "class", "py-2 align-middle ");
                                contenido.AddContent(47, asistencia.Salida == DateTime.MinValue ? "-" : asistencia.Salida.ToString("HH\\:mm"));
                                contenido.CloseElement();
                                contenido.OpenElement(48, "td");
                                contenido.AddAttribute(49, "class", "py-2 align-middle ");
                                // Negative durations, including the MinValue returned when there
                                // is no entry, show as a dash. Other values print in the default
                                // TimeSpan form, such as 08:55:00. The cast to object lets the
                                // conditional return either a string or a TimeSpan.
                                contenido.AddContent(50, asistencia.Asistencia < TimeSpan.Zero ? "-" : (object)asistencia.Asistencia);
                                contenido.CloseElement();
                                contenido.CloseElement();
                            }
                            contenido.OpenElement(51, "tr");
                            contenido.AddAttribute(52, "class", "btn-reveal-trigger");
                            // Six filler cells place the total in the seventh column, under Horas.
                            contenido.AddMarkupContent(53, "<td>-</td><td class=\"py-2 align-middle\">Total</td><td class=\"py-2 align-middle \"></td><td class=\"py-2 align-middle \"></td><td class=\"py-2 align-middle \"></td><td class=\"py-2 align-middle \"></td>");
                            contenido.OpenElement(54, "td");
                            contenido.AddAttribute(55, "class", "py-2 align-middle ");
                            // TotalAtendance walks Dias again and recomputes every day. This cell
                            // agrees with the day rows because both use GetAttendance on the same
                            // data.
                            contenido.AddContent(56, TotalAtendance(empleado));
                            contenido.CloseElement();
                            contenido.CloseElement();
                            contenido.CloseElement();
                            contenido.CloseElement();
                            contenido.CloseElement();
                        }
                    }));
                    tarjeta.CloseComponent();

                    // The profile tiles and pager go below the tables in the same card, at
                    // sequence numbers 5 and 6, after the header at 0 and the content at 3.
                    AgregarPerfiles(tarjeta, 5);
                    AgregarPaginacion(tarjeta, 6);
                }));
                builder.CloseComponent();

                // Records card: a table of raw punches with PersonID, UTC time, the formatted time
                // used for matching, and AttendanceDateTime. Its rows are filled only when
                // debug_render is true.
                builder.OpenComponent<Card>(6);
                builder.AddAttribute(7, "Class", "card");
                builder.AddAttribute(8, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(0);
                    tarjeta.AddAttribute(1, "Class", "card-header bg-light");
                    tarjeta.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenElement(0, "div");
                        cabecera.AddAttribute(1, "class", "row align-items-center");
                        cabecera.OpenElement(2, "div");
                        cabecera.AddAttribute(3, "class", "col");
                        AgregarTitulo(cabecera, 4, "Registros", "followers");
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardContenido>(3);
                    tarjeta.AddAttribute(4, "ChildContent", (RenderFragment)(contenido =>
                    {
                        contenido.OpenElement(0, "div");
                        contenido.AddAttribute(1, "class", "falcon-data-table table-responsive");
                        contenido.OpenElement(2, "table");
                        contenido.AddAttribute(3, "class", "table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200");
                        contenido.AddMarkupContent(4, "<thead class=\"bg-200 text-900\"><tr><th class=\"align-middle sort\">PersonID</th><th class=\"align-middle sort\">Nombre</th><th class=\"align-middle sort\">Asistencia</th><th class=\"align-middle sort\">AttendanceDateTime</th></tr></thead>");
                        contenido.OpenElement(5, "tbody");
                        contenido.AddAttribute(6, "id", "facturas");
                        // Without debug_render, the table keeps only its header.
                        if (debug_render)
                        {
                            foreach (var registro in ListaAsistencia)
                            {
                                contenido.OpenElement(7, "tr");
                                contenido.AddAttribute(8, "class", "btn-reveal-trigger");
                                contenido.OpenElement(9, "td");
                                contenido.AddAttribute(10, "class", "py-2 align-middle");
                                contenido.AddContent(11, registro.PersonID);
                                contenido.CloseElement();
                                contenido.OpenElement(12, "td");
                                contenido.AddAttribute(13, "class", "py-2 align-middle");
                                contenido.AddContent(14, registro.AttendanceUTCTime);
                                contenido.CloseElement();
                                contenido.OpenElement(15, "td");
                                contenido.AddAttribute(16, "class", "py-2 align-middle");
                                contenido.AddContent(17, registro.AttendanceDateTimeFormated);
                                contenido.CloseElement();
                                contenido.OpenElement(18, "td");
                                contenido.AddAttribute(19, "class", "py-2 align-middle");
                                contenido.AddContent(20, registro.AttendanceDateTime);
                                contenido.CloseElement();
                                contenido.CloseElement();
                            }
                        }
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    // The same profile tiles and pager are added here as well, driven by the same
                    // Empleados and paginaActual.
                    AgregarPerfiles(tarjeta, 5);
                    AgregarPaginacion(tarjeta, 6);
                }));
                builder.CloseComponent();
            }
        }
    }

}
