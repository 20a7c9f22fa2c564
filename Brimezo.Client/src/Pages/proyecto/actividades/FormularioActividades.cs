/*
 * Builds the activity form shared by the create and edit pages, writing every field straight into
 * the Actividad object the parent passes in. The render tree nests an EditForm and a card with a
 * header, the fields and a submit button. Each field helper pairs the current value with a
 * callback that sets the matching Actividad property. On submit, data annotations are checked and
 * only a valid model triggers the parent's OnValidSubmit, which does the saving. Initialization
 * presets the start date on create and loads the employee list for the selector.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.proyecto.actividades
{
    public class FormularioActividades : ComponentBase
    {
        /// <summary>
        /// Required and mutated in place; the parent reads the same instance when saving, so there
        /// is no copy to sync back.
        /// </summary>
        [Parameter] public Actividad Actividad { get; set; }
        /// <summary>
        /// True shows the Comentarios field and keeps the loaded FechaInicio instead of overwriting
        /// it with today.
        /// </summary>
        [Parameter] public bool EditarActividad { get; set; }
        [Parameter] public Guid TareaId { get; set; }
        [Parameter] public EventCallback OnValidSubmit { get; set; }

        [Inject] private IJSRuntime JS { get; set; }

        [Inject] private NavigationManager navigationManager { get; set; } = null!;

        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Empty until CargarEmpleados returns, so the selector first renders with no options
        /// rather than with null data.
        /// </summary>
        private List<Empleado> ListaEmpleados { get; set; } = new List<Empleado>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals per call site; Blazor's diff relies on them
            // staying the same between renders, so keep them constant when editing.
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", Actividad);
            // Wraps the parent's callback so EditForm can invoke it with its EditContext; the
            // context itself is not passed on.
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            // The form context is ignored; every field binds through Actividad directly.
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment<EditContext>)(context => Formulario));
            builder.CloseComponent();
        }

        private void Formulario(RenderTreeBuilder builder)
        {
            // Checks Actividad's data annotations on submit, and EditForm invokes OnValidSubmit
            // only when they pass.
            builder.OpenComponent<DataAnnotationsValidator>(4);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n    ");
            builder.OpenComponent<Card>(6);
            builder.AddComponentParameter(7, "Class", "card mb-3");
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)Tarjeta);
            builder.CloseComponent();
        }

        private void Tarjeta(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(9);
            builder.AddComponentParameter(10, "Class", "card-header");
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)Cabecera);
            builder.CloseComponent();
            builder.AddMarkupContent(21, "\n        ");
            builder.OpenComponent<CardContenido>(22);
            builder.AddComponentParameter(23, "Class", "card-body border-top");
            builder.AddComponentParameter(24, "ChildContent", (RenderFragment)Campos);
            builder.CloseComponent();
            builder.AddMarkupContent(114, "\n        ");
            builder.OpenComponent<CardAcciones>(115);
            builder.AddComponentParameter(116, "Class", "card-footer border-top text-right");
            builder.AddComponentParameter(117, "ChildContent", (RenderFragment)Acciones);
            builder.CloseComponent();
        }

        private void Cabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "row");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "col");
            builder.OpenComponent<Texto>(16);
            builder.AddComponentParameter(17, "Typo", Typo.h5);
            builder.AddComponentParameter(18, "Class", "mb-0");
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(b => b.AddContent(20, "Actividades")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void Campos(RenderTreeBuilder builder)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "form-row");
            // Columna opens a region at the given number, so each column numbers its own frames
            // from 0; the outer numbers 27, 42, 60 and so on only need to differ from one another.
            Columna(builder, 27, "nombre", "Nombre de la Actividad", CampoNombre);
            builder.AddMarkupContent(41, "\n                ");
            Columna(builder, 42, "persona", "Empleado(Asignar)", SelectorEmpleado);
            builder.AddMarkupContent(59, "\n                ");
            // The lambda passes the current value and a setter, so one date helper serves both
            // FechaInicio and FechaFinal.
            Columna(builder, 60, "fechainicio", "Fecha de Inicio", b => CampoFecha(b, Actividad.FechaInicio, valor => Actividad.FechaInicio = valor));
            builder.AddMarkupContent(72, "\n                ");
            Columna(builder, 73, "fechafinal", "Fecha Final", b => CampoFecha(b, Actividad.FechaFinal, valor => Actividad.FechaFinal = valor));
            builder.AddMarkupContent(85, "\n                ");
            Columna(builder, 86, "descripcion", "Descripción", b => AreaTexto(b, "descripcion", Actividad.Descripcion, valor => Actividad.Descripcion = valor));
            // Only edit mode offers the Comentarios field.
            if (EditarActividad)
            {
                Columna(builder, 100, "comentarios", "Comentarios", b => AreaTexto(b, "comentarios", Actividad.Comentarios, valor => Actividad.Comentarios = valor));
            }
            builder.CloseElement();
        }

        private void Columna(RenderTreeBuilder builder, int secuencia, string para, string etiqueta, RenderFragment campo)
        {
            // The region gives this helper its own sequence space, so the literals 0 to 8 below
            // don't clash with the caller's numbers or with other columns; AddContent then wraps
            // campo in a region of its own.
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-sm-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-group");
            builder.OpenComponent<InputLabel>(4);
            builder.AddComponentParameter(5, "for", para);
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(b => b.AddContent(0, etiqueta)));
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\n                        ");
            builder.AddContent(8, campo);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void CampoNombre(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CampoTexto<string>>(0);
            builder.AddComponentParameter(1, "Id", "nombre");
            builder.AddComponentParameter(2, "Placeholder", "Nombre de la Actividad");
            builder.AddComponentParameter(3, "Value", Actividad.Nombre);
            // Creating the callback with this makes the form re-render after each change, so the
            // shown value stays in step with Actividad.
            builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Actividad.Nombre = valor));
            builder.CloseComponent();
        }

        private void AreaTexto(RenderTreeBuilder builder, string id, string valor, Action<string> asignar)
        {
            builder.OpenComponent<CampoTexto<string>>(0);
            builder.AddComponentParameter(1, "Id", id);
            // Differs from CampoNombre by a Rows value of 2 and no placeholder; the id and setter
            // come from the caller.
            builder.AddComponentParameter(2, "Rows", 2);
            builder.AddComponentParameter(3, "Value", valor);
            builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, asignar));
            builder.CloseComponent();
        }

        /// <summary>
        /// Nullable, so an unset date stays null, which the create page checks before posting.
        /// </summary>
        private void CampoFecha(RenderTreeBuilder builder, DateTime? valor, Action<DateTime?> asignar)
        {
            builder.OpenComponent<InputFecha<DateTime?>>(0);
            builder.AddComponentParameter(1, "Value", valor);
            builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, asignar));
            builder.CloseComponent();
        }

        private void SelectorEmpleado(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Select2<Empleado>>(0);
            builder.AddComponentParameter(1, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(2, "Id", "simple-persona");
            builder.AddComponentParameter(3, "Data", ListaEmpleados);
            // Option text joins Nombre and Ap_Paterno with a space, e.g. "A" and "B" show as "A
            // B".
            builder.AddComponentParameter(4, "TextExpression", new Func<Empleado, string>(item => item.Nombre + " " + item.Ap_Paterno));
            builder.AddComponentParameter(5, "Value", Actividad.Empleado);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<Empleado>(this, valor => Actividad.Empleado = valor));
            // Names Actividad.Empleado as the bound field, which input components inside an
            // EditForm use to link the value to the edit context for validation.
            builder.AddComponentParameter(7, "ValueExpression", (Expression<Func<Empleado>>)(() => Actividad.Empleado));
            builder.CloseComponent();
        }

        private void Acciones(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Boton>(118);
            builder.AddComponentParameter(119, "Class", "btn btn-falcon-default btn-sm mr-2");
            // The Submit type makes a click submit the surrounding EditForm, which runs validation
            // and then OnValidSubmit.
            builder.AddComponentParameter(120, "ButtonType", ButtonType.Submit);
            builder.AddComponentParameter(121, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<Icono>(122);
                b.AddComponentParameter(123, "Icon", "fas fa-check fs--2 mr-1");
                b.CloseComponent();
                b.AddContent(124, "Guardar");
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            if (!EditarActividad)
            {
                // DateTime.Today is the local date at midnight, so a new activity starts today
                // with no time part; in edit mode the loaded value is kept.
                Actividad.FechaInicio = DateTime.Today;
            }
            // Awaited inside initialization, so the component re-renders with the list once
            // OnInitializedAsync completes.
            await CargarEmpleados();
        }

        public async Task CargarEmpleados()
        {
            var b = await repositorio.Get<List<Empleado>>("api/Persona/ListaEmpleadosSencilla");
            // Replaces the list rather than adding to it, so calling this again refreshes the
            // options.
            ListaEmpleados = b.Response;
        }
    }
}
