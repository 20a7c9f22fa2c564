/*
 * Renders an admin-only, routable page that shows branches in a card holding a generic table,
 * built by hand with RenderTreeBuilder rather than Razor markup. The card header offers a "new"
 * action pointing to crear-sucursal, and the table receives ListaSucursal as its items along with
 * header and row templates. Each row shows five data cells and a dropdown with details, edit and
 * delete entries. Deleting runs through BorrarSucursal, which asks for confirmation, calls the
 * repository and then either shows the server's error body or asks the captured table reference to
 * refresh.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Client.Pages.sucursal;

/// <summary>
/// Only users in the admin role may reach this page, and the Route attribute maps it to
/// /indice-sucursal.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/indice-sucursal")]
public class Indice_Sucursal : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to each code position, and Blazor's diffing
        // depends on them being stable across renders, so reordering or reusing them would corrupt
        // updates.
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cardBuilder =>
        {
            cardBuilder.OpenComponent<CardCabeceraAcciones>(3);
            cardBuilder.AddAttribute(4, "Titulo", "Sucursales");
            cardBuilder.AddAttribute(5, "AccionesTablaBtn", CardCabeceraAcciones.AccionesTabla.Nuevo);
            cardBuilder.AddAttribute(6, "Url", "crear-sucursal");
            cardBuilder.CloseComponent();
            // Whitespace markup between components mirrors the gaps a Razor file would keep
            // between elements.
            cardBuilder.AddMarkupContent(7, "\n    ");
            cardBuilder.OpenComponent<CardContenido>(8);
            cardBuilder.AddAttribute(9, "Class", "card-body p-0");
            cardBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(contenidoBuilder =>
            {
                // The table is generic over Sucursal and takes ListaSucursal as Items, a Cabecera
                // fragment for the header, and a Filas template that is invoked once per item.
                contenidoBuilder.OpenComponent<TablaDiseño<Brimezo.Shared.Models.Nomina.Sucursal>>(11);
                contenidoBuilder.AddAttribute(12, "Items", ListaSucursal);
                contenidoBuilder.AddAttribute(13, "Cabecera", (RenderFragment)(cabeceraBuilder =>
                {
                    cabeceraBuilder.AddMarkupContent(14, "<th class=\"sort pr-1 align-middle\">Nombre</th>\n                ");
                    cabeceraBuilder.AddMarkupContent(15, "<th class=\"sort pr-1 align-middle\">Clave</th>\n                ");
                    cabeceraBuilder.AddMarkupContent(16, "<th class=\"sort pr-1 align-middle\">Región</th>\n                ");
                    cabeceraBuilder.AddMarkupContent(17, "<th class=\"sort pr-1 align-middle\">Es Concesionada</th>\n                ");
                    // Only five header cells are emitted, while each row renders a sixth cell for
                    // the action dropdown.
                    cabeceraBuilder.AddMarkupContent(18, "<th class=\"sort pr-1 align-middle\">Sucursal De</th>");
                }));
                // The row template receives a single Sucursal and writes its cells, so every link
                // and the delete handler below close over that row's own branch.
                contenidoBuilder.AddAttribute(19, "Filas", (RenderFragment<Brimezo.Shared.Models.Nomina.Sucursal>)(sucursal => filaBuilder =>
                {
                    filaBuilder.OpenElement(20, "td");
                    filaBuilder.AddAttribute(21, "class", "align-middle");
                    filaBuilder.OpenComponent<Enlace>(22);
                    // Example: a branch with SucursalId 7 links its name to /detalles-sucursal/7.
                    filaBuilder.AddAttribute(23, "Href", "/detalles-sucursal/" + sucursal.SucursalId.ToString());
                    filaBuilder.AddAttribute(24, "ChildContent", (RenderFragment)(enlaceBuilder =>
                    {
                        enlaceBuilder.AddContent(25, sucursal.Nombre);
                    }));
                    filaBuilder.CloseComponent();
                    filaBuilder.CloseElement();
                    filaBuilder.AddMarkupContent(26, "\n                ");

                    filaBuilder.OpenElement(27, "td");
                    filaBuilder.AddAttribute(28, "class", "align-middle");
                    filaBuilder.AddContent(29, sucursal.Clave);
                    filaBuilder.CloseElement();
                    filaBuilder.AddMarkupContent(30, "\n                ");

                    filaBuilder.OpenElement(31, "td");
                    filaBuilder.AddAttribute(32, "class", "align-middle");
                    filaBuilder.AddContent(33, sucursal.Region);
                    filaBuilder.CloseElement();
                    filaBuilder.AddMarkupContent(34, "\n                ");

                    filaBuilder.OpenElement(35, "td");
                    filaBuilder.AddAttribute(36, "class", "align-middle");
                    // The boolean is shown as the text Si or No. Each branch uses its own sequence
                    // number so the diff sees the two outputs as distinct frames.
                    if (sucursal.EsSucursalConcesionada)
                    {
                        filaBuilder.AddContent(37, "Si");
                    }
                    else
                    {
                        filaBuilder.AddContent(38, "No");
                    }
                    filaBuilder.CloseElement();
                    filaBuilder.AddMarkupContent(39, "\n                ");

                    filaBuilder.OpenElement(40, "td");
                    filaBuilder.AddAttribute(41, "class", "align-middle");
                    // Casting to object selects the AddContent overload that renders the value's
                    // string form.
                    filaBuilder.AddContent(42, (object)sucursal.SucursalDe);
                    filaBuilder.CloseElement();
                    filaBuilder.AddMarkupContent(43, "\n                ");

                    filaBuilder.OpenElement(44, "td");
                    filaBuilder.AddAttribute(45, "class", "py-2 align-middle white-space-nowrap");
                    filaBuilder.OpenComponent<Desplegable<string>>(46);
                    filaBuilder.AddAttribute(47, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
                    filaBuilder.AddAttribute(48, "ClassDropdown", "dropdown text-sans-serif");
                    filaBuilder.AddAttribute(49, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                    filaBuilder.AddAttribute(50, "InitialTip", (RenderFragment)(tipBuilder =>
                    {
                        tipBuilder.OpenComponent<Icono>(51);
                        tipBuilder.AddAttribute(52, "Icon", "fas fa-ellipsis-h fs--1");
                        tipBuilder.CloseComponent();
                    }));
                    filaBuilder.AddAttribute(53, "ChildContent", (RenderFragment)(menuBuilder =>
                    {
                        menuBuilder.OpenComponent<DesplegableLink>(54);
                        menuBuilder.AddAttribute(55, "Href", "detalles-sucursal/" + sucursal.SucursalId.ToString());
                        menuBuilder.AddAttribute(56, "ChildContent", (RenderFragment)(linkBuilder =>
                        {
                            linkBuilder.AddContent(57, "Ver Detalles");
                        }));
                        menuBuilder.CloseComponent();
                        menuBuilder.AddMarkupContent(58, "\n                            ");

                        menuBuilder.OpenComponent<DesplegableLink>(59);
                        menuBuilder.AddAttribute(60, "Href", "editar-sucursal/" + sucursal.SucursalId.ToString());
                        menuBuilder.AddAttribute(61, "ChildContent", (RenderFragment)(linkBuilder =>
                        {
                            linkBuilder.AddContent(62, "Editar");
                        }));
                        menuBuilder.CloseComponent();
                        menuBuilder.AddMarkupContent(63, "\n                            ");

                        menuBuilder.OpenComponent<DesplegableLink>(64);
                        // Passing this as the receiver makes the component re-render after the
                        // handler completes. The lambda passes the row's own branch, so Borrar
                        // always acts on that row.
                        menuBuilder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarSucursal(sucursal)));
                        menuBuilder.AddAttribute(66, "ChildContent", (RenderFragment)(linkBuilder =>
                        {
                            linkBuilder.AddContent(67, "Borrar");
                        }));
                        menuBuilder.CloseComponent();
                    }));
                    filaBuilder.CloseComponent();
                    filaBuilder.CloseElement();
                }));
                // An empty fragment is supplied for Pie, so this page puts nothing in the table
                // footer.
                contenidoBuilder.AddAttribute(68, "Pie", (RenderFragment)(pieBuilder => { }));
                // The table instance is stored in TablaSucursal once it renders. It stays null
                // before the first render, which is harmless here because delete can only be
                // triggered from rows the table has already rendered.
                contenidoBuilder.AddComponentReferenceCapture(69, valor => TablaSucursal = (TablaDiseño<Brimezo.Shared.Models.Nomina.Sucursal>)valor);
                contenidoBuilder.CloseComponent();
            }));
            cardBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// This list is bound as the table's Items on every render.
    /// </summary>
    public List<Brimezo.Shared.Models.Nomina.Sucursal> ListaSucursal { get; set; }
    private TablaDiseño<Brimezo.Shared.Models.Nomina.Sucursal> TablaSucursal{get;set;}
    protected override async Task OnInitializedAsync()
    {
        ListaSucursal = (await repositorio.Get<List<Brimezo.Shared.Models.Nomina.Sucursal>>("api/Sucursal")).Response;
    }
    /// <summary>
    /// The method waits for the confirmation dialog and does nothing further if the user declines.
    /// Otherwise it issues a DELETE to /api/Sucursal/{id}. Example: for Nombre "Centro" the prompt
    /// reads "¿Desea borrar este Sucursal: Centro?" and, for id 7, the request goes to
    /// /api/Sucursal/7.
    /// </summary>
    private async Task BorrarSucursal(Brimezo.Shared.Models.Nomina.Sucursal sucursal)
    {
        var mensaje = $"¿Desea borrar este Sucursal: {sucursal.Nombre}?";

        if (await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question))
        {
            var httpDelete = await repositorio.Delete($"/api/Sucursal/{sucursal.SucursalId}");
            // On failure the response body is read and passed to the message service as the error
            // text, and the table is left unchanged.
            if(httpDelete.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await httpDelete.GetBody(), null);
            }
            else
            {
                // Only after a successful delete is the table asked to refresh, so failed deletes
                // never alter what is shown.
                await TablaSucursal.RefrescarAlBorrar();
            }

        }
    }
    /// <summary>
    /// The JS runtime is the target of the Confirm call used before a delete.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; }
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
    /// <summary>
    /// The repository performs the DELETE request and returns a response whose Error flag and body
    /// drive the two branches above.
    /// </summary>
    [Inject] private IRepositorio repositorio { get; set; }
}
