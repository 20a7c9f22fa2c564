/*
 * Builds a project's detail page as a hand-written render tree and drives a drill-down from the
 * project to its template's stages, then a stage's tasks, then a task's activities, each shown as
 * its own paged card. Cargar fetches the project and the installed-material summary when the page
 * starts. The three Obtener loaders remember the chosen parent so the pager callbacks can fetch
 * another page for it. BuildRenderTree picks which cards to show from the Ver flags and the lists
 * those loaders fill. The Borrar methods ask for confirmation through JavaScript, delete through
 * the repository and then reload. The Agregar, Celda and Opcion helpers wrap the shared UI
 * components, each taking a base sequence number and using fixed offsets above it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Lista;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Proyectos;
using System.Globalization;
using System.Net;
using static Brimezo.Client.Helpers.IJSRuntimeExtensionMethods;

namespace Brimezo.Client.Pages.proyecto;

/// <summary>
/// The guid constraint means the route only matches when the last segment parses as a Guid, which
/// is then bound to ProyectoId.
/// </summary>
[Route("/detalles-proyecto/{ProyectoId:guid}")]
public class ProyectoDetalles : ComponentBase
{
    /// <summary>
    /// Stays null until the project request succeeds; while it is null BuildRenderTree shows the
    /// circular progress bar instead of the details card.
    /// </summary>
    private Proyecto? Proyecto = null;
    /// <summary>
    /// Passed to the progress bar as IsLoading and cleared only on a successful project load, so
    /// after an error the spinner keeps its loading state.
    /// </summary>
    private bool Procesando = true;
    /// <summary>
    /// Holds the material and tool summary; it stays null when that request fails, which hides the
    /// material card.
    /// </summary>
    private MaterialInstaladoDTO? MaterialInstalado = null;
    [Parameter] public Guid ProyectoId { get; set; }
    /// <summary>
    /// Null until a stage page has loaded; BuildRenderTree checks it together with VerEtapas before
    /// drawing the stage table.
    /// </summary>
    public List<Etapa> ListaEtapas { get; set; } //Etapas
    public List<Tarea> ListaTareas { get; set; } //Tareas
    private List<Actividad> ListaActividades { get; set; } //Actividades
    /// <summary>
    /// CSS text class for the status line, set by the switch in Cargar; a status outside the listed
    /// cases leaves this single-space default.
    /// </summary>
    private string ColorProyecto = " ";
    /// <summary>
    /// Replaced on each Ver Empleados click and read by TablaEmpleados inside the modal.
    /// </summary>
    private List<Empleado> ListaEmpleados { get; set; } = new List<Empleado>(); // empleados asignados a la tarea

    /// <summary>
    /// Runs once per component instance, so the project and material are fetched when the page is
    /// first created.
    /// </summary>
    protected override async Task OnInitializedAsync()
       => await Cargar();
    /// <summary>
    /// Makes two independent requests in order: the project first, then the material summary, which
    /// runs even when the project request failed.
    /// </summary>
    private async Task Cargar()
    {
        var httpResponse = await repositorio.Get<Proyecto>($"api/Proyecto/ObtenerProyecto/{ProyectoId}");
  
        if (httpResponse.Error)
        {
            // A 404 sends the user to the app root; any other error shows the response body as the
            // error message and leaves Proyecto null.
            if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
            {
                //redireccion a la pagina principal si hay error 
                navigationManager.NavigateTo("", false);
            }
            else
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
        }
        else
        {
            Proyecto = httpResponse.Response;
            // Maps the status to a text colour class shown beside Estado, for example Terminado
            // gives text-success and Cancelado gives text-danger.
            switch (Proyecto.EstadoparaProyectos)
            {
                case EstadoparaProyectos.Iniciado:
                    ColorProyecto = "text-primary";
                    break;
                case EstadoparaProyectos.Planeacion:
                    ColorProyecto = "text-warning";
                    break;
                case EstadoparaProyectos.EnProceso:
                    ColorProyecto = "text-info";
                    break;
                case EstadoparaProyectos.Completo:
                    ColorProyecto = "text-success";
                    break;
                case EstadoparaProyectos.Cancelado:
                    ColorProyecto = "text-danger";
                    break;
            }
            Procesando = false;
        }
        // Cargar material instalado en sitio (no bloqueante)
        var matResp = await repositorio.Get<MaterialInstaladoDTO>($"api/Proyecto/{ProyectoId}/material-instalado");
        // A failed material request is ignored, so the rest of the page still renders without the
        // material card.
        if (!matResp.Error)
            MaterialInstalado = matResp.Response;
    }


    //Etapas
    #region Etapas
   
    private PlantillaProyecto? PlantillaSeleccionada;
    /// <summary>
    /// Current and total page of the stage list; both are overwritten with the server's values
    /// after each fetch.
    /// </summary>
    int paginaActualetapa = 1;
    int paginasTotalesetapa = 0;
    private bool VerEtapas = false; // retorna false o true la visibilidad del componente que muestra todas las tareas
    /// <summary>
    /// Pager callback: records the requested page, then refetches stages for the template
    /// remembered in PlantillaSeleccionada.
    /// </summary>
    private async Task paginaSeleccionadaetapa(int pagina)
    {
        paginaActualetapa = pagina;
        await ObtenerEtapaporProyecto(PlantillaSeleccionada, pagina);
    }
    /// <summary>
    /// Stores the template before the request so later page changes reuse it; the stage list is
    /// requested by the template's PlantillaProyectoId and the page number as a query string.
    /// </summary>
    private async Task ObtenerEtapaporProyecto(PlantillaProyecto plantilla, int pagina = 1)
    {
        PlantillaSeleccionada = plantilla;
        var httpResponse = await repositorio.Get<PaginadorGenerico<Etapa>>($"api/Proyecto/Etapa/{PlantillaSeleccionada.PlantillaProyectoId}?pagina={pagina}");
        if (httpResponse.Error)
        {
            if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
            {
                //redireccion a la pagina principal si hay error 
                navigationManager.NavigateTo("", false);
            }
            else
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            // On any error the previous stage list, page numbers and visibility flag stay as they
            // were.
            return; // lo bloquee para que no devuelva la lista nula, aqui no me sirve
        }

        var IEnumEtapa = httpResponse.Response.Resultado;
        // The server's page numbers replace the local ones; for example a click on page 3 first
        // sets paginaActualetapa to 3, and whatever PaginaActual comes back is what the pager
        // shows.
        paginaActualetapa = httpResponse.Response.PaginaActual;
        paginasTotalesetapa = httpResponse.Response.TotalPaginas;

        ListaEtapas = (List<Etapa>)IEnumEtapa; // casteo de listado generico un lista iEnum
        // Turning this on, together with the non-null list, makes BuildRenderTree add the stage
        // table card on the next render.
        VerEtapas = true;
    }
    private async Task BorrarEtapa(Etapa etapa)
    {
        var confirmacion = "¿Desea borrar esta etapa: " + etapa.Nombre + "?";
        // The delete request is sent only when the confirmation resolves to true; a cancelled
        // dialog changes nothing.
        var resultado = await js.Confirm("Confirmar", confirmacion, TipoMensajeSweetAlert.question);

        if (resultado)
        {
            var httpResponse = await repositorio.Delete($"/api/Proyecto/RemoverEtapa/{etapa.EtapaId}");
            if (httpResponse.Error)
            {
                // Any failed delete is reported with this fixed message rather than the server's
                // body.
                await mostrarMensajes.MostrarMensajeError("Si desea borrar esta etapa, primero elimine sus tareas relacionadas!!");
                return;
            }
            // After a successful delete, Cargar runs again and refetches the project and the
            // material summary, and the stage list for the same template is reloaded from page 1.
            await Cargar();
            await ObtenerEtapaporProyecto(PlantillaSeleccionada, 1);
        }
    }
    #endregion

    //Tareas
    #region Tareas
    public Etapa? EtapaSeleccionada { get; set; }
    /// <summary>
    /// Current and total page of the task list, overwritten with the server's values after each
    /// fetch.
    /// </summary>
    int paginaActualtarea = 1;
    int paginasTotalestarea = 0;
    private bool VerTareas = false; // retorna false o true la visibilidad del componente que muestra todas las tareas
    /// <summary>
    /// Pager callback for tasks: refetches the requested page for the stage remembered in
    /// EtapaSeleccionada.
    /// </summary>
    private async Task paginaSeleccionadatarea(int pagina)
    {
        paginaActualtarea = pagina;
        await ObtenerTareaporEtapa(EtapaSeleccionada, pagina);
    }
     /// <summary>
     /// Called from a stage row's Ver Tareas option and from paging; stores the stage first so
     /// paging and BorrarTarea can reuse it.
     /// </summary>
     private async Task ObtenerTareaporEtapa(Etapa item, int pagina = 1)
    {
        EtapaSeleccionada = item;
        var httpResponse = await repositorio.Get<PaginadorGenerico<Tarea>>($"api/Proyecto/Tarea/{EtapaSeleccionada.EtapaId}?pagina={pagina}");
        if (httpResponse.Error)
        {
            if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
            {
                //redireccion a la pagina principal si hay error 
                navigationManager.NavigateTo("", false);
            }
            else
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            // On error the shown task list and its page numbers are left unchanged.
            return; // lo bloquee para que no devuelva la lista nula, aqui no me sirve
        }


        var IEnumTareas = httpResponse.Response.Resultado;
        paginaActualtarea = httpResponse.Response.PaginaActual;
        paginasTotalestarea = httpResponse.Response.TotalPaginas;

        ListaTareas = (List<Tarea>)IEnumTareas; // casteo de listado generico un lista iEnum
        // Makes the task card appear below the stage card on the next render.
        VerTareas = true;
    }
    private async Task BorrarTarea(Tarea tarea)
    {
        var confirmacion = "¿Desea borrar esta tarea: " + tarea.Nombre + "?";
        var resultado = await js.Confirm("Confirmar", confirmacion, TipoMensajeSweetAlert.question);

        if (resultado)
        {
            var httpResponse = await repositorio.Delete($"/api/Proyecto/DeleteTarea/{tarea.TareaId}");
            if (httpResponse.Error)
            {
                // Any failed task delete is reported with this fixed message about related
                // activities, not with the server's body.
                await mostrarMensajes.MostrarMensajeError("Si desea borrar esta tarea, primero elimine sus actividades relacionadas!!");
                return;
            }
            // After deleting, the task list for the same stage is reloaded from page 1.
            await ObtenerTareaporEtapa(EtapaSeleccionada, 1);
        }
    }
    #endregion

    //Actividades

    #region Actividades
    public Tarea? TareaSeleccionada { get; set; }
   /// <summary>
   /// Scratch values rewritten by FilaEtapa and FilaActividad for each row as it renders; they hold
   /// whichever row was drawn last.
   /// </summary>
   public string? NombreCompleto;
    public string? NombreCompleto2;
    /// <summary>
    /// Current and total page of the activity list, overwritten with the server's values after each
    /// fetch.
    /// </summary>
    int paginaActual = 1;
    int paginasTotales = 0;
    private bool VerActividades = false; // retorna false o true la visibilidad del componente que muestra todas las actividades
    /// <summary>
    /// Pager callback for activities: refetches the requested page for the task remembered in
    /// TareaSeleccionada.
    /// </summary>
    private async Task paginaSeleccionada(int pagina)
    {
        paginaActual = pagina;
        await ObtenerActividadesporTarea(TareaSeleccionada, pagina);
    }
    /// <summary>
    /// Opened from a task row's Ver Actividades option; stores the task first so paging and
    /// BorrarActividad can reuse it.
    /// </summary>
    private async Task ObtenerActividadesporTarea(Tarea item, int pagina = 1)
    {
        TareaSeleccionada = item;
        var httpResponse = await repositorio.Get<PaginadorGenerico<Actividad>>($"api/Proyecto/ListaActividades/{TareaSeleccionada.TareaId}?pagina={pagina}");
        // Unlike the stage and task loaders, every error here, 404 included, shows the response
        // body and the page is never left.
        if (httpResponse.Error)
        {
            var mensajeError = await httpResponse.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensajeError);
            return;
        }

        var IEnumActividades = httpResponse.Response.Resultado;
        paginaActual = httpResponse.Response.PaginaActual;
        paginasTotales = httpResponse.Response.TotalPaginas;

        ListaActividades = (List<Actividad>)IEnumActividades; // casteo de listado generico un lista iEnum
        // Makes the activity card appear below the task card on the next render.
        VerActividades = true;
    }
    private async Task BorrarActividad(Actividad actividad)
    {
        var confirmacion = "¿Desea borrar esta actividad: " + actividad.Nombre + "?";
        var resultado = await js.Confirm("Confirmar", confirmacion, TipoMensajeSweetAlert.question);

        if (resultado)
        {
            var httpResponse = await repositorio.Delete($"/api/Proyecto/RemoverActividad/{actividad.ActividadId}");
            if (httpResponse.Error)
            {
                // For activities the server's error body is shown, so the reason comes from the
                // API.
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                return;
            }
            // After deleting, the activity list for the same task is reloaded from page 1.
            await ObtenerActividadesporTarea(TareaSeleccionada, 1);
        }
    }
    #endregion

    #region Modal
    /// <summary>
    /// Loads the staff assigned to the task and then opens the modal; TablaEmpleados renders
    /// nothing inside it while the list is null.
    /// </summary>
    private async Task ObtenerEmpleadosporTarea(Tarea tarea)
    {
        var httpResponse = await repositorio.Get<List<Empleado>>($"api/Proyecto/EmpleadosAsignados/{tarea.TareaId}");
        ListaEmpleados = httpResponse.Response;
        Vermodalempleados = true;
    }
    /// <summary>
    /// Bound to the modal's EsVisible parameter; the modal is always in the tree and only this flag
    /// shows or hides it.
    /// </summary>
    private bool Vermodalempleados { get; set; } = false; //ver modal
    /// <summary>
    /// Passed as the modal's OnClose callback; the callback factory re-renders the component
    /// afterwards, so the modal hides.
    /// </summary>
    private void closeModal()
    {
        Vermodalempleados = false;
    }
    #endregion

    //Vista
    #region Vista

    private static readonly CultureInfo FormatoNumeros = new CultureInfo("en-US");

    /// <summary>
    /// Cards are emitted in a fixed order with base sequences 10 to 70, spaced by 10 so the
    /// helpers' +1 to +7 offsets never collide.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Proyecto == null)
        {
            builder.OpenComponent<BarraProgresivaCircular>(0);
            builder.AddComponentParameter(1, "IsLoading", Procesando);
            builder.CloseComponent();
        }
        else
        {
            // The details card exists only once Proyecto is loaded, because DetallesProyecto reads
            // its fields directly.
            AgregarTarjeta(builder, 10, tarjeta => AgregarContenido(tarjeta, 0, "card-body", DetallesProyecto));
        }

        // The links card is always shown, since it needs only the route's ProyectoId.
        AgregarTarjeta(builder, 20, tarjeta => AgregarContenido(tarjeta, 0, "card-body d-flex justify-content-between align-items-center flex-wrap", EnlacesProyecto));

        // The material card needs a loaded summary with at least one installed line or at least
        // one outstanding tool; inside, each empty column shows its own message.
        if (MaterialInstalado != null && (MaterialInstalado.Material.Any() || MaterialInstalado.HerramientasPendientes.Any()))
            AgregarTarjeta(builder, 30, MaterialEnSitio);

        // Each drill-down card needs both its flag and its list, so a failed first fetch, which
        // leaves the list null and the flag false, shows nothing.
        if (VerEtapas && ListaEtapas != null)
            AgregarTarjeta(builder, 40, TablaEtapas);

        if (VerTareas && ListaTareas != null)
            AgregarTarjeta(builder, 50, TablaTareas);

        if (VerActividades && ListaActividades != null)
            AgregarTarjeta(builder, 60, TablaActividades);

        // modal con los empleados asignados
        builder.OpenComponent<ModalContent>(70);
        builder.AddComponentParameter(71, "EsVisible", Vermodalempleados);
        builder.AddComponentParameter(72, "Titulo", "Empleados Asignados a la Etapa");
        builder.AddComponentParameter(73, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
        // The bool from OnClose is not used; closeModal only clears the visibility flag.
        builder.AddComponentParameter(74, "OnClose", EventCallback.Factory.Create<bool>(this, closeModal));
        // ChildContent is set with AddAttribute and an explicit RenderFragment cast so the method
        // group becomes the modal body.
        builder.AddAttribute(75, "ChildContent", (RenderFragment)TablaEmpleados);
        builder.CloseComponent();
    }

    /// <summary>
    /// Two-column row: the project image on the left and name, start date, description, client,
    /// manager, status and template link on the right.
    /// </summary>
    private void DetallesProyecto(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-lg-6 mb-4 mb-lg-0");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "position-relative h-sm-100");
        builder.OpenComponent<Imagen>(6);
        builder.AddComponentParameter(7, "Class", "img-fluid fit-cover w-sm-100 h-sm-100 rounded absolute-sm-centered");
        // The image is loaded from the images API by the project's Img_Proyecto value, with a
        // trailing slash after it.
        builder.AddComponentParameter(8, "Src", "/api/Imagenes/original/" + Proyecto!.Img_Proyecto.ToString() + "/");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col-lg-6");
        AgregarTexto(builder, 20, Typo.h5, null, Proyecto.Nombre);
        // The start date line is omitted when FechaInicio has no value; the month name follows the
        // current culture.
        if (Proyecto.FechaInicio.HasValue)
            AgregarTexto(builder, 30, Typo.body2, "fs--1 mb-2 d-block", Proyecto.FechaInicio.Value.ToString("dd MMM yyyy"));
        AgregarTexto(builder, 40, Typo.body2, "fs--1", Proyecto.Descripcion);
        AgregarTexto(builder, 50, Typo.body2, "fs--1 mb-3", contenido =>
        {
            contenido.AddContent(0, "Cliente: ");
            // Proyecto.Cliente and Proyecto.Empleado are read without null checks, so the project
            // response is expected to include both.
            AgregarTexto(contenido, 1, Typo.strong, "text-400 mb-0", Proyecto.Cliente.Nombre);
        });
        AgregarTexto(builder, 60, Typo.body2, "fs--1 mb-3", contenido =>
        {
            contenido.AddContent(0, "Jefe del Proyecto: ");
            AgregarTexto(contenido, 1, Typo.strong, "text-400 mb-0", Proyecto.Empleado.Nombre);
        });
        AgregarTexto(builder, 70, Typo.body2, "fs--1", contenido =>
        {
            contenido.AddContent(0, "Estado: ");
            // The status text is the enum name, coloured with the class Cargar picked.
            AgregarTexto(contenido, 1, Typo.normal, ColorProyecto, Proyecto.EstadoparaProyectos.ToString());
        });
        AgregarTexto(builder, 80, Typo.body2, "fs--1 mb-3", contenido =>
        {
            contenido.AddContent(0, "Ver Etapas: ");
            contenido.OpenComponent<Texto>(1);
            contenido.AddComponentParameter(2, "Typo", Typo.normal);
            contenido.AddComponentParameter(3, "Class", "text-primary mb-0");
            // Clicking the template name loads page 1 of that template's stages and opens the
            // stage card; the callback factory re-renders once the task completes.
            contenido.AddComponentParameter(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ObtenerEtapaporProyecto(Proyecto.PlantillaProyecto, 1)));
            contenido.AddAttribute(5, "ChildContent", (RenderFragment)(plantilla => plantilla.AddContent(6, Proyecto.PlantillaProyecto.Nombre)));
            contenido.CloseComponent();
        });
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the heading and two link buttons to the project's sites and visits pages, both built
    /// from ProyectoId.
    /// </summary>
    private void EnlacesProyecto(RenderTreeBuilder builder)
    {
        AgregarTexto(builder, 0, Typo.h6, "mb-0", "Visitas, salidas de material y herramientas");
        builder.OpenElement(10, "div");
        AgregarEnlace(builder, 20, "btn btn-falcon-default btn-sm mr-1", $"proyecto-sitios/{ProyectoId}", "fas fa-map-marker-alt mr-1", "Sitios");
        // A literal space keeps a gap between the two inline buttons.
        builder.AddContent(30, " ");
        AgregarEnlace(builder, 40, "btn btn-falcon-primary btn-sm", $"proyecto-visitas/{ProyectoId}", "fas fa-dolly mr-1", "Visitas y material");
        builder.CloseElement();
    }

    /// <summary>
    /// Two-column card: installed products with quantities on the left, tools not yet returned on
    /// the right.
    /// </summary>
    private void MaterialEnSitio(RenderTreeBuilder builder)
    {
        AgregarCabecera(builder, 0, "Material instalado y herramientas en sitio", "mb-0");
        AgregarContenido(builder, 10, "card-body", contenido =>
        {
            contenido.OpenElement(0, "div");
            contenido.AddAttribute(1, "class", "row");

            // material aplicado
            contenido.OpenElement(2, "div");
            contenido.AddAttribute(3, "class", "col-md-6");
            AgregarTexto(contenido, 4, Typo.body2, "fw-bold mb-2", "Material instalado");
            // MaterialInstalado is non-null here because BuildRenderTree only adds this card after
            // checking it.
            if (MaterialInstalado!.Material.Any())
            {
                contenido.OpenElement(10, "table");
                contenido.AddAttribute(11, "class", "table table-sm table-striped");
                // The table header is fixed markup; only the body rows are generated.
                contenido.AddMarkupContent(12, "<thead><tr><th>Producto</th><th class=\"text-right\">Cantidad</th></tr></thead>");
                contenido.OpenElement(13, "tbody");
                // Each loop iteration reuses sequences 14 to 19, which is valid for repeated
                // content in a render tree.
                foreach (var linea in MaterialInstalado.Material)
                {
                    contenido.OpenElement(14, "tr");
                    contenido.OpenElement(15, "td");
                    contenido.AddContent(16, linea.ProductoNombre);
                    contenido.CloseElement();
                    contenido.OpenElement(17, "td");
                    contenido.AddAttribute(18, "class", "text-right");
                    contenido.AddContent(19, linea.Cantidad);
                    contenido.CloseElement();
                    contenido.CloseElement();
                }
                contenido.CloseElement();
                contenido.CloseElement();
            }
            else
            {
                AgregarTexto(contenido, 20, Typo.body2, "fs--1 text-600", "Aún no se ha aplicado material.");
            }
            contenido.CloseElement();

            // herramientas que siguen fuera
            contenido.OpenElement(30, "div");
            contenido.AddAttribute(31, "class", "col-md-6");
            AgregarTexto(contenido, 32, Typo.body2, "fw-bold mb-2", "Herramientas sin devolver");
            if (MaterialInstalado.HerramientasPendientes.Any())
            {
                contenido.OpenElement(40, "table");
                contenido.AddAttribute(41, "class", "table table-sm table-striped");
                contenido.AddMarkupContent(42, "<thead><tr><th>Herramienta</th><th>Quién</th><th>Desde</th></tr></thead>");
                contenido.OpenElement(43, "tbody");
                foreach (var herramienta in MaterialInstalado.HerramientasPendientes)
                {
                    contenido.OpenElement(44, "tr");
                    contenido.OpenElement(45, "td");
                    contenido.AddContent(46, herramienta.Nombre);
                    contenido.AddContent(47, " ");
                    // The asset code is added in parentheses only when present, so a tool with
                    // code A12 reads as its name followed by (A12), and one without a code shows
                    // only its name and a space.
                    contenido.AddContent(48, string.IsNullOrEmpty(herramienta.CodigoActivo) ? "" : "(" + herramienta.CodigoActivo + ")");
                    contenido.CloseElement();
                    contenido.OpenElement(49, "td");
                    contenido.AddContent(50, herramienta.EmpleadoNombre);
                    contenido.CloseElement();
                    contenido.OpenElement(51, "td");
                    // The checkout date shows day and abbreviated month only, without the year.
                    contenido.AddContent(52, herramienta.FechaSalida.ToString("dd MMM"));
                    contenido.CloseElement();
                    contenido.CloseElement();
                }
                contenido.CloseElement();
                contenido.CloseElement();
            }
            else
            {
                AgregarTexto(contenido, 60, Typo.body2, "fs--1 text-600", "Todas las herramientas fueron devueltas.");
            }
            contenido.CloseElement();

            contenido.CloseElement();
        });
    }

    /// <summary>
    /// Stage card: header, a table of the current stage page, and a pager footer wired to
    /// paginaSeleccionadaetapa.
    /// </summary>
    private void TablaEtapas(RenderTreeBuilder builder)
    {
        AgregarCabecera(builder, 0, "Etapas", "mb-2");
        AgregarContenido(builder, 10, "card-body", contenido =>
            AgregarTabla<Etapa>(contenido, 0, ListaEtapas,
                Encabezados("Clave", "Nombre", "Descripción", "Horas Asignadas", "Empleado", "Progreso"),
                FilaEtapa));
        AgregarPaginacion(builder, 20, paginaActualetapa, paginasTotalesetapa, paginaSeleccionadaetapa);
    }

    /// <summary>
    /// Produces the row fragment the Tabla component calls once per stage; each cell is a separate
    /// td.
    /// </summary>
    private RenderFragment FilaEtapa(Etapa etapa) => builder =>
    {
        Celda(builder, 0, etapa.ClaveEtapa);
        Celda(builder, 10, etapa.Nombre);
        Celda(builder, 20, etapa.Descripcion);
        // Numbers use the fixed en-US format, so 7.5 hours always renders as 7.5 with a point,
        // whatever the browser culture.
        Celda(builder, 30, etapa.HorasAsignadas.ToString(FormatoNumeros));
        // The employee column shows first name plus paternal surname, or an empty cell when the
        // stage has no employee.
        NombreCompleto = etapa.Empleado != null ? etapa.Empleado.Nombre + " " + etapa.Empleado.Ap_Paterno : null;
        Celda(builder, 40, NombreCompleto);
        Celda(builder, 50, etapa.Progreso.ToString(FormatoNumeros));
        // Row menu with sequences 60 to 67; the links go to edit or add pages, while the actions
        // run on the page.
        AgregarOpciones(builder, 60, opciones =>
        {
            OpcionEnlace(opciones, 0, "editar-etapas/" + etapa.EtapaId.ToString(), "Editar Etapa");
            OpcionAccion(opciones, 10, () => BorrarEtapa(etapa), "Borrar Etapa");
            OpcionEnlace(opciones, 20, "crear-tareas/" + etapa.EtapaId.ToString(), "Añadir Tarea");
            OpcionAccion(opciones, 30, () => ObtenerTareaporEtapa(etapa, 1), "Ver Tareas");
        });
    };

    /// <summary>
    /// Task card: header, ten-column table of the current task page, and a pager footer wired to
    /// paginaSeleccionadatarea.
    /// </summary>
    private void TablaTareas(RenderTreeBuilder builder)
    {
        AgregarCabecera(builder, 0, "Tareas", "mb-2");
        AgregarContenido(builder, 10, "card-body", contenido =>
            AgregarTabla<Tarea>(contenido, 0, ListaTareas,
                Encabezados("Número", "Nombre", "Fecha de Inicio", "Fecha Final", "Horas Asignadas", "Descripción", "Autorizada", "Quien Autorizo", "Progreso", "Estado"),
                FilaTarea));
        AgregarPaginacion(builder, 20, paginaActualtarea, paginasTotalestarea, paginaSeleccionadatarea);
    }

    private RenderFragment FilaTarea(Tarea tarea) => builder =>
    {
        Celda(builder, 0, tarea.NumerodeTarea);
        Celda(builder, 10, tarea.Nombre);
        // Missing dates leave the cell empty through the null-conditional; present ones show as
        // day, abbreviated month and year.
        Celda(builder, 20, tarea.FechaInicio?.ToString("dd MMM yyyy"));
        Celda(builder, 30, tarea.FechaFinal?.ToString("dd MMM yyyy"));
        Celda(builder, 40, tarea.HorasAsignadas.ToString(FormatoNumeros));
        Celda(builder, 50, tarea.Descripcion);

        builder.OpenElement(60, "td");
        builder.AddAttribute(61, "class", "align-middle");
        // The authorisation column shows green Aceptada or amber No Aceptada; the two branches use
        // separate sequence numbers.
        if (tarea.Autorizada)
            AgregarTexto(builder, 62, Typo.normal, "text-success", "Aceptada");
        else
            AgregarTexto(builder, 70, Typo.normal, "text-warning", "No Aceptada");
        builder.CloseElement();

        // Shows the authoriser's name when it has text, otherwise Autorizada for an authorised
        // task without a name, and a dash for one not authorised.
        Celda(builder, 80, !string.IsNullOrWhiteSpace(tarea.QuienAutorizoNombre) ? tarea.QuienAutorizoNombre : tarea.Autorizada ? "Autorizada" : "—");
        Celda(builder, 90, tarea.Progreso.ToString(FormatoNumeros));

        builder.OpenElement(100, "td");
        builder.AddAttribute(101, "class", "align-middle");
        var estado = tarea.EstadoparaProyectos.ToString();
        // Each status gets its own badge colour and icon with the enum name as text; sequences
        // step by 4 because AgregarChip uses offsets up to +3.
        switch (tarea.EstadoparaProyectos)
        {
            case EstadoparaProyectos.Iniciado:
                AgregarChip(builder, 102, "badge badge rounded-capsule d-block badge-soft-primary", "ml-1 fas fa-play", estado);
                break;
            case EstadoparaProyectos.Planeacion:
                AgregarChip(builder, 106, "badge badge rounded-capsule d-block badge-soft-warning", "ml-1 fas fa-hourglass-start", estado);
                break;
            case EstadoparaProyectos.EnProceso:
                AgregarChip(builder, 110, "badge badge rounded-capsule d-block badge-soft-info", "ml-1 fas fas fa-exchange-alt", estado);
                break;
            case EstadoparaProyectos.Completo:
                AgregarChip(builder, 114, "badge badge rounded-capsule d-block badge-soft-success", "ml-1 fas fa-check", estado);
                break;
            case EstadoparaProyectos.Cancelado:
                AgregarChip(builder, 118, "badge badge rounded-capsule d-block badge-soft-danger", "ml-1 fas fa-times", estado);
                break;
        }
        builder.CloseElement();

        // The first option opens task creation for this task's own stage, so a new task can be
        // added from any row.
        AgregarOpciones(builder, 130, opciones =>
        {
            OpcionEnlace(opciones, 0, "crear-tareas/" + tarea.EtapaId.ToString(), "Añadir Tarea");
            OpcionEnlace(opciones, 10, "editar-tareas/" + tarea.TareaId.ToString(), "Editar Tarea");
            OpcionAccion(opciones, 20, () => BorrarTarea(tarea), "Borrar Tarea");
            OpcionEnlace(opciones, 30, "crear-actividades/" + tarea.TareaId.ToString(), "Añadir Actividades");
            OpcionAccion(opciones, 40, () => ObtenerActividadesporTarea(tarea, 1), "Ver Actividades");
            // Ver Empleados loads the task's staff and opens the modal.
            OpcionAccion(opciones, 50, () => ObtenerEmpleadosporTarea(tarea), "Ver Empleados");
        });
    };

    /// <summary>
    /// Activity card: header, eight-column table of the current activity page, and a pager footer
    /// wired to paginaSeleccionada.
    /// </summary>
    private void TablaActividades(RenderTreeBuilder builder)
    {
        AgregarCabecera(builder, 0, "Actividades", "mb-2");
        AgregarContenido(builder, 10, "card-body", contenido =>
            AgregarTabla<Actividad>(contenido, 0, ListaActividades,
                Encabezados("Número", "Nombre", "Empleado Asignado", "Fecha de Inicio", "Fecha Final", "Descripción", "Comentarios", "Realizada"),
                FilaActividad));
        AgregarPaginacion(builder, 20, paginaActual, paginasTotales, paginaSeleccionada);
    }

    private RenderFragment FilaActividad(Actividad actividad) => builder =>
    {
        Celda(builder, 0, actividad.NumerodeActividad);
        Celda(builder, 10, actividad.Nombre);
        // Same name rule as the stage rows: first name plus paternal surname, or an empty cell
        // when no employee is assigned.
        NombreCompleto2 = actividad.Empleado != null ? actividad.Empleado.Nombre + " " + actividad.Empleado.Ap_Paterno : null;
        Celda(builder, 20, NombreCompleto2);
        Celda(builder, 30, actividad.FechaInicio?.ToString("dd MMM yyyy"));
        Celda(builder, 40, actividad.FechaFinal?.ToString("dd MMM yyyy"));
        Celda(builder, 50, actividad.Descripcion);
        Celda(builder, 60, actividad.Comentarios);

        builder.OpenElement(70, "td");
        builder.AddAttribute(71, "class", "align-middle");
        // Done activities show green Realizada and others grey Aún no Realizada.
        if (actividad.Realizada)
            AgregarTexto(builder, 72, Typo.normal, "text-success", "Realizada");
        else
            AgregarTexto(builder, 80, Typo.normal, "text-secondary", "Aún no Realizada");
        builder.CloseElement();

        AgregarOpciones(builder, 90, opciones =>
        {
            // Add Activities uses the row's TareaId, so new activities go under the same task.
            OpcionEnlace(opciones, 0, "crear-actividades/" + actividad.TareaId.ToString(), "Añadir Actividades");
            OpcionEnlace(opciones, 10, "editar-actividades/" + actividad.ActividadId.ToString(), "Editar Actividad");
            OpcionAccion(opciones, 20, () => BorrarActividad(actividad), "Borrar Actividad");
        });
    };

    /// <summary>
    /// Modal body: one row per assigned employee with number, full name, positions and departments.
    /// </summary>
    private void TablaEmpleados(RenderTreeBuilder builder)
    {
        // Returns before drawing anything when no list has been set, so the modal body is empty.
        if (ListaEmpleados == null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-responsive");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "table table-sm table-striped table-bordered table-hover text-center");
        builder.AddMarkupContent(4, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Número</th><th scope=\"col\">Nombre</th><th scope=\"col\">Puesto</th><th scope=\"col\">Departamento</th></tr></thead>");
        builder.OpenElement(5, "tbody");
        foreach (var item in ListaEmpleados)
        {
            builder.OpenElement(6, "tr");
            builder.OpenElement(7, "td");
            builder.AddContent(8, item.Num_Empleado);
            builder.CloseElement();
            builder.OpenElement(9, "td");
            builder.AddContent(10, item.Nombre);
            builder.AddContent(11, " ");
            builder.AddContent(12, item.Ap_Paterno);
            builder.CloseElement();
            builder.OpenElement(13, "td");
            // Positions and departments are each drawn as a list only when their collection is
            // present; otherwise the cell stays empty.
            if (item.EmpleadoPuestos != null)
                AgregarLista(builder, 14, item.EmpleadoPuestos.Select(puesto => puesto.TipoDePuesto.ToString()));
            builder.CloseElement();
            builder.OpenElement(20, "td");
            if (item.DepartamentosAsignados != null)
                AgregarLista(builder, 21, item.DepartamentosAsignados.Select(depto => depto.Departamento.Nombre));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps content in a Card with margin; it uses sequence, +1 and +2, which is why callers leave
    /// a gap of 10.
    /// </summary>
    private static void AgregarTarjeta(RenderTreeBuilder builder, int secuencia, RenderFragment contenido)
    {
        builder.OpenComponent<Card>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Class", "card mb-3");
        builder.AddAttribute(secuencia + 2, "ChildContent", contenido);
        builder.CloseComponent();
    }

    /// <summary>
    /// Card header whose title goes through AgregarTexto as an h5 with the given class; it uses
    /// sequence through +2.
    /// </summary>
    private static void AgregarCabecera(RenderTreeBuilder builder, int secuencia, string titulo, string claseTitulo)
    {
        builder.OpenComponent<CardCabecera>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Class", "card-header");
        builder.AddAttribute(secuencia + 2, "ChildContent", (RenderFragment)(cabecera => AgregarTexto(cabecera, 0, Typo.h5, claseTitulo, titulo)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Card body with a caller-chosen class around the given content; it uses sequence through +2.
    /// </summary>
    private static void AgregarContenido(RenderTreeBuilder builder, int secuencia, string clase, RenderFragment contenido)
    {
        builder.OpenComponent<CardContenido>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Class", clase);
        builder.AddAttribute(secuencia + 2, "ChildContent", contenido);
        builder.CloseComponent();
    }

    /// <summary>
    /// Not static because the page callback is created with this component as receiver, so the
    /// component re-renders once the page fetch finishes.
    /// </summary>
    private void AgregarPaginacion(RenderTreeBuilder builder, int secuencia, int actual, int totales, Func<int, Task> seleccion)
    {
        builder.OpenComponent<CardAcciones>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Class", "card-footer border-top d-flex justify-content-center");
        builder.AddAttribute(secuencia + 2, "ChildContent", (RenderFragment)(acciones =>
        {
            acciones.OpenComponent<Paginacion>(0);
            acciones.AddComponentParameter(1, "PaginaActual", actual);
            acciones.AddComponentParameter(2, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, seleccion));
            acciones.AddComponentParameter(3, "PaginasTotales", totales);
            acciones.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Passes the items, the header cells and the per-item row fragment to the generic Tabla;
    /// sequences run through +4.
    /// </summary>
    private static void AgregarTabla<TItem>(RenderTreeBuilder builder, int secuencia, List<TItem> items, RenderFragment cabecera, RenderFragment<TItem> filas)
    {
        builder.OpenComponent<Tabla<TItem>>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Items", items);
        builder.AddComponentParameter(secuencia + 2, "Cabecera", cabecera);
        builder.AddComponentParameter(secuencia + 3, "Filas", filas);
        // Pie always gets an empty fragment, so the table footer renders nothing.
        builder.AddComponentParameter(secuencia + 4, "Pie", (RenderFragment)(_ => { }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Every header cell is added as raw th markup; the loop reuses sequence 0, which repeated
    /// content allows.
    /// </summary>
    private static RenderFragment Encabezados(params string[] titulos) => builder =>
    {
        foreach (var titulo in titulos)
            builder.AddMarkupContent(0, $"<th class=\"sort pr-1 align-middle\">{titulo}</th>");
    };

    /// <summary>
    /// Writes one aligned td; AddContent takes any object, so strings, numbers and nulls can be
    /// passed, and a null gives an empty cell.
    /// </summary>
    private static void Celda(RenderTreeBuilder builder, int secuencia, object? contenido)
    {
        builder.OpenElement(secuencia, "td");
        builder.AddAttribute(secuencia + 1, "class", "align-middle");
        builder.AddContent(secuencia + 2, contenido);
        builder.CloseElement();
    }

    /// <summary>
    /// Text overload: wraps the string in a fragment and defers to the fragment overload.
    /// </summary>
    private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string? clase, string? texto)
        => AgregarTexto(builder, secuencia, typo, clase, contenido => contenido.AddContent(0, texto));

    private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string? clase, RenderFragment contenido)
    {
        builder.OpenComponent<Texto>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Typo", typo);
        // Class is passed only when non-null, so Texto keeps its own default class otherwise.
        if (clase != null)
            builder.AddComponentParameter(secuencia + 2, "Class", clase);
        builder.AddAttribute(secuencia + 3, "ChildContent", contenido);
        builder.CloseComponent();
    }

    /// <summary>
    /// Link button with an icon before the label; sequences run through +3.
    /// </summary>
    private static void AgregarEnlace(RenderTreeBuilder builder, int secuencia, string clase, string href, string icono, string texto)
    {
        builder.OpenComponent<Enlace>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Class", clase);
        builder.AddComponentParameter(secuencia + 2, "Href", href);
        builder.AddAttribute(secuencia + 3, "ChildContent", (RenderFragment)(contenido =>
        {
            contenido.OpenComponent<Icono>(0);
            contenido.AddComponentParameter(1, "Icon", icono);
            contenido.CloseComponent();
            contenido.AddContent(2, texto);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Badge with class, icon and text; sequences run through +3.
    /// </summary>
    private static void AgregarChip(RenderTreeBuilder builder, int secuencia, string clase, string icono, string texto)
    {
        builder.OpenComponent<Chips>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Class", clase);
        builder.AddComponentParameter(secuencia + 2, "Icon", icono);
        builder.AddComponentParameter(secuencia + 3, "Text", texto);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a td holding a dropdown with an ellipsis toggle and the given options as its menu; it
    /// uses sequences up to +7.
    /// </summary>
    private static void AgregarOpciones(RenderTreeBuilder builder, int secuencia, RenderFragment opciones)
    {
        builder.OpenElement(secuencia, "td");
        builder.AddAttribute(secuencia + 1, "class", "py-2 align-middle white-space-nowrap");
        builder.OpenComponent<Desplegable<string>>(secuencia + 2);
        builder.AddComponentParameter(secuencia + 3, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
        builder.AddComponentParameter(secuencia + 4, "ClassDropdown", "dropdown text-sans-serif");
        builder.AddComponentParameter(secuencia + 5, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
        builder.AddAttribute(secuencia + 6, "InitialTip", (RenderFragment)(icono =>
        {
            icono.OpenComponent<Icono>(0);
            icono.AddComponentParameter(1, "Icon", "fas fa-ellipsis-h fs--1");
            icono.CloseComponent();
        }));
        builder.AddAttribute(secuencia + 7, "ChildContent", opciones);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Dropdown item that navigates to the href; it has no click handler.
    /// </summary>
    private static void OpcionEnlace(RenderTreeBuilder builder, int secuencia, string href, string texto)
    {
        builder.OpenComponent<DesplegableLink>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Href", href);
        builder.AddAttribute(secuencia + 2, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Dropdown item that runs an async action on click; not static because the callback needs this
    /// component as receiver to re-render afterwards.
    /// </summary>
    private void OpcionAccion(RenderTreeBuilder builder, int secuencia, Func<Task> accion, string texto)
    {
        builder.OpenComponent<DesplegableLink>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, accion));
        builder.AddAttribute(secuencia + 2, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The sequence of strings is enumerated only when the list's fragment renders, so the Select
    /// projections run at that time.
    /// </summary>
    private static void AgregarLista(RenderTreeBuilder builder, int secuencia, IEnumerable<string?> elementos)
    {
        builder.OpenComponent<Lista>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Class", "list-group");
        builder.AddComponentParameter(secuencia + 2, "Style", "list-style: none");
        builder.AddAttribute(secuencia + 3, "ChildContent", (RenderFragment)(lista =>
        {
            foreach (var texto in elementos)
            {
                lista.OpenComponent<ListaItem>(0);
                lista.AddAttribute(1, "ChildContent", (RenderFragment)(item => item.AddContent(2, texto)));
                lista.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    #endregion

    //Inyección de dependencias
    #region InyeccionDependencias

    [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
    /// <summary>
    /// The data service used for every GET and DELETE on this page; its results expose Error,
    /// Response, HttpResponseMessage and GetBody.
    /// </summary>
    [Inject] private IRepositorio repositorio { get; set; }

    [Inject] private NavigationManager navigationManager { get; set; }
    /// <summary>
    /// Used through the Confirm extension before each delete.
    /// </summary>
    [Inject] private IJSRuntime js { get; set; }

    #endregion
}
