/*
 * Renders and drives an administrator form for one warehouse, built directly with the render tree
 * builder rather than with markup. With no id in the route, the form starts from defaults, and
 * saving posts a new warehouse and then navigates to the id route. With an id,
 * OnParametersSetAsync loads the warehouse and its containers, and saving puts the changes. The
 * containers grid exists only in that id mode. Adding, editing in place and deleting each call the
 * API first and change the local Contenedores list only after success, then keep it sorted by
 * Numero and then Nombre. Every failed call shows the response body through the message service
 * and returns early.
 */
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Client.Pages.inventario
{
    /// <summary>
    /// Only users in the admin role reach the page. The first route opens an empty form for a new
    /// warehouse. The second needs a Guid segment and fills AlmacenId, which switches the whole
    /// component into edit mode.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/formulario-almacen")]
    [Route("/formulario-almacen/{AlmacenId:guid}")]
    public class FormularioAlmacen : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Null means a new warehouse, and a value means an existing one. The heading, the save
        /// path and whether the containers card is drawn all branch on this.
        /// </summary>
        [Parameter] public Guid? AlmacenId { get; set; }

        /// <summary>
        /// These defaults are used only for a new warehouse. When AlmacenId is set,
        /// OnParametersSetAsync replaces the object with the one loaded from the API, so these
        /// values never reach an edited record.
        /// </summary>
        private Almacen Almacen { get; set; } = new Almacen
        {
            ZonaAlmacenaje = ZonaAlmacenaje.ConfirmarRecibo,
            IncluirEnExistencias = true
        };

        /// <summary>
        /// This is the page's own sorted list of containers. It is built with ToList, so it is a
        /// separate list from Almacen.Contenedores, and adding or removing items here leaves that
        /// collection untouched.
        /// </summary>
        private List<Contenedor> Contenedores { get; set; } = new();
        /// <summary>
        /// This is true while GuardarAlmacen is running. It disables the save button and swaps its
        /// label, and a finally block clears it on every exit path.
        /// </summary>
        private bool Guardando;

        // Sub-grid + formulario de nuevo contenedor
        private bool MostrarFormContenedor;
        /// <summary>
        /// This holds the id of the one row shown as inputs. A row is editable only when its
        /// ContenedorId equals this value, so at most one id is in edit mode at a time. Null means
        /// no row is being edited.
        /// </summary>
        private Guid? ContenedorEditandoId;
        /// <summary>
        /// This holds a detached copy of the container being edited. It is meaningful only while
        /// ContenedorEditandoId is set, and the renderer reads it only inside the row whose id
        /// matches.
        /// </summary>
        private Contenedor ContenedorEditando { get; set; } = null!;
        /// <summary>
        /// This backs the inputs of the new-container row. AbrirNuevoContenedor replaces it with a
        /// prefilled instance each time the row is opened.
        /// </summary>
        private Contenedor NuevoContenedor { get; set; } = new Contenedor();

        /// <summary>
        /// Sequence numbers are fixed literals per call site, so the renderer's diff can pair
        /// frames between renders. They must stay constant when the code is edited. Only the first
        /// card is always drawn; the containers card depends on AlmacenId.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            // Each ChildContent is a RenderFragment lambda that the child component invokes with
            // its own builder when it renders. Because the lambda reads fields at that moment, it
            // always shows the current state.
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenComponent<Texto>(6);
                    cabecera.AddComponentParameter(7, "Typo", Typo.h5);
                    cabecera.AddComponentParameter(8, "Class", "mb-0");
                    cabecera.AddAttribute(9, "ChildContent", (RenderFragment)(titulo =>
                        titulo.AddContent(10, AlmacenId.HasValue ? "Editar almacén" : "Nuevo almacén")));
                    cabecera.CloseComponent();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(12);
                tarjeta.AddComponentParameter(13, "Class", "card-body border-top");
                tarjeta.AddAttribute(14, "ChildContent", (RenderFragment)(cuerpo =>
                {
                    cuerpo.OpenElement(15, "div");
                    cuerpo.AddAttribute(16, "class", "form-row");

                    // Nombre
                    cuerpo.OpenElement(17, "div");
                    cuerpo.AddAttribute(18, "class", "col-sm-4");
                    cuerpo.OpenElement(19, "div");
                    cuerpo.AddAttribute(20, "class", "form-group");
                    cuerpo.OpenComponent<InputLabel>(21);
                    cuerpo.AddComponentParameter(22, "for", "nombre");
                    cuerpo.AddAttribute(23, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(24, "Nombre")));
                    cuerpo.CloseComponent();
                    cuerpo.OpenElement(26, "input");
                    cuerpo.AddAttribute(27, "id", "nombre");
                    cuerpo.AddAttribute(28, "type", "text");
                    cuerpo.AddAttribute(29, "class", "form-control form-control-sm");
                    // This is the two-way binding pattern. The value is formatted from the model,
                    // and the onchange binder writes the text back into Almacen.Nombre. Because of
                    // onchange, the write happens when the field loses focus or the user commits
                    // the change, not on every keystroke.
                    cuerpo.AddAttribute(30, "value", BindConverter.FormatValue(Almacen.Nombre));
                    // The setter lambda reads the Almacen property when it runs. It therefore
                    // writes into whichever object is current, including one loaded after this
                    // render.
                    cuerpo.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, valor => Almacen.Nombre = valor, Almacen.Nombre));
                    // This marks value as the attribute that the onchange event updates. The diff
                    // then knows the browser may have changed the DOM value on its own, and it
                    // re-applies the model value when needed.
                    cuerpo.SetUpdatesAttributeName("value");
                    cuerpo.CloseElement();
                    cuerpo.CloseElement();
                    cuerpo.CloseElement();

                    // Clave de almacenaje
                    cuerpo.OpenElement(33, "div");
                    cuerpo.AddAttribute(34, "class", "col-sm-4");
                    cuerpo.OpenElement(35, "div");
                    cuerpo.AddAttribute(36, "class", "form-group");
                    cuerpo.OpenComponent<InputLabel>(37);
                    cuerpo.AddComponentParameter(38, "for", "clave");
                    cuerpo.AddAttribute(39, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(40, "Clave de almacenaje")));
                    cuerpo.CloseComponent();
                    cuerpo.OpenElement(42, "input");
                    cuerpo.AddAttribute(43, "id", "clave");
                    cuerpo.AddAttribute(44, "type", "text");
                    cuerpo.AddAttribute(45, "class", "form-control form-control-sm");
                    cuerpo.AddAttribute(46, "value", BindConverter.FormatValue(Almacen.ClavedeAlmacenaje));
                    cuerpo.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, valor => Almacen.ClavedeAlmacenaje = valor, Almacen.ClavedeAlmacenaje));
                    cuerpo.SetUpdatesAttributeName("value");
                    cuerpo.CloseElement();
                    cuerpo.CloseElement();
                    cuerpo.CloseElement();

                    // Zona de almacenaje
                    cuerpo.OpenElement(49, "div");
                    cuerpo.AddAttribute(50, "class", "col-sm-4");
                    cuerpo.OpenElement(51, "div");
                    cuerpo.AddAttribute(52, "class", "form-group");
                    cuerpo.OpenComponent<InputLabel>(53);
                    cuerpo.AddComponentParameter(54, "for", "zona");
                    cuerpo.AddAttribute(55, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(56, "Zona de almacenaje")));
                    cuerpo.CloseComponent();
                    cuerpo.OpenElement(58, "select");
                    cuerpo.AddAttribute(59, "id", "zona");
                    cuerpo.AddAttribute(60, "class", "form-control form-control-sm");
                    // The enum is formatted as its name. The typed binder parses the selected
                    // option's value back into ZonaAlmacenaje, so option values and this
                    // formatting must use the same representation.
                    cuerpo.AddAttribute(61, "value", BindConverter.FormatValue(Almacen.ZonaAlmacenaje));
                    cuerpo.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder<ZonaAlmacenaje>(this, valor => Almacen.ZonaAlmacenaje = valor, Almacen.ZonaAlmacenaje));
                    cuerpo.SetUpdatesAttributeName("value");
                    // One option is written per enum member, in declaration order. The same
                    // sequence numbers inside the loop are normal, because the renderer tells the
                    // repeated frames apart by position.
                    foreach (var zona in Enum.GetValues<ZonaAlmacenaje>())
                    {
                        cuerpo.OpenElement(63, "option");
                        // The option value and its visible text are both the enum value, so the
                        // name shown is also the value that binds back.
                        cuerpo.AddAttribute(64, "value", (object)zona);
                        cuerpo.AddContent(65, zona);
                        cuerpo.CloseElement();
                    }
                    cuerpo.CloseElement();
                    cuerpo.CloseElement();
                    cuerpo.CloseElement();

                    // Detalles
                    cuerpo.OpenElement(67, "div");
                    cuerpo.AddAttribute(68, "class", "col-sm-12");
                    cuerpo.OpenElement(69, "div");
                    cuerpo.AddAttribute(70, "class", "form-group");
                    cuerpo.OpenComponent<InputLabel>(71);
                    cuerpo.AddComponentParameter(72, "for", "detalles");
                    cuerpo.AddAttribute(73, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(74, "Detalles")));
                    cuerpo.CloseComponent();
                    cuerpo.OpenElement(76, "textarea");
                    cuerpo.AddAttribute(77, "id", "detalles");
                    cuerpo.AddAttribute(78, "class", "form-control form-control-sm");
                    cuerpo.AddAttribute(79, "rows", "2");
                    cuerpo.AddAttribute(80, "value", BindConverter.FormatValue(Almacen.Detalles));
                    cuerpo.AddAttribute(81, "onchange", EventCallback.Factory.CreateBinder(this, valor => Almacen.Detalles = valor, Almacen.Detalles));
                    cuerpo.SetUpdatesAttributeName("value");
                    cuerpo.CloseElement();
                    cuerpo.CloseElement();
                    cuerpo.CloseElement();

                    // Each check box gets the current flag and a setter lambda. AgregarCasilla
                    // wraps the setter in an EventCallback so the component re-renders after the
                    // flag changes.
                    AgregarCasilla(cuerpo, "Incluir en existencias", Almacen.IncluirEnExistencias, valor => Almacen.IncluirEnExistencias = valor);
                    AgregarCasilla(cuerpo, "Almacén seco", Almacen.EsAlmacenSeco, valor => Almacen.EsAlmacenSeco = valor);
                    AgregarCasilla(cuerpo, "Almacén interior", Almacen.EsAlmacenInterior, valor => Almacen.EsAlmacenInterior = valor);

                    cuerpo.CloseElement();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardAcciones>(104);
                tarjeta.AddComponentParameter(105, "Class", "card-footer border-top text-right");
                tarjeta.AddAttribute(106, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Boton>(107);
                    acciones.AddComponentParameter(108, "Class", "btn btn-falcon-default btn-sm mr-2");
                    acciones.AddComponentParameter(109, "ButtonType", ButtonType.Button);
                    // Cancel only navigates to the warehouse index. Edits held in Almacen are not
                    // saved and are dropped when the page is left.
                    acciones.AddComponentParameter(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo("/indice-almacenes")));
                    acciones.AddAttribute(111, "ChildContent", (RenderFragment)(texto => texto.AddContent(112, "Cancelar")));
                    acciones.CloseComponent();
                    acciones.AddMarkupContent(113, " ");
                    acciones.OpenComponent<Boton>(114);
                    acciones.AddComponentParameter(115, "Class", "btn btn-primary btn-sm");
                    // The click runs GuardarAlmacen through an EventCallback. The component
                    // re-renders as the task progresses, which is how the Guardando label and
                    // disabled state become visible.
                    acciones.AddComponentParameter(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarAlmacen));
                    acciones.AddComponentParameter(117, "Disabled", Guardando);
                    acciones.AddAttribute(118, "ChildContent", (RenderFragment)(contenido =>
                    {
                        contenido.OpenComponent<Icono>(119);
                        contenido.AddComponentParameter(120, "Icon", "fas fa-check fs--2 mr-1");
                        contenido.CloseComponent();
                        // The label follows Guardando, so it reads the in-progress text for as
                        // long as the save call awaits the API.
                        contenido.AddContent(121, Guardando ? "Guardando..." : "Guardar");
                    }));
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // Containers need a saved warehouse id, so this card exists only in edit mode. After a
            // new warehouse is created, the navigation to the id route sets AlmacenId, and the
            // card appears once the parameters are set again.
            if (AlmacenId.HasValue)
            {
                builder.OpenComponent<Card>(122);
                builder.AddComponentParameter(123, "Class", "card mb-3");
                builder.AddAttribute(124, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(125);
                    tarjeta.AddComponentParameter(126, "Class", "card-header");
                    tarjeta.AddAttribute(127, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenElement(128, "div");
                        cabecera.AddAttribute(129, "class", "row align-items-center");
                        cabecera.OpenElement(130, "div");
                        cabecera.AddAttribute(131, "class", "col");
                        cabecera.OpenComponent<Texto>(132);
                        cabecera.AddComponentParameter(133, "Typo", Typo.h5);
                        cabecera.AddComponentParameter(134, "Class", "mb-0");
                        cabecera.AddAttribute(135, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(136, "Contenedores")));
                        cabecera.CloseComponent();
                        cabecera.CloseElement();
                        cabecera.OpenElement(138, "div");
                        cabecera.AddAttribute(139, "class", "col-auto");
                        cabecera.OpenComponent<Boton>(140);
                        cabecera.AddComponentParameter(141, "Class", "btn btn-falcon-default btn-sm");
                        cabecera.AddComponentParameter(142, "ButtonType", ButtonType.Button);
                        // The button is rendered only inside this AlmacenId branch.
                        // AbrirNuevoContenedor can therefore rely on an id being present.
                        cabecera.AddComponentParameter(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirNuevoContenedor));
                        cabecera.AddAttribute(144, "ChildContent", (RenderFragment)(contenido =>
                        {
                            contenido.OpenComponent<Icono>(145);
                            contenido.AddComponentParameter(146, "Icon", "fa fa-plus mr-1");
                            contenido.CloseComponent();
                            contenido.AddContent(147, "Nuevo contenedor");
                        }));
                        cabecera.CloseComponent();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardContenido>(149);
                    tarjeta.AddComponentParameter(150, "Class", "card-body p-0");
                    tarjeta.AddAttribute(151, "ChildContent", (RenderFragment)(cuerpo =>
                    {
                        // The empty message shows only when there are no containers and the
                        // new-row form is closed. Opening the form on an empty warehouse draws the
                        // table with just the input row.
                        if (Contenedores.Count == 0 && !MostrarFormContenedor)
                        {
                            cuerpo.AddMarkupContent(152, "<div class=\"p-3 text-500 fs--1\">Este almacén no tiene contenedores todavía.</div>");
                            return;
                        }

                        cuerpo.OpenElement(153, "div");
                        cuerpo.AddAttribute(154, "class", "table-responsive");
                        cuerpo.OpenElement(155, "table");
                        cuerpo.AddAttribute(156, "class", "table table-sm table-striped mb-0");
                        // The header is a static markup block. Its four columns must match the
                        // four td cells written for every row, the edit row and the new row.
                        cuerpo.AddMarkupContent(157, "<thead class=\"thead-dark\"><tr><th style=\"width:80px\">#</th><th>Nombre</th><th>Detalles</th><th class=\"text-right\" style=\"width:120px\"></th></tr></thead>");
                        cuerpo.OpenElement(158, "tbody");

                        // Rows are drawn in list order, which every handler keeps sorted by Numero
                        // and then Nombre. The rows have no keys, so the diff pairs them by
                        // position after a re-sort.
                        foreach (var c in Contenedores)
                        {
                            cuerpo.OpenElement(159, "tr");
                            // The editing row binds its inputs to ContenedorEditando, not to c.
                            // Typing therefore leaves the listed item unchanged until
                            // GuardarEdicionContenedor copies the values back.
                            if (ContenedorEditandoId == c.ContenedorId)
                            {
                                cuerpo.OpenElement(160, "td");
                                cuerpo.OpenElement(161, "input");
                                cuerpo.AddAttribute(162, "type", "number");
                                cuerpo.AddAttribute(163, "class", "form-control form-control-sm");
                                // The number is formatted and parsed with the invariant culture,
                                // so the numeric input sees the same digits whatever the browser
                                // culture. Input the binder cannot convert is not written to
                                // Numero.
                                cuerpo.AddAttribute(164, "value", BindConverter.FormatValue(ContenedorEditando.Numero, CultureInfo.InvariantCulture));
                                cuerpo.AddAttribute(165, "onchange", EventCallback.Factory.CreateBinder(this, valor => ContenedorEditando.Numero = valor, ContenedorEditando.Numero, CultureInfo.InvariantCulture));
                                cuerpo.SetUpdatesAttributeName("value");
                                cuerpo.CloseElement();
                                cuerpo.CloseElement();

                                cuerpo.OpenElement(167, "td");
                                cuerpo.OpenElement(168, "input");
                                cuerpo.AddAttribute(169, "type", "text");
                                cuerpo.AddAttribute(170, "class", "form-control form-control-sm");
                                cuerpo.AddAttribute(171, "value", BindConverter.FormatValue(ContenedorEditando.Nombre));
                                cuerpo.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, valor => ContenedorEditando.Nombre = valor, ContenedorEditando.Nombre));
                                cuerpo.SetUpdatesAttributeName("value");
                                cuerpo.CloseElement();
                                cuerpo.CloseElement();

                                cuerpo.OpenElement(174, "td");
                                cuerpo.OpenElement(175, "input");
                                cuerpo.AddAttribute(176, "type", "text");
                                cuerpo.AddAttribute(177, "class", "form-control form-control-sm");
                                cuerpo.AddAttribute(178, "value", BindConverter.FormatValue(ContenedorEditando.Detalles));
                                cuerpo.AddAttribute(179, "onchange", EventCallback.Factory.CreateBinder(this, valor => ContenedorEditando.Detalles = valor, ContenedorEditando.Detalles));
                                cuerpo.SetUpdatesAttributeName("value");
                                cuerpo.CloseElement();
                                cuerpo.CloseElement();

                                cuerpo.OpenElement(181, "td");
                                cuerpo.AddAttribute(182, "class", "text-right");
                                // The check button saves the edited copy through the API, and the
                                // cross button discards it by clearing the edit state.
                                AgregarBotonIcono(cuerpo, "btn btn-primary btn-sm mr-1", "fas fa-check",
                                    EventCallback.Factory.Create<MouseEventArgs>(this, GuardarEdicionContenedor));
                                cuerpo.AddMarkupContent(190, " ");
                                AgregarBotonIcono(cuerpo, "btn btn-falcon-default btn-sm", "fas fa-times",
                                    EventCallback.Factory.Create<MouseEventArgs>(this, CancelarEdicionContenedor));
                                cuerpo.CloseElement();
                            }
                            else
                            {
                                cuerpo.OpenElement(198, "td");
                                cuerpo.AddContent(199, c.Numero);
                                cuerpo.CloseElement();

                                cuerpo.OpenElement(201, "td");
                                cuerpo.AddContent(202, c.Nombre);
                                cuerpo.CloseElement();

                                cuerpo.OpenElement(204, "td");
                                // A null Detalles shows a dash. An empty string is printed as is,
                                // so it appears as an empty cell.
                                cuerpo.AddContent(205, c.Detalles ?? "—");
                                cuerpo.CloseElement();

                                cuerpo.OpenElement(207, "td");
                                cuerpo.AddAttribute(208, "class", "text-right");
                                AgregarBotonIcono(cuerpo, "btn btn-falcon-default btn-sm mr-1", "fas fa-edit",
                                    EventCallback.Factory.Create<MouseEventArgs>(this, () => IniciarEdicionContenedor(c)));
                                cuerpo.AddMarkupContent(216, " ");
                                AgregarBotonIcono(cuerpo, "btn btn-falcon-default btn-sm text-danger", "fas fa-trash",
                                    EventCallback.Factory.Create<MouseEventArgs>(this, () => EliminarContenedor(c)));
                                cuerpo.CloseElement();
                            }
                            cuerpo.CloseElement();
                        }

                        // The new-container row is always appended after the existing rows. It
                        // only takes its sorted place once GuardarNuevoContenedor succeeds and the
                        // list is re-sorted.
                        if (MostrarFormContenedor)
                        {
                            cuerpo.OpenElement(224, "tr");
                            cuerpo.AddAttribute(225, "class", "bg-light");

                            cuerpo.OpenElement(226, "td");
                            cuerpo.OpenElement(227, "input");
                            cuerpo.AddAttribute(228, "type", "number");
                            cuerpo.AddAttribute(229, "class", "form-control form-control-sm");
                            cuerpo.AddAttribute(230, "value", BindConverter.FormatValue(NuevoContenedor.Numero, CultureInfo.InvariantCulture));
                            cuerpo.AddAttribute(231, "onchange", EventCallback.Factory.CreateBinder(this, valor => NuevoContenedor.Numero = valor, NuevoContenedor.Numero, CultureInfo.InvariantCulture));
                            cuerpo.SetUpdatesAttributeName("value");
                            cuerpo.CloseElement();
                            cuerpo.CloseElement();

                            cuerpo.OpenElement(233, "td");
                            cuerpo.OpenElement(234, "input");
                            cuerpo.AddAttribute(235, "type", "text");
                            cuerpo.AddAttribute(236, "class", "form-control form-control-sm");
                            cuerpo.AddAttribute(237, "placeholder", "Nombre");
                            cuerpo.AddAttribute(238, "value", BindConverter.FormatValue(NuevoContenedor.Nombre));
                            cuerpo.AddAttribute(239, "onchange", EventCallback.Factory.CreateBinder(this, valor => NuevoContenedor.Nombre = valor, NuevoContenedor.Nombre));
                            cuerpo.SetUpdatesAttributeName("value");
                            cuerpo.CloseElement();
                            cuerpo.CloseElement();

                            cuerpo.OpenElement(241, "td");
                            cuerpo.OpenElement(242, "input");
                            cuerpo.AddAttribute(243, "type", "text");
                            cuerpo.AddAttribute(244, "class", "form-control form-control-sm");
                            cuerpo.AddAttribute(245, "placeholder", "Detalles (opcional)");
                            cuerpo.AddAttribute(246, "value", BindConverter.FormatValue(NuevoContenedor.Detalles));
                            cuerpo.AddAttribute(247, "onchange", EventCallback.Factory.CreateBinder(this, valor => NuevoContenedor.Detalles = valor, NuevoContenedor.Detalles));
                            cuerpo.SetUpdatesAttributeName("value");
                            cuerpo.CloseElement();
                            cuerpo.CloseElement();

                            cuerpo.OpenElement(249, "td");
                            cuerpo.AddAttribute(250, "class", "text-right");
                            AgregarBotonIcono(cuerpo, "btn btn-primary btn-sm mr-1", "fas fa-check",
                                EventCallback.Factory.Create<MouseEventArgs>(this, GuardarNuevoContenedor));
                            cuerpo.AddMarkupContent(258, " ");
                            AgregarBotonIcono(cuerpo, "btn btn-falcon-default btn-sm", "fas fa-times",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => MostrarFormContenedor = false));
                            cuerpo.CloseElement();

                            cuerpo.CloseElement();
                        }

                        cuerpo.CloseElement();
                        cuerpo.CloseElement();
                        cuerpo.CloseElement();
                    }));
                    tarjeta.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// This draws one check box column. Value carries the current flag into
        /// CasillaVerificacion, and ValueChanged routes the component's new value into asignar
        /// through an EventCallback bound to this component.
        /// </summary>
        private void AgregarCasilla(RenderTreeBuilder builder, string texto, bool valor, Action<bool> asignar)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-sm-4");
            builder.OpenComponent<CasillaVerificacion<bool>>(2);
            builder.AddComponentParameter(3, "Label", texto);
            builder.AddComponentParameter(4, "Value", valor);
            builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, asignar));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// This draws a button that shows only an icon. It is static because it reads no component
        /// state: the classes, the icon and the click callback all come in as arguments.
        /// </summary>
        private static void AgregarBotonIcono(RenderTreeBuilder builder, string clase, string icono, EventCallback<MouseEventArgs> alHacerClic)
        {
            builder.OpenComponent<Boton>(0);
            builder.AddComponentParameter(1, "Class", clase);
            // The button type is set explicitly to Button for every icon button.
            builder.AddComponentParameter(2, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(3, "onclick", alHacerClic);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(5);
                contenido.AddComponentParameter(6, "Icon", icono);
                contenido.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// This runs on every parameter set, including when navigation changes AlmacenId. With no
        /// id it starts the form again from the same defaults as the field initializers.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (AlmacenId != null)
            {
                var response = await repositorio.Get<Almacen>($"api/Inventario/almacenes/{AlmacenId}");
                // On a failed load, the message service shows the response body and the method
                // returns. Almacen and Contenedores keep whatever values they held before the
                // call.
                if (response.Error)
                {
                    string mensajeError = await response.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                    return;
                }
                // The null-forgiving operator assumes a non-error response always carries a body.
                Almacen = response.Response!;
                // A null container collection becomes an empty list. For example, containers
                // (2,"B"), (1,"Z"), (2,"A") come out as 1 Z, 2 A, 2 B.
                Contenedores = (Almacen.Contenedores ?? [])
                    .OrderBy(x => x.Numero)
                    .ThenBy(x => x.Nombre)
                    .ToList();
            }
            else
            {
                Almacen = new Almacen
                {
                    ZonaAlmacenaje = ZonaAlmacenaje.ConfirmarRecibo,
                    IncluirEnExistencias = true
                };
                Contenedores = new();
            }
        }

        /// <summary>
        /// This validates the name, then either puts the changes to the existing warehouse or posts
        /// a new one. Whitespace-only names are rejected before any request is made.
        /// </summary>
        private async Task GuardarAlmacen()
        {
            if (string.IsNullOrWhiteSpace(Almacen.Nombre))
            {
                await mostrarMensajes.MostrarMensajeError("El nombre es requerido");
                return;
            }

            // The flag is set only after validation passes, so a rejected name never disables the
            // button.
            Guardando = true;
            try
            {
                // The branch follows the route id, not any id inside Almacen. A page opened
                // without an id always posts.
                if (AlmacenId != null)
                {
                    var response = await repositorio.Put($"api/Inventario/almacenes/{AlmacenId}", Almacen);
                    if (response.Error)
                    {
                        string mensajeError = await response.GetBody();
                        await mostrarMensajes.MostrarMensajeError(mensajeError);
                        return;
                    }
                    await mostrarMensajes.MostrarMensajeExitoso("Almacén actualizado");
                }
                else
                {
                    // The post returns the new warehouse's Guid. That Guid is the only link from
                    // this create step to the edit mode of the same page.
                    var response = await repositorio.Post<Almacen, Guid>("api/Inventario/almacenes", Almacen);
                    if (response.Error)
                    {
                        string mensajeError = await response.GetBody();
                        await mostrarMensajes.MostrarMensajeError(mensajeError);
                        return;
                    }
                    await mostrarMensajes.MostrarMensajeExitoso("Almacén creado");
                    // Navigating to the id route sets AlmacenId. OnParametersSetAsync then reloads
                    // the saved warehouse, and the containers card becomes available.
                    navigationManager.NavigateTo($"/formulario-almacen/{response.Response}");
                }
            }
            finally
            {
                // The flag is reset on every exit, including the error returns and any exception
                // from the calls, so the button cannot stay disabled.
                Guardando = false;
            }
        }

        // ─────────────── Sub-grid contenedores ───────────────

        private void AbrirNuevoContenedor()
        {
            // The new container is prefilled with the warehouse id and the next number. For
            // example, numbers 1, 2 and 5 give 6, and an empty list gives 1.
            NuevoContenedor = new Contenedor
            {
                AlmacenId = AlmacenId ?? Guid.Empty,
                Numero = (Contenedores.Count == 0 ? 0 : Contenedores.Max(x => x.Numero)) + 1
            };
            MostrarFormContenedor = true;
        }

        /// <summary>
        /// This validates the name, posts the container and, only on success, adds it to the local
        /// list. On an error the input row stays open with its values intact.
        /// </summary>
        private async Task GuardarNuevoContenedor()
        {
            if (string.IsNullOrWhiteSpace(NuevoContenedor.Nombre))
            {
                await mostrarMensajes.MostrarMensajeError("El nombre del contenedor es requerido");
                return;
            }

            var response = await repositorio.Post<Contenedor, Guid>("api/Inventario/contenedores", NuevoContenedor);
            if (response.Error)
            {
                string mensajeError = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                return;
            }

            // The server's new id is stored on the same object that the list keeps. Later edits
            // and deletes of this row therefore use that id.
            NuevoContenedor.ContenedorId = response.Response;
            Contenedores.Add(NuevoContenedor);
            // The list is re-sorted into a new list so the added row takes its place. For example,
            // adding (1,"A") to [(1,"B"), (3,"C")] gives (1,"A"), (1,"B"), (3,"C").
            Contenedores = Contenedores.OrderBy(x => x.Numero).ThenBy(x => x.Nombre).ToList();
            MostrarFormContenedor = false;
            // A fresh object is set so the next form cannot alter the container already in the
            // list, which is the very instance that was just posted.
            NuevoContenedor = new Contenedor();
            await mostrarMensajes.MostrarMensajeExitoso("Contenedor creado");
        }

        /// <summary>
        /// This starts editing a detached copy, so the listed container stays unchanged until a
        /// save succeeds. Starting an edit on another row replaces the copy and drops any unsaved
        /// changes.
        /// </summary>
        private void IniciarEdicionContenedor(Contenedor c)
        {
            ContenedorEditandoId = c.ContenedorId;
            ContenedorEditando = new Contenedor
            {
                ContenedorId = c.ContenedorId,
                AlmacenId = c.AlmacenId,
                Numero = c.Numero,
                Nombre = c.Nombre,
                Detalles = c.Detalles
            };
        }

        /// <summary>
        /// This clears both the id and the copy, which returns every row to read-only display. The
        /// null-forgiving assignment is needed because the field is declared non-nullable.
        /// </summary>
        private void CancelarEdicionContenedor()
        {
            ContenedorEditandoId = null;
            ContenedorEditando = null!;
        }

        /// <summary>
        /// This puts the edited copy to the API. It copies the fields back into the listed item
        /// only after success, and on error it keeps the row in edit mode.
        /// </summary>
        private async Task GuardarEdicionContenedor()
        {
            // This guard covers a click that arrives after the edit state has already been
            // cleared.
            if (ContenedorEditando == null) return;

            var response = await repositorio.Put($"api/Inventario/contenedores/{ContenedorEditando.ContenedorId}", ContenedorEditando);
            if (response.Error)
            {
                string mensajeError = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                return;
            }

            // The listed item is found by id, not by reference, because ContenedorEditando is a
            // separate copy. If no match is found, nothing is copied but the list is still
            // re-sorted.
            var c = Contenedores.FirstOrDefault(x => x.ContenedorId == ContenedorEditando.ContenedorId);
            if (c != null)
            {
                c.Numero = ContenedorEditando.Numero;
                c.Nombre = ContenedorEditando.Nombre;
                c.Detalles = ContenedorEditando.Detalles;
            }
            // The list is re-sorted because the edit may have changed Numero or Nombre. The edit
            // state is cleared afterwards so the row is redrawn as text.
            Contenedores = Contenedores.OrderBy(x => x.Numero).ThenBy(x => x.Nombre).ToList();
            CancelarEdicionContenedor();
            await mostrarMensajes.MostrarMensajeExitoso("Contenedor actualizado");
        }

        /// <summary>
        /// The delete request goes out on the click itself. The row is removed only after the
        /// server reports success.
        /// </summary>
        private async Task EliminarContenedor(Contenedor c)
        {
            var response = await repositorio.Delete($"api/Inventario/contenedores/{c.ContenedorId}");
            if (response.Error)
            {
                string mensajeError = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                return;
            }
            // The item is removed by reference. Dropping one item keeps the rest in their sorted
            // order, so no re-sort is needed.
            Contenedores.Remove(c);
            await mostrarMensajes.MostrarMensajeExitoso("Contenedor eliminado");
        }
    }
}
