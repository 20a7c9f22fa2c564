/*
 * Drives a quotation form as a Blazor component that builds its markup directly with
 * RenderTreeBuilder. It loads clients and payment methods from the API, and picking a client then
 * loads that client's branch addresses and contacts; every field reads and writes the order kept
 * in the cascading ProveedorEstado. Products are searched, priced and added as cart lines whose
 * tax snapshot and tax-included price are computed once at entry by CalculadoraImpuestos, then
 * recomputed by RecalcularLinea whenever price or quantity changes. Lines without a snapshot keep
 * an in-memory price ratio in FactoresLegados so that edits move both prices together. A modal
 * picker, driven by the Picker fields, sets each line's container and lot, with the container
 * catalogue fetched once and cached. Saving, editing and copying are handed to ProveedorEstado,
 * and three buttons add preset line lists through CargarOrden.
 */
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms.Mapping;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.BrimezoBlazor.Componentes.AutoCompletar;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.CampoTexto;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Impuestos;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.ordenes
{
    /// <summary>
    /// Three routes share the page. The bare path opens with no route values, and the longer ones
    /// fill OrdenId, EsEditar and EsCopiar from the URL. The :guid and :bool constraints mean that
    /// a segment which does not parse as a Guid or as true/false does not match this page at all.
    /// EsEditar and EsCopiar decide which footer action RenderFormulario draws.
    /// </summary>
    [Microsoft.AspNetCore.Components.Route("/formulario-orden")]
    [Microsoft.AspNetCore.Components.Route("/formulario-orden/{OrdenId:guid}/{EsEditar:bool}")]
    [Microsoft.AspNetCore.Components.Route("/formulario-orden/{OrdenId:guid}/{EsEditar:bool}/{EsCopiar:bool}")]
    public class FormularioOrdenes : ComponentBase
    {

        [Microsoft.AspNetCore.Components.Parameter]
        public Guid OrdenId { get; set; }
        /// <summary>
        /// Filled from the route, but it can change later: InicializarOrden forces it to false.
        /// After that, the footer shows Guardar even on an edit route.
        /// </summary>
        [Microsoft.AspNetCore.Components.Parameter]
        public bool EsEditar { get; set; }
        [Microsoft.AspNetCore.Components.Parameter]
        public bool EsCopiar { get; set; }
        /// <summary>
        /// Cascaded from an ancestor and shared beyond this page. Its Orden holds the quotation
        /// being built, and every form field binds straight into it. OnParametersSetAsync and all
        /// the render helpers read ProveedorEstado.Orden directly, so the cascading value has to be
        /// supplied before the first render.
        /// </summary>
        [Microsoft.AspNetCore.Components.CascadingParameter]
        ProveedorEstado ProveedorEstado { get; set; }

        /// <summary>
        /// Branch addresses of the chosen client, filled by CargarDireccionesYContactos; it stays
        /// empty until a client is picked, and InicializarOrden empties it again.
        /// </summary>
        public List<Direccion> ListaDirecciones { get; set; } = new List<Direccion>();
        public List<Contacto> ListaContactos { get; set; } = new List<Contacto>();
        /// <summary>
        /// CargarDireccionesYContactos assigns it the very same list instance as ListaContactos.
        /// The Contacto and Comprador selects therefore always offer identical options.
        /// </summary>
        public List<Contacto> ListaComprador { get; set; } = new List<Contacto>();
        /// <summary>
        /// Filled from api/Sat. While it has no items, RenderCamposOrden leaves the payment-method
        /// select out of the tree entirely, and only the label is shown.
        /// </summary>
        List<MetododePago> ListaMetododePago { get; set; } = new List<MetododePago>();
        /// <summary>
        /// Its Count gates four selects in RenderCamposOrden: client, address, contact and buyer.
        /// None of them appear until api/Cliente has answered with at least one client.
        /// </summary>
        List<Cliente> ListaClientes { get; set; } = new List<Cliente>();
        /// <summary>
        /// Mirrors ProveedorEstado.Orden.Cliente after a client is chosen in the select;
        /// InicializarOrden resets it to null for a blank order.
        /// </summary>
        public Cliente ClienteSeleccionado { get; set; }

        /// <summary>
        /// Used here for the confirmation dialog in CopiarCotizacion, through the Confirm extension
        /// method.
        /// </summary>
        [Microsoft.AspNetCore.Components.Inject]
        private IJSRuntime JS { get; set; }
        [Microsoft.AspNetCore.Components.Inject]
        private Microsoft.AspNetCore.Components.NavigationManager navigationManager { get; set; }
        /// <summary>
        /// Shows the error message when GuardarCotizacion is asked to save a cart with no lines,
        /// and when AddToCart gets a quantity that is not a whole number.
        /// </summary>
        [Microsoft.AspNetCore.Components.Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }
        /// <summary>
        /// All API reads go through its Get&lt;T&gt;, whose result carries Error and Response. The
        /// catalogue loaders and CargarDireccionesYContactos take Response as it comes. The
        /// inventory calls check Error and null before using the data, and fall back to an empty
        /// list or leave the line unchanged.
        /// </summary>
        [Microsoft.AspNetCore.Components.Inject]
        private IRepositorio repositorio { get; set; }
        /// <summary>
        /// Starts both catalogue loads without awaiting them, so the method finishes at once and
        /// the first render happens with empty lists. The two requests run concurrently and can
        /// finish in either order. Each loader calls StateHasChanged when its own response arrives,
        /// which is what makes its select appear later.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _ = CargarMetodosdePago();
            _ = CargarClientes();

        }

        /// <summary>
        /// Replaces ListaMetododePago with the SAT payment-method catalogue and asks for a
        /// re-render. The explicit StateHasChanged matters because, when started from
        /// OnInitializedAsync, this can finish after the lifecycle's own render has already
        /// happened.
        /// </summary>
        private async Task CargarMetodosdePago()
        {
            var response = await repositorio.Get<List<MetododePago>>("api/Sat");
            ListaMetododePago = response.Response;
            StateHasChanged();
        }


        /// <summary>
        /// Replaces ListaClientes with the api/Cliente result and re-renders. It runs from
        /// OnInitializedAsync and again from InicializarOrden, so a page that starts without an
        /// order fetches the client list twice.
        /// </summary>
        private async Task CargarClientes()
        {
            var response = await repositorio.Get<List<Cliente>>("api/Cliente");
            ListaClientes = response.Response;
            StateHasChanged();
        }

        /// <summary>
        /// Runs when the client Select2 reports a new value. It stores the client on the order
        /// first, then fetches the branch addresses and contacts one request after the other, keyed
        /// by ClienteId. The order's current Direccion, Contacto and Comprador are not touched
        /// here, so they keep their earlier values until the user picks new ones.
        /// </summary>
        private async Task CargarDireccionesYContactos(Cliente item)
        {
            ClienteSeleccionado = item;
            ProveedorEstado.Orden.Cliente = ClienteSeleccionado;
            var response = await repositorio.Get<List<Direccion>>($"api/Direccion/DirSucursales/{item.ClienteId}");
            ListaDirecciones = response.Response;
            // One contacts request serves two selects. Assigning the same Response to
            // ListaContactos and ListaComprador shares a single list object between them.
            var contactresponse = await repositorio.Get<List<Contacto>>($"api/Contacto/ContactSucursales/{item.ClienteId}");
            ListaContactos = contactresponse.Response;
            ListaComprador = contactresponse.Response;
        }

        /// <summary>
        /// Raw text of the quantity box on the new-item row. It is a string because it is bound to
        /// a CampoTexto&lt;string&gt;. AddToCart parses it and then sets it back to "1" after each
        /// add.
        /// </summary>
        private string Quantity = "1";
        /// <summary>
        /// Product chosen for the new-item row. While it is null, the row shows the search box.
        /// Once it is set, the row shows the SKU, the name with a clear button and the price
        /// options, and AddToCart can use it.
        /// </summary>
        private Producto ProductoSeleccionado;
        /// <summary>
        /// Optional alternate price taken from ProductoSeleccionado.ListaPrecios. A null value
        /// means AddToCart uses the product's own base sale prices, both with and without tax.
        /// </summary>
        private PrecioProducto PrecioSeleccionado;
        private bool ShowItem;
        private bool hasLoaded;

        /// <summary>
        /// Search callback for the autocomplete. It trims the text, escapes it as a single URL path
        /// segment, and asks for at most 8 matches, the same limit the autocomplete displays. For
        /// input "cinta roja" the request is api/Producto/buscar/cinta%20roja?limite=8. A null
        /// Response becomes an empty list, so the dropdown shows its not-found template.
        /// </summary>
        private async Task<IEnumerable<Producto>> BuscarProductos(string searchText)
        {
            var termino = Uri.EscapeDataString(searchText?.Trim() ?? string.Empty);
            var url = $"api/Producto/buscar/{termino}?limite=8";
            var httpResponse = await repositorio.Get<List<Producto>>(url);
            return httpResponse.Response ?? new List<Producto>();
        }

        /// <summary>
        /// Bound to the × on the chosen-product label. Setting ProductoSeleccionado to null makes
        /// AgregarFilaNuevoArticulo draw the search box again on the next render. The alternate
        /// price belongs to the cleared product's list, so it is dropped too.
        /// </summary>
        private async Task LimpiarInputProducto()
        {
            ProductoSeleccionado = null;
            PrecioSeleccionado = null;
        }

        /// <summary>
        /// Prepares the entry row for a freshly chosen product. It resets the quantity to 1, shows
        /// the row, and drops any alternate price picked for a previous product, so that price is
        /// not applied to this one.
        /// </summary>
        private async Task OnSelected(Producto item)
        {
            Quantity = "1";
            ShowItem = true;
            ProductoSeleccionado = item;
            PrecioSeleccionado = null;
        }

        /// <summary>
        /// Selección de un precio alterno: ajusta el precio base a aplicar.
        /// </summary>
        private void OnPrecioSeleccionadoChanged(ChangeEventArgs e)
        {
            // The select's first option has an empty value; choosing it lands in the first branch
            // and returns the row to the base price. Every other option carries a PrecioProductoId
            // Guid, which is looked up in the current product's list. An Id that is not found
            // there also leaves PrecioSeleccionado null.
            var valor = e.Value?.ToString();
            if (string.IsNullOrEmpty(valor) || !Guid.TryParse(valor, out var id))
            {
                PrecioSeleccionado = null;
                return;
            }

            PrecioSeleccionado = ProductoSeleccionado.ListaPrecios.FirstOrDefault(x => x.PrecioProductoId == id);
        }

        /// <summary>
        /// Builds one cart line from the entry row's current state. Prices come from the alternate
        /// price when one is chosen, otherwise from the product. With a non-empty tax snapshot, the
        /// tax amount and tax-included unit price are recomputed from the base price, replacing the
        /// product's stored tax-included price. Without a snapshot, the stored price is kept. The
        /// line is then added, seeded into FactoresLegados, and possibly given a lot, and the row
        /// is reset.
        /// </summary>
        private async Task AddToCart()
        {
            // With no product chosen, the method returns before doing anything, so pressing Añadir
            // on an empty entry row has no effect.
            if (ProductoSeleccionado == null) return;

            var precioSinImp = PrecioSeleccionado?.PrecioSinImpuestos ?? ProductoSeleccionado.Precio_de_Venta_SinImpuesto;
            var precioConImp = PrecioSeleccionado?.PrecioConImpuestos ?? ProductoSeleccionado.Precio_de_Venta;
            // The quantity text must be a whole number: an empty box or text such as "1.5" or
            // "dos" shows an error before any line is built. Negative numbers pass through here
            // unchanged; RecalcularLinea clamps them only when the line is edited later.
            if (!int.TryParse(Quantity, out var Cantidad))
            {
                await mostrarMensajes.MostrarMensajeError("Debes escribir una cantidad válida");
                return;
            }

            // Se congela en la línea la lista de impuestos del producto al
            // crear la cotización.
            var snapshot = CalculadoraImpuestos.CongelarDesdeProducto(precioSinImp, Cantidad, ProductoSeleccionado.Impuestos);

            // Stays null for products without taxes. That null is one of the conditions
            // SembrarFactoresLegados checks before storing a price ratio for the line.
            decimal? importeImpuestos = null;
            if (snapshot.Count > 0)
            {
                importeImpuestos = CalculadoraImpuestos.ImporteNetoLinea(precioSinImp, Cantidad, snapshot);
                // The tax-included unit price is derived from the snapshot rather than read from
                // the product or the alternate price. This keeps the line's two prices consistent
                // with its own frozen tax list.
                precioConImp = CalculadoraImpuestos.PrecioUnitarioConImpuestos(precioSinImp, snapshot);
            }
            else
            {
                // A product without taxes leaves the line with a null ListaImpuestos.
                // RecalcularLinea then skips the breakdown branch for it, and RenderTablaArticulos
                // shows the sin IVA badge when the line's Impuestos is also zero or less.
                snapshot = null;
                // Sin impuestos en el producto: si no hay precio con IVA,
                // se congela el precio base como precio con IVA.
                if (precioConImp <= 0 && precioSinImp > 0)
                {
                    // Example: a base price of 25 with a stored tax-included price of 0 gives a
                    // line priced 25 both ways. Because the two prices are equal,
                    // SembrarFactoresLegados stores no ratio for it.
                    precioConImp = precioSinImp;
                }
            }

            // Each line gets a new ArticuloCarritoId, which FactoresLegados and the picker rely on
            // to tell lines apart. ContenedorId starts at the product's default container, so a
            // lot can be suggested straight away.
            ArticuloCarrito Item = new()
            {
                ArticuloCarritoId = Guid.NewGuid(),
                Cantidad = Cantidad,
                Producto = ProductoSeleccionado,
                PrecioSinImpuestos = precioSinImp,
                // Precio unitario con IVA congelado
                PrecioConImpuestos = precioConImp,
                ImporteImpuestos = importeImpuestos,
                ListaImpuestos = snapshot,
                ContenedorId = ProductoSeleccionado.ContenedorDefaultId,
            };
            ProveedorEstado.Orden.Carrito.AgregarArticulo(Item);
            // Seeding right after adding gives a line with no tax list and a higher stored
            // tax-included price its ratio. For example, base 100 and 116 stores 1.16. Lines with
            // a snapshot have ImporteImpuestos set, so they are skipped.
            SembrarFactoresLegados(new[] { Item });

            // Asignación automática de lote si el producto es trackeado.
            if (ProductoSeleccionado.TrackingMode != Brimezo.Shared.Models.Inventario.TipoTracking.None)
            {
                // Suggesting a lot needs a container to search in. A tracked product without a
                // default container is added with no lot, and its row shows the Sin lote badge
                // until the picker is used.
                if (Item.ContenedorId.HasValue)
                {
                    // Awaited before the row is reset, so the entry row keeps showing the product
                    // until the lot request returns.
                    await AutoSeleccionarLote(Item);
                }
            }

            // Clearing all entry-row state puts the row back to the search box with quantity 1 and
            // no alternate price, ready for the next product.
            Quantity = "1";
            ProductoSeleccionado = null;
            PrecioSeleccionado = null;
            ShowItem = false;
        }

        /// <summary>
        /// Asks the inventory API for lot suggestions for the line's product, quantity and
        /// container, and stores the first suggestion's Id on the line. A quantity of 0 or less is
        /// sent as 1, so Cantidad 0 queries cantidad=1. An error, a null list or an empty list
        /// leaves LoteSerialId as it was. Which lot comes first is decided by the API's ordering.
        /// </summary>
        private async Task AutoSeleccionarLote(ArticuloCarrito item)
        {
            if (item.Producto == null || !item.ContenedorId.HasValue) return;
            var cantidad = item.Cantidad > 0 ? item.Cantidad : 1;
            var url = $"api/Inventario/lotes?productoId={item.Producto.ProductoId}&cantidad={cantidad}&contenedorId={item.ContenedorId.Value}";
            var response = await repositorio.Get<List<SugerenciaLoteSerial>>(url);
            if (!response.Error && response.Response != null && response.Response.Count > 0)
            {
                // Se autoasigna el primer lote sugerido.
                item.LoteSerialId = response.Response[0].LoteSerialId;
            }
        }

        /// <summary>Devuelve Almacén / Contenedor a partir del Id.</summary>
        private string NombreContenedorPorId(Guid id)
        {
            // Looks the id up in the container cache. The cache stays null until the picker has
            // been opened once, so before that every container badge shows the fallback text.
            var c = CacheContenedores?.FirstOrDefault(x => x.ContenedorId == id);
            // The fallback is the first eight characters of the Guid's default text, so an Id
            // beginning 3f2a9c1b- is shown as 3f2a9c1b.
            if (c == null) return id.ToString()[..8];
            // With a non-blank warehouse name the label reads warehouse / container. A missing or
            // blank warehouse name gives just the container's own name.
            return !string.IsNullOrWhiteSpace(c.Almacen?.Nombre) ? $"{c.Almacen.Nombre} / {c.Nombre}" : c.Nombre;
        }

        /// <summary>Devuelve el código del lote a partir del Id.</summary>
        private string CodigoLotePorId(Guid id)
        {
            // Lot codes are known only from PickerLotes, which ResetPickerInventario empties when
            // the modal closes. Outside the open picker, rows therefore show the eight-character
            // Id fallback instead of the code.
            var s = PickerLotes.FirstOrDefault(x => x.LoteSerialId == id);
            return s?.Codigo ?? id.ToString()[..8];
        }

        // ====== Picker de Inventario (Almacén + Lote por línea) ======

        private ArticuloCarrito PickerArticulo = null;
        /// <summary>
        /// Working copies of the container and lot chosen in the modal. Only
        /// AplicarPickerInventario writes them to the line, so cancelling or closing leaves the
        /// line untouched.
        /// </summary>
        private Guid? PickerContenedorId = null;
        private Guid? PickerLoteId = null;
        /// <summary>
        /// Options for the container select. AbrirPickerInventario sets it to the same list object
        /// as CacheContenedores.
        /// </summary>
        private List<Contenedor> PickerContenedores { get; set; } = new();
        private List<SugerenciaLoteSerial> PickerLotes { get; set; } = new();
        /// <summary>
        /// Null means the catalogue has not been fetched yet. After the first AbrirPickerInventario
        /// it holds the catalogue, or an empty list if that request failed, and it is not fetched
        /// again for the life of this component.
        /// </summary>
        private List<Contenedor>? CacheContenedores = null;

        /// <summary>
        /// Opens the modal for one line; setting PickerArticulo is what makes BuildRenderTree draw
        /// the ModalContent. The line's current container and lot seed the picker, the container
        /// catalogue is fetched on first use, and the lots for the seeded container are loaded
        /// before the method returns.
        /// </summary>
        private async Task AbrirPickerInventario(ArticuloCarrito articulo)
        {
            PickerArticulo = articulo;
            PickerContenedorId = articulo.ContenedorId;
            PickerLoteId = articulo.LoteSerialId;

            // Catálogo de contenedores cacheado tras la primera carga.
            if (CacheContenedores == null)
            {
                var r = await repositorio.Get<List<Contenedor>>("api/Inventario/contenedores");
                CacheContenedores = (r.Error || r.Response == null) ? new() : r.Response;
            }
            PickerContenedores = CacheContenedores;

            await CargarLotesPicker();
        }

        private async Task OnPickerContenedorChanged(ChangeEventArgs e)
        {
            // An empty value comes from the no-container option and clears the container. Any
            // other value is a ContenedorId Guid written into the options by
            // RenderPickerInventario, so Guid.Parse receives well-formed text.
            var str = e.Value?.ToString();
            PickerContenedorId = string.IsNullOrEmpty(str) ? null : Guid.Parse(str);
            // Lots belong to a container, so changing the container always drops the chosen lot
            // before the new lot list is loaded.
            PickerLoteId = null;
            await CargarLotesPicker();
        }

        /// <summary>
        /// Lists lots for the picker's product, quantity and container. The list is emptied first,
        /// so an early return or a failed request never leaves lots from a previous container on
        /// screen. It stays empty with no line, no container, or an untracked product. As in
        /// AutoSeleccionarLote, a quantity of 0 or less is queried as 1.
        /// </summary>
        private async Task CargarLotesPicker()
        {
            PickerLotes = new();
            if (PickerArticulo?.Producto == null || PickerContenedorId == null) return;
            if (PickerArticulo.Producto.TrackingMode == Brimezo.Shared.Models.Inventario.TipoTracking.None) return;
            var cantidad = PickerArticulo.Cantidad > 0 ? PickerArticulo.Cantidad : 1;
            var url = $"api/Inventario/lotes?productoId={PickerArticulo.Producto.ProductoId}&cantidad={cantidad}&contenedorId={PickerContenedorId.Value}";
            var response = await repositorio.Get<List<SugerenciaLoteSerial>>(url);
            if (!response.Error && response.Response != null)
            {
                PickerLotes = response.Response;
            }
        }

        /// <summary>
        /// Commits the picker choice to the line, including clearing the container or lot when
        /// either was set to none, and then closes the modal.
        /// </summary>
        private void AplicarPickerInventario()
        {
            if (PickerArticulo == null) return;
            PickerArticulo.ContenedorId = PickerContenedorId;
            PickerArticulo.LoteSerialId = PickerLoteId;
            ResetPickerInventario();
        }

        /// <summary>
        /// The bool parameter only exists to fit the EventCallback&lt;bool&gt; that ModalContent's
        /// OnClose takes; its value is ignored. Closing from the modal therefore acts like
        /// Cancelar.
        /// </summary>
        private void CerrarPickerInventario(bool _ = false) => ResetPickerInventario();

        /// <summary>
        /// Nulling PickerArticulo removes the modal on the next render. Clearing the rest means the
        /// next opening starts from the clicked line's own values, not from leftovers.
        /// </summary>
        private void ResetPickerInventario()
        {
            PickerArticulo = null;
            PickerContenedorId = null;
            PickerLoteId = null;
            PickerLotes = new();
        }

        /// <summary>
        /// Removes the line by reference from the cart's list. Only the exact row whose Eliminar
        /// was clicked goes, even when another line holds the same product.
        /// </summary>
        private async Task RemoveItem(ArticuloCarrito Item)
        {
            ProveedorEstado.Orden.Carrito.Articulos.Remove(Item);
        }

        /// <summary>Recalcula importe de impuestos y precio con IVA de una
        /// línea tras editar cantidad o precio base.</summary>
        private void RecalcularLinea(ArticuloCarrito item)
        {
            // Negative inputs are clamped to zero before any calculation. A typed quantity of -3
            // is stored as 0, and a negative base price becomes 0.
            if (item == null) return;
            if (item.Cantidad < 0) item.Cantidad = 0;
            if (item.PrecioSinImpuestos < 0) item.PrecioSinImpuestos = 0;

            // Línea con desglose de impuestos.
            if (item.ListaImpuestos != null && item.ListaImpuestos.Count > 0)
            {
                // Order matters: the snapshot's per-tax breakdown is refreshed in place first. The
                // line's tax amount and tax-included unit price are then derived from that same
                // list, so all three describe the new price and quantity.
                CalculadoraImpuestos.RecalcularDesglose(item.PrecioSinImpuestos, item.Cantidad, item.ListaImpuestos);
                item.ImporteImpuestos = CalculadoraImpuestos.ImporteNetoLinea(item.PrecioSinImpuestos, item.Cantidad, item.ListaImpuestos);
                item.PrecioConImpuestos = CalculadoraImpuestos.PrecioUnitarioConImpuestos(item.PrecioSinImpuestos, item.ListaImpuestos);
                return;
            }

            // Línea SIN desglose: si tiene factor de IVA congelado, se escala
            // el precio con IVA proporcionalmente al nuevo precio base. Si no
            // tiene factor, el precio con IVA queda igual al precio base.
            if (FactoresLegados.TryGetValue(item.ArticuloCarritoId, out var factor))
            {
                // Worked example: a line seeded with 100 and 116 has factor 1.16. Changing the
                // base price to 33.33 gives 38.6628, which rounds to 38.66. ImporteImpuestos is
                // left as it was, and a seeded line has none.
                item.PrecioConImpuestos = Math.Round(item.PrecioSinImpuestos * factor, 2, MidpointRounding.AwayFromZero);
                return;
            }
            // Reached by lines with neither a snapshot nor a factor, such as tax-less products or
            // the preset lines from CargarOrden. The tax amount is cleared and the tax-included
            // price is made equal to the base price.
            item.ImporteImpuestos = null;
            item.PrecioConImpuestos = item.PrecioSinImpuestos;
        }

        /// <summary>Factor de IVA congelado por línea de cotización legada:
        /// precio con IVA / precio sin IVA. Permite escalar el precio
        /// con IVA cuando el usuario edita el precio base. NO se persiste.</summary>
        private readonly Dictionary<Guid, decimal> FactoresLegados = new();

        /// <summary>Siembra el factor de IVA por línea para líneas sin desglose
        /// de impuestos cuyo precio con IVA es mayor al precio sin IVA.</summary>
        private void SembrarFactoresLegados(IEnumerable<ArticuloCarrito> articulos)
        {
            if (articulos == null) return;
            foreach (var item in articulos)
            {
                // An Id that is already present keeps its first ratio. OnParametersSetAsync can
                // therefore call this on every parameter update without replacing ratios that
                // later price edits depend on.
                if (item == null || FactoresLegados.ContainsKey(item.ArticuloCarritoId)) continue;
                // A line qualifies only with no tax list, no tax amount, a positive base price and
                // a tax-included price above it. The positive base price also keeps the division
                // below from dividing by zero.
                bool legado = (item.ListaImpuestos == null || item.ListaImpuestos.Count == 0)
                              && !item.ImporteImpuestos.HasValue
                              && item.PrecioSinImpuestos > 0
                              && item.PrecioConImpuestos > item.PrecioSinImpuestos;
                if (legado)
                    FactoresLegados[item.ArticuloCarritoId] = item.PrecioConImpuestos / item.PrecioSinImpuestos;
            }
        }

        /// <summary>
        /// Compares the base price, not the tax-included price, with the product cost. A cost of
        /// zero or less never flags a line. Example: cost 10 with base price 9.50 turns the row red
        /// and adds the Bajo costo badge; a base price of exactly 10 does not.
        /// </summary>
        private bool EsVentaBajoCosto(ArticuloCarrito item)
        {
            return item?.Producto != null &&
                   item.Producto.Costo > 0 &&
                   item.PrecioSinImpuestos < item.Producto.Costo;
        }

        /// <summary>
        /// Runs on every parameter update. A new order is created only when none exists, so
        /// returning to the page keeps the order ProveedorEstado already holds. Each time, the
        /// lines of whatever order is present are seeded with price ratios.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // CascadingParameter ya está disponible en OnParametersSetAsync
            if (ProveedorEstado.Orden == null)
            {
                await InicializarOrden();
            }
            SembrarFactoresLegados(ProveedorEstado.Orden?.Carrito?.Articulos);
            hasLoaded = true;
        }

        /// <summary>
        /// Replaces the shared order with a blank draft and reloads the catalogues; it is also what
        /// the Nueva button calls. The quotation and creation dates are set to now, expiry to 15
        /// days later, and delivery to 7 business days. ListaClientes is cleared before the awaited
        /// reload, so the client-dependent selects disappear until api/Cliente answers again.
        /// </summary>
        public async Task InicializarOrden()
        {
            ProveedorEstado.Orden = new();
            ProveedorEstado.Orden.Carrito = new()
            {
                Articulos = new List<ArticuloCarrito>(),
                TiempoDeVidaEnSegundos = 100,
                UltimoAcceso = DateTime.Now,
            };


            ProveedorEstado.Orden.Carrito.CarritoId = Guid.NewGuid();
            ProveedorEstado.Orden.EsBorrador = true;
            ProveedorEstado.Orden.FechaCotizacion = DateTime.Now;
            ProveedorEstado.Orden.FechaVencimiento = DateTime.Now.AddDays(15);
            ProveedorEstado.Orden.FechaCreacion = DateTime.Now;
            ProveedorEstado.Orden.DiasHabilesdeEntrega = 7;
            // Forcing EsEditar to false makes RenderFormulario show Guardar for the blank order,
            // whichever route the page was opened with.
            EsEditar = false;
            ClienteSeleccionado = null;
            ListaMetododePago = new List<MetododePago>();
            ListaClientes = new List<Cliente>();
            ListaDirecciones = new List<Direccion>();
            await CargarMetodosdePago();
            await CargarClientes();
        }

        public async Task GuardarCotizacion()
        {
            // An empty cart is refused with an error message, and nothing is sent. Otherwise the
            // whole save is delegated to ProveedorEstado.GuardarOrden.
            if (ProveedorEstado.Orden.Carrito.Articulos.Count == 0)
            {
                await mostrarMensajes.MostrarMensajeError($"Debes seleccionar al menos un artículo", null);
                return;
            }
            await ProveedorEstado.GuardarOrden();
        }

        /// <summary>
        /// Unlike GuardarCotizacion, no empty-cart check runs here before the work is handed to
        /// ProveedorEstado.EditarCotizacion.
        /// </summary>
        public async Task EditCotizacion()
        {
            await ProveedorEstado.EditarCotizacion();
        }

        public async Task CopiarCotizacion()
        {
            // The message quotes the current folio, so the user sees which quotation the copy
            // replaces before confirming.
            var texto = $"!Al copiar la cotización se generara un nuevo folio y se cancelara la anterior con el folio: {ProveedorEstado.Orden.FolioCotizacion}!";

            // Only a confirmed dialog goes on to ProveedorEstado.CopiarCotizacion; declining
            // leaves the order exactly as it was.
            if (await JS.Confirm("Confirmar", texto, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question))
            {
                await ProveedorEstado.CopiarCotizacion();
            }

        }

        /// <summary>
        /// Loads a preset. The order comment is overwritten with the preset's label, and for every
        /// value except 0 a fixed list of lines is passed to AgregarArticulo. Each line gets a new
        /// ArticuloCarritoId, quantity 0 and a base price, with a Producto holding only its Id and
        /// name. No tax snapshot is attached, and neither RecalcularLinea nor
        /// SembrarFactoresLegados runs here.
        /// </summary>
        public async Task CargarOrden(int id)
        {
            switch (id)
            {
                // Almacen de Ref Torreon
                case 0:
                    // Value 0 only sets the comment and adds no lines.
                    ProveedorEstado.Orden.Comentario = "TORREON ALMACEN DE REF - ";
                    break;
                // Almacen de Ref Gomez1
                case 1:
                    ProveedorEstado.Orden.Comentario = "GOMEZ 1 ALMACEN DE REF - MC122641";
                    // Quantities start at 0, so the user raises only the items actually needed.
                    // Each row can still be edited like any other line, and editing goes through
                    // RecalcularLinea's branch for lines without a breakdown.
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("A3A8D59E-769B-48FD-98B1-AE4C27B73745"), Nombre = "NAVAJA OLFA PZA" }, PrecioSinImpuestos = 8.1m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("5394DD45-304F-492E-ADF2-686CC14B02A0"), Nombre = "COTONETE 300 PZA" }, PrecioSinImpuestos = 47.0m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("CFB009AF-43C0-4357-9E38-AFBCF4B80556"), Nombre = " PINCEL ARTEX" }, PrecioSinImpuestos = 26.9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("D28D85C0-37D7-4FB8-A689-57868566A5E1"), Nombre = "CINTA ROJA MASKING 3/8" }, PrecioSinImpuestos = 24.9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("97ACA43E-D7E3-43D9-9224-0D8E1EB43911"), Nombre = "ENVASE PLASTICO 1/4" }, PrecioSinImpuestos = 2.9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("A27E1E44-58BE-450D-A581-D1800B775882"), Nombre = "ETIQUETA AVERY VERDE" }, PrecioSinImpuestos = 53.42m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("6D84FAE6-3400-4262-803C-36A71B4D724B"), Nombre = "ETIQUETA AVERY AZUL OSCURO" }, PrecioSinImpuestos = 53.42m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("be394d68-4e59-44b3-8938-236826946d1c"), Nombre = "MARCADOR ESTEBROOK NEGRO" }, PrecioSinImpuestos = 21.3m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("44766DB9-098F-40DF-83A4-CCA8EC13BE71"), Nombre = "PAQUETE HOJA DOBLE CARTA" }, PrecioSinImpuestos = 139.3m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("4C5AC45E-0CDB-42DD-8432-26B232CF06D4"), Nombre = "UNIPAINT VERDE" }, PrecioSinImpuestos = 43.2m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("ED648101-58ED-40DB-9D3E-A7A86D4DB3D6"), Nombre = "UNIPAINT BLANCO" }, PrecioSinImpuestos = 43.2m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("209FAA59-24EE-4B5D-887E-E171F52E7B05"), Nombre = "UNIPAINT NARANJA" }, PrecioSinImpuestos = 43.2m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("471D821A-BB32-4396-B219-6DDBB915C1E0"), Nombre = "UNIPAINT AMARILLO" }, PrecioSinImpuestos = 43.2m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("43E2C033-BA89-4EFE-B0F9-5DDA8A20A2A8"), Nombre = "UNIPAINT AZUL" }, PrecioSinImpuestos = 43.2m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("DDEC2981-A39F-4049-B845-F335A7654E41"), Nombre = "UNIPAINT ROJO" }, PrecioSinImpuestos = 43.2m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("A0331E5D-6C00-4D1B-A8BE-7F71334EAA50"), Nombre = "UNIPAINT ROSA" }, PrecioSinImpuestos = 43.2m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("87CA3949-2777-4B14-AD2E-FA1DB72C86DB"), Nombre = "PELIKAN BOLIGRAFO GEL PLATA" }, PrecioSinImpuestos = 11.1m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("8AAD505C-6419-4B7B-9363-07289455FD9B"), Nombre = "3M CINTA MAGICA 18X33" }, PrecioSinImpuestos = 51.6m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("2EEEB49D-AF41-4EE1-84D6-F9B4E1FEE3C0"), Nombre = "MARCADOR CERA BLANCO" }, PrecioSinImpuestos = 9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("38E69F7D-F8B5-4BFA-9780-28A1F8380D23"), Nombre = "PLUMA NEGRA BIC" }, PrecioSinImpuestos = 2.7m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("BF7A73D8-9F27-43EF-B5D0-551C4B55F417"), Nombre = "PLUMA AZUL BIC" }, PrecioSinImpuestos = 2.7m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("EDB5B331-EB33-499A-AC97-A236E561E370"), Nombre = "PAQUETE HOJA CARTA" }, PrecioSinImpuestos = 55.0m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("6253FE50-57D1-44FE-83A3-E3F6442DB29D"), Nombre = "MARCADOR  VERDE PINTARRON PUNTO FINO" }, PrecioSinImpuestos = 9.25m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("AE2C4B72-E5E2-455D-9CBA-CC5B136A8E1C"), Nombre = "MARCADOR  AZUL PINTARRON PUNTO FINO" }, PrecioSinImpuestos = 9.25m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("1F9DF5BA-2E5B-4C7C-B87C-4B014D9B5D5F"), Nombre = "MARCADOR  ROJO PINTARRON PUNTO FINO" }, PrecioSinImpuestos = 9.25m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("D7417023-0BB8-454C-AF71-77F04458264D"), Nombre = "TIJERAS OLFA SCS-2" }, PrecioSinImpuestos = 245m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("be394d68-4e59-44b3-8938-236826946d1c"), Nombre = "MARCADOR NEGRO PUNTA CINCEL" }, PrecioSinImpuestos = 15.9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("642D9637-E4C5-4392-93B0-182063C160C6"), Nombre = "DURACEL 9V" }, PrecioSinImpuestos = 55.4m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("8cbdfaf0-9768-426a-979a-6283ea783565"), Nombre = "KRONALINE ROLLO PT502" }, PrecioSinImpuestos = 2290m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("FD0DA7E9-17D2-4978-8291-1C6A83424252"), Nombre = "MARCADOR  NEGRO PINTARRON PUNTO FINO" }, PrecioSinImpuestos = 9.25m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("CB5158B9-30B3-4258-95C6-533963E81D92"), Nombre = "OLFA EXACTO L1-ECO" }, PrecioSinImpuestos = 189m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("D5A6401F-DDCB-4A23-B035-83819ED5AC64"), Nombre = "MARCADOR CERA AZUL PEEL OFF" }, PrecioSinImpuestos = 9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("62A2CBC0-7499-464E-B0A4-525C2CEDC50D"), Nombre = "MARCADOR CERA AMARILLO PEEL OFF" }, PrecioSinImpuestos = 9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("BB3D6EEC-4BAD-4D73-A8EC-DB35E41657FF"), Nombre = "CORTACUTICULAS NEGRO" }, PrecioSinImpuestos = 6.69m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("9A3E2D18-DDCF-4583-8A5A-2B393C631652"), Nombre = "MINIRASPADOR STANLEY" }, PrecioSinImpuestos = 29.5m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("642FFACD-65EC-4BE2-B062-9434726F195D"), Nombre = "PISTOLA ATOMIZADORA DE 1/2 LITRO" }, PrecioSinImpuestos = 32.8m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("80782ED0-C574-4DA3-9585-D1044A9D003A"), Nombre = "ETIQUETA AVERY AMARILLA" }, PrecioSinImpuestos = 53.42m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("D1B21043-C69F-49F9-BFC3-CD5094D12C57"), Nombre = "BATERIAS AAA" }, PrecioSinImpuestos = 52.60m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("9ADED02C-8DC4-44BC-92A4-5C31F51DB164"), Nombre = "BATERIAS AA" }, PrecioSinImpuestos = 52.50m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("2FC4BA74-F851-4DF3-A169-0957E555148E"), Nombre = "MICA TERMICA CARTA " }, PrecioSinImpuestos = 7.40m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("E5556273-555B-484D-A32E-87A7CA785B3A"), Nombre = "CINTA FOAM" }, PrecioSinImpuestos = 389m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("4EC2E09D-FAD2-4656-8052-3E2273CFE9F6"), Nombre = "NAVAJA 1 FILO BTI C/100" }, PrecioSinImpuestos = 250m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("45D08C01-A360-4A63-9DF4-171EE3974770"), Nombre = "MARCADOR SHARPIE PLATA" }, PrecioSinImpuestos = 13.5m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("992e4c40-d018-41dd-bffb-178c2e229a59"), Nombre = "BATERIA SR44W OXIDO PLATA" }, PrecioSinImpuestos = 79.9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("49e9b7cf-6867-4e04-8ff2-ed9826fea384"), Nombre = "BATERIA CR2032 MANH" }, PrecioSinImpuestos = 79.9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("810D3EAD-C967-47E2-9B89-F98F1D1B0AEA"), Nombre = "FUNDA DE SEGURIDAD" }, PrecioSinImpuestos = 94.50m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("09C9DF2E-42E0-4DE5-ACED-E7A595F085FE"), Nombre = "CINTA ROTULADORA TZ241 BROTHER" }, PrecioSinImpuestos = 389m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("e8d3e3c0-be09-493c-b8fe-110d31fa30f7"), Nombre = "MARCADOR CERA VERDE" }, PrecioSinImpuestos = 9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("e8892340-cc5b-46e9-a808-7833145f7979"), Nombre = "NAVAJA 1 FILO NOTCHING MACHINE" }, PrecioSinImpuestos = 25m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("72EC9A1E-CADC-4EAF-83BE-D1D1E4F4FBBC"), Nombre = "MICA TERMINCA DOBLE CARTA" }, PrecioSinImpuestos = 16.07m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("255796A0-3BA9-40EA-AC52-F1A227281C60"), Nombre = "MARCADOR CERA ROSA" }, PrecioSinImpuestos = 12.6m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("EA09FC18-4497-4330-B9B2-6E310C2C6CB8"), Nombre = "PISTOLA ASPERSORA U/RUDO 1/4 LITRO" }, PrecioSinImpuestos = 31.8m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("9ffcd611-f50d-45b9-8051-261687956b61"), Nombre = "CINTA CELOFAN 550 19MMx33MTS" }, PrecioSinImpuestos = 17.3m });
                    break;
                // Almacen de Ref Gomez2
                default:
                    // Any value other than 0 and 1 lands here; the third preset button passes 2.
                    ProveedorEstado.Orden.Comentario = "GOMEZ 2 ALMACEN DE REF - MC122488";
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("A3A8D59E-769B-48FD-98B1-AE4C27B73745"), Nombre = "NAVAJA OLFA PZA" }, PrecioSinImpuestos = 8.1m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("5394DD45-304F-492E-ADF2-686CC14B02A0"), Nombre = "COTONETE 300 PZA" }, PrecioSinImpuestos = 47.0m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("CFB009AF-43C0-4357-9E38-AFBCF4B80556"), Nombre = " PINCEL ARTEX" }, PrecioSinImpuestos = 26.9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("97ACA43E-D7E3-43D9-9224-0D8E1EB43911"), Nombre = "ENVASE PLASTICO 1/4" }, PrecioSinImpuestos = 2.9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("A27E1E44-58BE-450D-A581-D1800B775882"), Nombre = "ETIQUETA AVERY VERDE" }, PrecioSinImpuestos = 53.42m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("44766DB9-098F-40DF-83A4-CCA8EC13BE71"), Nombre = "PAQUETE HOJA DOBLE CARTA" }, PrecioSinImpuestos = 139.3m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("87CA3949-2777-4B14-AD2E-FA1DB72C86DB"), Nombre = "PELIKAN BOLIGRAFO GEL PLATA" }, PrecioSinImpuestos = 11.1m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("EDB5B331-EB33-499A-AC97-A236E561E370"), Nombre = "PAQUETE HOJA CARTA" }, PrecioSinImpuestos = 55.0m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("D7417023-0BB8-454C-AF71-77F04458264D"), Nombre = "TIJERAS OLFA SCS-2" }, PrecioSinImpuestos = 245m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("642D9637-E4C5-4392-93B0-182063C160C6"), Nombre = "DURACEL 9V" }, PrecioSinImpuestos = 55.4m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("CB5158B9-30B3-4258-95C6-533963E81D92"), Nombre = "OLFA EXACTO L1-ECO" }, PrecioSinImpuestos = 189m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("C35CA5C7-10F6-4EBD-93C7-77E23AE13CDA"), Nombre = "NAVAJA 1 FILO" }, PrecioSinImpuestos = 153m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("BB3D6EEC-4BAD-4D73-A8EC-DB35E41657FF"), Nombre = "CORTACUTICULAS NEGRO" }, PrecioSinImpuestos = 6.69m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("80782ED0-C574-4DA3-9585-D1044A9D003A"), Nombre = "ETIQUETA AVERY AMARILLA" }, PrecioSinImpuestos = 53.42m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("09C9DF2E-42E0-4DE5-ACED-E7A595F085FE"), Nombre = "CINTA ROTULADORA TZ241 BROTHER" }, PrecioSinImpuestos = 389m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("D1B21043-C69F-49F9-BFC3-CD5094D12C57"), Nombre = "BATERIAS AAA" }, PrecioSinImpuestos = 52.60m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("9ADED02C-8DC4-44BC-92A4-5C31F51DB164"), Nombre = "BATERIAS AA" }, PrecioSinImpuestos = 52.50m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("CB96ADC0-3921-47E0-A70D-46A53EEF1F93"), Nombre = "MARCADOR PERMANENTE PUNTO FINO AMARILLO" }, PrecioSinImpuestos = 10.9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("171A9EFF-F826-4D8E-984F-719141AA64A2"), Nombre = "MARCADOR PERMANENTE PUNTO FINO VERDE" }, PrecioSinImpuestos = 8.8m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("3CAB3B40-0714-4740-97D3-CF8C8A600A51"), Nombre = "MARCADOR PERMANENTE PUNTO FINO ROJO" }, PrecioSinImpuestos = 8.75m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("E5556273-555B-484D-A32E-87A7CA785B3A"), Nombre = "CINTA FOAM" }, PrecioSinImpuestos = 389m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("75ADE5B8-59EE-4C22-9E38-EF0DB8A000EF"), Nombre = "NAVAJA ENDURIUM" }, PrecioSinImpuestos = 488m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("039EBEC4-705E-4A00-BF57-43012026BB40"), Nombre = "CINTA AZUL MASKING" }, PrecioSinImpuestos = 52.50m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("59962C60-3AC2-4421-89F9-36A02A8D541E"), Nombre = "MARCADOR CERA NEGRO PEEL OFF" }, PrecioSinImpuestos = 9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("AF345E68-EE96-4A2C-88BA-28028E94E44A"), Nombre = "ESCALA METALICA" }, PrecioSinImpuestos = 25.5m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("810D3EAD-C967-47E2-9B89-F98F1D1B0AEA"), Nombre = "FUNDA DE SEGURIDAD" }, PrecioSinImpuestos = 94.50m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("35ADD4C2-E07D-4304-9843-D783B45F8396"), Nombre = "PINZAS ALIC K1096" }, PrecioSinImpuestos = 48.8m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("B3FD8179-B3C3-437D-82A5-CBF90CBC2FAE"), Nombre = "UNIPAINT NEGRO" }, PrecioSinImpuestos = 43.2m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("7521b9b8-a029-4b6c-8f47-3e3d2ebd53dc"), Nombre = "BATERIAS C" }, PrecioSinImpuestos = 58.9m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("255796A0-3BA9-40EA-AC52-F1A227281C60"), Nombre = "MARCADOR CERA ROSA" }, PrecioSinImpuestos = 12.6m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("4F0094CE-1D50-47F3-884E-2F4F4F9E7AC5"), Nombre = "SHARPIE DORADO" }, PrecioSinImpuestos = 13.5m });
                    ProveedorEstado.Orden.Carrito.AgregarArticulo(new ArticuloCarrito { ArticuloCarritoId = Guid.NewGuid(), Cantidad = 0, Producto = new Producto { ProductoId = Guid.Parse("D7417023-0BB8-454C-AF71-77F04458264D"), Nombre = "PLUMA PLATA FISHER" }, PrecioSinImpuestos = 239m });
                    break;
            }
        }

        // ====== Presentación ======

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Renders three blocks: the form card, the items card when the cascading state exists,
            // and the inventory modal while a line is open in the picker. The sequence numbers are
            // fixed per call site, as Blazor's diffing needs. The helper methods open regions, so
            // each can number its own frames from zero.
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3 order-mobile-page");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderFormulario);
            builder.CloseComponent();

            // The items card reads ProveedorEstado.Orden.Carrito inside RenderTablaArticulos, so
            // the order and its cart have to exist. OnParametersSetAsync creates them before the
            // first render when they are missing.
            if (ProveedorEstado != null)
            {
                builder.OpenComponent<Card>(3);
                builder.AddComponentParameter(4, "Class", "card mb-3");
                builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(0);
                    tarjeta.AddComponentParameter(1, "Class", "card-header");
                    tarjeta.CloseComponent();
                    tarjeta.OpenComponent<CardContenido>(2);
                    tarjeta.AddComponentParameter(3, "Class", "card-body");
                    tarjeta.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderTablaArticulos);
                    tarjeta.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The modal is in the tree only while PickerArticulo is set. EsVisible is always true,
            // so showing and hiding come from adding and removing the component.
            if (PickerArticulo != null)
            {
                builder.OpenComponent<ModalContent>(6);
                builder.AddComponentParameter(7, "EsVisible", true);
                builder.AddComponentParameter(8, "Titulo", "Inventario de la línea");
                builder.AddComponentParameter(9, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
                // Closing from the modal's own control goes through CerrarPickerInventario and
                // throws away any picker edits.
                builder.AddComponentParameter(10, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarPickerInventario));
                builder.AddComponentParameter(11, "ChildContent", (RenderFragment)RenderPickerInventario);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Builds the form card in order: a header with the title, the Nueva button and the folio;
        /// a body with the order fields; a footer with the single save-style action; and a second
        /// footer with the three preset buttons.
        /// </summary>
        private void RenderFormulario(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(0);
            builder.AddComponentParameter(1, "Class", "card-header");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderCabecera);
            builder.CloseComponent();

            builder.OpenComponent<CardContenido>(3);
            builder.AddComponentParameter(4, "Class", "card-body border-top");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderCamposOrden);
            builder.CloseComponent();

            builder.OpenComponent<CardAcciones>(6);
            builder.AddComponentParameter(7, "Class", "card-footer border-top text-right");
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(acciones =>
            {
                // Edit plus copy routes show Copiar, an edit route alone shows Editar, and
                // anything else shows Guardar. EsCopiar without EsEditar therefore still shows
                // Guardar.
                if (EsEditar && EsCopiar)
                {
                    AgregarBoton(acciones, 0, "btn btn-info btn-sm mr-2", CopiarCotizacion, "fas fa-copy fs--2 mr-1", "Copiar");
                }
                else if (EsEditar)
                {
                    AgregarBoton(acciones, 1, "btn btn-falcon-default btn-sm mr-2", EditCotizacion, "fas fa-check fs--2 mr-1", "Editar");
                }
                else
                {
                    AgregarBoton(acciones, 2, "btn btn-falcon-default btn-sm mr-2", GuardarCotizacion, "fas fa-check fs--2 mr-1", "Guardar");
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<CardAcciones>(9);
            builder.AddComponentParameter(10, "Class", "card-footer border-top text-right");
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(acciones =>
            {
                // Each lambda wraps CargarOrden with its preset number: 0, 1 and 2. The value 2 is
                // handled by CargarOrden's default branch.
                AgregarBoton(acciones, 0, "btn btn-info btn-sm mr-2", () => CargarOrden(0), "fas fa-copy fs--2 mr-1", "Alm Ref TRC");
                acciones.AddMarkupContent(1, "\n");
                AgregarBoton(acciones, 2, "btn btn-info btn-sm mr-2", () => CargarOrden(1), "fas fa-copy fs--2 mr-1", "Alm Ref Gomez 1");
                acciones.AddMarkupContent(3, "\n");
                AgregarBoton(acciones, 4, "btn btn-info btn-sm mr-2", () => CargarOrden(2), "fas fa-copy fs--2 mr-1", "Alm Ref Gomez 2");
            }));
            builder.CloseComponent();
        }

        private void RenderCabecera(RenderTreeBuilder builder)
        {
            // Header row: title and Nueva button on the left, folio on the right. The d-none
            // d-sm-block classes hide the folio column on extra-small screens.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            builder.OpenComponent<Texto>(4);
            builder.AddComponentParameter(5, "Typo", Typo.h5);
            builder.AddComponentParameter(6, "Class", "mb-0");
            builder.AddComponentParameter(7, "ChildContent", Contenido("Cotización"));
            builder.CloseComponent();
            builder.AddMarkupContent(8, "<br>\n");
            builder.OpenComponent<Boton>(9);
            builder.AddComponentParameter(10, "Class", "btn btn-falcon-default btn-sm mr-1 mb-1");
            builder.AddComponentParameter(11, "ButtonType", ButtonType.Button);
            // Nueva calls InicializarOrden, which replaces the order held in ProveedorEstado with
            // a blank draft.
            builder.AddComponentParameter(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InicializarOrden));
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(0);
                contenido.AddComponentParameter(1, "Icon", "fas fa-plus mr-1");
                contenido.AddComponentParameter(2, "data-fa-transform", "shrink-3");
                contenido.CloseComponent();
                contenido.AddContent(3, "Nueva\n");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(14, "\n");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "col-auto d-none d-sm-block");
            // A folio of 0 is shown as a notice that the folio is generated automatically. Any
            // nonzero folio appears in a text field bound to the order, and edits are written back
            // into FolioCotizacion.
            if (ProveedorEstado.Orden.FolioCotizacion == 0)
            {
                builder.OpenComponent<Texto>(17);
                builder.AddComponentParameter(18, "Typo", Typo.h6);
                builder.AddComponentParameter(19, "Class", "text-primary");
                builder.AddComponentParameter(20, "ChildContent", Contenido("El Folio se genera Automáticamente"));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<CampoTexto<int>>(21);
                builder.AddComponentParameter(22, "Id", "folio");
                builder.AddComponentParameter(23, "InputType", InputType.Text);
                builder.AddComponentParameter(24, "Label", "Folio");
                builder.AddComponentParameter(25, "Value", ProveedorEstado.Orden.FolioCotizacion);
                builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<int>(this, valor => ProveedorEstado.Orden.FolioCotizacion = valor));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderCamposOrden(RenderTreeBuilder builder)
        {
            // Lays out the order fields in columns. Each one binds a single order property through
            // a Value and ValueChanged pair that writes straight into ProveedorEstado.Orden, so
            // there is no local copy to keep in sync.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            // Cliente
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-3");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group");
            AgregarEtiqueta(builder, 6, "cliente", "Clientes");
            // The client Select2 is rendered only after clients have arrived; until then only the
            // label stands in this column.
            if (ListaClientes.Count() > 0)
            {
                // Choosing a client goes through CargarDireccionesYContactos rather than a plain
                // assignment, so the address and contact lists are refreshed. The expression
                // identifies the bound property to the Select2.
                AgregarSelect2(builder, 7, "simple-cliente", ListaClientes, item => item.Nombre,
                    ProveedorEstado.Orden.Cliente,
                    EventCallback.Factory.Create<Cliente>(this, item => CargarDireccionesYContactos(item)),
                    () => ProveedorEstado.Orden.Cliente);
            }
            builder.CloseElement();
            builder.CloseElement();

            // Fecha de cotización
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col-sm-3");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "form-group");
            AgregarEtiqueta(builder, 12, "fecha-cotizacion", "Fecha de Cotización");
            builder.OpenComponent<InputFecha<DateTime?>>(13);
            builder.AddComponentParameter(14, "Value", ProveedorEstado.Orden.FechaCotizacion);
            builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, valor => ProveedorEstado.Orden.FechaCotizacion = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Fecha de vencimiento
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-sm-3");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "form-group");
            AgregarEtiqueta(builder, 20, "fecha-vencimiento", "Fecha de Vencimiento");
            builder.OpenComponent<InputFecha<DateTime?>>(21);
            builder.AddComponentParameter(22, "Value", ProveedorEstado.Orden.FechaVencimiento);
            builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, valor => ProveedorEstado.Orden.FechaVencimiento = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Días hábiles de entrega
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "col-sm-3");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "form-group");
            AgregarEtiqueta(builder, 28, "fecha-entrega", "Días hábiles de Entrega ");
            builder.OpenComponent<CampoNumero<int>>(29);
            builder.AddComponentParameter(30, "Id", "fecha-entrega");
            builder.AddComponentParameter(31, "Value", ProveedorEstado.Orden.DiasHabilesdeEntrega);
            builder.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<int>(this, valor => ProveedorEstado.Orden.DiasHabilesdeEntrega = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Dirección
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "col-sm-3");
            AgregarEtiqueta(builder, 35, "direcciones", "Direcciones");
            // The address, contact and buyer selects appear as soon as clients exist. Their option
            // lists stay empty until a client has been chosen.
            if (ListaClientes.Count() > 0)
            {
                // Addresses are labelled by Calle alone, and the chosen one goes straight into
                // Orden.Direccion.
                AgregarSelect2(builder, 36, "simple-direccion", ListaDirecciones, item => item.Calle,
                    ProveedorEstado.Orden.Direccion,
                    EventCallback.Factory.Create<Direccion>(this, valor => ProveedorEstado.Orden.Direccion = valor),
                    () => ProveedorEstado.Orden.Direccion);
            }
            builder.CloseElement();

            // Contacto
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "col-sm-3");
            AgregarEtiqueta(builder, 39, "contactos", "Contacto");
            if (ListaClientes.Count() > 0)
            {
                AgregarSelect2(builder, 40, "simple-contacto", ListaContactos, item => item.Nombre + " " + item.Ap_Paterno,
                    ProveedorEstado.Orden.Contacto,
                    EventCallback.Factory.Create<Contacto>(this, valor => ProveedorEstado.Orden.Contacto = valor),
                    () => ProveedorEstado.Orden.Contacto);
            }
            builder.CloseElement();

            // Comprador
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "col-sm-3");
            AgregarEtiqueta(builder, 43, "comprador", "Comprador");
            if (ListaClientes.Count() > 0)
            {
                AgregarSelect2(builder, 44, "simple-comprador", ListaComprador, item => item.Nombre + " " + item.Ap_Paterno,
                    ProveedorEstado.Orden.Comprador,
                    EventCallback.Factory.Create<Contacto>(this, valor => ProveedorEstado.Orden.Comprador = valor),
                    () => ProveedorEstado.Orden.Comprador);
            }
            builder.CloseElement();

            // Método de pago
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "col-sm-3");
            // This label is plain markup instead of AgregarEtiqueta. The select below depends on
            // ListaMetododePago having items, not on the client list.
            builder.AddMarkupContent(47, "<label for=\"metodo-pago\">Método de Pago</label>");
            if (ListaMetododePago.Count() > 0)
            {
                // Payment methods are listed by their ClaveMetodoPago code.
                AgregarSelect2(builder, 48, "simple-metodopago", ListaMetododePago, item => item.ClaveMetodoPago,
                    ProveedorEstado.Orden.MetododePago,
                    EventCallback.Factory.Create<MetododePago>(this, valor => ProveedorEstado.Orden.MetododePago = valor),
                    () => ProveedorEstado.Orden.MetododePago);
            }
            builder.CloseElement();

            // Comentarios
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "col-sm-3");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "form-group");
            AgregarEtiqueta(builder, 53, "comentarios", "Comentarios");
            builder.OpenComponent<CampoTextoDosLineas>(54);
            builder.AddComponentParameter(55, "Id", "comentarios");
            builder.AddComponentParameter(56, "Value", ProveedorEstado.Orden.Comentario);
            builder.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => ProveedorEstado.Orden.Comentario = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderTablaArticulos(RenderTreeBuilder builder)
        {
            // Money is formatted with en-US whatever the browser's culture is. For example, 1234.5
            // formats with "C" as $1,234.50.
            var cultura = new CultureInfo("en-US");

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "table-responsive quote-products-table");
            builder.OpenElement(2, "table");
            builder.AddAttribute(3, "class", "table table-hover table-striped text-center");
            // Header markup for eight columns. Every line row, the entry row, and the footer
            // totals in AgregarFilaTotal follow this column order.
            builder.AddMarkupContent(4,
                "<thead class=\"thead-dark\"><tr><th scope=\"col\">#</th>\n" +
                "<th scope=\"col\">Número Interno</th>\n" +
                "<th scope=\"col\">Producto</th>\n" +
                "<th scope=\"col\">Precio Unitario</th>\n" +
                "<th scope=\"col\">Cantidad</th>\n" +
                "<th scope=\"col\">Total</th>\n" +
                "<th scope=\"col\">Inv.</th>\n" +
                "<th></th></tr></thead>\n");

            builder.OpenElement(5, "tbody");
            // Pairing each line with its index feeds the # column, which shows it one-based.
            foreach (var item in ProveedorEstado.Orden.Carrito.Articulos.Select((value, i) => new { i, value }))
            {
                // Every row reuses outer sequence 6 inside the loop. AgregarFilaArticulo opens a
                // region, so its inner numbering restarts for each row.
                AgregarFilaArticulo(builder, 6, item.value, item.i, cultura);
            }
            AgregarFilaNuevoArticulo(builder, 7, cultura);
            builder.CloseElement();

            builder.OpenElement(8, "tfoot");
            AgregarFilaTotal(builder, 9, "Sub-Total:", ProveedorEstado.Orden.Carrito.Subtotal.ToString("C", cultura));
            AgregarFilaTotal(builder, 10, "Impuestos:", ProveedorEstado.Orden.Carrito.Impuestos.ToString("C", cultura));
            AgregarFilaTotal(builder, 11, "Total:", ProveedorEstado.Orden.Carrito.Total.ToString("C", cultura));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one editable line. The row gets table-danger when it is sold below cost;
        /// otherwise the class value is null, and Blazor then leaves the attribute out.
        /// </summary>
        private void AgregarFilaArticulo(RenderTreeBuilder builder, int secuencia, ArticuloCarrito articulo, int indice, CultureInfo cultura)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "tr");
            builder.AddAttribute(1, "class", EsVentaBajoCosto(articulo) ? "table-danger" : null);

            builder.OpenElement(2, "th");
            builder.AddAttribute(3, "scope", "row");
            builder.AddContent(4, indice + 1);
            builder.CloseElement();

            builder.OpenElement(5, "td");
            builder.AddContent(6, articulo.Producto.CodigoSKU);
            builder.CloseElement();

            builder.OpenElement(7, "td");
            builder.AddContent(8, articulo.Producto.Nombre);
            // The sin IVA badge needs both conditions: no tax snapshot on the line and a line
            // Impuestos of zero or less.
            if ((articulo.ListaImpuestos == null || articulo.ListaImpuestos.Count == 0) && articulo.Impuestos <= 0)
            {
                builder.AddMarkupContent(9, "<span class=\"badge badge-soft-secondary ml-1\" title=\"Este producto no tiene impuestos configurados: se cotiza sin IVA\">sin IVA</span>");
            }
            builder.CloseElement();

            // Precio unitario editable
            builder.OpenElement(10, "td");
            builder.AddAttribute(11, "style", "width:150px");
            builder.OpenComponent<CampoNumero<decimal>>(12);
            builder.AddComponentParameter(13, "Min", 0m);
            builder.AddComponentParameter(14, "Value", articulo.PrecioSinImpuestos);
            // The new base price is written first and the line recalculated afterwards, so
            // RecalcularLinea sees the edited value. Min 0 limits the input, and RecalcularLinea
            // clamps negatives as well.
            builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor =>
            {
                articulo.PrecioSinImpuestos = valor;
                RecalcularLinea(articulo);
            }));
            builder.CloseComponent();
            if (EsVentaBajoCosto(articulo))
            {
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "badge badge-danger mt-1 d-inline-block");
                // The $ signs inside the interpolated title are literal characters, each followed
                // by an N2 number in en-US. A 9.5 price against a cost of 10 reads El precio
                // ($9.50) es menor al costo ($10.00).
                builder.AddAttribute(18, "title", $"El precio (${articulo.PrecioSinImpuestos.ToString("N2", cultura)}) es menor al costo (${articulo.Producto.Costo.ToString("N2", cultura)})");
                builder.OpenComponent<Icono>(19);
                builder.AddComponentParameter(20, "Icon", "fas fa-exclamation-triangle mr-1");
                builder.CloseComponent();
                builder.AddContent(21, "Bajo costo\n");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Cantidad editable
            builder.OpenElement(22, "td");
            builder.OpenComponent<CampoNumero<int>>(23);
            builder.AddComponentParameter(24, "Min", 0);
            builder.AddComponentParameter(25, "Value", articulo.Cantidad);
            // Same pattern as the price: store the quantity, then recalculate the tax amounts and
            // tax-included price for the new quantity.
            builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<int>(this, valor =>
            {
                articulo.Cantidad = valor;
                RecalcularLinea(articulo);
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(27, "td");
            builder.AddAttribute(28, "class", "white-space-nowrap");
            // The line total comes from ArticuloCarrito.Total and is formatted as en-US currency.
            builder.AddContent(29, articulo.Total.ToString("C", cultura));
            builder.CloseElement();

            // Inventario de la línea
            builder.OpenElement(30, "td");
            builder.AddAttribute(31, "class", "fs--2");
            // Services carry no inventory, so they get a dash and no picker button. A null
            // Producto counts as not a service here and falls through to the inventory cell.
            if (articulo.Producto?.Es_Servicio ?? false)
            {
                builder.AddMarkupContent(32, "<span class=\"text-500\">—</span>");
            }
            else
            {
                if (articulo.ContenedorId.HasValue)
                {
                    builder.OpenElement(33, "span");
                    builder.AddAttribute(34, "class", "badge badge-soft-info mr-1");
                    builder.AddContent(35, NombreContenedorPorId(articulo.ContenedorId.Value));
                    builder.CloseElement();
                }
                if (articulo.LoteSerialId.HasValue)
                {
                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", "badge badge-soft-secondary mr-1");
                    builder.AddContent(38, CodigoLotePorId(articulo.LoteSerialId.Value));
                    builder.CloseElement();
                }
                // Sin lote is shown whenever no lot is assigned and the product is tracked, and
                // also when Producto is null.
                if ((articulo.Producto == null || articulo.Producto.TrackingMode != TipoTracking.None) && !articulo.LoteSerialId.HasValue)
                {
                    builder.AddMarkupContent(39, "<span class=\"badge badge-soft-warning mr-1\">Sin lote</span>");
                }
                builder.OpenComponent<Boton>(40);
                builder.AddComponentParameter(41, "Class", "btn btn-falcon-default btn-sm py-0 px-1");
                builder.AddComponentParameter(42, "ButtonType", ButtonType.Button);
                // The lambda captures this row's articulo, so the picker opens for the line whose
                // pencil was clicked.
                builder.AddComponentParameter(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirPickerInventario(articulo)));
                builder.AddComponentParameter(44, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenComponent<Icono>(0);
                    contenido.AddComponentParameter(1, "Icon", "fas fa-pencil-alt");
                    contenido.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Eliminar
            builder.OpenElement(45, "td");
            builder.OpenComponent<Boton>(46);
            builder.AddComponentParameter(47, "Class", "btn btn-danger btn-sm mr-1 mb-1");
            // RemoveItem receives this row's own object and removes it by reference.
            builder.AddComponentParameter(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveItem(articulo)));
            builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(0);
                contenido.AddComponentParameter(1, "Icon", "fas fa-trash");
                contenido.AddComponentParameter(2, "data-fa-transform", "shrink-3 down-2");
                contenido.CloseComponent();
                contenido.AddMarkupContent(3, "\n");
                contenido.OpenComponent<Texto>(4);
                contenido.AddComponentParameter(5, "Typo", Typo.normal);
                contenido.AddComponentParameter(6, "Class", "d-none d-sm-inline-block ml-1");
                contenido.AddComponentParameter(7, "ChildContent", Contenido("Eliminar"));
                contenido.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders the entry row below the lines. Its cells switch on ProductoSeleccionado: with
        /// nothing chosen it shows dashes and the autocomplete; with a product chosen it shows the
        /// SKU, the name with a × to clear, and the price cell. Quantity and Añadir are always
        /// there, and the Total and Inv. cells stay blank.
        /// </summary>
        private void AgregarFilaNuevoArticulo(RenderTreeBuilder builder, int secuencia, CultureInfo cultura)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "tr");
            builder.AddMarkupContent(1, "<td></td>");

            if (ProductoSeleccionado == null)
            {
                builder.AddMarkupContent(2, "<td>-</td>");
            }
            else
            {
                builder.OpenElement(3, "td");
                builder.AddContent(4, ProductoSeleccionado.CodigoSKU);
                builder.CloseElement();
            }

            // Búsqueda de producto
            builder.OpenElement(5, "td");
            if (ProductoSeleccionado == null)
            {
                builder.OpenComponent<AutoCompletarTemplate<Producto>>(6);
                // Search begins after 2 characters, with a Debounce of 250, and shows up to 8
                // suggestions. That matches the limit BuscarProductos sends to the API.
                builder.AddComponentParameter(7, "SearchMethod", new Func<string, Task<IEnumerable<Producto>>>(BuscarProductos));
                builder.AddComponentParameter(8, "MinimumLength", 2);
                builder.AddComponentParameter(9, "Debounce", 250);
                builder.AddComponentParameter(10, "MaximumSuggestions", 8);
                builder.AddComponentParameter(11, "ShowDropDownOnFocus", true);
                builder.AddComponentParameter(12, "Placeholder", "Buscar por nombre, SKU o código...");
                builder.AddComponentParameter(13, "Value", ProductoSeleccionado);
                // A pick is written straight into ProductoSeleccionado, and the next render
                // replaces the autocomplete with the product label.
                builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<Producto>(this, valor => ProductoSeleccionado = valor));
                builder.AddComponentParameter(15, "SelectedTemplate", (RenderFragment<Producto>)(producto => contenido =>
                {
                    contenido.AddContent(0, producto.Nombre);
                }));
                builder.AddComponentParameter(16, "ResultTemplate", (RenderFragment<Producto>)(producto => contenido =>
                {
                    contenido.OpenComponent<ProductoResultadoBusqueda>(0);
                    contenido.AddComponentParameter(1, "Producto", producto);
                    contenido.CloseComponent();
                }));
                builder.AddComponentParameter(17, "NotFoundTemplate", (RenderFragment)(contenido =>
                {
                    contenido.AddMarkupContent(0, "<span class=\"fas fa-search mr-2 text-400\"></span>\nNo encontramos productos. Prueba con otro nombre, SKU o código.\n");
                }));
                builder.AddComponentParameter(18, "FooterTemplate", (RenderFragment)(contenido =>
                {
                    contenido.AddMarkupContent(0, "\nResultados ordenados por coincidencia y unidades vendidas.\n");
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(19, "label");
                builder.AddAttribute(20, "class", "form-control form-control-sm");
                builder.AddContent(21, ProductoSeleccionado.NombreCortado);
                builder.AddMarkupContent(22, "\n");
                builder.OpenElement(23, "span");
                // Clicking × runs LimpiarInputProducto, which brings the autocomplete back in
                // place of the label.
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LimpiarInputProducto));
                builder.AddAttribute(25, "class", "close");
                builder.AddAttribute(26, "style", "cursor: pointer");
                builder.AddContent(27, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Precio
            if (ProductoSeleccionado == null)
            {
                builder.AddMarkupContent(28, "<td>-</td>");
            }
            else if (ProductoSeleccionado.ListaPrecios != null && ProductoSeleccionado.ListaPrecios.Count > 0)
            {
                builder.OpenElement(29, "td");
                builder.OpenElement(30, "select");
                builder.AddAttribute(31, "class", "form-control form-control-sm");
                builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPrecioSeleccionadoChanged));
                builder.OpenElement(33, "option");
                builder.AddAttribute(34, "value");
                builder.AddContent(35, "-- Precio base: ");
                builder.AddContent(36, ProductoSeleccionado.Precio_de_Venta_SinImpuesto.ToString("C", cultura));
                builder.AddContent(37, " --");
                builder.CloseElement();
                foreach (var precio in ProductoSeleccionado.ListaPrecios)
                {
                    builder.OpenElement(38, "option");
                    // Option values are PrecioProductoId Guids, which OnPrecioSeleccionadoChanged
                    // parses back to find the chosen price.
                    builder.AddAttribute(39, "value", precio.PrecioProductoId);
                    builder.AddContent(40, precio.Nombre);
                    builder.AddMarkupContent(41, " — ");
                    builder.AddContent(42, precio.PrecioSinImpuestos.ToString("C", cultura));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(43, "td");
                builder.AddContent(44, ProductoSeleccionado.Precio_de_Venta_SinImpuesto.ToString("C", cultura));
                builder.CloseElement();
            }

            // Cantidad
            builder.OpenElement(45, "td");
            // Quantity is free text here; it is parsed only when Añadir is pressed.
            builder.OpenComponent<CampoTexto<string>>(46);
            builder.AddComponentParameter(47, "Value", Quantity);
            builder.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Quantity = valor));
            builder.CloseComponent();
            builder.CloseElement();

            // Two empty cells keep the row aligned under the Total and Inv. columns.
            builder.AddMarkupContent(49, "\n<td></td>\n<td></td>\n");

            // Añadir
            builder.OpenElement(50, "td");
            builder.OpenComponent<Boton>(51);
            builder.AddComponentParameter(52, "Class", "btn btn-info btn-sm mr-1 mb-1");
            // AddToCart returns early when no product is chosen, so this button does nothing on an
            // empty row.
            builder.AddComponentParameter(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddToCart));
            builder.AddComponentParameter(54, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(0);
                contenido.AddComponentParameter(1, "Icon", "fas fa-plus");
                contenido.AddComponentParameter(2, "data-fa-transform", "shrink-3 down-2");
                contenido.CloseComponent();
                contenido.AddMarkupContent(3, "\n");
                contenido.OpenComponent<Texto>(4);
                contenido.AddComponentParameter(5, "Typo", Typo.normal);
                contenido.AddComponentParameter(6, "Class", "d-none d-sm-inline-block ml-1");
                contenido.AddComponentParameter(7, "ChildContent", Contenido("Añadir"));
                contenido.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// One footer row: the label spans seven columns, aligned right, and the amount spans two.
        /// Each row is wrapped in its own region, so the three calls can share inner numbers.
        /// </summary>
        private static void AgregarFilaTotal(RenderTreeBuilder builder, int secuencia, string etiqueta, string importe)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "tr");
            builder.OpenElement(1, "td");
            builder.AddAttribute(2, "colspan", "7");
            builder.AddAttribute(3, "align", "right");
            builder.AddContent(4, etiqueta);
            builder.CloseElement();
            builder.OpenElement(5, "td");
            builder.AddAttribute(6, "colspan", "2");
            builder.AddContent(7, importe);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Modal body: a summary line, the container select, a lot section for tracked products,
        /// and the Cancelar and Aplicar buttons. It reads PickerArticulo directly; BuildRenderTree
        /// renders this method only while PickerArticulo is set.
        /// </summary>
        private void RenderPickerInventario(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-12");
            builder.OpenComponent<Texto>(4);
            builder.AddComponentParameter(5, "Typo", Typo.normal);
            builder.AddComponentParameter(6, "Class", "text-500 fs--2");
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderResumenPicker);
            builder.CloseComponent();
            builder.CloseElement();

            // Contenedor
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col-sm-12 mt-2");
            AgregarEtiqueta(builder, 10, "picker-contenedor", "Contenedor");
            builder.OpenElement(11, "select");
            builder.AddAttribute(12, "id", "picker-contenedor");
            builder.AddAttribute(13, "class", "form-control form-control-sm");
            // Binding value to the picked Id, or to an empty string, preselects the matching
            // option, so the line's current container shows as chosen when the modal opens.
            builder.AddAttribute(14, "value", PickerContenedorId?.ToString() ?? "");
            builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPickerContenedorChanged));
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value");
            builder.AddContent(18, "— Sin contenedor —");
            builder.CloseElement();
            foreach (var contenedor in PickerContenedores)
            {
                builder.OpenElement(19, "option");
                builder.AddAttribute(20, "value", contenedor.ContenedorId);
                builder.AddContent(21, string.IsNullOrWhiteSpace(contenedor.Almacen?.Nombre)
                    ? contenedor.Nombre
                    : contenedor.Almacen.Nombre + " / " + contenedor.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Lote / serie, sólo para productos con seguimiento
            if (PickerArticulo.Producto == null || PickerArticulo.Producto.TrackingMode != TipoTracking.None)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "col-sm-12 mt-2");
                AgregarEtiqueta(builder, 24, "picker-lote", "Lote / serie");
                // Three states: no container chosen yet, a container with no available lots, or a
                // select listing the lots CargarLotesPicker returned.
                if (!PickerContenedorId.HasValue)
                {
                    builder.AddMarkupContent(25, "<small class=\"text-500 fs--2 d-block\">Selecciona primero el contenedor.</small>");
                }
                else if (PickerLotes.Count == 0)
                {
                    builder.AddMarkupContent(26, "<small class=\"text-danger fs--2 d-block\">Sin lotes disponibles en ese contenedor.</small>");
                }
                else
                {
                    builder.OpenElement(27, "select");
                    builder.AddAttribute(28, "id", "picker-lote");
                    builder.AddAttribute(29, "class", "form-control form-control-sm");
                    // Two-way binding written out by hand. The value is formatted from
                    // PickerLoteId, and onchange parses the chosen option's value back to a Guid?,
                    // with an empty value giving null. SetUpdatesAttributeName tells the renderer
                    // the browser updates value itself, so the user's pick is not overwritten.
                    builder.AddAttribute(30, "value", BindConverter.FormatValue<Guid?>(PickerLoteId));
                    builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, valor => PickerLoteId = valor, PickerLoteId));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(32, "option");
                    builder.AddAttribute(33, "value");
                    builder.AddContent(34, "— Sin asignar —");
                    builder.CloseElement();
                    foreach (var lote in PickerLotes)
                    {
                        builder.OpenElement(35, "option");
                        builder.AddAttribute(36, "value", lote.LoteSerialId);
                        builder.AddContent(37, lote.Codigo);
                        builder.AddContent(38, " (disp: ");
                        // Available quantity uses N2 in the current culture, unlike the en-US
                        // money formatting. The expiry date, when present, follows in
                        // day/month/year order.
                        builder.AddContent(39, lote.Disponible.ToString("N2"));
                        builder.AddContent(40, ")");
                        builder.AddContent(41, lote.FechaCaducidad.HasValue ? $" · cad. {lote.FechaCaducidad.Value:dd/MM/yyyy}" : "");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.AddMarkupContent(42, "\n");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "text-right mt-3");
            builder.OpenComponent<Boton>(45);
            builder.AddComponentParameter(46, "Class", "btn btn-falcon-default btn-sm mr-2");
            builder.AddComponentParameter(47, "ButtonType", ButtonType.Button);
            // Cancelar calls ResetPickerInventario directly, just like closing the modal. Only
            // Aplicar copies the choice onto the line.
            builder.AddComponentParameter(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetPickerInventario));
            builder.AddComponentParameter(49, "ChildContent", Contenido("Cancelar"));
            builder.CloseComponent();
            builder.AddMarkupContent(50, "\n");
            builder.OpenComponent<Boton>(51);
            builder.AddComponentParameter(52, "Class", "btn btn-primary btn-sm");
            builder.AddComponentParameter(53, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AplicarPickerInventario));
            builder.AddComponentParameter(55, "ChildContent", Contenido("Aplicar"));
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void RenderResumenPicker(RenderTreeBuilder builder)
        {
            // Summary for the modal: product name, line quantity, and the tracking mode's enum
            // name, or a dash when the line has no product.
            builder.AddMarkupContent(0, "\nProducto: ");
            builder.OpenElement(1, "b");
            builder.AddContent(2, PickerArticulo.Producto?.Nombre);
            builder.CloseElement();
            builder.AddMarkupContent(3, " · Cantidad: ");
            builder.OpenElement(4, "b");
            builder.AddContent(5, PickerArticulo.Cantidad);
            builder.CloseElement();
            builder.AddMarkupContent(6, " · Seguimiento: ");
            builder.OpenElement(7, "b");
            builder.AddContent(8, PickerArticulo.Producto?.TrackingMode.ToString() ?? "—");
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps plain text as a RenderFragment for ChildContent parameters. AddContent writes it
        /// as encoded text, never as markup.
        /// </summary>
        private static RenderFragment Contenido(string texto) => contenido => contenido.AddContent(0, texto);

        /// <summary>
        /// Label helper. The region lets each caller pass any sequence number while the inner
        /// frames keep fixed numbers.
        /// </summary>
        private static void AgregarEtiqueta(RenderTreeBuilder builder, int secuencia, string para, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<InputLabel>(0);
            builder.AddComponentParameter(1, "for", para);
            builder.AddComponentParameter(2, "ChildContent", Contenido(texto));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Button helper shared by the footers: icon first, then text. Wrapping the async action in
        /// an EventCallback tied to this component makes Blazor re-render once the action's task
        /// completes.
        /// </summary>
        private void AgregarBoton(RenderTreeBuilder builder, int secuencia, string clase, Func<Task> accion, string icono, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Boton>(0);
            builder.AddComponentParameter(1, "Class", clase);
            builder.AddComponentParameter(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, accion));
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(0);
                contenido.AddComponentParameter(1, "Icon", icono);
                contenido.CloseComponent();
                contenido.AddContent(2, texto);
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Wraps the library's Select2&lt;TItem&gt; with a fixed Seleccionar placeholder. Data
        /// supplies the options, TextExpression the label of each one, and Value, ValueChanged and
        /// ValueExpression form the usual binding trio. The where clause limits TItem to reference
        /// types.
        /// </summary>
        private static void AgregarSelect2<TItem>(RenderTreeBuilder builder, int secuencia, string id, List<TItem> datos,
            Func<TItem, string> texto, TItem valor, EventCallback<TItem> alCambiar, Expression<Func<TItem>> expresion)
            where TItem : class
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Select2<TItem>>(0);
            builder.AddComponentParameter(1, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(2, "Id", id);
            builder.AddComponentParameter(3, "Data", datos);
            builder.AddComponentParameter(4, "TextExpression", texto);
            builder.AddComponentParameter(5, "Value", valor);
            builder.AddComponentParameter(6, "ValueChanged", alCambiar);
            builder.AddComponentParameter(7, "ValueExpression", expresion);
            builder.CloseComponent();
            builder.CloseRegion();
        }

    }
}
