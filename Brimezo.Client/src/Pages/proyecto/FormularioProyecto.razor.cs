/*
 * Renders the project form entirely in code. An EditForm bound to the Proyecto parameter wraps a
 * card whose header, body and footer come from three render methods, and small static helpers emit
 * the repeated column, label, selector and date markup, each using its own range of sequence
 * numbers. Every input writes straight back into Proyecto through ValueChanged callbacks, so the
 * parent's object holds the form state. After the first render, the employee, customer and
 * template lists are fetched one after another and fed to the selectors. Choosing a picture opens
 * a modal whose close handler stores the returned id in Proyecto.Img_Proyecto, and a valid submit
 * only forwards to OnValidSubmit.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Shared.Models.Proyectos;
using Brimezo.Client.Repositorios;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Components.Forms;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo;
using Brimezo.Client.Services;
using System.Net.Http;
using Brimezo.Client.Helpers;
using System.Net.Http.Json;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Shared.Models.ClienteModel;

namespace Brimezo.Client.Pages.proyecto
{
    public class FormularioProyecto : ComponentBase
    {
        [Inject]
        private IJSRuntime JS { get; set; }
        [Inject]
        private NavigationManager navigationManager { get; set; }
        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject]
        private IRepositorio repositorio { get; set; }
        /// <summary>
        /// Must be set before the first render: OnInitializedAsync and every field read its
        /// properties directly, and the ValueChanged callbacks assign to them.
        /// </summary>
        [Parameter]
        public Proyecto Proyecto { get; set; }
        /// <summary>
        /// When true, the extra completion-date field is rendered; nothing else in this component
        /// reads it.
        /// </summary>
        [Parameter]
        public bool ProyectoEditar { get; set; }
        /// <summary>
        /// Raised only after the EditForm's data-annotation validation has passed.
        /// </summary>
        [Parameter]
        public EventCallback OnValidSubmit { get; set; }
        [Inject]
        private IModalService modal { get; set; }
        /// <summary>
        /// These lists start empty so the selectors can render before OnAfterRender replaces them
        /// with server data.
        /// </summary>
        private List<Empleado> ListaEmpleados { get; set; } = new List<Empleado>();
        private List<Cliente> ListaClientes { get; set; } = new List<Cliente>();
        private List<PlantillaProyecto> ListaPlantillas { get; set; } = new List<PlantillaProyecto>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The EditForm validates against Proyecto itself, so validation messages follow the
            // same object the inputs write to.
            builder.OpenComponent<EditForm>(0);
            builder.AddAttribute(1, "Model", Proyecto);
            // EditForm calls this only when validation succeeds; invalid input keeps the submit
            // from reaching the parent.
            builder.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnDataAnnonationsValidated));
            // ChildContent of an EditForm is a RenderFragment<EditContext>, hence the curried
            // lambda; the context argument is not used.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => formulario =>
            {
                // Checks Proyecto's data-annotation attributes on submit and on field changes
                // reported through the EditContext.
                formulario.OpenComponent<DataAnnotationsValidator>(4);
                formulario.CloseComponent();
                formulario.OpenComponent<Card>(6);
                formulario.AddAttribute(7, "Class", "card mb-3");
                formulario.AddAttribute(8, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<CardCabecera>(9);
                    card.AddAttribute(10, "Class", "card-header");
                    card.AddAttribute(11, "ChildContent", (RenderFragment)RenderCabecera);
                    card.CloseComponent();
                    card.OpenComponent<CardContenido>(22);
                    card.AddAttribute(23, "Class", "card-body border-top");
                    card.AddAttribute(24, "ChildContent", (RenderFragment)RenderContenido);
                    card.CloseComponent();
                    card.OpenComponent<CardAcciones>(180);
                    card.AddAttribute(181, "Class", "card-footer border-top text-right");
                    card.AddAttribute(182, "ChildContent", (RenderFragment)RenderAcciones);
                    card.CloseComponent();
                }));
                formulario.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderCabecera(RenderTreeBuilder cabecera)
        {
            cabecera.OpenElement(12, "div");
            cabecera.AddAttribute(13, "class", "row");
            cabecera.OpenElement(14, "div");
            cabecera.AddAttribute(15, "class", "col");
            cabecera.OpenComponent<Texto>(16);
            cabecera.AddAttribute(17, "Typo", Typo.h5);
            cabecera.AddAttribute(18, "Class", "mb-0");
            cabecera.AddAttribute(19, "ChildContent", (RenderFragment)(texto => texto.AddContent(20, "Proyectos")));
            cabecera.CloseComponent();
            cabecera.CloseElement();
            cabecera.CloseElement();
        }

        /// <summary>
        /// Each field sits in a column opened by AbrirGrupo and closed by CerrarGrupo. The start
        /// numbers are spaced so the helpers' ranges never overlap, e.g. group 27 takes 27–30,
        /// label 31 takes 31–33 and the name input takes 36–40.
        /// </summary>
        private void RenderContenido(RenderTreeBuilder contenido)
        {
            contenido.OpenElement(25, "div");
            contenido.AddAttribute(26, "class", "form-row");

            AbrirGrupo(contenido, 27);
            Etiqueta(contenido, 31, "nombre", "Nombre del Proyecto");
            contenido.OpenComponent<CampoTexto<string>>(36);
            contenido.AddAttribute(37, "id", "nombre");
            contenido.AddAttribute(38, "Placeholder", "Nombre del Proyecto");
            contenido.AddAttribute(39, "Value", Proyecto.Nombre);
            // Writes the typed name straight into Proyecto, so no separate copy has to be merged
            // on save.
            contenido.AddAttribute(40, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Proyecto.Nombre = valor));
            contenido.CloseComponent();
            CerrarGrupo(contenido);

            AbrirGrupo(contenido, 42);
            Etiqueta(contenido, 46, "persona", "Jefe del Proyecto");
            // Builds the option text from two fields, e.g. Nombre "A" and Ap_Paterno "B" show as
            // "A B".
            Selector(contenido, 51, "simple-persona", ListaEmpleados,
                item => item.Nombre + " " + item.Ap_Paterno,
                Proyecto.Empleado, valor => Proyecto.Empleado = valor, () => Proyecto.Empleado);
            CerrarGrupo(contenido);

            AbrirGrupo(contenido, 60);
            Etiqueta(contenido, 64, "cliente", "Cliente");
            Selector(contenido, 69, "simple-cliente", ListaClientes,
                item => item.Nombre,
                Proyecto.Cliente, valor => Proyecto.Cliente = valor, () => Proyecto.Cliente);
            CerrarGrupo(contenido);

            AbrirGrupo(contenido, 78);
            Etiqueta(contenido, 82, "plantilla", "Elige una Plantilla");
            Selector(contenido, 87, "simple-plantilla", ListaPlantillas,
                item => item.Nombre,
                Proyecto.PlantillaProyecto, valor => Proyecto.PlantillaProyecto = valor, () => Proyecto.PlantillaProyecto);
            CerrarGrupo(contenido);

            AbrirGrupo(contenido, 96);
            Etiqueta(contenido, 100, "fechainicio", "Fecha de Inicio");
            // When empty, OnInitializedAsync sets its initial value to today.
            Fecha(contenido, 105, Proyecto.FechaInicio, valor => Proyecto.FechaInicio = valor);
            CerrarGrupo(contenido);

            AbrirGrupo(contenido, 109);
            Etiqueta(contenido, 113, "fechafinal", "Fecha Final");
            Fecha(contenido, 118, Proyecto.FechaFinal, valor => Proyecto.FechaFinal = valor);
            CerrarGrupo(contenido);

            // The completion date only appears when editing; a new project never shows it.
            if (ProyectoEditar)
            {
                AbrirGrupo(contenido, 121);
                Etiqueta(contenido, 125, "fechatermino", "Termino de Proyecto");
                Fecha(contenido, 130, Proyecto.FechadeTermino, valor => Proyecto.FechadeTermino = valor);
                CerrarGrupo(contenido);
            }

            AbrirGrupo(contenido, 133);
            contenido.AddMarkupContent(137, "<label>Imagen</label><br>");
            contenido.OpenComponent<Boton>(138);
            contenido.AddAttribute(139, "Class", "btn btn-falcon-default btn-sm mx-2");
            contenido.AddAttribute(140, "ButtonType", ButtonType.Button);
            // The picture is not changed here; the button only opens the upload modal, and
            // ModalClosed applies the result.
            contenido.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubirArchivo));
            contenido.AddAttribute(142, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(143);
                boton.AddAttribute(144, "Icon", "fas fa-upload");
                boton.AddAttribute(145, "data-fa-transform", "shrink-3 down-2");
                boton.CloseComponent();
                boton.OpenComponent<Texto>(146);
                boton.AddAttribute(147, "Typo", Typo.normal);
                boton.AddAttribute(148, "Class", "d-none d-sm-inline-block ml-1");
                boton.AddAttribute(149, "ChildContent", (RenderFragment)(texto => texto.AddContent(150, "Subir Archivo")));
                boton.CloseComponent();
            }));
            contenido.CloseComponent();
            CerrarGrupo(contenido);

            AbrirGrupo(contenido, 152);
            // A set picture id shows that image; with none (Guid.Empty), a fixed image id is shown
            // instead.
            if (Proyecto.Img_Proyecto != Guid.Empty)
            {
                contenido.OpenComponent<Imagen>(156);
                // The URL is the id between fixed segments, e.g. an id g gives
                // "/api/Imagenes/original/g/".
                contenido.AddAttribute(157, "Src", "/api/Imagenes/original/" + Proyecto.Img_Proyecto.ToString() + "/");
                contenido.AddAttribute(158, "height", "100");
                contenido.AddAttribute(159, "width", "100");
                contenido.CloseComponent();
            }
            else
            {
                contenido.OpenComponent<Imagen>(160);
                contenido.AddAttribute(161, "Src", "/api/Imagenes/original/7625f03b-3300-434b-85d3-e9d575b90175/");
                contenido.AddAttribute(162, "height", "100");
                contenido.AddAttribute(163, "width", "100");
                contenido.CloseComponent();
            }
            CerrarGrupo(contenido);

            AbrirGrupo(contenido, 165);
            Etiqueta(contenido, 169, "descripcion", "Descripción");
            contenido.OpenComponent<CampoTexto<string>>(174);
            contenido.AddAttribute(175, "id", "descripcion");
            // Rows set to 2 makes the description a two-line field, unlike the single-line name.
            contenido.AddAttribute(176, "Rows", 2);
            contenido.AddAttribute(177, "Value", Proyecto.Descripcion);
            contenido.AddAttribute(178, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Proyecto.Descripcion = valor));
            contenido.CloseComponent();
            CerrarGrupo(contenido);

            contenido.CloseElement();
        }

        private void RenderAcciones(RenderTreeBuilder acciones)
        {
            // A submit button lets the EditForm run validation before OnDataAnnonationsValidated
            // is called.
            acciones.OpenComponent<Boton>(183);
            acciones.AddAttribute(184, "Class", "btn btn-falcon-default btn-sm mr-2");
            acciones.AddAttribute(185, "ButtonType", ButtonType.Submit);
            acciones.AddAttribute(186, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(187);
                boton.AddAttribute(188, "Icon", "fas fa-check fs--2 mr-1");
                boton.CloseComponent();
                boton.AddContent(189, "Guardar");
            }));
            acciones.CloseComponent();
        }

        /// <summary>
        /// Uses four sequence numbers, secuencia to secuencia+3, and leaves two divs open, so every
        /// call must be followed by CerrarGrupo.
        /// </summary>
        private static void AbrirGrupo(RenderTreeBuilder builder, int secuencia)
        {
            builder.OpenElement(secuencia, "div");
            builder.AddAttribute(secuencia + 1, "class", "col-sm-3");
            builder.OpenElement(secuencia + 2, "div");
            builder.AddAttribute(secuencia + 3, "class", "form-group");
        }

        /// <summary>
        /// Closes the inner form-group div, then the outer column div opened by AbrirGrupo.
        /// </summary>
        private static void CerrarGrupo(RenderTreeBuilder builder)
        {
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses secuencia to secuencia+2; the label text uses 0 because it is inside its own
        /// fragment with its own numbering.
        /// </summary>
        private static void Etiqueta(RenderTreeBuilder builder, int secuencia, string para, string texto)
        {
            builder.OpenComponent<InputLabel>(secuencia);
            builder.AddAttribute(secuencia + 1, "for", para);
            builder.AddAttribute(secuencia + 2, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(0, texto)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses eight sequence numbers, secuencia to secuencia+7, so call sites space their start
        /// values at least that far apart. The current value and the setter give two-way binding,
        /// and texto turns each item into its display text.
        /// </summary>
        private void Selector<T>(RenderTreeBuilder builder, int secuencia, string id, List<T> datos,
            Func<T, string> texto, T valor, Action<T> asignar, Expression<Func<T>> expresion)
        {
            builder.OpenComponent<Select2<T>>(secuencia);
            builder.AddAttribute(secuencia + 1, "Placeholder", "Seleccionar");
            builder.AddAttribute(secuencia + 2, "Id", id);
            builder.AddAttribute(secuencia + 3, "Data", datos);
            builder.AddAttribute(secuencia + 4, "TextExpression", texto);
            builder.AddAttribute(secuencia + 5, "Value", valor);
            builder.AddAttribute(secuencia + 6, "ValueChanged", EventCallback.Factory.Create<T>(this, asignar));
            builder.AddAttribute(secuencia + 7, "ValueExpression", expresion);
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses three sequence numbers; no ValueExpression is passed, so this input is bound only
        /// by Value and ValueChanged.
        /// </summary>
        private void Fecha(RenderTreeBuilder builder, int secuencia, DateTime? valor, Action<DateTime?> asignar)
        {
            builder.OpenComponent<InputFecha<DateTime?>>(secuencia);
            builder.AddAttribute(secuencia + 1, "Value", valor);
            builder.AddAttribute(secuencia + 2, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, asignar));
            builder.CloseComponent();
        }

        //estos metodos va hasta abajo es con finalidad de que se cargen primero los componentes con texto y luego este proceso 
        //de inicializar
        protected override async Task OnInitializedAsync()
        {
            // Runs on every initialization, whether or not ProyectoEditar is set, so a project
            // without a start date shows today first.
            if (Proyecto.FechaInicio == null)
                Proyecto.FechaInicio = DateTime.Today;
           
        }

        /// <summary>
        /// Fetches only on the first render, so later re-renders never refetch. The three requests
        /// run in sequence, and the StateHasChanged after each one lets that selector fill as soon
        /// as its list arrives instead of waiting for all three.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                var responseHttp = await repositorio.Get<List<Empleado>>("api/Persona/ListaEmpleadosSencilla");
                ListaEmpleados = responseHttp.Response; //llenamos la lista
                StateHasChanged(); //refrescamos 
                var responseCliente = await repositorio.Get<List<Cliente>>("api/Cliente");
                ListaClientes = responseCliente.Response;
                StateHasChanged();
                var responsePlantilla = await repositorio.Get<List<PlantillaProyecto>>("api/Proyecto/ListaPlantillas");
                ListaPlantillas = responsePlantilla.Response;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Saving belongs to the parent; this only raises its callback once validation has passed.
        /// </summary>
        private async Task OnDataAnnonationsValidated()
        {
            await OnValidSubmit.InvokeAsync();
        }

        /// <summary>
        /// The handler is attached after Show, and ModalClosed detaches it, so each click has at
        /// most one pending subscription.
        /// </summary>
        private void SubirArchivo()
        {
            modal.Show<SubirArchivoDragDrop>("Subir Archivo");
            modal.OnClose += ModalClosed;
        }

        private async void ModalClosed(ModalResult modalResult)
        {
            // Detaching first makes one close handled once, so a later upload does not re-run this
            // handler.
            modal.OnClose -= ModalClosed;
            // The conditions are checked left to right, so Data is known to be non-null before
            // ToString. A cancelled modal, a missing result or text that is not a GUID leaves the
            // picture as it was.
            if (modalResult.Cancelled || modalResult.Data == null || !Guid.TryParse(modalResult.Data.ToString(), out Guid id))
            {
                StateHasChanged();
                return;
            }
            // With a non-empty id, the re-render takes the Img_Proyecto branch and shows the
            // uploaded picture.
            Proyecto.Img_Proyecto = id;
            StateHasChanged();
        }
    }
}
