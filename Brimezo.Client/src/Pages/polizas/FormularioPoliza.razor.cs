/*
 * Renders the voucher form and a movement-picker modal in code through BuildRenderTree, which
 * splits the markup into helper fragments for the card header, the fields, the actions and the
 * modal body. The catalog of ledger movements is loaded once at initialization and feeds the
 * picker. Opening the modal wraps PolizaContable.Movimientos in a PolizaConMovimientoDTO, and the
 * add and remove handlers work on that DTO while recomputing or clearing SubTotal and Total.
 * Closing the modal writes the DTO's list back to the voucher. Saving is left to the EditForm,
 * which validates PolizaContable with data annotations and then raises the parent's OnValidSubmit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Shared;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.polizas
{
    public class FormularioPoliza : ComponentBase
    {
        /// <summary>
        /// Model of the EditForm, and every field handler writes straight into it. It must be
        /// non-null before initialization, because OnInitializedAsync sets its Fecha at once.
        /// </summary>
        [Parameter] public PolizaContable PolizaContable { get; set; }
        /// <summary>
        /// Raised by the EditForm only after data-annotation validation passes. No data is passed,
        /// so the parent reads the edited PolizaContable itself.
        /// </summary>
        [Parameter] public EventCallback OnValidSubmit { get; set; }
        /// <summary>
        /// When true, the Concepto field is also rendered. Fecha, type and movements are shown in
        /// both modes.
        /// </summary>
        [Parameter] public bool PolizaEditar { get; set; }

        /// <summary>
        /// Used only for the confirmation dialog before a movement is removed.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        /// <summary>
        /// Shows error messages when nothing is selected or when a movement is already attached.
        /// </summary>
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }

        /// <summary>
        /// Source of the movement catalog loaded in CargarMovimiento.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Catalog of all selectable movements, filled once at initialization and bound as the
        /// Select2 data. It is not refreshed while the form stays open.
        /// </summary>
        List<MovimientoPoliza> ListaMovimientoPoliza { get; set; } = new List<MovimientoPoliza>();

        /// <summary>
        /// Working set for the modal. It stays null until VerModal runs, and while it is null the
        /// modal renders no table of attached movements.
        /// </summary>
        public PolizaConMovimientoDTO PolizaConMovimientoDTO;
        // Barras del total de los movimeintos
        public decimal Total;
        /// <summary>
        /// SubTotal holds the sum of Abono and Total holds the sum of Cargo over the attached
        /// movements. Both are set in AgregarMovimiento and reset to 0 in QuitarMovimiento.
        /// </summary>
        public decimal SubTotal;
        //Variable visualizar modal
        private bool Vermodalmovimiento = false;

        /// <summary>
        /// Renders the form and the modal as siblings, so the modal lies outside the EditForm and
        /// its picker is not part of the form's edit context. The modal's visibility comes from
        /// Vermodalmovimiento on every render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddAttribute(1, "Model", PolizaContable);
            // Wraps the parent's parameterless callback so it matches the
            // EventCallback<EditContext> that EditForm expects. The EditContext argument is
            // discarded.
            builder.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            // The edit context is ignored, and the same ContenidoFormulario fragment is returned
            // for every render.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => ContenidoFormulario));
            builder.CloseComponent();

            builder.OpenComponent<ModalContent>(4);
            builder.AddAttribute(5, "EsVisible", Vermodalmovimiento);
            builder.AddAttribute(6, "Titulo", "Movimiento de Póliza");
            builder.AddAttribute(7, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            // The bool that the modal passes on close is dropped, because closeModal takes no
            // argument. Closing is what stores the attached movements back on the voucher.
            builder.AddAttribute(8, "OnClose", EventCallback.Factory.Create<bool>(this, closeModal));
            builder.AddAttribute(9, "ChildContent", (RenderFragment)ContenidoModal);
            builder.CloseComponent();
        }

        /// <summary>
        /// The DataAnnotationsValidator comes first, so submitting checks PolizaContable's
        /// annotations before OnValidSubmit is raised.
        /// </summary>
        private void ContenidoFormulario(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            builder.OpenComponent<Card>(1);
            builder.AddAttribute(2, "Class", "card mb-3");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(0);
                tarjeta.AddAttribute(1, "Class", "card-header");
                tarjeta.AddAttribute(2, "ChildContent", (RenderFragment)CabeceraFormulario);
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(3);
                tarjeta.AddAttribute(4, "Class", "card-body bg-light border-top");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)CamposFormulario);
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardAcciones>(6);
                tarjeta.AddAttribute(7, "Class", "card-footer border-top text-right");
                tarjeta.AddAttribute(8, "ChildContent", (RenderFragment)AccionesFormulario);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void CabeceraFormulario(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            builder.OpenComponent<Texto>(4);
            builder.AddAttribute(5, "Typo", Typo.h5);
            builder.AddAttribute(6, "Class", "mb-0");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(0, "Póliza")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(8, "div");
            // Bootstrap's d-none d-sm-block hides this link on extra-small screens.
            builder.AddAttribute(9, "class", "col-auto d-none d-sm-block");
            builder.OpenComponent<Enlace>(10);
            builder.AddAttribute(11, "Class", "btn btn-falcon-default btn-sm mr-1 mb-1");
            // Navigates to a separate page for creating new movements. Movements created there
            // appear in the picker only after this form loads the catalog again.
            builder.AddAttribute(12, "Href", "crear-movimientopoliza");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenComponent<Icono>(0);
                enlace.AddAttribute(1, "Icon", "fas fa-plus mr-1");
                enlace.AddAttribute(2, "data-fa-transform", "shrink-3");
                enlace.CloseComponent();
                enlace.AddContent(3, " Crear Movimientos de Póliza");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void CamposFormulario(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            // The concept block keeps sequence numbers 2 to 11 even when it is skipped. Fixed
            // numbers let Blazor's diff line up the date, type and movement blocks the same way in
            // both modes.
            if (PolizaEditar)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "col-sm-3");
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "form-group");
                AgregarEtiqueta(builder, 6, "concepto", "Concepto");
                builder.OpenComponent<CampoTexto<string>>(7);
                builder.AddAttribute(8, "InputType", InputType.Text);
                builder.AddAttribute(9, "Id", "concepto");
                builder.AddAttribute(10, "Value", PolizaContable.Concepto);
                builder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => { PolizaContable.Concepto = valor; }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "col-sm-3");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "form-group");
            AgregarEtiqueta(builder, 16, "fecha", "Fecha");
            // The date is nullable, so clearing the input stores null in PolizaContable.Fecha
            // rather than a default date.
            builder.OpenComponent<InputFecha<DateTime?>>(17);
            builder.AddAttribute(18, "Value", PolizaContable.Fecha);
            builder.AddAttribute(19, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, valor => { PolizaContable.Fecha = valor; }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "col-sm-3");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "form-group");
            AgregarEtiqueta(builder, 24, "tipo", "Tipos de Póliza");
            builder.OpenComponent<SelectorEnum<Tipodepoliza>>(25);
            builder.AddAttribute(26, "Value", PolizaContable.Tipodepoliza);
            builder.AddAttribute(27, "ValueChanged", EventCallback.Factory.Create<Tipodepoliza>(this, valor => { PolizaContable.Tipodepoliza = valor; }));
            // The expression points at PolizaContable.Tipodepoliza, so the selector can be tied to
            // that field for validation.
            builder.AddAttribute(28, "ValueExpression", (Expression<Func<Tipodepoliza>>)(() => PolizaContable.Tipodepoliza));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "col-sm-3");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "form-group");
            AgregarEtiqueta(builder, 33, "movimientos", "Movimientos de Póliza");
            builder.AddMarkupContent(34, "<br>");
            builder.OpenComponent<BotonIcono>(35);
            builder.AddAttribute(36, "Class", "btn btn-falcon-default btn-sm mr-1 mb-1");
            builder.AddAttribute(37, "ButtonType", ButtonType.Button);
            // Opens the modal through VerModal, which builds the working DTO before the modal
            // becomes visible. Because the callback is created with this component, the form
            // re-renders after the handler finishes.
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerModal));
            builder.AddAttribute(39, "Icon", "fas fa-plus");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void AccionesFormulario(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Boton>(0);
            builder.AddAttribute(1, "Class", "btn btn-falcon-default btn-sm mr-2");
            // Saving goes through the EditForm. On submit it runs validation and raises
            // OnValidSubmit only if PolizaContable is valid.
            builder.AddAttribute(2, "ButtonType", ButtonType.Submit);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(0);
                boton.AddAttribute(1, "Icon", "fas fa-check fs--2 mr-1");
                boton.CloseComponent();
                boton.AddContent(2, "Guardar");
            }));
            builder.CloseComponent();
        }

        private void ContenidoModal(RenderTreeBuilder builder)
        {
            // en-US formatting keeps amounts independent of the browser's culture. For example, a
            // SubTotal of 1234.5 is shown with the "C" format as $1,234.50.
            var cultura = new CultureInfo("en-US");

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-8");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group");
            AgregarEtiqueta(builder, 6, "Contrato", "Selecciona un Movimiento");
            builder.OpenComponent<NEvaldas.Blazor.Select2.Select2<MovimientoPoliza>>(7);
            builder.AddAttribute(8, "Placeholder", "Seleccionar");
            builder.AddAttribute(9, "Id", "simple-movimiento");
            // Options come from the catalog loaded at initialization, and each one is shown by its
            // Concepto.
            builder.AddAttribute(10, "Data", ListaMovimientoPoliza);
            builder.AddAttribute(11, "TextExpression", new Func<MovimientoPoliza, string>(movimiento => movimiento.Concepto));
            builder.AddAttribute(12, "Value", MovimientoPolizaSeleccionado);
            // The chosen movement stays selected after it is added. Pressing add again with the
            // same choice therefore hits the duplicate check and shows an error.
            builder.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<MovimientoPoliza>(this, valor => { MovimientoPolizaSeleccionado = valor; }));
            builder.AddAttribute(14, "ValueExpression", (Expression<Func<MovimientoPoliza>>)(() => MovimientoPolizaSeleccionado));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "col-sm-4");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "form-group");
            AgregarEtiqueta(builder, 19, "añadircontrato", "Agrega el Contrato");
            builder.AddMarkupContent(20, "<br>");
            builder.OpenComponent<Boton>(21);
            builder.AddAttribute(22, "Class", "btn btn-sm btn-falcon-default");
            // Adds the selected movement to the DTO and recomputes the totals.
            builder.AddAttribute(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AgregarMovimiento));
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(0);
                boton.AddAttribute(1, "Icon", "fas fa-plus");
                boton.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // The table and totals appear only after VerModal has created the DTO.
            if (PolizaConMovimientoDTO != null)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "table-responsive");
                builder.OpenElement(27, "table");
                builder.AddAttribute(28, "class", "table table-sm table-striped table-bordered table-hover text-center");
                builder.AddMarkupContent(29, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Nombre</th><th scope=\"col\">Abono</th><th scope=\"col\">Acciones</th></tr></thead>");
                builder.OpenElement(30, "tbody");
                // Each row reuses sequence numbers 31 to 40 without a key, so the rows are diffed
                // by position in the list.
                foreach (var item in PolizaConMovimientoDTO.MovimientoconPolizas)
                {
                    builder.OpenElement(31, "tr");
                    builder.OpenElement(32, "td");
                    builder.AddContent(33, item.MovimientoPoliza.Concepto);
                    builder.CloseElement();
                    builder.OpenElement(34, "td");
                    // The Abono column uses en-US number formatting with no currency symbol.
                    builder.AddContent(35, item.MovimientoPoliza.Abono.ToString(cultura.NumberFormat));
                    builder.CloseElement();
                    builder.OpenElement(36, "td");
                    builder.OpenComponent<Boton>(37);
                    builder.AddAttribute(38, "Class", "btn btn-sm btn-danger");
                    // The foreach variable is new on each pass, so each trash button removes the
                    // item of its own row.
                    builder.AddAttribute(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QuitarMovimiento(item)));
                    builder.AddAttribute(40, "ChildContent", (RenderFragment)(boton =>
                    {
                        boton.OpenComponent<Icono>(0);
                        boton.AddAttribute(1, "Icon", "fas fa-trash");
                        boton.CloseComponent();
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "row no-gutters justify-content-end");
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "col-auto");
                builder.OpenElement(45, "table");
                builder.AddAttribute(46, "class", "table table-sm table-borderless fs--1 text-right");

                builder.OpenElement(47, "tr");
                builder.AddAttribute(48, "class", "border-top");
                builder.AddMarkupContent(49, "<th class=\"text-900\">SubTotal:</th>");
                builder.OpenElement(50, "td");
                builder.AddAttribute(51, "class", "font-weight-semi-bold");
                // SubTotal is the Abono sum. The row below shows the Cargo sum as Total.
                builder.AddContent(52, SubTotal.ToString("C", cultura.NumberFormat));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(53, "tr");
                builder.AddAttribute(54, "class", "border-top");
                builder.AddMarkupContent(55, "<th class=\"text-900\">Total:</th>");
                builder.OpenElement(56, "td");
                builder.AddAttribute(57, "class", "font-weight-semi-bold");
                builder.AddContent(58, Total.ToString("C", cultura.NumberFormat));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Wraps the label in its own region, so its inner sequence numbers 0 to 2 cannot clash
        /// with the caller's numbering. Callers pass a distinct secuencia for each label.
        /// </summary>
        private static void AgregarEtiqueta(RenderTreeBuilder builder, int secuencia, string para, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<InputLabel>(0);
            builder.AddAttribute(1, "for", para);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Fecha is always set to the current date and time, replacing any date the parameter
        /// arrived with, including in edit mode. The movement catalog is then loaded.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            PolizaContable.Fecha = DateTime.Now;
            await CargarMovimiento();

        }

        //Ver modal de los añadidos
        public async Task VerModal()
        {
            // Hands the voucher's current Movimientos to a fresh DTO, so each opening starts from
            // what the voucher holds. The modal is then shown once the component re-renders.
            List<PolizaconMovimiento> MovimientoaDejarAgregados = new List<PolizaconMovimiento>();

            MovimientoaDejarAgregados = PolizaContable.Movimientos;

            PolizaConMovimientoDTO = new PolizaConMovimientoDTO()
            {
                MovimientoconPolizas = MovimientoaDejarAgregados,
            };

            Vermodalmovimiento = true;
        }

        //Cerrar Modal Anteriro
        private void closeModal()
        {
            // Needs VerModal to have run first, since PolizaConMovimientoDTO is dereferenced here.
            // The voucher then takes the DTO's list, including any additions or removals made in
            // the modal.
            PolizaContable.Movimientos = PolizaConMovimientoDTO.MovimientoconPolizas;

            Vermodalmovimiento = false;
        }

        /// <summary>
        /// Bound two ways to the Select2 picker, and it is null until the user picks a movement.
        /// </summary>
        public MovimientoPoliza MovimientoPolizaSeleccionado { get; set; }


        public async Task CargarMovimiento()
        {
            // Reads Response straight from the HTTP result into the catalog.
            var responseHttp = await repositorio.Get<List<MovimientoPoliza>>("api/PolizaContable/ListaMovimientos");
            ListaMovimientoPoliza = responseHttp.Response;
        }

        private async Task AgregarMovimiento()
        {
            //  No se ha seleccionadoalguna poliza
            if (MovimientoPolizaSeleccionado is null)
            {
                await mostrarMensajes.MostrarMensajeError("No has seleccionado un movimiento");
                return;
            }

            // Se selecciona la poliza que ya selecciono

            var Polizaagregado = PolizaConMovimientoDTO.MovimientoconPolizas.Where(x => x.MovimientoPoliza.MovimientoPolizaId == MovimientoPolizaSeleccionado.MovimientoPolizaId).Count();

            // Duplicates are matched by MovimientoPolizaId rather than by reference, so the same
            // movement loaded as a separate object is still refused.
            if (Polizaagregado > 0)
            {
                await mostrarMensajes.MostrarMensajeError($"Ya habías agregado '{MovimientoPolizaSeleccionado.Concepto}' a la póliza");
                return;
            }

            // The link is created with no voucher reference. It carries only the chosen movement
            // until the voucher is saved.
            var MovimientoaDejarAgregado = new PolizaconMovimiento()
            {
                PolizaContable = null,
                MovimientoPoliza = MovimientoPolizaSeleccionado,

            };
            // Both sums are recomputed over the full list after the add. For example, movements
            // with Abono 100 and 50 and Cargo 0 and 150 give a SubTotal of 150 and a Total of 150.
            PolizaConMovimientoDTO.AddMovimiento(MovimientoaDejarAgregado);
            //Hacer la sumatoria y asignarla al nuevo subtotal;

            SubTotal = PolizaConMovimientoDTO.MovimientoconPolizas.Sum(x => x.MovimientoPoliza.Abono);
            //obtener el total
            Total = PolizaConMovimientoDTO.MovimientoconPolizas.Sum(x => x.MovimientoPoliza.Cargo);

            PolizaContable.Total1 = Total;
            PolizaContable.Total2 = SubTotal;

            PolizaContable.Diferencia = PolizaContable.Total1 - PolizaContable.Total2;
        }

        private async Task QuitarMovimiento(PolizaconMovimiento movSeleccionado)
        {
            // The prompt shows the movement's Concepto so the user can confirm which row is being
            // removed.
            var mensajeConfirmacion = $"¿Desea remover este contrato: {movSeleccionado.MovimientoPoliza.Concepto}?";


            // Waits for the SweetAlert-style question dialog, and the removal goes ahead only if
            // the user confirms.
            bool isconfirmed = await JS.Confirm("Confirmar", mensajeConfirmacion, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);

            // el usuario quiere quitar
            if (isconfirmed)
            {
                // Removes the item from the DTO's list. The voucher sees the change when the modal
                // closes.
                PolizaConMovimientoDTO.QuitarMovimiento(movSeleccionado);
                // The displayed totals are cleared rather than recomputed from the remaining rows,
                // and the next add recalculates them from the whole list. PolizaContable's Total1,
                // Total2 and Diferencia keep the values set by the last add.
                Total = 0;
                SubTotal = 0;
            }
        }

    }
}
