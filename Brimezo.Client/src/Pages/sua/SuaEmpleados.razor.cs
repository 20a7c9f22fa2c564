/*
 * Builds an admin page in code where staff choose an employer registration, then assign or remove
 * its employees, edit their integrated daily wage in a modal, and view each employee's deduction
 * for a 7, 14 or 15 day period. BuildRenderTree reads only the component's fields. Event handlers
 * change those fields, call the repository, and Blazor re-renders after each handler. RegistroSel
 * is the shared key: Cargar uses it to fetch the assigned employees and then the unassigned list,
 * and ends with CargarParte, which fetches the deduction summary for RegistroSel and Dias.
 * Assigning, removing and saving a wage all post to one endpoint and then call Cargar, so every
 * list is refreshed together.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.sua
{
    /// <summary>
    /// Two routes reach the page. The plain one opens with nothing selected, and the one with a
    /// guid segment opens with that registration preselected. The guid constraint rejects any other
    /// segment text before it reaches the parameter.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/sua-empleados")]
    [Route("/sua-empleados/{RegistroPatronalId:guid}")]
    public class SuaEmpleados : ComponentBase
    {
        /// <summary>
        /// The `null!` initialisers only satisfy nullable analysis. Blazor's dependency injection
        /// sets these properties before OnInitializedAsync runs.
        /// </summary>
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// This is filled from the `{RegistroPatronalId:guid}` route segment and is null on the
        /// plain route. Only OnInitializedAsync reads it.
        /// </summary>
        [Parameter] public Guid? RegistroPatronalId { get; set; }

        /// <summary>
        /// These are the registrations offered in the selector. The list stays empty if the initial
        /// request fails.
        /// </summary>
        private List<RegistroPatronalDTO> Registros = new();
        /// <summary>
        /// These are the employees assigned to the selected registration, one table row each. A
        /// failed reload keeps the previous list.
        /// </summary>
        private List<EmpleadoSuaDTO> Empleados = new();
        /// <summary>
        /// This holds the employees the server returns for `soloSinAsignar=true`. The list does not
        /// depend on the selected registration, and when it is empty the assignment card shows a
        /// message instead of the selector.
        /// </summary>
        private List<EmpleadoSuaDTO> SinAsignar = new();
        /// <summary>
        /// This maps EmpleadoId to the deduction amount and is rebuilt by CargarParte. The table
        /// looks up each row here, so a row whose employee is missing shows a dash.
        /// </summary>
        private Dictionary<Guid, decimal> ObreraPorEmpleado = new();

        /// <summary>
        /// This is kept as a string because it is bound directly to the select's value. An empty
        /// string means no registration is chosen and drives the empty-state card. Otherwise it
        /// holds a guid's text, which Asignar and GuardarSbc parse back.
        /// </summary>
        private string RegistroSel = "";
        // Periodo de nómina de la parte del trabajador (7 semanal / 14 catorcenal / 15 quincenal).
        private int Dias = 14;
        /// <summary>
        /// This holds the selected unassigned employee's id as text, and is empty when the
        /// placeholder is chosen. Asignar does nothing while it is empty and clears it after a
        /// successful assignment.
        /// </summary>
        private string EmpleadoAsignar = "";

        // Modal de edición del salario base de cotización (SBC).
        private bool VerSbc;
        /// <summary>
        /// This is the row being edited. The modal body renders nothing while it is null, and
        /// EditarSbc sets it before showing the modal.
        /// </summary>
        private EmpleadoSuaDTO? SbcEmpleado;
        /// <summary>
        /// This is a working copy of the wage, so typing in the modal never changes the row's DTO.
        /// Only a successful save followed by a reload changes what the table shows.
        /// </summary>
        private decimal SbcValor;

        /// <summary>
        /// All money on the page is formatted with "C2" in this culture, for example 1234.5m
        /// becomes "$1,234.50". The date columns do not use it.
        /// </summary>
        private static readonly CultureInfo Mx = new CultureInfo("es-MX");

        /// <summary>
        /// The markup is built by hand instead of from a Razor template. Each sequence number is a
        /// fixed literal that marks a source position for Blazor's diff, not an output order. Keep
        /// the numbers constant and increasing in source order, since gaps are allowed but reusing
        /// or reordering them degrades or breaks diffing. Each nested child content gets its own
        /// builder (b2 to b5).
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<CardCabecera>(3);
                b2.AddComponentParameter(4, "Class", "card-header pb-2");
                b2.AddAttribute(5, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenElement(6, "div");
                    b3.AddAttribute(7, "class", "row align-items-center");
                    b3.OpenElement(8, "div");
                    b3.AddAttribute(9, "class", "col");
                    b3.OpenComponent<Texto>(10);
                    b3.AddComponentParameter(11, "Typo", Typo.h5);
                    b3.AddComponentParameter(12, "Class", "mb-0");
                    b3.AddAttribute(13, "ChildContent", (RenderFragment)(b4 => b4.AddContent(14, "Empleados IMSS")));
                    b3.CloseComponent();
                    b3.OpenComponent<Texto>(16);
                    b3.AddComponentParameter(17, "Typo", Typo.body2);
                    b3.AddComponentParameter(18, "Class", "fs--1 text-500 mb-0");
                    b3.AddAttribute(19, "ChildContent", (RenderFragment)(b4 =>
                        b4.AddMarkupContent(20, "Afiliación al registro patronal, salario base de cotización (SBC) y la parte del trabajador por periodo de nómina.")));
                    b3.CloseComponent();
                    b3.CloseElement();
                    b3.OpenElement(22, "div");
                    b3.AddAttribute(23, "class", "col-auto");
                    b3.OpenComponent<Boton>(24);
                    b3.AddComponentParameter(25, "Class", "btn btn-falcon-default btn-sm");
                    b3.AddComponentParameter(26, "ButtonType", ButtonType.Button);
                    // This only navigates to the registrations list page and leaves all state on
                    // this page untouched.
                    b3.AddComponentParameter(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo("/registros-patronales")));
                    b3.AddAttribute(28, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.OpenComponent<Icono>(29);
                        b4.AddComponentParameter(30, "Icon", "fas fa-building mr-1");
                        b4.CloseComponent();
                        b4.AddContent(31, "Registros patronales");
                    }));
                    b3.CloseComponent();
                    b3.CloseElement();
                    b3.CloseElement();

                    b3.OpenElement(33, "div");
                    b3.AddAttribute(34, "class", "form-row align-items-end mt-2");
                    b3.OpenElement(35, "div");
                    b3.AddAttribute(36, "class", "col-12 col-md-5 form-group mb-0");
                    b3.OpenComponent<InputLabel>(37);
                    b3.AddComponentParameter(38, "for", "e-reg");
                    b3.AddAttribute(39, "ChildContent", (RenderFragment)(b4 => b4.AddContent(40, "Registro patronal")));
                    b3.CloseComponent();
                    // This is the hand-written equivalent of binding a select to RegistroSel. The
                    // value attribute shows the current selection, and the binder assigns the
                    // chosen option's value. SetUpdatesAttributeName tells the renderer that this
                    // handler updates "value", which keeps the element and the field in sync.
                    b3.OpenElement(42, "select");
                    b3.AddAttribute(43, "id", "e-reg");
                    b3.AddAttribute(44, "class", "form-control form-control-sm");
                    b3.AddAttribute(45, "value", BindConverter.FormatValue(RegistroSel));
                    // The binder's lambda returns CambioRegistro's task. The event callback awaits
                    // it, so the page re-renders after the data has loaded.
                    b3.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) =>
                    {
                        RegistroSel = valor;
                        return CambioRegistro();
                    }, RegistroSel));
                    b3.SetUpdatesAttributeName("value");
                    b3.OpenElement(47, "option");
                    b3.AddAttribute(48, "value");
                    b3.AddMarkupContent(49, "— Selecciona —");
                    b3.CloseElement();
                    // Option values come from each registration's id and are compared as text with
                    // RegistroSel. The route id set in OnInitializedAsync with Guid.ToString must
                    // produce the same text for the select to show it as chosen.
                    foreach (var r in Registros)
                    {
                        b3.OpenElement(50, "option");
                        b3.AddAttribute(51, "value", r.RegistroPatronalId);
                        b3.AddContent(52, r.Registro);
                        b3.AddMarkupContent(53, " — ");
                        b3.AddContent(54, r.RazonSocial);
                        b3.CloseElement();
                    }
                    b3.CloseElement();
                    b3.CloseElement();

                    b3.OpenElement(56, "div");
                    b3.AddAttribute(57, "class", "col-12 col-md-4 form-group mb-0");
                    b3.OpenComponent<InputLabel>(58);
                    b3.AddAttribute(59, "ChildContent", (RenderFragment)(b4 => b4.AddMarkupContent(60, "Periodo de nómina (parte del trabajador)")));
                    b3.CloseComponent();
                    b3.OpenElement(62, "div");
                    b3.AddAttribute(63, "class", "btn-group btn-group-sm d-flex");
                    b3.AddAttribute(64, "role", "group");
                    b3.OpenElement(65, "button");
                    b3.AddAttribute(66, "type", "button");
                    // The button matching Dias gets "btn-primary", and that is the only cue
                    // showing which period is active. Clicking reloads only the deduction summary,
                    // not the employee lists.
                    b3.AddAttribute(67, "class", "btn " + (Dias == 7 ? "btn-primary" : "btn-falcon-default"));
                    b3.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarDias(7)));
                    b3.AddContent(69, "Semanal (7)");
                    b3.CloseElement();
                    b3.OpenElement(71, "button");
                    b3.AddAttribute(72, "type", "button");
                    b3.AddAttribute(73, "class", "btn " + (Dias == 14 ? "btn-primary" : "btn-falcon-default"));
                    b3.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarDias(14)));
                    b3.AddContent(75, "Catorcenal (14)");
                    b3.CloseElement();
                    b3.OpenElement(77, "button");
                    b3.AddAttribute(78, "type", "button");
                    b3.AddAttribute(79, "class", "btn " + (Dias == 15 ? "btn-primary" : "btn-falcon-default"));
                    b3.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarDias(15)));
                    b3.AddContent(81, "Quincenal (15)");
                    b3.CloseElement();
                    b3.CloseElement();
                    b3.CloseElement();
                    b3.CloseElement();
                }));
                b2.CloseComponent();
            }));
            builder.CloseComponent();

            // With no registration chosen, only a prompt card is rendered in place of the
            // assignment and employee cards. The SBC modal below is still emitted either way.
            if (string.IsNullOrEmpty(RegistroSel))
            {
                builder.OpenComponent<Card>(82);
                builder.AddComponentParameter(83, "Class", "card");
                builder.AddAttribute(84, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<CardContenido>(85);
                    b2.AddComponentParameter(86, "Class", "card-body text-center py-5");
                    b2.AddAttribute(87, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<Icono>(88);
                        b3.AddComponentParameter(89, "Icon", "fas fa-hand-pointer fs-4 text-300 mb-3");
                        b3.CloseComponent();
                        b3.OpenComponent<Texto>(91);
                        b3.AddComponentParameter(92, "Typo", Typo.body2);
                        b3.AddComponentParameter(93, "Class", "text-500 mb-0");
                        b3.AddAttribute(94, "ChildContent", (RenderFragment)(b4 =>
                            b4.AddContent(95, "Selecciona un registro patronal para ver sus empleados.")));
                        b3.CloseComponent();
                    }));
                    b2.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<Card>(96);
                builder.AddComponentParameter(97, "Class", "card mb-3");
                builder.AddAttribute(98, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<CardCabecera>(99);
                    b2.AddComponentParameter(100, "Class", "card-header py-2");
                    b2.AddAttribute(101, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<Texto>(102);
                        b3.AddComponentParameter(103, "Typo", Typo.h6);
                        b3.AddComponentParameter(104, "Class", "mb-0");
                        b3.AddAttribute(105, "ChildContent", (RenderFragment)(b4 => b4.AddContent(106, "Asignar empleado a este registro")));
                        b3.CloseComponent();
                    }));
                    b2.CloseComponent();
                    b2.OpenComponent<CardContenido>(108);
                    b2.AddComponentParameter(109, "Class", "card-body py-2");
                    b2.AddAttribute(110, "ChildContent", (RenderFragment)(b3 =>
                    {
                        // Returning from inside this fragment ends only this child content. The
                        // card around it still renders, showing just the message.
                        if (SinAsignar.Count == 0)
                        {
                            b3.OpenComponent<Texto>(111);
                            b3.AddComponentParameter(112, "Typo", Typo.body2);
                            b3.AddComponentParameter(113, "Class", "fs--1 text-500 mb-0");
                            b3.AddAttribute(114, "ChildContent", (RenderFragment)(b4 =>
                                b4.AddMarkupContent(115, "Todos los empleados activos ya están asignados a un registro patronal.")));
                            b3.CloseComponent();
                            return;
                        }
                        b3.OpenElement(116, "div");
                        b3.AddAttribute(117, "class", "form-row align-items-end");
                        b3.OpenElement(118, "div");
                        b3.AddAttribute(119, "class", "col-12 col-md-6 form-group mb-0");
                        b3.OpenElement(120, "select");
                        b3.AddAttribute(121, "class", "form-control form-control-sm");
                        b3.AddAttribute(122, "value", BindConverter.FormatValue(EmpleadoAsignar));
                        // This binder only stores the selection. Nothing is sent until the Asignar
                        // button is clicked.
                        b3.AddAttribute(123, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) =>
                        {
                            EmpleadoAsignar = valor;
                        }, EmpleadoAsignar));
                        b3.SetUpdatesAttributeName("value");
                        b3.OpenElement(124, "option");
                        b3.AddAttribute(125, "value");
                        b3.AddMarkupContent(126, "— Empleado sin asignar —");
                        b3.CloseElement();
                        foreach (var s in SinAsignar)
                        {
                            b3.OpenElement(127, "option");
                            b3.AddAttribute(128, "value", s.EmpleadoId);
                            b3.AddContent(129, s.Nombre);
                            b3.AddContent(130, " ");
                            // The " · NSS" suffix is added only when the number is non-blank, so
                            // an employee without one shows just the name and a trailing space.
                            b3.AddContent(131, string.IsNullOrWhiteSpace(s.NumeroSeguroSocial) ? "" : "· NSS " + s.NumeroSeguroSocial);
                            b3.CloseElement();
                        }
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.OpenElement(133, "div");
                        b3.AddAttribute(134, "class", "col-auto form-group mb-0");
                        b3.OpenComponent<Boton>(135);
                        b3.AddComponentParameter(136, "Class", "btn btn-primary btn-sm");
                        b3.AddComponentParameter(137, "ButtonType", ButtonType.Button);
                        b3.AddComponentParameter(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Asignar));
                        b3.AddAttribute(139, "ChildContent", (RenderFragment)(b4 =>
                        {
                            b4.OpenComponent<Icono>(140);
                            b4.AddComponentParameter(141, "Icon", "fas fa-user-plus mr-1");
                            b4.CloseComponent();
                            b4.AddContent(142, "Asignar");
                        }));
                        b3.CloseComponent();
                        b3.CloseElement();
                        b3.CloseElement();
                    }));
                    b2.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<Card>(143);
                builder.AddComponentParameter(144, "Class", "card mb-3");
                builder.AddAttribute(145, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<CardCabecera>(146);
                    b2.AddComponentParameter(147, "Class", "card-header py-2 d-flex justify-content-between align-items-center");
                    b2.AddAttribute(148, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<Texto>(149);
                        b3.AddComponentParameter(150, "Typo", Typo.h6);
                        b3.AddComponentParameter(151, "Class", "mb-0");
                        b3.AddAttribute(152, "ChildContent", (RenderFragment)(b4 => b4.AddContent(153, "Empleados asignados")));
                        b3.CloseComponent();
                        // Parte is null until the first successful CargarParte and is reset to
                        // null when the selection is cleared, so the chip appears only after a
                        // summary has loaded.
                        if (Parte != null)
                        {
                            b3.OpenComponent<Chips>(154);
                            b3.AddComponentParameter(155, "Class", "badge badge-pill badge-soft-info fs--2");
                            // For example, Periodicidad "Catorcenal" with TotalObrero 812.4m gives
                            // "Obrero Catorcenal: $812.40". The text comes from the server's
                            // summary, not from Dias.
                            b3.AddComponentParameter(156, "Text", "Obrero " + Parte.Periodicidad + ": " + Parte.TotalObrero.ToString("C2", Mx));
                            b3.CloseComponent();
                        }
                    }));
                    b2.CloseComponent();
                    b2.OpenComponent<CardContenido>(158);
                    b2.AddComponentParameter(159, "Class", "card-body p-0");
                    b2.AddAttribute(160, "ChildContent", (RenderFragment)(b3 =>
                    {
                        // Cargando is true only while Cargar runs, so a plain change of period
                        // never shows the spinner. During a reload the spinner replaces the whole
                        // table.
                        if (Cargando)
                        {
                            b3.OpenElement(161, "div");
                            b3.AddAttribute(162, "class", "p-3");
                            b3.OpenComponent<BarraProgresivaCircular>(163);
                            b3.AddComponentParameter(164, "IsLoading", true);
                            b3.CloseComponent();
                            b3.CloseElement();
                            return;
                        }
                        if (Empleados.Count == 0)
                        {
                            b3.OpenElement(165, "div");
                            b3.AddAttribute(166, "class", "text-center py-5");
                            b3.OpenComponent<Icono>(167);
                            b3.AddComponentParameter(168, "Icon", "fas fa-users fs-4 text-300 mb-3");
                            b3.CloseComponent();
                            b3.OpenComponent<Texto>(170);
                            b3.AddComponentParameter(171, "Typo", Typo.body2);
                            b3.AddComponentParameter(172, "Class", "text-500 mb-0");
                            b3.AddAttribute(173, "ChildContent", (RenderFragment)(b4 =>
                                b4.AddContent(174, "Sin empleados asignados. Asigna uno arriba.")));
                            b3.CloseComponent();
                            b3.CloseElement();
                            return;
                        }
                        b3.OpenElement(175, "div");
                        b3.AddAttribute(176, "class", "table-responsive");
                        b3.OpenElement(177, "table");
                        b3.AddAttribute(178, "class", "table table-sm table-hover align-middle mb-0 fs--1");
                        b3.OpenElement(179, "thead");
                        b3.AddAttribute(180, "class", "thead-dark");
                        b3.OpenElement(181, "tr");
                        b3.AddMarkupContent(182, "<th>Empleado</th>");
                        b3.AddMarkupContent(183, "<th>NSS</th>");
                        b3.AddMarkupContent(184, "<th class=\"text-right\">Salario diario</th>");
                        b3.AddMarkupContent(185, "<th class=\"text-right\">SBC (integrado)</th>");
                        b3.AddMarkupContent(186, "<th class=\"text-nowrap\">Alta / Baja</th>");
                        b3.OpenElement(187, "th");
                        b3.AddAttribute(188, "class", "text-right table-info");
                        b3.AddContent(189, "Cuota obrera (");
                        // The column header echoes Dias, which changes as soon as a period button
                        // is clicked. The amounts below change only once CargarParte has returned.
                        b3.AddContent(190, Dias);
                        b3.AddMarkupContent(191, " días)");
                        b3.CloseElement();
                        b3.AddMarkupContent(192, "<th></th>");
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.OpenElement(194, "tbody");
                        // Rows are matched to the previous render by position, because no key is
                        // set. Each closure below captures that iteration's own e, since C# gives
                        // every foreach iteration a fresh variable.
                        foreach (var e in Empleados)
                        {
                            b3.OpenElement(195, "tr");
                            // A null attribute value is left out of the output, so only rows whose
                            // integrated wage is zero or negative get the warning class. The same
                            // test shows "Sin SBC" in the SBC cell.
                            b3.AddAttribute(196, "class", e.SalarioDiarioIntegrado <= 0m ? "table-warning" : null);
                            b3.OpenElement(197, "td");
                            b3.AddAttribute(198, "class", "font-weight-bold");
                            b3.AddContent(199, e.Nombre);
                            b3.CloseElement();
                            b3.OpenElement(201, "td");
                            b3.AddContent(202, string.IsNullOrWhiteSpace(e.NumeroSeguroSocial) ? "—" : e.NumeroSeguroSocial);
                            b3.CloseElement();
                            b3.OpenElement(204, "td");
                            b3.AddAttribute(205, "class", "text-right");
                            b3.AddContent(206, e.SalarioDiario.ToString("C2", Mx));
                            b3.CloseElement();
                            b3.OpenElement(208, "td");
                            b3.AddAttribute(209, "class", "text-right");
                            if (e.SalarioDiarioIntegrado <= 0m)
                            {
                                b3.AddMarkupContent(210, "<span class=\"text-danger\">Sin SBC</span>");
                            }
                            else
                            {
                                b3.AddContent(211, e.SalarioDiarioIntegrado.ToString("C2", Mx));
                            }
                            b3.CloseElement();
                            b3.OpenElement(213, "td");
                            b3.AddAttribute(214, "class", "text-nowrap fs--2");
                            // The date format uses the current culture rather than Mx. A missing
                            // hire date shows a dash, and a leave date is added on its own line in
                            // red.
                            b3.AddContent(215, e.FechaAlta?.ToString("dd-MMM-yy") ?? "—");
                            if (e.FechaBaja.HasValue)
                            {
                                b3.OpenElement(216, "span");
                                b3.AddAttribute(217, "class", "text-danger d-block");
                                b3.AddContent(218, "Baja ");
                                b3.AddContent(219, e.FechaBaja.Value.ToString("dd-MMM-yy"));
                                b3.CloseElement();
                            }
                            b3.CloseElement();
                            b3.OpenElement(221, "td");
                            b3.AddAttribute(222, "class", "text-right table-info font-weight-bold");
                            // The deduction is looked up by EmpleadoId in ObreraPorEmpleado rather
                            // than read from the row's DTO. A row can therefore show a dash when
                            // the summary has no entry for that employee.
                            b3.AddContent(223, ObreraDe(e.EmpleadoId));
                            b3.CloseElement();
                            b3.OpenElement(225, "td");
                            b3.AddAttribute(226, "class", "text-right");
                            b3.OpenComponent<Desplegable<string>>(227);
                            b3.AddComponentParameter(228, "Class", "btn btn-link text-600 btn-sm btn-reveal p-0");
                            b3.AddComponentParameter(229, "ClassDropdown", "dropdown text-sans-serif");
                            b3.AddComponentParameter(230, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                            b3.AddAttribute(231, "InitialTip", (RenderFragment)(b4 =>
                            {
                                b4.OpenComponent<Icono>(232);
                                b4.AddComponentParameter(233, "Icon", "fas fa-ellipsis-h fs--1");
                                b4.CloseComponent();
                            }));
                            b3.AddAttribute(234, "ChildContent", (RenderFragment)(b4 =>
                            {
                                b4.OpenComponent<DesplegableLink>(235);
                                // Both menu actions receive the row's DTO. EditarSbc only opens
                                // the modal, while Desasignar posts right away with no
                                // confirmation step.
                                b4.AddComponentParameter(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditarSbc(e)));
                                b4.AddAttribute(237, "ChildContent", (RenderFragment)(b5 => b5.AddContent(238, "Editar SBC")));
                                b4.CloseComponent();
                                b4.OpenComponent<DesplegableLink>(240);
                                b4.AddComponentParameter(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Desasignar(e)));
                                b4.AddAttribute(242, "ChildContent", (RenderFragment)(b5 => b5.AddContent(243, "Quitar del registro")));
                                b4.CloseComponent();
                            }));
                            b3.CloseComponent();
                            b3.CloseElement();
                            b3.CloseElement();
                        }
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.OpenElement(245, "div");
                        b3.AddAttribute(246, "class", "px-3 py-2 border-top");
                        b3.OpenComponent<Texto>(247);
                        b3.AddComponentParameter(248, "Typo", Typo.body2);
                        b3.AddComponentParameter(249, "Class", "fs--2 text-500 mb-0");
                        b3.AddAttribute(250, "ChildContent", (RenderFragment)(b4 =>
                            b4.AddMarkupContent(251, "La cuota obrera es la deducción de seguridad social (IMSS) del trabajador para ese periodo de nómina; se devenga por día cotizado (EyM + Invalidez y Vida + Cesantía y Vejez). Es la que se integra al recibo/timbrado (deducción 001).")));
                        b3.CloseComponent();
                        b3.CloseElement();
                    }));
                    b2.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The modal is always part of the tree, and EsVisible alone controls whether it shows.
            // Closing it just sets VerSbc to false and discards the typed value, because SbcValor
            // is overwritten the next time EditarSbc runs.
            builder.OpenComponent<ModalContent>(252);
            builder.AddComponentParameter(253, "EsVisible", VerSbc);
            builder.AddComponentParameter(254, "Titulo", "Editar salario base de cotización");
            builder.AddComponentParameter(255, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            builder.AddComponentParameter(256, "OnClose", EventCallback.Factory.Create<bool>(this, () =>
            {
                VerSbc = false;
            }));
            builder.AddAttribute(257, "ChildContent", (RenderFragment)(b2 =>
            {
                if (SbcEmpleado == null) return;

                b2.OpenComponent<Texto>(258);
                b2.AddComponentParameter(259, "Typo", Typo.body2);
                b2.AddComponentParameter(260, "Class", "mb-2");
                b2.AddAttribute(261, "ChildContent", (RenderFragment)(b3 => b3.AddContent(262, SbcEmpleado.Nombre)));
                b2.CloseComponent();
                b2.OpenElement(264, "div");
                b2.AddAttribute(265, "class", "form-row");
                b2.OpenElement(266, "div");
                b2.AddAttribute(267, "class", "col-12 form-group");
                b2.OpenComponent<InputLabel>(268);
                b2.AddComponentParameter(269, "for", "sbc");
                b2.AddAttribute(270, "ChildContent", (RenderFragment)(b3 => b3.AddContent(271, "SBC / Salario diario integrado")));
                b2.CloseComponent();
                b2.OpenElement(273, "input");
                b2.AddAttribute(274, "id", "sbc");
                b2.AddAttribute(275, "type", "number");
                b2.AddAttribute(276, "step", "0.01");
                b2.AddAttribute(277, "class", "form-control form-control-sm");
                // Invariant culture is used in both directions because a number input exchanges
                // values with a dot as the decimal separator. For example, 345.67m is written as
                // "345.67", never with a comma.
                b2.AddAttribute(278, "value", BindConverter.FormatValue(SbcValor, CultureInfo.InvariantCulture));
                b2.AddAttribute(279, "onchange", EventCallback.Factory.CreateBinder(this, (decimal valor) =>
                {
                    SbcValor = valor;
                }, SbcValor, CultureInfo.InvariantCulture));
                b2.SetUpdatesAttributeName("value");
                b2.CloseElement();
                b2.AddMarkupContent(281, "<span class=\"fs--2 text-500\">Incluye el factor de integración (aguinaldo, prima vacacional y demás prestaciones).</span>");
                b2.CloseElement();
                b2.CloseElement();
                b2.OpenElement(283, "div");
                b2.AddAttribute(284, "class", "text-right");
                b2.OpenComponent<Boton>(285);
                b2.AddComponentParameter(286, "Class", "btn btn-primary btn-sm");
                b2.AddComponentParameter(287, "ButtonType", ButtonType.Button);
                b2.AddComponentParameter(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarSbc));
                b2.AddAttribute(289, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<Icono>(290);
                    b3.AddComponentParameter(291, "Icon", "fas fa-check mr-1");
                    b3.CloseComponent();
                    b3.AddContent(292, "Guardar");
                }));
                b2.CloseComponent();
                b2.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // A failed request is ignored here, so the selector just shows the placeholder with no
            // options.
            var regs = await repositorio.Get<List<RegistroPatronalDTO>>("api/Sua/registros-patronales");
            if (!regs.Error) Registros = regs.Response ?? new();

            // When the page is reached through the guid route, the registration is preselected and
            // loaded right away, giving the same state as picking it in the selector.
            if (RegistroPatronalId.HasValue)
            {
                RegistroSel = RegistroPatronalId.Value.ToString();
                await Cargar();
            }
        }

        /// <summary>
        /// This runs after the selector's binder has stored the new value. Choosing the placeholder
        /// clears both employee lists and the summary locally without a request. Any other value
        /// reloads everything for that registration.
        /// </summary>
        private async Task CambioRegistro()
        {
            if (string.IsNullOrEmpty(RegistroSel))
            {
                // ObreraPorEmpleado is not cleared here. This is harmless because nothing renders
                // the table until a registration is chosen again, and that reload replaces it.
                Empleados.Clear();
                SinAsignar.Clear();
                Parte = null;
                return;
            }
            await Cargar();
        }

        /// <summary>
        /// Changing the period re-queries only the summary for the same registration with the new
        /// Dias. The employee lists stay as they are.
        /// </summary>
        private async Task CambiarDias(int dias)
        {
            Dias = dias;
            await CargarParte();
        }

        /// <summary>
        /// This loads in a fixed order: the assigned employees, then the unassigned ones, then the
        /// summary for the current Dias. Cargando is cleared only after all three have finished.
        /// Every mutating handler ends by calling this so the three views agree with the server.
        /// </summary>
        private async Task Cargar()
        {
            Cargando = true;
            var resp = await repositorio.Get<List<EmpleadoSuaDTO>>($"api/Sua/empleados?registroPatronalId={RegistroSel}");
            // When the employee request fails, the server's body text is shown and the previous
            // Empleados list stays. The unassigned list and the summary are still fetched.
            if (resp.Error)
            {
                var mensaje = await resp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
            }
            else
            {
                Empleados = resp.Response ?? new();
            }
            var sinAsignar = await repositorio.Get<List<EmpleadoSuaDTO>>("api/Sua/empleados?soloSinAsignar=true");
            // A failed unassigned request leaves the previous SinAsignar untouched and shows no
            // message.
            if (!sinAsignar.Error) SinAsignar = sinAsignar.Response ?? new();
            // CargarParte calls StateHasChanged itself while Cargando is still true. The final
            // StateHasChanged is what removes the spinner and shows the table.
            await CargarParte();
            Cargando = false;
            StateHasChanged();
        }

        // Parte del trabajador (IMSS): cuota obrera por empleado del registro.
        private ParteTrabajadorConsultaDTO? Parte;
        /// <summary>
        /// This is the loading flag read by the employee card. It is set and cleared only in
        /// Cargar.
        /// </summary>
        private bool Cargando;

        /// <summary>
        /// Without a selected registration this returns before sending any request. The query sends
        /// both the registration and Dias, for example
        /// `registroPatronalId=&lt;guid&gt;&amp;dias=15` for the fortnightly button.
        /// </summary>
        private async Task CargarParte()
        {
            if (string.IsNullOrEmpty(RegistroSel)) return;
            var resp = await repositorio.Get<ParteTrabajadorConsultaDTO>($"api/Sua/parte-trabajador?registroPatronalId={RegistroSel}&dias={Dias}");
            // On success, both Parte and the lookup dictionary are replaced. ToDictionary needs
            // each EmpleadoId to appear only once in the response. On error, both keep their
            // previous values.
            if (!resp.Error)
            {
                Parte = resp.Response;
                ObreraPorEmpleado = Parte!.Empleados.ToDictionary(x => x.EmpleadoId, x => x.CuotaObreraImss);
            }
            StateHasChanged();
        }

        /// <summary>
        /// This returns the amount formatted as Mx currency, for example 156.3m gives "$156.30". It
        /// returns "—" when the employee has no entry in the current summary.
        /// </summary>
        private string ObreraDe(Guid empleadoId) =>
            ObreraPorEmpleado.TryGetValue(empleadoId, out var c) ? c.ToString("C2", Mx) : "—";

        /// <summary>
        /// Assigning sends the chosen employee together with the selected registration, both parsed
        /// from the text held by the two selects. The employee is then expected to leave SinAsignar
        /// and join Empleados, which is why it reloads through Cargar.
        /// </summary>
        private async Task Asignar()
        {
            if (string.IsNullOrEmpty(EmpleadoAsignar)) return;
            var dto = new AsignarRegistroPatronalDTO
            {
                EmpleadoId = Guid.Parse(EmpleadoAsignar),
                RegistroPatronalId = Guid.Parse(RegistroSel)
            };
            var resp = await repositorio.Post<AsignarRegistroPatronalDTO>("api/Sua/empleados/asignar", dto);
            // On failure the selection is kept, so the user can retry without choosing the
            // employee again.
            if (resp.Error)
            {
                var mensaje = await resp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
                return;
            }
            EmpleadoAsignar = "";
            await Cargar(); // a la vez el que ya no está sin asignar y la plantilla del registro.
        }

        /// <summary>
        /// Removing uses the same endpoint as assigning, with RegistroPatronalId set to null, so
        /// removal is expressed as an assignment to no registration.
        /// </summary>
        private async Task Desasignar(EmpleadoSuaDTO e)
        {
            var dto = new AsignarRegistroPatronalDTO { EmpleadoId = e.EmpleadoId, RegistroPatronalId = null };
            var resp = await repositorio.Post<AsignarRegistroPatronalDTO>("api/Sua/empleados/asignar", dto);
            if (resp.Error)
            {
                var mensaje = await resp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
                return;
            }
            await Cargar();
        }

        /// <summary>
        /// This copies the row's current integrated wage into SbcValor, so the input starts with
        /// that value. Because SbcValor is separate, the row itself changes only after a save and
        /// reload.
        /// </summary>
        private void EditarSbc(EmpleadoSuaDTO e)
        {
            SbcEmpleado = e;
            SbcValor = e.SalarioDiarioIntegrado;
            VerSbc = true;
        }

        /// <summary>
        /// Saving posts to the assignment endpoint with the current registration and the new
        /// integrated wage. The employee therefore stays on the same registration while its SBC
        /// changes.
        /// </summary>
        private async Task GuardarSbc()
        {
            var dto = new AsignarRegistroPatronalDTO
            {
                EmpleadoId = SbcEmpleado!.EmpleadoId,
                RegistroPatronalId = Guid.Parse(RegistroSel),
                SalarioDiarioIntegrado = SbcValor
            };
            var resp = await repositorio.Post<AsignarRegistroPatronalDTO>("api/Sua/empleados/asignar", dto);
            // On failure the modal stays open with the typed value, so the user can correct it and
            // save again.
            if (resp.Error)
            {
                var mensaje = await resp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
                return;
            }
            // After a successful save the modal closes and Cargar reloads the rows and the
            // summary. The SBC column and that employee's deduction then show the server's
            // recalculated figures.
            VerSbc = false;
            await Cargar();
        }
    }
}
