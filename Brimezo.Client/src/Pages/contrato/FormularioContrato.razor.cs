/*
 * Renders a contract form entirely in code through RenderTreeBuilder, binding each input directly
 * to a property of the Contrato parameter and handing a validated submit to the parent's
 * OnValidSubmit. A card holds the fields and action buttons, and a dialog edits amounts; both read
 * the same component state, so which fields appear depends on contract type, duration, the settled
 * flag, edit mode and the chosen recurrence. Choosing a recurrence works out the last cut-off date
 * from the first one. The amounts dialog edits a copy of the three amounts that is written back
 * when it closes, and the upload dialog stores the returned file id. Clients are loaded once at
 * initialization, and toggling the active checkbox saves the whole contract at once and leaves the
 * page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;
using System.Globalization;
using System.Linq.Expressions;

namespace Brimezo.Client.Pages.contrato
{
    /// <summary>
    /// Has no markup file of its own; all output comes from BuildRenderTree, and every handler
    /// mutates the Contrato instance the parent passed in, so the parent sees edits without any
    /// copy step.
    /// </summary>
    public class FormularioContrato : ComponentBase
    {
        [Inject] IModalService modal { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Must be non-null before the first render, since nearly every render step dereferences it
        /// without a check.
        /// </summary>
        [Parameter] public Contrato Contrato { get; set; }
        /// <summary>
        /// Controls the initial button label and whether the active checkbox, which saves
        /// immediately, is shown at all.
        /// </summary>
        [Parameter] public bool Es_EditarContrato { get; set; }
        [Parameter] public EventCallback OnValidSubmit { get; set; }

        /// <summary>
        /// Starts false and is set only by OnSelected, so when a saved contract is opened the days
        /// field stays hidden until a recurrence is picked again.
        /// </summary>
        private bool Mostrar_Tiempoendias { get; set; }

        /// <summary>
        /// The form wraps the card and the amounts dialog in one EditForm, so the
        /// DataAnnotationsValidator covers both, and the dialog's fields live inside the same form
        /// element as the Guardar submit button.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddAttribute(1, "Model", Contrato);
            // The parent's callback runs only after data-annotation validation of Contrato passes;
            // the EditContext argument is not forwarded.
            builder.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(contexto => formulario =>
            {
                formulario.OpenComponent<DataAnnotationsValidator>(0);
                formulario.CloseComponent();

                formulario.OpenComponent<Card>(1);
                formulario.AddAttribute(2, "Class", "card mb-3");
                formulario.AddAttribute(3, "ChildContent", (RenderFragment)RenderizarTarjeta);
                formulario.CloseComponent();

                formulario.OpenComponent<ModalContent>(4);
                // Visibility follows VerImpuestos, which only ModalImpuestos sets true and
                // CloseModalImpuesto sets false.
                formulario.AddAttribute(5, "EsVisible", VerImpuestos);
                formulario.AddAttribute(6, "Titulo", "Importe e Impuestos");
                formulario.AddAttribute(7, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
                formulario.AddAttribute(8, "OnClose", EventCallback.Factory.Create<bool>(this, CloseModalImpuesto));
                formulario.AddAttribute(9, "ChildContent", (RenderFragment)RenderizarImpuestos);
                formulario.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderizarTarjeta(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(0);
            builder.AddAttribute(1, "Class", "card-header");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenComponent<Texto>(0);
                cabecera.AddAttribute(1, "Typo", Typo.h5);
                cabecera.AddAttribute(2, "Class", "mb-0");
                cabecera.AddAttribute(3, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(0, " Contrato")));
                cabecera.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<CardContenido>(3);
            builder.AddAttribute(4, "Class", "card-body bg-light border-top");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderizarCampos);
            builder.CloseComponent();

            builder.OpenComponent<CardAcciones>(6);
            builder.AddAttribute(7, "Class", "card-footer border-top text-right");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderizarAcciones);
            builder.CloseComponent();
        }

        /// <summary>
        /// Sequence numbers 2 to 19 are fixed constants per column even for conditional ones, so
        /// Blazor's diff matches each column to the same slot whether or not its neighbours are
        /// present.
        /// </summary>
        private void RenderizarCampos(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            AgregarColumna(builder, 2, "col-sm-3", "nombre", "Nombre",
                campo => AgregarCampoTexto(campo, "nombre", "Nombre", Contrato.Nombre, valor => Contrato.Nombre = valor));

            AgregarColumna(builder, 3, "col-sm-3", "descripcion", "Descripción",
                campo => AgregarCampoTexto(campo, "descripcion", "Descripción", Contrato.Descripcion, valor => Contrato.Descripcion = valor));

            AgregarColumna(builder, 4, "col-sm-3", "tipodecontrato", "Tipo de Contrato",
                campo => AgregarSelectorEnum(campo, Contrato.TipodeContrato, valor => Contrato.TipodeContrato = valor, () => Contrato.TipodeContrato));

            // The credit type and instalment fields appear only for credit contracts; switching
            // away hides them but leaves their values in Contrato.
            if (Contrato.TipodeContrato == TipodeContrato.Credito)
            {
                AgregarColumna(builder, 5, "col-sm-3", "tipodecredito", "Tipo de Crédito",
                    campo => AgregarSelectorEnum(campo, Contrato.TipodeCredito, valor => Contrato.TipodeCredito = valor, () => Contrato.TipodeCredito));

                AgregarColumna(builder, 6, "col-sm-3", "cantidadparcialidades", "Cantidad de Parcialidades",
                    campo => AgregarCampoNumero(campo, "cantidadparcialidades", "Cantidad de Parcialidades", Contrato.Cantidad_Parcialidades, valor => Contrato.Cantidad_Parcialidades = valor));
            }

            AgregarColumna(builder, 7, "col-sm-3", "duraciondecontrato", "Duración de Contrato",
                campo => AgregarSelectorEnum(campo, Contrato.DuraciondeContrato, valor => Contrato.DuraciondeContrato = valor, () => Contrato.DuraciondeContrato));

            AgregarColumna(builder, 8, "col-sm-3", "fecha_inicio", "Fecha de Inicio",
                campo => AgregarInputFecha(campo, Contrato.Inicio_del_Contrato, valor => Contrato.Inicio_del_Contrato = valor));

            // The end date is asked only for a fixed-term contract; otherwise Fin_del_Contrato
            // keeps whatever it held.
            if (Contrato.DuraciondeContrato == DuraciondeContrato.Definido)
            {
                AgregarColumna(builder, 9, "col-sm-3", "fecha_final", "Fecha Final",
                    campo => AgregarInputFecha(campo, Contrato.Fin_del_Contrato, valor => Contrato.Fin_del_Contrato = valor));
            }

            AgregarColumna(builder, 10, "col-sm-3", "diadecorte", "Primer día de Corte",
                campo => AgregarInputFecha(campo, Contrato.PrimerDia_de_Corte, valor => Contrato.PrimerDia_de_Corte = valor));

            // The dropdown lists every Recurrencia name as a string; OnSelected parses the chosen
            // name back into the enum, so item text and enum names must match exactly.
            AgregarColumna(builder, 11, "col-sm-3", "tiempodecontrato", "Tiempo del Contrato", campo =>
            {
                campo.OpenComponent<Desplegable<string>>(0);
                campo.AddAttribute(1, "OnSelected", EventCallback.Factory.Create<string>(this, OnSelected));
                campo.AddAttribute(2, "Class", "btn btn-sm btn-falcon-default");
                campo.AddAttribute(3, "InitialTip", (RenderFragment)(aviso => aviso.AddContent(0, "Seleccionar Conceptos")));
                campo.AddAttribute(4, "ChildContent", (RenderFragment)(opciones =>
                {
                    foreach (var item in Enum.GetValues(typeof(Recurrencia)))
                    {
                        opciones.OpenComponent<DesplegableItem<string>>(0);
                        opciones.AddAttribute(1, "Item", item.ToString());
                        // The lambda captures the loop variable, which is fresh per foreach
                        // iteration, so each option renders its own enum name.
                        opciones.AddAttribute(2, "ChildContent", (RenderFragment<string>)(context => opcion => opcion.AddContent(0, item)));
                        opciones.CloseComponent();
                    }
                }));
                campo.CloseComponent();
            });

            // Only the fixed-day recurrences (weekly, fourteen-day, fifteen-day, yearly) show the
            // days count, so it can be read or overridden after OnSelected filled it.
            if (Mostrar_Tiempoendias)
            {
                AgregarColumna(builder, 12, "col-sm-3", "dias", "Tiempo en Días",
                    campo => AgregarCampoNumero(campo, "dias", "Tiempo en Días", Contrato.Cantidad_de_Dias, valor => Contrato.Cantidad_de_Dias = valor));
            }

            AgregarColumna(builder, 13, "col-sm-3", "ultimodiadecorte", "Último Día de Corte",
                campo => AgregarInputFecha(campo, Contrato.UltimoDia_de_Corte, valor => Contrato.UltimoDia_de_Corte = valor));

            AgregarColumna(builder, 14, "col-sm-3", "quienlorealizo", "Quien lo realizo",
                campo => AgregarCampoTexto(campo, "quienlorealizo", "Quien lo realizo", Contrato.QuienloRealizo, valor => Contrato.QuienloRealizo = valor));

            AgregarColumna(builder, 15, "col-sm-3", "cliente", "Clientes", campo =>
            {
                campo.OpenComponent<Select2<Cliente>>(0);
                campo.AddAttribute(1, "Placeholder", "Seleccionar");
                campo.AddAttribute(2, "Id", "simple-cliente");
                // Bound to ListaClientes, which starts as an empty list and is replaced once
                // CargarClientes finishes, so the selector first renders with no options.
                campo.AddAttribute(3, "Data", ListaClientes);
                campo.AddAttribute(4, "TextExpression", (Func<Cliente, string>)(item => item.Nombre));
                campo.AddAttribute(5, "Value", Contrato.Cliente);
                campo.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, valor => Contrato.Cliente = valor));
                campo.AddAttribute(7, "ValueExpression", (Expression<Func<Cliente>>)(() => Contrato.Cliente));
                campo.CloseComponent();
            });

            AgregarColumnaSinEtiqueta(builder, 16, "col-sm-3", campo =>
            {
                campo.OpenComponent<CasillaVerificacion<bool>>(0);
                campo.AddAttribute(1, "Label", "Liquidado");
                campo.AddAttribute(2, "Value", Contrato.Liquidado);
                campo.AddAttribute(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => Contrato.Liquidado = valor));
                campo.CloseComponent();
            });

            // The settlement date is asked only while the contract is marked as settled.
            if (Contrato.Liquidado)
            {
                AgregarColumna(builder, 17, "col-sm-3", "fechadeliquidacion", "Fecha de Liquidación",
                    campo => AgregarInputFecha(campo, Contrato.Fecha_Liquidacion, valor => Contrato.Fecha_Liquidacion = valor));
            }

            // Only shown when editing; changing it triggers CheckChanged, which persists the
            // contract straight away rather than waiting for Guardar.
            if (Es_EditarContrato)
            {
                AgregarColumnaSinEtiqueta(builder, 18, "col-sm-3",
                    Casilla("activo", Contrato.Activo, CheckChanged, "Acitvo"));
            }

            AgregarColumnaSinEtiqueta(builder, 19, "col-sm-3", campo =>
            {
                campo.OpenComponent<Boton>(0);
                campo.AddAttribute(1, "Class", "btn btn-falcon-default btn-sm mx-2");
                campo.AddAttribute(2, "ButtonType", ButtonType.Button);
                // The button type is Button, not Submit, so opening the upload dialog never
                // submits or validates the form.
                campo.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubirArchivo));
                campo.AddAttribute(4, "ChildContent", (RenderFragment)(contenido =>
                    AgregarContenidoBoton(contenido, "Icon", "fas fa-upload", "Subir Archivo")));
                campo.CloseComponent();
            });

            builder.CloseElement();
        }

        private void RenderizarAcciones(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Boton>(0);
            builder.AddAttribute(1, "Class", "btn btn-primary btn-sm mx-2");
            builder.AddAttribute(2, "ButtonType", ButtonType.Button);
            // Opens the amounts dialog after copying the current amounts into ImporteConImpuesto;
            // the label comes from BtnNombre, which depends on edit mode.
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ModalImpuestos));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(contenido =>
                AgregarContenidoBoton(contenido, "Class", "fas fa-cog", BtnNombre)));
            builder.CloseComponent();

            builder.OpenComponent<Boton>(5);
            builder.AddAttribute(6, "Class", "btn btn-falcon-default btn-sm mr-2");
            // The only Submit button; pressing it runs EditForm validation and then the parent's
            // OnValidSubmit.
            builder.AddAttribute(7, "ButtonType", ButtonType.Submit);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(0);
                contenido.AddAttribute(1, "Icon", "fas fa-check fs--2 mr-1");
                contenido.CloseComponent();
                contenido.AddContent(2, " Guardar");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Reads ImporteConImpuesto, which ModalImpuestos creates just before the dialog is shown;
        /// the three amount fields are edited separately and nothing here recalculates one from
        /// another.
        /// </summary>
        private void RenderizarImpuestos(RenderTreeBuilder builder)
        {
            // A fixed en-US format keeps a dot as decimal separator in the tax table whatever the
            // browser culture is.
            var formato = new CultureInfo("en-US").NumberFormat;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            AgregarColumna(builder, 2, "col-sm-4", "importe", "Importe",
                campo => AgregarCampoNumero(campo, "importe", "Importe", ImporteConImpuesto.Importe, valor => ImporteConImpuesto.Importe = valor));

            AgregarColumna(builder, 3, "col-sm-4", "importesinimpuesto", "Importe Sin Impuesto",
                campo => AgregarCampoNumero(campo, "importesinimpuesto", "Importe Sin Impuesto", ImporteConImpuesto.Importe_sin_Impuestos, valor => ImporteConImpuesto.Importe_sin_Impuestos = valor));

            AgregarColumnaSinEtiqueta(builder, 4, "col-sm-4",
                Casilla("ajusteimporte", Contrato.Ajuste_CuadrarCantidades, AjusteCambiado, "Ajuste de importe"));

            // The comments box appears only while the adjustment flag is on; AjusteCambiado clears
            // its text on every toggle.
            if (Contrato.Ajuste_CuadrarCantidades)
            {
                AgregarColumna(builder, 5, "col-sm-3", "comentarios", "Comentarios de Ajuste",
                    campo => AgregarCampoTexto(campo, "comentarios", "Comentarios", Contrato.ComentariosdeAjuste, valor => Contrato.ComentariosdeAjuste = valor, 2));
            }

            builder.CloseElement();

            if (ImporteConImpuesto != null)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "table-responsive");
                builder.OpenElement(8, "table");
                builder.AddAttribute(9, "class", "table table-sm table-striped table-bordered table-hover text-center");
                builder.AddMarkupContent(10, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Base</th><th scope=\"col\">Impuesto</th><th scope=\"col\">Tasa</th><th scope=\"col\">Importe</th></tr></thead>");
                builder.OpenElement(11, "tbody");
                builder.OpenElement(12, "tr");
                builder.OpenElement(13, "td");
                builder.AddContent(14, ImporteConImpuesto.Importe_sin_Impuestos.ToString(formato));
                builder.CloseElement();
                builder.AddMarkupContent(15, "<td>IVA</td>");
                builder.AddMarkupContent(16, "<td>0.16</td>");
                builder.OpenElement(17, "td");
                // Tax is the pre-tax amount times 0.16, using the decimal type: a base of 1000
                // shows a tax of 160.00.
                builder.AddContent(18, (ImporteConImpuesto.Importe_sin_Impuestos * 0.16m).ToString(formato));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "form-row");
            builder.AddMarkupContent(21, "<div class=\"col-sm-6\"></div>");
            AgregarColumna(builder, 22, "col-sm-6", "importeconimpuesto", "Importe con Impuesto",
                campo => AgregarCampoNumero(campo, "importeconimpuesto", "Importe con Impuesto", ImporteConImpuesto.Importe_con_Impuestos, valor => ImporteConImpuesto.Importe_con_Impuestos = valor));
            builder.CloseElement();
        }

        /// <summary>
        /// OpenRegion gives the column its own sequence space, which is why this helper and the
        /// field builders it wraps can all restart their numbering at 0 without clashing with the
        /// caller's sequence numbers.
        /// </summary>
        private static void AgregarColumna(RenderTreeBuilder builder, int secuencia, string clase, string para, string etiqueta, RenderFragment campo)
        {
            // The caller's secuencia is the only number the parent frame sees, so it must be
            // unique and stable among siblings.
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", clase);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-group");
            builder.OpenComponent<InputLabel>(4);
            builder.AddAttribute(5, "for", para);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, etiqueta)));
            builder.CloseComponent();
            // The field fragment is written after the label inside the same form-group div; the
            // for attribute only links to it if the field renders an element with that id.
            builder.AddContent(7, campo);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Same layout as AgregarColumna minus the label, with a line break taking the label's
        /// place so checkboxes and buttons line up with labelled fields in the row.
        /// </summary>
        private static void AgregarColumnaSinEtiqueta(RenderTreeBuilder builder, int secuencia, string clase, RenderFragment contenido)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", clase);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-group");
            builder.AddMarkupContent(4, "<br>");
            builder.AddContent(5, contenido);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds a plain HTML checkbox rather than a bound input: checked is set from marcado on
        /// each render and changes arrive only through the onchange handler, which must update the
        /// model itself.
        /// </summary>
        private RenderFragment Casilla(string id, bool marcado, Func<ChangeEventArgs, Task> alCambiar, string etiqueta) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-check");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "checkbox");
            builder.AddAttribute(4, "class", "form-check-input");
            builder.AddAttribute(5, "id", id);
            builder.AddAttribute(6, "checked", marcado);
            // For a checkbox Blazor supplies the new checked state as a bool in
            // ChangeEventArgs.Value, which the handlers cast directly.
            builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, alCambiar));
            builder.CloseElement();
            builder.OpenElement(8, "label");
            builder.AddAttribute(9, "class", "form-check-label");
            builder.AddAttribute(10, "for", id);
            builder.AddContent(11, etiqueta);
            builder.CloseElement();
            builder.CloseElement();
        };

        /// <summary>
        /// atributoIcono names the Icono parameter that receives the icon classes; the upload
        /// button passes Icon and the amounts button passes Class.
        /// </summary>
        private static void AgregarContenidoBoton(RenderTreeBuilder builder, string atributoIcono, string icono, string texto)
        {
            builder.OpenComponent<Icono>(0);
            builder.AddAttribute(1, atributoIcono, icono);
            builder.AddAttribute(2, "data-fa-transform", "shrink-3 down-2");
            builder.CloseComponent();
            builder.OpenComponent<Texto>(3);
            builder.AddAttribute(4, "Typo", Typo.normal);
            builder.AddAttribute(5, "Class", "d-none d-sm-inline-block ml-1");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
            builder.CloseComponent();
        }

        /// <summary>
        /// filas is optional; when it is null the Rows attribute is skipped, and its fixed sequence
        /// number 4 keeps the other attributes aligned either way.
        /// </summary>
        private void AgregarCampoTexto(RenderTreeBuilder builder, string id, string placeholder, string valor, Action<string> alCambiar, int? filas = null)
        {
            builder.OpenComponent<CampoTexto<string>>(0);
            builder.AddAttribute(1, "Id", id);
            builder.AddAttribute(2, "InputType", InputType.Text);
            builder.AddAttribute(3, "Placeholder", placeholder);
            if (filas.HasValue)
            {
                builder.AddAttribute(4, "Rows", filas.Value);
            }
            builder.AddAttribute(5, "Value", valor);
            builder.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<string>(this, alCambiar));
            builder.CloseComponent();
        }

        /// <summary>
        /// T is restricted to value types so the numeric field and its change callback share one
        /// concrete type, such as int for day counts or the amount type for the dialog.
        /// </summary>
        private void AgregarCampoNumero<T>(RenderTreeBuilder builder, string id, string placeholder, T valor, Action<T> alCambiar) where T : struct
        {
            builder.OpenComponent<CampoNumero<T>>(0);
            builder.AddAttribute(1, "Id", id);
            builder.AddAttribute(2, "Placeholder", placeholder);
            builder.AddAttribute(3, "Value", valor);
            builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<T>(this, alCambiar));
            builder.CloseComponent();
        }

        /// <summary>
        /// Dates are nullable, so an empty input is passed on as null to the setter.
        /// </summary>
        private void AgregarInputFecha(RenderTreeBuilder builder, DateTime? valor, Action<DateTime?> alCambiar)
        {
            builder.OpenComponent<InputFecha<DateTime?>>(0);
            builder.AddAttribute(1, "Value", valor);
            builder.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, alCambiar));
            builder.CloseComponent();
        }

        /// <summary>
        /// The selector receives the same property three ways: its value, a setter for changes and
        /// an expression naming it.
        /// </summary>
        private void AgregarSelectorEnum<TEnum>(RenderTreeBuilder builder, TEnum valor, Action<TEnum> alCambiar, Expression<Func<TEnum>> expresion) where TEnum : struct, Enum
        {
            builder.OpenComponent<SelectorEnum<TEnum>>(0);
            builder.AddAttribute(1, "Value", valor);
            builder.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<TEnum>(this, alCambiar));
            builder.AddAttribute(3, "ValueExpression", expresion);
            builder.CloseComponent();
        }

        /// <summary>
        /// The first render runs while the client request is still pending; the button label is
        /// changed only after the clients have loaded.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await CargarClientes();
            if (Es_EditarContrato)
            {
               BtnNombre = "Modificar Importe"; 
            }
        }

        /// <summary>
        /// Enum.Parse throws on a name that is not a Recurrencia member, so the dropdown must offer
        /// only enum names.
        /// </summary>
        private async Task OnSelected(string itemseleccionado)
        {
            // Every case reads PrimerDia_de_Corte.Value, so nothing is worked out until the first
            // cut-off date is set.
            if (!Contrato.PrimerDia_de_Corte.HasValue)
            {
                return;
            }
            if (Enum.Parse(typeof(Recurrencia), itemseleccionado) is Recurrencia recurrencia)
            {
                switch (recurrencia)
                {
                    // Fixed-day cases store the day count and add it to the first cut-off: a first
                    // cut-off on the 10th with a weekly recurrence gives a last cut-off on the
                    // 17th.
                    case Recurrencia.Semanal: int Sem = Contrato.Cantidad_de_Dias = 7; Contrato.UltimoDia_de_Corte = Contrato.PrimerDia_de_Corte.Value.AddDays(Sem);
                        Mostrar_Tiempoendias = true;
                        break;
                    case Recurrencia.Catorcenal: int Cat = Contrato.Cantidad_de_Dias = 14;Contrato.UltimoDia_de_Corte = Contrato.PrimerDia_de_Corte.Value.AddDays(Cat);
                        Mostrar_Tiempoendias = true;
                        break;
                    case Recurrencia.Quincenal: int Qui = Contrato.Cantidad_de_Dias = 15; Contrato.UltimoDia_de_Corte = Contrato.PrimerDia_de_Corte.Value.AddDays(Qui);
                        Mostrar_Tiempoendias = true;
                        break;
                    // Adding a day, then a month, then taking the day back keeps month ends on
                    // month ends: 30 April becomes 1 May, then 1 June, then 31 May, where a plain
                    // AddMonths(1) would give 30 May. Cantidad_de_Dias is left as it was.
                    case Recurrencia.Mensual: Contrato.UltimoDia_de_Corte = Contrato.PrimerDia_de_Corte.Value.AddDays(1).AddMonths(1).AddDays(-1);
                        Mostrar_Tiempoendias = false;
                        break;
                    // The same one-day shift: 28 February, in a year that is not a leap
                    // year, becomes 1 March, then 1 May, then 30 April.
                    case Recurrencia.Bimestral: Contrato.UltimoDia_de_Corte = Contrato.PrimerDia_de_Corte.Value.AddDays(1).AddMonths(2).AddDays(-1);
                        Mostrar_Tiempoendias = false;
                        break;
                    case Recurrencia.Trimestral: Contrato.UltimoDia_de_Corte = Contrato.PrimerDia_de_Corte.Value.AddDays(1).AddMonths(3).AddDays(-1);
                        Mostrar_Tiempoendias = false;
                        break;
                    case Recurrencia.Cuatrimestral: Contrato.UltimoDia_de_Corte = Contrato.PrimerDia_de_Corte.Value.AddDays(1).AddMonths(4).AddDays(-1);
                        Mostrar_Tiempoendias = false;
                        break;
                    case Recurrencia.Semestral: Contrato.UltimoDia_de_Corte = Contrato.PrimerDia_de_Corte.Value.AddDays(1).AddMonths(6).AddDays(-1); 
                        Mostrar_Tiempoendias = false;
                        break;
                    // A year is counted as 365 days rather than a calendar year, so a span
                    // containing 29 February ends one calendar day earlier.
                    case Recurrencia.Anual: int Anu = Contrato.Cantidad_de_Dias = 365; Contrato.UltimoDia_de_Corte = Contrato.PrimerDia_de_Corte.Value.AddDays(Anu);
                        Mostrar_Tiempoendias = true;
                        break;
                    // Reached only for an enum member with no case above; it zeroes the day count
                    // but leaves the last cut-off date and field visibility untouched.
                    default:
                        Contrato.Cantidad_de_Dias = 0;
                        break;
                }
            }
            else
            {
                Contrato.Cantidad_de_Dias = 0;
            }
        }
        /// <summary>
        /// Working copy of the three amounts used by the dialog; it stays null until the dialog is
        /// first opened and a new copy is made each time.
        /// </summary>
        public ImporteContratoConImpuestoDTO ImporteConImpuesto;
        public bool VerImpuestos  { get; set; } 

        /// <summary>
        /// Copies rather than references Contrato's amounts, so edits in the dialog reach the
        /// contract only through CloseModalImpuesto.
        /// </summary>
        private async Task ModalImpuestos()
        {
            ImporteConImpuesto = new ImporteContratoConImpuestoDTO()
            {
                Importe = Contrato.Importe,
                Importe_con_Impuestos = Contrato.Importe_con_Impuesto,
                Importe_sin_Impuestos = Contrato.Importe_SinImpuesto,
            };
            VerImpuestos = true;
        }

        /// <summary>
        /// Whatever the dialog reports on close, all three amounts are copied back into Contrato,
        /// including unchanged ones.
        /// </summary>
        public async Task CloseModalImpuesto()
        {
            Contrato.Importe = ImporteConImpuesto.Importe;
            Contrato.Importe_con_Impuesto = ImporteConImpuesto.Importe_con_Impuestos;
            Contrato.Importe_SinImpuesto = ImporteConImpuesto.Importe_sin_Impuestos;
            VerImpuestos = false;
        }

        /// <summary>
        /// Subscribes to the service-wide OnClose each time the dialog opens; ModalClosed removes
        /// the subscription, so one handler is attached per open dialog.
        /// </summary>
        private void SubirArchivo()
        {
            modal.Show<SubirArchivoDragDrop>("Subir Archivo");
            modal.OnClose += ModalClosed;
        }

        /// <summary>
        /// async void because it is an event handler; it runs outside Blazor's own event handling,
        /// so it calls StateHasChanged itself to refresh the form.
        /// </summary>
        private async void ModalClosed(ModalResult modalResult)
        {
            modal.OnClose -= ModalClosed;
            // The dialog result counts only when it is not cancelled and its data text parses as a
            // Guid; any other result leaves PdfId unchanged.
            if (modalResult.Cancelled || modalResult.Data == null || !Guid.TryParse(modalResult.Data.ToString(), out var guid))
            {
                StateHasChanged();
                return;
            }

            Contrato.PdfId = guid;

            StateHasChanged();
        }

        /// <summary>
        /// Label for the amounts button; OnInitializedAsync switches it to the modify label in edit
        /// mode.
        /// </summary>
        public string BtnNombre { get; set; } = "Añadir Importe";
        public List<Cliente> ListaClientes { get; set; } = new List<Cliente>();

        /// <summary>
        /// Replaces the whole list once the request completes, and the component re-renders after
        /// OnInitializedAsync so the selector shows the loaded clients.
        /// </summary>
        private async Task CargarClientes()
        {
            ListaClientes = (await repositorio.Get<List<Cliente>>("api/Cliente")).Response;
        }

        /// <summary>
        /// Runs on either check or uncheck: it writes the new active state, stamps the end date
        /// with the local current time when deactivating and saves the whole contract with a PUT.
        /// </summary>
        private async Task CheckChanged(ChangeEventArgs ev)
        {
            Contrato.Activo = (bool)ev.Value;
            if (!Contrato.Activo)
            {
                Contrato.Fin_del_Contrato = DateTime.Now;
            }
            var httpResponse = await repositorio.Put("api/Contrato", Contrato);

            // On failure the response body is shown as the error text and the user stays on the
            // form, with Activo and Fin_del_Contrato already changed locally.
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                return;
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso(Contrato.Activo ? "Contrato reactivado" : "Contrato dado de baja");
                // On success the user leaves the form for the contract index, so any unsaved edits
                // to other fields are dropped.
                navigationManager.NavigateTo("/indice-contratos", false, false);
            }
        }

        /// <summary>
        /// Clears the adjustment comments on every toggle, so switching the adjustment off and on
        /// again starts with empty text.
        /// </summary>
        private async Task AjusteCambiado(ChangeEventArgs ev)
        {
            Contrato.Ajuste_CuadrarCantidades = (bool)ev.Value;
            Contrato.ComentariosdeAjuste = "";
        }
    }
}
