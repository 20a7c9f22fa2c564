/*
 * Runs the product form: it loads lookup data, keeps price and tax edits in a separate working
 * object, and copies them back into the product only on a valid submit. Initialization fetches, in
 * order, the SAT divisions, the product taxes, the price-list concepts and the storage containers,
 * then builds PrecioConImpuesto from the product. The guided key filter is a modal with three
 * chained selects (division, group, key), and each selection fetches the next list. Image upload
 * goes through the modal service. Price history is fetched on demand and kept for the life of the
 * component.
 */
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.AutoCompletar;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.SelectorMultiple;
using Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Sat;
using Brimezo.Shared.Impuestos;

namespace Brimezo.Client.Pages.producto
{
    public partial class FormularioProducto
    {
        /// <summary>
        /// The parent's product instance, changed in place by the form; it must be set before
        /// initialization because OnInitialized writes to it directly.
        /// </summary>
        [Parameter]
        public Producto Producto { get; set; } = null!;
        /// <summary>
        /// Invoked only after categories and the working price values have been copied back into
        /// Producto.
        /// </summary>
        [Parameter]
        public EventCallback OnValidSubmit { get; set; }
        /// <summary>
        /// Besides showing the Activo, history and category-removal sections, it decides whether a
        /// product with no taxes starts with IVA preselected (new) or with no taxes at all
        /// (editing).
        /// </summary>
        [Parameter]
        public bool Es_EditarProducto { get; set; }
        /// <summary>
        /// Read once at initialization to seed Seleccionados; later changes to this parameter are
        /// not picked up.
        /// </summary>
        [Parameter]
        public List<Categoria> CategoriaSeleccionados { get; set; } = new();

        [Inject]
        private IJSRuntime JS { get; set; } = null!;
        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject]
        private IModalService modal { get; set; } = null!;
        [Inject]
        private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Category entries edited by SelectorMultiple; each key is a CategoriaId in Guid text
        /// form, which is parsed back on submit.
        /// </summary>
        private List<SelectorMultipleModel> Seleccionados { get; set; } = new();
        public bool VerClaves { get; set; } = false;
        /// <summary>
        /// Null until PrepararPrecioConImpuesto finishes; while it is null the markup shows only a
        /// loading message in place of the price section.
        /// </summary>
        public PrecioConImpuestoDTO? PrecioConImpuesto;
        private List<Concepto> ConceptosListadoPrecios { get; set; } = new();
        /// <summary>
        /// Inputs for the next price-list row; AgregarPrecio resets all three after a row is added.
        /// </summary>
        private Concepto? NuevoPrecioConcepto { get; set; }
        private decimal NuevoPrecioSinImpuesto { get; set; }
        private decimal NuevoPrecioConImpuesto { get; set; }
        private List<Contenedor> ListaContenedores { get; set; } = new();
        /// <summary>
        /// The container instance taken from ListaContenedores, so that the Select2 value matches
        /// an item of its Data; kept in step with Producto.ContenedorDefaultId.
        /// </summary>
        private Contenedor? ContenedorDefaultSeleccionado { get; set; }
        private List<Impuesto> ListaImpuestos { get; set; } = new();

        /// <summary>
        /// The framework does not await this method, so the loads finish after the first render;
        /// the final StateHasChanged is what shows their results.
        /// </summary>
        protected override async void OnInitialized()
        {
            // Overwrites the publication date with today on every open, including when editing.
            Producto.Fecha_publicacion = DateTime.Today;
            Seleccionados = CategoriaSeleccionados.Select(x => new SelectorMultipleModel(x.CategoriaId.ToString(), x.Nombre)).ToList();
            await CargarDivisiones();
            // Must run before PrepararPrecioConImpuesto, which may replace ListaImpuestos for a
            // new product.
            await CargarImpuestos();
            await CargarConceptosListadoPrecios();
            await CargarContenedores();
            // AgregarPrecio and QuitarPrecio work on this list directly, so it has to exist before
            // the user can add a row.
            if (Producto.ListaPrecios == null)
            {
                Producto.ListaPrecios = new List<PrecioProducto>();
            }
            await PrepararPrecioConImpuesto();
            StateHasChanged();
        }

        /// <summary>
        /// On an error or a null body the list stays empty and no default is selected; a stored id
        /// that matches no container also leaves the selection null.
        /// </summary>
        private async Task CargarContenedores()
        {
            var responseHttp = await repositorio.Get<List<Contenedor>>("api/Inventario/contenedores");
            if (!responseHttp.Error && responseHttp.Response != null)
            {
                ListaContenedores = responseHttp.Response;
                if (Producto.ContenedorDefaultId != null)
                {
                    ContenedorDefaultSeleccionado = ListaContenedores.FirstOrDefault(x => x.ContenedorId == Producto.ContenedorDefaultId.Value);
                }
            }
        }

        /// <summary>
        /// Choosing nothing clears both the selection and the product's ContenedorDefaultId.
        /// </summary>
        private void CambiarContenedorDefault(Contenedor? contenedor)
        {
            ContenedorDefaultSeleccionado = contenedor;
            Producto.ContenedorDefaultId = contenedor?.ContenedorId;
        }

        /// <summary>
        /// For example, a container "A1" in warehouse "Central" shows as "Central / A1"; if the
        /// warehouse or its name is missing or blank, just "A1".
        /// </summary>
        private static string ObtenerNombreContenedor(Contenedor? c)
        {
            if (c == null)
            {
                return string.Empty;
            }
            var nombreAlmacen = c.Almacen?.Nombre;
            if (!string.IsNullOrWhiteSpace(nombreAlmacen))
            {
                return $"{nombreAlmacen} / {c.Nombre}";
            }
            return c.Nombre;
        }

        private async Task OnDataAnnonationsValidated()
        {
            // Rebuilt from scratch on every submit; a key that is not a Guid would make Guid.Parse
            // throw, so keys must keep the CategoriaId form set at initialization.
            Producto.CategoriaProducto = Seleccionados.Select(x => new CategoriaProducto { CategoriaId = Guid.Parse(x.Llave) }).ToList();

            // Must run before the callback, otherwise the parent would save the price fields as
            // they were when the form opened.
            GuardarPrecioConImpuesto();

            await OnValidSubmit.InvokeAsync();
        }

        private async Task<IEnumerable<Claveprodserv>> BuscarClaveprodserv(string searchText)
        {
            // The search text goes into the URL path as typed, and Response is returned without
            // checking Error.
            var respuesta = await repositorio.Get<List<Claveprodserv>>($"api/Sat/buscar/{searchText}");
            var items = respuesta.Response;
            return items!;
        }

        private async Task<IEnumerable<Claveunidad>> BuscarClaveunidad(string searchText)
        {
            var respuesta = await repositorio.Get<List<Claveunidad>>($"api/Sat/unidad/{searchText}");
            var itemSelect = respuesta.Response;
            return itemSelect!;
        }

        private List<Claveprodserv> ListaDivisiones { get; set; } = null!;
        private Claveprodserv DivisionSeleccionada { get; set; } = null!;
        private List<Claveprodserv> ListaGrupos { get; set; } = null!;
        private Claveprodserv GrupoSeleccionado { get; set; } = null!;
        private List<Claveprodserv> ListaClaves { get; set; } = null!;
        private Claveprodserv ClaveSeleccionada { get; set; } = null!;

        private async Task CargarDivisiones()
        {
            // Each level (division, group, key) uses Claveprodserv; the selects show only
            // Division, Grupo or Descripcion respectively.
            var respuesta = await repositorio.Get<List<Claveprodserv>>($"api/Sat/claveprodserv");
            ListaDivisiones = respuesta.Response!;
            this.StateHasChanged();
        }

        /// <summary>
        /// Selecting a division fetches its groups by the Division text; the previously chosen
        /// group and key lists are left as they were.
        /// </summary>
        private async Task CargarGrupos(Claveprodserv item)
        {
            this.DivisionSeleccionada = item;
            if (item is null)
            {
                return;
            }
            var respuesta = await repositorio.Get<List<Claveprodserv>>($"api/Sat/claveprodserv/{DivisionSeleccionada.Division}");
            ListaGrupos = respuesta.Response!;
        }

        private async Task CargarClave(Claveprodserv item)
        {
            this.GrupoSeleccionado = item;
            // A cleared group select stores null and skips the request, so ListaClaves keeps the
            // previous group's keys.
            if (item is null)
            {
                return;
            }
            var respuesta = await repositorio.Get<List<Claveprodserv>>($"api/Sat/claveprodserv/grupo/{GrupoSeleccionado.Grupo}");
            ListaClaves = respuesta.Response!;
        }

        /// <summary>
        /// Setting the key makes the markup swap the autocomplete for a label with a clear button;
        /// the modal stays open until closed.
        /// </summary>
        private async Task GuardarClave(Claveprodserv item)
        {
            Producto.ClaveProdServ = item;
        }

        private async Task LimpiarInputSelectClaveProdServ()
        {
            // Null makes the markup show the autocomplete again so a new key can be searched.
            Producto.ClaveProdServ = null!;
        }

        private async Task LimpiarInputSelectClaveUnidad()
        {
            Producto.Claveunidad = null!;
        }

        private async Task FiltroClave()
        {
            VerClaves = true;
        }

        public async Task CloseModalClaves()
        {
            VerClaves = false;
        }

        private void SubirArchivo()
        {
            modal.Show<SubirArchivoDragDrop>("Subir Archivo");
            // Subscribes after showing; ModalClosed removes itself, so each upload opens and
            // closes with exactly one handler attached.
            modal.OnClose += ModalClosed;
        }

        /// <summary>
        /// The modal result is expected to carry the image id as Guid text; a cancel, null data or
        /// text that does not parse leaves Img_Producto unchanged.
        /// </summary>
        private async void ModalClosed(ModalResult modalResult)
        {
            this.modal.OnClose -= ModalClosed;
            if (modalResult.Cancelled ||
                modalResult.Data is null ||
                !Guid.TryParse(modalResult.Data.ToString(), out Guid guid))
            {
                // Called on every close because this handler runs from the modal service rather
                // than from a component event.
                StateHasChanged();
                return;
            }
            Producto.Img_Producto = guid;
            StateHasChanged();
        }

        /// <summary>
        /// Picks the starting tax list: the product's own taxes when it has any; for a new product
        /// without taxes, the tax described exactly "IVA" from a fresh fetch; for an edited product
        /// without taxes, an empty list, so the form warns it will be billed without IVA.
        /// </summary>
        private async Task PrepararPrecioConImpuesto()
        {
            var impuestoproducto = new List<ImpuestoProducto>();
            if (Producto.Impuestos is null || Producto.Impuestos.Count == 0)
            {
                if (!Es_EditarProducto)
                {
                    var responseHttp = await repositorio.Get<List<Impuesto>>("api/Impuesto/Impuestosparaproducto");
                    ListaImpuestos = responseHttp.Response;
                    var impuestoIVA = ListaImpuestos?.Where(x => x.Descripcion == "IVA").FirstOrDefault();
                    if (impuestoIVA is not null)
                    {
                        impuestoproducto.Add(new ImpuestoProducto
                        {
                            Producto = null!,
                            Impuesto = impuestoIVA
                        });
                    }
                }
            }
            else
            {
                impuestoproducto = Producto.Impuestos;
            }

            // Builds the working object from the product's stored price fields and the chosen tax
            // list; all later price edits go to this object, not to Producto.
            PrecioConImpuesto = PrecioConImpuestoDTO.Desde(Producto.Precio_de_Venta, Producto.Precio_de_Venta_SinImpuesto, Producto.Margen_de_Ganancia, Producto.Costo, Producto.Descuento, impuestoproducto);
        }

        private void GuardarPrecioConImpuesto()
        {
            // If initialization never reached this point, the product's price fields are left
            // exactly as loaded.
            if (PrecioConImpuesto is null)
            {
                return;
            }

            Producto.Precio_de_Venta = PrecioConImpuesto.Precio_de_Venta;
            Producto.Precio_de_Venta_SinImpuesto = PrecioConImpuesto.Precio_de_Venta_SinImpuestos;
            Producto.Costo = PrecioConImpuesto.Costo;
            Producto.Margen_de_Ganancia = PrecioConImpuesto.Margen_de_Ganancia;
            Producto.Impuestos = PrecioConImpuesto.Impuestos;
            Producto.Descuento = PrecioConImpuesto.Descuento;
        }

        public async Task CargarImpuestos()
        {
            var response = await repositorio.Get<List<Impuesto>>("api/Impuesto/Impuestosparaproducto");
            ListaImpuestos = response.Response;
        }

        public Impuesto? ImpuestoSeleccionado { get; set; }

        private async Task AgregarImpuestos()
        {
            if (ImpuestoSeleccionado is null)
            {
                await mostrarMensajes.MostrarMensajeError("No has seleccionado un impuesto");
                return;
            }

            // Duplicates are matched by ImpuestoId, so the same tax counts as already added even
            // when it is a different object instance.
            if (PrecioConImpuesto.Impuestos.Where(x => x.Impuesto.ImpuestoId == ImpuestoSeleccionado.ImpuestoId).Count() > 0)
            {
                await mostrarMensajes.MostrarMensajeError($"Ya habías agregado '{ImpuestoSeleccionado.Descripcion}' al producto");
            }
            else
            {
                var impuestoPorProducto = new ImpuestoProducto
                {
                    Producto = null!,
                    Impuesto = ImpuestoSeleccionado
                };
                // Added through the working object rather than its list, and the selected tax
                // stays selected after adding.
                PrecioConImpuesto.AddImpuesto(impuestoPorProducto);
            }
        }

        private async Task QuitarImpuesto(ImpuestoProducto impSeleccionado)
        {
            string mensaje = $"¿Desea remover este impuesto: {impSeleccionado.Impuesto.Descripcion}?";
            // Removal happens only after the user confirms; cancelling leaves the table unchanged.
            bool confirm = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (confirm)
            {
                PrecioConImpuesto.QuitarImpuesto(impSeleccionado);
            }
        }

        private void CalcularPrecioConIva()
        {
            if (PrecioConImpuesto is null)
            {
                return;
            }
            // Computes the tax amounts for a quantity of 1 at the current base price, then sets
            // the with-tax price from that base and those amounts; with an empty tax list the base
            // price is the one passed in.
            var impuestosCongelados = Brimezo.Shared.Impuestos.CalculadoraImpuestos.CongelarDesdeProducto(PrecioConImpuesto.Precio_de_Venta_SinImpuestos, 1, PrecioConImpuesto.Impuestos);
            PrecioConImpuesto.EstablecerPrecioConImpuestos(Brimezo.Shared.Impuestos.CalculadoraImpuestos.PrecioUnitarioConImpuestos(PrecioConImpuesto.Precio_de_Venta_SinImpuestos, impuestosCongelados));
        }

        /// <summary>
        /// Deriva el precio base desde el precio con impuestos
        /// usando CalculadoraImpuestos.PrecioBaseDesdeConImpuestos.
        /// </summary>
        private void DerivarPrecioBaseDesdeConIva()
        {
            if (PrecioConImpuesto is null)
            {
                return;
            }
            // Takes the with-tax price the user typed and works back to the base using the current
            // tax table.
            decimal base_ = Brimezo.Shared.Impuestos.CalculadoraImpuestos.PrecioBaseDesdeConImpuestos(PrecioConImpuesto.Precio_de_Venta, PrecioConImpuesto.Impuestos);
            PrecioConImpuesto.EstablecerPrecioBase(base_);
            // Refrescar también el precio con impuestos (y su desglose) a partir del nuevo base.
            CalcularPrecioConIva();
        }

        private async Task CargarConceptosListadoPrecios()
        {
            var possConceptos = await repositorio.Get<List<Concepto>>($"api/Concepto/ListaMatriz/{TipoDeConcepto.ListadoPrecios}");
            if (possConceptos.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await possConceptos.GetBody());
                return;
            }
            // Only active concepts are offered, ordered by Ordenar and then Valor; a null body
            // yields an empty list, and on an error the server's message is shown and the list
            // stays empty.
            ConceptosListadoPrecios = possConceptos.Response?.Where(x => x.Activo).OrderBy(x => x.Ordenar).ThenBy(x => x.Valor).ToList() ?? new List<Concepto>();
        }

        private async Task AgregarPrecio()
        {
            if (NuevoPrecioConcepto is null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona una lista de precios");
                return;
            }

            // One positive price is enough: without-tax 0 with with-tax 116 is accepted, while 0
            // and 0 is rejected; the two values are stored as typed and neither is derived from
            // the other or from the taxes.
            if (NuevoPrecioSinImpuesto <= 0 && NuevoPrecioConImpuesto <= 0)
            {
                await mostrarMensajes.MostrarMensajeError("Ingresa al menos un precio");
                return;
            }

            // A price list may appear only once per product, compared by concept id; see
            // ObtenerConceptoPrecioId for how the id of an existing row is read.
            bool yaAgregado = Producto.ListaPrecios.Any(x => ObtenerConceptoPrecioId(x) == NuevoPrecioConcepto.ConceptoId);
            if (yaAgregado)
            {
                await mostrarMensajes.MostrarMensajeError($"Ya habías agregado '{ObtenerNombreConceptoPrecio(NuevoPrecioConcepto)}' al producto");
                return;
            }

            // The row id is made here on the client; the name comes from the concept's Valor, or
            // its Descripcion when Valor is blank.
            Producto.ListaPrecios.Add(new PrecioProducto
            {
                PrecioProductoId = Guid.NewGuid(),
                Nombre = ObtenerNombreConceptoPrecio(NuevoPrecioConcepto),
                ConceptoPrecioId = NuevoPrecioConcepto.ConceptoId,
                ConceptoPrecio = NuevoPrecioConcepto,
                PrecioSinImpuestos = NuevoPrecioSinImpuesto,
                PrecioConImpuestos = NuevoPrecioConImpuesto
            });
            NuevoPrecioConcepto = null;
            NuevoPrecioSinImpuesto = 0;
            NuevoPrecioConImpuesto = 0;
        }

        private async Task QuitarPrecio(PrecioProducto precio)
        {
            string mensaje = $"¿Desea remover el precio: {precio.Nombre}?";
            bool confirm = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (confirm)
            {
                Producto.ListaPrecios.Remove(precio);
            }
        }

        private Guid? ObtenerConceptoPrecioId(PrecioProducto precio)
        {
            // Rows loaded with their concept use its id; rows that hold only the foreign key fall
            // back to ConceptoPrecioId.
            return precio.ConceptoPrecio?.ConceptoId ?? precio.ConceptoPrecioId;
        }

        /// <summary>
        /// Tries the row's own concept, then a match among the loaded active concepts, then the
        /// stored Nombre; a row whose concept is now inactive therefore shows its stored name.
        /// </summary>
        private string ObtenerNombrePrecio(PrecioProducto precio)
        {
            Concepto? concepto = precio.ConceptoPrecio;
            if (concepto is null && precio.ConceptoPrecioId is not null)
            {
                concepto = ConceptosListadoPrecios.FirstOrDefault(x => x.ConceptoId == precio.ConceptoPrecioId.Value);
            }
            return concepto is not null ? ObtenerNombreConceptoPrecio(concepto) : precio.Nombre;
        }

        private string ObtenerNombreConceptoPrecio(Concepto concepto)
        {
            // For example, a concept with Valor "Mayoreo" shows "Mayoreo"; with a blank Valor its
            // Descripcion is used instead.
            return string.IsNullOrWhiteSpace(concepto.Valor) ? concepto.Descripcion : concepto.Valor;
        }

        private bool MostrarHistorial { get; set; }
        private bool CargandoHistorial { get; set; }
        /// <summary>
        /// Set only after a successful load, so a failed request is retried on the next click.
        /// </summary>
        private bool HistorialCargado { get; set; }
        private List<HistorialPrecioDTO> HistorialPrecios { get; set; } = null!;

        /// <summary>
        /// Later clicks only show the panel again without another request; an error hides the panel
        /// and shows the server's message, and a null body becomes an empty list, which shows the
        /// no-changes message.
        /// </summary>
        private async Task CargarHistorialPrecios()
        {
            MostrarHistorial = true;
            if (HistorialCargado)
            {
                return;
            }
            CargandoHistorial = true;
            var response = await repositorio.Get<List<HistorialPrecioDTO>>($"api/Producto/historial/{Producto.ProductoId}");
            CargandoHistorial = false;
            if (response.Error)
            {
                MostrarHistorial = false;
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }
            HistorialPrecios = response.Response ?? new List<HistorialPrecioDTO>();
            HistorialCargado = true;
        }
    }
}
