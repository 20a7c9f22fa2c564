/*
 * Builds an admin form by hand with RenderTreeBuilder, laid out as three cards plus a
 * quick-supplier dialog. Field values live in private properties and in PaqueteForm objects, and
 * ValueChanged callbacks update them. Helper methods emit repeated markup, each inside its own
 * region. Photos arrive from an upload dialog whose close event is sent either to one package or
 * to the shipment list through _fotoTarget. Suppliers created in the dialog are posted, added to
 * the shared supplier list and selected on the package that opened it. Guardar validates the form,
 * maps it into the shared ReciboImportacion model with child packages and photos, posts it and
 * leaves the page on success.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;

namespace Brimezo.Client.Pages.inventario
{
    /// <summary>
    /// The route has no parameter, so the page always starts a new, empty receipt, and only users
    /// in the admin role can reach it.
    /// </summary>
    [Route("/recibo-importacion/nuevo")]
    [Authorize(Roles = "admin")]
    public class FormularioReciboImportacion : ComponentBase
    {
        /// <summary>
        /// Required: Guardar rejects null or whitespace and sends the value trimmed.
        /// </summary>
        private string NumeroGuia { get; set; }
        private string Transportista { get; set; }
        private string Descripcion { get; set; }
        private string Comentarios { get; set; }
        /// <summary>
        /// The parcel count declared on arrival, separate from how many package rows exist; it
        /// starts at 1 and is raised to at least 1 before saving.
        /// </summary>
        private int Bultos { get; set; } = 1;
        /// <summary>
        /// Local time when the component is created; the date input shows it to the minute.
        /// </summary>
        private DateTime Fecha { get; set; } = DateTime.Now;
        /// <summary>
        /// Filled once on init and appended to by the quick-supplier dialog; every package's
        /// Select2 reads this same list, so a supplier added from one package can be chosen in all
        /// of them.
        /// </summary>
        private List<Cliente> ListaProveedores { get; set; } = new List<Cliente>();
        /// <summary>
        /// Starts with one empty package so the form is ready to fill; rows are added and removed
        /// in place, and their order is the order sent to the server.
        /// </summary>
        private List<PaqueteForm> Paquetes { get; set; } = new List<PaqueteForm>() { new PaqueteForm() };
        /// <summary>
        /// Photos of the shipment as a whole, kept apart from each package's own Fotos list.
        /// </summary>
        private List<ReciboFotoDTO> Fotos { get; set; } = new List<ReciboFotoDTO>();
        /// <summary>
        /// True while Guardar's post is pending; it disables the save button and changes its label.
        /// </summary>
        private bool Guardando;

        [Inject] private IRepositorio repositorio { get; set; }
        /// <summary>
        /// Hosts the upload dialog; its OnClose event hands the uploaded file id back to
        /// ModalFotoCerrado.
        /// </summary>
        [Inject] private Brimezo.Client.BrimezoBlazor.Componentes.Modal.IModalService modal { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }

        /// <summary>
        /// The top-level components use sequence numbers 0, 3, 6 and 9; each ChildContent lambda
        /// gets its own builder, so numbering restarts at 0 inside it without clashing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Datos de llegada de la guía.
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(0);
                tarjeta.AddAttribute(1, "Class", "card-header");
                tarjeta.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
                {
                    Titulo(cabecera, 0, Typo.h5, "mb-0", "Recibo de importación");
                    Titulo(cabecera, 1, Typo.normal, "fs--1 text-500 mb-0", "Registra la llegada de paquetería antes de la recepción formal");
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(3);
                tarjeta.AddAttribute(4, "Class", "card-body bg-light border-top");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(0, "div");
                    contenido.AddAttribute(1, "class", "form-row");
                    // Each GrupoTexto call takes one sequence number here and numbers its own
                    // frames inside a region.
                    GrupoTexto(contenido, 2, "col-12 col-sm-6", "numero-guia", "Número de guía *", NumeroGuia, v => NumeroGuia = v, placeholder: "Número de guía o tracking");
                    GrupoTexto(contenido, 3, "col-12 col-sm-6", "transportista", "Transportista", Transportista, v => Transportista = v, placeholder: "DHL, FedEx, Estafeta...");
                    contenido.CloseElement();

                    contenido.OpenElement(4, "div");
                    contenido.AddAttribute(5, "class", "form-row");
                    contenido.OpenElement(6, "div");
                    contenido.AddAttribute(7, "class", "col-12 col-sm-6");
                    contenido.OpenElement(8, "div");
                    contenido.AddAttribute(9, "class", "form-group");
                    Etiqueta(contenido, 10, "bultos", "Bultos");
                    contenido.OpenComponent<CampoNumero<int>>(11);
                    contenido.AddAttribute(12, "Id", "bultos");
                    contenido.AddAttribute(13, "Min", 1);
                    contenido.AddAttribute(14, "Value", Bultos);
                    // Every change from the number field writes back into Bultos and re-renders
                    // the page.
                    contenido.AddAttribute(15, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Bultos = v));
                    contenido.CloseComponent();
                    contenido.CloseElement();
                    contenido.CloseElement();

                    contenido.OpenElement(16, "div");
                    contenido.AddAttribute(17, "class", "col-12 col-sm-6");
                    contenido.OpenElement(18, "div");
                    contenido.AddAttribute(19, "class", "form-group");
                    Etiqueta(contenido, 20, "fecha", "Fecha de recepción");
                    contenido.OpenElement(21, "input");
                    contenido.AddAttribute(22, "id", "fecha");
                    contenido.AddAttribute(23, "type", "datetime-local");
                    contenido.AddAttribute(24, "class", "form-control form-control-sm");
                    // The invariant culture keeps the value in the fixed form a datetime-local
                    // input reads, e.g. a time of 14:05 renders as T14:05 after the date, whatever
                    // the app culture.
                    contenido.AddAttribute(25, "value", Fecha.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture));
                    // Uses onchange instead of a two-way binding, so ActualizarFecha can ignore a
                    // value that doesn't parse rather than overwrite Fecha.
                    contenido.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ActualizarFecha));
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.CloseElement();

                    contenido.OpenElement(27, "div");
                    contenido.AddAttribute(28, "class", "form-row");
                    GrupoTexto(contenido, 29, "col-12", "descripcion", "Descripción", Descripcion, v => Descripcion = v, placeholder: "Descripción general del envío");
                    GrupoTexto(contenido, 30, "col-12", "comentarios", "Comentarios", Comentarios, v => Comentarios = v, filas: 3);
                    contenido.CloseElement();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // Paquetes recibidos.
            builder.OpenComponent<Card>(3);
            builder.AddAttribute(4, "Class", "card mb-3");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(tarjeta =>
            {
                CabeceraConAccion(tarjeta, 0, "Paquetes", "fa fa-plus mr-1", "Agregar paquete", AgregarPaquete);

                tarjeta.OpenComponent<CardContenido>(1);
                tarjeta.AddAttribute(2, "Class", "card-body p-0");
                tarjeta.AddAttribute(3, "ChildContent", (RenderFragment)(contenido =>
                {
                    // With no rows it shows a hint and returns before the loop; Guardar also
                    // refuses to save in this state.
                    if (Paquetes.Count == 0)
                    {
                        contenido.AddMarkupContent(0, "<div class=\"p-3 text-500 fs--1\">Agrega al menos un paquete recibido.</div>");
                        return;
                    }

                    // Every package reuses the same sequence numbers, so the key set below is what
                    // lets the diff match rows by identity instead of by position.
                    foreach (var paquete in Paquetes)
                    {
                        contenido.OpenElement(1, "div");
                        contenido.AddAttribute(2, "class", "border-bottom border-200 px-3 pt-3 pb-1");
                        // Keyed on the package's Guid, so removing a middle row drops only that
                        // row's frames and keeps the other rows' inputs and Select2 attached to
                        // their own package.
                        contenido.SetKey(paquete.Id);

                        contenido.OpenElement(3, "div");
                        contenido.AddAttribute(4, "class", "form-row");

                        contenido.OpenElement(5, "div");
                        contenido.AddAttribute(6, "class", "col-auto pt-2");
                        contenido.OpenElement(7, "span");
                        contenido.AddAttribute(8, "class", "badge badge-soft-info");
                        contenido.AddContent(9, "#");
                        // The position is recomputed on every render, so the badges renumber after
                        // a removal; removing #2 of three makes the former #3 show as #2.
                        contenido.AddContent(10, Paquetes.IndexOf(paquete) + 1);
                        contenido.CloseElement();
                        contenido.CloseElement();

                        // The lambda captures this package object, so typing writes straight into
                        // its Descripcion; the Guid in the id keeps label and input ids unique per
                        // row.
                        GrupoTexto(contenido, 11, "col-12 col-sm-5", $"paquete-desc-{paquete.Id}", "Descripción", paquete.Descripcion, v => paquete.Descripcion = v, placeholder: "Contenido del paquete");

                        contenido.OpenElement(12, "div");
                        contenido.AddAttribute(13, "class", "col-12 col-sm-4");
                        contenido.OpenElement(14, "div");
                        contenido.AddAttribute(15, "class", "form-group");
                        Etiqueta(contenido, 16, $"select-proveedor-{paquete.Id}", "Proveedor (presunto)");
                        contenido.OpenElement(17, "div");
                        contenido.AddAttribute(18, "class", "d-flex");
                        contenido.OpenElement(19, "div");
                        contenido.AddAttribute(20, "class", "flex-grow-1");
                        contenido.OpenComponent<Select2<Cliente>>(21);
                        contenido.AddAttribute(22, "Placeholder", "Seleccionar");
                        contenido.AddAttribute(23, "Id", $"select-proveedor-{paquete.Id}");
                        // All packages share ListaProveedores as their options.
                        contenido.AddAttribute(24, "Data", ListaProveedores);
                        contenido.AddAttribute(25, "TextExpression", (Func<Cliente, string>)(item => item.Nombre));
                        // Value, ValueChanged and ValueExpression together bind the component both
                        // ways to this package's Proveedor; ValueExpression names the bound
                        // property.
                        contenido.AddAttribute(26, "ValueExpression", (Expression<Func<Cliente>>)(() => paquete.Proveedor));
                        contenido.AddAttribute(27, "Value", paquete.Proveedor);
                        contenido.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, item => paquete.Proveedor = item));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        // Opens the quick-supplier dialog and remembers this package, so the new
                        // supplier is selected here once it is created.
                        RenderBoton(contenido, 29, "btn btn-falcon-default btn-sm ml-1 flex-shrink-0", () => AbrirModalProveedor(paquete), IconoTexto("fas fa-plus mr-1", "Nuevo"));
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        contenido.OpenElement(30, "div");
                        contenido.AddAttribute(31, "class", "col-auto pt-2");
                        // The removal runs through an EventCallback, which re-renders the page
                        // without an explicit StateHasChanged.
                        RenderBoton(contenido, 32, "btn btn-falcon-default btn-sm", () => Paquetes.Remove(paquete), IconoTexto("fas fa-times", null));
                        contenido.CloseElement();

                        contenido.CloseElement();

                        contenido.OpenElement(33, "div");
                        contenido.AddAttribute(34, "class", "form-row");
                        contenido.OpenElement(35, "div");
                        contenido.AddAttribute(36, "class", "col-12");
                        contenido.OpenElement(37, "div");
                        contenido.AddAttribute(38, "class", "form-group mb-2");
                        contenido.OpenElement(39, "div");
                        contenido.AddAttribute(40, "class", "d-flex align-items-center mb-1");
                        Etiqueta(contenido, 41, null, "Fotos", "mb-0 mr-2");
                        // Sends the uploaded photo to this package's own list.
                        RenderBoton(contenido, 42, "btn btn-falcon-default btn-sm", () => AgregarFoto(paquete), IconoTexto("fas fa-camera mr-1", "Agregar foto"));
                        contenido.CloseElement();
                        if (paquete.Fotos.Count == 0)
                        {
                            contenido.AddMarkupContent(43, "<div class=\"text-500 fs--2\">Sin fotos para este paquete.</div>");
                        }
                        else
                        {
                            // Smaller thumbnails than the shipment-level gallery.
                            ListaFotos(contenido, 44, paquete.Fotos, "width:64px;height:64px;object-fit:cover;", "top:2px;right:2px;padding:0 .3rem;");
                        }
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        contenido.CloseElement();
                    }
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // Fotos generales del envío y acciones.
            builder.OpenComponent<Card>(6);
            builder.AddAttribute(7, "Class", "card mb-3");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(tarjeta =>
            {
                // A null target sends the uploaded photo to the shipment-wide Fotos list.
                CabeceraConAccion(tarjeta, 0, "Fotos", "fas fa-camera mr-1", "Agregar foto", () => AgregarFoto(null));

                tarjeta.OpenComponent<CardContenido>(1);
                tarjeta.AddAttribute(2, "Class", "card-body");
                tarjeta.AddAttribute(3, "ChildContent", (RenderFragment)(contenido =>
                {
                    if (Fotos.Count == 0)
                    {
                        contenido.AddMarkupContent(0, "<div class=\"text-500 fs--1\">Aún no hay fotos. Usa \"Agregar foto\" para subirlas.</div>");
                        return;
                    }
                    ListaFotos(contenido, 1, Fotos, "width:96px;height:96px;object-fit:cover;", "top:2px;right:2px;padding:0 .35rem;");
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardAcciones>(4);
                tarjeta.AddAttribute(5, "Class", "card-footer border-top text-right");
                tarjeta.AddAttribute(6, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Boton>(0);
                    acciones.AddAttribute(1, "Class", "btn btn-primary btn-sm");
                    acciones.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
                    // Blocks a second click while a save is pending.
                    acciones.AddAttribute(3, "Disabled", Guardando);
                    // The label and the disabled state change on the render that follows Guardando
                    // becoming true.
                    acciones.AddAttribute(4, "ChildContent", IconoTexto("fas fa-check fs--2 mr-1", Guardando ? "Guardando..." : "Guardar recibo"));
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // Modal de alta rápida de proveedor.
            builder.OpenComponent<ModalContent>(9);
            // Visibility depends only on VerModalProveedor; opening and closing the dialog means
            // changing that flag and re-rendering.
            builder.AddAttribute(10, "EsVisible", VerModalProveedor);
            builder.AddAttribute(11, "Titulo", "Nuevo proveedor");
            builder.AddAttribute(12, "BotonesModal", ModalContent.TiposdeBoton.OkCancelar);
            builder.AddAttribute(13, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalProveedor));
            // Runs GuardarProveedor on submit; the dialog closes only when that method clears
            // VerModalProveedor after a successful post.
            builder.AddAttribute(14, "OnValidSubmit", EventCallback.Factory.Create(this, GuardarProveedor));
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenElement(0, "div");
                contenido.AddAttribute(1, "class", "form-row");
                // These inputs write into the NuevoProveedor fields, which AbrirModalProveedor
                // clears each time the dialog opens.
                GrupoTexto(contenido, 2, "col-12 col-sm-6", "prov-nombre", "Nombre *", NuevoProveedorNombre, v => NuevoProveedorNombre = v, placeholder: "Nombre", tipo: InputType.Text);
                GrupoTexto(contenido, 3, "col-12 col-sm-6", "prov-rfc", "Rfc (opcional)", NuevoProveedorRfc, v => NuevoProveedorRfc = v, placeholder: "Rfc", tipo: InputType.Text);
                GrupoTexto(contenido, 4, "col-12 col-sm-6", "prov-celular", "Celular", NuevoProveedorCelular, v => NuevoProveedorCelular = v, placeholder: "Celular", tipo: InputType.Text);
                GrupoTexto(contenido, 5, "col-12 col-sm-6", "prov-email", "Email", NuevoProveedorEmail, v => NuevoProveedorEmail = v, placeholder: "Email", tipo: InputType.Email);
                contenido.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // Loads every client and keeps only suppliers; on an error or a null body the list
            // stays empty and the selects show no options, with no message to the user.
            var proveedoresResponse = await repositorio.Get<List<Cliente>>("api/Cliente");
            if (!proveedoresResponse.Error && proveedoresResponse.Response != null)
            {
                ListaProveedores = proveedoresResponse.Response
                    .Where(x => x.ClienteProveedor == ClienteProveedor.Proveedor)
                    .ToList();
            }
        }

        /// <summary>
        /// The new PaqueteForm gets a fresh Id, so its row is keyed apart from the rest.
        /// </summary>
        private void AgregarPaquete() => Paquetes.Add(new PaqueteForm());

        private void ActualizarFecha(ChangeEventArgs e)
        {
            // Parses with the current culture; an empty or unrecognised value leaves Fecha
            // unchanged, so clearing the input does not clear the date.
            if (DateTime.TryParse(e.Value?.ToString(), out var nuevaFecha))
                Fecha = nuevaFecha;
        }

        // Adjuntar fotos.
        private PaqueteForm _fotoTarget;

        /// <summary>
        /// Stores the destination in _fotoTarget before showing the upload dialog, then subscribes
        /// to the service's OnClose; ModalFotoCerrado unsubscribes, so the handler runs once per
        /// opening and only one target is pending at a time.
        /// </summary>
        private void AgregarFoto(PaqueteForm target = null)
        {
            _fotoTarget = target;
            modal.Show<Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo.SubirArchivoDragDrop>("Subir Archivo");
            modal.OnClose += ModalFotoCerrado;
        }

        /// <summary>
        /// Picks the destination list, then adds one photo only when the dialog returned a usable
        /// file id.
        /// </summary>
        private void ModalFotoCerrado(ModalResult modalResult)
        {
            // Unsubscribing first stops a later close from calling this handler again.
            modal.OnClose -= ModalFotoCerrado;
            var target = _fotoTarget;
            _fotoTarget = null;
            // If the target package was removed while the dialog was open, the photo goes to the
            // shipment list instead of to an object that is no longer saved.
            var lista = target != null && Paquetes.Contains(target) ? target.Fotos : Fotos;

            // Only a result that isn't cancelled and whose data parses as a non-empty Guid adds a
            // photo; anything else just re-renders.
            if (!modalResult.Cancelled && modalResult.Data != null
                && Guid.TryParse(modalResult.Data.ToString(), out Guid archivoId)
                && archivoId != Guid.Empty)
            {
                // The name counts the list before the add: with two photos already there, the new
                // one is "Foto 3". Names are not renumbered after a removal, so they can repeat.
                lista.Add(new ReciboFotoDTO
                {
                    ArchivoId = archivoId,
                    NombreArchivo = $"Foto {lista.Count + 1}"
                });
            }
            // Needed because this close event does not arrive through an EventCallback of this
            // component, so Blazor would not re-render on its own.
            StateHasChanged();
        }

        /// <summary>
        /// The caller passes the exact list the photo was rendered from, so one helper serves
        /// packages and the shipment list; the button's EventCallback triggers the re-render.
        /// </summary>
        private void QuitarFoto(ReciboFotoDTO foto, List<ReciboFotoDTO> lista) => lista.Remove(foto);

        // Alta rápida de proveedor desde el recibo, sin salir del formulario.
        private bool VerModalProveedor;
        /// <summary>
        /// Stops a second submit while the supplier post is pending.
        /// </summary>
        private bool GuardandoProveedor;
        /// <summary>
        /// The package that opened the dialog; it receives the created supplier.
        /// </summary>
        private PaqueteForm _proveedorTarget;
        private string NuevoProveedorNombre;
        private string NuevoProveedorRfc;
        private string NuevoProveedorCelular;
        private string NuevoProveedorEmail;

        /// <summary>
        /// Clears the previous entry so each opening starts blank, then shows the dialog.
        /// </summary>
        private void AbrirModalProveedor(PaqueteForm paquete)
        {
            _proveedorTarget = paquete;
            NuevoProveedorNombre = null;
            NuevoProveedorRfc = null;
            NuevoProveedorCelular = null;
            NuevoProveedorEmail = null;
            VerModalProveedor = true;
        }

        /// <summary>
        /// Called on close or cancel; typed values stay in the fields until the next opening clears
        /// them.
        /// </summary>
        private void CerrarModalProveedor() => VerModalProveedor = false;

        private async Task GuardarProveedor()
        {
            // The name is checked before the busy guard, and the dialog stays open so the user can
            // correct it.
            if (string.IsNullOrWhiteSpace(NuevoProveedorNombre))
            {
                await mostrarMensajes.MostrarMensajeError("El nombre es requerido");
                return;
            }
            if (GuardandoProveedor) return;

            GuardandoProveedor = true;
            try
            {
                // All values are trimmed, and optional fields that are blank or whitespace are
                // sent as null rather than as empty strings.
                var dto = new CrearProveedorRapidoDTO
                {
                    Nombre = NuevoProveedorNombre.Trim(),
                    Rfc = string.IsNullOrWhiteSpace(NuevoProveedorRfc) ? null : NuevoProveedorRfc.Trim(),
                    Celular = string.IsNullOrWhiteSpace(NuevoProveedorCelular) ? null : NuevoProveedorCelular.Trim(),
                    Email = string.IsNullOrWhiteSpace(NuevoProveedorEmail) ? null : NuevoProveedorEmail.Trim()
                };

                // The server replies with the new supplier's Guid.
                var response = await repositorio.Post<CrearProveedorRapidoDTO, Guid>("api/ReciboImportacion/proveedor", dto);
                if (response.Error)
                {
                    // Shows the server's response body as the error and leaves the dialog open
                    // with the entered data.
                    await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                    return;
                }

                // Built locally from the values sent and the returned id, instead of reloading the
                // supplier list.
                var creado = new Cliente
                {
                    ClienteId = response.Response,
                    Nombre = dto.Nombre,
                    Rfc = dto.Rfc,
                    Celular = dto.Celular,
                    Email = dto.Email,
                    ClienteProveedor = ClienteProveedor.Proveedor
                };
                ListaProveedores.Add(creado);
                // Selects the new supplier on the package that opened the dialog.
                if (_proveedorTarget != null) _proveedorTarget.Proveedor = creado;
                VerModalProveedor = false;
                await mostrarMensajes.MostrarMensajeExitoso("Proveedor creado");
            }
            finally
            {
                // Runs on success, on error and on early return, so the dialog can always be
                // submitted again.
                GuardandoProveedor = false;
            }
        }

        /// <summary>
        /// Checks the guide number, then that at least one package exists; any failure shows a
        /// message and sends nothing.
        /// </summary>
        private async Task Guardar()
        {
            if (string.IsNullOrWhiteSpace(NumeroGuia))
            {
                await mostrarMensajes.MostrarMensajeError("El número de guía es requerido");
                return;
            }
            if (Paquetes.Count == 0)
            {
                await mostrarMensajes.MostrarMensajeError("Agrega al menos un paquete recibido");
                return;
            }
            // Bultos is sent as at least 1 even if the field holds 0 or a negative number.
            if (Bultos < 1) Bultos = 1;

            // Set before the first await, so the render that happens at that await already shows
            // the disabled "Guardando..." button.
            Guardando = true;
            try
            {
                // Guía padre solo con datos de llegada; cada paquete recibido es una fila hija.
                var recibo = new Brimezo.Shared.Models.Inventario.ReciboImportacion
                {
                    NumeroGuia = NumeroGuia.Trim(),
                    Transportista = Transportista,
                    Bultos = Bultos,
                    FechaRecepcion = Fecha,
                    Descripcion = Descripcion,
                    Comentarios = Comentarios,
                    Paquetes = Paquetes.Select(x => new Brimezo.Shared.Models.Inventario.ReciboImportacionPaquete
                    {
                        Descripcion = x.Descripcion,
                        ProveedorClienteId = x.Proveedor?.ClienteId,
                        Fotos = x.Fotos.Select(f => new Brimezo.Shared.Models.Inventario.ReciboImportacionFoto
                        {
                            ArchivoId = f.ArchivoId,
                            NombreArchivo = f.NombreArchivo
                        }).ToList()
                    }).ToList(),
                    Fotos = Fotos.Select(f => new Brimezo.Shared.Models.Inventario.ReciboImportacionFoto
                    {
                        ArchivoId = f.ArchivoId,
                        NombreArchivo = f.NombreArchivo
                    }).ToList()
                };

                // Posts the whole receipt with its packages and photos in one request; the
                // returned Guid is not used.
                var response = await repositorio.Post<Brimezo.Shared.Models.Inventario.ReciboImportacion, Guid>("api/ReciboImportacion", recibo);
                if (response.Error)
                {
                    // On error the form keeps all entered data so the user can retry.
                    await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                    return;
                }

                await mostrarMensajes.MostrarMensajeExitoso("Recibo de importación guardado");
                // The relative path resolves against the app's base URI; leaving the page discards
                // the form state.
                navigationManager.NavigateTo("recibos-importacion");
            }
            finally
            {
                // Cleared on every exit, so the button is enabled again after an error.
                Guardando = false;
            }
        }

        /// <summary>
        /// Returns a fragment instead of writing directly, so it can be passed as a button's
        /// ChildContent; a null text renders the icon alone, as the remove buttons do.
        /// </summary>
        private static RenderFragment IconoTexto(string icono, string texto) => builder =>
        {
            builder.OpenComponent<Icono>(0);
            builder.AddAttribute(1, "Icon", icono);
            builder.CloseComponent();
            if (texto != null) builder.AddContent(2, texto);
        };

        /// <summary>
        /// Each helper opens a region, which gives its frames their own sequence-number space;
        /// inner numbers restart at 0 without colliding with the caller's.
        /// </summary>
        private static void Titulo(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Texto>(0);
            builder.AddAttribute(1, "Typo", typo);
            builder.AddAttribute(2, "Class", clase);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The for attribute and Class are added only when given; the Fotos label passes no id.
        /// </summary>
        private static void Etiqueta(RenderTreeBuilder builder, int secuencia, string id, string texto, string clase = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<InputLabel>(0);
            if (id != null) builder.AddAttribute(1, "for", id);
            if (clase != null) builder.AddAttribute(2, "Class", clase);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a column, a form group, a label and a text field; InputType, Placeholder and
        /// Rows are added only when given, so the field keeps its own defaults otherwise. asignar
        /// is wrapped in an EventCallback, so each change re-renders the page.
        /// </summary>
        private void GrupoTexto(RenderTreeBuilder builder, int secuencia, string columna, string id, string etiqueta,
            string valor, Action<string> asignar, string placeholder = null, int? filas = null, InputType? tipo = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", columna);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-group");
            Etiqueta(builder, 4, id, etiqueta);
            builder.OpenComponent<CampoTexto<string>>(5);
            builder.AddAttribute(6, "Id", id);
            if (tipo.HasValue) builder.AddAttribute(7, "InputType", tipo.Value);
            if (placeholder != null) builder.AddAttribute(8, "Placeholder", placeholder);
            if (filas.HasValue) builder.AddAttribute(9, "Rows", filas.Value);
            builder.AddAttribute(10, "Value", valor);
            builder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<string>(this, asignar));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// ButtonType.Button keeps the button from submitting any enclosing form; the Action is
        /// wrapped in an EventCallback on this component, so the page re-renders after every click.
        /// </summary>
        private void RenderBoton(RenderTreeBuilder builder, int secuencia, string clase, Action alClick, RenderFragment contenido, string estilo = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Boton>(0);
            builder.AddAttribute(1, "Class", clase);
            builder.AddAttribute(2, "ButtonType", ButtonType.Button);
            if (estilo != null) builder.AddAttribute(3, "Style", estilo);
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, alClick));
            builder.AddAttribute(5, "ChildContent", contenido);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// A card header with the title in a growing column and a single action button in an
        /// auto-width column; the packages and photos cards both use it.
        /// </summary>
        private void CabeceraConAccion(RenderTreeBuilder builder, int secuencia, string titulo, string icono, string texto, Action accion)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<CardCabecera>(0);
            builder.AddAttribute(1, "Class", "card-header");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(0, "div");
                cabecera.AddAttribute(1, "class", "row align-items-center");
                cabecera.OpenElement(2, "div");
                cabecera.AddAttribute(3, "class", "col");
                Titulo(cabecera, 4, Typo.h5, "mb-0", titulo);
                cabecera.CloseElement();
                cabecera.OpenElement(5, "div");
                cabecera.AddAttribute(6, "class", "col-auto");
                RenderBoton(cabecera, 7, "btn btn-falcon-default btn-sm", accion, IconoTexto(icono, texto));
                cabecera.CloseElement();
                cabecera.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Each photo links to its original image in a new tab and shows a thumbnail with a
        /// FallbackSrc; the entries carry no keys, so the diff matches them by position.
        /// </summary>
        private void ListaFotos(RenderTreeBuilder builder, int secuencia, List<ReciboFotoDTO> lista, string estiloImagen, string estiloBoton)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-wrap");
            foreach (var foto in lista)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "position-relative mr-2 mb-2");
                builder.OpenElement(4, "a");
                builder.AddAttribute(5, "href", $"/api/Imagenes/original/{foto.ArchivoId}/");
                builder.AddAttribute(6, "target", "_blank");
                builder.OpenComponent<Imagen>(7);
                builder.AddAttribute(8, "Class", "rounded border");
                builder.AddAttribute(9, "Style", estiloImagen);
                builder.AddAttribute(10, "Src", $"/api/Imagenes/thumb/{foto.ArchivoId}/");
                builder.AddAttribute(11, "FallbackSrc", "/Img/img_notfound.png");
                builder.AddAttribute(12, "Alt", foto.NombreArchivo);
                builder.CloseComponent();
                builder.CloseElement();
                // The remove button captures this photo and the list it belongs to.
                RenderBoton(builder, 13, "btn btn-falcon-default btn-sm position-absolute", () => QuitarFoto(foto, lista), IconoTexto("fas fa-times", null), estiloBoton);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        // Un paquete dentro del recibo: qué es, de quién viene y sus fotos.
        private class PaqueteForm
        {
            /// <summary>
            /// Generated per instance and never sent to the server; it only keys the row and makes
            /// element ids unique.
            /// </summary>
            public Guid Id { get; } = Guid.NewGuid();
            public string Descripcion { get; set; }
            /// <summary>
            /// Null until a supplier is chosen; Guardar then sends a null ProveedorClienteId.
            /// </summary>
            public Cliente Proveedor { get; set; }
            /// <summary>
            /// Kept apart from the shipment-level Fotos and mapped into this package's own photo
            /// rows on save.
            /// </summary>
            public List<ReciboFotoDTO> Fotos { get; set; } = new List<ReciboFotoDTO>();
        }
    }
}
