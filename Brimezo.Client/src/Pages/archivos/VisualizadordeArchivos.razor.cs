/*
 * Loads the tenant's files one page at a time from api/Archivos into listaArchivos, paginaActual
 * and paginasTotales, which the page's table and paginator read, while HayImagen switches between
 * the spinner and the card. Changing page, deleting a file and closing the upload dialog all
 * reload through ObtenerImagenesInquilino, and searching replaces the same list with page 1 of the
 * matches. VerPantalla sets one viewer flag and the file id and type that build the viewer URLs,
 * and CerrarPantalla clears every flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Brimezo.Shared.Models;
using Brimezo.Shared.DTOs;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using static Brimezo.Client.Helpers.IJSRuntimeExtensionMethods;

namespace Brimezo.Client.Pages.archivos;

    [Authorize(Roles = "admin")]
    [Route("/indice-archivos")]
    public partial class VisualizadordeArchivos
    {        
        [Inject] private IModalService modal { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensaje { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// IdArchivo and TipoArchivo are set only by VerPantalla and are read when the markup
        /// builds the iframe and image source URLs.
        /// </summary>
        private Guid IdArchivo;
        private string TipoArchivo;
        /// <summary>
        /// The page shows the spinner while this is false, so a failed reload hides a table that
        /// was already shown.
        /// </summary>
        private bool HayImagen;
        private int paginaActual;
        private int paginasTotales;
        private string TextoBusqueda;
        private List<ArchivoMongoDTO> listaArchivos = new List<ArchivoMongoDTO>();
        private bool Procesando = true;

        public bool VerImg { get; set; }
        public bool VerPdf { get; set; }
        public bool VerXml { get; set; }

        private async Task paginaSeleccionada(int pagina)
        {
            // The page is stored first, then overwritten by the page number the server returns.
            paginaActual = pagina;
            await ObtenerImagenesInquilino(pagina);
        }

        protected async override Task OnInitializedAsync()
        {
            await ObtenerImagenesInquilino();
        }

        private async Task ObtenerImagenesInquilino(int pagina = 1)
        {
            var httpResponse = await repositorio.Get<PaginadorGenerico<ArchivoMongoDTO>>($"api/Archivos?pagina={pagina}");

            if (httpResponse.Error)
            {
                HayImagen = false;
                // A 404 means there are no files, so the spinner stays and no error is shown; any
                // other error shows the response body.
                if (httpResponse.HttpResponseMessage.StatusCode != HttpStatusCode.NotFound) 
                {
                    var mensajeError = await httpResponse.GetBody();
                    await mostrarMensaje.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                HayImagen = true;

                var listadoArchivos = httpResponse.Response.Resultado;

                paginaActual = httpResponse.Response.PaginaActual;

                paginasTotales = httpResponse.Response.TotalPaginas;

                listaArchivos = listadoArchivos.ToList();
                Procesando = false;
                // A render is requested explicitly so the table refreshes even when the reload
                // comes from the upload dialog's close event rather than from a UI handler.
                StateHasChanged();
            }
        }

        public async Task Descargar(ArchivoMongoDTO archivo)
        {
            var httpResponse = await repositorio.Get<ArchivoMongo>($"api/Imagenes/DercargarArchivoMongo/{archivo.ArchivoId}");
            // The bytes are sent to the saveAsFile script function as a base64 string, together
            // with the stored file name.
            await JS.InvokeAsync<object>("saveAsFile", archivo.NombreArchivo, Convert.ToBase64String(httpResponse.Response.ArchivoEnBytes));
        }

        public async Task EliminarArchivo(ArchivoMongoDTO archivo)
        {
            var confirm = await JS.Confirm("Confirmar", "¿Desea borrar este archivo: " + archivo.NombreArchivo + "?", TipoMensajeSweetAlert.question);
            // If the dialog is declined, nothing is deleted or reloaded.
            if (confirm)
            {
                var borrar = await repositorio.Delete($"api/Archivos/{archivo.ArchivoId}");
                if (borrar.Error)
                {
                    var mensajeError = await borrar.GetBody();
                    await mostrarMensaje.MostrarMensajeError(mensajeError);
                    return;
                }
                else
                {
                    // After a delete the list goes back to page 1 without the search text.
                    await ObtenerImagenesInquilino();
                }
            }
        }

        //Las ventanas modales
        public async Task VerPantalla(Guid id, string ext)
        {
            TipoArchivo = ext;
            // The extension is compared case-sensitively, so for "nota.PDF" the value is "PDF" and
            // no viewer opens; other types also open none.
            if (TipoArchivo == "xml") { VerXml = true; }
            if (TipoArchivo == "pdf") { VerPdf = true; }
            if (TipoArchivo == "jpg" || TipoArchivo == "jpeg" || TipoArchivo == "png") { VerImg = true; }
            IdArchivo = id;
        }

        public async Task CerrarPantalla()
        {            
            VerXml = false;
            VerPdf = false;
            VerImg = false;            
        }

        //Esto es para cuando le pica en subir archivo y abre la ventana modal, cuando se cierra cierra actualiza la lista de archivos
        private void SubirArchivo()
        {
            modal.Show<BrimezoBlazor.Componentes.SubirArchivo.SubirArchivoDragDrop>("Subir Archivo");
            // ModalClosed removes itself from OnClose, so each upload dialog causes exactly one
            // reload.
            modal.OnClose += ModalClosed;
        }

        /// <summary>
        /// async void is used because OnClose takes a method that returns nothing.
        /// </summary>
        private async void ModalClosed(ModalResult modalResult)
        {
            modal.OnClose -= ModalClosed;
            await ObtenerImagenesInquilino();
            StateHasChanged();
        }

        //La barra de busqueda
        private async Task Buscar()
        {
            // TextoBusqueda stays null until the first keystroke; an empty string is still sent as
            // a search.
            if (TextoBusqueda is not null)
            {
                // Escaping keeps characters such as spaces or & in the search text from breaking
                // the query string.
                var httpResponse = await repositorio.Get<PaginadorGenerico<ArchivoMongoDTO>>("api/Archivos?buscar=" + Uri.EscapeDataString(TextoBusqueda) + "&pagina=1");

                if (httpResponse.Error)
                {
                    var mensajeError = await httpResponse.GetBody();
                    await mostrarMensaje.MostrarMensajeError(mensajeError);
                    return;
                }

                var listadoArchivos = httpResponse.Response.Resultado;

                paginaActual = httpResponse.Response.PaginaActual;

                paginasTotales = httpResponse.Response.TotalPaginas;
                listaArchivos = listadoArchivos.ToList();
            }
        }

        private async Task ActualizarBusqueda(ChangeEventArgs eventArgs)
        {
            // This only stores the text; the search runs when the form is submitted or the button
            // is pressed.
            TextoBusqueda = eventArgs.Value?.ToString();
        }
    }
