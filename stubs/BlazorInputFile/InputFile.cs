/*
 * Stand-in for the BlazorInputFile package's InputFile component (not served here). It renders the
 * framework's Microsoft.AspNetCore.Components.Forms.InputFile (an <input type="file">), passes on the
 * other attributes (accept, id, style, disabled ...) and raises OnChange with the picked files as
 * IFileListEntry, whose Data streams read each file from the browser.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorInputFile
{
    public class InputFile : ComponentBase
    {
        // Largest file a Data stream reads (the framework's own default is 500 KB).
        public const long TamanoMaximo = 20 * 1024 * 1024;

        [Parameter] public EventCallback<IFileListEntry[]> OnChange { get; set; }

        [Parameter(CaptureUnmatchedValues = true)] public IDictionary<string, object> AdditionalAttributes { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(0);
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddComponentParameter(2, nameof(OnChange), EventCallback.Factory.Create<InputFileChangeEventArgs>(this, Cambiar));
            builder.CloseComponent();
        }

        private Task Cambiar(InputFileChangeEventArgs e)
        {
            var archivos = e.GetMultipleFiles(e.FileCount)
                .Select(archivo => (IFileListEntry)new FileListEntry(archivo, TamanoMaximo))
                .ToArray();
            return OnChange.InvokeAsync(archivos);
        }
    }
}
