/*
 * Renders a staff profile page by building the Blazor render tree by hand. Until the employee
 * model exists it shows only a circular progress component. After that it lays out a fixed
 * two-column Bootstrap grid of static markup blocks around one data-driven paragraph, the
 * employee's comments. The HTML blocks are raw string constants inserted verbatim, while the
 * comment text goes through AddContent and is written as text. Two render-fragment templates
 * format a department name and a job type as colored spans for any caller that passes them an
 * item.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Client.Pages.personas
{
    /// <summary>
    /// Two route templates reach the page. The bare path leaves both parameters at their defaults.
    /// The longer one only matches when its first segment parses as a Guid, and it fills PersonaId
    /// and NombrePersona from the URL.
    /// </summary>
    [Route("/detalles-persona/")]
    [Route("/detalles-persona/{PersonaId:guid}/{NombrePersona}")]
    public class DetallesPersona : ComponentBase
    {
        /// <summary>
        /// Fixed profile banner with a background image and an avatar loaded from the app's image
        /// API, a job title, a city, a message button and two affiliation links; none of it comes
        /// from model data.
        /// </summary>
        private const string EncabezadoPerfil = """
            <div class="card mb-3"><div class="card-header position-relative min-vh-25 mb-7"><div class="bg-holder rounded-soft rounded-bottom-0" style="background-image:url(/api/Imagenes/Original/4ca4c779-8e46-4baf-9510-efe3963a09c3/);"></div>
                <div class="avatar avatar-5xl avatar-profile"><img class="rounded-circle img-thumbnail shadow-sm" src="/api/Imagenes/original/ac717af4-55b3-4dee-8871-fa7c5aec6e8f/" width="200" alt></div></div>
                <div class="card-body"><div class="row"><div class="col-lg-8"><h4 class="mb-1"><small class="fas fa-check-circle text-primary ml-1" data-toggle="tooltip" data-placement="right" title="Verified" data-fa-transform="shrink-4 down-2"></small></h4>
                    <h5 class="fs-0 font-weight-normal">.Net Developer</h5>
                    <p class="text-500">Ciudad Ejemplo</p>
                    <button class="btn btn-falcon-primary btn-sm px-3" type="button">Mensaje</button>
                    <hr class="border-dashed my-4 d-lg-none"></div>
                <div class="col pl-2 pl-lg-3"><a class="media align-items-center mb-2" href="#"><span class="fas fa-briefcase-blank fs-4 mr-2 text-700"></span>
                        <div class="media-body"><h6 class="mb-0">Brimezo</h6></div></a>
                    <a class="media align-items-center mb-2" href="#"><img class="d-flex align-self-center mr-2" src="../assets/img/logos/g.png" alt="Generic placeholder image" width="30">
                        <div class="media-body"><h6 class="mb-0">ITESM</h6></div></a></div></div></div></div>

            """;

        /// <summary>
        /// Card header that becomes the first child of the employee card opened in BuildRenderTree;
        /// the blank line before the closing quotes leaves a trailing newline in the constant.
        /// </summary>
        private const string EncabezadoEmpleado = """
            <div class="card-header bg-light"><h5 class="mb-0">Información del Empleado</h5></div>

            """;

        /// <summary>
        /// Collapsible block whose id profile-intro is the target of the toggle button in
        /// PieEmpleado, so the two ids must stay equal. The paragraphs after the Puesto and
        /// Departamentos labels are empty.
        /// </summary>
        private const string DetallePuesto = """
            <div class="collapse show" id="profile-intro"><p class="mt-3 text-1000">Puesto</p>
                <p class="mt-3 text-1000"></p>
                <p class="mt-3 text-1000">Departamentos</p>
                <p class="mt-3 text-1000"></p></div>
            """;

        /// <summary>
        /// The button's data-target and aria-controls point at the profile-intro id declared in
        /// DetallePuesto.
        /// </summary>
        private const string PieEmpleado = """
            <div class="card-footer bg-light p-0 border-top"><button class="btn btn-link btn-block btn-intro-collapse" type="button" data-toggle="collapse" data-target="#profile-intro" aria-expanded="true" aria-controls="profile-intro">Mostrar <span class="less">Menos<span class="fas fa-chevron-up ml-2 fs--2"></span></span><span class="full">Todo<span class="fas fa-chevron-down ml-2 fs--2"></span></span></button></div>
            """;

        /// <summary>
        /// Fixed activity feed of four notification links, each with an emoji avatar and a
        /// timestamp; the last link uses different border and rounding classes from the three above
        /// it.
        /// </summary>
        private const string Actividades = """
            <div class="card mb-3"><div class="card-header bg-light d-flex justify-content-between"><h5 class="mb-0">Actividades</h5><a class="text-sans-serif" href="actividades">Ver Todo</a></div>
                <div class="card-body fs--1 p-0"><a class="border-bottom-0 notification rounded-0 border-x-0 border border-300" href="#!"><div class="notification-avatar"><div class="avatar avatar-xl mr-3"><div class="avatar-emoji rounded-circle "><span role="img" aria-label="Emoji">🎁</span></div></div></div>
                        <div class="notification-body"><p class="mb-1"><strong>Jennifer Kent</strong> Cumpleaños <strong>Anthony Hopkins</strong></p>
                            <span class="notification-time">Noviembre 13, 5:00 Am</span></div></a>

                    <a class="border-bottom-0 notification rounded-0 border-x-0 border border-300" href="#!"><div class="notification-avatar"><div class="avatar avatar-xl mr-3"><div class="avatar-emoji rounded-circle "><span role="img" aria-label="Emoji">🏷️</span></div></div></div>
                        <div class="notification-body"><p class="mb-1"><strong>California Institute of Technology</strong> tagged <strong>Anthony Hopkins</strong> in a post.</p>
                            <span class="notification-time">November 8, 5:00 PM</span></div></a>

                    <a class="border-bottom-0 notification rounded-0 border-x-0 border border-300" href="#!"><div class="notification-avatar"><div class="avatar avatar-xl mr-3"><div class="avatar-emoji rounded-circle "><span role="img" aria-label="Emoji">📋️</span></div></div></div>
                        <div class="notification-body"><p class="mb-1"><strong>Anthony Hopkins</strong> joined <strong>Victory day cultural Program</strong> with <strong>Tony Stark</strong></p>
                            <span class="notification-time">November 01, 11:30 AM</span></div></a>

                    <a class="notification border-x-0 border-bottom-0 border-300 rounded-top-0" href="#!"><div class="notification-avatar"><div class="avatar avatar-xl mr-3"><div class="avatar-emoji rounded-circle "><span role="img" aria-label="Emoji">📅️</span></div></div></div>
                        <div class="notification-body"><p class="mb-1"><strong>Massachusetts Institute of Technology</strong> invited <strong>Anthony Hopkin</strong> to an event</p>
                            <span class="notification-time">October 28, 12:00 PM</span></div></a></div></div>


            """;

        /// <summary>
        /// Static grid of five images sharing one data-fancybox value: two in half-width columns
        /// and three in third-width columns.
        /// </summary>
        private const string FotosPerfil = """
            <div class="card mb-3 mb-xl-0"><div class="card-header bg-light"><h5 class="mb-0">Fotos de Perfil</h5></div>
                <div class="card-body overflow-hidden"><div class="row no-gutters"><div class="col-6 p-1"><a href="../assets/img/generic/4.jpg" data-fancybox="gallery" data-caption="Image caption"><img class="rounded w-100" src="../assets/img/generic/4.jpg" alt></a></div>
                        <div class="col-6 p-1"><a href="../assets/img/generic/5.jpg" data-fancybox="gallery" data-caption="Image caption"><img class="rounded w-100" src="../assets/img/generic/5.jpg" alt></a></div>
                        <div class="col-4 p-1"><a href="../assets/img/gallery/4.jpg" data-fancybox="gallery" data-caption="Image caption"><img class="rounded w-100" src="../assets/img/gallery/4.jpg" alt></a></div>
                        <div class="col-4 p-1"><a href="../assets/img/gallery/5.jpg" data-fancybox="gallery" data-caption="Image caption"><img class="rounded w-100" src="../assets/img/gallery/5.jpg" alt></a></div>
                        <div class="col-4 p-1"><a href="../assets/img/gallery/3.jpg" data-fancybox="gallery" data-caption="Image caption"><img class="rounded w-100" src="../assets/img/gallery/3.jpg" alt></a></div></div></div></div>
            """;

        /// <summary>
        /// Right-hand sidebar column with three fixed pending items. It opens its own col-lg-4 div,
        /// so it must be emitted inside the row but after the col-lg-8 column closes.
        /// </summary>
        private const string Pendientes = """
            <div class="col-lg-4 pl-lg-2"><div class="sticky-top sticky-sidebar"><div class="card mb-3 mb-lg-0"><div class="card-header bg-light"><h5 class="mb-0">Pendientes</h5></div>
                <div class="card-body fs--1"><div class="media btn-reveal-trigger"><div class="calendar"><span class="calendar-month">Feb</span><span class="calendar-day">21</span></div>
                        <div class="media-body position-relative pl-3"><h6 class="fs-0 mb-0"><a href="detalle-evento">Hacer el Inventario</a></h6>
                            <p class="mb-1">Organizado por <a href="#!" class="text-700">Jefe de Almacen</a></p>
                            <p class="text-1000 mb-0">Hora: 6:00AM</p>
                            <p class="text-1000 mb-0">Duración: 1 semana</p>
                            <hr class="border-dashed border-bottom-0"></div></div>
                    <div class="media btn-reveal-trigger"><div class="calendar"><span class="calendar-month">Dec</span><span class="calendar-day">31</span></div>
                        <div class="media-body position-relative pl-3"><h6 class="fs-0 mb-0"><a href="detalle-evento">Crear Facturas</a></h6>
                            <p class="mb-1">Organizado por <a href="#!" class="text-700">Gerente</a></p>
                            <p class="text-1000 mb-0">Hora: 11:00PM</p>
                            <p class="text-1000 mb-0">Duración: 11:00PM A 12:00Pm</p>
                            <hr class="border-dashed border-bottom-0"></div></div>
                    <div class="media btn-reveal-trigger"><div class="calendar"><span class="calendar-month">Dec</span><span class="calendar-day">16</span></div>
                        <div class="media-body position-relative pl-3"><h6 class="fs-0 mb-0"><a href="detalle-evento">Enviar Material</a></h6>
                            <p class="mb-1">Organizado por <a href="#!" class="text-700">Dpto. Comptas</a></p>
                            <p class="text-1000 mb-0">Hora: 9:00AM</p>
                            <p class="text-1000 mb-0">Locación: Cambridge Masonic Hall Association</p></div></div></div>
                <div class="card-footer bg-light py-0 border-top"><a class="btn btn-link btn-block" href="eventos">Ver Todo<span class="fas fa-chevron-right ml-1 fs--2"></span></a></div></div></div></div>
            """;

        /// <summary>
        /// Filled from the second route template; with the bare route it keeps its default value.
        /// </summary>
        [Parameter] public Guid PersonaId { get; set; }
        [Parameter] public string? NombrePersona { get; set; }
        /// <summary>
        /// Decides which branch BuildRenderTree takes. The null! initializer only silences the
        /// nullable warning, and rendering still treats null as not loaded.
        /// </summary>
        Brimezo.Shared.DTOs.EmpleadoDetallesDTO model = null!;

        /// <summary>
        /// Sequence numbers are literals tied to each call site so Blazor's diffing can match
        /// frames between renders; they must stay constant and never be computed. Every Open call
        /// needs a matching Close.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Loading branch: renders only the progress component and returns before any markup,
            // using sequence numbers 0 and 1, which the other branch never uses.
            if (model is null)
            {
                builder.OpenComponent<BarraProgresivaCircular>(0);
                // Procesando starts true, so the component is told it is loading.
                builder.AddComponentParameter(1, "IsLoading", Procesando);
                builder.CloseComponent();
                return;
            }

            // The banner is a top-level sibling placed before the row, not inside it.
            builder.AddMarkupContent(2, EncabezadoPerfil);

            // The row holds two columns: the main column opened next and the Pendientes column
            // added at the end.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row no-gutters");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-lg-8 pr-lg-2");

            // The employee card; its header markup, body and footer all sit inside this element.
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "card mb-3");
            builder.AddMarkupContent(9, EncabezadoEmpleado);

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "card-body text-justify");
            // These are labels only; no model values follow them.
            builder.AddMarkupContent(12, "<p class=\"text-500\">Fecha de Nacimiento:</p>\n");
            builder.AddMarkupContent(13, "<p class=\"text-500\">Edad: </p>\n");
            builder.AddMarkupContent(14, "<p class=\"text-500\">Sexo: </p>\n");
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "mb-0 text-1000");
            // The only model-driven output. AddContent writes the comments as text, so any HTML in
            // them is encoded rather than interpreted. Empleado is non-null here because
            // OnInitializedAsync assigns it together with the model.
            builder.AddContent(17, model.Empleado.Comentarios);
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n");
            builder.AddMarkupContent(19, DetallePuesto);
            // Closes the card body, so the footer below sits directly in the card.
            builder.CloseElement();

            builder.AddMarkupContent(20, "\n");
            builder.AddMarkupContent(21, PieEmpleado);
            // Closes the employee card; the activities and photos cards follow in the same column.
            builder.CloseElement();

            builder.AddMarkupContent(22, "\n\n");
            builder.AddMarkupContent(23, Actividades);
            builder.AddMarkupContent(24, FotosPerfil);
            // Closes the col-lg-8 column so that Pendientes becomes its sibling in the row.
            builder.CloseElement();

            builder.AddMarkupContent(25, "\n\n");
            builder.AddMarkupContent(26, Pendientes);
            // Closes the row, balancing the element opened at sequence 3.
            builder.CloseElement();
        }

        /// <summary>
        /// Creates an empty DTO with a new Empleado, so the null check in BuildRenderTree is false
        /// and the Comentarios access has an object. With no await, the method completes before the
        /// first render, so the markup branch is the one drawn.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            model = new EmpleadoDetallesDTO();
            model.Empleado = new();
        }

        /// <summary>
        /// These services are set by dependency injection after construction; null! only silences
        /// warnings until then.
        /// </summary>
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;
        /// <summary>
        /// Passed as the progress component's IsLoading parameter.
        /// </summary>
        private bool Procesando = true;
        private RecibodeNomina RecibodeNomina = new RecibodeNomina();

        /// <summary>
        /// Template that takes a department and produces a blue span with its Nombre as text. As a
        /// field initializer it can use only its argument, not instance members. Sequence numbers
        /// 27 to 29 belong to the fragment's own builder.
        /// </summary>
        RenderFragment<Departamento> enlacedepto = (depto) => builder =>
        {
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "style", "color:#2c7be5;");
            builder.AddContent(29, depto.Nombre);
            builder.CloseElement();
        };

        /// <summary>
        /// Works like enlacedepto but shows the job type through ToString. It also appends a
        /// newline after the span, so consecutive items are separated by whitespace in the HTML.
        /// </summary>
        RenderFragment<TipoDePuesto> enlacepuesto = (puesto) => builder =>
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "style", "color:#2c7be5;");
            builder.AddContent(32, puesto.ToString());
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n");
        };
    }
}
