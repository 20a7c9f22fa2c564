/*
 * Renders a routed page, built straight into a render tree, that lets the user drill down from a
 * paged table of stages to the tasks of one stage and then to the activities of one task, with a
 * modal listing the employees of a task. Every load and delete goes through the injected
 * repository to api/Proyecto endpoints, and errors are reported through IMostrarMensaje. Row menus
 * capture their own item and call the loader or delete methods. Those methods store the chosen
 * stage in EtapaSeleccionada or the chosen task in TareaSeleccionada, so later page changes and
 * refreshes after a delete reload the same parent. The tasks and activities cards appear only
 * after a first successful load sets VerTareas or VerActividades, which also keeps their pagers
 * from firing before a parent is chosen. Handlers are wrapped in EventCallback with this component
 * as receiver, so the page re-renders when each handler's task finishes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Lista;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Proyectos;
using System.Globalization;
using System.Net;
using static Brimezo.Client.Helpers.IJSRuntimeExtensionMethods;

namespace Brimezo.Client.Pages.proyecto.etapas
{
    /// <summary>
    /// The page is served at /indice-etapas. It derives from ComponentBase and overrides
    /// BuildRenderTree directly instead of using markup, so every frame below carries an explicit
    /// sequence number.
    /// </summary>
    [Route("/indice-etapas")]
    public class Indice_Etapas : ComponentBase
    {
        //Para el uso de componentes de bootstrap con el metodo confirmar
        [Inject] private IJSRuntime js { get; set; }
        //Metodo para el Repositorio(Comunicacion con Controlador de API)
        [Inject] private IRepositorio repositorio { get; set; }
        //Metodo para mostrar mensajes
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        //Metodo de navegacion de rutas
        [Inject] private NavigationManager navigationManager { get; set; }


        #region Atributos

        //Paginador
        private int paginaActualetapa = 1;
        /// <summary>
        /// Stage pager state: the page the pager highlights, and the total read from the
        /// totalPaginas response header. The total stays 0 until the first successful load.
        /// </summary>
        private int paginasTotalesetapa;

        //Listas para llenar las tablas
        public List<Etapa> ListaEtapas { get; set; }


        //la lista de tareas
        public List<Tarea> ListaTareas { get; set; }
        /// <summary>
        /// Set to true only after a successful task load. Together with a non-null ListaTareas it
        /// decides whether the tasks card is rendered, so the task pager cannot fire before a stage
        /// has been chosen.
        /// </summary>
        private bool VerTareas = false;
        /// <summary>
        /// Task pager state. After each successful load it is overwritten from the response's
        /// PaginaActual and TotalPaginas, not only from the page that was clicked.
        /// </summary>
        int paginaActualtarea = 1;
        int paginasTotalestarea;

        //Lista de actividades
        public List<Actividad> ListaActividades { get; set; }
        /// <summary>
        /// Gates the activities card the same way VerTareas gates the tasks card; only a successful
        /// ObtenerActividadesporTarea sets it.
        /// </summary>
        private bool VerActividades = false;
        /// <summary>
        /// Activity pager state. These unsuffixed names belong to the activities card, not to the
        /// stages.
        /// </summary>
        int paginaActual = 1;
        int paginasTotales;


        /// <summary>
        /// The stage whose tasks are shown. paginaSeleccionadatarea and BorrarTarea reload through
        /// it, so ObtenerTareaporEtapa must have set it first.
        /// </summary>
        public Etapa EtapaSeleccionada { get; set; }
        /// <summary>
        /// The task whose activities are shown. paginaSeleccionada and BorrarActividad reuse it in
        /// the same way.
        /// </summary>
        public Tarea TareaSeleccionada { get; set; }

        /// <summary>
        /// Passed to ModalContent as EsVisible. ObtenerEmpleadosporTarea sets it to open the modal
        /// and closeModal clears it.
        /// </summary>
        private bool Vermodalempleados = false;
        /// <summary>
        /// Starts as an empty list so the modal body has something to iterate on the first render.
        /// Each employee load replaces it, and the modal body checks it for null before building
        /// the table.
        /// </summary>
        private List<Empleado> ListaEmpleados { get; set; } = new List<Empleado>();
        #endregion

        #region Vista

        /// <summary>
        /// Builds the whole page by hand: the stages card always, then the tasks and activities
        /// cards only when their flag is set and their list is non-null, then the employee modal,
        /// which is always emitted and shown or hidden through EsVisible. The integers are sequence
        /// numbers the renderer uses for diffing. Each one is tied to one source position, so loops
        /// and per-row fragments reuse the same numbers for every item, and gaps are harmless. A
        /// new frame needs a number that keeps the order increasing within its builder.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            //Tarjeta de etapas
            builder.OpenComponent<Card>(0);
            // Component parameters are passed by name, so each string here must match a parameter
            // of Card. The card body is a nested RenderFragment with its own builder, cuerpo.
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cuerpo =>
            {
                // Card header with the title Etapas and a Crear button leading to the relative
                // route crear-etapas. AccionesTablaBtn selects the Custom variant.
                cuerpo.OpenComponent<CardCabeceraAcciones>(3);
                cuerpo.AddAttribute(4, "Titulo", "Etapas");
                cuerpo.AddAttribute(5, "TituloBtn", "Crear");
                cuerpo.AddAttribute(6, "Url", "crear-etapas");
                cuerpo.AddAttribute(7, "AccionesTablaBtn", CardCabeceraAcciones.AccionesTabla.Custom);
                cuerpo.CloseComponent();

                cuerpo.OpenComponent<CardContenido>(9);
                cuerpo.AddAttribute(10, "Class", "card-body");
                cuerpo.AddAttribute(11, "ChildContent", (RenderFragment)(contenido =>
                {
                    // Tabla<Etapa> receives ListaEtapas. That list is still null on the first
                    // render, because OnInitializedAsync yields at its await before the stages
                    // arrive.
                    contenido.OpenComponent<Tabla<Etapa>>(12);
                    contenido.AddAttribute(13, "Items", ListaEtapas);
                    contenido.AddAttribute(14, "Cabecera", (RenderFragment)(cabecera =>
                    {
                        // Header cells are raw markup strings, inserted into the table header
                        // exactly as written.
                        cabecera.AddMarkupContent(15, "<th class=\"sort pr-1 align-middle\">Clave</th>");
                        cabecera.AddMarkupContent(16, "<th class=\"sort pr-1 align-middle\">Nombre</th>");
                        cabecera.AddMarkupContent(17, "<th class=\"sort pr-1 align-middle\">Horas Asignadas</th>");
                        cabecera.AddMarkupContent(18, "<th class=\"sort pr-1 align-middle\">Descripción</th>");
                        cabecera.AddMarkupContent(19, "<th class=\"sort pr-1 align-middle\">Empleado Responsable</th>");
                        cabecera.AddMarkupContent(20, "<th class=\"sort pr-1 align-middle\">Estado</th>");
                    }));
                    // Row template: Tabla invokes this RenderFragment<Etapa> once per item. The
                    // lambdas inside close over that row's etapa, so each row's menu edits,
                    // deletes or expands its own stage.
                    contenido.AddAttribute(21, "Filas", (RenderFragment<Etapa>)(etapa => fila =>
                    {
                        fila.OpenElement(22, "td");
                        fila.AddAttribute(23, "class", "align-middle");
                        fila.AddContent(24, etapa.ClaveEtapa);
                        fila.CloseElement();

                        fila.OpenElement(26, "td");
                        fila.AddAttribute(27, "class", "align-middle");
                        fila.AddContent(28, etapa.Nombre);
                        fila.CloseElement();

                        fila.OpenElement(30, "td");
                        fila.AddAttribute(31, "class", "align-middle");
                        // Formats the hours with en-US number rules so the decimal separator is a
                        // period whatever the browser culture. For example, 7.5 hours render as
                        // 7.5 rather than 7,5.
                        fila.AddContent(32, etapa.HorasAsignadas.ToString(new CultureInfo("en-US").NumberFormat));
                        fila.CloseElement();

                        fila.OpenElement(34, "td");
                        fila.AddAttribute(35, "class", "align-middle");
                        fila.AddContent(36, etapa.Descripcion);
                        fila.CloseElement();

                        fila.OpenElement(38, "td");
                        fila.AddAttribute(39, "class", "align-middle");
                        // Reads etapa.Empleado without a check, so every stage in the list must
                        // arrive with its Empleado loaded. The cell shows the name and Ap_Paterno
                        // separated by a space.
                        fila.AddContent(40, etapa.Empleado.Nombre);
                        fila.AddContent(41, " ");
                        fila.AddContent(42, etapa.Empleado.Ap_Paterno);
                        fila.CloseElement();

                        // The Estado column is fixed markup and shows Iniciada for every stage.
                        fila.AddMarkupContent(44, "<td class=\"align-middle\">Iniciada</td>");

                        //Menu de acciones de la etapa
                        fila.OpenElement(45, "td");
                        // Actions cell: a Desplegable<string> whose InitialTip is an ellipsis icon
                        // and whose ChildContent is a list of DesplegableLink entries, some
                        // navigating and some calling handlers.
                        fila.AddAttribute(46, "class", "py-2 align-middle white-space-nowrap");
                        fila.OpenComponent<Desplegable<string>>(47);
                        fila.AddAttribute(48, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
                        fila.AddAttribute(49, "ClassDropdown", "dropdown text-sans-serif");
                        fila.AddAttribute(50, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                        fila.AddAttribute(51, "InitialTip", (RenderFragment)(icono =>
                        {
                            icono.OpenComponent<Icono>(52);
                            icono.AddAttribute(53, "Icon", "fas fa-ellipsis-h fs--1");
                            icono.CloseComponent();
                        }));
                        fila.AddAttribute(54, "ChildContent", (RenderFragment)(menu =>
                        {
                            menu.OpenComponent<DesplegableLink>(55);
                            // Navigation links are relative routes built from the id; for example,
                            // EtapaId 12 gives editar-etapas/12.
                            menu.AddAttribute(56, "Href", "editar-etapas/" + etapa.EtapaId.ToString());
                            menu.AddAttribute(57, "ChildContent", (RenderFragment)(texto => texto.AddContent(58, "Editar Etapa")));
                            menu.CloseComponent();

                            menu.OpenComponent<DesplegableLink>(60);
                            // The callback is created with this component as receiver. Once
                            // BorrarEtapa completes, the component re-renders with the reloaded
                            // list without an explicit StateHasChanged.
                            menu.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarEtapa(etapa)));
                            menu.AddAttribute(62, "ChildContent", (RenderFragment)(texto => texto.AddContent(63, "Borrar Etapa")));
                            menu.CloseComponent();

                            menu.OpenComponent<DesplegableLink>(65);
                            // Links to the task-creation route for this stage, for example
                            // crear-tareas/12.
                            menu.AddAttribute(66, "Href", "crear-tareas/" + etapa.EtapaId.ToString());
                            menu.AddAttribute(67, "ChildContent", (RenderFragment)(texto => texto.AddContent(68, "Añadir Tarea")));
                            menu.CloseComponent();

                            menu.OpenComponent<DesplegableLink>(70);
                            // Ver Tareas always requests page 1 of the chosen stage. This is the
                            // only caller that starts a new stage, so it is what first reveals the
                            // tasks card.
                            menu.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ObtenerTareaporEtapa(etapa, 1)));
                            menu.AddAttribute(72, "ChildContent", (RenderFragment)(texto => texto.AddContent(73, "Ver Tareas")));
                            menu.CloseComponent();
                        }));
                        fila.CloseComponent();
                        fila.CloseElement();
                    }));
                    // SinRegistros is an empty fragment, so an empty list renders nothing in its
                    // place.
                    contenido.AddAttribute(74, "SinRegistros", (RenderFragment)(vacio => { }));
                    contenido.CloseComponent();
                }));
                cuerpo.CloseComponent();

                cuerpo.OpenComponent<CardAcciones>(76);
                cuerpo.AddAttribute(77, "Class", "card-footer border-top d-flex justify-content-center");
                cuerpo.AddAttribute(78, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Paginacion>(79);
                    acciones.AddAttribute(80, "PaginaActual", paginaActualetapa);
                    // The pager reports the clicked page through this callback. Wrapping
                    // paginaSeleccionadaetapa as Func<int, Task> lets the renderer await the
                    // reload and re-render once it finishes.
                    acciones.AddAttribute(81, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, new Func<int, Task>(paginaSeleccionadaetapa)));
                    acciones.AddAttribute(82, "PaginasTotales", paginasTotalesetapa);
                    acciones.CloseComponent();
                }));
                cuerpo.CloseComponent();
            }));
            builder.CloseComponent();

            //Tarjeta de tareas
            if (VerTareas && ListaTareas != null)
            {
                // Second card, built only after ObtenerTareaporEtapa has succeeded and ListaTareas
                // is non-null. It has a plain Texto header with no create button.
                builder.OpenComponent<Card>(83);
                builder.AddAttribute(84, "Class", "card mb-3");
                builder.AddAttribute(85, "ChildContent", (RenderFragment)(cuerpo =>
                {
                    cuerpo.OpenComponent<CardCabecera>(86);
                    cuerpo.AddAttribute(87, "Class", "card-header");
                    cuerpo.AddAttribute(88, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenComponent<Texto>(89);
                        cabecera.AddAttribute(90, "Typo", Typo.h5);
                        cabecera.AddAttribute(91, "Class", "mb-2");
                        cabecera.AddAttribute(92, "ChildContent", (RenderFragment)(texto => texto.AddContent(93, "Tareas")));
                        cabecera.CloseComponent();
                    }));
                    cuerpo.CloseComponent();

                    cuerpo.OpenComponent<CardContenido>(95);
                    cuerpo.AddAttribute(96, "Class", "card-body");
                    cuerpo.AddAttribute(97, "ChildContent", (RenderFragment)(contenido =>
                    {
                        // The task table gets ListaTareas, the current page of tasks for
                        // EtapaSeleccionada.
                        contenido.OpenComponent<Tabla<Tarea>>(98);
                        contenido.AddAttribute(99, "Items", ListaTareas);
                        contenido.AddAttribute(100, "Cabecera", (RenderFragment)(cabecera =>
                        {
                            cabecera.AddMarkupContent(101, "<th class=\"sort pr-1 align-middle\">Número</th>");
                            cabecera.AddMarkupContent(102, "<th class=\"sort pr-1 align-middle\">Nombre</th>");
                            cabecera.AddMarkupContent(103, "<th class=\"sort pr-1 align-middle\">Fecha de Inicio</th>");
                            cabecera.AddMarkupContent(104, "<th class=\"sort pr-1 align-middle\">Fecha Final</th>");
                            cabecera.AddMarkupContent(105, "<th class=\"sort pr-1 align-middle\">Descripción</th>");
                            cabecera.AddMarkupContent(106, "<th class=\"sort pr-1 align-middle\">Aceptada</th>");
                            cabecera.AddMarkupContent(107, "<th class=\"sort pr-1 align-middle\">Dependiente</th>");
                            cabecera.AddMarkupContent(108, "<th class=\"sort pr-1 align-middle\">Progreso</th>");
                        }));
                        // Task row template; each lambda below captures this row's tarea.
                        contenido.AddAttribute(109, "Filas", (RenderFragment<Tarea>)(tarea => fila =>
                        {
                            fila.OpenElement(110, "td");
                            fila.AddAttribute(111, "class", "align-middle");
                            fila.AddContent(112, tarea.NumerodeTarea);
                            fila.CloseElement();

                            fila.OpenElement(114, "td");
                            fila.AddAttribute(115, "class", "align-middle");
                            fila.AddContent(116, tarea.Nombre);
                            fila.CloseElement();

                            fila.OpenElement(118, "td");
                            fila.AddAttribute(119, "class", "align-middle");
                            // Dates are optional. A null FechaInicio leaves the cell empty; a set
                            // one is written as two-digit day, abbreviated month and four-digit
                            // year, with month names taken from the current culture.
                            if (tarea.FechaInicio.HasValue)
                            {
                                fila.AddContent(120, tarea.FechaInicio.Value.ToString("dd MMM yyyy"));
                            }
                            fila.CloseElement();

                            fila.OpenElement(122, "td");
                            fila.AddAttribute(123, "class", "align-middle");
                            if (tarea.FechaFinal.HasValue)
                            {
                                fila.AddContent(124, tarea.FechaFinal.Value.ToString("dd MMM yyyy"));
                            }
                            fila.CloseElement();

                            fila.OpenElement(126, "td");
                            fila.AddAttribute(127, "class", "align-middle");
                            fila.AddContent(128, tarea.Descripcion);
                            fila.CloseElement();

                            fila.OpenElement(130, "td");
                            fila.AddAttribute(131, "class", "align-middle");
                            // AceptarTarea chooses between green Aceptada text and grey Aún no
                            // Aceptada text. Each branch has its own sequence numbers, so the diff
                            // treats a change of state as a different frame.
                            if (tarea.AceptarTarea)
                            {
                                fila.OpenComponent<Texto>(132);
                                fila.AddAttribute(133, "Typo", Typo.normal);
                                fila.AddAttribute(134, "Class", "text-success");
                                fila.AddAttribute(135, "ChildContent", (RenderFragment)(texto => texto.AddContent(136, "Aceptada")));
                                fila.CloseComponent();
                            }
                            else
                            {
                                fila.OpenComponent<Texto>(137);
                                fila.AddAttribute(138, "Typo", Typo.normal);
                                fila.AddAttribute(139, "Class", "text-secondary");
                                fila.AddAttribute(140, "ChildContent", (RenderFragment)(texto => texto.AddContent(141, "Aún no Aceptada")));
                                fila.CloseComponent();
                            }
                            fila.CloseElement();

                            fila.OpenElement(143, "td");
                            fila.AddAttribute(144, "class", "align-middle");
                            // Es_Dependiente is shown as Si in green or No in grey, in the same
                            // way.
                            if (tarea.Es_Dependiente)
                            {
                                fila.OpenComponent<Texto>(145);
                                fila.AddAttribute(146, "Typo", Typo.normal);
                                fila.AddAttribute(147, "Class", "text-success");
                                fila.AddAttribute(148, "ChildContent", (RenderFragment)(texto => texto.AddContent(149, "Si")));
                                fila.CloseComponent();
                            }
                            else
                            {
                                fila.OpenComponent<Texto>(150);
                                fila.AddAttribute(151, "Typo", Typo.normal);
                                fila.AddAttribute(152, "Class", "text-secondary");
                                fila.AddAttribute(153, "ChildContent", (RenderFragment)(texto => texto.AddContent(154, "No")));
                                fila.CloseComponent();
                            }
                            fila.CloseElement();

                            fila.OpenElement(156, "td");
                            fila.AddAttribute(157, "class", "align-middle");
                            // Progreso uses the same en-US formatting as the stage hours, so it
                            // always has a period as decimal separator.
                            fila.AddContent(158, tarea.Progreso.ToString(new CultureInfo("en-US").NumberFormat));
                            fila.CloseElement();

                            //Menu de acciones de la tarea
                            fila.OpenElement(160, "td");
                            fila.AddAttribute(161, "class", "py-2 align-middle white-space-nowrap");
                            fila.OpenComponent<Desplegable<string>>(162);
                            fila.AddAttribute(163, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
                            fila.AddAttribute(164, "ClassDropdown", "dropdown text-sans-serif");
                            fila.AddAttribute(165, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                            fila.AddAttribute(166, "InitialTip", (RenderFragment)(icono =>
                            {
                                icono.OpenComponent<Icono>(167);
                                icono.AddAttribute(168, "Icon", "fas fa-ellipsis-h fs--1");
                                icono.CloseComponent();
                            }));
                            fila.AddAttribute(169, "ChildContent", (RenderFragment)(menu =>
                            {
                                menu.OpenComponent<DesplegableLink>(170);
                                // Añadir Tarea here uses the task's own EtapaId, which points at
                                // the stage already on screen, matching the same entry in the
                                // stage menu.
                                menu.AddAttribute(171, "Href", "crear-tareas/" + tarea.EtapaId.ToString());
                                menu.AddAttribute(172, "ChildContent", (RenderFragment)(texto => texto.AddContent(173, "Añadir Tarea")));
                                menu.CloseComponent();

                                menu.OpenComponent<DesplegableLink>(175);
                                menu.AddAttribute(176, "Href", "editar-tareas/" + tarea.TareaId.ToString());
                                menu.AddAttribute(177, "ChildContent", (RenderFragment)(texto => texto.AddContent(178, "Editar Tarea")));
                                menu.CloseComponent();

                                menu.OpenComponent<DesplegableLink>(180);
                                // Deletion goes through BorrarTarea, which asks for confirmation
                                // and then reloads the current stage's tasks.
                                menu.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarTarea(tarea)));
                                menu.AddAttribute(182, "ChildContent", (RenderFragment)(texto => texto.AddContent(183, "Borrar Tarea")));
                                menu.CloseComponent();

                                menu.OpenComponent<DesplegableLink>(185);
                                // Leads to the activity-creation route for this task, for example
                                // crear-actividades/40 for TareaId 40.
                                menu.AddAttribute(186, "Href", "crear-actividades/" + tarea.TareaId.ToString());
                                menu.AddAttribute(187, "ChildContent", (RenderFragment)(texto => texto.AddContent(188, "Añadir Actividades")));
                                menu.CloseComponent();

                                menu.OpenComponent<DesplegableLink>(190);
                                // Ver Actividades loads page 1 for this task and stores it in
                                // TareaSeleccionada; the activities card appears once that load
                                // succeeds.
                                menu.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ObtenerActividadesporTarea(tarea, 1)));
                                menu.AddAttribute(192, "ChildContent", (RenderFragment)(texto => texto.AddContent(193, "Ver Actividades")));
                                menu.CloseComponent();

                                menu.OpenComponent<DesplegableLink>(195);
                                // Ver Empleados loads this task's employees into ListaEmpleados
                                // and opens the modal.
                                menu.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ObtenerEmpleadosporTarea(tarea)));
                                menu.AddAttribute(197, "ChildContent", (RenderFragment)(texto => texto.AddContent(198, "Ver Empleados")));
                                menu.CloseComponent();
                            }));
                            fila.CloseComponent();
                            fila.CloseElement();
                        }));
                        contenido.AddAttribute(199, "SinRegistros", (RenderFragment)(vacio => { }));
                        contenido.CloseComponent();
                    }));
                    cuerpo.CloseComponent();

                    cuerpo.OpenComponent<CardAcciones>(201);
                    cuerpo.AddAttribute(202, "Class", "card-footer border-top d-flex justify-content-center");
                    cuerpo.AddAttribute(203, "ChildContent", (RenderFragment)(acciones =>
                    {
                        acciones.OpenComponent<Paginacion>(204);
                        acciones.AddAttribute(205, "PaginaActual", paginaActualtarea);
                        // The task pager reloads through EtapaSeleccionada. That field is always
                        // set here, because this card exists only after a task load has stored it.
                        acciones.AddAttribute(206, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, new Func<int, Task>(paginaSeleccionadatarea)));
                        acciones.AddAttribute(207, "PaginasTotales", paginasTotalestarea);
                        acciones.CloseComponent();
                    }));
                    cuerpo.CloseComponent();
                }));
                builder.CloseComponent();
            }

            //Tarjeta de actividades
            if (VerActividades && ListaActividades != null)
            {
                // Third card, built only after ObtenerActividadesporTarea has succeeded and
                // ListaActividades is non-null.
                builder.OpenComponent<Card>(208);
                builder.AddAttribute(209, "Class", "card mb-3");
                builder.AddAttribute(210, "ChildContent", (RenderFragment)(cuerpo =>
                {
                    cuerpo.OpenComponent<CardCabecera>(211);
                    cuerpo.AddAttribute(212, "Class", "card-header");
                    cuerpo.AddAttribute(213, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenComponent<Texto>(214);
                        cabecera.AddAttribute(215, "Typo", Typo.h5);
                        cabecera.AddAttribute(216, "Class", "mb-2");
                        cabecera.AddAttribute(217, "ChildContent", (RenderFragment)(texto => texto.AddContent(218, "Actividades")));
                        cabecera.CloseComponent();
                    }));
                    cuerpo.CloseComponent();

                    cuerpo.OpenComponent<CardContenido>(220);
                    cuerpo.AddAttribute(221, "Class", "card-body");
                    cuerpo.AddAttribute(222, "ChildContent", (RenderFragment)(contenido =>
                    {
                        contenido.OpenComponent<Tabla<Actividad>>(223);
                        contenido.AddAttribute(224, "Items", ListaActividades);
                        contenido.AddAttribute(225, "Cabecera", (RenderFragment)(cabecera =>
                        {
                            cabecera.AddMarkupContent(226, "<th class=\"sort pr-1 align-middle\">Número</th>");
                            cabecera.AddMarkupContent(227, "<th class=\"sort pr-1 align-middle\">Nombre</th>");
                            cabecera.AddMarkupContent(228, "<th class=\"sort pr-1 align-middle\">Empleado Asignado</th>");
                            cabecera.AddMarkupContent(229, "<th class=\"sort pr-1 align-middle\">Fecha de Inicio</th>");
                            cabecera.AddMarkupContent(230, "<th class=\"sort pr-1 align-middle\">Fecha Final</th>");
                            cabecera.AddMarkupContent(231, "<th class=\"sort pr-1 align-middle\">Descripción</th>");
                            cabecera.AddMarkupContent(232, "<th class=\"sort pr-1 align-middle\">Comentarios</th>");
                            cabecera.AddMarkupContent(233, "<th class=\"sort pr-1 align-middle\">Realizada</th>");
                        }));
                        // Activity row template; the lambdas capture this row's actividad.
                        contenido.AddAttribute(234, "Filas", (RenderFragment<Actividad>)(actividad => fila =>
                        {
                            fila.OpenElement(235, "td");
                            fila.AddAttribute(236, "class", "align-middle");
                            fila.AddContent(237, actividad.NumerodeActividad);
                            fila.CloseElement();

                            fila.OpenElement(239, "td");
                            fila.AddAttribute(240, "class", "align-middle");
                            fila.AddContent(241, actividad.Nombre);
                            fila.CloseElement();

                            fila.OpenElement(243, "td");
                            fila.AddAttribute(244, "class", "align-middle");
                            // Reads actividad.Empleado without a check, so each activity must
                            // arrive with its Empleado loaded.
                            fila.AddContent(245, actividad.Empleado.Nombre);
                            fila.AddContent(246, " ");
                            fila.AddContent(247, actividad.Empleado.Ap_Paterno);
                            fila.CloseElement();

                            fila.OpenElement(249, "td");
                            fila.AddAttribute(250, "class", "align-middle");
                            // Optional dates follow the same rule as for tasks: empty cell when
                            // null, otherwise day, abbreviated month and year.
                            if (actividad.FechaInicio.HasValue)
                            {
                                fila.AddContent(251, actividad.FechaInicio.Value.ToString("dd MMM yyyy"));
                            }
                            fila.CloseElement();

                            fila.OpenElement(253, "td");
                            fila.AddAttribute(254, "class", "align-middle");
                            if (actividad.FechaFinal.HasValue)
                            {
                                fila.AddContent(255, actividad.FechaFinal.Value.ToString("dd MMM yyyy"));
                            }
                            fila.CloseElement();

                            fila.OpenElement(257, "td");
                            fila.AddAttribute(258, "class", "align-middle");
                            fila.AddContent(259, actividad.Descripcion);
                            fila.CloseElement();

                            fila.OpenElement(261, "td");
                            fila.AddAttribute(262, "class", "align-middle");
                            fila.AddContent(263, actividad.Comentarios);
                            fila.CloseElement();

                            fila.OpenElement(265, "td");
                            fila.AddAttribute(266, "class", "align-middle");
                            // Realizada chooses between green Realizada text and grey Aún no
                            // Realizada text, each branch with its own sequence numbers.
                            if (actividad.Realizada)
                            {
                                fila.OpenComponent<Texto>(267);
                                fila.AddAttribute(268, "Typo", Typo.normal);
                                fila.AddAttribute(269, "Class", "text-success");
                                fila.AddAttribute(270, "ChildContent", (RenderFragment)(texto => texto.AddContent(271, "Realizada")));
                                fila.CloseComponent();
                            }
                            else
                            {
                                fila.OpenComponent<Texto>(272);
                                fila.AddAttribute(273, "Typo", Typo.normal);
                                fila.AddAttribute(274, "Class", "text-secondary");
                                fila.AddAttribute(275, "ChildContent", (RenderFragment)(texto => texto.AddContent(276, "Aún no Realizada")));
                                fila.CloseComponent();
                            }
                            fila.CloseElement();

                            //Menu de acciones de la actividad
                            fila.OpenElement(278, "td");
                            fila.AddAttribute(279, "class", "py-2 align-middle white-space-nowrap");
                            fila.OpenComponent<Desplegable<string>>(280);
                            fila.AddAttribute(281, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
                            fila.AddAttribute(282, "ClassDropdown", "dropdown text-sans-serif");
                            fila.AddAttribute(283, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                            fila.AddAttribute(284, "InitialTip", (RenderFragment)(icono =>
                            {
                                icono.OpenComponent<Icono>(285);
                                icono.AddAttribute(286, "Icon", "fas fa-ellipsis-h fs--1");
                                icono.CloseComponent();
                            }));
                            fila.AddAttribute(287, "ChildContent", (RenderFragment)(menu =>
                            {
                                menu.OpenComponent<DesplegableLink>(288);
                                // Añadir Actividades uses the activity's TareaId, so it adds to
                                // the task that is already selected.
                                menu.AddAttribute(289, "Href", "crear-actividades/" + actividad.TareaId.ToString());
                                menu.AddAttribute(290, "ChildContent", (RenderFragment)(texto => texto.AddContent(291, "Añadir Actividades")));
                                menu.CloseComponent();

                                menu.OpenComponent<DesplegableLink>(293);
                                menu.AddAttribute(294, "Href", "editar-actividades/" + actividad.ActividadId.ToString());
                                menu.AddAttribute(295, "ChildContent", (RenderFragment)(texto => texto.AddContent(296, "Editar Actividad")));
                                menu.CloseComponent();

                                menu.OpenComponent<DesplegableLink>(298);
                                // Deletion goes through BorrarActividad, which confirms first and
                                // afterwards reloads the selected task's activities from page 1.
                                menu.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarActividad(actividad)));
                                menu.AddAttribute(300, "ChildContent", (RenderFragment)(texto => texto.AddContent(301, "Borrar Actividad")));
                                menu.CloseComponent();
                            }));
                            fila.CloseComponent();
                            fila.CloseElement();
                        }));
                        contenido.AddAttribute(302, "SinRegistros", (RenderFragment)(vacio => { }));
                        contenido.CloseComponent();
                    }));
                    cuerpo.CloseComponent();

                    cuerpo.OpenComponent<CardAcciones>(304);
                    cuerpo.AddAttribute(305, "Class", "card-footer border-top d-flex justify-content-center");
                    cuerpo.AddAttribute(306, "ChildContent", (RenderFragment)(acciones =>
                    {
                        acciones.OpenComponent<Paginacion>(307);
                        acciones.AddAttribute(308, "PaginaActual", paginaActual);
                        // The activity pager calls paginaSeleccionada, which reloads through
                        // TareaSeleccionada.
                        acciones.AddAttribute(309, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, new Func<int, Task>(paginaSeleccionada)));
                        acciones.AddAttribute(310, "PaginasTotales", paginasTotales);
                        acciones.CloseComponent();
                    }));
                    cuerpo.CloseComponent();
                }));
                builder.CloseComponent();
            }

            //Modal de empleados asignados
            builder.OpenComponent<ModalContent>(311);
            // The modal is always part of the tree and EsVisible decides whether ModalContent
            // shows it. Opening and closing therefore only flip Vermodalempleados and re-render.
            builder.AddAttribute(312, "EsVisible", Vermodalempleados);
            builder.AddAttribute(313, "Titulo", "Empleados Asignados a la Etapa");
            builder.AddAttribute(314, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            // ModalContent raises OnClose with a bool. closeModal is wrapped as a parameterless
            // Action, so that value is ignored and the modal is always hidden.
            builder.AddAttribute(315, "OnClose", EventCallback.Factory.Create<bool>(this, new Action(closeModal)));
            builder.AddAttribute(316, "ChildContent", (RenderFragment)(modal =>
            {
                // Builds the employee table only when ListaEmpleados is non-null; otherwise the
                // modal has an empty body.
                if (ListaEmpleados != null)
                {
                    modal.OpenElement(317, "div");
                    modal.AddAttribute(318, "class", "table-responsive");
                    modal.OpenElement(319, "table");
                    modal.AddAttribute(320, "class", "table table-sm table-striped table-bordered table-hover text-center");
                    // The table head is raw markup inserted as written, including its line breaks
                    // and indentation.
                    modal.AddMarkupContent(321, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Número</th>\n                        <th scope=\"col\">Nombre</th>\n                        <th scope=\"col\">Puesto</th>\n                        <th scope=\"col\">Departamento</th></tr></thead>");
                    modal.OpenElement(322, "tbody");
                    // Every employee row reuses the same sequence numbers and has no key, so on
                    // re-render the diff matches rows by position.
                    foreach (var item in ListaEmpleados)
                    {
                        modal.OpenElement(323, "tr");

                        modal.OpenElement(324, "td");
                        modal.AddContent(325, item.Num_Empleado);
                        modal.CloseElement();

                        modal.OpenElement(327, "td");
                        modal.AddContent(328, item.Nombre);
                        modal.AddContent(329, " ");
                        modal.AddContent(330, item.Ap_Paterno);
                        modal.CloseElement();

                        modal.OpenElement(332, "td");
                        // The puestos collection is optional. When it is null the cell is left
                        // empty; otherwise each entry becomes one ListaItem showing
                        // TipoDePuesto.ToString().
                        if (item.EmpleadoPuestos != null)
                        {
                            modal.OpenComponent<Lista>(333);
                            modal.AddAttribute(334, "Class", "list-group");
                            modal.AddAttribute(335, "Style", "list-style: none");
                            modal.AddAttribute(336, "ChildContent", (RenderFragment)(lista =>
                            {
                                foreach (var puesto in item.EmpleadoPuestos)
                                {
                                    lista.OpenComponent<ListaItem>(337);
                                    lista.AddAttribute(338, "ChildContent", (RenderFragment)(texto => texto.AddContent(339, puesto.TipoDePuesto.ToString())));
                                    lista.CloseComponent();
                                }
                            }));
                            modal.CloseComponent();
                        }
                        modal.CloseElement();

                        modal.OpenElement(341, "td");
                        // Departments follow the same rule, one ListaItem per assignment. Reading
                        // depto.Departamento.Nombre requires each assignment to carry its
                        // Departamento.
                        if (item.DepartamentosAsignados != null)
                        {
                            modal.OpenComponent<Lista>(342);
                            modal.AddAttribute(343, "Class", "list-group");
                            modal.AddAttribute(344, "Style", "list-style: none");
                            modal.AddAttribute(345, "ChildContent", (RenderFragment)(lista =>
                            {
                                foreach (var depto in item.DepartamentosAsignados)
                                {
                                    lista.OpenComponent<ListaItem>(346);
                                    lista.AddAttribute(347, "ChildContent", (RenderFragment)(texto => texto.AddContent(348, depto.Departamento.Nombre)));
                                    lista.CloseComponent();
                                }
                            }));
                            modal.CloseComponent();
                        }
                        modal.CloseElement();

                        modal.CloseElement();
                    }
                    // Closes tbody, then table, then the wrapping div, in that order, balancing
                    // the three elements opened above.
                    modal.CloseElement();
                    modal.CloseElement();
                    modal.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        #endregion

        #region CargaDatos

        //Carga de datos
        protected override async Task OnInitializedAsync()
        {
            // Loads page 1 of the stages. The first render happens while this await is pending,
            // with ListaEtapas still null.
            await ObtenerEtapas();
        }

        #endregion

        #region Etapas

        /// <summary>
        /// Stage pager handler: it stores the clicked page first, then requests that page of
        /// stages.
        /// </summary>
        private async Task paginaSeleccionadaetapa(int pagina)
        {
            paginaActualetapa = pagina;
            await ObtenerEtapas(pagina);
        }

        /// <summary>
        /// Fetches one page of stages. The total page count comes from the totalPaginas response
        /// header, not from the body. For example, clicking page 3 requests
        /// api/Proyecto/ListaEtapas?pagina=3, and a header value of 5 sets paginasTotalesetapa to
        /// 5.
        /// </summary>
        private async Task ObtenerEtapas(int pagina = 1)//Si no trae nada, siempre muestra la primera pagina
        {
            var responseHTTP = await repositorio.Get<List<Etapa>>($"api/Proyecto/ListaEtapas?pagina={pagina}");//Metodo Get que trae la lista de etapas, el controlador es Proyecto,en la accion ListaEtapas
            if (responseHTTP.Error)
            {
                // A 404 navigates to the app's base address and stops. Any other error shows the
                // response body as an error message and keeps the list that was already shown.
                if (responseHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("");
                    return;
                }

                var mensajeError = await responseHTTP.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                return;
            }
            // The header must be present and numeric: HttpHeaders.GetValues throws when it is
            // missing, and int.Parse throws on a null or non-numeric value.
            paginasTotalesetapa = int.Parse(responseHTTP.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
            ListaEtapas = responseHTTP.Response;
        }

        //Eliminar una etapa
        private async Task BorrarEtapa(Etapa etapa)
        {
            //Mensaje de confirmacion de borrado
            var mensaje = $"¿Desea borrar esta etapa: {etapa.Nombre}?";

            // Asks through a JS interop confirm dialog and waits for a bool answer; a negative
            // answer ends the method without sending any request.
            var confirm = await js.Confirm("Confirmar", mensaje, TipoMensajeSweetAlert.question);

            //Si la respuesta del usuario es afirmativa!
            if (confirm)
            {
                // Any delete error is reported with a fixed text asking the user to remove the
                // stage's tasks first, whatever the server returned.
                var response = await repositorio.Delete($"/api/Proyecto/RemoverEtapa/{etapa.EtapaId}");
                if (response.Error)
                {
                    await mostrarMensajes.MostrarMensajeError("Si desea borrar esta etapa, primero elimine sus tareas relacionadas!!");
                    return;
                }
                // Reloads the stages with the default page 1.
                await ObtenerEtapas();//Refesca la pagina
            }

        }

        #endregion

        #region Tareas
        /// <summary>
        /// Task pager handler: it stores the clicked page, then reloads the stage held in
        /// EtapaSeleccionada at that page.
        /// </summary>
        private async Task paginaSeleccionadatarea(int pagina)
        {
            paginaActualtarea = pagina;
            await ObtenerTareaporEtapa(EtapaSeleccionada, pagina);
        }


        //Obtener las tareas por su etapa
        private async Task ObtenerTareaporEtapa(Etapa item, int pagina = 1)
        {
            // Stored before the request is sent, so EtapaSeleccionada points at this stage even if
            // the load then fails.
            EtapaSeleccionada = item;
            // Tasks come wrapped in PaginadorGenerico, whose body carries both the results and the
            // paging numbers, unlike the stage list with its header.
            var responseHTTP = await repositorio.Get<PaginadorGenerico<Tarea>>($"api/Proyecto/Tarea/{EtapaSeleccionada.EtapaId}?pagina={pagina}");//Metodo Get que trae la lista de tareas, el controlador es Proyecto,en la accion Tarea, incluye pagination
            if (responseHTTP.Error)
            {
                // As with stages, a 404 navigates to the base address; other errors show the
                // response body and leave the tasks card unchanged.
                if (responseHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("");
                    return;
                }

                var mensajeError = await responseHTTP.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                return;
            }

            //Aqui agregas la logica para el paginador de la tabla de Tareas
            var tarea = responseHTTP.Response.Resultado;
            // The pager numbers come from the response, so the PaginaActual the server returns
            // replaces the page that was requested.
            paginaActualtarea = responseHTTP.Response.PaginaActual;
            paginasTotalestarea = responseHTTP.Response.TotalPaginas;

            // Resultado is cast to List<Tarea>, and the cast throws if the runtime object is any
            // other collection type. Setting VerTareas here is what makes the tasks card appear on
            // the re-render after the click.
            ListaTareas = (List<Tarea>)tarea;
            VerTareas = true;
        }

        //Eliminar una Tarea
        private async Task BorrarTarea(Tarea tarea)
        {
            //Mensaje de confirmacion de borrado
            var mensaje = $"¿Desea borrar esta tarea: {tarea.Nombre}?";

            // Same confirmation flow as BorrarEtapa; declining sends no request.
            var confirm = await js.Confirm("Confirmar", mensaje, TipoMensajeSweetAlert.question);

            //Si la respuesta del usuario es afirmativa!
            if (confirm)
            {
                // Errors are reported with a fixed text asking the user to delete the task's
                // activities first.
                var response = await repositorio.Delete($"/api/Proyecto/DeleteTarea/{tarea.TareaId}");
                if (response.Error)
                {
                    await mostrarMensajes.MostrarMensajeError("Si desea borrar esta tarea, primero elimine sus actividades relacionadas!!");
                    return;
                }
                // Reloads the current stage's tasks from page 1; the response then resets
                // paginaActualtarea.
                await ObtenerTareaporEtapa(EtapaSeleccionada);//Refesca la pagina
            }

        }

        #endregion

        #region Actividades

        /// <summary>
        /// Activity pager handler: it stores the clicked page, then reloads the task held in
        /// TareaSeleccionada at that page.
        /// </summary>
        private async Task paginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            await ObtenerActividadesporTarea(TareaSeleccionada, pagina);
        }

        private async Task ObtenerActividadesporTarea(Tarea item, int pagina = 1)
        {
            // Stored before the request, in the same way as EtapaSeleccionada.
            TareaSeleccionada = item;
            // Activities come in PaginadorGenerico, like tasks.
            var responsehttp = await repositorio.Get<PaginadorGenerico<Actividad>>($"api/Proyecto/ListaActividades/{TareaSeleccionada.TareaId}?pagina={pagina}");
            // Every error, a 404 included, only shows the response body; this loader never
            // navigates away.
            if (responsehttp.Error)
            {
                var mensajeError = await responsehttp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                return;
            }

            //Aqui le agrego la paginacion
            var actividad = responsehttp.Response.Resultado;
            // Pager numbers are taken from the response, as for tasks.
            paginaActual = responsehttp.Response.PaginaActual;
            paginasTotales = responsehttp.Response.TotalPaginas;


            // The same cast rule applies as for tasks: Resultado must be a List<Actividad> at
            // runtime. Setting VerActividades reveals the card.
            ListaActividades = (List<Actividad>)actividad;
            VerActividades = true;

        }

        //Eliminar una actividad
        private async Task BorrarActividad(Actividad actividad)
        {
            //Mensaje de confirmacion de borrado
            var mensaje = $"¿Desea borrar esta tarea: {actividad.Nombre}?";

            // Confirmation works as for stages and tasks; declining sends no request.
            var confirm = await js.Confirm("Confirmar", mensaje, TipoMensajeSweetAlert.question);

            //Si la respuesta del usuario es afirmativa!
            if (confirm)
            {
                // On error this delete shows the server's response body as the message, not a
                // fixed text.
                var response = await repositorio.Delete($"/api/Proyecto/RemoverActividad/{actividad.ActividadId}");
                if (response.Error)
                {
                    var mensajeError = await response.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                    return;
                }
                // Reloads the selected task's activities from page 1.
                await ObtenerActividadesporTarea(TareaSeleccionada);//Refesca la pagina
            }

        }

        #endregion

        #region ListaEmpleadosAsignados
        /// <summary>
        /// Loads all employees assigned to the task in one request without paging. It assigns
        /// whatever list the response holds and opens the modal, whose body checks ListaEmpleados
        /// for null.
        /// </summary>
        private async Task ObtenerEmpleadosporTarea(Tarea tarea)
        {
            var responsehttp = await repositorio.Get<List<Empleado>>($"api/Proyecto/EmpleadosAsignados/{tarea.TareaId}");
            ListaEmpleados = responsehttp.Response;
            Vermodalempleados = true;
        }

        /// <summary>
        /// OnClose handler for the modal; the following render passes false to EsVisible.
        /// ListaEmpleados keeps its rows until another task's employees are loaded.
        /// </summary>
        private void closeModal()
        {
            Vermodalempleados = false;
        }
        #endregion
    }
}
