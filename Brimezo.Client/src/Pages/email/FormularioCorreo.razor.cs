/*
 * Code-behind for the e-mail form that drives a Quill editor through JavaScript interop, always
 * passing the same div reference to identify it. The editor is created on first render, and every
 * later interop call assumes it exists. The read methods store their result in EditorContent or
 * EditorHTMLContent and clear the other, so only one holds a value. Attaching opens an upload
 * modal and writes the returned Guid into Correo.ArchivoId.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.Models.Correos;

namespace Brimezo.Client.Pages.email
{
    public partial class FormularioCorreo
    {
        [Parameter]
        public EventCallback OnValidSubmit { get; set; }
        [Parameter]
        public Correo Correo { get; set; } = new Correo();
        private ElementReference divEditorElement;
        [Parameter]
        public string ArchivoAdjunto { get; set; }
        [Parameter]
        public string Cliente { get; set; }
        [Inject]
        private IModalService modal { get; set; }
        private string strSavedContent = "";
        private string EditorContent;
        private bool EditorEnabled = true;
        private string EditorHTMLContent;
        [Inject]
        private IJSRuntime JSRuntime { get; set; }

 

        /// <summary>
        /// The div only has a usable reference after rendering, so the editor is created once, on
        /// first render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
                await JSRuntime.InvokeAsync<string>("QuillFunctions.createQuill", divEditorElement);
        }
 
        /// <summary>
        /// Used by the send button: only the plain text reaches Correo.Mensaje, so formatting is
        /// dropped from the message.
        /// </summary>
        async Task GetText()
        {
            EditorHTMLContent = "";
            string text = await JSRuntime.InvokeAsync<string>("QuillFunctions.getQuillText", divEditorElement);
            EditorContent = text;
            Correo.Mensaje = EditorContent;
        }

        /// <summary>
        /// The form's submit: the editor's text is read before the form is validated.
        /// </summary>
        async Task Enviar(EditContext contexto)
        {
            await GetText();
            if (contexto.Validate())
                await OnValidSubmit.InvokeAsync();
        }

        async Task GetHTML()
        {
            EditorContent = "";
            string html = await JSRuntime.InvokeAsync<string>("QuillFunctions.getQuillHTML", divEditorElement);
            EditorHTMLContent = html;
        }

        async Task GetEditorContent()
        {
            EditorHTMLContent = "";
            string txt = await JSRuntime.InvokeAsync<string>("QuillFunctions.getQuillContent", divEditorElement);
            EditorContent = txt;
        }

        /// <summary>
        /// Keeps the raw content in memory for LoadContent; before any save, LoadContent sends an
        /// empty string.
        /// </summary>
        async Task SaveContent()
        {
            string txt = await JSRuntime.InvokeAsync<string>("QuillFunctions.getQuillContent", divEditorElement);
            strSavedContent = txt;
        }

        async Task LoadContent()
        {
            await JSRuntime.InvokeAsync<object>("QuillFunctions.loadQuillContent", divEditorElement, strSavedContent);
        }
        async Task DisableQuillEditor()
        {
            // Setting this false removes the toolbar markup on the next render.
            EditorEnabled = false;
            await JSRuntime.InvokeAsync<object>("QuillFunctions.disableQuillEditor", divEditorElement);
        }

        private void SubirArchivo()
        {
            modal.Show<SubirArchivoDragDrop>("Subir Archivo");
            // Each open adds one handler, and ModalClosed removes it, so repeated opens do not
            // stack handlers.
            modal.OnClose += ModalClosed;
        }


        /// <summary>
        /// Cancelled, null or non-Guid results leave ArchivoId unchanged. Either way the form
        /// re-renders, and the attachment row shows whenever ArchivoId is not Guid.Empty.
        /// </summary>
        private async void ModalClosed(ModalResult modalResult)
        {
            modal.OnClose -= ModalClosed;

            if (modalResult.Cancelled || modalResult.Data == null || !Guid.TryParse(modalResult.Data.ToString(), out var archivoId))
            {
                StateHasChanged();
                return;
            }

            Correo.ArchivoId = archivoId;

            StateHasChanged();
        }
    }
}
