/*
 * Stand-in for the BlazorInputFile package's IFileListEntry (not served here): one file the user picked
 * in InputFile, with the members the client reads. FileListEntry fills it from the framework's IBrowserFile.
 */
using Microsoft.AspNetCore.Components.Forms;

namespace BlazorInputFile
{
    public interface IFileListEntry
    {
        /// <summary>File name as the browser gives it, without a path.</summary>
        string Name { get; }

        /// <summary>MIME type the browser reports, e.g. application/pdf.</summary>
        string Type { get; }

        /// <summary>Stream over the file's bytes, read from the browser as it is consumed.</summary>
        Stream Data { get; }
    }

    internal class FileListEntry : IFileListEntry
    {
        private readonly IBrowserFile archivo;
        private readonly long tamanoMaximo;
        private Stream datos;

        public FileListEntry(IBrowserFile archivo, long tamanoMaximo)
        {
            this.archivo = archivo;
            this.tamanoMaximo = tamanoMaximo;
        }

        public string Name => archivo.Name;

        public string Type => archivo.ContentType;

        // Opened on first use; a file larger than tamanoMaximo makes the read fail with an IOException.
        public Stream Data => datos ??= archivo.OpenReadStream(tamanoMaximo);
    }
}
