/*
 * Renders an admin-only contract index as a card whose header holds the navigation links and a
 * customer filter, whose body holds the contract table, and whose footer holds a pager, plus a
 * modal that shows one contract with its instalments. Data comes through IRepositorio: Cargar
 * fetches an unfiltered page of contracts, FiltroporCliente fetches a page for one customer, and
 * both overwrite ListaContrato and paginasTotales, which the next render reads. Row actions call
 * VerDetalledelContrato, which fills DetalleContrato and raises the modal flag, or BorrarContrato,
 * which deletes after a confirmation and reloads page one. The layout is built by hand with
 * RenderTreeBuilder, and small static helpers emit repeated pieces inside their own regions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Services;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.contrato
{
    [Authorize(Roles = "admin")]
    [Route("/indice-contratos")]
    public class Indice_Contratos : ComponentBase
    {
        /// <summary>
        /// Used only for the confirmation dialog shown before a delete.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }
        /// <summary>
        /// One-based page shown by the pager; it changes only when the pager reports a selection.
        /// </summary>
        private int paginaActual = 1;
        /// <summary>
        /// Stays 0 until a load reads the "totalPaginas" response header.
        /// </summary>
        private int paginasTotales;
        /// <summary>
        /// Null until the first successful load, so the first render can see no list.
        /// </summary>
        public List<Contrato> ListaContrato { get; set; }
        /// <summary>
        /// Drives the modal's EsVisible parameter; VerDetalledelContrato sets it and the modal's
        /// OnClose clears it.
        /// </summary>
        private bool VerDetalleContrato;
        /// <summary>
        /// Null until a detail has been opened; DetalleDelContrato reads it without a null check.
        /// </summary>
        public Contrato DetalleContrato;

        /// <summary>
        /// Sequence numbers are fixed per call site so Blazor's diff can match frames between
        /// renders; nested fragments such as tarjeta and acciones start their own numbering at 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(0);
                tarjeta.AddComponentParameter(1, "Class", "card-header");
                tarjeta.AddAttribute(2, "ChildContent", (RenderFragment)Cabecera);
                tarjeta.CloseComponent();
                tarjeta.OpenComponent<CardContenido>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-body p-0");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)TablaContratos);
                tarjeta.CloseComponent();
                tarjeta.OpenComponent<CardAcciones>(6);
                tarjeta.AddComponentParameter(7, "Class", "card-footer border-top d-flex justify-content-center");
                tarjeta.AddAttribute(8, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Paginacion>(0);
                    acciones.AddComponentParameter(1, "PaginaActual", paginaActual);
                    // The pager's selection is routed to paginaSeleccionada, which loads through
                    // the customer filter when one is selected and through Cargar otherwise.
                    acciones.AddComponentParameter(2, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, new Func<int, Task>(paginaSeleccionada)));
                    acciones.AddComponentParameter(3, "PaginasTotales", paginasTotales);
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<ModalContent>(3);
            builder.AddComponentParameter(4, "EsVisible", VerDetalleContrato);
            builder.AddComponentParameter(5, "Titulo", "Detalle de Contrato");
            builder.AddComponentParameter(6, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            // The bool passed by OnClose is ignored; any close simply hides the modal.
            builder.AddComponentParameter(7, "OnClose", EventCallback.Factory.Create<bool>(this, new Func<Task>(CerrarModalDetalleContrato)));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)DetalleDelContrato);
            builder.CloseComponent();
        }

        private void Cabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-2");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group");
            // Each helper call takes a single sequence number and opens a region, so the frames
            // inside the helper can number from 0 without clashing with this method's numbers.
            AgregarTexto(builder, 6, Typo.h5, "mb-0", " Contratos");
            builder.CloseElement();
            builder.CloseElement();

            AgregarEnlace(builder, 7, "col-sm-2", "crear-contratos", " Crear");
            AgregarEnlace(builder, 8, "col-sm-3", "indice-contratosenparcialidades", " Contratos en Parcialidad");
            AgregarEnlace(builder, 9, "col-sm-3", "indice-ordenescontrato", " Ordenes de Contratos");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col-sm-2");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "form-group");
            // The customer filter list is bound to ListaClientes, which starts as an empty list so
            // this component always gets data even before CargarClientes finishes.
            builder.OpenComponent<Select2<Cliente>>(14);
            builder.AddComponentParameter(15, "Placeholder", "Filtrar");
            builder.AddComponentParameter(16, "Id", "simple-cliente");
            builder.AddComponentParameter(17, "Data", ListaClientes);
            builder.AddComponentParameter(18, "TextExpression", new Func<Cliente, string>(item => item.Nombre));
            // ValueExpression points at ClienteSeleccionado so the component can identify the
            // bound value; the value itself flows in through Value and out through ValueChanged.
            builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<Cliente>>)(() => ClienteSeleccionado));
            builder.AddComponentParameter(20, "Value", ClienteSeleccionado);
            // Every new selection restarts the filter at page 1.
            builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, new Func<Cliente, Task>(item => FiltroporCliente(item, 1))));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void TablaContratos(RenderTreeBuilder builder)
        {
            // Twelve header names; each row emits a thirteenth cell for the action menu, which has
            // no heading.
            string[] columnas =
            {
                "Nombre", "Descripción", "Inicio de Contrato", "Termino de Contrato", "Tipo de Contrato",
                "Duración de Contrato", "Primer día de Corte", "Último día de Corte", "Cliente",
                "Importe sin Impuesto", "Importe con Impuesto", "Activo"
            };

            builder.OpenComponent<Tabla<Contrato>>(0);
            builder.AddComponentParameter(1, "Listado", ListaContrato);
            builder.AddComponentParameter(2, "Encabezado", (RenderFragment)(encabezado =>
            {
                foreach (var columna in columnas)
                {
                    encabezado.OpenElement(0, "th");
                    encabezado.AddAttribute(1, "class", "sort pr-1 align-middle");
                    encabezado.AddContent(2, columna);
                    encabezado.CloseElement();
                }
            }));
            // The method group is passed as a RenderFragment<Contrato>, so Tabla calls
            // FilaContrato once per contract in Listado.
            builder.AddComponentParameter(3, "Filas", (RenderFragment<Contrato>)FilaContrato);
            builder.AddComponentParameter(4, "Pie", (RenderFragment)(pie => { }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one table row; the lambdas below capture this row's contrato, so each link and
        /// menu item acts on its own contract.
        /// </summary>
        private RenderFragment FilaContrato(Contrato contrato) => builder =>
        {
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "align-middle");
            builder.OpenComponent<Texto>(2);
            builder.AddComponentParameter(3, "Typo", Typo.normal);
            builder.AddComponentParameter(4, "Class", "text-primary");
            // Clicking the name opens the same detail modal as the "Ver Detalle" menu item.
            builder.AddComponentParameter(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => VerDetalledelContrato(contrato.ContratoId))));
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, contrato.Nombre)));
            builder.CloseComponent();
            builder.CloseElement();

            AgregarCelda(builder, 7, contrato.Descripcion);
            // Inicio_del_Contrato, PrimerDia_de_Corte and UltimoDia_de_Corte are read with .Value,
            // which throws when the value is missing; only Fin_del_Contrato has a fallback text.
            // In a custom format the "/" is replaced by the current culture's date separator.
            AgregarCelda(builder, 8, contrato.Inicio_del_Contrato.Value.ToString("MM/dd/yyyy"));
            if (contrato.Fin_del_Contrato.HasValue)
            {
                AgregarCelda(builder, 9, contrato.Fin_del_Contrato.Value.ToString("MM/dd/yyyy"));
            }
            else
            {
                // The two branches use different sequence numbers so the diff treats the dated
                // cell and the placeholder cell as different frames.
                AgregarCelda(builder, 10, "Aun no tiene fecha");
            }
            AgregarCelda(builder, 11, contrato.TipodeContrato.ToString());
            AgregarCelda(builder, 12, contrato.DuraciondeContrato.ToString());

            builder.OpenElement(13, "td");
            builder.AddAttribute(14, "class", "align-middle");
            AgregarTexto(builder, 15, Typo.normal, "text-success", contrato.PrimerDia_de_Corte.Value.ToString("MM/dd/yyyy"));
            builder.CloseElement();

            builder.OpenElement(16, "td");
            builder.AddAttribute(17, "class", "align-middle");
            AgregarTexto(builder, 18, Typo.normal, "text-primary", contrato.UltimoDia_de_Corte.Value.ToString("MM/dd/yyyy"));
            builder.CloseElement();

            // Requires Cliente to be loaded on every contract returned by the list endpoint.
            AgregarCelda(builder, 19, contrato.Cliente.Nombre);
            AgregarCelda(builder, 20, Moneda(contrato.Importe));
            AgregarCelda(builder, 21, Moneda(contrato.Importe_con_Impuesto));

            builder.OpenElement(22, "td");
            builder.AddAttribute(23, "class", "align-middle");
            if (contrato.Activo)
            {
                // The active and inactive chips use separate sequence numbers (24 and 25), so
                // switching state replaces the chip rather than patching it.
                AgregarChip(builder, 24, "badge badge rounded-capsule d-block badge-soft-success", "ml-1 fas fa-check", "Activo");
            }
            else
            {
                AgregarChip(builder, 25, "badge badge rounded-capsule d-block badge-soft-secondary", "ml-1 fas fa-times", "No Activo");
            }
            builder.CloseElement();

            builder.OpenElement(26, "td");
            builder.AddAttribute(27, "class", "py-2 align-middle white-space-nowrap");
            builder.OpenComponent<Desplegable<string>>(28);
            builder.AddComponentParameter(29, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
            builder.AddComponentParameter(30, "ClassDropdown", "dropdown text-sans-serif");
            builder.AddComponentParameter(31, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            builder.AddAttribute(32, "InitialTip", (RenderFragment)(icono =>
            {
                icono.OpenComponent<Icono>(0);
                icono.AddComponentParameter(1, "Icon", "fas fa-ellipsis-h fs--1");
                icono.CloseComponent();
            }));
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<DesplegableLink>(0);
                menu.AddComponentParameter(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => VerDetalledelContrato(contrato.ContratoId))));
                menu.AddAttribute(2, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, "Ver Detalle")));
                menu.CloseComponent();
                menu.OpenComponent<DesplegableLink>(3);
                // Edit is a plain link to the edit route built from the contract's Guid, with no
                // handler on this page.
                menu.AddComponentParameter(4, "Href", "editar-contrato/" + contrato.ContratoId.ToString());
                menu.AddAttribute(5, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, "Editar")));
                menu.CloseComponent();
                menu.OpenComponent<DesplegableLink>(6);
                // Deletion passes the whole contract so the confirmation text can show its name.
                menu.AddComponentParameter(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => BorrarContrato(contrato))));
                menu.AddAttribute(8, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, "Borrar")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        };

        /// <summary>
        /// Renders the modal body from DetalleContrato: two columns of label and value rows, then
        /// the instalment table when instalments exist.
        /// </summary>
        private void DetalleDelContrato(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-lg col-xxl-5 mt-4 mt-lg-0 offset-xxl-1");
            AgregarFilaDetalle(builder, 4, "Nombre:", "mb-1", DetalleContrato.Nombre);
            AgregarFilaDetalle(builder, 5, "Descripción:", "mb-1", DetalleContrato.Descripcion);
            AgregarFilaDetalle(builder, 6, "Importe:", "font-weight-semi-bold mb-1", Moneda(DetalleContrato.Importe));
            AgregarFilaDetalle(builder, 7, "Tipo de Contrato:", "mb-1", DetalleContrato.TipodeContrato.ToString());
            // The credit type row appears only for credit contracts and passes its own label class
            // through the optional last parameter.
            if (DetalleContrato.TipodeContrato == TipodeContrato.Credito)
            {
                AgregarFilaDetalle(builder, 8, "Tipo de Crédito:", "font-weight-semi-bold mb-0", DetalleContrato.TipodeCredito.ToString(), "font-weight-semi-bold mb-0");
            }
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-lg col-xxl-5 mt-4 mt-lg-0 offset-xxl-1");
            AgregarFilaDetalle(builder, 11, "Cliente:", "font-weight-semi-bold mb-1", DetalleContrato.Cliente.Nombre);
            // Adjustment comments are shown only when Ajuste_CuadrarCantidades is set on the
            // contract.
            if (DetalleContrato.Ajuste_CuadrarCantidades)
            {
                AgregarFilaDetalle(builder, 12, "Comentarios:", "font-weight-semi-bold mb-0 text-warning", DetalleContrato.ComentariosdeAjuste);
            }
            AgregarFilaDetalle(builder, 13, "Liquidado:", "mb-1", DetalleContrato.Liquidado ? "Si" : "No");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "row");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-5 col-sm-4");
            AgregarTexto(builder, 18, Typo.body2, "font-weight-semi-bold mb-1", "Fecha de Liquidación:");
            builder.CloseElement();
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "col");
            // With no settlement date, the value column is left empty while the label still shows.
            if (DetalleContrato.Fecha_Liquidacion.HasValue)
            {
                builder.AddContent(21, DetalleContrato.Fecha_Liquidacion.Value.ToString("MM/dd/yyyy"));
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(22, "<br>");

            // Requires ContratoenParcialidades to be non-null; an empty collection skips the table
            // and its totals entirely.
            if (DetalleContrato.ContratoenParcialidades.Count > 0)
            {
                string[] columnas = { "Nombre", "Descripción", "Fecha de Cargo", "Importe", "Comentarios", "Cuadrar Importe", "" };

                builder.OpenComponent<TablaparaListas<ContratoenParcialidades>>(23);
                // Instalments are shown ordered by Numero_Parcialidad whatever order the API
                // returns them in.
                builder.AddComponentParameter(24, "Listado", DetalleContrato.ContratoenParcialidades.OrderBy(x => x.Numero_Parcialidad));
                builder.AddComponentParameter(25, "Columnas", 4);
                builder.AddComponentParameter(26, "Encabezado", (RenderFragment)(encabezado =>
                {
                    foreach (var columna in columnas)
                    {
                        encabezado.OpenElement(0, "th");
                        encabezado.AddContent(1, columna);
                        encabezado.CloseElement();
                    }
                }));
                builder.AddComponentParameter(27, "Filas", (RenderFragment<ContratoenParcialidades>)FilaParcialidad);
                builder.AddComponentParameter(28, "Pie", (RenderFragment)(pie =>
                {
                    // Each total is summed over all instalments on every render. Because the Total
                    // row sums PagoEsperadoRedondeado, the same field shown in each row's Importe
                    // cell, instalments of 100 and 50.5 give a Total of $150.50 that matches the
                    // visible column.
                    AgregarTotal(pie, 0, "Sub-Total:", DetalleContrato.ContratoenParcialidades.Sum(x => x.Subtotal_virtual));
                    AgregarTotal(pie, 1, "Impuestos:", DetalleContrato.ContratoenParcialidades.Sum(x => x.IVA));
                    AgregarTotal(pie, 2, "Total:", DetalleContrato.ContratoenParcialidades.Sum(x => x.PagoEsperadoRedondeado));
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Emits seven cells to match the seven headings, the last of which is blank.
        /// </summary>
        private RenderFragment FilaParcialidad(ContratoenParcialidades item) => builder =>
        {
            builder.OpenElement(0, "td");
            builder.AddContent(1, item.Nombre);
            builder.CloseElement();
            builder.OpenElement(2, "td");
            builder.AddContent(3, item.Descripcion);
            builder.CloseElement();
            builder.OpenElement(4, "td");
            // FechadeCargo is read with .Value, so every instalment needs a charge date.
            builder.AddContent(5, item.FechadeCargo.Value.ToString("MM/dd/yyyy"));
            builder.CloseElement();
            builder.OpenElement(6, "td");
            builder.AddContent(7, Moneda(item.PagoEsperadoRedondeado));
            builder.CloseElement();
            builder.OpenElement(8, "td");
            builder.AddContent(9, item.ComentariosdeAjuste);
            builder.CloseElement();
            builder.OpenElement(10, "td");
            // The cell is always emitted, so the columns line up even when there is no adjustment
            // chip.
            if (item.Ajuste_CuadrarCantidades)
            {
                AgregarChip(builder, 11, "badge badge rounded-capsule d-block badge-soft-warning", "ml-1 fas fa-times", "Ajuste");
            }
            builder.CloseElement();
            // The raw markup cell fills the unnamed last column.
            builder.AddMarkupContent(12, "<td></td>");
        };

        /// <summary>
        /// Wraps a Texto component in its own region, so callers pass one sequence number and the
        /// inner frames number from 0.
        /// </summary>
        private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            builder.AddComponentParameter(2, "Class", clase);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Emits a column with a form-group holding a button-styled link with a plus icon; the
        /// label is hidden on the smallest screens by the "d-none d-sm-inline-block" classes.
        /// </summary>
        private static void AgregarEnlace(RenderTreeBuilder builder, int secuencia, string columna, string href, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", columna);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-group");
            builder.OpenComponent<Enlace>(4);
            builder.AddComponentParameter(5, "Href", href);
            builder.AddComponentParameter(6, "Class", "btn btn-falcon-default btn-sm");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenComponent<Icono>(0);
                enlace.AddComponentParameter(1, "Icon", "fas fa-plus");
                enlace.AddComponentParameter(2, "data-fa-transform", "shrink-3 down-2");
                enlace.CloseComponent();
                // Called on the nested builder, so its region sits inside the link's content and
                // is numbered relative to it.
                AgregarTexto(enlace, 3, Typo.normal, "d-none d-sm-inline-block ml-1", texto);
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Emits a vertically centred plain-text table cell.
        /// </summary>
        private static void AgregarCelda(RenderTreeBuilder builder, int secuencia, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "align-middle");
            builder.AddContent(2, texto);
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void AgregarChip(RenderTreeBuilder builder, int secuencia, string clase, string icono, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Chips>(0);
            builder.AddComponentParameter(1, "Class", clase);
            builder.AddComponentParameter(2, "Icon", icono);
            builder.AddComponentParameter(3, "Text", texto);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds one label and value row; the label column is narrower and its class defaults to
        /// semi-bold, which callers may override.
        /// </summary>
        private static void AgregarFilaDetalle(RenderTreeBuilder builder, int secuencia, string etiqueta, string claseValor, string valor, string claseEtiqueta = "font-weight-semi-bold mb-1")
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-5 col-sm-4");
            AgregarTexto(builder, 4, Typo.body2, claseEtiqueta, etiqueta);
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col");
            AgregarTexto(builder, 7, Typo.body2, claseValor, valor);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Emits one footer row whose label cell spans six columns and whose amount cell spans two.
        /// </summary>
        private static void AgregarTotal(RenderTreeBuilder builder, int secuencia, string etiqueta, decimal importe)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "tr");
            builder.OpenElement(1, "td");
            builder.AddAttribute(2, "colspan", "6");
            builder.AddAttribute(3, "align", "right");
            builder.AddContent(4, etiqueta);
            builder.CloseElement();
            builder.OpenElement(5, "td");
            builder.AddAttribute(6, "colspan", "2");
            builder.AddContent(7, Moneda(importe));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Always formats as en-US currency whatever the browser culture, so 1234.5 becomes
        /// "$1,234.50".
        /// </summary>
        private static string Moneda(decimal importe)
        {
            return importe.ToString("C", new CultureInfo("en-US").NumberFormat);
        }

        /// <summary>
        /// The contract list loads before the customer list; the two requests run one after the
        /// other, not in parallel.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Cargar();
            await CargarClientes();
        }
        /// <summary>
        /// Loads one unfiltered page; on error the previous list and page count are left unchanged.
        /// The response must carry the "totalPaginas" header, because GetValues throws when a
        /// header is absent.
        /// </summary>
        private async Task Cargar(int pagina = 1)
        {
            var response = await repositorio.Get<List<Contrato>>($"api/Contrato?pagina={pagina}");
            if (!response.Error)
            {
                ListaContrato = response.Response;
                string cantidadRegistrosStr = response.HttpResponseMessage.Headers.GetValues("conteo").FirstOrDefault();
                paginasTotales = Convert.ToInt32(response.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
            }
        }
        /// <summary>
        /// paginaActual is updated before the fetch, so the pager shows the new page while the
        /// request is in flight.
        /// </summary>
        private async Task paginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            if (ClienteSeleccionado != null)
            {
                await FiltroporCliente(ClienteSeleccionado, pagina);
                return;
            }
            await Cargar(pagina);
        }
        private async Task BorrarContrato(Contrato contrato)
        {
            var pregunta = $"¿Desea borrar este Contrato: {contrato.Nombre}?";
            // Only a true result from the confirmation leads to the delete request.
            if (await JS.Confirm("Confirmar", pregunta, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question))
            {
                var responseHTTP = await repositorio.Delete($"/api/Contrato/{contrato.ContratoId}");
                if (responseHTTP.Error)
                {
                    // On failure the response body is shown as the error and the list is not
                    // reloaded.
                    await mostrarMensajes.MostrarMensajeError(await responseHTTP.GetBody());
                    return;
                }
                // After a successful delete the list reloads page 1, through the customer filter
                // when one is selected.
                await paginaSeleccionada(1);
            }
        }
        /// <summary>
        /// Fetches the full contract by id rather than reusing the row object, so the modal gets
        /// the detailed record including its instalments.
        /// </summary>
        private async Task VerDetalledelContrato(Guid id)
        {
            var responseHttp = await repositorio.Get<Contrato>($"api/Contrato/{id}");
            if (responseHttp.Error)
            {
                if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    // A missing contract sends the user back to this same route.
                    navigationManager.NavigateTo("indice-contratos");
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeError(await responseHttp.GetBody());
                }
            }
            else
            {
                DetalleContrato = responseHttp.Response;
            }
            // The flag is set after either branch, so the modal opens even when the request
            // failed, showing whatever DetalleContrato already held, if it holds anything.
            VerDetalleContrato = DetalleContrato != null;
        }
        private async Task CerrarModalDetalleContrato()
        {
            VerDetalleContrato = false;
        }
        /// <summary>
        /// Holds the current filter selection; it is also passed back to the filter as its Value.
        /// </summary>
        public Cliente ClienteSeleccionado { get; set; }
        public List<Cliente> ListaClientes { get; set; } = new List<Cliente>();
        /// <summary>
        /// The response is assigned without an error check, so a failed call leaves ListaClientes
        /// holding whatever Response contains.
        /// </summary>
        private async Task CargarClientes()
        {
            var responseHTTP = await repositorio.Get<List<Cliente>>("api/Cliente");
            ListaClientes = responseHTTP.Response;
        }
        /// <summary>
        /// Fetches one page of contracts for the chosen customer, replacing the list and the page
        /// count in place.
        /// </summary>
        private async Task FiltroporCliente(Cliente item, int pagina = 1)
        {
            ClienteSeleccionado = item;
            // When the selection is cleared, only ClienteSeleccionado changes; the list on screen
            // stays as it was.
            if (item == null)
            {
                return;
            }
            // The customer id goes in the path and the page in the query string; paginaActual is
            // left as it was.
            var responseHTTP = await repositorio.Get<List<Contrato>>($"api/Contrato/FiltroContrato/{item.ClienteId}?pagina={pagina}");
            if (responseHTTP.Error)
            {
                return;
            }
            paginasTotales = Convert.ToInt32(responseHTTP.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
            ListaContrato = responseHTTP.Response;
        }
    }
}
