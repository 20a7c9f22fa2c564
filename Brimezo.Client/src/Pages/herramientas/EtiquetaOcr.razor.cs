/*
 * An admin-only Razor component whose render tree is built by hand. It ties a plain file input and
 * image element to a JavaScript cropper object, and lets the user rotate the image, clear it and
 * choose a maximum edge size. It then posts the cropped image as base64 to create a background
 * recognition job. The cropper is attached once, after the first render, by the element ids
 * "labelFile" and "labelImg", so those ids in the markup and in the interop call must stay in
 * step. Rotar, Limpiar, Procesar and DisposeAsync all act on that same cropper. Procesar reads the
 * crop at MaxEdge, posts it through the repository and, on success, navigates to the job list with
 * the new job id.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.herramientas
{
    /// <summary>
    /// Only users in the admin role can open this route; the header link and the post-submit
    /// navigation both lead to the sibling "solicitudes" route under the same path.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/herramientas/etiqueta-ocr")]
    public class EtiquetaOcr : ComponentBase, IAsyncDisposable
    {
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        /// <summary>
        /// Every cropper operation goes through this runtime as calls on the global
        /// shippingLabelCropper object, always by name and never through an object reference.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Set only by Rotar (true) and Limpiar (false); its sole effect is hiding or showing the
        /// "no image selected" notice under the preview.
        /// </summary>
        private bool ImagenCargada { get; set; }
        /// <summary>
        /// True while the job request is being posted. It disables every button and the size input,
        /// and swaps the primary button's label and the bottom panel for progress indicators;
        /// Procesar resets it in a finally block.
        /// </summary>
        private bool Enviando { get; set; }
        /// <summary>
        /// Passed as the single argument to getCropped. The min 200, max 1024 and step 50 on the
        /// number input only constrain the browser control, and the binder assigns whatever integer
        /// the change event carries.
        /// </summary>
        private int MaxEdge { get; set; } = 300;

        /// <summary>
        /// Sequence numbers are fixed literals per call site and run unbroken from 0 to 112 across
        /// this method and both helpers. When editing, keep the existing numbers unchanged and give
        /// new frames numbers that are not already used, so Blazor's diff can still match frames
        /// between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            // The card's body is composed from the two helper methods, passed as method groups
            // cast to RenderFragment, so each renders into the builder the Card supplies.
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(3);
                card.AddComponentParameter(4, "Class", "card-header");
                card.AddAttribute(5, "ChildContent", (RenderFragment)(RenderCabecera));
                card.CloseComponent();
                card.AddMarkupContent(23, "\n    ");
                card.OpenComponent<CardContenido>(24);
                card.AddComponentParameter(25, "Class", "card-body border-top");
                card.AddAttribute(26, "ChildContent", (RenderFragment)(RenderContenido));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderCabecera(RenderTreeBuilder cabecera)
        {
            cabecera.OpenElement(6, "div");
            cabecera.AddAttribute(7, "class", "d-flex flex-wrap justify-content-between align-items-center");
            cabecera.OpenElement(8, "div");

            cabecera.OpenComponent<Texto>(9);
            cabecera.AddComponentParameter(10, "Typo", Typo.h5);
            cabecera.AddAttribute(11, "ChildContent", (RenderFragment)(titulo =>
            {
                titulo.OpenComponent<Icono>(12);
                titulo.AddComponentParameter(13, "Icon", "fas fa-barcode mr-2");
                titulo.CloseComponent();
                titulo.AddMarkupContent(14, "OCR de etiquetas de envío");
            }));
            cabecera.CloseComponent();
            cabecera.AddMarkupContent(15, "\n                ");

            cabecera.OpenComponent<Texto>(16);
            cabecera.AddComponentParameter(17, "Typo", Typo.body2);
            cabecera.AddComponentParameter(18, "Class", "fs--1 text-500 mb-0");
            cabecera.AddAttribute(19, "ChildContent", (RenderFragment)(subtitulo =>
                subtitulo.AddMarkupContent(20, "\n                    Sube una foto, recórtala a la etiqueta y envíala al procesamiento local.\n                ")));
            cabecera.CloseComponent();

            cabecera.CloseElement();
            cabecera.AddMarkupContent(21, "\n            ");
            // Static link to the job list with no job query parameter, unlike the navigation in
            // Procesar, which passes one.
            cabecera.AddMarkupContent(22, "<a class=\"btn btn-falcon-default btn-sm mt-2 mt-sm-0\" href=\"/herramientas/etiqueta-ocr/solicitudes\"><i class=\"fas fa-tasks mr-1\"></i>Ver solicitudes\n            </a>");
            cabecera.CloseElement();
        }

        private void RenderContenido(RenderTreeBuilder contenido)
        {
            // Fixed notice telling the user that analysis continues after leaving the page, which
            // matches Procesar navigating away as soon as the job is created.
            contenido.AddMarkupContent(27, "<div class=\"alert alert-info d-flex align-items-start fs--1\" role=\"alert\"><i class=\"fas fa-info-circle mt-1 mr-2\"></i>\n            <div>\n                El análisis continúa en segundo plano. Después de enviar la imagen puedes\n                salir de esta página y consultar el progreso cuando quieras.\n            </div></div>\n\n        ");

            contenido.OpenElement(28, "div");
            contenido.AddAttribute(29, "class", "form-group");
            contenido.OpenComponent<InputLabel>(30);
            contenido.AddAttribute(31, "ChildContent", (RenderFragment)(label => label.AddContent(32, "Foto de la etiqueta")));
            contenido.CloseComponent();
            // Raw markup with no Blazor event handler: file selection is handled entirely by the
            // JavaScript cropper, which finds this element by its id when attached.
            contenido.AddMarkupContent(33, "\n            <input id=\"labelFile\" type=\"file\" accept=\"image/*\" capture=\"environment\" class=\"form-control-file\">");
            contenido.CloseElement();
            contenido.AddMarkupContent(34, "\n\n        ");

            contenido.OpenElement(35, "div");
            contenido.AddAttribute(36, "class", "border rounded p-2 mb-3 bg-light");
            contenido.AddAttribute(37, "style", "max-height:520px; overflow:hidden;");
            // Starts hidden; the id is the second argument given to the cropper's attach call.
            contenido.AddMarkupContent(38, "<img id=\"labelImg\" style=\"max-width:100%; display:none;\">\n            ");
            contenido.OpenComponent<Texto>(39);
            contenido.AddComponentParameter(40, "Typo", Typo.body2);
            contenido.AddComponentParameter(41, "Class", "fs--1 text-500 mb-0");
            contenido.AddAttribute(42, "ChildContent", (RenderFragment)(aviso =>
                aviso.AddContent(43, ImagenCargada ? "" : "Aún no hay imagen seleccionada.")));
            contenido.CloseComponent();
            contenido.CloseElement();
            contenido.AddMarkupContent(44, "\n\n        ");

            contenido.OpenElement(45, "div");
            contenido.AddAttribute(46, "class", "form-row align-items-end");

            contenido.OpenElement(47, "div");
            contenido.AddAttribute(48, "class", "col-sm-auto");
            contenido.OpenComponent<Boton>(49);
            contenido.AddComponentParameter(50, "Class", "btn btn-falcon-default btn-sm");
            contenido.AddComponentParameter(51, "ButtonType", ButtonType.Button);
            contenido.AddComponentParameter(52, "Disabled", Enviando);
            // Negative degrees rotate left and positive rotate right; both buttons share Rotar and
            // differ only in the sign.
            contenido.AddComponentParameter(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Rotar(-90)));
            contenido.AddAttribute(54, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(55);
                boton.AddComponentParameter(56, "Icon", "fas fa-undo mr-1");
                boton.CloseComponent();
                boton.AddMarkupContent(57, "Girar izq.\n                ");
            }));
            contenido.CloseComponent();
            contenido.AddMarkupContent(58, "\n                ");
            contenido.OpenComponent<Boton>(59);
            contenido.AddComponentParameter(60, "Class", "btn btn-falcon-default btn-sm ml-1");
            contenido.AddComponentParameter(61, "ButtonType", ButtonType.Button);
            contenido.AddComponentParameter(62, "Disabled", Enviando);
            contenido.AddComponentParameter(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Rotar(90)));
            contenido.AddAttribute(64, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(65);
                boton.AddComponentParameter(66, "Icon", "fas fa-redo mr-1");
                boton.CloseComponent();
                boton.AddMarkupContent(67, "Girar der.\n                ");
            }));
            contenido.CloseComponent();
            contenido.CloseElement();
            contenido.AddMarkupContent(68, "\n            ");

            contenido.OpenElement(69, "div");
            contenido.AddAttribute(70, "class", "col-sm-3");
            contenido.OpenComponent<InputLabel>(71);
            contenido.AddAttribute(72, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(73, "Tamaño máx. (px)")));
            contenido.CloseComponent();
            contenido.AddMarkupContent(74, "\n                ");
            contenido.OpenElement(75, "input");
            contenido.AddAttribute(76, "type", "number");
            contenido.AddAttribute(77, "min", "200");
            contenido.AddAttribute(78, "max", "1024");
            contenido.AddAttribute(79, "step", "50");
            contenido.AddAttribute(80, "class", "form-control form-control-sm");
            contenido.AddAttribute(81, "disabled", Enviando);
            // The value is formatted with the invariant culture to match the binder below, so the
            // number round-trips the same way whatever the browser locale is.
            contenido.AddAttribute(82, "value", BindConverter.FormatValue(MaxEdge, CultureInfo.InvariantCulture));
            contenido.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => MaxEdge = value, MaxEdge, CultureInfo.InvariantCulture));
            // Tells the diff that the browser itself updates "value" through onchange, so Blazor
            // tracks the user's edit instead of treating its own last value as current.
            contenido.SetUpdatesAttributeName("value");
            contenido.CloseElement();
            contenido.CloseElement();
            contenido.AddMarkupContent(84, "\n            ");

            contenido.OpenElement(85, "div");
            contenido.AddAttribute(86, "class", "col d-flex justify-content-end mt-3 mt-sm-0");
            contenido.OpenComponent<Boton>(87);
            contenido.AddComponentParameter(88, "Class", "btn btn-falcon-default btn-sm mr-2");
            contenido.AddComponentParameter(89, "ButtonType", ButtonType.Button);
            contenido.AddComponentParameter(90, "Disabled", Enviando);
            contenido.AddComponentParameter(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Limpiar));
            contenido.AddAttribute(92, "ChildContent", (RenderFragment)(boton =>
                boton.AddMarkupContent(93, "\n                    Limpiar\n                ")));
            contenido.CloseComponent();
            contenido.AddMarkupContent(94, "\n                ");
            contenido.OpenComponent<Boton>(95);
            contenido.AddComponentParameter(96, "Class", "btn btn-primary btn-sm");
            contenido.AddComponentParameter(97, "ButtonType", ButtonType.Button);
            contenido.AddComponentParameter(98, "Disabled", Enviando);
            contenido.AddComponentParameter(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Procesar));
            contenido.AddAttribute(100, "ChildContent", (RenderFragment)(boton =>
            {
                // The button content depends on Enviando, so the same button shows a spinner while
                // the request runs and the play icon otherwise.
                if (Enviando)
                {
                    boton.AddMarkupContent(101, "<span class=\"spinner-border spinner-border-sm mr-2\" role=\"status\"></span>\n                        ");
                    boton.AddMarkupContent(102, "<span>Creando solicitud...</span>");
                }
                else
                {
                    boton.OpenComponent<Icono>(103);
                    boton.AddComponentParameter(104, "Icon", "fas fa-play mr-1");
                    boton.CloseComponent();
                    boton.AddMarkupContent(105, "\n                        ");
                    boton.AddMarkupContent(106, "<span>Procesar en segundo plano</span>");
                }
            }));
            contenido.CloseComponent();
            contenido.CloseElement();

            contenido.CloseElement();

            // The extra progress panel exists only while Enviando is true; no frames are emitted
            // for it otherwise.
            if (Enviando)
            {
                contenido.OpenElement(107, "div");
                contenido.AddAttribute(108, "class", "text-center border-top mt-4 pt-4");
                contenido.OpenComponent<BarraProgresivaCircular>(109);
                contenido.AddComponentParameter(110, "IsLoading", true);
                contenido.CloseComponent();
                contenido.AddMarkupContent(111, "\n                ");
                contenido.AddMarkupContent(112, "<p class=\"fs--1 text-500 mt-2 mb-0\">Guardando la imagen y creando tu solicitud…</p>");
                contenido.CloseElement();
            }
        }

        /// <summary>
        /// Attaching happens after the first render because the file input and image exist in the
        /// DOM only after that; later renders skip it, so the cropper is attached once per
        /// component instance.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await JS.InvokeVoidAsync("shippingLabelCropper.attach", "labelFile", "labelImg");
            }
        }

        /// <summary>
        /// ImagenCargada is set before the interop call, so the notice clears on the re-render that
        /// follows this event handler whatever the cropper does.
        /// </summary>
        private async Task Rotar(int deg)
        {
            ImagenCargada = true;
            await JS.InvokeVoidAsync("shippingLabelCropper.rotate", deg);
        }

        /// <summary>
        /// Clears the flag so the "no image" notice comes back, then asks the cropper to reset its
        /// own state.
        /// </summary>
        private async Task Limpiar()
        {
            ImagenCargada = false;
            await JS.InvokeVoidAsync("shippingLabelCropper.reset");
        }

        /// <summary>
        /// Procesar reads the crop first. A null, empty or whitespace result shows an error and
        /// returns before Enviando or the network are touched. Otherwise it posts a job request,
        /// and then either shows the server's error body or navigates to the job list.
        /// </summary>
        private async Task Procesar()
        {
            // MaxEdge is read at call time, so the last value committed by the number input's
            // change event is the one used, for example 300 if it was never edited.
            var base64 = await JS.InvokeAsync<string>("shippingLabelCropper.getCropped", MaxEdge);
            if (string.IsNullOrWhiteSpace(base64))
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona una foto y recorta la etiqueta antes de procesar.");
                return;
            }

            Enviando = true;
            StateHasChanged();
            try
            {
                // MediaType is always "image/jpeg", whatever the cropper produced.
                var request = new OcrLabelRequestDTO { ImageBase64 = base64, MediaType = "image/jpeg" };
                var resp = await repositorio.Post<OcrLabelRequestDTO, ShippingLabelOcrJobCreatedDTO>(
                    "api/tools/shipping-label/jobs", request);

                // On a failed response the server body is shown as the message and the user stays
                // on the page; the finally block then re-enables the controls.
                if (resp.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                    return;
                }

                // Uses the null-forgiving operator because a non-error response is expected to
                // carry a body; the new JobId goes to the list page as the "job" query parameter.
                Navigation.NavigateTo($"/herramientas/etiqueta-ocr/solicitudes?job={resp.Response!.JobId}");
            }
            finally
            {
                // Runs on success, on a handled error and when Post throws; in that last case the
                // exception still propagates after the controls are re-enabled.
                Enviando = false;
            }
        }

        /// <summary>
        /// Asks the cropper to tear down when the component is disposed, and swallows any exception
        /// so that disposal never fails from this call.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try { await JS.InvokeVoidAsync("shippingLabelCropper.destroy"); }
            catch { /* no-op */ }
        }
    }
}
