/*
 * Renders, through a hand-built render tree, an EditForm bound to the Tarea parameter and a modal
 * for assigning staff to the task. Each form field writes straight back into Tarea through its
 * ValueChanged callback. The Submit button lets EditForm run data-annotation validation before it
 * invokes the parent's OnValidSubmit. Staff options load once at initialization. Opening the modal
 * wraps Tarea.EmpleadosAsignados in a TareaEmpleadosAsignadosDTO, the add and remove actions work
 * on that DTO, and closing the modal copies the DTO's list back onto Tarea, so VerModal must
 * create the DTO before AgregarEmpleado, QuitarEmpleado or closeModal run.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.proyecto.tareas
{
    public class FormularioTarea : ComponentBase
    {
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;


        /// <summary>
        /// Tarea is the form model and is edited in place; it must be non-null before the first
        /// render because RenderCampos reads its properties directly.
        /// </summary>
        [Parameter]
        public Tarea Tarea { get; set; } = null!;

        [Parameter]
        public bool EditarTarea { get; set; }

        [Parameter]
        public Guid EtapaId { get; set; }

        /// <summary>
        /// EditForm invokes this only after validation passes; the parent receives no EditContext,
        /// since this callback takes no argument.
        /// </summary>
        [Parameter]
        public EventCallback OnValidSubmit { get; set; }
        /// <summary>
        /// CheckChanged sets this and copies it to Tarea.AsignarHoras; the render code reads
        /// Tarea.AsignarHoras, not this field.
        /// </summary>
        private bool AsignarHoras = false;
        /// <summary>
        /// CheckChanged writes this into Tarea.HorasAsignadas when the hours box is cleared;
        /// nothing in this class assigns it, so unless a caller sets it, that value is the decimal
        /// default 0.
        /// </summary>
        public decimal Horas;
        /// <summary>
        /// Working list of assigned staff while the modal is open; it is null until VerModal runs,
        /// which is why the table render checks it for null.
        /// </summary>
        public TareaEmpleadosAsignadosDTO TareaEmpleadosAsignadosDTO = null!;
        /// <summary>
        /// Drives ModalContent's EsVisible; VerModal sets it and closeModal clears it.
        /// </summary>
        private bool Vermodalempleados = false;
        /// <summary>
        /// Options for the Select2 picker, filled by CargarEmpleados; it starts empty so the first
        /// render has a non-null list.
        /// </summary>
        private List<Empleado> ListaEmpleados { get; set; } = new();

        /// <summary>
        /// The form and the modal are siblings at the top level; each sequence number is a fixed
        /// literal per call site, so Blazor's diff can match frames between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", Tarea);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            // The EditContext argument is ignored and RenderFormulario is handed back as the form
            // body, so the body is rebuilt each time EditForm renders.
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment<EditContext>)(context => RenderFormulario));
            builder.CloseComponent();
            builder.AddMarkupContent(115, "\n\n");
            builder.OpenComponent<ModalContent>(116);
            builder.AddComponentParameter(117, "EsVisible", Vermodalempleados);
            builder.AddComponentParameter(118, "Titulo", "Asignar Empleados");
            builder.AddComponentParameter(119, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            // However ModalContent closes, closeModal runs and copies the DTO's list back to
            // Tarea.
            builder.AddComponentParameter(120, "OnClose", EventCallback.Factory.Create<bool>(this, closeModal));
            builder.AddComponentParameter(121, "ChildContent", (RenderFragment)RenderModalEmpleados);
            builder.CloseComponent();
        }

        private void RenderFormulario(RenderTreeBuilder builder)
        {
            // Checks Tarea's data-annotation attributes when the Submit button fires, and holds
            // back OnValidSubmit while any check fails.
            builder.OpenComponent<DataAnnotationsValidator>(4);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n");
            builder.OpenComponent<Card>(6);
            builder.AddComponentParameter(7, "Class", "card mb-3");
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderTarjeta);
            builder.CloseComponent();
        }

        private void RenderTarjeta(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(9);
            builder.AddComponentParameter(10, "Class", "card-header");
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)RenderCabecera);
            builder.CloseComponent();
            builder.AddMarkupContent(21, "\n");
            builder.OpenComponent<CardContenido>(22);
            builder.AddComponentParameter(23, "Class", "card-body border-top");
            builder.AddComponentParameter(24, "ChildContent", (RenderFragment)RenderCampos);
            builder.CloseComponent();
            builder.AddMarkupContent(95, "\n");
            builder.OpenComponent<CardAcciones>(96);
            builder.AddComponentParameter(97, "Class", "card-footer border-top text-right");
            builder.AddComponentParameter(98, "ChildContent", (RenderFragment)RenderAcciones);
            builder.CloseComponent();
        }

        private void RenderCabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "row");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "col");
            builder.OpenComponent<Texto>(16);
            builder.AddComponentParameter(17, "Typo", Typo.h5);
            builder.AddComponentParameter(18, "Class", "mb-0");
            builder.AddComponentParameter(19, "ChildContent", Contenido("Tareas"));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderCampos(RenderTreeBuilder builder)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "form-row");

            // AbrirColumna uses sequence numbers 27 to 30 and Etiqueta uses 31 to 33, which is why
            // the next literal is 35; the two CloseElement calls after each field close the two
            // divs AbrirColumna opened.
            AbrirColumna(builder, 27, "col-sm-3");
            Etiqueta(builder, 31, "nombre", "Nombre de la Tarea");
            builder.AddMarkupContent(35, "\n");
            builder.OpenComponent<CampoTexto<string>>(36);
            builder.AddComponentParameter(37, "Id", "nombre");
            builder.AddComponentParameter(38, "Placeholder", "Nombre de la tarea");
            builder.AddComponentParameter(39, "Value", Tarea.Nombre);
            // Writes straight into Tarea, so the parent sees the edit even before submit.
            builder.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Tarea.Nombre = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            AbrirColumna(builder, 42, "col-sm-3");
            Etiqueta(builder, 46, "descripcion", "Descripción");
            builder.AddMarkupContent(50, "\n");
            builder.OpenComponent<CampoTexto<string>>(51);
            builder.AddComponentParameter(52, "Id", "descripcion");
            builder.AddComponentParameter(53, "Rows", 2);
            builder.AddComponentParameter(54, "Value", Tarea.Descripcion);
            builder.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Tarea.Descripcion = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            AbrirColumna(builder, 57, "col-sm-3");
            Etiqueta(builder, 61, "dependiente", "Dependera de otra Tarea?");
            builder.AddMarkupContent(65, "<br>\n");
            builder.OpenComponent<CasillaVerificacion<bool>>(66);
            builder.AddComponentParameter(67, "Value", Tarea.Es_Dependiente);
            builder.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => Tarea.Es_Dependiente = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            AbrirColumna(builder, 70, "col-sm-3");
            // A raw input instead of a bound component, so that CheckChanged handles the change
            // and can also reset HorasAsignadas when the box is cleared.
            builder.AddMarkupContent(74, "<label class=\"form-check-label\" for=\"exampleCheck1\">Se Asignaran Horas?</label><br>\n");
            builder.OpenElement(75, "input");
            builder.AddAttribute(76, "type", "checkbox");
            builder.AddAttribute(77, "class", "form-check-input");
            builder.AddAttribute(78, "id", "exampleCheck1");
            builder.AddAttribute(79, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CheckChanged));
            builder.AddAttribute(80, "checked", Tarea.AsignarHoras);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The hours column exists only while Tarea.AsignarHoras is true; after CheckChanged
            // flips it, the rerender adds or drops this column.
            if (Tarea.AsignarHoras)
            {
                AbrirColumna(builder, 81, "col-sm-3");
                Etiqueta(builder, 85, "horas", "Asignar Horas");
                builder.AddMarkupContent(89, "<br>\n");
                builder.OpenComponent<InputNumber<decimal>>(90);
                builder.AddComponentParameter(91, "class", "form-control form-control-sm");
                builder.AddComponentParameter(92, "Value", Tarea.HorasAsignadas);
                builder.AddComponentParameter(93, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => Tarea.HorasAsignadas = valor));
                // InputNumber derives from InputBase, which needs ValueExpression to identify the
                // field for validation and throws without it.
                builder.AddComponentParameter(94, "ValueExpression", (Expression<Func<decimal>>)(() => Tarea.HorasAsignadas));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderAcciones(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Boton>(99);
            builder.AddComponentParameter(100, "Class", "btn btn-primary btn-sm mr-1 mb-1");
            // The Button type keeps this from submitting the EditForm, so it only opens the modal;
            // the Submit button below triggers validation and OnValidSubmit.
            builder.AddComponentParameter(101, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerModal));
            builder.AddComponentParameter(103, "ChildContent", ContenidoBoton("fas fa-plus fs--2 mr-1", "Asignar Empleados "));
            builder.CloseComponent();
            builder.AddMarkupContent(107, "\n");
            builder.OpenComponent<Boton>(108);
            builder.AddComponentParameter(109, "Class", "btn btn-falcon-default btn-sm mr-2");
            builder.AddComponentParameter(110, "ButtonType", ButtonType.Submit);
            builder.AddComponentParameter(111, "ChildContent", ContenidoBoton("fas fa-check fs--2 mr-1", "Guardar"));
            builder.CloseComponent();
        }

        private void RenderModalEmpleados(RenderTreeBuilder builder)
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "form-row");

            AbrirColumna(builder, 124, "col-sm-8");
            Etiqueta(builder, 128, "empleado", "Selecciona un Empleado");
            builder.AddMarkupContent(132, "\n");
            builder.OpenComponent<Select2<Empleado>>(133);
            builder.AddComponentParameter(134, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(135, "Id", "simple-empleado");
            builder.AddComponentParameter(136, "Data", ListaEmpleados);
            // Each option shows Nombre, a space, then Ap_Paterno.
            builder.AddComponentParameter(137, "TextExpression", new Func<Empleado, string>(b => b.Nombre + " " + b.Ap_Paterno));
            builder.AddComponentParameter(138, "Value", EmpleadoSeleccionado);
            builder.AddComponentParameter(139, "ValueChanged", EventCallback.Factory.Create<Empleado>(this, valor => EmpleadoSeleccionado = valor));
            builder.AddComponentParameter(140, "ValueExpression", (Expression<Func<Empleado>>)(() => EmpleadoSeleccionado));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(141, "\n");

            AbrirColumna(builder, 142, "col-sm-4");
            Etiqueta(builder, 146, "añadirempleado", "Agrega Empleado");
            builder.AddMarkupContent(150, "<br>\n");
            builder.OpenComponent<Boton>(151);
            builder.AddComponentParameter(152, "Class", "btn btn-sm btn-falcon-default");
            builder.AddComponentParameter(153, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AgregarEmpleado));
            builder.AddComponentParameter(154, "ChildContent", ContenidoBoton("fas fa-plus"));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // The table renders only after VerModal has created the DTO.
            if (TareaEmpleadosAsignadosDTO != null)
            {
                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "table-responsive");
                builder.OpenElement(159, "table");
                builder.AddAttribute(160, "class", "table table-sm table-striped table-bordered table-hover text-center");
                builder.AddMarkupContent(161, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Nombre</th>\n<th scope=\"col\">Acciones</th></tr></thead>\n");
                builder.OpenElement(162, "tbody");
                // All rows share sequence numbers 163 to 173 and have no keys, so Blazor matches
                // rows by position, and removing an entry re-renders the later rows in place.
                foreach (var item in TareaEmpleadosAsignadosDTO.TareaconEmpleados)
                {
                    builder.OpenElement(163, "tr");
                    builder.OpenElement(164, "td");
                    builder.AddContent(165, item.Empleado.Nombre);
                    builder.AddContent(166, " ");
                    builder.AddContent(167, item.Empleado.Ap_Paterno);
                    builder.CloseElement();
                    builder.AddMarkupContent(168, "\n");
                    builder.OpenElement(169, "td");
                    builder.OpenComponent<Boton>(170);
                    builder.AddComponentParameter(171, "Class", "btn btn-sm btn-danger");
                    // Each foreach iteration has its own item variable, so each delete button's
                    // lambda removes the entry of its own row.
                    builder.AddComponentParameter(172, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QuitarEmpleado(item)));
                    builder.AddComponentParameter(173, "ChildContent", ContenidoBoton("fas fa-trash"));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Opens a column div and a form-group div inside it, using four consecutive sequence
        /// numbers starting at secuencia; the caller must emit both CloseElement calls.
        /// </summary>
        private static void AbrirColumna(RenderTreeBuilder builder, int secuencia, string clase)
        {
            builder.OpenElement(secuencia, "div");
            builder.AddAttribute(secuencia + 1, "class", clase);
            builder.OpenElement(secuencia + 2, "div");
            builder.AddAttribute(secuencia + 3, "class", "form-group");
        }

        /// <summary>
        /// Emits an InputLabel with its for target and text, using three consecutive sequence
        /// numbers starting at secuencia.
        /// </summary>
        private static void Etiqueta(RenderTreeBuilder builder, int secuencia, string para, string texto)
        {
            builder.OpenComponent<InputLabel>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "for", para);
            builder.AddComponentParameter(secuencia + 2, "ChildContent", Contenido(texto));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps plain text as a fragment; sequence 0 is local to this fragment, so it does not
        /// clash with the caller's numbers.
        /// </summary>
        private static RenderFragment Contenido(string texto) => builder => builder.AddContent(0, texto);

        /// <summary>
        /// Always renders the icon and adds the text only when one is given, so the add and delete
        /// buttons in the modal show just the icon.
        /// </summary>
        private static RenderFragment ContenidoBoton(string icono, string? texto = null) => builder =>
        {
            builder.OpenComponent<Icono>(0);
            builder.AddComponentParameter(1, "Icon", icono);
            builder.CloseComponent();
            if (texto != null)
            {
                builder.AddContent(2, texto);
            }
        };

        /// <summary>
        /// Staff options load once when the component initializes; the modal's picker depends on
        /// this list.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await CargarEmpleados();
        }
        /// <summary>
        /// A checkbox change event carries a bool in ev.Value, and the cast relies on that.
        /// Clearing the box also overwrites Tarea.HorasAsignadas with Horas, so hours already
        /// entered do not survive the uncheck.
        /// </summary>
        private async Task CheckChanged(ChangeEventArgs ev)
        {
            AsignarHoras = (bool)ev.Value;
           Tarea.AsignarHoras = AsignarHoras;
            if (!Tarea.AsignarHoras) { Tarea.HorasAsignadas = Horas; }
        }

        /// <summary>
        /// Gives the DTO the task's own list reference rather than a copy, then shows the modal;
        /// each opening builds a fresh DTO from whatever Tarea holds at that moment.
        /// </summary>
        public async Task VerModal()
        {
            List<TareaEmpleadosAsignados> listaempleados = new();
            listaempleados = Tarea.EmpleadosAsignados;
            TareaEmpleadosAsignadosDTO = new TareaEmpleadosAsignadosDTO() { TareaconEmpleados = listaempleados };
            Vermodalempleados = true;
        }


        /// <summary>
        /// Assigns the DTO's current list to Tarea, so additions and removals made in the modal
        /// reach the form model once the modal closes; this relies on VerModal having set the DTO.
        /// </summary>
        private void closeModal()
        {
            Tarea.EmpleadosAsignados = TareaEmpleadosAsignadosDTO.TareaconEmpleados;
            Vermodalempleados = false;
        }

        /// <summary>
        /// Two-way bound to the Select2 picker; it is null until the user picks someone, which
        /// AgregarEmpleado checks.
        /// </summary>
        public Empleado EmpleadoSeleccionado { get; set; }
        /// <summary>
        /// Fetches selectable staff from api/Proyecto/EmpleadoAsignado and stores the response body
        /// as the picker's data; StateHasChanged rerenders so the Select2 receives the new list.
        /// </summary>
        public async Task CargarEmpleados()
        {
            var responseHttp = await repositorio.Get<List<Empleado>>($"api/Proyecto/EmpleadoAsignado");
            ListaEmpleados = responseHttp.Response;
            StateHasChanged();
        }

        /// <summary>
        /// Rejects an empty selection, or an employee whose EmpleadoId already appears in the DTO,
        /// by showing an error and leaving the list unchanged; otherwise it appends a new
        /// assignment.
        /// </summary>
        private async Task AgregarEmpleado()
        {
            if (EmpleadoSeleccionado == null)
            {
                await mostrarMensajes.MostrarMensajeError($"No has seleccionado un empleado");
                return;
            }

            // Example: if the list already holds an entry for EmpleadoId 7 and 7 is selected
            // again, the count is 1 and the add is refused.
            if (TareaEmpleadosAsignadosDTO.TareaconEmpleados.Where(x => x.Empleado.EmpleadoId == EmpleadoSeleccionado.EmpleadoId).Count() > 0)
            {
                await mostrarMensajes.MostrarMensajeError($"Ya habías agregado '{EmpleadoSeleccionado.Nombre}");
                return;
            }



            // The new assignment carries only the employee; its Tarea reference is left as null!.
            TareaEmpleadosAsignados empleadosAsignadosRecursos = new TareaEmpleadosAsignados()
            {
                Tarea = null!,
                Empleado = EmpleadoSeleccionado,
            };


            TareaEmpleadosAsignadosDTO.AddEmpleado(empleadosAsignadosRecursos);
        }
        /// <summary>
        /// Asks for confirmation through the JS Confirm helper with a question-style dialog and
        /// removes the entry from the DTO only if the user accepts; declining changes nothing. The
        /// removal reaches Tarea when closeModal runs.
        /// </summary>
        private async Task QuitarEmpleado(TareaEmpleadosAsignados empSeleccionado)
        {
            var message = $"¿Desea remover este contrato: {empSeleccionado.Empleado.Nombre}?";
            var result = await JS.Confirm("Confirmar", message, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (result)
            {
                TareaEmpleadosAsignadosDTO.QuitarEmpleado(empSeleccionado);
            }


        }
    }
}
