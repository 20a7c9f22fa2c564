/*
 * Renders an administrator form as a card with three tabs, building it directly through
 * RenderTreeBuilder rather than from markup. The Producto tab binds a customer picker to
 * ConfiguraciondelSistema.Cliente and a multi-selector seeded from the concept parameters. On a
 * valid submit, the selected keys become ConfiguracionAjustes on the shared model and control
 * passes to the parent through OnValidSubmit. The Cliente tab shows a second customer picker on
 * demand; picking a customer loads its settings from api/Consola/{ClienteId}. Each setting, or all
 * of that customer's configurations, can be deleted after a JS confirmation, and the settings list
 * is reloaded after every successful delete.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Lista;
using Brimezo.Client.BrimezoBlazor.Componentes.SelectorMultiple;
using Brimezo.Client.BrimezoBlazor.Componentes.TabControl;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Client.Pages.configuraciones.consoladeadmin
{
    public class FormularioConsola : ComponentBase
    {

        /// <summary>
        /// The model the EditForm validates. The Producto picker writes its Cliente, and submit
        /// replaces its ConfiguracionAjustes, so it must be non-null before the first render.
        /// </summary>
        [Parameter] public ConfiguraciondelSistema ConfiguraciondelSistema { get; set; }
        /// <summary>
        /// Read only in OnInitialized, so a later change to this parameter is not reflected in
        /// Seleccionados.
        /// </summary>
        [Parameter] public List<Concepto> ConceptoSeleccionados { get; set; } = new List<Concepto>();
        [Parameter] public List<Concepto> ConceptoNoSeleccionados { get; set; } = new List<Concepto>();
        /// <summary>
        /// Invoked with no argument. The parent sees the updated ConfiguracionAjustes through the
        /// same ConfiguraciondelSistema reference it passed in.
        /// </summary>
        [Parameter] public EventCallback OnValidSubmit { get; set; }


        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject]
        private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Feeds the Producto tab's picker. It stays empty until the first-render fetch completes.
        /// </summary>
        private List<Cliente> ListaCliente { get; set; } = new List<Cliente>();

        /// <summary>
        /// Concepts wrapped for SelectorMultiple, keyed by ConceptoId.ToString() so that submit can
        /// Guid.Parse the key back. Submit reads whatever this list holds at that moment.
        /// </summary>
        private List<SelectorMultipleModel> Seleccionados { get; set; } = new List<SelectorMultipleModel>();
        private List<SelectorMultipleModel> NoSeleccionados { get; set; } = new List<SelectorMultipleModel>();
        public List<ConfiguraciondelSistema> ListadeConfiguraciondelSistema { get; set; }
        /// <summary>
        /// Null until a customer has been loaded in the removal view; while it is null, the
        /// settings card is not rendered.
        /// </summary>
        public List<ConfiguracionAjustes> ListadeConfiguracionAjustes { get; set; }

        /// <summary>
        /// Converts both concept lists once. For example, a Concepto with Descripcion "Iva" becomes
        /// a SelectorMultipleModel with that text and its Guid as the string key.
        /// </summary>
        protected override void OnInitialized()
        {
            Seleccionados = ConceptoSeleccionados.Select(x => new SelectorMultipleModel(x.ConceptoId.ToString(), x.Descripcion)).ToList();
            NoSeleccionados = ConceptoNoSeleccionados.Select(x => new SelectorMultipleModel(x.ConceptoId.ToString(), x.Descripcion)).ToList();

        }
        /// <summary>
        /// Fetches customers only on the first render. StateHasChanged then forces a second render
        /// so the Producto picker receives the data; later renders skip the fetch.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                // The Response of the repository result is taken directly, with no error check.
                ListaCliente = (await repositorio.Get<List<Cliente>>("api/Cliente")).Response;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Replaces, rather than merges, any existing ConfiguracionAjustes with one entry per
        /// selected item, each carrying only ConceptoId. An empty selection yields an empty list.
        /// Parsing cannot fail for keys built in OnInitialized, because they come from
        /// Guid.ToString().
        /// </summary>
        private async Task OnDataAnnonationsValidated()
        {
            ConfiguraciondelSistema.ConfiguracionAjustes = Seleccionados.Select(x => new ConfiguracionAjustes()
            {
                ConceptoId = Guid.Parse(x.Llave),
            }).ToList();
            
            await OnValidSubmit.InvokeAsync(null);


        }
        /// <summary>
        /// Separate from ListaCliente. It is null until RemoveAjustes runs and feeds only the
        /// Cliente tab's picker.
        /// </summary>
        private List<Cliente> ListaClientes { get; set; }
        /// <summary>
        /// The customer chosen in the removal view. After each delete, the list is reloaded for
        /// this customer.
        /// </summary>
        public Cliente ClienteSeleccionado { get; set; }

        /// <summary>
        /// Set by RemoveAjustes and never reset here, so once opened the removal section stays
        /// visible.
        /// </summary>
        public bool VerRemoveAjustes = false;
        /// <summary>
        /// Sets the flag before awaiting the fetch. Because the EventCallback re-renders at the
        /// first yield and again on completion, the picker can appear briefly with null Data before
        /// the customers arrive.
        /// </summary>
        public async Task RemoveAjustes()
        {
            VerRemoveAjustes = true;
            await CargarClientes();

        }
        /// <summary>
        /// Fetches the customer list again on every click of the button.
        /// </summary>
        private async Task CargarClientes()
        {
            ListaClientes = (await repositorio.Get<List<Cliente>>("api/Cliente")).Response;
        }
        /// <summary>
        /// Records the selection before the null check. Clearing the picker therefore clears
        /// ClienteSeleccionado and also hides the previous customer's settings list.
        /// </summary>
        private async Task CargarAjustesporCliente(Cliente item)
        {
            ClienteSeleccionado = item;
            if (item is null) { ListadeConfiguracionAjustes = null; return; }
            var response = await repositorio.Get<List<ConfiguracionAjustes>>($"api/Consola/{ClienteSeleccionado.ClienteId}");
            ListadeConfiguracionAjustes = response.Response;
        }
        /// <summary>
        /// The URL uses the cliente argument, while the prompt and the reload use
        /// ClienteSeleccionado. The only caller passes ClienteSeleccionado, so the two match.
        /// </summary>
        private async Task BorrarConfiguracion(Cliente cliente)
        {
            var mensajes = $"¿Desea borrar todas las configuraciones para este cliente:" + ClienteSeleccionado.Nombre + "?";
            if (await JS.Confirm("Confirmar", mensajes, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question))
            {
                var httpResponse = await repositorio.Delete($"/api/Consola/{cliente.ClienteId}");
                // On failure it shows a fixed message rather than the server body and skips the
                // reload, leaving the old list displayed.
                if (httpResponse.Error)
                {
                    await mostrarMensajes.MostrarMensajeError("Ya se han borrado todas las configuraciones y ajustes");
                    return;
                }
                // Reloading after success refreshes ListadeConfiguracionAjustes, so the card
                // reflects the deletion.
                await CargarAjustesporCliente(ClienteSeleccionado);
            }

        }
        /// <summary>
        /// Deletes a single setting identified by both ConfiguraciondelSistemaId and ConceptoId.
        /// The prompt reads ajuste.Concepto.Descripcion, so Concepto must be populated in the
        /// loaded settings.
        /// </summary>
        private async Task BorrarAjuste(ConfiguracionAjustes ajuste)
        {
            var mensajes = $"¿Desea remover este ajuste:" + ajuste.Concepto.Descripcion + "?";
            if (await JS.Confirm("Confirmar", mensajes, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question))
            {
                var httpResponse = await repositorio.Delete($"/api/Consola/{ajuste.ConfiguraciondelSistemaId}/{ajuste.ConceptoId}");
                if (httpResponse.Error)
                {
                    // Unlike BorrarConfiguracion, this shows the server's response body as the
                    // error text.
                    await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
                    return;
                }
                await CargarAjustesporCliente(ClienteSeleccionado);
            }

        }

        /// <summary>
        /// The sequence numbers are hard-coded literals that increase within each builder, so
        /// Blazor's diff matches frames across renders. Keep them literal and unique per builder
        /// when editing. Reusing or computing them makes the diff pair the wrong frames.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddAttribute(1, "Model", ConfiguraciondelSistema);
            // EditForm calls this only when its EditContext validates, and the Guardar submit
            // button inside the form triggers that check.
            builder.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnDataAnnonationsValidated));
            // The EditContext argument is not used. The content reads component fields directly.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => formulario =>
            {
                formulario.OpenComponent<Card>(4);
                formulario.AddAttribute(5, "Class", "card mb-3");
                formulario.AddAttribute(6, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabeceraAcciones>(7);
                    tarjeta.AddAttribute(8, "Titulo", "Consola de Administración");
                    tarjeta.AddAttribute(9, "AccionesTablaBtn", CardCabeceraAcciones.AccionesTabla.Custom);
                    tarjeta.AddAttribute(10, "Url", "crear-concepto");
                    tarjeta.AddAttribute(11, "TituloBtn", "Ajustes");
                    tarjeta.CloseComponent();
                    tarjeta.OpenComponent<CardContenido>(13);
                    tarjeta.AddAttribute(14, "Class", "card-body p-0");
                    tarjeta.AddAttribute(15, "ChildContent", (RenderFragment)(contenido =>
                    {
                        contenido.OpenElement(16, "div");
                        contenido.AddAttribute(17, "class", "text-center");
                        contenido.OpenComponent<TabControl>(18);
                        // Each tab header renders as a cog icon, a space, and the TabPage's Text.
                        contenido.AddAttribute(19, "TabTextTemplate", (RenderFragment<TabPage>)(pestana => titulo =>
                        {
                            titulo.OpenComponent<Icono>(20);
                            titulo.AddAttribute(21, "Icon", "fas fa-cog");
                            titulo.CloseComponent();
                            titulo.AddMarkupContent(22, " ");
                            titulo.AddContent(23, pestana.Text);
                        }));
                        contenido.AddAttribute(24, "ChildContent", (RenderFragment)(pestanas =>
                        {
                            pestanas.OpenComponent<TabPage>(25);
                            pestanas.AddAttribute(26, "Text", "Producto");
                            // The method group becomes a RenderFragment that runs on every render,
                            // so it always reads current field values such as ListaCliente.
                            pestanas.AddAttribute(27, "ChildContent", (RenderFragment)ConstruirPestanaProducto);
                            pestanas.CloseComponent();
                            pestanas.OpenComponent<TabPage>(72);
                            pestanas.AddAttribute(73, "Text", "Cliente");
                            pestanas.AddAttribute(74, "ChildContent", (RenderFragment)ConstruirPestanaCliente);
                            pestanas.CloseComponent();
                            pestanas.OpenComponent<TabPage>(176);
                            pestanas.AddAttribute(177, "Text", "Otros");
                            pestanas.AddAttribute(178, "ChildContent", (RenderFragment)(otros =>
                            {
                                otros.AddMarkupContent(179, "<h1>The third tab</h1>");
                            }));
                            pestanas.CloseComponent();
                        }));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                    }));
                    tarjeta.CloseComponent();
                }));
                formulario.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the Producto tab: a customer picker and the concept multi-selector in one row,
        /// then a footer holding the submit button.
        /// </summary>
        private void ConstruirPestanaProducto(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(28, "<br>\n<br>");
            builder.OpenComponent<Card>(29);
            builder.AddAttribute(30, "Class", "card");
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardContenido>(32);
                tarjeta.AddAttribute(33, "Class", "card-body");
                tarjeta.AddAttribute(34, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(35, "div");
                    contenido.AddAttribute(36, "class", "form-row");
                    contenido.OpenElement(37, "div");
                    contenido.AddAttribute(38, "class", "col-sm-4");
                    contenido.OpenElement(39, "div");
                    contenido.AddAttribute(40, "class", "form-group");
                    contenido.AddMarkupContent(41, "<label for=\"cliente\">Cliente</label>");
                    contenido.OpenComponent<Select2<Cliente>>(42);
                    contenido.AddAttribute(43, "Placeholder", "Seleccionar");
                    contenido.AddAttribute(44, "Id", "simple-cliente");
                    // This is an empty list on the first render and is filled once OnAfterRender's
                    // fetch finishes.
                    contenido.AddAttribute(45, "Data", ListaCliente);
                    contenido.AddAttribute(46, "TextExpression", new Func<Cliente, string>(item => item.Nombre));
                    // Value, ValueChanged and ValueExpression together form the two-way binding.
                    // ValueExpression identifies the model field to the EditForm for validation.
                    contenido.AddAttribute(47, "Value", ConfiguraciondelSistema.Cliente);
                    contenido.AddAttribute(48, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, valor => ConfiguraciondelSistema.Cliente = valor));
                    contenido.AddAttribute(49, "ValueExpression", (Expression<Func<Cliente>>)(() => ConfiguraciondelSistema.Cliente));
                    contenido.CloseComponent();
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.OpenElement(51, "div");
                    contenido.AddAttribute(52, "class", "col-sm-4");
                    contenido.OpenElement(53, "div");
                    contenido.AddAttribute(54, "class", "form-group");
                    contenido.AddMarkupContent(55, "<label class=\"text-center\">Conceptos:</label>");
                    contenido.OpenElement(56, "div");
                    contenido.OpenComponent<SelectorMultiple>(57);
                    // The same list instances held in the fields are passed, so submit reads
                    // exactly the lists given to the selector.
                    contenido.AddAttribute(58, "Seleccionados", Seleccionados);
                    contenido.AddAttribute(59, "NoSeleccionados", NoSeleccionados);
                    contenido.CloseComponent();
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.CloseElement();
                }));
                tarjeta.CloseComponent();
                tarjeta.OpenComponent<CardAcciones>(61);
                tarjeta.AddAttribute(62, "Class", "card-footer border-top text-right");
                tarjeta.AddAttribute(63, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Boton>(64);
                    acciones.AddAttribute(65, "Class", "btn btn-falcon-default btn-sm mr-2");
                    // A Submit button inside the EditForm starts validation and, on success,
                    // OnDataAnnonationsValidated.
                    acciones.AddAttribute(66, "ButtonType", ButtonType.Submit);
                    acciones.AddAttribute(67, "ChildContent", (RenderFragment)(boton =>
                    {
                        boton.OpenComponent<Icono>(68);
                        boton.AddAttribute(69, "Icon", "fas fa-check fs--2 mr-1");
                        boton.CloseComponent();
                        boton.AddMarkupContent(70, " Guardar");
                    }));
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the Cliente tab: a row of buttons, then the removal section, which appears only
        /// after the first button sets VerRemoveAjustes.
        /// </summary>
        private void ConstruirPestanaCliente(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(75, "<br>\n<br>");
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "form-row");

            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "col-sm-3");
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "form-group");
            builder.OpenComponent<Boton>(82);
            builder.AddAttribute(83, "Class", "btn btn-danger btn-sm mr-2");
            builder.AddAttribute(84, "ButtonType", ButtonType.Button);
            // Wires RemoveAjustes, which sets the flag and loads ListaClientes for the picker
            // below.
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveAjustes));
            builder.AddAttribute(86, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(87);
                boton.AddAttribute(88, "Icon", "fas fa-trash fs--2 mr-1");
                boton.CloseComponent();
                boton.AddMarkupContent(89, " Ver Remover Ajustes");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "col-sm-3");
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "form-group");
            builder.OpenComponent<Boton>(95);
            builder.AddAttribute(96, "Class", "btn btn-success btn-sm mr-2");
            builder.AddAttribute(97, "ButtonType", ButtonType.Button);
            builder.AddAttribute(98, "ChildContent", (RenderFragment)(boton => boton.AddContent(99, "Otros")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "col-sm-3");
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "form-group");
            builder.OpenComponent<Boton>(105);
            builder.AddAttribute(106, "Class", "btn btn-info btn-sm mr-2");
            builder.AddAttribute(107, "ButtonType", ButtonType.Button);
            builder.AddAttribute(108, "ChildContent", (RenderFragment)(boton => boton.AddContent(109, "Otros")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "col-sm-3");
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "form-group");
            builder.OpenComponent<Boton>(115);
            builder.AddAttribute(116, "Class", "btn btn-primary btn-sm mr-2");
            builder.AddAttribute(117, "ButtonType", ButtonType.Button);
            builder.AddAttribute(118, "ChildContent", (RenderFragment)(boton => boton.AddContent(119, "Otros")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(120, "\n<br>");

            // The whole removal view depends on the flag that RemoveAjustes sets.
            if (VerRemoveAjustes)
            {
                builder.OpenElement(121, "div");
                builder.AddAttribute(122, "class", "form-row");
                builder.AddMarkupContent(123, "<div class=\"col-sm-4\"></div>");
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "col-sm-4");
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "form-group");
                builder.AddMarkupContent(128, "<label for=\"cliente\">Cliente</label>");
                builder.OpenComponent<Select2<Cliente>>(129);
                builder.AddAttribute(130, "Placeholder", "Seleccionar");
                builder.AddAttribute(131, "Id", "simple-cliente");
                // ListaClientes is null until the fetch started by RemoveAjustes completes.
                builder.AddAttribute(132, "Data", ListaClientes);
                builder.AddAttribute(133, "TextExpression", new Func<Cliente, string>(item => item.Nombre));
                builder.AddAttribute(134, "ValueExpression", (Expression<Func<Cliente>>)(() => ClienteSeleccionado));
                builder.AddAttribute(135, "Value", ClienteSeleccionado);
                // The picker hands the chosen Cliente to CargarAjustesporCliente, which both
                // stores it in ClienteSeleccionado and loads its settings, so no separate
                // assignment is needed.
                builder.AddAttribute(136, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, CargarAjustesporCliente));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(137, "<div class=\"col-sm-4\"></div>");
                builder.CloseElement();
                builder.AddMarkupContent(138, "\n<br>");

                // The card appears only after a load. An empty settings list still renders the
                // card, showing only the header's delete-all button.
                if (ListadeConfiguracionAjustes != null)
                {
                    builder.OpenComponent<Card>(139);
                    builder.AddAttribute(140, "Class", "card");
                    builder.AddAttribute(141, "ChildContent", (RenderFragment)ConstruirTarjetaAjustes);
                    builder.CloseComponent();
                }
            }
        }

        /// <summary>
        /// Builds the settings card: a header with a delete-all button for the selected customer,
        /// and a list with one row per setting, each row carrying a Borrar badge.
        /// </summary>
        private void ConstruirTarjetaAjustes(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(142);
            builder.AddAttribute(143, "Class", "card-header");
            builder.AddAttribute(144, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(145, "div");
                cabecera.AddAttribute(146, "class", "row flex-between-end");
                cabecera.AddMarkupContent(147, "<div class=\"col-auto flex-lg-grow-1 flex-lg-basis-0 align-self-center\"></div>");
                cabecera.OpenElement(148, "div");
                cabecera.AddAttribute(149, "class", "col-auto ms-auto");
                cabecera.OpenComponent<Boton>(150);
                cabecera.AddAttribute(151, "Class", "btn btn-danger btn-sm mr-2");
                cabecera.AddAttribute(152, "ButtonType", ButtonType.Button);
                // The lambda reads ClienteSeleccionado at click time, not at render time.
                cabecera.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarConfiguracion(ClienteSeleccionado)));
                cabecera.AddAttribute(154, "ChildContent", (RenderFragment)(boton =>
                {
                    boton.OpenComponent<Icono>(155);
                    boton.AddAttribute(156, "Icon", "fas fa-trash fs--2 mr-1");
                    boton.CloseComponent();
                    boton.AddMarkupContent(157, " Borrar todas las configuraciones");
                }));
                cabecera.CloseComponent();
                cabecera.CloseElement();
                cabecera.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<CardContenido>(159);
            builder.AddAttribute(160, "Class", "card-body bg-light");
            builder.AddAttribute(161, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Lista>(162);
                contenido.AddAttribute(163, "Class", "list-group");
                contenido.AddAttribute(164, "ChildContent", (RenderFragment)(lista =>
                {
                    // Each iteration has its own item variable, so every Borrar badge deletes its
                    // own row. Rows have no key, so Blazor diffs them by position after a reload.
                    foreach (var item in ListadeConfiguracionAjustes)
                    {
                        lista.OpenComponent<ListaItem>(165);
                        lista.AddAttribute(166, "Class", "list-group-item d-flex justify-content-between align-items-center");
                        lista.AddAttribute(167, "ChildContent", (RenderFragment)(fila =>
                        {
                            // Requires item.Concepto to be non-null for every loaded setting.
                            fila.AddContent(168, item.Concepto.Descripcion);
                            fila.OpenComponent<Texto>(169);
                            fila.AddAttribute(170, "Typo", Typo.normal);
                            fila.AddAttribute(171, "Class", "badge badge-soft-danger rounded-pill");
                            // Passed to Texto as an attribute named onclick, carrying the row's
                            // setting into BorrarAjuste.
                            fila.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarAjuste(item)));
                            fila.AddAttribute(173, "ChildContent", (RenderFragment)(texto => texto.AddContent(174, "Borrar")));
                            fila.CloseComponent();
                        }));
                        lista.CloseComponent();
                    }
                }));
                contenido.CloseComponent();
            }));
            builder.CloseComponent();
        }


    }


}
