/*
 * The upload dialog shown through IModalService: files dropped on the area or picked with it
 * (XML, PDF or images) are sent one by one to api/Upload, which stores them for the company
 * (an XML is read as a CFDI). Errors are shown per file; when all files are done the modal closes
 * with the id of the last file stored (the callers link it as a photo or attachment, or reload their list),
 * or cancelled when none was stored.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models;

namespace Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo
{
    public class SubirArchivoDragDrop : ComponentBase
    {
        private const long TamanoMaximo = 20 * 1024 * 1024;

        [Inject] private IRepositorio repositorio { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IModalService modal { get; set; }

        private bool subiendo;
        private string avance;

        private async Task Subir(InputFileChangeEventArgs e)
        {
            subiendo = true;
            int subidos = 0;
            Guid ultimo = Guid.Empty;
            var archivos = e.GetMultipleFiles(50);
            foreach (var archivo in archivos)
            {
                avance = $"Subiendo {archivo.Name} ({subidos + 1} de {archivos.Count})";
                StateHasChanged();
                using var memoria = new MemoryStream();
                await archivo.OpenReadStream(TamanoMaximo).CopyToAsync(memoria);
                var respuesta = await repositorio.Post<ArchivoMongo, Guid>("api/Upload",
                    new ArchivoMongo { NombreArchivo = archivo.Name, ArchivoEnBytes = memoria.ToArray() });
                if (respuesta.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody(), archivo.Name);
                    continue;
                }
                subidos++;
                ultimo = respuesta.Response;
            }
            subiendo = false;
            modal.Close(subidos > 0 ? ModalResult.Ok(ultimo) : ModalResult.Cancel());
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "subir-archivo-zona");
            builder.AddMarkupContent(2, "<span class=\"fas fa-cloud-upload-alt fs-3\" aria-hidden=\"true\"></span>");
            builder.OpenElement(3, "p");
            builder.AddContent(4, subiendo ? avance : "Arrastra aquí tus archivos XML, PDF o imágenes, o haz clic para elegirlos.");
            builder.CloseElement();
            builder.OpenComponent<InputFile>(5);
            builder.AddComponentParameter(6, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, Subir));
            builder.AddAttribute(7, "multiple", true);
            builder.AddAttribute(8, "accept", ".xml,.pdf,.jpg,.jpeg,.png");
            builder.AddAttribute(9, "disabled", subiendo);
            builder.AddAttribute(10, "class", "subir-archivo-entrada");
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
