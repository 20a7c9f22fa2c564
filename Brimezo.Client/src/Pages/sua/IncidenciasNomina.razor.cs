/*
 * Lets an administrator list, capture, edit and delete payroll incidents for the selected employer
 * registration and date range. Changing the registration or either date reruns Cargar, which
 * reloads that registration's employees and the incidents in the range. AbrirCaptura fills Edicion
 * and opens the modal. Guardar and Borrar call the API and then reload through Cargar, so the
 * table always comes from the server. Etiqueta, ClaseTipo and AyudaTipo give the label, badge
 * class and help text for an incident type.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Client.Pages.sua;

// UI de incidencias de nómina: horas extra, incapacidades, faltas y vacaciones por rango.
// Se capturan aquí y se aplican solas al preparar el recibo del periodo que las contiene.
[Authorize(Roles = "admin")]
[Route("/incidencias-nomina")]
public partial class IncidenciasNomina
{
    private List<RegistroPatronalDTO> Registros = new();
    private List<EmpleadoSuaDTO> Empleados = new();
    private List<IncidenciaNominaDTO> Incidencias = new();
    /// <summary>
    /// An empty string means no registration is chosen; the markup then shows only the prompt and
    /// disables the new-incident button.
    /// </summary>
    private string RegistroSel = "";
    /// <summary>
    /// Held as a string because the employee select binds to text; Guardar parses it as a Guid
    /// before sending.
    /// </summary>
    private string EmpleadoSel = "";
    /// <summary>
    /// The default window runs from three months back to one month ahead of today; Hasta is never
    /// checked to be after Desde.
    /// </summary>
    private DateTime Desde = DateTime.Today.AddMonths(-3);
    private DateTime Hasta = DateTime.Today.AddMonths(1);
    private bool Cargando;
    private bool Guardando;
    private bool VerCaptura;
    /// <summary>
    /// Stays null until AbrirCaptura runs; the modal body renders only when it is set.
    /// </summary>
    private GuardarIncidenciaNominaDTO? Edicion;

    [Inject] private IRepositorio repositorio { get; set; } = null!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private NavigationManager navigationManager { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// A failed request leaves Registros empty with no message, so the page stays on the selection
    /// prompt.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var res = await repositorio.Get<List<RegistroPatronalDTO>>("api/Sua/registros-patronales");
        if (!res.Error)
            Registros = res.Response ?? new();
        if (Registros.Count > 0)
        {
            // The first registration is selected automatically so the table loads without user
            // action.
            RegistroSel = Registros[0].RegistroPatronalId.ToString();
            await Cargar();
        }
    }

    /// <summary>
    /// If the employee request fails, the previous Empleados list is kept with no message. If the
    /// incident request fails, an error is shown and the previous Incidencias list is kept.
    /// </summary>
    private async Task Cargar()
    {
        if (string.IsNullOrEmpty(RegistroSel))
        {
            Incidencias.Clear();
            Empleados.Clear();
            return;
        }

        Cargando = true;
        // Repaints before the awaits so the spinner shows while the requests run.
        StateHasChanged();

        var em = await repositorio.Get<List<EmpleadoSuaDTO>>($"api/Sua/empleados?registroPatronalId={RegistroSel}");
        if (!em.Error)
            Empleados = em.Response ?? new();

        // Dates are sent as yyyy-MM-dd, so any time of day is dropped.
        var url = $"api/Sua/incidencias?registroPatronalId={RegistroSel}&desde={Desde:yyyy-MM-dd}&hasta={Hasta:yyyy-MM-dd}";
        var res = await repositorio.Get<List<IncidenciaNominaDTO>>(url);
        if (res.Error)
            await mostrarMensajes.MostrarMensajeError(await res.GetBody());
        else
            Incidencias = res.Response ?? new();

        Cargando = false;
        StateHasChanged();
    }

    private void AbrirCaptura(IncidenciaNominaDTO? existente)
    {
        if (existente is null)
        {
            // A new incident starts as one day of overtime today, with a 25% vacation premium
            // ready in case the type is switched to vacations.
            Edicion = new GuardarIncidenciaNominaDTO
            {
                Tipo = TipoIncidenciaNomina.HorasExtra,
                FechaInicio = DateTime.Today,
                FechaFin = DateTime.Today,
                Dias = 1,
                PrimaVacacionalPorcentaje = 25m,
            };
            // With exactly one employee that employee is preselected; otherwise the user must
            // choose.
            EmpleadoSel = Empleados.Count == 1 ? Empleados[0].EmpleadoId.ToString() : "";
        }
        else
        {
            // Fields are copied into a new DTO, so edits in the modal do not change the listed row
            // until the reload.
            Edicion = new GuardarIncidenciaNominaDTO
            {
                IncidenciaNominaId = existente.IncidenciaNominaId,
                EmpleadoId = existente.EmpleadoId,
                Tipo = existente.Tipo,
                FechaInicio = existente.FechaInicio,
                FechaFin = existente.FechaFin,
                Dias = existente.Dias,
                Horas = existente.Horas,
                TipoHoras = existente.TipoHoras,
                TipoIncapacidad = existente.TipoIncapacidad,
                FolioIncapacidad = existente.FolioIncapacidad,
                ImportePagadoPatron = existente.ImportePagadoPatron,
                PrimaVacacionalPorcentaje = existente.PrimaVacacionalPorcentaje > 0 ? existente.PrimaVacacionalPorcentaje : 25m,
                Notas = existente.Notas,
            };
            EmpleadoSel = existente.EmpleadoId.ToString();
        }
        VerCaptura = true;
    }

    /// <summary>
    /// Both create and edit use the same POST; a null IncidenciaNominaId marks a new incident. The
    /// Guid in the response is not used.
    /// </summary>
    private async Task Guardar()
    {
        if (Edicion is null) return;
        if (!Guid.TryParse(EmpleadoSel, out var empleadoId))
        {
            await mostrarMensajes.MostrarMensajeError("Selecciona el empleado.");
            return;
        }
        Edicion.EmpleadoId = empleadoId;

        Guardando = true;
        var res = await repositorio.Post<GuardarIncidenciaNominaDTO, Guid>("api/Sua/incidencias", Edicion);
        Guardando = false;
        // On failure the modal stays open and keeps the entered values, so the user can correct
        // them and retry.
        if (res.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await res.GetBody());
            return;
        }
        VerCaptura = false;
        await mostrarMensajes.MostrarMensajeExitoso("Incidencia guardada; se aplicará al preparar el recibo del periodo.");
        await Cargar();
    }

    private async Task Borrar(IncidenciaNominaDTO i)
    {
        var conf = await JS.Confirm("Borrar incidencia",
            $"{Etiqueta(i.Tipo)} de {i.Empleado}, {i.FechaInicio:dd-MMM-yy} al {i.FechaFin:dd-MMM-yy}. ¿Borrar?",
            IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.warning);
        // Nothing is deleted unless the user confirms.
        if (!conf) return;
        var res = await repositorio.Delete($"api/Sua/incidencias/{i.IncidenciaNominaId}");
        if (res.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await res.GetBody());
            return;
        }
        await Cargar();
    }

    /// <summary>
    /// Any type that is not matched falls to "Vacaciones", and the same fallback applies in
    /// ClaseTipo and AyudaTipo.
    /// </summary>
    private static string Etiqueta(TipoIncidenciaNomina tipo) => tipo switch
    {
        TipoIncidenciaNomina.HorasExtra => "Horas extra",
        TipoIncidenciaNomina.Incapacidad => "Incapacidad",
        TipoIncidenciaNomina.Falta => "Falta",
        _ => "Vacaciones"
    };

    private static string ClaseTipo(TipoIncidenciaNomina tipo) => tipo switch
    {
        TipoIncidenciaNomina.HorasExtra => "badge-soft-primary",
        TipoIncidenciaNomina.Incapacidad => "badge-soft-danger",
        TipoIncidenciaNomina.Falta => "badge-soft-warning",
        _ => "badge-soft-info"
    };

    private static string AyudaTipo(TipoIncidenciaNomina tipo) => tipo switch
    {
        TipoIncidenciaNomina.HorasExtra => "Percepción 019. Dentro del límite de ley (3 h diarias, 3 días por semana) se exenta el 50% sin pasar de 5 UMA por semana; con salario mínimo la exención es del 100%. Lo que rebase el límite va gravado.",
        TipoIncidenciaNomina.Incapacidad => "Deducción 006 más el nodo Incapacidades del complemento. El subsidio lo paga el IMSS directo al trabajador; esos días no cotizan (art. 31-IV LSS) y salen de la base gravable.",
        TipoIncidenciaNomina.Falta => "Deducción 020 (ausentismo). Los días no cotizan salvo la cuota fija de enfermedades y maternidad y la aportación de vivienda (art. 31-I LSS), y salen de la base gravable.",
        _ => "Los días de vacaciones se pagan como sueldo normal y sí cotizan; lo que se agrega es la prima vacacional (percepción 021), exenta hasta 15 UMA por ejercicio."
    };
}
