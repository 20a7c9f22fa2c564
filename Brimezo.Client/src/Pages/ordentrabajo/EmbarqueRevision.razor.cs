/*
 * A modal component that assembles a shipment review from chat-message evidence and saves it
 * through the repository. On startup it takes one of three paths: load an existing record, start
 * in search mode, or fetch evidence for the selected messages. The evidence list, the preview
 * cache and the Revision DTO are shared by every handler. An analysis must succeed before saving
 * is enabled, and each analysis replaces the evidence list with the server's version. Saving posts
 * a new record when none is loaded and puts to the loaded one otherwise, then raises AlCerrar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.ordentrabajo;

public class EmbarqueRevision : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;
    /// <summary>
    /// When set, OnInitializedAsync loads this record, and it takes precedence over BuscarExistente
    /// and over the message selection.
    /// </summary>
    [Parameter] public Guid? EmbarqueId { get; set; }
    /// <summary>
    /// Ids of the selected messages; used directly in create mode, and merged into a loaded record
    /// when some of them are not yet linked to it.
    /// </summary>
    [Parameter] public List<Guid> InteraccionIds { get; set; } = new();
    /// <summary>
    /// Used only at startup, and only when EmbarqueId is null, to open the dialog in search mode.
    /// </summary>
    [Parameter] public bool BuscarExistente { get; set; }
    /// <summary>
    /// Invoked both by the close button and after a successful save; this component never hides
    /// itself.
    /// </summary>
    [Parameter] public EventCallback AlCerrar { get; set; }

    /// <summary>
    /// Null means create mode: the title reads "Crear embarque", saving uses POST, and Analizar may
    /// prefill carrier fields.
    /// </summary>
    private EmbarqueFichaDTO? Ficha;
    /// <summary>
    /// Latest extraction result; while it is null the save button stays disabled, and Cargar resets
    /// it to null when it merges in new messages.
    /// </summary>
    private EmbarqueAnalisisDTO? Analisis;
    /// <summary>
    /// Editable fields sent on save; create mode starts with a fresh OperacionId for this instance,
    /// and Cargar replaces the whole object with the record's values.
    /// </summary>
    private EmbarqueRevisionDTO Revision = new() { OperacionId = Guid.NewGuid(), Tipo = "Embarque - Importación" };
    private List<EmbarqueEvidenciaDTO> Evidencias = new();
    /// <summary>
    /// Attachment contents keyed by interaction id, acting as a cache so VerArchivo fetches each
    /// file at most once; entries are never removed, even by Quitar.
    /// </summary>
    private Dictionary<Guid, InteraccionAdjuntoDTO> Previews = new();
    private List<EmbarqueEtiquetaDTO> Resultados = new();
    private string? Error;
    private string Busqueda = "";
    /// <summary>
    /// Interaction id of the chosen main PDF as a string, or empty for none; Analizar parses it
    /// back with Guid.TryParse.
    /// </summary>
    private string GuiaElegida = "";
    /// <summary>
    /// True while Analizar or Guardar runs; it disables the buttons so requests don't overlap and
    /// the dialog can't be closed mid-request.
    /// </summary>
    private bool Ocupado;
    /// <summary>
    /// Switches the render between the search view and the edit view; Cargar sets it to false once
    /// a record loads.
    /// </summary>
    private bool Buscando;

    /// <summary>
    /// Hand-written render tree; each sequence number is a fixed literal tied to its source
    /// position so Blazor's diff can match elements between renders, and numbers reused inside
    /// loops are expected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wa-shipment-backdrop");
        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "wa-shipment-dialog");
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-labelledby", "shipment-title");

        builder.OpenElement(7, "header");
        builder.OpenElement(8, "h2");
        builder.AddAttribute(9, "id", "shipment-title");
        builder.AddContent(10, Ficha is null ? "Crear embarque" : "Revisar embarque");
        builder.CloseElement();
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cerrar));
        builder.AddAttribute(13, "disabled", Ocupado);
        builder.AddContent(14, "Cerrar");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Error))
        {
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "role", "alert");
            builder.AddAttribute(17, "class", "alert alert-warning");
            builder.AddContent(18, Error);
            builder.CloseElement();
        }

        if (Buscando)
        {
            builder.OpenElement(19, "label");
            builder.AddContent(20, "Proveedor, paquetería o guía ");
            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "value", BindConverter.FormatValue(Busqueda));
            // The binder updates Busqueda on the change event rather than per keystroke; Buscar
            // reads the field when the button is clicked.
            builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, v => Busqueda = v, Busqueda));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n        ");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Buscar));
            builder.AddAttribute(27, "disabled", Ocupado);
            builder.AddContent(28, "Buscar");
            builder.CloseElement();
            foreach (var resultado in Resultados)
            {
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "class", "wa-shipment-result");
                // The foreach variable is fresh on each iteration, so each result button's lambda
                // loads its own record id.
                builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cargar(resultado.Id)));
                builder.AddContent(32, resultado.Proveedor);
                builder.AddContent(33, " · ");
                builder.AddContent(34, resultado.Paqueteria);
                builder.AddContent(35, " · ");
                builder.AddContent(36, resultado.CodigoRastreo);
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(37, "p");
            // Shows the total messages, then how many carry a file (those with ArchivoId).
            builder.AddContent(38, Evidencias.Count);
            builder.AddContent(39, " mensajes · ");
            builder.AddContent(40, Evidencias.Count(x => x.ArchivoId.HasValue));
            builder.AddContent(41, " archivos disponibles");
            builder.CloseElement();

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "wa-shipment-columns");

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "wa-shipment-evidence");
            foreach (var item in Evidencias)
            {
                builder.OpenElement(47, "article");
                builder.OpenElement(48, "strong");
                builder.AddContent(49, item.Nombre ?? "Mensaje");
                builder.CloseElement();
                builder.AddMarkupContent(50, "\n                        ");
                builder.OpenElement(51, "small");
                builder.AddContent(52, item.FechaProveedorUtc?.ToString("dd/MM/yyyy HH:mm 'UTC'"));
                builder.CloseElement();
                // A preview appears only once it has been fetched: images are shown inline, PDFs
                // in an iframe using the data URI, and other types get only the buttons below.
                if (Previews.TryGetValue(item.InteraccionId, out var preview))
                {
                    if (preview.EsImagen)
                    {
                        builder.OpenElement(53, "img");
                        builder.AddAttribute(54, "src", preview.DataUri);
                        builder.AddAttribute(55, "alt", item.Nombre);
                        builder.CloseElement();
                    }
                    else if (item.Mime == "application/pdf")
                    {
                        builder.OpenElement(56, "iframe");
                        builder.AddAttribute(57, "src", preview.DataUri);
                        builder.AddAttribute(58, "title", "PDF de la guía");
                        builder.CloseElement();
                    }
                }
                if (item.ArchivoId.HasValue)
                {
                    builder.OpenElement(59, "button");
                    builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerArchivo(item)));
                    builder.AddContent(61, "Ver archivo");
                    builder.CloseElement();
                    builder.AddMarkupContent(62, "\n                            ");
                    builder.OpenElement(63, "button");
                    builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Descargar(item)));
                    builder.AddContent(65, "Descargar");
                    builder.CloseElement();
                }
                else if (item.Estado != default)
                {
                    builder.OpenElement(66, "span");
                    builder.AddContent(67, "Archivo ");
                    builder.AddContent(68, item.Estado);
                    builder.CloseElement();
                }

                builder.OpenElement(69, "label");
                builder.AddContent(70, "Uso del archivo ");
                builder.OpenElement(71, "select");
                builder.AddAttribute(72, "value", BindConverter.FormatValue(item.Rol));
                // The binder converts the selected value back to TipoArchivoEmbarque and writes it
                // straight onto the item in Evidencias; Analizar and Guardar read these roles.
                builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder<TipoArchivoEmbarque>(this, v => item.Rol = v, item.Rol));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(74, "option");
                builder.AddAttribute(75, "value", TipoArchivoEmbarque.Evidencia);
                builder.AddContent(76, "Evidencia");
                builder.CloseElement();
                builder.OpenElement(78, "option");
                builder.AddAttribute(79, "value", TipoArchivoEmbarque.Guia);
                builder.AddContent(80, "Guía principal");
                builder.CloseElement();
                builder.OpenElement(82, "option");
                builder.AddAttribute(83, "value", TipoArchivoEmbarque.Etiqueta);
                builder.AddContent(84, "Etiqueta de paquete");
                builder.CloseElement();
                builder.OpenElement(86, "option");
                builder.AddAttribute(87, "value", TipoArchivoEmbarque.Otro);
                builder.AddContent(88, "Otro");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(89, "\n                        ");
                builder.OpenElement(90, "a");
                // Opens the source message in a new tab, passing the order and message ids in the
                // query string.
                builder.AddAttribute(91, "href", $"/whatsapp?orden={item.OrdenTrabajoId}&mensaje={item.InteraccionId}");
                builder.AddAttribute(92, "target", "_blank");
                builder.AddContent(93, "Mensaje de origen");
                builder.CloseElement();
                builder.AddMarkupContent(94, "\n                        ");
                builder.OpenElement(95, "button");
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Quitar(item)));
                // Disabled when one item remains, so the interface can't empty the list, which
                // would also disable Analizar.
                builder.AddAttribute(97, "disabled", Evidencias.Count <= 1 || Ocupado);
                builder.AddContent(98, "Desvincular");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "wa-shipment-fields");

            builder.OpenElement(102, "label");
            builder.AddContent(103, "PDF principal ");
            builder.OpenElement(104, "select");
            builder.AddAttribute(105, "value", BindConverter.FormatValue(GuiaElegida));
            // Option values are Guid strings, and the first option has an empty value, so choosing
            // it sets GuiaElegida to "" (no guide).
            builder.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder(this, v => GuiaElegida = v, GuiaElegida));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(107, "option");
            builder.AddAttribute(108, "value");
            builder.AddContent(109, "Seleccionar PDF");
            builder.CloseElement();
            // Only PDF messages that actually carry a file are offered as the main guide.
            foreach (var pdf in Evidencias.Where(x => x.Mime == "application/pdf" && x.ArchivoId.HasValue))
            {
                builder.OpenElement(110, "option");
                builder.AddAttribute(111, "value", pdf.InteraccionId);
                builder.AddContent(112, pdf.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(113, "\n                ");
            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Analizar));
            // Analysis needs at least one message, and it is blocked while another request is
            // running.
            builder.AddAttribute(116, "disabled", Ocupado || Evidencias.Count == 0);
            builder.AddContent(117, Ocupado ? "Procesando…" : "Analizar selección");
            builder.CloseElement();

            if (Analisis is not null)
            {
                foreach (var advertencia in Analisis.Advertencias)
                {
                    builder.OpenElement(118, "p");
                    builder.AddAttribute(119, "role", "status");
                    builder.AddContent(120, advertencia);
                    builder.CloseElement();
                }
                builder.OpenElement(121, "p");
                builder.AddContent(122, Analisis.Paquetes.Count);
                builder.AddContent(123, " etiquetas de paquete identificadas; pendientes de revisión.");
                builder.CloseElement();
                builder.OpenElement(125, "small");
                builder.AddContent(126, "Extracción: ");
                builder.AddContent(127, Analisis.Modelo);
                builder.AddContent(128, " · ");
                builder.AddContent(129, Analisis.FechaUtc.ToString("dd/MM/yyyy HH:mm 'UTC'"));
                builder.CloseElement();
                builder.OpenElement(131, "p");
                builder.AddContent(132, "Leído en PDF: ");
                // Guia may be null, so these null-conditional reads render empty text rather than
                // throwing.
                builder.AddContent(133, Analisis.Guia?.Carrier);
                builder.AddContent(134, " · Rastreo ");
                builder.AddContent(135, Analisis.Guia?.CodigoRastreo);
                builder.AddContent(136, " · Folio ");
                builder.AddContent(137, Analisis.Guia?.NumeroGuia);
                builder.CloseElement();
            }

            builder.OpenElement(138, "label");
            builder.AddContent(139, "Tipo ");
            builder.OpenElement(140, "input");
            // The maxlength attributes limit input only in the browser; the C# side never checks
            // the lengths.
            builder.AddAttribute(141, "maxlength", "100");
            builder.AddAttribute(142, "value", BindConverter.FormatValue(Revision.Tipo));
            builder.AddAttribute(143, "onchange", EventCallback.Factory.CreateBinder(this, v => Revision.Tipo = v, Revision.Tipo));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(145, "label");
            builder.AddContent(146, "Paquetería ");
            builder.OpenElement(147, "input");
            builder.AddAttribute(148, "maxlength", "120");
            builder.AddAttribute(149, "value", BindConverter.FormatValue(Revision.Paqueteria));
            builder.AddAttribute(150, "onchange", EventCallback.Factory.CreateBinder(this, v => Revision.Paqueteria = v, Revision.Paqueteria));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(152, "label");
            builder.AddContent(153, "Proveedor ");
            builder.OpenElement(154, "input");
            builder.AddAttribute(155, "maxlength", "200");
            builder.AddAttribute(156, "placeholder", "Nombre confirmado por el usuario");
            builder.AddAttribute(157, "value", BindConverter.FormatValue(Revision.Proveedor));
            builder.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this, v => Revision.Proveedor = v, Revision.Proveedor));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(160, "label");
            builder.AddContent(161, "Guía / código de rastreo ");
            builder.OpenElement(162, "input");
            builder.AddAttribute(163, "maxlength", "120");
            builder.AddAttribute(164, "value", BindConverter.FormatValue(Revision.CodigoRastreo));
            builder.AddAttribute(165, "onchange", EventCallback.Factory.CreateBinder(this, v => Revision.CodigoRastreo = v, Revision.CodigoRastreo));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(167, "label");
            builder.AddContent(168, "Folio de servicio ");
            builder.OpenElement(169, "input");
            builder.AddAttribute(170, "maxlength", "120");
            builder.AddAttribute(171, "value", BindConverter.FormatValue(Revision.NumeroGuia));
            builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, v => Revision.NumeroGuia = v, Revision.NumeroGuia));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(174, "label");
            builder.AddContent(175, "Estado ");
            builder.OpenElement(176, "select");
            builder.AddAttribute(177, "value", BindConverter.FormatValue(Revision.Estado));
            builder.AddAttribute(178, "onchange", EventCallback.Factory.CreateBinder<EmbarqueEstado>(this, v => Revision.Estado = v, Revision.Estado));
            builder.SetUpdatesAttributeName("value");
            // Builds one option per EmbarqueEstado value, showing the enum names as labels.
            foreach (var estado in Enum.GetValues<EmbarqueEstado>())
            {
                builder.OpenElement(179, "option");
                builder.AddAttribute(180, "value", estado);
                builder.AddContent(181, estado);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(183, "<p>Los campos se guardan como revisión del usuario. Las fotos de evidencia no crean paquetes.</p>\n                ");
            builder.OpenElement(184, "button");
            builder.AddAttribute(185, "class", "btn btn-primary");
            builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
            // Saving requires a current analysis; after a merge in Cargar, the user has to analyse
            // again before this button is enabled.
            builder.AddAttribute(187, "disabled", Ocupado || Analisis is null);
            builder.AddContent(188, "Guardar revisión");
            builder.CloseElement();
            if (Ficha is not null)
            {
                builder.OpenElement(189, "button");
                // Re-fetches the loaded record, discarding unsaved field edits and role changes.
                builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cargar(Ficha.Embarque.Id)));
                builder.AddAttribute(191, "disabled", Ocupado);
                builder.AddContent(192, "Recargar ficha");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Precedence: an explicit EmbarqueId loads that record; otherwise search mode runs an initial
    /// search; otherwise the message selection is fetched.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Copied into a private field so Cargar can leave search mode without writing to a
        // parameter.
        Buscando = BuscarExistente;
        if (EmbarqueId.HasValue) await Cargar(EmbarqueId.Value);
        else if (Buscando)
            await Buscar();
        else
            await CargarSeleccion();
    }

    /// <summary>
    /// Posts the selected message ids and receives one evidence item per message, then fetches
    /// image previews one after another; PDFs are not prefetched here.
    /// </summary>
    private async Task CargarSeleccion()
    {
        var response = await repositorio.Post<AnalizarEmbarqueMensajesDTO, List<EmbarqueEvidenciaDTO>>(
            "api/embarques/desde-mensajes/seleccion",
            new() { InteraccionIds = InteraccionIds });
        // On failure the server's response body becomes the error text and Evidencias stays empty.
        if (response.Error) { Error = await response.GetBody(); return; }
        Evidencias = response.Response!;
        // A null Mime counts as not an image.
        foreach (var image in Evidencias.Where(x => x.Mime?.StartsWith("image/") ?? false))
            await VerArchivo(image);
    }

    private async Task Buscar()
    {
        // At startup Busqueda is empty, so the first search sends an empty q; escaping keeps
        // spaces and symbols intact in the query string.
        var response = await repositorio.Get<List<EmbarqueEtiquetaDTO>>("api/embarques?q=" + Uri.EscapeDataString(Busqueda ?? ""));
        // A failed search keeps the previous Resultados.
        if (response.Error) Error = await response.GetBody();
        else Resultados = response.Response!;
    }

    /// <summary>
    /// Loads a record and switches the dialog to edit mode; it is used at startup, from search
    /// results and by the reload button.
    /// </summary>
    private async Task Cargar(Guid id)
    {
        Error = null;
        var response = await repositorio.Get<EmbarqueFichaDTO>($"api/embarques/{id}");
        if (response.Error) { Error = await response.GetBody(); return; }
        Ficha = response.Response!;
        Analisis = Ficha.Analisis;
        Evidencias = Ficha.Evidencias;
        var e = Ficha.Embarque;
        // Copies the record's values, including Version and AnalisisId, into a new Revision so the
        // save request carries the record's current values.
        Revision = new()
        {
            OperacionId = e.OperacionId, AnalisisId = e.AnalisisId, Version = e.Version,
            Tipo = e.Tipo, Paqueteria = e.Paqueteria, Proveedor = e.Proveedor,
            CodigoRastreo = e.CodigoRastreo, NumeroGuia = e.NumeroGuia, Estado = e.Estado
        };
        // Restores the guide choice from the first evidence item whose role is GuiaPdf, or clears
        // it.
        GuiaElegida = Evidencias.FirstOrDefault(x => x.Rol == TipoArchivoEmbarque.Guia)?.InteraccionId.ToString() ?? "";
        // Example: the record links messages A and B and the dialog was opened with B and C;
        // Except yields C, so the union A, B, C is posted and only C is appended.
        if (InteraccionIds.Except(Evidencias.Select(x => x.InteraccionId)).Any())
        {
            var ids = InteraccionIds.Union(Evidencias.Select(x => x.InteraccionId)).ToList();
            var mezcla = await repositorio.Post<AnalizarEmbarqueMensajesDTO, List<EmbarqueEvidenciaDTO>>(
                "api/embarques/desde-mensajes/seleccion", new() { InteraccionIds = ids });
            // Returning here skips resetting Buscando and loading previews.
            if (mezcla.Error) { Error = await mezcla.GetBody(); return; }
            // Only items not already present are added, so A and B keep the roles stored on the
            // record.
            foreach (var nueva in mezcla.Response!.Where(x => Evidencias.All(y => y.InteraccionId != x.InteraccionId)))
                Evidencias.Add(nueva);
            // Clearing the analysis disables saving until the enlarged selection is analysed;
            // Error is reused as a notice to the user.
            Analisis = null;
            Error = "Revisa los mensajes añadidos y analiza la selección antes de guardar.";
        }
        Buscando = false;
        // Fetches previews for images and for the main guide PDF, the two kinds the evidence
        // column displays inline.
        foreach (var item in Evidencias.Where(x => (x.Mime?.StartsWith("image/") ?? false) || x.Rol == TipoArchivoEmbarque.Guia))
            await VerArchivo(item);
    }

    /// <summary>
    /// Removes the link only locally; the server learns of it on save, because Guardar builds
    /// Vinculos from the remaining list. The cached preview is kept.
    /// </summary>
    private void Quitar(EmbarqueEvidenciaDTO item)
    {
        Evidencias.Remove(item);
        // If the removed item was the chosen guide, the choice is cleared so Analizar doesn't send
        // an id that is no longer in the list.
        if (GuiaElegida == item.InteraccionId.ToString()) GuiaElegida = "";
    }

    /// <summary>
    /// Skips items without a file and items already cached; on failure no cache entry is stored, so
    /// a later click retries the fetch.
    /// </summary>
    private async Task VerArchivo(EmbarqueEvidenciaDTO item)
    {
        if (!item.ArchivoId.HasValue || Previews.ContainsKey(item.InteraccionId)) return;
        var response = await repositorio.Get<InteraccionAdjuntoDTO>($"api/OrdenTrabajo/interaccion/{item.InteraccionId}/adjunto");
        if (response.Error) Error = "No se pudo obtener el archivo.";
        else Previews[item.InteraccionId] = response.Response!;
    }

    /// <summary>
    /// Makes sure the file is cached, then passes its name, type and base64 content to the JS
    /// download function; if the fetch failed, only the error message appears.
    /// </summary>
    private async Task Descargar(EmbarqueEvidenciaDTO item)
    {
        await VerArchivo(item);
        if (Previews.TryGetValue(item.InteraccionId, out var file))
            await JS.InvokeVoidAsync("mudWindow.downloadFile", file.Nombre, file.Tipo, file.ContenidoBase64);
    }

    private async Task Analizar()
    {
        Ocupado = true; Error = null;
        try
        {
            // Sends every listed message, the subset marked as package labels, and the chosen
            // guide id, or null when GuiaElegida is empty or can't be parsed.
            var response = await repositorio.Post<AnalizarEmbarqueMensajesDTO, EmbarqueAnalisisDTO>("api/embarques/desde-mensajes/analizar",
                new()
                {
                    InteraccionIds = Evidencias.Select(x => x.InteraccionId).ToList(),
                    EtiquetaInteraccionIds = Evidencias.Where(x => x.Rol == TipoArchivoEmbarque.Etiqueta).Select(x => x.InteraccionId).ToList(),
                    GuiaInteraccionId = Guid.TryParse(GuiaElegida, out var g) ? g : null
                });
            // The early return still runs the finally block, so Ocupado is reset.
            if (response.Error) { Error = await response.GetBody(); return; }
            Analisis = response.Response!;
            // The analysis id is stored on Revision so the save refers to this extraction.
            Revision.AnalisisId = Analisis.AnalisisId;
            // The server's evidence list replaces the local one, so roles and membership
            // afterwards are the ones the response returns.
            Evidencias = Analisis.Evidencias;
            GuiaElegida = Evidencias.FirstOrDefault(x => x.Rol == TipoArchivoEmbarque.Guia)?.InteraccionId.ToString() ?? "";
            // Prefill happens only in create mode and only into blank fields; for example, an
            // empty Paqueteria takes Guia.Carrier, while a value the user typed is kept.
            if (Ficha is null)
            {
                if (string.IsNullOrWhiteSpace(Revision.Paqueteria)) Revision.Paqueteria = Analisis.Guia?.Carrier;
                if (string.IsNullOrWhiteSpace(Revision.CodigoRastreo)) Revision.CodigoRastreo = Analisis.Guia?.CodigoRastreo;
                if (string.IsNullOrWhiteSpace(Revision.NumeroGuia)) Revision.NumeroGuia = Analisis.Guia?.NumeroGuia;
            }
            // Loads the preview of the guide PDF that the server marked, so the iframe appears
            // without an extra click.
            var pdf = Evidencias.FirstOrDefault(x => x.Rol == TipoArchivoEmbarque.Guia);
            if (pdf is not null) await VerArchivo(pdf);
        }
        finally { Ocupado = false; }
    }

    private async Task Guardar()
    {
        Ocupado = true; Error = null;
        try
        {
            // The links are rebuilt from the current list at save time, so removals and role
            // changes made since the analysis are included.
            Revision.Vinculos = Evidencias.Select(x => new EmbarqueVinculoDTO
            {
                InteraccionId = x.InteraccionId,
                Rol = x.Rol
            }).ToList();
            // POST creates a record in create mode; PUT updates the loaded record by its id, and
            // both send the same Revision body.
            var response = Ficha is null
                ? await repositorio.Post<EmbarqueRevisionDTO, EmbarqueFichaDTO>("api/embarques", Revision)
                : await repositorio.Put<EmbarqueRevisionDTO, EmbarqueFichaDTO>($"api/embarques/{Ficha.Embarque.Id}", Revision);
            if (response.Error) { Error = await response.GetBody(); return; }
            // The dialog is closed only on success; on error it stays open with the message shown
            // and the user's edits intact.
            await AlCerrar.InvokeAsync();
        }
        finally { Ocupado = false; }
    }

    /// <summary>
    /// Closing does not save; it only raises AlCerrar, and the button is disabled while a request
    /// is running.
    /// </summary>
    private Task Cerrar() => AlCerrar.InvokeAsync();
}
