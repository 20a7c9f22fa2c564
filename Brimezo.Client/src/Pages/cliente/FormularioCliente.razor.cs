/*
 * Renders an EditForm over the bound Cliente in hand-written render tree code: a main data card, a
 * side options card, and one card per address and per contact, with every field writing straight
 * into Cliente through value-changed callbacks. On initialization it loads the catalogue of
 * adjustment types and the current client's saved adjustments, then merges them so every type gets
 * a dropdown. Adjustment choices are kept one per type in ListaConceptosSeleccionados and pushed
 * to the parent through OnSelectedClienteConfiguracionAjuste. Uploading a CSF PDF posts it to the
 * server for parsing and copies the returned RFC, names, person type, fiscal address and régimen
 * into Cliente. For an existing client, the import also saves the régimen and the document right
 * away.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble;
using Brimezo.Client.BrimezoBlazor.Componentes.DropDownConceptos;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Nomina;
using System.Linq.Expressions;
using System.Net;
using BlazorInputFile;
using System.Text.RegularExpressions;

namespace Brimezo.Client.Pages.cliente
{
    /// <summary>
    /// Markup is built in BuildRenderTree and helper methods rather than Razor markup, so every
    /// element and component carries an explicit sequence number; helpers open regions so their
    /// numbering can restart at 0.
    /// </summary>
    public class FormularioCliente : ComponentBase
    {
        /// <summary>
        /// Edited in place: every field callback assigns directly into this object. Rendering
        /// dereferences it, its Direccion list and its Contacto list without null checks, so it
        /// must be set, with both lists non-null, before the first render.
        /// </summary>
        [Parameter] 
        public Cliente? Cliente { get; set; }
        /// <summary>
        /// True renders the title " Crear Cliente" and the invoicing-policy selector; false renders
        /// " Crear Proveedor" and omits the selector.
        /// </summary>
        [Parameter] 
        public bool ClienteOrProveedor {  get; set; }
        /// <summary>
        /// Switches which adjustment list and dropdown kind are used, shows the registration-date
        /// field, lifts the principal-contact lock, and, together with a non-empty ClienteId, makes
        /// CSF imports save the régimen and document immediately.
        /// </summary>
        [Parameter] 
        public bool Es_EditarCliente { get; set; }
        /// <summary>
        /// Raised by the EditForm only after DataAnnotations validation passes, when the Guardar
        /// submit button is pressed.
        /// </summary>
        [Parameter]
        public EventCallback OnValidSubmit { get; set; }
        /// <summary>
        /// Receives the whole ListaConceptosSeleccionados list, the same instance every time, after
        /// each selection, whether it comes from a dropdown or from a CSF import.
        /// </summary>
        [Parameter]
        public EventCallback<List<Concepto>> OnSelectedClienteConfiguracionAjuste {get; set;}
        /// <summary>
        /// Receives the uploaded CSF bytes after its data were applied to the form; it is raised in
        /// both create and edit mode whenever a handler is attached.
        /// </summary>
        [Parameter]
        public EventCallback<CsfUploadDTO> OnCsfDocumentoSeleccionado { get; set; }

        [Inject] 
        private IJSRuntime JS { get; set; } = null!;
        [Inject]
        private NavigationManager navigationManager { get; set; } = null!;
        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject]
        private IRepositorio repositorio { get; set; } = null!;
        /// <summary>
        /// Catalogue from api/Consola/AjustesConceptos. It stays null when that call fails, and
        /// create mode then renders no adjustment dropdowns.
        /// </summary>
        private List<ConfiguracionAjustes>? Configuraciones;
        /// <summary>
        /// The client's saved adjustments plus a placeholder for each catalogue type the client
        /// lacks. CargarDetallesdeConfiguracionEditar builds it, and ActualizarConfiguracionEditada
        /// updates it after a CSF régimen is saved.
        /// </summary>
        private List<ConfiguracionAjustes>? ConfiguracionesparaEditar;
        /// <summary>
        /// Holds at most one Concepto per Tipo, because SeleccionarConceptoCliente replaces the
        /// entry of the same Tipo instead of adding a second one.
        /// </summary>
        private List<Concepto> ListaConceptosSeleccionados = new List<Concepto>();
        /// <summary>
        /// While true, the options card shows "Leyendo CSF..." in place of MensajeCsf.
        /// </summary>
        private bool ImportandoCsf;
        private string? MensajeCsf;
        /// <summary>
        /// CSS classes for MensajeCsf. ImportarCsf sets them to danger, warning or success for each
        /// import.
        /// </summary>
        private string ClaseMensajeCsf = "text-success mt-2";

        /// <summary>
        /// Forwards the OnValidSubmit parameter as an EditContext callback. The ChildContent
        /// ignores the EditContext argument and always renders the same form.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", Cliente);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => RenderFormulario));
            builder.CloseComponent();
        }

        /// <summary>
        /// The validator is added first so the DataAnnotations rules on Cliente apply. Each address
        /// and contact card sits in its own region, so the fixed sequence numbers inside
        /// RenderDireccion and RenderContacto don't collide with this method's numbers, even though
        /// every loop pass reuses sequence 7 or 8.
        /// </summary>
        private void RenderFormulario(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            builder.OpenComponent<CardDoble>(1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cardDoble =>
            {
                cardDoble.OpenComponent<CardDobleIzquierda>(3);
                cardDoble.AddAttribute(4, "ChildContent", (RenderFragment)RenderTarjetaDatos);
                cardDoble.CloseComponent();
                cardDoble.OpenComponent<CardDobleDerecha>(5);
                cardDoble.AddAttribute(6, "ChildContent", (RenderFragment)RenderTarjetaOpciones);
                cardDoble.CloseComponent();
            }));
            builder.CloseComponent();

            // The loop goes by index because RenderDireccion needs it both for the card number and
            // for RemoveAt.
            for (var a = 0; a < Cliente!.Direccion.Count; a++)
            {
                builder.OpenRegion(7);
                RenderDireccion(builder, a);
                builder.CloseRegion();
            }

            for (var c = 0; c < Cliente.Contacto.Count; c++)
            {
                builder.OpenRegion(8);
                RenderContacto(builder, c);
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// Main data card: a header title, the client fields, and a submit-type Guardar button that
        /// makes the surrounding EditForm validate and raise OnValidSubmit.
        /// </summary>
        private void RenderTarjetaDatos(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(3);
                card.AddComponentParameter(4, "Class", "card-header");
                card.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
                    RenderTitulo(cabecera, ClienteOrProveedor ? " Crear Cliente" : " Crear Proveedor", "mb-0")));
                card.CloseComponent();

                card.OpenComponent<CardContenido>(6);
                card.AddComponentParameter(7, "Class", "card-body bg-light border-top");
                card.AddAttribute(8, "ChildContent", (RenderFragment)RenderDatosCliente);
                card.CloseComponent();

                card.OpenComponent<CardAcciones>(9);
                card.AddComponentParameter(10, "Class", "card-footer border-top text-right");
                card.AddAttribute(11, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Boton>(12);
                    acciones.AddComponentParameter(13, "Class", "btn btn-falcon-default btn-sm mr-2");
                    acciones.AddComponentParameter(14, "ButtonType", ButtonType.Submit);
                    acciones.AddAttribute(15, "ChildContent", (RenderFragment)(contenido =>
                    {
                        contenido.OpenComponent<Icono>(16);
                        contenido.AddComponentParameter(17, "Icon", "fas fa-check fs--2 mr-1");
                        contenido.CloseComponent();
                        contenido.AddContent(18, " Guardar");
                    }));
                    acciones.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Stateless heading helper shared by both cards; only the text and the Texto class vary.
        /// </summary>
        private static void RenderTitulo(RenderTreeBuilder builder, string texto, string clase)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row align-items-center");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            builder.OpenComponent<Texto>(4);
            builder.AddComponentParameter(5, "Typo", Typo.h5);
            builder.AddComponentParameter(6, "Class", clase);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(8, texto)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Lays out the fixed client fields in a single form-row. The adjustment dropdowns go into
        /// the same row inside a region, so their per-item sequence numbers don't clash with the
        /// column sequences 2 to 10.
        /// </summary>
        private void RenderDatosCliente(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            // Each field gets the value current at this render plus a setter lambda. The fragments
            // are rebuilt on every render, so the captured values stay up to date.
            RenderColumna(builder, 2, "col-sm-3", "nombre", "Nombre", false,
                CrearCampoTexto("nombre", "Nombre", InputType.Text, () => Cliente!.Nombre, Cliente!.Nombre, value => Cliente!.Nombre = value));
            RenderColumna(builder, 3, "col-sm-3", "celular", "Celular", false,
                CrearCampoTexto("celular", "Celular", InputType.Text, () => Cliente!.Celular, Cliente!.Celular, value => Cliente!.Celular = value));
            RenderColumna(builder, 4, "col-sm-3", "rfc", "Rfc", false,
                CrearCampoTexto("rfc", "Rfc", InputType.Text, () => Cliente!.Rfc, Cliente!.Rfc, value => Cliente!.Rfc = value));
            RenderColumna(builder, 5, "col-sm-3", "razon-social", "Razón Social", false,
                CrearCampoTexto("razon-social", "Razón Social", InputType.Text, () => Cliente!.Razon_social, Cliente!.Razon_social, value => Cliente!.Razon_social = value));
            RenderColumna(builder, 6, "col-sm-3", "email", "Email", false,
                CrearCampoTexto("email", "Email", InputType.Email, () => Cliente!.Email, Cliente!.Email, value => Cliente!.Email = value));
            // Teléfono is numeric and, unlike the text fields, gets no ValueExpression.
            RenderColumna(builder, 7, "col-sm-3", "telefono", "Teléfono", false,
                CrearCampoNumero<long>("telefono", "Teléfono", null, Cliente!.Telefono, value => Cliente!.Telefono = value));
            // A null InputType makes CrearCampoTexto skip that parameter, so CampoTexto keeps its
            // own default type.
            RenderColumna(builder, 8, "col-sm-3", "registropatronal", "Registro Patronal", false,
                CrearCampoTexto("registropatronal", "Registro Patronal", null, () => Cliente!.RegistroPatronal, Cliente!.RegistroPatronal, value => Cliente!.RegistroPatronal = value));
            // This checkbox has no label; saltoLinea puts a line break above it instead.
            RenderColumna(builder, 9, "col-sm-3", null, null, true,
                CrearCasilla("Fisico o Moral", false, Cliente!.FisicoMoral, value => Cliente!.FisicoMoral = value));

            // The policy selector appears only in client mode (ClienteOrProveedor true).
            if (ClienteOrProveedor)
            {
                RenderColumna(builder, 10, "col-sm-6", "modalidad-facturacion", "Política de facturación", false, RenderModalidadFacturacion);
            }

            builder.OpenRegion(11);
            RenderAjustes(builder);
            builder.CloseRegion();

            builder.CloseElement();
        }

        /// <summary>
        /// Binds ModalidadFacturacion through InputSelect with an explicit ValueExpression, which
        /// InputSelect needs in order to identify the field in the EditContext. Below it, a hint
        /// from DescripcionModalidadFacturacion describes the current choice, and for
        /// SiempreFactura an extra warning asks the user to also pick the UsoCFDI adjustment. Both
        /// texts follow a change on the next render.
        /// </summary>
        private void RenderModalidadFacturacion(RenderTreeBuilder builder)
        {
            builder.OpenComponent<InputSelect<ModalidadFacturacionCliente>>(0);
            builder.AddComponentParameter(1, "id", "modalidad-facturacion");
            builder.AddComponentParameter(2, "class", "form-control");
            builder.AddComponentParameter(3, "Value", Cliente!.ModalidadFacturacion);
            builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<ModalidadFacturacionCliente>(this, value => Cliente!.ModalidadFacturacion = value));
            builder.AddComponentParameter(5, "ValueExpression", (Expression<Func<ModalidadFacturacionCliente>>)(() => Cliente!.ModalidadFacturacion));
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(opciones =>
            {
                opciones.OpenElement(7, "option");
                // Each option's value is the enum member itself, and InputSelect parses the
                // selected string back into ModalidadFacturacionCliente.
                opciones.AddAttribute(8, "value", (object)ModalidadFacturacionCliente.SiempreFacturar);
                opciones.AddContent(9, "Siempre factura");
                opciones.CloseElement();
                opciones.OpenElement(10, "option");
                opciones.AddAttribute(11, "value", (object)ModalidadFacturacionCliente.PreguntarUsoCfdi);
                opciones.AddContent(12, "Preguntar G01 o G03 al facturar");
                opciones.CloseElement();
                opciones.OpenElement(13, "option");
                opciones.AddAttribute(14, "value", (object)ModalidadFacturacionCliente.NotaDeVenta);
                opciones.AddContent(15, "Nota de venta, sin factura");
                opciones.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenElement(16, "small");
            builder.AddAttribute(17, "class", "form-text text-muted");
            builder.AddContent(18, DescripcionModalidadFacturacion(Cliente.ModalidadFacturacion));
            builder.CloseElement();

            if (Cliente.ModalidadFacturacion == ModalidadFacturacionCliente.SiempreFacturar)
            {
                builder.OpenElement(19, "small");
                builder.AddAttribute(20, "class", "form-text text-warning");
                builder.AddContent(21, "También debe seleccionar el ajuste UsoCFDI que se aplicará automáticamente.");
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Uses the catalogue in create mode and the merged client list in edit mode; a null list
        /// renders nothing. Each entry becomes a half-width column with the type label and a
        /// dropdown preselected from ListaConceptosSeleccionados, so a régimen chosen by a CSF
        /// import shows up here.
        /// </summary>
        private void RenderAjustes(RenderTreeBuilder builder)
        {
            var configuraciones = Es_EditarCliente ? ConfiguracionesparaEditar : Configuraciones;
            if (configuraciones is null)
            {
                return;
            }

            foreach (var cadaTipoDeConcepto in configuraciones)
            {
                // Concepto is read without a null check. Placeholders added by
                // CargarDetallesdeConfiguracionEditar always carry a Concepto with Tipo set, so
                // they pass here.
                var tipo = cadaTipoDeConcepto.Concepto!.Tipo;

                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "col-sm-6");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "form-group");

                builder.OpenComponent<Texto>(4);
                builder.AddComponentParameter(5, "Typo", Typo.body2);
                builder.AddComponentParameter(6, "Class", "text-primary");
                builder.AddAttribute(7, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(8, tipo)));
                builder.CloseComponent();

                // Edit mode passes Cliente to DropDownConceptos and wires no callback from this
                // form. Create mode gets choices back through RecibirConceptoSeleccionado, which
                // stores them in ListaConceptosSeleccionados.
                if (Es_EditarCliente)
                {
                    builder.OpenComponent<DropDownConceptos>(9);
                    builder.AddComponentParameter(10, "TipoDeConcepto", tipo);
                    builder.AddComponentParameter(11, "Cliente", Cliente);
                    builder.AddComponentParameter(12, "ConceptoSeleccionado", ObtenerConceptoSeleccionado(tipo));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<DropDownAjustesCliente>(13);
                    builder.AddComponentParameter(14, "OnSelectedConcepto", EventCallback.Factory.Create<Concepto>(this, RecibirConceptoSeleccionado));
                    builder.AddComponentParameter(15, "TipoDeConcepto", tipo);
                    builder.AddComponentParameter(16, "ConceptoSeleccionado", ObtenerConceptoSeleccionado(tipo));
                    builder.CloseComponent();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Side card holding the add buttons and the CSF upload.
        /// </summary>
        private void RenderTarjetaOpciones(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(3);
                card.AddComponentParameter(4, "Class", "card-header");
                card.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera => RenderTitulo(cabecera, "Opciones", "mb-2")));
                card.CloseComponent();

                card.OpenComponent<CardContenido>(6);
                card.AddComponentParameter(7, "Class", "card-body border-top");
                card.AddAttribute(8, "ChildContent", (RenderFragment)RenderOpciones);
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The add buttons append an empty Direccion or Contacto, and the EventCallback's re-render
        /// makes the new card appear. They are plain buttons rather than submit buttons, so
        /// clicking them doesn't trigger validation.
        /// </summary>
        private void RenderOpciones(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Boton>(0);
            builder.AddComponentParameter(1, "Class", "btn btn-primary d-block w-100");
            builder.AddComponentParameter(2, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cliente!.Direccion.Add(new Direccion())));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(5);
                contenido.AddComponentParameter(6, "Icon", "fas fa-plus mr-1");
                contenido.AddComponentParameter(7, "data-fa-transform", "shrink-3");
                contenido.CloseComponent();
                contenido.AddContent(8, "Añadir Dirección");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(9, "<br>");

            builder.OpenComponent<Boton>(10);
            builder.AddComponentParameter(11, "Class", "btn btn-primary d-block w-100");
            builder.AddComponentParameter(12, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cliente!.Contacto.Add(new Contacto())));
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(15);
                contenido.AddComponentParameter(16, "Icon", "fas fa-plus mr-1");
                contenido.AddComponentParameter(17, "data-fa-transform", "shrink-3");
                contenido.CloseComponent();
                contenido.AddContent(18, "Añadir Contacto");
            }));
            builder.CloseComponent();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "border-top mt-3 pt-3");

            builder.OpenComponent<InputLabel>(21);
            builder.AddComponentParameter(22, "for", "csf");
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(24, "CSF")));
            builder.CloseComponent();

            // BlazorInputFile's InputFile passes the chosen files to ImportarCsf; accept narrows
            // the browser's file picker to PDFs.
            builder.OpenComponent<BlazorInputFile.InputFile>(25);
            builder.AddComponentParameter(26, "OnChange", EventCallback.Factory.Create<IFileListEntry[]>(this, ImportarCsf));
            builder.AddComponentParameter(27, "accept", ".pdf,application/pdf");
            builder.CloseComponent();

            // The progress text takes priority over the result message. MensajeCsf is also cleared
            // when an import starts, so an old result never shows during a new import.
            if (ImportandoCsf)
            {
                builder.OpenComponent<Texto>(28);
                builder.AddComponentParameter(29, "Typo", Typo.body2);
                builder.AddComponentParameter(30, "Class", "text-600 mt-2");
                builder.AddAttribute(31, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(32, "Leyendo CSF...")));
                builder.CloseComponent();
            }
            else if (!string.IsNullOrWhiteSpace(MensajeCsf))
            {
                builder.OpenComponent<Texto>(33);
                builder.AddComponentParameter(34, "Typo", Typo.body2);
                builder.AddComponentParameter(35, "Class", ClaseMensajeCsf);
                builder.AddAttribute(36, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(37, MensajeCsf)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Renders one address card. The setter lambdas close over the Direccion object, not the
        /// index, so edits reach the right item; RemoveAt uses the index captured at this render.
        /// </summary>
        private void RenderDireccion(RenderTreeBuilder builder, int indice)
        {
            var direccion = Cliente!.Direccion[indice];

            // The card title is "Dirección " followed by the 1-based number, e.g. index 0 shows
            // "Dirección 1". After a removal the remaining cards are renumbered on the next
            // render.
            RenderAbrirTarjeta(builder, 0, "Dirección ", indice + 1);

            RenderColumna(builder, 1, "col-sm-3", "calle", "Calle", false,
                CrearCampoTexto("calle", "Calle", InputType.Text, () => direccion.Calle, direccion.Calle, value => direccion.Calle = value));
            RenderColumna(builder, 2, "col-sm-3", "num-interno", "Número Interno", false,
                CrearCampoNumero("num-interno", "# Interno", () => direccion.Num_int, direccion.Num_int, value => direccion.Num_int = value));
            RenderColumna(builder, 3, "col-sm-3", "num-externo", "Número Externo", false,
                CrearCampoNumero("num-externo", "# Externo", () => direccion.Num_ext, direccion.Num_ext, value => direccion.Num_ext = value));
            RenderColumna(builder, 4, "col-sm-3", "colonia", "Colonia", false,
                CrearCampoTexto("colonia", "Colonia", InputType.Text, () => direccion.Colonia, direccion.Colonia, value => direccion.Colonia = value));
            RenderColumna(builder, 5, "col-sm-3", "codigo", "Código Postal", false,
                CrearCampoNumero("codigo", "Código Postal", () => direccion.Codigo_postal, direccion.Codigo_postal, value => direccion.Codigo_postal = value));
            RenderColumna(builder, 6, "col-sm-3", "ciudad", "Ciudad", false,
                CrearCampoTexto("ciudad", "Ciudad", InputType.Text, () => direccion.Ciudad, direccion.Ciudad, value => direccion.Ciudad = value));
            RenderColumna(builder, 7, "col-sm-3", "estado", "Estado", false,
                CrearCampoTexto("estado", "Estado", InputType.Text, () => direccion.Estado, direccion.Estado, value => direccion.Estado = value));
            RenderColumna(builder, 8, "col-sm-3", "nombre_direccion", "Nombre Direccion", false,
                CrearCampoTexto("nombre_direccion", "Nombre Dirección", InputType.Text, () => direccion.NombreDireccion, direccion.NombreDireccion, value => direccion.NombreDireccion = value));
            // Fiscal-address flag; AplicarDireccionCsf looks for the first address that has it
            // set.
            RenderColumna(builder, 9, "col-sm-3", null, null, false,
                CrearCasilla("Dirección Fiscal", false, direccion.Dir_Fiscal, value => direccion.Dir_Fiscal = value));
            RenderColumna(builder, 10, "col-sm-3", "remover", "Remover", false,
                CrearBotonRemover(() => Cliente!.Direccion.RemoveAt(indice)));

            RenderCerrarTarjeta(builder);
        }

        /// <summary>
        /// Contact card, with the same layout and closure rules as RenderDireccion. Input ids such
        /// as nombrecontacto and emailcontacto differ from the client card's nombre and email.
        /// </summary>
        private void RenderContacto(RenderTreeBuilder builder, int indice)
        {
            var contacto = Cliente!.Contacto[indice];

            RenderAbrirTarjeta(builder, 0, "Contacto ", indice + 1);

            RenderColumna(builder, 1, "col-sm-3", "nombre", "Nombre", false,
                CrearCampoTexto("nombrecontacto", "Nombre", InputType.Text, () => contacto.Nombre, contacto.Nombre, value => contacto.Nombre = value));
            RenderColumna(builder, 2, "col-sm-3", "ap-paterno", "Apellido Paterno", false,
                CrearCampoTexto("ap-paterno", "Apellido Paterno", InputType.Text, () => contacto.Ap_Paterno, contacto.Ap_Paterno, value => contacto.Ap_Paterno = value));
            RenderColumna(builder, 3, "col-sm-3", "ap-materno", "Apellido Materno", false,
                CrearCampoTexto("ap-materno", "Apellido Materno", InputType.Text, () => contacto.Ap_Materno, contacto.Ap_Materno, value => contacto.Ap_Materno = value));
            RenderColumna(builder, 4, "col-sm-3", "email", "Email", false,
                CrearCampoTexto("emailcontacto", "Email", InputType.Email, () => contacto.Email, contacto.Email, value => contacto.Email = value));
            // Puesto uses a raw select with manual binding. The value is formatted with
            // BindConverter, onchange parses it back to TipoDePuesto, and SetUpdatesAttributeName
            // tells the renderer that the browser itself changes the value attribute, so diffing
            // stays in step.
            RenderColumna(builder, 5, "col-sm-4", "puesto", "Puesto", false, puesto =>
            {
                puesto.OpenElement(0, "select");
                puesto.AddAttribute(1, "class", "custom-select custom-select-sm mb-3");
                puesto.AddAttribute(2, "value", BindConverter.FormatValue(contacto.TipoDePuesto));
                puesto.AddAttribute(3, "onchange", EventCallback.Factory.CreateBinder<TipoDePuesto>(this, value => contacto.TipoDePuesto = value, contacto.TipoDePuesto));
                puesto.SetUpdatesAttributeName("value");
                // One option per TipoDePuesto member, displayed by its enum name.
                foreach (var tipoDePuesto in System.Enum.GetValues<TipoDePuesto>())
                {
                    puesto.OpenElement(4, "option");
                    puesto.AddAttribute(5, "value", (object)tipoDePuesto);
                    puesto.AddContent(6, tipoDePuesto);
                    puesto.CloseElement();
                }
                puesto.CloseElement();
            });
            RenderColumna(builder, 6, "col-sm-4", "telefono", "Teléfono", false,
                CrearCampoTexto("telefonocontacto", "Teléfono", InputType.Text, () => contacto.Num_Telefono, contacto.Num_Telefono, value => contacto.Num_Telefono = value));
            RenderColumna(builder, 7, "col-sm-4", "celular", "Celular", false,
                CrearCampoTexto("celularcontacto", "Celular", InputType.Text, () => contacto.Num_Celular, contacto.Num_Celular, value => contacto.Num_Celular = value));

            // The registration date appears only in edit mode.
            if (Es_EditarCliente)
            {
                RenderColumna(builder, 8, "col-sm-3", "fecha_registro", "Fecha de Registro", false, fecha =>
                {
                    fecha.OpenComponent<InputFecha<DateTime?>>(0);
                    fecha.AddComponentParameter(1, "Value", contacto.Fecha_Registro);
                    fecha.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => contacto.Fecha_Registro = value));
                    fecha.CloseComponent();
                });
            }

            RenderColumna(builder, 9, "col-sm-2", null, null, true,
                CrearCasilla("Activo", false, contacto.Activo, value => contacto.Activo = value));

            // When creating a client with two or more contacts, every contact's principal checkbox
            // is disabled; with one contact, or in edit mode, it stays enabled. For example,
            // creating a client with 3 contacts gives 3 disabled boxes.
            var principalDeshabilitado = !Es_EditarCliente && Cliente.Contacto.Count > 1;
            RenderColumna(builder, 10, "col-sm-3", null, null, true,
                CrearCasilla("Es el contacto Principal?", principalDeshabilitado, contacto.Contacto_Principal, value => contacto.Contacto_Principal = value));

            RenderColumna(builder, 11, "col-sm-2", "remover", "Remover", true,
                CrearBotonRemover(() => Cliente!.Contacto.RemoveAt(indice)));

            RenderCerrarTarjeta(builder);
        }

        /// <summary>
        /// Opens a region and, inside it, the card, the header with the title and number, the
        /// card-body and a form-row. The region and the card, card-body and form-row divs are left
        /// open so the caller's columns land in the form-row. Every call must be followed by
        /// RenderCerrarTarjeta, whose three CloseElement calls close those divs before it closes
        /// the region.
        /// </summary>
        private static void RenderAbrirTarjeta(RenderTreeBuilder builder, int sequence, string titulo, int numero)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card mb-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-header");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row align-items-center");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col");
            builder.OpenElement(8, "h5");
            builder.AddAttribute(9, "class", "mb-0");
            builder.AddContent(10, titulo);
            builder.AddContent(11, numero);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "card-body bg-light border-top");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "form-row");
        }

        private static void RenderCerrarTarjeta(RenderTreeBuilder builder)
        {
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Wraps a field fragment in a Bootstrap column and a form-group inside its own region, so
        /// each caller can pass small sequence numbers. saltoLinea inserts a br before the content.
        /// The label renders only when etiqueta is non-null, and it points at etiquetaPara, which
        /// may be null.
        /// </summary>
        private static void RenderColumna(RenderTreeBuilder builder, int sequence, string columna, string? etiquetaPara, string? etiqueta, bool saltoLinea, RenderFragment campo)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", columna);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-group");

            if (saltoLinea)
            {
                builder.AddMarkupContent(4, "<br>");
            }

            if (etiqueta is not null)
            {
                builder.OpenComponent<InputLabel>(5);
                builder.AddComponentParameter(6, "for", etiquetaPara);
                builder.AddAttribute(7, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(8, etiqueta)));
                builder.CloseComponent();
            }

            builder.AddContent(9, campo);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds a CampoTexto fragment. InputType and ValueExpression are added only when given,
        /// so a null value leaves the component's defaults. ValueChanged has this component as its
        /// receiver, so the whole form re-renders with the new value after asignar runs.
        /// </summary>
        private RenderFragment CrearCampoTexto<TValue>(string id, string placeholder, InputType? tipo, Expression<Func<TValue>>? expresion, TValue valor, Action<TValue> asignar)
        {
            return builder =>
            {
                builder.OpenComponent<CampoTexto<TValue>>(0);
                builder.AddComponentParameter(1, "id", id);
                if (tipo.HasValue)
                {
                    builder.AddComponentParameter(2, "InputType", tipo.Value);
                }
                builder.AddComponentParameter(3, "placeholder", placeholder);
                if (expresion is not null)
                {
                    builder.AddComponentParameter(4, "ValueExpression", expresion);
                }
                builder.AddComponentParameter(5, "Value", valor);
                builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<TValue>(this, asignar));
                builder.CloseComponent();
            };
        }

        /// <summary>
        /// Numeric counterpart of CrearCampoTexto without an InputType; TValue follows the bound
        /// property, e.g. int for Teléfono.
        /// </summary>
        private RenderFragment CrearCampoNumero<TValue>(string id, string placeholder, Expression<Func<TValue>>? expresion, TValue valor, Action<TValue> asignar)
        {
            return builder =>
            {
                builder.OpenComponent<CampoNumero<TValue>>(0);
                builder.AddComponentParameter(1, "id", id);
                builder.AddComponentParameter(2, "placeholder", placeholder);
                if (expresion is not null)
                {
                    builder.AddComponentParameter(3, "ValueExpression", expresion);
                }
                builder.AddComponentParameter(4, "Value", valor);
                builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<TValue>(this, asignar));
                builder.CloseComponent();
            };
        }

        /// <summary>
        /// Checkbox fragment. The disabled parameter is passed only when true, so an enabled
        /// checkbox gets no such parameter at all.
        /// </summary>
        private RenderFragment CrearCasilla(string etiqueta, bool deshabilitado, bool valor, Action<bool> asignar)
        {
            return builder =>
            {
                builder.OpenComponent<CasillaVerificacion<bool>>(0);
                builder.AddComponentParameter(1, "Etiqueta", etiqueta);
                if (deshabilitado)
                {
                    builder.AddComponentParameter(2, "disabled", true);
                }
                builder.AddComponentParameter(3, "Value", valor);
                builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, asignar));
                builder.CloseComponent();
            };
        }

        /// <summary>
        /// Trash-icon button that runs remover through an EventCallback, so a re-render follows
        /// each removal.
        /// </summary>
        private RenderFragment CrearBotonRemover(Action remover)
        {
            return builder =>
            {
                builder.OpenComponent<BotonIcono>(0);
                builder.AddComponentParameter(1, "Class", "btn btn-danger btn-sm mr-1 mb-1");
                builder.AddComponentParameter(2, "ButtonType", ButtonType.Button);
                builder.AddComponentParameter(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, remover));
                builder.AddComponentParameter(4, "Icon", "fas fa-trash mr-1");
                builder.CloseComponent();
            };
        }

        /// <summary>
        /// Hint text for each policy; any other enum value gives an empty hint.
        /// </summary>
        private static string DescripcionModalidadFacturacion(ModalidadFacturacionCliente modalidad)
        {
            return modalidad switch
            {
                ModalidadFacturacionCliente.SiempreFacturar => "Al timbrar se usará el Uso CFDI configurado para este cliente.",
                ModalidadFacturacionCliente.PreguntarUsoCfdi => "Antes de timbrar se deberá elegir G01 - Adquisición de mercancías o G03 - Gastos en general.",
                ModalidadFacturacionCliente.NotaDeVenta => "Las órdenes del cliente se manejarán como nota de venta y el timbrado quedará bloqueado.",
                _ => string.Empty
            };
        }
      
        /// <summary>
        /// The order matters: the edit list merges in types from Configuraciones, so the catalogue
        /// must load first. Both calls also run in create mode, where the edit call uses whatever
        /// ClienteId Cliente holds.
        /// </summary>
        protected async override Task OnInitializedAsync()
        {
            await CargarDetallesdeConfiguracion();
            await CargarDetallesdeConfiguracionEditar();
        }

        /// <summary>
        /// A 404 navigates to the app root. Other errors show the response body and leave
        /// Configuraciones null.
        /// </summary>
        public async Task CargarDetallesdeConfiguracion()
        {
            var respuestaHTTP = await repositorio.Get<List<ConfiguracionAjustes>>("api/Consola/AjustesConceptos");

            if (respuestaHTTP.Error)
            {
                if (respuestaHTTP.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("", false);
                }
                else
                {
                    var mensajeError = await respuestaHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                Configuraciones = respuestaHTTP.Response;
            }
        }
        /// <summary>
        /// Dropdown callback in create mode; it forwards to the shared selection logic.
        /// </summary>
        private async Task RecibirConceptoSeleccionado(Concepto concepto)
        {
            await SeleccionarConceptoCliente(concepto);
        }
        /// <summary>
        /// Loads the client's saved adjustments and appends a placeholder for each catalogue type
        /// missing from them, matching types on Concepto.Tipo or, when Concepto is null, on
        /// TipoConcepto. For example, catalogue types A, B, C with only B saved gives B, A, C. A
        /// null response becomes an empty list; on error the list is left as it was.
        /// </summary>
        public async Task CargarDetallesdeConfiguracionEditar()
        {           
            var respuestaHTTP = await repositorio.Get<List<ConfiguracionAjustes>>($"api/Consola/AjustesparaFacturar/{Cliente!.ClienteId}");

            if (respuestaHTTP.Error)
            {
                if (respuestaHTTP.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("", false);
                }
                else
                {
                    var mensajeError = await respuestaHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                ConfiguracionesparaEditar = respuestaHTTP.Response ?? new List<ConfiguracionAjustes>();
                // If the catalogue load failed, Configuraciones is null and nothing is merged.
                foreach (var item in Configuraciones ?? new List<ConfiguracionAjustes>())
                {
                    var tipo = item.Concepto?.Tipo ?? item.TipoConcepto;
                    if (ConfiguracionesparaEditar.All(x => (x.Concepto?.Tipo ?? x.TipoConcepto) != tipo))
                    {
                        ConfiguracionesparaEditar.Add(new ConfiguracionAjustes
                        {
                            TipoConcepto = tipo,
                            Concepto = new Concepto { Tipo = tipo }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Reads the first chosen file fully into memory, posts it to api/Cliente/CSF for parsing,
        /// applies the returned data to Cliente, hands the DTO to the parent, then stores it as a
        /// document for an existing client. The StateHasChanged before the first await shows the
        /// progress text immediately. The flag reset in finally is rendered by the re-render the
        /// EventCallback performs once this task ends, whether by success, early return or
        /// exception.
        /// </summary>
        private async Task ImportarCsf(IFileListEntry[] files)
        {
            var file = files?.FirstOrDefault();
            if (file is null)
            {
                return;
            }

            ImportandoCsf = true;
            MensajeCsf = null;
            StateHasChanged();

            try
            {
                // The whole file is buffered because the DTO carries its content as a byte array.
                await using var ms = new MemoryStream();
                await file.Data.CopyToAsync(ms);

                var dto = new CsfUploadDTO
                {
                    FileName = file.Name,
                    ContentType = file.Type,
                    Content = ms.ToArray()
                };

                // On a parse error the server's body appears both in the form, in red, and as an
                // error toast; finally still clears the progress flag.
                var respuesta = await repositorio.Post<CsfUploadDTO, CsfClienteDataDTO>("api/Cliente/CSF", dto);
                if (respuesta.Error)
                {
                    ClaseMensajeCsf = "text-danger mt-2";
                    MensajeCsf = await respuesta.GetBody();
                    await mostrarMensajes.MostrarMensajeError(MensajeCsf!);
                    return;
                }

                // Data are applied before anything is saved, so a later failure leaves the form
                // fields already filled.
                var advertenciaRegimen = await AplicarDatosCsf(respuesta.Response!);
                // The parent receives the DTO only if it attached a handler, and that same
                // condition decides whether the "se guardará al crear el cliente" note is added.
                if (OnCsfDocumentoSeleccionado.HasDelegate)
                {
                    await OnCsfDocumentoSeleccionado.InvokeAsync(dto);
                }
                var errorDocumento = await GuardarDocumentoCsfCliente(dto);
                // Builds one message from its parts. Example: the régimen concept is not found and
                // the document is saved for an existing client, so the message ends with the
                // not-found notice followed by "CSF guardada como documentación.", shown in
                // warning colour. A document error replaces the two other closing notes.
                var detalles = new List<string> { "Datos de CSF aplicados." };
                if (!string.IsNullOrWhiteSpace(advertenciaRegimen))
                {
                    detalles.Add(advertenciaRegimen);
                }
                if (!string.IsNullOrWhiteSpace(errorDocumento))
                {
                    detalles.Add("No se pudo guardar la CSF como documentación: " + errorDocumento);
                }
                else if (Es_EditarCliente && Cliente!.ClienteId != Guid.Empty)
                {
                    detalles.Add("CSF guardada como documentación.");
                }
                else if (OnCsfDocumentoSeleccionado.HasDelegate)
                {
                    detalles.Add("La CSF se guardará al crear el cliente.");
                }

                // The text is green only when there is neither a régimen warning nor a document
                // error. The toast is an error only for a document error, so a régimen warning on
                // its own still uses the success toast.
                ClaseMensajeCsf = string.IsNullOrWhiteSpace(errorDocumento) && string.IsNullOrWhiteSpace(advertenciaRegimen)
                    ? "text-success mt-2"
                    : "text-warning mt-2";
                MensajeCsf = string.Join(" ", detalles);
                if (!string.IsNullOrWhiteSpace(errorDocumento))
                {
                    await mostrarMensajes.MostrarMensajeError(MensajeCsf);
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeExitoso(MensajeCsf);
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading, posting or applying puts the exception text in the
                // form while the toast shows a generic message. Fields that were applied before
                // the throw keep their new values.
                ClaseMensajeCsf = "text-danger mt-2";
                MensajeCsf = ex.Message;
                await mostrarMensajes.MostrarMensajeError("No se pudo leer la CSF");
            }
            finally
            {
                ImportandoCsf = false;
            }
        }

        /// <summary>
        /// Copies CSF values over Cliente only where they are not blank, so empty CSF fields never
        /// erase typed data. Nombre takes the full name before the business name and Razon_social
        /// the reverse, so when only one of them is present both fields get it. FisicoMoral changes
        /// only when the CSF states the person type. Returns the régimen warning or save error, or
        /// null.
        /// </summary>
        private async Task<string?> AplicarDatosCsf(CsfClienteDataDTO datos)
        {
            if (datos is null)
            {
                return null;
            }

            SetIfValue(value => Cliente!.Rfc = value, datos.Rfc);
            SetIfValue(value => Cliente!.Nombre = value, FirstValue(datos.NombreCompleto, datos.RazonSocial));
            SetIfValue(value => Cliente!.Razon_social = value, FirstValue(datos.RazonSocial, datos.NombreCompleto));

            if (datos.PersonaMoral.HasValue)
            {
                Cliente!.FisicoMoral = datos.PersonaMoral.Value;
            }

            AplicarDireccionCsf(datos.Direccion);
            return await AplicarRegimenFiscalCsf(datos);
        }

        /// <summary>
        /// Writes the CSF address into the first address marked fiscal, else the first address,
        /// else a newly appended one, and marks it fiscal. The numeric fields change only when
        /// present, Ciudad takes Localidad before Municipio, and NombreDireccion becomes "Fiscal"
        /// only if it was blank.
        /// </summary>
        private void AplicarDireccionCsf(CsfDireccionDTO? direccionCsf)
        {
            if (direccionCsf is null || !TieneDireccionCsf(direccionCsf))
            {
                return;
            }

            var direccion = Cliente!.Direccion.FirstOrDefault(x => x.Dir_Fiscal)
                ?? Cliente.Direccion.FirstOrDefault();

            if (direccion is null)
            {
                direccion = new Direccion();
                Cliente.Direccion.Add(direccion);
            }

            direccion.Dir_Fiscal = true;
            // The street type and street are joined with a space, e.g. "CALLE" and "PRINCIPAL"
            // give "CALLE PRINCIPAL"; when both are blank, Calle is left unchanged.
            SetIfValue(value => direccion.Calle = value, JoinValues(direccionCsf.TipoVialidad, direccionCsf.Calle));

            if (direccionCsf.NumeroExterior.HasValue)
            {
                direccion.Num_ext = direccionCsf.NumeroExterior.Value.ToString();
            }

            if (direccionCsf.NumeroInterior.HasValue)
            {
                direccion.Num_int = direccionCsf.NumeroInterior.Value.ToString();
            }

            SetIfValue(value => direccion.Colonia = value, direccionCsf.Colonia);

            if (direccionCsf.CodigoPostal.HasValue)
            {
                direccion.Codigo_postal = direccionCsf.CodigoPostal.Value.ToString();
            }

            SetIfValue(value => direccion.Ciudad = value, FirstValue(direccionCsf.Localidad, direccionCsf.Municipio));
            SetIfValue(value => direccion.Estado = value, direccionCsf.Estado);

            if (string.IsNullOrWhiteSpace(direccion.NombreDireccion))
            {
                direccion.NombreDireccion = "Fiscal";
            }
        }

        /// <summary>
        /// Makes no request when the CSF has neither a code nor a description. Otherwise it finds
        /// the matching RegimenFiscal concept and records it as the selected adjustment for the
        /// parent. Only for an existing client does it also post the concept to the server and
        /// mirror it into ConfiguracionesparaEditar. The returned text, either a not-found notice
        /// or the server's error, ends up in the import message as a warning.
        /// </summary>
        private async Task<string?> AplicarRegimenFiscalCsf(CsfClienteDataDTO datos)
        {
            if (string.IsNullOrWhiteSpace(datos.RegimenFiscalCodigo) &&
                string.IsNullOrWhiteSpace(datos.RegimenFiscalDescripcion))
            {
                return null;
            }

            var concepto = await ObtenerConceptoRegimenFiscal(datos);
            if (concepto is null)
            {
                // Also reached when the concept-list request failed, after that error was already
                // shown.
                return "No encontre el concepto RegimenFiscal " + FirstValue(datos.RegimenFiscalCodigo, datos.RegimenFiscalDescripcion) + ".";
            }

            await SeleccionarConceptoCliente(concepto);

            if (Es_EditarCliente && Cliente!.ClienteId != Guid.Empty)
            {
                var error = await GuardarConceptoCliente(concepto);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    return error;
                }

                // The local edit list changes only after a successful save.
                ActualizarConfiguracionEditada(concepto);
            }

            return null;
        }

        /// <summary>
        /// Does anything only for an existing client with a non-empty ClienteId; otherwise it
        /// returns null, which ImportarCsf treats as no error. On failure it returns the response
        /// body.
        /// </summary>
        private async Task<string?> GuardarDocumentoCsfCliente(CsfUploadDTO dto)
        {
            if (!Es_EditarCliente || Cliente!.ClienteId == Guid.Empty)
            {
                return null;
            }

            var respuestaDocumento = await repositorio.Post<CsfUploadDTO, ClienteDocumentoDTO>(
                $"api/Cliente/{Cliente.ClienteId}/Documentos/CSF",
                dto);

            if (!respuestaDocumento.Error)
            {
                return null;
            }

            return await respuestaDocumento.GetBody();
        }

        /// <summary>
        /// Fetches the RegimenFiscal concept list and returns the first entry, in response order,
        /// that ConceptoCoincide accepts. A request error is shown to the user and yields null.
        /// </summary>
        private async Task<Concepto?> ObtenerConceptoRegimenFiscal(CsfClienteDataDTO datos)
        {
            var respuesta = await repositorio.Get<List<Concepto>>(
                $"api/Concepto/ListaMatriz/{TipoDeConcepto.RegimenFiscal}");

            if (respuesta.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                return null;
            }

            return (respuesta.Response ?? new List<Concepto>())
                .FirstOrDefault(concepto => ConceptoCoincide(concepto, datos.RegimenFiscalCodigo, datos.RegimenFiscalDescripcion));
        }

        /// <summary>
        /// Posts a ConfiguracionAjustes carrying only ConceptoId and TipoConcepto to the client's
        /// Ajuste endpoint. Returns null on success or the response body on failure.
        /// </summary>
        private async Task<string?> GuardarConceptoCliente(Concepto concepto)
        {
            var ajuste = new ConfiguracionAjustes
            {
                ConceptoId = concepto.ConceptoId,
                TipoConcepto = concepto.Tipo
            };

            var respuesta = await repositorio.Post<ConfiguracionAjustes>(
                $"api/Cliente/{Cliente!.ClienteId}/Ajuste",
                ajuste);

            if (!respuesta.Error)
            {
                return null;
            }

            return await respuesta.GetBody();
        }

        /// <summary>
        /// Updates the entry whose TipoConcepto matches, or adds a new one, creating the list first
        /// if it is still null. Unlike the merge on load, it doesn't look at Concepto.Tipo.
        /// </summary>
        private void ActualizarConfiguracionEditada(Concepto concepto)
        {
            ConfiguracionesparaEditar ??= new List<ConfiguracionAjustes>();
            var configuracion = ConfiguracionesparaEditar.FirstOrDefault(x => x.TipoConcepto == concepto.Tipo);

            if (configuracion is null)
            {
                ConfiguracionesparaEditar.Add(new ConfiguracionAjustes
                {
                    ConceptoId = concepto.ConceptoId,
                    Concepto = concepto,
                    TipoConcepto = concepto.Tipo
                });
            }
            else
            {
                configuracion.ConceptoId = concepto.ConceptoId;
                configuracion.Concepto = concepto;
            }
        }

        /// <summary>
        /// Null is ignored. If the list already holds a concept of the same Tipo, the new one
        /// replaces it in the same position; a new Tipo is appended. The parent then receives the
        /// whole list.
        /// </summary>
        private async Task SeleccionarConceptoCliente(Concepto? concepto)
        {
            if (concepto is null)
            {
                return;
            }

            var indice = ListaConceptosSeleccionados.FindIndex(x => x.Tipo == concepto.Tipo);

            if (indice >= 0)
            {
                ListaConceptosSeleccionados[indice] = concepto;
            }
            else
            {
                ListaConceptosSeleccionados.Add(concepto);
            }

            if (OnSelectedClienteConfiguracionAjuste.HasDelegate)
            {
                await OnSelectedClienteConfiguracionAjuste.InvokeAsync(ListaConceptosSeleccionados);
            }
        }

        /// <summary>
        /// Returns the first selected concept of the given Tipo, or null.
        /// </summary>
        private Concepto? ObtenerConceptoSeleccionado(TipoDeConcepto tipo)
        {
            return ListaConceptosSeleccionados.FirstOrDefault(x => x.Tipo == tipo);
        }

        /// <summary>
        /// A CSF address counts as present if it has a postal code, street, colonia, municipio or
        /// estado. Numbers, street type or localidad alone don't cause the address to be applied.
        /// </summary>
        private static bool TieneDireccionCsf(CsfDireccionDTO direccion)
        {
            return direccion.CodigoPostal.HasValue
                || !string.IsNullOrWhiteSpace(direccion.Calle)
                || !string.IsNullOrWhiteSpace(direccion.Colonia)
                || !string.IsNullOrWhiteSpace(direccion.Municipio)
                || !string.IsNullOrWhiteSpace(direccion.Estado);
        }

        /// <summary>
        /// Calls the setter only for non-blank text, so null, empty or whitespace values never
        /// overwrite a field.
        /// </summary>
        private static void SetIfValue(Action<string> setValue, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                setValue(value);
            }
        }

        /// <summary>
        /// Returns the first non-blank argument, e.g. (" ", null, "ACME") gives "ACME"; when all
        /// are blank it returns null.
        /// </summary>
        private static string? FirstValue(params string?[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Joins the non-blank arguments with single spaces and returns null instead of an empty
        /// string when nothing is left.
        /// </summary>
        private static string? JoinValues(params string?[] values)
        {
            var joined = string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
            return string.IsNullOrWhiteSpace(joined) ? null : joined;
        }

        /// <summary>
        /// First compares the CSF code with the concept's Valor, both trimmed, ignoring case.
        /// Failing that, it compares normalized descriptions and accepts equality or containment in
        /// either direction. Example: "General de Ley Personas Morales" matches a concept described
        /// as "Régimen General de Ley Personas Morales" because the normalized search text is
        /// contained in it. A blank description on either side never matches.
        /// </summary>
        private static bool ConceptoCoincide(Concepto concepto, string? codigo, string? descripcion)
        {
            if (concepto is null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(codigo))
            {
                var codigoConcepto = concepto.Valor?.Trim();
                if (string.Equals(codigoConcepto, codigo.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            var descripcionConcepto = NormalizarTexto(concepto.Descripcion);
            var descripcionBuscada = NormalizarTexto(descripcion);

            return !string.IsNullOrWhiteSpace(descripcionConcepto)
                && !string.IsNullOrWhiteSpace(descripcionBuscada)
                && (descripcionConcepto == descripcionBuscada
                    || descripcionConcepto.Contains(descripcionBuscada)
                    || descripcionBuscada.Contains(descripcionConcepto));
        }

        /// <summary>
        /// Strips accents, uppercases, turns each run of other characters into a single space, and
        /// trims. Example: "Régimen  de Incorporación-Fiscal" becomes "REGIMEN DE INCORPORACION
        /// FISCAL". Blank input gives null.
        /// </summary>
        private static string? NormalizarTexto(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // FormD splits an accented letter into its base letter plus a combining mark. Dropping
            // the NonSpacingMark characters removes the accents, so "ñ" becomes "n" before
            // uppercasing.
            var normalized = value.Normalize(System.Text.NormalizationForm.FormD);
            var withoutAccents = new string(normalized
                .Where(character => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark)
                .ToArray())
                .Normalize(System.Text.NormalizationForm.FormC)
                .ToUpperInvariant();

            return Regex.Replace(Regex.Replace(withoutAccents, "[^A-Z0-9]+", " "), "\\s+", " ").Trim();
        }
    }
}
