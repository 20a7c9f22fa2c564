/*
 * Builds an admin-only page, entirely in C# render-tree code, that lists employer registrations in
 * a table and edits them in a modal form. OnInitializedAsync calls Cargar, which fetches every
 * record, inactive ones included, into Registros and flips Cargando so Contenido switches from a
 * spinner to the table or an empty notice. The header's "Nuevo registro" button and each row's
 * "Editar" item fill Editando with a fresh save DTO and set VerModal, and Formulario binds its
 * inputs to that object. Guardar posts it and Eliminar deletes a row by id; both reload the list
 * through Cargar on success and leave the screen unchanged on error.
 */
using System.Globalization;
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
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Sua;
using Brimezo.Client.Repositorios;
using System.Net.Http.Json;

namespace Brimezo.Client.Pages.sua;

/// <summary>
/// Only users in the admin role can reach this page.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/registros-patronales")]
public class RegistrosPatronales : ComponentBase
{
    [Inject] private NavigationManager navigationManager { get; set; } = null!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;

    /// <summary>
    /// Holds the last successfully loaded list; a failed reload leaves it as it was.
    /// </summary>
    private List<RegistroPatronalDTO> Registros = new();
    /// <summary>
    /// Starts true so the first render, before the fetch finishes, shows the spinner rather than
    /// the empty-list notice.
    /// </summary>
    private bool Cargando = true;
    private bool VerModal;
    /// <summary>
    /// Decides only the modal title; creation and editing share the same form and endpoint.
    /// </summary>
    private bool EsNuevo;
    /// <summary>
    /// The object the form reads from and writes into; it stays null until Nuevo or Editar runs,
    /// and Formulario renders nothing while it is null.
    /// </summary>
    private GuardarRegistroPatronalDTO? Editando;

    /// <summary>
    /// Renders the card holding header and content, then the modal, which always stays in the tree
    /// and is shown or hidden through EsVisible.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<CardCabecera>(3);
            b.AddAttribute(4, "Class", "card-header pb-2");
            b.AddAttribute(5, "ChildContent", (RenderFragment)Cabecera);
            b.CloseComponent();
            b.OpenComponent<CardContenido>(6);
            b.AddAttribute(7, "Class", "card-body p-0");
            b.AddAttribute(8, "ChildContent", (RenderFragment)Contenido);
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<ModalContent>(9);
        builder.AddAttribute(10, "EsVisible", VerModal);
        builder.AddAttribute(11, "Titulo", EsNuevo ? "Nuevo registro patronal" : "Editar registro patronal");
        // The modal is given no buttons of its own, since the form supplies its own "Guardar"
        // button.
        builder.AddAttribute(12, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
        // Closing only hides the modal; Editando is kept until the next Nuevo or Editar replaces
        // it.
        builder.AddAttribute(13, "OnClose", EventCallback.Factory.Create<bool>(this, () => { VerModal = false; }));
        builder.AddAttribute(14, "ChildContent", (RenderFragment)Formulario);
        builder.CloseComponent();
    }

    private void Cabecera(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row align-items-center");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "col");
        b.OpenComponent<Texto>(4);
        b.AddAttribute(5, "Typo", Typo.h5);
        b.AddAttribute(6, "Class", "mb-0");
        b.AddAttribute(7, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Registros patronales")));
        b.CloseComponent();
        b.OpenComponent<Texto>(8);
        b.AddAttribute(9, "Typo", Typo.body2);
        b.AddAttribute(10, "Class", "fs--1 text-500 mb-0");
        b.AddAttribute(11, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Empresas ante el IMSS: clase de riesgo, prima RT y zona. Base del cálculo de cuotas (SUA).")));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "col-auto");
        b.OpenComponent<Boton>(14);
        b.AddAttribute(15, "Class", "btn btn-falcon-default btn-sm mr-2");
        b.AddAttribute(16, "ButtonType", ButtonType.Button);
        // Opens the periods page with no company filter, unlike the per-row "Periodos" item.
        b.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo("/periodos-sua")));
        b.AddAttribute(18, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<Icono>(0);
            t.AddAttribute(1, "Icon", "fas fa-calendar-alt mr-1");
            t.CloseComponent();
            t.AddContent(2, "Periodos SUA");
        }));
        b.CloseComponent();
        b.OpenComponent<Boton>(19);
        b.AddAttribute(20, "Class", "btn btn-primary btn-sm");
        b.AddAttribute(21, "ButtonType", ButtonType.Button);
        b.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Nuevo));
        b.AddAttribute(23, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<Icono>(0);
            t.AddAttribute(1, "Icon", "fas fa-plus mr-1");
            t.CloseComponent();
            t.AddContent(2, "Nuevo registro");
        }));
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Renders one of three states: spinner while loading, an empty notice when the list has no
    /// rows, or the table. Each branch uses its own sequence numbers so the renderer can tell the
    /// states apart when it switches.
    /// </summary>
    private void Contenido(RenderTreeBuilder b)
    {
        if (Cargando)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "p-3");
            b.OpenComponent<BarraProgresivaCircular>(2);
            b.AddAttribute(3, "IsLoading", true);
            b.CloseComponent();
            b.CloseElement();
            return;
        }

        if (Registros.Count == 0)
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "text-center py-5");
            b.OpenComponent<Icono>(6);
            b.AddAttribute(7, "Icon", "fas fa-building fs-4 text-300 mb-3");
            b.CloseComponent();
            b.OpenComponent<Texto>(8);
            b.AddAttribute(9, "Typo", Typo.h5);
            b.AddAttribute(10, "Class", "mb-2");
            b.AddAttribute(11, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Sin registros patronales")));
            b.CloseComponent();
            b.OpenComponent<Texto>(12);
            b.AddAttribute(13, "Typo", Typo.body2);
            b.AddAttribute(14, "Class", "text-500 mb-0");
            b.AddAttribute(15, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Captura el registro patronal (p. ej. A1234567890) para empezar.")));
            b.CloseComponent();
            b.CloseElement();
            return;
        }

        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "table-responsive");
        b.OpenElement(22, "table");
        b.AddAttribute(23, "class", "table table-sm table-hover align-middle mb-0");
        // The header row is fixed, so it is emitted as static markup. Its eight columns must stay
        // in the same order as the cells Fila writes.
        b.AddMarkupContent(24, "<thead class=\"thead-dark\"><tr><th>Registro</th><th>Razón social</th><th class=\"text-center\">Clase</th><th class=\"text-right\">Prima RT</th><th>Zona</th><th class=\"text-center\">Empleados</th><th class=\"text-center\">Estatus</th><th></th></tr></thead>");
        b.OpenElement(25, "tbody");
        foreach (var r in Registros)
        {
            Fila(b, r);
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Writes one table row for r; its cells follow the column order of the header markup in
    /// Contenido.
    /// </summary>
    private void Fila(RenderTreeBuilder b, RegistroPatronalDTO r)
    {
        b.OpenElement(0, "tr");

        b.OpenElement(1, "td");
        b.AddAttribute(2, "class", "fs--1 font-weight-bold text-nowrap");
        b.AddContent(3, r.Registro);
        b.CloseElement();

        b.OpenElement(4, "td");
        b.AddAttribute(5, "class", "fs--1");
        b.AddContent(6, r.RazonSocial);
        // The RFC goes on a second, smaller line under the company name, and only when it is not
        // blank.
        if (!string.IsNullOrWhiteSpace(r.Rfc))
        {
            b.OpenElement(7, "span");
            b.AddAttribute(8, "class", "fs--2 text-500 d-block");
            b.AddContent(9, r.Rfc);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(10, "td");
        b.AddAttribute(11, "class", "text-center fs--1");
        b.AddContent(12, r.ClaseRiesgo);
        b.AddContent(13, " ");
        // Passing null renders nothing, so a blank fraction shows only the class; otherwise the
        // result reads like "ClaseI · 6711".
        b.AddContent(14, string.IsNullOrWhiteSpace(r.Fraccion) ? null : "· " + r.Fraccion);
        b.CloseElement();

        b.OpenElement(15, "td");
        b.AddAttribute(16, "class", "text-right fs--1");
        // The format keeps up to six decimals and drops trailing zeros, so 7.58875 shows "7.58875"
        // and 1.000000 shows "1".
        b.AddContent(17, r.PrimaRiesgoTrabajo.ToString("0.######"));
        b.AddContent(18, "%");
        b.CloseElement();

        b.OpenElement(19, "td");
        b.AddAttribute(20, "class", "fs--1");
        // Any zone other than FronteraNorte is shown as "General".
        b.AddContent(21, r.Zona == ZonaSalarioMinimo.Frontera ? "Frontera" : "General");
        b.CloseElement();

        b.OpenElement(22, "td");
        b.AddAttribute(23, "class", "text-center");
        b.OpenComponent<Chips>(24);
        b.AddAttribute(25, "Class", "badge badge-pill badge-soft-info fs--2");
        b.AddAttribute(26, "Text", r.TotalEmpleados.ToString());
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(27, "td");
        b.AddAttribute(28, "class", "text-center");
        if (r.Activo)
        {
            b.OpenComponent<Chips>(29);
            b.AddAttribute(30, "Class", "badge badge-pill badge-soft-success fs--2");
            b.AddAttribute(31, "Text", "Activo");
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<Chips>(32);
            b.AddAttribute(33, "Class", "badge badge-pill badge-soft-secondary fs--2");
            b.AddAttribute(34, "Text", "Inactivo");
            b.CloseComponent();
        }
        b.CloseElement();

        b.OpenElement(35, "td");
        b.AddAttribute(36, "class", "text-right");
        b.OpenComponent<Desplegable<string>>(37);
        b.AddAttribute(38, "Class", "btn btn-link text-600 btn-sm btn-reveal p-0");
        b.AddAttribute(39, "ClassDropdown", "dropdown text-sans-serif");
        b.AddAttribute(40, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
        b.AddAttribute(41, "InitialTip", (RenderFragment)(t =>
        {
            t.OpenComponent<Icono>(0);
            t.AddAttribute(1, "Icon", "fas fa-ellipsis-h fs--1");
            t.CloseComponent();
        }));
        b.AddAttribute(42, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<DesplegableLink>(0);
            // The lambda captures the row's own r, since C# gives each foreach iteration a fresh
            // variable, so every row's menu acts on its own record.
            t.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editar(r)));
            t.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Editar")));
            t.CloseComponent();
            t.OpenComponent<DesplegableLink>(3);
            // The employees page takes the registration id as a route segment, while the periods
            // link below passes it as a query string.
            t.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo($"/sua-empleados/{r.RegistroPatronalId}")));
            t.AddAttribute(5, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Empleados")));
            t.CloseComponent();
            t.OpenComponent<DesplegableLink>(6);
            t.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo($"/periodos-sua?registroPatronalId={r.RegistroPatronalId}")));
            t.AddAttribute(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Periodos")));
            t.CloseComponent();
            t.OpenComponent<DesplegableLink>(9);
            t.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Eliminar(r)));
            t.AddAttribute(11, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Eliminar")));
            t.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Builds the edit form inside the modal, bound to Editando. The setter lambdas read the field
    /// when the change event fires, not when the form renders, so they write into whatever object
    /// Editando holds at that moment.
    /// </summary>
    private void Formulario(RenderTreeBuilder b)
    {
        if (Editando is null)
        {
            return;
        }

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-row");

        Grupo(b, 2, "col-sm-4 form-group", "rp-reg", "Registro patronal",
            CampoDeTexto("rp-reg", "Ej. A1234567890", Editando.Registro, v => Editando!.Registro = v));
        Grupo(b, 3, "col-sm-8 form-group", "rp-razon", "Razón social",
            CampoDeTexto("rp-razon", "Ej. BRIMEZOMX", Editando.RazonSocial, v => Editando!.RazonSocial = v));
        Grupo(b, 4, "col-sm-4 form-group", "rp-rfc", "RFC",
            CampoDeTexto("rp-rfc", "Ej. AAA010101AA1", Editando.Rfc, v => Editando!.Rfc = v));
        // Select for the risk class. Its value is formatted from Editando and parsed back to
        // ClaseRiesgo on change, and each option carries the enum value itself.
        Grupo(b, 5, "col-sm-3 form-group", "rp-clase", "Clase de riesgo", s =>
        {
            s.OpenElement(0, "select");
            s.AddAttribute(1, "id", "rp-clase");
            s.AddAttribute(2, "class", "form-control form-control-sm");
            s.AddAttribute(3, "value", BindConverter.FormatValue(Editando!.ClaseRiesgo));
            s.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder<ClaseRiesgo>(this, v => Editando!.ClaseRiesgo = v, Editando!.ClaseRiesgo));
            // Tells the renderer that the change event updates the "value" attribute, so the value
            // the user picks and the one rendered next stay in step.
            s.SetUpdatesAttributeName("value");
            Opcion(s, 5, ClaseRiesgo.I, "I");
            Opcion(s, 6, ClaseRiesgo.II, "II");
            Opcion(s, 7, ClaseRiesgo.III, "III");
            Opcion(s, 8, ClaseRiesgo.IV, "IV");
            Opcion(s, 9, ClaseRiesgo.V, "V");
            s.CloseElement();
        });
        Grupo(b, 6, "col-sm-2 form-group", "rp-frac", "Fracción",
            CampoDeTexto("rp-frac", "6711", Editando.Fraccion, v => Editando!.Fraccion = v));
        // Number input for the premium. Invariant culture is used both ways because an HTML number
        // input always uses a dot as the decimal separator; the step of 0.00001 allows five
        // decimals.
        Grupo(b, 7, "col-sm-3 form-group", "rp-prima", "Prima RT (%)", s =>
        {
            s.OpenElement(0, "input");
            s.AddAttribute(1, "id", "rp-prima");
            s.AddAttribute(2, "type", "number");
            s.AddAttribute(3, "step", "0.00001");
            s.AddAttribute(4, "class", "form-control form-control-sm");
            s.AddAttribute(5, "value", BindConverter.FormatValue(Editando!.PrimaRiesgoTrabajo, CultureInfo.InvariantCulture));
            s.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, (decimal v) => Editando!.PrimaRiesgoTrabajo = v, Editando!.PrimaRiesgoTrabajo, CultureInfo.InvariantCulture));
            s.SetUpdatesAttributeName("value");
            s.CloseElement();
        });
        Grupo(b, 8, "col-sm-4 form-group", "rp-zona", "Zona salario mínimo", s =>
        {
            s.OpenElement(0, "select");
            s.AddAttribute(1, "id", "rp-zona");
            s.AddAttribute(2, "class", "form-control form-control-sm");
            s.AddAttribute(3, "value", BindConverter.FormatValue(Editando!.Zona));
            s.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder<ZonaSalarioMinimo>(this, v => Editando!.Zona = v, Editando!.Zona));
            s.SetUpdatesAttributeName("value");
            Opcion(s, 5, ZonaSalarioMinimo.General, "General");
            Opcion(s, 6, ZonaSalarioMinimo.Frontera, "Frontera Norte (ZLFN)");
            s.CloseElement();
        });
        Grupo(b, 9, "col-sm-6 form-group", "rp-rep", "Representante legal",
            CampoDeTexto("rp-rep", "Opcional", Editando.RepresentanteLegal, v => Editando!.RepresentanteLegal = v));
        Grupo(b, 10, "col-sm-3 form-group", "rp-del", "Delegación",
            CampoDeTexto("rp-del", "Opcional", Editando.Delegacion, v => Editando!.Delegacion = v));
        Grupo(b, 11, "col-sm-3 form-group", "rp-sub", "Subdelegación",
            CampoDeTexto("rp-sub", "Opcional", Editando.Subdelegacion, v => Editando!.Subdelegacion = v));

        // The active checkbox binds through "checked" rather than "value", with a bool binder.
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "col-12 form-group");
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "form-check");
        b.OpenElement(16, "input");
        b.AddAttribute(17, "type", "checkbox");
        b.AddAttribute(18, "class", "form-check-input");
        b.AddAttribute(19, "id", "rp-activo");
        b.AddAttribute(20, "checked", BindConverter.FormatValue(Editando.Activo));
        b.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => Editando!.Activo = v, Editando.Activo));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddMarkupContent(22, "<label class=\"form-check-label\" for=\"rp-activo\">Activo</label>");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "text-right");
        b.OpenComponent<Boton>(25);
        b.AddAttribute(26, "Class", "btn btn-primary btn-sm");
        b.AddAttribute(27, "ButtonType", ButtonType.Button);
        // Guardar is the only way to submit; closing the modal throws the edits away without
        // saving.
        b.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
        b.AddAttribute(29, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<Icono>(0);
            t.AddAttribute(1, "Icon", "fas fa-check mr-1");
            t.CloseComponent();
            t.AddContent(2, "Guardar");
        }));
        b.CloseComponent();
        b.CloseElement();
    }

    /// <summary>
    /// Wraps a label and its control in a column div. The region gives the helper its own sequence
    /// scope, so its numbers start at 0 on each call and do not clash with the caller's. The id
    /// links the label to a control that uses the same id.
    /// </summary>
    private static void Grupo(RenderTreeBuilder b, int secuencia, string columna, string id, string etiqueta, RenderFragment control)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", columna);
        b.OpenComponent<InputLabel>(2);
        b.AddAttribute(3, "for", id);
        b.AddAttribute(4, "ChildContent", (RenderFragment)(t => t.AddContent(0, etiqueta)));
        b.CloseComponent();
        b.AddContent(5, control);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Writes one option inside its own region, so several calls within one select can reuse
    /// sequence numbers 0 to 2.
    /// </summary>
    private static void Opcion(RenderTreeBuilder b, int secuencia, object valor, string texto)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "option");
        b.AddAttribute(1, "value", valor);
        b.AddContent(2, texto);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment for a text field showing valor. The EventCallback's receiver is this
    /// page, so assignments made through asignar re-render the page.
    /// </summary>
    private RenderFragment CampoDeTexto(string id, string placeholder, string? valor, Action<string> asignar) => b =>
    {
        b.OpenComponent<CampoTexto<string>>(0);
        b.AddAttribute(1, "id", id);
        b.AddAttribute(2, "placeholder", placeholder);
        b.AddAttribute(3, "Value", valor);
        b.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, asignar));
        b.CloseComponent();
    };

    protected override async Task OnInitializedAsync()
    {
        await Cargar();
    }

    /// <summary>
    /// Loads every registration, inactive ones included (they show an "Inactivo" chip), and always
    /// ends with the spinner off and a render. On error it shows the response body as a message and
    /// keeps the previous list; a null body on success becomes an empty list.
    /// </summary>
    private async Task Cargar()
    {
        // Setting this again lets a reload started by Guardar or Eliminar show the spinner while
        // the request is pending.
        Cargando = true;
        var resp = await repositorio.Get<List<RegistroPatronalDTO>>("api/Sua/registros-patronales?incluirInactivos=true");
        if (resp.Error)
        {
            var mensaje = await resp.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensaje);
        }
        else
        {
            Registros = resp.Response ?? new();
        }
        Cargando = false;
        StateHasChanged();
    }

    /// <summary>
    /// Starts a blank record; Editando is assigned before VerModal so the form has an object to
    /// bind once the modal shows.
    /// </summary>
    private void Nuevo()
    {
        EsNuevo = true;
        Editando = new GuardarRegistroPatronalDTO();
        VerModal = true;
    }

    /// <summary>
    /// Copies the row into a separate save DTO, so changes made in the form do not touch the
    /// displayed row until a save succeeds and the list is reloaded. RegistroPatronalId is copied
    /// too, which ties the save to the existing record.
    /// </summary>
    private void Editar(RegistroPatronalDTO r)
    {
        EsNuevo = false;
        Editando = new GuardarRegistroPatronalDTO
        {
            RegistroPatronalId = r.RegistroPatronalId,
            Registro = r.Registro,
            Rfc = r.Rfc,
            RazonSocial = r.RazonSocial,
            ClaseRiesgo = r.ClaseRiesgo,
            Fraccion = r.Fraccion,
            Zona = r.Zona,
            PrimaRiesgoTrabajo = r.PrimaRiesgoTrabajo,
            Delegacion = r.Delegacion,
            Subdelegacion = r.Subdelegacion,
            RepresentanteLegal = r.RepresentanteLegal,
            Activo = r.Activo,
        };
        VerModal = true;
    }

    /// <summary>
    /// Posts Editando to one endpoint for both new and edited records; a new record keeps the DTO's
    /// default id. On error the modal stays open with the user's edits and shows the server's
    /// message. On success it closes and reloads the list.
    /// </summary>
    private async Task Guardar()
    {
        var resp = await repositorio.Post<GuardarRegistroPatronalDTO, Guid>("api/Sua/registros-patronales", Editando!);
        if (resp.Error)
        {
            var mensaje = await resp.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensaje);
            return;
        }
        VerModal = false;
        await Cargar();
    }

    /// <summary>
    /// Deletes the row by its id and reloads the list on success; on error the list stays as it was
    /// and the response body is shown as a message.
    /// </summary>
    private async Task Eliminar(RegistroPatronalDTO r)
    {
        var resp = await repositorio.Delete($"api/Sua/registros-patronales/{r.RegistroPatronalId}");
        if (resp.Error)
        {
            var mensaje = await resp.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensaje);
            return;
        }
        await Cargar();
    }
}
