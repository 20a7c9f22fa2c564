/*
 * Loads one branch from the API when the component starts and builds the whole page in C# through
 * a RenderTreeBuilder rather than markup. OnInitializedAsync calls CargarDetalles, which sets
 * Sucursal. Until then BuildRenderTree shows only a loading text. Once Sucursal is set, it renders
 * three cards: the details header with the main contacts, a contacts table and an addresses table.
 * Each small static helper wraps one component (Card, Texto, Enlace, Icono, Tabla) in its own
 * region, so it can number its frames from zero without clashing with the caller's sequence
 * numbers. The render methods share only Sucursal and Lada.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using System.Net;

namespace Brimezo.Client.Pages.sucursal
{
    /// <summary>
    /// Only users in the admin role reach this page, and the guid constraint means a URL whose last
    /// segment is not a guid does not match this route.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/detalles-sucursal/{SucursalId:guid}")]
    public class DetalleSucursal : ComponentBase
    {
        /// <summary>
        /// Bound from the route segment and read once, by CargarDetalles during initialization.
        /// </summary>
        [Parameter]public Guid SucursalId { get; set; }        
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Null until the API call succeeds, and BuildRenderTree uses that null as its loading
        /// flag.
        /// </summary>
        public Brimezo.Shared.Models.Nomina.Sucursal Sucursal { get; set; }
        /// <summary>
        /// Prefixed to every main contact's mobile number in the messaging link; with 52 and a
        /// Num_Celular of "5512345678" the link ends in phone=525512345678.
        /// </summary>
        public int Lada = 52;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The first render happens while OnInitializedAsync is still awaiting, so Sucursal is
            // still null here; after that task completes, the component renders again with the
            // data.
            if (Sucursal == null)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }

            // Sequence 0 belongs to the loading text, so the three cards take 1, 2 and 3;
            // RenderCabeceraDetalles and RenderInformacion are method groups converted to
            // RenderFragment.
            RenderCard(builder, 1, RenderCabeceraDetalles, "card-body bg-light border-top", RenderInformacion);

            // The nested lambda is a RenderFragment<TItem>: Tabla calls it once per contact, and
            // each call writes that row's cells into the row builder.
            RenderCard(builder, 2, RenderTitulo("Contactos"), "card-body p-0", tabla => RenderTabla(tabla, Sucursal.Contacto,
                new[] { "Nombre", "Email", "Celular", "Teléfono", "Cargo" },
                contacto => fila =>
                {
                    RenderCelda(fila, 0, contacto.Nombre);
                    RenderCelda(fila, 1, contacto.Email);
                    RenderCelda(fila, 2, contacto.Num_Celular);
                    RenderCelda(fila, 3, contacto.Num_Telefono);
                    // RenderCelda takes an object, so the enum is turned into its name here and
                    // shows as text.
                    RenderCelda(fila, 4, contacto.TipoDePuesto.ToString());
                    // The menu cell comes after the data cells, so it takes the next free
                    // sequence, which matches the extra column with no header.
                    RenderCeldaMenu(fila, 5);
                }));

            // Same pattern as the contacts table, with seven data columns and the menu cell at
            // sequence 7.
            RenderCard(builder, 3, RenderTitulo("Direcciones"), "card-body p-0", tabla => RenderTabla(tabla, Sucursal.Direccion,
                new[] { "Calle", "Número Interno", "Número Externo", "Colonia", "Código Postal", "Ciudad", "Estado" },
                direccion => fila =>
                {
                    RenderCelda(fila, 0, direccion.Calle);
                    RenderCelda(fila, 1, direccion.Num_int);
                    RenderCelda(fila, 2, direccion.Num_ext);
                    RenderCelda(fila, 3, direccion.Colonia);
                    RenderCelda(fila, 4, direccion.Codigo_postal);
                    RenderCelda(fila, 5, direccion.Ciudad);
                    RenderCelda(fila, 6, direccion.Estado);
                    RenderCeldaMenu(fila, 7);
                }));
        }

        private void RenderCabeceraDetalles(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row align-items-center");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            RenderTexto(builder, 4, Typo.h5, "mb-0", titulo =>
            {
                titulo.AddContent(0, "Detalles de ");
                titulo.AddContent(1, Sucursal.Nombre);
            });
            builder.CloseElement();

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-auto");
            // A relative href, so the browser resolves it against the document base URI, not
            // against the current /detalles-sucursal/ path.
            RenderEnlace(builder, 7, "editar-sucursal/" + Sucursal.SucursalId.ToString(), enlace =>
            {
                RenderIcono(enlace, 0, "fas fa-pencil-alt fs--2 mr-1");
                enlace.AddContent(1, "Actualizar");
            }, "btn btn-falcon-default btn-sm");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderInformacion(RenderTreeBuilder builder)
        {
            const string claseEtiqueta = "font-weight-semi-bold mb-1";

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-lg col-xxl-5");
            RenderTexto(builder, 4, Typo.h6, "font-weight-semi-bold ls mb-3 text-uppercase", TextoPlano("Información de la suscursal"));
            RenderFila(builder, 5, "Clave", claseEtiqueta, valor => valor.AddContent(0, Sucursal.Clave));
            RenderFila(builder, 6, "Región", claseEtiqueta, valor => valor.AddContent(0, Sucursal.Region));
            // The two branches use different sequence numbers, so the diff sees a changed frame
            // when the flag flips instead of patching the same text frame.
            RenderFila(builder, 7, "Consecionada", claseEtiqueta, valor =>
            {
                if (Sucursal.EsSucursalConcesionada)
                {
                    valor.AddContent(0, "Si");
                }
                else
                {
                    valor.AddContent(1, "No");
                }
            });
            RenderFila(builder, 8, "Sucursal de", claseEtiqueta, valor =>
                RenderTexto(valor, 0, Typo.body2, "font-italic text-400 mb-1", texto => texto.AddContent(0, (object)Sucursal.SucursalDe)));
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-lg col-xxl-5 mt-4 mt-lg-0 offset-xxl-1");
            RenderTexto(builder, 11, Typo.h6, "font-weight-semi-bold ls mb-3 text-uppercase", TextoPlano("Datos de Contacto"));
            // Every contact flagged as main adds its own five rows, and they reuse sequences 12 to
            // 16. If no contact is flagged, only the heading shows.
            foreach (var item in Sucursal.Contacto)
            {
                if (item.Contacto_Principal)
                {
                    RenderFila(builder, 12, "Nombre", claseEtiqueta, valor =>
                        RenderTexto(valor, 0, Typo.body2, "mb-1", TextoPlano(item.Nombre)));
                    RenderFila(builder, 13, "Correo", claseEtiqueta, valor =>
                        RenderEnlace(valor, 0, "mailto:" + item.Email, TextoPlano(item.Email)));
                    RenderFila(builder, 14, "Teléfono", claseEtiqueta, valor =>
                        RenderEnlace(valor, 0, "#!", enlace => enlace.AddContent(0, (object)item.Num_Telefono)));
                    RenderFila(builder, 15, "Celular", claseEtiqueta, valor =>
                        RenderEnlace(valor, 0, "https://api.whatsapp.com/send?phone=" + Lada.ToString() + item.Num_Celular, TextoPlano(item.Num_Celular)));
                    RenderFila(builder, 16, "Cargo", "font-weight-semi-bold mb-0", valor =>
                        RenderTexto(valor, 0, Typo.body2, "font-weight-semi-bold mb-0", TextoPlano(item.TipoDePuesto.ToString())));
                }
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Every row's menu links to the branch's edit page, because it uses Sucursal.SucursalId
        /// and not the row's item.
        /// </summary>
        private void RenderCeldaMenu(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "py-2 align-middle white-space-nowrap");
            builder.OpenComponent<Desplegable<string>>(2);
            builder.AddComponentParameter(3, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
            builder.AddComponentParameter(4, "ClassDropdown", "dropdown text-sans-serif");
            builder.AddComponentParameter(5, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            // AddAttribute is used instead of AddComponentParameter for the fragment parameters;
            // both set a component parameter by name.
            builder.AddAttribute(6, "InitialTip", (RenderFragment)(icono => RenderIcono(icono, 0, "fas fa-ellipsis-h fs--1")));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<DesplegableLink>(0);
                menu.AddComponentParameter(1, "Href", "editar-sucursal/" + Sucursal.SucursalId.ToString());
                menu.AddAttribute(2, "ChildContent", TextoPlano("Editar"));
                menu.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The caller's sequence opens a region, so the Card frames inside always start at 0
        /// whatever number the caller passed.
        /// </summary>
        private static void RenderCard(RenderTreeBuilder builder, int sequence, RenderFragment cabecera, string claseContenido, RenderFragment contenido)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(0);
                tarjeta.AddComponentParameter(1, "Class", "card-header");
                tarjeta.AddAttribute(2, "ChildContent", cabecera);
                tarjeta.CloseComponent();
                tarjeta.OpenComponent<CardContenido>(3);
                tarjeta.AddComponentParameter(4, "Class", claseContenido);
                tarjeta.AddAttribute(5, "ChildContent", contenido);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private static RenderFragment RenderTitulo(string titulo)
        {
            return cabecera => RenderTexto(cabecera, 0, Typo.h5, "mb-0", TextoPlano(titulo));
        }

        private static RenderFragment TextoPlano(string texto)
        {
            return contenido => contenido.AddContent(0, texto);
        }

        private static void RenderTexto(RenderTreeBuilder builder, int sequence, Typo typo, string clase, RenderFragment contenido)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            builder.AddComponentParameter(2, "Class", clase);
            builder.AddAttribute(3, "ChildContent", contenido);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// When clase is null, the Class parameter is not passed at all, and Enlace keeps its own
        /// default. Skipping sequence 1 is allowed because sequence numbers only have to increase.
        /// </summary>
        private static void RenderEnlace(RenderTreeBuilder builder, int sequence, string href, RenderFragment contenido, string clase = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Enlace>(0);
            if (clase != null)
            {
                builder.AddComponentParameter(1, "Class", clase);
            }
            builder.AddComponentParameter(2, "Href", href);
            builder.AddAttribute(3, "ChildContent", contenido);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private static void RenderIcono(RenderTreeBuilder builder, int sequence, string icono)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Icono>(0);
            builder.AddComponentParameter(1, "Icon", icono);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds a two-column label/value row: the label in a fixed-width column and the caller's
        /// fragment in the remaining column.
        /// </summary>
        private static void RenderFila(RenderTreeBuilder builder, int sequence, string etiqueta, string claseEtiqueta, RenderFragment valor)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-5 col-sm-4");
            RenderTexto(builder, 4, Typo.body2, claseEtiqueta, TextoPlano(etiqueta));
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col");
            // The value is a RenderFragment, so AddContent runs it here and the caller's sequences
            // start at 0 in their own frame.
            builder.AddContent(7, valor);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void RenderCelda(RenderTreeBuilder builder, int sequence, object valor)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "align-middle");
            builder.AddContent(2, valor);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// This helper opens no region. It is only called as the whole content of a card, so its
        /// sequences 0 to 4 cannot collide with anything else.
        /// </summary>
        private static void RenderTabla<TItem>(RenderTreeBuilder builder, IEnumerable<TItem> items, string[] encabezados, RenderFragment<TItem> fila)
        {
            builder.OpenComponent<Tabla<TItem>>(0);
            builder.AddComponentParameter(1, "Items", items);
            builder.AddAttribute(2, "TableHeader", (RenderFragment)(cabecera =>
            {
                // Each header cell reuses sequences 0 to 2. Repeated sequences inside a loop are
                // how Blazor expects per-item frames, and the number of headers must match the
                // cells each row template writes, not counting the menu cell.
                foreach (var encabezado in encabezados)
                {
                    cabecera.OpenElement(0, "th");
                    cabecera.AddAttribute(1, "class", "sort pr-1 align-middle");
                    cabecera.AddContent(2, encabezado);
                    cabecera.CloseElement();
                }
            }));
            builder.AddAttribute(3, "RowTemplate", fila);
            // An empty fragment is passed, so the table gets a footer that renders nothing.
            builder.AddAttribute(4, "TableFooter", (RenderFragment)(pie => { }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            await CargarDetalles();
        }

        private async Task CargarDetalles()
        {
            var httpResponse = await repositorio.Get<Brimezo.Shared.Models.Nomina.Sucursal>($"api/Sucursal/{SucursalId}");
            // A 404 sends the user to the app root. For any other error, the response body is
            // shown as a message and Sucursal stays null, so the page keeps showing the loading
            // text.
            if (httpResponse.Error)
            {
                if (httpResponse.HttpResponseMessage.StatusCode== HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("");
                    return;
                }              
                else
                {                                          
                    var mensajeError = await httpResponse.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }

            else
            {
                Sucursal = httpResponse.Response;
            }
        }
    }
}
