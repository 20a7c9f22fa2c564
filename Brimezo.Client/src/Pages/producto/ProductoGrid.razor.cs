/*
 * Lists products with filters kept in the page address. On start it loads the categories, copies
 * any query parameters from the current address into the filter fields, and fetches the matching
 * products from the filter endpoint. Filtering, pressing Enter in the name box, paging and
 * clearing all go through CargarNuevosProductos. That method rebuilds the query string from the
 * fields, rewrites the address without a reload, and fetches again. The total page count comes
 * from a response header and drives the paginator.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;

namespace Brimezo.Client.Pages.producto
{
    [Route("/producto-grid")]
    public partial class ProductoGrid
    {
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }
        [Inject] private IJSRuntime js { get; set; }

        private List<Producto> Productos;
        private string nombre="";
        private string categoriaseleccionada="";
        private List<Categoria> categorias = new List<Categoria>();
        private bool productosNuevos;
        private bool activo;
        private bool productosMasSolicitados;
        /// <summary>
        /// Holds every parameter last read from the address. GenerarQueryString overwrites only the
        /// known keys, so any other parameters in the address are carried into later requests.
        /// </summary>
        private Dictionary<string, string> queryStringsDict = new Dictionary<string, string>(); 
        private int paginaActual=1;
        private int paginasTotales = 0;
        protected override async Task OnInitializedAsync()
        {
            await ObtenerCategorias();
            var queryUri = navigationManager.Uri;
            var nuevoDiccionario = navigationManager.ObtenerQueryStrings(queryUri);
            // When the helper returns null, the first search sends no parameters at all.
            if (nuevoDiccionario == null)
            {
                await RealizarBusqueda(string.Empty);
            } else
            {
                queryStringsDict = nuevoDiccionario;
                LlenarCampos();
                // Takes the text after the first "?" and sends it to the API unchanged.
                var queryString = queryUri.Split(new string[] { "?" }, StringSplitOptions.None)[1];

                await RealizarBusqueda(queryString);
            }
        }


        private async Task PaginaSeleccionada(int pagina)
        {
            // The page change rebuilds the query from the current field values, so filter edits
            // not yet applied are sent too.
            paginaActual = pagina;
            await CargarNuevosProductos();
        }

        private async Task CargarNuevosProductos()
        {
            var queryStrings = GenerarQueryString();

            // The address is updated before the fetch, without a full reload and with a new
            // history entry, so the filters survive a refresh or a shared link.
            navigationManager.NavigateTo($"/producto-grid?{queryStrings}", false , false);
            await RealizarBusqueda(queryStrings);
        }

        private void LlenarCampos()
        {
            if (queryStringsDict.ContainsKey("categoriaid")){
                categoriaseleccionada = queryStringsDict["categoriaid"];
            }
            // Read after "categoriaid", so when both are present "subid" wins. GenerarQueryString
            // always writes both with the same value.
            if (queryStringsDict.ContainsKey("subid"))
            {
                categoriaseleccionada = queryStringsDict["subid"];
            }
            if (queryStringsDict.ContainsKey("nombre"))
            {
                nombre = queryStringsDict["nombre"];
            }
            if (queryStringsDict.ContainsKey("activo"))
            {
                // A value that fails to parse sets the field to false, turning that filter off.
                bool.TryParse(queryStringsDict["activo"], out activo);
            }
            if (queryStringsDict.ContainsKey("proximosproductos"))
            {
                bool.TryParse(queryStringsDict["proximosproductos"], out productosNuevos);
            }
            if (queryStringsDict.ContainsKey("masvotados"))
            {
                bool.TryParse(queryStringsDict["masvotados"], out productosMasSolicitados);
            }
            if (queryStringsDict.ContainsKey("pagina"))
            {
                // A value that fails to parse sets the page to 0. For example, "pagina=abc" gives
                // 0, and 0 is then left out of the next query.
                int.TryParse(queryStringsDict["pagina"], out paginaActual);
            }
        }

        private async Task ObtenerCategorias()
        {
            var httpResponse = await repositorio.Get<List<Categoria>>("api/Categoria");
            categorias = httpResponse.Response;
        }
        private async Task TituloKeyPress(KeyboardEventArgs e)
        {
                        if (e.Key == "Enter")
            {
                paginaActual = 1;
                await CargarNuevosProductos();
            }
        }

        private async Task RealizarBusqueda(string queryStrings)
        {
            var httpResponse = await repositorio.Get<List<Producto>>($"api/Producto/filtrar?{queryStrings}");
            // The "totalPaginas" response header must be present and hold a whole number.
            paginasTotales =int.Parse(httpResponse.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
            Productos = httpResponse.Response;
        }

        private string GenerarQueryString()
        {
            if (queryStringsDict == null)
            {
                queryStringsDict = new Dictionary<string, string>();
            }
            queryStringsDict["categoriaid"] = categoriaseleccionada;
            queryStringsDict["subid"] = categoriaseleccionada;
            queryStringsDict["nombre"] = nombre;
            queryStringsDict["activo"] = activo.ToString();
            queryStringsDict["proximosproductos"] = productosNuevos.ToString();
            queryStringsDict["masvotados"] = productosMasSolicitados.ToString();
            queryStringsDict["pagina"] = paginaActual.ToString();

            // Values that equal "false", "" or "0", ignoring case, are left out. For example,
            // nombre "silla", activo true, category "0" and page 1 produce nombre=silla,
            // activo=True and pagina=1, joined by "&".
            var valoresporDefecto = new List<string> { "false", "", "0" };
            return string.Join("&", queryStringsDict.Where(x => !valoresporDefecto.Contains(x.Value.ToLower()))
                            .Select(x => $"{x.Key}={HttpUtility.UrlEncode(x.Value)}").ToArray());
        }
        private async Task LimpiarOnClick()
        {
            nombre = "";
            // "0" matches the select's prompt option, so the prompt shows again and the category
            // is left out of the query.
            categoriaseleccionada = "0";
            productosNuevos = false;
            activo = false;
            productosMasSolicitados = false;
            paginaActual = 1;
            await CargarNuevosProductos();

        }
    }
}
