/*
 * Shows one sent e-mail chosen by the Guid in the URL. OnInitializedAsync fetches
 * api/Correo/{CorreoId}. A success stores the result in Correo, a 404 sends the user back to the
 * mail list, and any other error shows the response body. BuildRenderTree renders nothing while
 * Correo is null. Once it is set, it builds a card: the header holds the avatar, subject,
 * recipient and send time, the body shows the message text, and the footer links to the compose
 * page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Correos;
using System.Net;
using Brimezo.Client.BrimezoBlazor.Enum;
using Componentes = Brimezo.Client.BrimezoBlazor.Componentes;

namespace Brimezo.Client.Pages.email
{

    /// <summary>
    /// The guid constraint lets only URLs whose last segment parses as a Guid reach this page, so
    /// CorreoId always holds a parsed Guid here.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/detalles-correo/{CorreoId:guid}")]
    public class DetallesCorreo : ComponentBase
    {

        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }

        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Filled from the route segment before OnInitializedAsync runs, which is why the fetch can
        /// use it directly.
        /// </summary>
        [Parameter]
        public Guid CorreoId { get; set; }
        /// <summary>
        /// Null until the fetch succeeds. It stays null after a failed fetch, so the page remains
        /// blank behind the error message.
        /// </summary>
        private Correo Correo;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The first render happens while the request is still pending. Returning here keeps
            // the reads of Correo.Asunto, Destinatario, Fecha_envio and Mensaje below from
            // touching a null object.
            if (Correo == null)
            {
                return;
            }

            // Sequence numbers are fixed literals tied to each source position. Gaps between them
            // do no harm; they only need to stay the same from render to render so the diff can
            // match frames.
            builder.OpenComponent<Componentes.Card.Card>(0);
            builder.AddComponentParameter(1, "Class", "card");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<Componentes.Card.CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header");
                tarjeta.AddComponentParameter(5, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(6, "div");
                    cabecera.AddAttribute(7, "class", "row");

                    cabecera.OpenElement(8, "div");
                    cabecera.AddAttribute(9, "class", "col");
                    cabecera.OpenElement(10, "div");
                    cabecera.AddAttribute(11, "class", "media");
                    cabecera.OpenComponent<Componentes.Avatar.Avatar>(12);
                    cabecera.AddComponentParameter(13, "Class", "avatar avatar-2xl");
                    cabecera.AddComponentParameter(14, "Image", "/Img/usuario.png");
                    cabecera.CloseComponent();
                    cabecera.OpenElement(16, "div");
                    cabecera.AddAttribute(17, "class", "media-body ml-2");
                    cabecera.OpenComponent<Componentes.Tipografia.Texto>(18);
                    cabecera.AddComponentParameter(19, "Typo", Typo.h5);
                    cabecera.AddComponentParameter(20, "Class", "mb-0");
                    cabecera.AddComponentParameter(21, "ChildContent", (RenderFragment)(asunto => asunto.AddContent(22, Correo.Asunto)));
                    cabecera.CloseComponent();
                    cabecera.OpenComponent<Componentes.Enlace.Enlace>(24);
                    cabecera.AddComponentParameter(25, "Class", "text-800 fs--1");
                    // An Href of #! keeps the recipient link on the current page, so it only
                    // styles the name as a link.
                    cabecera.AddComponentParameter(26, "Href", "#!");
                    cabecera.AddComponentParameter(27, "ChildContent", (RenderFragment)(enlace =>
                    {
                        enlace.OpenComponent<Componentes.Tipografia.Texto>(28);
                        enlace.AddComponentParameter(29, "Typo", Typo.normal);
                        enlace.AddComponentParameter(30, "Class", "font-weight-semi-bold");
                        enlace.AddComponentParameter(31, "ChildContent", (RenderFragment)(destinatario => destinatario.AddContent(32, Correo.Destinatario)));
                        enlace.CloseComponent();
                    }));
                    cabecera.CloseComponent();
                    cabecera.CloseElement();
                    cabecera.CloseElement();
                    cabecera.CloseElement();

                    cabecera.OpenElement(34, "div");
                    cabecera.AddAttribute(35, "class", "col-auto ml-auto d-flex align-items-center");
                    cabecera.OpenComponent<Componentes.Tipografia.Texto>(36);
                    cabecera.AddComponentParameter(37, "Typo", Typo.small);
                    // Calling .Value requires Fecha_envio to be set for every mail shown here. HH
                    // gives a 24-hour hour while tt still appends the designator, so 14:05:09
                    // renders as 14:05:09 followed by PM. MMM takes the abbreviated month name
                    // from the current culture.
                    cabecera.AddComponentParameter(38, "ChildContent", (RenderFragment)(fecha => fecha.AddContent(39, Correo.Fecha_envio.Value.ToString("dd-MMM-yyyy HH:mm:ss tt"))));
                    cabecera.CloseComponent();
                    cabecera.OpenComponent<Componentes.Icono.Icono>(41);
                    cabecera.AddComponentParameter(42, "Icon", "fas fa-star text-warning fs--1 ml-2");
                    cabecera.CloseComponent();
                    cabecera.CloseElement();

                    // Closes the outer row div that holds both header columns.
                    cabecera.CloseElement();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<Componentes.Card.CardContenido>(44);
                tarjeta.AddComponentParameter(45, "Class", "card-body bg-light");
                tarjeta.AddComponentParameter(46, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(47, "div");
                    contenido.AddAttribute(48, "class", "row justify-content-center");
                    contenido.OpenElement(49, "div");
                    contenido.AddAttribute(50, "class", "col-lg-8 col-xxl-6");
                    contenido.OpenComponent<Componentes.Card.Card>(51);
                    contenido.AddComponentParameter(52, "Class", "card shadow-none mb-3");
                    contenido.AddComponentParameter(53, "ChildContent", (RenderFragment)(interior =>
                    {
                        // A relative path, which the browser resolves against the current page
                        // URL.
                        interior.OpenComponent<Componentes.Imagen.Imagen>(54);
                        interior.AddComponentParameter(55, "Class", "card-img-top");
                        interior.AddComponentParameter(56, "Src", "../assets/img/illustrations/mail.png");
                        interior.CloseComponent();
                        interior.OpenComponent<Componentes.Card.CardContenido>(58);
                        interior.AddComponentParameter(59, "Class", "card-body");
                        interior.AddComponentParameter(60, "ChildContent", (RenderFragment)(cuerpo =>
                        {
                            cuerpo.OpenComponent<Componentes.Tipografia.Texto>(61);
                            cuerpo.AddComponentParameter(62, "Typo", Typo.h3);
                            cuerpo.AddComponentParameter(63, "Class", "font-weight-semi-bold");
                            cuerpo.AddComponentParameter(64, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(65, "Mensaje!")));
                            cuerpo.CloseComponent();
                            cuerpo.OpenComponent<Componentes.Tipografia.Texto>(67);
                            cuerpo.AddComponentParameter(68, "Typo", Typo.body2);
                            // Subject, recipient and message are all added as text content, so
                            // markup inside them is shown literally.
                            cuerpo.AddComponentParameter(69, "ChildContent", (RenderFragment)(mensaje => mensaje.AddContent(70, Correo.Mensaje)));
                            cuerpo.CloseComponent();
                        }));
                        interior.CloseComponent();
                    }));
                    contenido.CloseComponent();
                    contenido.CloseElement();
                    contenido.CloseElement();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<Componentes.Card.CardAcciones>(72);
                tarjeta.AddComponentParameter(73, "Class", "card-footer");
                tarjeta.AddComponentParameter(74, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenElement(75, "div");
                    acciones.AddAttribute(76, "class", "row justify-content-between");
                    acciones.OpenElement(77, "div");
                    acciones.AddAttribute(78, "class", "col");
                    acciones.OpenComponent<Componentes.Enlace.Enlace>(79);
                    acciones.AddComponentParameter(80, "Class", "btn btn-falcon-default btn-sm");
                    // The reply link opens the compose page with no data from this mail.
                    // CrearCorreo starts from a new Correo, so nothing is prefilled.
                    acciones.AddComponentParameter(81, "Href", "crear-correo");
                    acciones.AddComponentParameter(82, "ChildContent", (RenderFragment)(boton =>
                    {
                        boton.OpenComponent<Componentes.Icono.Icono>(83);
                        boton.AddComponentParameter(84, "Icon", "fas fa-reply");
                        boton.AddComponentParameter(85, "data-fa-transform", "down-2");
                        boton.CloseComponent();
                        boton.OpenComponent<Componentes.Tipografia.Texto>(87);
                        boton.AddComponentParameter(88, "Typo", Typo.normal);
                        boton.AddComponentParameter(89, "Class", "d-none d-sm-inline-block ml-1");
                        boton.AddComponentParameter(90, "ChildContent", (RenderFragment)(texto => texto.AddContent(91, "Respuesta")));
                        boton.CloseComponent();
                    }));
                    acciones.CloseComponent();
                    acciones.CloseElement();
                    acciones.CloseElement();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {

            // The fetch runs once when the component is initialised, after the router has set
            // CorreoId.
            var http = await repositorio.Get<Correo>($"api/Correo/{CorreoId}");
            if (http.Error)
            {
                // Only a 404 redirects, sending the user back to the list for a mail that does not
                // exist. Other failures keep the user here with the error message and an empty
                // page.
                if (http.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    // This is a relative path, so it resolves against the app's base address.
                    // Passing replace false leaves the detail URL in the browser history.
                    navigationManager.NavigateTo("indice-correo", forceLoad: false, replace: false);
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeError(await http.GetBody());
                }
            }
            else
            {
                Correo = http.Response;
            }
        }

    }
}
