/*
 * Shows one table row for each tenant asset type: certificate, private key, main logo and ticket
 * logo. Each row gives the stored file name, size and last update, plus an upload control and a
 * delete button. OnInitializedAsync calls Cargar, which fetches the asset summaries, and each row
 * looks up its summary by type. Choosing a file runs Subir, which reads the whole file into
 * memory, posts it with its type and reloads the list. Eliminar asks for confirmation, deletes by
 * the type's integer value and reloads. The asset list, the loading flag and the upload status
 * text are the state shared between these handlers and the render.
 */
using BlazorInputFile;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Client.Pages.configuraciones.InquilinoAssets
{
    /// <summary>
    /// Pantalla de gestión de certificados (.cer/.key) y logos de inquilino.
    /// Solo accesible por rol "admin".
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/inquilino-assets")]
    public class InquilinoAssetsPage : ComponentBase
    {
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private HttpClient http { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Fixes which rows appear and their order. A summary whose type is not listed here is
        /// never displayed.
        /// </summary>
        private static readonly TipoActivo[] TiposVisibles = new[]
        {
            TipoActivo.CertificadoCsd,
            TipoActivo.LlavePrivadaCsd,
            TipoActivo.Logotipo,
            TipoActivo.LogoTicket,
        };

        /// <summary>
        /// Starts empty and is replaced only by a successful load.
        /// </summary>
        private List<InquilinoAssetSummaryDTO> activos = new();
        /// <summary>
        /// The info alert is rendered only while this is non-empty.
        /// </summary>
        private string estatusSubida;
        /// <summary>
        /// Starts true so the first render, before data arrives, shows the loading text instead of
        /// the table.
        /// </summary>
        private bool cargando = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddAttribute(4, "Class", "card-header");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.AddMarkupContent(6, "<h5 class=\"mb-0\">Certificados y logos del inquilino</h5>");
                    cabecera.AddMarkupContent(7, "<p class=\"text-muted mb-0\">\n            Sube los archivos del CSD (.cer y .key) y el logo principal del inquilino.\n            Se guardan en la base de datos, no en el sistema de archivos local.\n        </p>");
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(9);
                tarjeta.AddAttribute(10, "Class", "card-body");
                tarjeta.AddAttribute(11, "ChildContent", (RenderFragment)RenderContenido);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderContenido(RenderTreeBuilder contenido)
        {
            if (cargando)
            {
                contenido.AddMarkupContent(12, "<p><em>Cargando...</em></p>");
            }
            else
            {
                contenido.OpenElement(13, "table");
                contenido.AddAttribute(14, "class", "table table-sm");
                contenido.AddMarkupContent(15, "<thead><tr><th>Tipo</th>\n                        <th>Archivo</th>\n                        <th>Tama&ntilde;o</th>\n                        <th>Actualizado</th>\n                        <th>Acciones</th></tr></thead>");
                contenido.OpenElement(16, "tbody");
                // Every visible type gets a row even with no stored asset. In that case activo is
                // null, the cells show placeholders and no delete button appears.
                foreach (var tipo in TiposVisibles)
                {
                    // If several summaries share a type, the first one is shown.
                    var activo = activos.FirstOrDefault(x => x.Tipo == tipo);

                    contenido.OpenElement(17, "tr");

                    contenido.OpenElement(18, "td");
                    contenido.AddContent(19, DescripcionTipo(tipo));
                    contenido.CloseElement();

                    contenido.OpenElement(21, "td");
                    contenido.AddContent(22, activo?.FileName ?? "(no configurado)");
                    contenido.CloseElement();

                    contenido.OpenElement(24, "td");
                    contenido.AddContent(25, activo is null ? "-" : FormatearTamano(activo.SizeBytes));
                    contenido.CloseElement();

                    contenido.OpenElement(27, "td");
                    // The timestamp is converted to the browser's local time and formatted as
                    // year-month-day hour:minute.
                    contenido.AddContent(28, activo is null ? "-" : activo.UpdatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                    contenido.CloseElement();

                    contenido.OpenElement(30, "td");
                    contenido.OpenComponent<InputFile>(31);
                    // foreach gives each iteration its own tipo, so every row's upload targets
                    // that row's type.
                    contenido.AddAttribute(32, "OnChange", EventCallback.Factory.Create<IFileListEntry[]>(this, files => Subir(tipo, files)));
                    contenido.CloseComponent();
                    if (activo is not null)
                    {
                        contenido.OpenElement(33, "button");
                        contenido.AddAttribute(34, "class", "btn btn-link btn-sm text-danger");
                        contenido.AddAttribute(35, "type", "button");
                        contenido.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Eliminar(tipo)));
                        contenido.AddMarkupContent(37, "Eliminar");
                        contenido.CloseElement();
                    }
                    contenido.CloseElement();

                    contenido.CloseElement();
                }
                contenido.CloseElement();
                contenido.CloseElement();
            }

            if (!string.IsNullOrEmpty(estatusSubida))
            {
                contenido.OpenElement(38, "div");
                contenido.AddAttribute(39, "class", "alert alert-info mt-2");
                contenido.AddContent(40, estatusSubida);
                contenido.CloseElement();
            }
        }

        protected override async Task OnInitializedAsync()
        {
            await Cargar();
        }

        /// <summary>
        /// If the request fails, the previous list stays. A null response on success becomes an
        /// empty list.
        /// </summary>
        private async Task Cargar()
        {
            cargando = true;
            var resp = await repositorio.Get<List<InquilinoAssetSummaryDTO>>("api/InquilinoAsset");
            if (!resp.Error) activos = resp.Response ?? new();
            cargando = false;
        }

        /// <summary>
        /// Only the first chosen file is used, and an empty selection does nothing. StateHasChanged
        /// is called so the status shows before the file is read. The full file is copied into
        /// memory, so memory use grows with file size.
        /// </summary>
        private async Task Subir(TipoActivo tipo, IFileListEntry[] files)
        {
            var file = files?.FirstOrDefault();
            if (file is null) return;

            estatusSubida = $"Subiendo {file.Name}...";
            StateHasChanged();

            using var ms = new MemoryStream();
            await file.Data.CopyToAsync(ms);

            var dto = new InquilinoAssetUploadDTO
            {
                Tipo = tipo,
                FileName = file.Name,
                ContentType = file.Type,
                Content = ms.ToArray(),
            };

            var resp = await repositorio.Post<InquilinoAssetUploadDTO>("api/InquilinoAsset", dto);
            if (resp.Error)
            {
                var body = await resp.GetBody();
                await mostrarMensajes.MostrarMensajeError($"Error al subir: {body}");
                // Clearing the status removes the progress alert after a failed upload.
                estatusSubida = null;
                return;
            }

            estatusSubida = $"{file.Name} guardado.";
            await mostrarMensajes.MostrarMensajeExitoso("Archivo guardado");
            await Cargar();
        }

        private async Task Eliminar(TipoActivo tipo)
        {
            var confirmar = await JS.Confirm("Confirmar", $"¿Eliminar {DescripcionTipo(tipo)}?", IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (!confirmar) return;

            // The enum's integer value forms the route segment. For example, a type with value 2
            // calls "api/InquilinoAsset/2".
            var resp = await repositorio.Delete($"api/InquilinoAsset/{(int)tipo}");
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError("No se pudo eliminar");
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Eliminado");
            await Cargar();
        }

        /// <summary>
        /// Any type without a label falls back to its enum name.
        /// </summary>
        private static string DescripcionTipo(TipoActivo tipo)
        {
            return tipo switch
            {
                TipoActivo.CertificadoCsd => "Certificado (.cer)",
                TipoActivo.LlavePrivadaCsd => "Llave privada (.key)",
                TipoActivo.Logotipo => "Logo principal",
                TipoActivo.LogoTicket => "Logo para tickets",
                _ => tipo.ToString(),
            };
        }

        /// <summary>
        /// Sizes below 1024 stay in bytes, and sizes below 1024×1024 are shown in KB. The "0.#"
        /// format keeps at most one decimal and drops it when it is zero. For example, 500 gives
        /// "500 B", 1536 gives "1.5 KB", and 1048576 gives "1 MB".
        /// </summary>
        private static string FormatearTamano(int bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
            return $"{bytes / (1024.0 * 1024.0):0.#} MB";
        }
    }
}
