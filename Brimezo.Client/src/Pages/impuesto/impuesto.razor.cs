/*
 * Renders an admin-only page of product taxes, building the render tree in code instead of Razor
 * markup. The page is a card with a "new" action header and a table component that gets
 * ListaImpuesto as its items, a fixed header fragment and a row template. Each row's dropdown
 * links to the edit page or calls BorrarImpuesto. BorrarImpuesto asks for confirmation through JS
 * interop, then calls the repository's Delete. On failure it shows the server's message; on
 * success it asks the table instance captured during rendering to refresh.
 */
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Client.Helpers;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.impuesto
{
    [Authorize(Roles = "admin")]
    [Route("/indice-impuesto")]
    public class Indice_Impuesto : ComponentBase
    {
        /// <summary>
        /// Handed unchanged to the table as its Items parameter; nothing else in this component
        /// reads or changes it.
        /// </summary>
        public List<Impuesto> ListaImpuesto { get; set; }
        /// <summary>
        /// Filled by the reference capture at sequence 110 each time the table renders.
        /// BorrarImpuesto needs it for the refresh after a delete, so it must not be used before
        /// the first render.
        /// </summary>
        private TablaDiseño<Impuesto> TablaImpuesto { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals and stay unique across the nested fragments. The
        /// diffing algorithm matches frames by these numbers between renders, so they must not be
        /// computed or reused when elements are added or moved.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            // Each ChildContent is a RenderFragment lambda whose parameter (card, contenido,
            // celdas and so on) is the builder for that child's content.
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabeceraAcciones>(3);
                card.AddComponentParameter(4, "Titulo", "Impuestos");
                // The header component gets the Nuevo action and the relative Url crear-impuestos,
                // the route for creating a tax.
                card.AddComponentParameter(5, "AccionesTablaBtn", CardCabeceraAcciones.AccionesTabla.Nuevo);
                card.AddComponentParameter(6, "Url", "crear-impuestos");
                card.CloseComponent();
                card.AddMarkupContent(7, "\n    ");

                card.OpenComponent<CardContenido>(8);
                card.AddComponentParameter(9, "Class", "card-body p-0");
                card.AddAttribute(10, "ChildContent", (RenderFragment)(contenido =>
                {
                    // Emits the nine column headings as one static markup block. Their order must
                    // match the first nine cells that fila writes, so a column added in one place
                    // must also be added in the other.
                    RenderFragment cabecera = encabezado =>
                    {
                        encabezado.AddMarkupContent(14,
                            "<th class=\"sort pr-1 align-middle\">Nombre</th>\n                " +
                            "<th class=\"sort pr-1 align-middle\">Clave</th>\n                " +
                            "<th class=\"sort pr-1 align-middle\">Fijo</th>\n                " +
                            "<th class=\"sort pr-1 align-middle\">Tasa</th>\n                " +
                            "<th class=\"sort pr-1 align-middle\">Retención</th>\n                " +
                            "<th class=\"sort pr-1 align-middle\">Traslado</th>\n                " +
                            "<th class=\"sort pr-1 align-middle\">Factor</th>\n                " +
                            "<th class=\"sort pr-1 align-middle\">Local o Federal</th>\n                " +
                            "<th class=\"sort pr-1 align-middle\">Activo</th>");
                    };

                    // A templated fragment: the table calls it with one Impuesto at a time, and
                    // item is captured by every nested lambda below.
                    RenderFragment<Impuesto> fila = item => celdas =>
                    {
                        celdas.OpenElement(24, "td");
                        celdas.AddAttribute(25, "class", "align-middle");
                        celdas.AddContent(26, item.Descripcion);
                        celdas.CloseElement();
                        celdas.AddMarkupContent(27, "\n                ");

                        celdas.OpenElement(28, "td");
                        celdas.AddAttribute(29, "class", "align-middle");
                        celdas.AddContent(30, item.ClaveImpuesto);
                        celdas.CloseElement();
                        celdas.AddMarkupContent(31, "\n                ");

                        celdas.OpenElement(32, "td");
                        celdas.AddAttribute(33, "class", "align-middle");
                        // Only RangoOFijo.Fijo shows "Fijo"; every other enum value falls through
                        // to "Rango". The two branches use separate sequence numbers 34 and 35.
                        if (item.RangoOFijo == RangoOFijo.Fijo)
                        {
                            celdas.AddContent(34, "Fijo");
                        }
                        else
                        {
                            celdas.AddContent(35, "Rango");
                        }
                        celdas.CloseElement();
                        celdas.AddMarkupContent(36, "\n                ");

                        celdas.OpenElement(37, "td");
                        celdas.AddAttribute(38, "class", "align-middle");
                        celdas.OpenComponent<Texto>(39);
                        celdas.AddComponentParameter(40, "Typo", Typo.normal);
                        celdas.AddComponentParameter(41, "Class", "text-primary");
                        celdas.AddAttribute(42, "ChildContent", (RenderFragment)(texto =>
                            texto.AddContent(43, item.Tasa.ToString(new CultureInfo("en-US").NumberFormat))));
                        celdas.CloseComponent();
                        celdas.CloseElement();
                        celdas.AddMarkupContent(44, "\n                ");

                        celdas.OpenElement(45, "td");
                        celdas.AddAttribute(46, "class", "align-middle");
                        // A true Retención shows a green "Sí", and false shows a red "No". The
                        // Traslado cell below follows the same pattern with its own sequence
                        // numbers.
                        if (item.Retención)
                        {
                            celdas.OpenComponent<Texto>(47);
                            celdas.AddComponentParameter(48, "Typo", Typo.normal);
                            celdas.AddComponentParameter(49, "Class", "text-success");
                            celdas.AddAttribute(50, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(51, "Sí")));
                            celdas.CloseComponent();
                        }
                        else
                        {
                            celdas.OpenComponent<Texto>(52);
                            celdas.AddComponentParameter(53, "Typo", Typo.normal);
                            celdas.AddComponentParameter(54, "Class", "text-danger");
                            celdas.AddAttribute(55, "ChildContent", (RenderFragment)(texto => texto.AddContent(56, "No")));
                            celdas.CloseComponent();
                        }
                        celdas.CloseElement();
                        celdas.AddMarkupContent(57, "\n                ");

                        celdas.OpenElement(58, "td");
                        celdas.AddAttribute(59, "class", "align-middle");
                        if (item.Traslado)
                        {
                            celdas.OpenComponent<Texto>(60);
                            celdas.AddComponentParameter(61, "Typo", Typo.normal);
                            celdas.AddComponentParameter(62, "Class", "text-success");
                            celdas.AddAttribute(63, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(64, "Sí")));
                            celdas.CloseComponent();
                        }
                        else
                        {
                            celdas.OpenComponent<Texto>(65);
                            celdas.AddComponentParameter(66, "Typo", Typo.normal);
                            celdas.AddComponentParameter(67, "Class", "text-danger");
                            celdas.AddAttribute(68, "ChildContent", (RenderFragment)(texto => texto.AddContent(69, "No")));
                            celdas.CloseComponent();
                        }
                        celdas.CloseElement();
                        celdas.AddMarkupContent(70, "\n                ");

                        celdas.OpenElement(71, "td");
                        celdas.AddAttribute(72, "class", "align-middle");
                        // The cast to object selects the AddContent overload that takes an object,
                        // so the cell shows whatever Factor's ToString returns. LocalOFederal is
                        // handled the same way below.
                        celdas.AddContent(73, (object)item.Factor);
                        celdas.CloseElement();
                        celdas.AddMarkupContent(74, "\n                ");

                        celdas.OpenElement(75, "td");
                        celdas.AddAttribute(76, "class", "align-middle");
                        celdas.AddContent(77, (object)item.LocalOFederal);
                        celdas.CloseElement();

                        // Activo picks between a green chip with a check icon and a grey chip with
                        // a cross icon. Each branch opens its own td, with distinct sequence
                        // numbers.
                        if (item.Activo)
                        {
                            celdas.OpenElement(78, "td");
                            celdas.AddAttribute(79, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
                            celdas.OpenComponent<Chips>(80);
                            celdas.AddComponentParameter(81, "Class", "badge badge rounded-capsule d-block badge-soft-success");
                            celdas.AddComponentParameter(82, "Icon", "ml-1 fas fa-check");
                            celdas.AddComponentParameter(83, "Text", "Activo");
                            celdas.CloseComponent();
                            celdas.CloseElement();
                        }
                        else
                        {
                            celdas.OpenElement(84, "td");
                            celdas.AddAttribute(85, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
                            celdas.OpenComponent<Chips>(86);
                            celdas.AddComponentParameter(87, "Class", "badge badge rounded-capsule d-block badge-soft-secondary");
                            celdas.AddComponentParameter(88, "Icon", "ml-1 fas fa-times");
                            celdas.AddComponentParameter(89, "Text", "No Activo");
                            celdas.CloseComponent();
                            celdas.CloseElement();
                        }

                        // The last cell holds an actions dropdown that shows an ellipsis icon
                        // while closed.
                        celdas.OpenElement(90, "td");
                        celdas.AddAttribute(91, "class", "align-middle white-space-nowrap");
                        celdas.OpenComponent<Desplegable<string>>(92);
                        celdas.AddComponentParameter(93, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
                        celdas.AddComponentParameter(94, "ClassDropdown", "dropdown text-sans-serif");
                        celdas.AddComponentParameter(95, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                        celdas.AddAttribute(96, "InitialTip", (RenderFragment)(tip =>
                        {
                            tip.OpenComponent<Icono>(97);
                            tip.AddComponentParameter(98, "Icon", "fas fa-ellipsis-h fs--1");
                            tip.CloseComponent();
                        }));
                        celdas.AddAttribute(99, "ChildContent", (RenderFragment)(menu =>
                        {
                            menu.OpenComponent<DesplegableLink>(100);
                            // The edit link is built from ImpuestoId, for example
                            // editar-impuesto/7 for the tax with id 7.
                            menu.AddComponentParameter(101, "Href", "editar-impuesto/" + item.ImpuestoId.ToString());
                            menu.AddAttribute(102, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(103, "Editar")));
                            menu.CloseComponent();
                            menu.AddMarkupContent(104, "\n                            ");

                            menu.OpenComponent<DesplegableLink>(105);
                            // The callback is created with this as the receiver, so the page
                            // re-renders after BorrarImpuesto finishes. The lambda captures item,
                            // so each row's Borrar acts on that row's own tax.
                            menu.AddComponentParameter(106, "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarImpuesto(item)));
                            menu.AddAttribute(107, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(108, "Borrar")));
                            menu.CloseComponent();
                        }));
                        celdas.CloseComponent();
                        celdas.CloseElement();
                    };

                    contenido.OpenComponent<TablaDiseño<Impuesto>>(11);
                    contenido.AddComponentParameter(12, "Items", ListaImpuesto);
                    contenido.AddComponentParameter(13, "TableHeader", cabecera);
                    contenido.AddComponentParameter(23, "RowTemplate", fila);
                    // The footer is an empty fragment, so the table gets a footer parameter that
                    // writes nothing.
                    contenido.AddComponentParameter(109, "TableFooter", (RenderFragment)(pie => { }));
                    // Stores the rendered table instance so BorrarImpuesto can call
                    // RefrescarAlBorrar on it later.
                    contenido.AddComponentReferenceCapture(110, valor => TablaImpuesto = (TablaDiseño<Impuesto>)valor);
                    contenido.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Deletes one tax after the user confirms, then refreshes the table. It stops without
        /// refreshing if the user cancels or the server reports an error.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            ListaImpuesto = (await repositorio.Get<List<Impuesto>>("api/Impuesto")).Response;
        }

        private async Task BorrarImpuesto(Impuesto impuesto)
        {
            // Descripcion is joined straight after the colon, with no space; a null Descripcion
            // adds nothing to the text.
            var mensaje = "¿Desea borrar este impuesto:" + impuesto.Descripcion + "?";
            // Confirm is an extension on IJSRuntime that takes a title, a message and the question
            // style and returns a bool. A false result, meaning the user cancelled, skips the
            // whole delete.
            var opcion = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);

            if (opcion)
            {
                // Sends the delete to /api/Impuesto/{ImpuestoId}, for example /api/Impuesto/7 for
                // the tax with id 7.
                var respuesta = await repositorio.Delete($"/api/Impuesto/{impuesto.ImpuestoId}");

                // When the response is an error, its body is read as the message text and shown.
                // The early return leaves the table as it was, so the row stays visible.
                if (respuesta.Error)
                {
                    var errorMsg = await respuesta.GetBody();
                    await mostrarMensajes.MostrarMensajeError(errorMsg);
                    return;
                }
                // The list is read again, then the table draws it. This line relies on
                // TablaImpuesto having been captured, which the rendered Borrar link ensures.
                await OnInitializedAsync();
                await TablaImpuesto.RefrescarAlBorrar();
            }
        }

        /// <summary>
        /// Used only through the Confirm extension in BorrarImpuesto.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        /// <summary>
        /// Shows the server's error text when a delete fails.
        /// </summary>
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        /// <summary>
        /// Sends the HTTP delete; its response exposes Error and GetBody.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; }
    }
}
