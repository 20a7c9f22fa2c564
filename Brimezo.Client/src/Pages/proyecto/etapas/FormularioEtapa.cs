/*
 * Renders a form for creating or editing a project stage (`Etapa`): name, assigned hours, a
 * responsible employee chosen from a searchable `Select2` list, and a description, with a submit
 * button. `BuildRenderTree` opens an `EditForm` with a `DataAnnotationsValidator` around a card
 * whose header, body and footer are filled by `RenderizarCabecera`, `RenderizarContenido` and
 * `RenderizarAcciones`. Each input's `ValueChanged` assigns straight into the `Etapa` object
 * passed in by the parent, so edits land on that object. On initialization the employee list is
 * fetched through the injected repository and handed to the picker. When validation passes,
 * `EditForm` invokes the parent's `OnValidSubmit`.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Web;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Proyectos;
using System.Net.Http.Json;
using Brimezo.Client.BrimezoBlazor.Enum;

namespace Brimezo.Client.Pages.proyecto.etapas;

public class FormularioEtapa : ComponentBase
{
    /// <summary>
    /// The sequence numbers are literals that must stay the same on every render, because the
    /// renderer matches frames by them when diffing; they keep rising across the helper methods so
    /// each frame gets its own number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(0);
        // `EditForm` builds its `EditContext` from this model, so the parent must supply a
        // non-null `Etapa` before the first render.
        builder.AddComponentParameter(1, "Model", Etapa);
        // Adapts the parameterless parent callback to the `EventCallback<EditContext>` that
        // `EditForm` expects; the context argument is dropped, and passing `this` as receiver
        // re-renders this component after the callback.
        builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
        // The `EditContext` argument of the child content is not used; the fields bind to `Etapa`
        // directly.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => formulario =>
        {
            // Reads the data-annotation attributes on `Etapa`'s properties and runs them on submit
            // and on field changes, which decides whether `OnValidSubmit` fires.
            formulario.OpenComponent<DataAnnotationsValidator>(4);
            formulario.CloseComponent();
            formulario.AddMarkupContent(5, "\n    ");
            formulario.OpenComponent<Card>(6);
            formulario.AddComponentParameter(7, "Class", "card mb-3");
            formulario.AddAttribute(8, "ChildContent", (RenderFragment)RenderizarTarjeta);
            formulario.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each card section's content is a method group cast to `RenderFragment`, so it runs inside
    /// the card component's own render.
    /// </summary>
    private void RenderizarTarjeta(RenderTreeBuilder tarjeta)
    {
        tarjeta.OpenComponent<CardCabecera>(9);
        tarjeta.AddComponentParameter(10, "Class", "card-header");
        tarjeta.AddAttribute(11, "ChildContent", (RenderFragment)RenderizarCabecera);
        tarjeta.CloseComponent();
        tarjeta.AddMarkupContent(21, "\n        ");
        tarjeta.OpenComponent<CardContenido>(22);
        tarjeta.AddComponentParameter(23, "Class", "card-body border-top");
        tarjeta.AddAttribute(24, "ChildContent", (RenderFragment)RenderizarContenido);
        tarjeta.CloseComponent();
        tarjeta.AddMarkupContent(90, "\n        ");
        tarjeta.OpenComponent<CardAcciones>(91);
        tarjeta.AddComponentParameter(92, "Class", "card-footer border-top text-right");
        tarjeta.AddAttribute(93, "ChildContent", (RenderFragment)RenderizarAcciones);
        tarjeta.CloseComponent();
    }

    private void RenderizarCabecera(RenderTreeBuilder cabecera)
    {
        cabecera.OpenElement(12, "div");
        cabecera.AddAttribute(13, "class", "row");
        cabecera.OpenElement(14, "div");
        cabecera.AddAttribute(15, "class", "col");
        cabecera.OpenComponent<Texto>(16);
        cabecera.AddComponentParameter(17, "Typo", Typo.h5);
        cabecera.AddComponentParameter(18, "Class", "mb-0");
        cabecera.AddAttribute(19, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(20, "Etapas")));
        cabecera.CloseComponent();
        cabecera.CloseElement();
        cabecera.CloseElement();
    }

    /// <summary>
    /// Lays the four fields out as four `col-sm-3` columns within a single `form-row`.
    /// </summary>
    private void RenderizarContenido(RenderTreeBuilder contenido)
    {
        contenido.OpenElement(25, "div");
        contenido.AddAttribute(26, "class", "form-row");

        contenido.OpenElement(27, "div");
        contenido.AddAttribute(28, "class", "col-sm-3");
        contenido.OpenElement(29, "div");
        contenido.AddAttribute(30, "class", "form-group");
        contenido.OpenComponent<InputLabel>(31);
        contenido.AddComponentParameter(32, "for", "nombre");
        contenido.AddAttribute(33, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(34, "Nombre de la Etapa")));
        contenido.CloseComponent();
        contenido.AddMarkupContent(35, "\n                        ");
        contenido.OpenComponent<CampoTexto<string>>(36);
        contenido.AddComponentParameter(37, "id", "nombre");
        contenido.AddComponentParameter(38, "Placeholder", "Nombre de la etapa");
        contenido.AddComponentParameter(39, "Value", Etapa.Nombre);
        // Writes the typed name straight into `Etapa.Nombre`, with no copy to roll back if the
        // user abandons the form.
        contenido.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Etapa.Nombre = valor));
        contenido.CloseComponent();
        contenido.CloseElement();
        contenido.CloseElement();
        contenido.AddMarkupContent(41, "\n                ");

        contenido.OpenElement(42, "div");
        contenido.AddAttribute(43, "class", "col-sm-3");
        contenido.OpenElement(44, "div");
        contenido.AddAttribute(45, "class", "form-group");
        contenido.OpenComponent<InputLabel>(46);
        contenido.AddComponentParameter(47, "for", "horas");
        contenido.AddAttribute(48, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(49, "Horas Asignadas")));
        contenido.CloseComponent();
        contenido.AddMarkupContent(50, "\n                        ");
        // The bound type is non-nullable `decimal`, so there is no null state for hours; text that
        // fails to parse is reported by `InputNumber` as a validation error, and the model keeps
        // its previous value.
        contenido.OpenComponent<InputNumber<decimal>>(51);
        contenido.AddAttribute(52, "class", "form-control form-control-sm");
        contenido.AddAttribute(53, "id", "horas");
        contenido.AddComponentParameter(54, "Value", Etapa.HorasAsignadas);
        contenido.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => Etapa.HorasAsignadas = valor));
        // `InputNumber` requires `ValueExpression` to identify the field in the `EditContext`;
        // without it the component throws when rendered.
        contenido.AddComponentParameter(56, "ValueExpression", (Expression<Func<decimal>>)(() => Etapa.HorasAsignadas));
        contenido.CloseComponent();
        contenido.CloseElement();
        contenido.CloseElement();
        contenido.AddMarkupContent(57, "\n                ");

        contenido.OpenElement(58, "div");
        contenido.AddAttribute(59, "class", "col-sm-3");
        contenido.OpenElement(60, "div");
        contenido.AddAttribute(61, "class", "form-group");
        contenido.OpenComponent<InputLabel>(62);
        contenido.AddComponentParameter(63, "for", "persona");
        contenido.AddAttribute(64, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(65, "Empleado(Responsable)")));
        contenido.CloseComponent();
        contenido.AddMarkupContent(66, "\n                        ");
        // The picker's `Data` is `ListaEmpleados`, which is empty until `CargarEmpleados`
        // finishes, so the options appear on the render that follows the fetch.
        contenido.OpenComponent<Select2<Empleado>>(67);
        contenido.AddComponentParameter(68, "Placeholder", "Seleccionar");
        contenido.AddComponentParameter(69, "Id", "simple-empleado");
        contenido.AddComponentParameter(70, "Data", ListaEmpleados);
        // Each employee's display text in the picker is its `Nombre`.
        contenido.AddComponentParameter(71, "TextExpression", new Func<Empleado, string>(item => item.Nombre));
        contenido.AddComponentParameter(72, "Value", Etapa.Empleado);
        contenido.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<Empleado>(this, valor => Etapa.Empleado = valor));
        // Ties the picker to `Etapa.Empleado` so validation state for that property is tracked for
        // this field.
        contenido.AddComponentParameter(74, "ValueExpression", (Expression<Func<Empleado>>)(() => Etapa.Empleado));
        contenido.CloseComponent();
        contenido.CloseElement();
        contenido.CloseElement();
        contenido.AddMarkupContent(75, "\n                ");

        contenido.OpenElement(76, "div");
        contenido.AddAttribute(77, "class", "col-sm-3");
        contenido.OpenElement(78, "div");
        contenido.AddAttribute(79, "class", "form-group");
        contenido.OpenComponent<InputLabel>(80);
        contenido.AddComponentParameter(81, "for", "descripcion");
        // Unlike the other labels, this text is added as raw markup instead of encoded text
        // content.
        contenido.AddAttribute(82, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddMarkupContent(83, "Descripción")));
        contenido.CloseComponent();
        contenido.AddMarkupContent(84, "\n                        ");
        contenido.OpenComponent<CampoTexto<string>>(85);
        contenido.AddComponentParameter(86, "id", "descripcion");
        contenido.AddComponentParameter(87, "Rows", 2);
        contenido.AddComponentParameter(88, "Value", Etapa.Descripcion);
        contenido.AddComponentParameter(89, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Etapa.Descripcion = valor));
        contenido.CloseComponent();
        contenido.CloseElement();
        contenido.CloseElement();

        contenido.CloseElement();
    }

    private void RenderizarAcciones(RenderTreeBuilder acciones)
    {
        acciones.OpenComponent<Boton>(94);
        acciones.AddComponentParameter(95, "Class", "btn btn-falcon-default btn-sm mr-2");
        // A submit-type button, so clicking it submits the enclosing `EditForm`, which validates
        // before invoking `OnValidSubmit`.
        acciones.AddComponentParameter(96, "ButtonType", ButtonType.Submit);
        acciones.AddAttribute(97, "ChildContent", (RenderFragment)(boton =>
        {
            boton.OpenComponent<Icono>(98);
            boton.AddComponentParameter(99, "Icon", "fas fa-check fs--2 mr-1");
            boton.CloseComponent();
            boton.AddContent(100, "Guardar");
        }));
        acciones.CloseComponent();
    }

    /// <summary>
    /// Required in practice: `null!` only silences the nullable warning, and rendering dereferences
    /// this object for every field.
    /// </summary>
    [Parameter]
    public Etapa Etapa { get; set; } = null!;

    /// <summary>
    /// Called without arguments, and only after validation succeeds; the parent reads the
    /// already-updated `Etapa` it passed in.
    /// </summary>
    [Parameter]
    public EventCallback OnValidSubmit { get; set; }

    /// <summary>
    /// Blazor renders once while this await is pending and again when it completes, so the first
    /// render shows an empty employee list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await CargarEmpleados();
    }

    /// <summary>
    /// Replaces the list with the `Response` of a GET to the assigned-employees endpoint;
    /// exceptions from the call propagate to the caller. When called from outside this component's
    /// lifecycle, nothing here calls `StateHasChanged`, so the picker shows the new list only on
    /// the next render.
    /// </summary>
    public async Task CargarEmpleados()
    {
        ListaEmpleados = (await repositorio.Get<List<Empleado>>("api/Proyecto/EmpleadoAsignado")).Response;
    }

    [Inject]
    IJSRuntime JS { get; set; } = null!;

    [Inject]
    NavigationManager navigationManager { get; set; } = null!;

    [Inject]
    IMostrarMensaje mostrarMensajes { get; set; } = null!;

    /// <summary>
    /// Used by `CargarEmpleados` for the employee request.
    /// </summary>
    [Inject]
    private IRepositorio repositorio { get; set; } = null!;

    /// <summary>
    /// Starts as an empty list so the picker gets non-null `Data` on the render before the fetch
    /// completes.
    /// </summary>
    private List<Empleado> ListaEmpleados { get; set; } = new List<Empleado>();
}
