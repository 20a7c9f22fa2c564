/*
 * Renders an admin-only purchasing board entirely through hand-written RenderTreeBuilder calls.
 * OnInitializedAsync runs Cargar, which fills Ordenes from the pipeline endpoint. BuildRenderTree
 * then draws a header with the closed-orders switch, followed by either a spinner, an empty-state
 * card, or summary cards plus one column per stage from ColumnasVisibles, each filled with cards
 * from AgregarOrden. Card menu actions either navigate away, post a workflow step through
 * Ejecutar, or open the incident modal, whose state lives in OrdenIncidencia,
 * DescripcionIncidencia and VerModalIncidencia. Every successful server change ends by calling
 * Cargar again, so counts and columns are rebuilt from fresh data.
 */
namespace Brimezo.Client.Pages.ordenes2
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Threading.Tasks;
	using Humanizer;
	using Microsoft.AspNetCore.Authorization;
	using Microsoft.AspNetCore.Components;
	using Brimezo.Client.BrimezoBlazor.Componentes.Switch;
	using Microsoft.AspNetCore.Components.Rendering;
	using Microsoft.AspNetCore.Components.Web;
	using Brimezo.Client.Helpers;
	using Brimezo.Client.Repositorios;
	using Brimezo.Shared.DTOs;
	using Brimezo.Shared.Models.Ordenes;
	using BrimezoBlazor.Componentes.BarraProgresiva;
	using BrimezoBlazor.Componentes.Card;
	using BrimezoBlazor.Componentes.Chips;
	using BrimezoBlazor.Componentes.Desplegable;
	using BrimezoBlazor.Componentes.Icono;
	using BrimezoBlazor.Componentes.Input;
	using BrimezoBlazor.Componentes.ModalContent;
	using BrimezoBlazor.Componentes.Tipografia;
	using BrimezoBlazor.Enum;
	using System.Net.Http.Json;

	/// <summary>
	/// Access is limited to the admin role, and the page answers at /compras2, the same prefix
	/// AbrirConciliacion navigates under.
	/// </summary>
	[Authorize(Roles = "admin")]
	[Route("/compras2")]
	public class Compras2Pipeline : ComponentBase
	{
		[Inject]
		private NavigationManager navigationManager { get; set; }

		[Inject]
		private IMostrarMensaje mostrarMensajes { get; set; }

		[Inject]
		private IRepositorio repositorio { get; set; }

		/// <summary>
		/// The whole loaded pipeline. Summaries, column filters and alert totals are recomputed
		/// from it on every render. Cargar replaces the list rather than mutating it and never
		/// leaves it null.
		/// </summary>
		private List<OrdenCompraPipelineDTO> Ordenes = new();
		/// <summary>
		/// Starts true so the first render shows the spinner, not the empty-state card, while
		/// Cargar is still running.
		/// </summary>
		private bool Cargando = true;
		/// <summary>
		/// Off by default, so Recibida, SinRecepcion and Cancelada orders stay off the board until
		/// the header switch is turned on.
		/// </summary>
		private bool MostrarCerradas = false;

		private bool VerModalIncidencia = false;
		/// <summary>
		/// The order the open modal applies to. CerrarIncidencia clears it, and GuardarIncidencia
		/// refuses to post while it is null.
		/// </summary>
		private OrdenCompraPipelineDTO OrdenIncidencia;
		/// <summary>
		/// Bound to the textarea. Reset to null each time the modal opens, so text typed for one
		/// order is not carried to another.
		/// </summary>
		private string DescripcionIncidencia;

		/// <summary>
		/// Always emits three parts in this order: the header card; then one of spinner, empty
		/// state or board, chosen by Cargando and Ordenes.Count; then the incident modal. The modal
		/// is rendered even when hidden, so EsVisible alone toggles it.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<Card>(0);
			builder.AddAttribute(1, "Class", "card mb-3 order-mobile-page");
			builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
			{
				tarjeta.OpenComponent<CardCabecera>(3);
				tarjeta.AddAttribute(4, "Class", "card-header");
				tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
				{
					cabecera.OpenElement(6, "div");
					cabecera.AddAttribute(7, "class", "row");
					cabecera.OpenElement(8, "div");
					cabecera.AddAttribute(9, "class", "col");
					AgregarTexto(cabecera, 10, Typo.h5, "mb-0", "Compras — Pedidos a proveedores");
					AgregarTexto(cabecera, 11, Typo.body2, "fs--1 text-500 mb-0", "Seguimiento desde la emisión hasta la recepción, conciliación y pago al proveedor");
					cabecera.CloseElement();
					cabecera.OpenElement(12, "div");
					cabecera.AddAttribute(13, "class", "col-auto d-flex align-items-center");
					cabecera.OpenComponent<Switch<bool>>(14);
					cabecera.AddAttribute(15, "Label", "Mostrar cerradas");
					cabecera.AddAttribute(16, "Id", "switchComprasCerradas");
					cabecera.AddAttribute(17, "Name", "switchComprasCerradas");
					cabecera.AddAttribute(18, "Value", MostrarCerradas);
					// Creating the callback with this as receiver makes the component re-render
					// after the toggle, so ColumnasVisibles is re-evaluated with the new flag.
					cabecera.AddAttribute(19, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool valor) => MostrarCerradas = valor));
					cabecera.CloseComponent();
					cabecera.CloseElement();
					cabecera.CloseElement();
				}));
				tarjeta.CloseComponent();
			}));
			builder.CloseComponent();

			// Cargando is tested first, so an empty list during loading still shows the spinner
			// rather than the no-orders message.
			if (Cargando)
			{
				builder.OpenComponent<BarraProgresivaCircular>(20);
				builder.AddAttribute(21, "IsLoading", true);
				builder.CloseComponent();
			}
			else if (Ordenes.Count == 0)
			{
				builder.OpenComponent<Card>(22);
				builder.AddAttribute(23, "Class", "card mb-3");
				builder.AddAttribute(24, "ChildContent", (RenderFragment)(tarjeta =>
				{
					tarjeta.OpenComponent<CardContenido>(25);
					tarjeta.AddAttribute(26, "Class", "card-body text-center py-5");
					tarjeta.AddAttribute(27, "ChildContent", (RenderFragment)(contenido =>
					{
						contenido.OpenComponent<Icono>(28);
						contenido.AddAttribute(29, "Icon", "fas fa-truck-loading fs-4 text-300 mb-3");
						contenido.CloseComponent();
						AgregarTexto(contenido, 30, Typo.h5, "mb-2", "Aún no hay órdenes de compra");
						AgregarTexto(contenido, 31, Typo.body2, "text-500 mb-0", "Acepta una cotización de proveedor para iniciar su seguimiento.");
					}));
					tarjeta.CloseComponent();
				}));
				builder.CloseComponent();
			}
			else
			{
				builder.OpenElement(32, "div");
				builder.AddAttribute(33, "class", "row mb-3");
				// These counts cover every loaded order, including stages whose column is hidden,
				// so Recibidas can show a number while its column is off.
				AgregarResumen(builder, 34, "Por confirmar", Contar(EstadoCompraOrden.Emitida));
				AgregarResumen(builder, 35, "En tránsito", Contar(EstadoCompraOrden.EnTransito));
				AgregarResumen(builder, 36, "Recepción parcial", Contar(EstadoCompraOrden.ParcialmenteRecibida));
				AgregarResumen(builder, 37, "Recibidas", Contar(EstadoCompraOrden.Recibida));
				// Amounts are summed first and formatted once by Moneda. The card is passed a
				// string, while the count cards are passed ints.
				AgregarResumen(builder, 38, "Monto pendiente", Moneda(Ordenes.Sum(x => x.MontoPendiente)));
				AgregarResumen(builder, 39, "Con diferencias", Ordenes.Count(x => x.EstadoFinanciero == EstadoFinancieroCompra.ConDiferencias));
				AgregarResumen(builder, 40, "Alertas", TotalAlertas);
				builder.CloseElement();

				builder.OpenElement(41, "div");
				builder.AddAttribute(42, "class", "pipeline-strip");
				// The same sequence numbers repeat on each pass of this loop, so the diff pairs
				// column elements by position, in ColumnasVisibles order. Orders whose
				// EstadoCompra has no visible column are drawn nowhere on the board.
				foreach (var columna in ColumnasVisibles)
				{
					// Materialised once per column so the header badge and the card loop use the
					// same list. The nested lambdas capture this iteration's columna and tarjetas.
					var tarjetas = Ordenes.Where(x => x.EstadoCompra == columna.Estado).ToList();
					builder.OpenElement(43, "div");
					builder.AddAttribute(44, "class", "pipeline-col");
					builder.OpenComponent<Card>(45);
					builder.AddAttribute(46, "Class", "card");
					builder.AddAttribute(47, "ChildContent", (RenderFragment)(tarjeta =>
					{
						tarjeta.OpenComponent<CardCabecera>(48);
						tarjeta.AddAttribute(49, "Class", "card-header py-2 " + columna.Clase);
						tarjeta.AddAttribute(50, "ChildContent", (RenderFragment)(cabecera =>
							AgregarTexto(cabecera, 51, Typo.h6, "mb-0", titulo =>
							{
								titulo.AddContent(0, columna.Nombre);
								titulo.AddContent(1, " ");
								titulo.OpenElement(2, "span");
								titulo.AddAttribute(3, "class", "badge badge-pill badge-light ml-1");
								titulo.AddContent(4, tarjetas.Count);
								titulo.CloseElement();
							})));
						tarjeta.CloseComponent();
						tarjeta.OpenComponent<CardContenido>(52);
						tarjeta.AddAttribute(53, "Class", "card-body p-2");
						tarjeta.AddAttribute(54, "ChildContent", (RenderFragment)(contenido =>
						{
							// An empty column shows a placeholder line, and the following loop
							// then adds nothing.
							if (tarjetas.Count == 0)
							{
								AgregarTexto(contenido, 55, Typo.body2, "fs--1 text-500 text-center mb-0 py-2", "Sin pedidos");
							}

							foreach (var orden in tarjetas)
							{
								AgregarOrden(contenido, 56, orden);
							}
						}));
						tarjeta.CloseComponent();
					}));
					builder.CloseComponent();
					builder.CloseElement();
				}

				builder.CloseElement();
			}

			builder.OpenComponent<ModalContent>(57);
			builder.AddAttribute(58, "EsVisible", VerModalIncidencia);
			builder.AddAttribute(59, "Titulo", "Incidencia de compra");
			builder.AddAttribute(60, "BotonesModal", ModalContent.TiposdeBoton.Ok);
			// Closing without saving only hides the modal and drops OrdenIncidencia. The typed
			// text stays until the next AbrirIncidencia clears it.
			builder.AddAttribute(61, "OnClose", EventCallback.Factory.Create<bool>(this, new Action(CerrarIncidencia)));
			// Saving goes to GuardarIncidencia, which leaves the modal open when the check or the
			// post fails.
			builder.AddAttribute(62, "OnValidSubmit", EventCallback.Factory.Create(this, new Func<Task>(GuardarIncidencia)));
			builder.AddAttribute(63, "ChildContent", (RenderFragment)(modal =>
			{
				modal.OpenElement(64, "div");
				modal.AddAttribute(65, "class", "form-group");
				modal.OpenComponent<InputLabel>(66);
				modal.AddAttribute(67, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(68, "Descripción")));
				modal.CloseComponent();
				modal.OpenElement(69, "textarea");
				modal.AddAttribute(70, "class", "form-control");
				modal.AddAttribute(71, "rows", "3");
				modal.AddAttribute(72, "placeholder", "Retraso, diferencia, daño o aclaración con el proveedor");
				modal.AddAttribute(73, "value", BindConverter.FormatValue(DescripcionIncidencia));
				// The binder fires on change, so DescripcionIncidencia updates when the textarea
				// loses focus, not on every keystroke. The next line tells the renderer that this
				// event updates the value attribute, which keeps the DOM in step.
				modal.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => DescripcionIncidencia = valor, DescripcionIncidencia));
				modal.SetUpdatesAttributeName("value");
				modal.CloseElement();
				modal.CloseElement();
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// Wraps the Texto component in a region so its inner sequence numbers restart at 0.
		/// Callers can therefore invoke it many times under one parent, each with its own outer
		/// sequence number, without clashes.
		/// </summary>
		private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, RenderFragment contenido)
		{
			builder.OpenRegion(secuencia);
			builder.OpenComponent<Texto>(0);
			builder.AddAttribute(1, "Typo", typo);
			builder.AddAttribute(2, "Class", clase);
			builder.AddAttribute(3, "ChildContent", contenido);
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// Convenience overload that turns a plain string into a one-node fragment and defers to
		/// the fragment overload.
		/// </summary>
		private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, string texto)
		{
			AgregarTexto(builder, secuencia, typo, clase, (RenderFragment)(contenido => contenido.AddContent(0, texto)));
		}

		/// <summary>
		/// Draws one summary tile inside its own region. Valor is rendered through
		/// AddContent(object), so both ints and preformatted currency strings appear as their text.
		/// </summary>
		private static void AgregarResumen(RenderTreeBuilder builder, int secuencia, string titulo, object valor)
		{
			builder.OpenRegion(secuencia);
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "col-6 col-md mb-2");
			builder.OpenComponent<Card>(2);
			builder.AddAttribute(3, "Class", "card h-100");
			builder.AddAttribute(4, "ChildContent", (RenderFragment)(tarjeta =>
			{
				tarjeta.OpenComponent<CardContenido>(5);
				tarjeta.AddAttribute(6, "Class", "card-body py-3");
				tarjeta.AddAttribute(7, "ChildContent", (RenderFragment)(contenido =>
				{
					AgregarTexto(contenido, 8, Typo.body2, "fs--1 text-600 mb-1", titulo);
					AgregarTexto(contenido, 9, Typo.h5, "mb-0", (RenderFragment)(numero => numero.AddContent(0, valor)));
				}));
				tarjeta.CloseComponent();
			}));
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// Adds one dropdown entry in a region. The click callback comes from the caller, already
		/// bound to the component and the order.
		/// </summary>
		private static void AgregarAccion(RenderTreeBuilder builder, int secuencia, string texto, EventCallback<MouseEventArgs> alHacerClic)
		{
			builder.OpenRegion(secuencia);
			builder.OpenComponent<DesplegableLink>(0);
			builder.AddAttribute(1, "onclick", alHacerClic);
			builder.AddAttribute(2, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// Builds one order card inside a region, so the caller can reuse sequence 56 for every
		/// order. Each optional block (date, progress, delay, warnings, pending amount) is emitted
		/// only when its value is set or positive.
		/// </summary>
		private void AgregarOrden(RenderTreeBuilder builder, int secuencia, OrdenCompraPipelineDTO orden)
		{
			builder.OpenRegion(secuencia);
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "border rounded p-2 mb-2");

			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-start");
			AgregarTexto(builder, 4, Typo.strong, "fs--1", folio =>
			{
				folio.AddContent(0, "#");
				folio.AddContent(1, orden.FolioOrden);
			});
			builder.OpenComponent<Desplegable<string>>(5);
			builder.AddAttribute(6, "Class", "btn btn-link text-600 btn-sm btn-reveal p-0");
			builder.AddAttribute(7, "ClassDropdown", "dropdown text-sans-serif");
			builder.AddAttribute(8, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
			builder.AddAttribute(9, "InitialTip", (RenderFragment)(icono =>
			{
				icono.OpenComponent<Icono>(0);
				icono.AddAttribute(1, "Icon", "fas fa-ellipsis-h fs--1");
				icono.CloseComponent();
			}));
			builder.AddAttribute(10, "ChildContent", (RenderFragment)(menu =>
			{
				// These two entries appear for every order regardless of stage. Each lambda
				// captures this card's orden.
				AgregarAccion(menu, 0, "Ver detalles", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalle(orden)));
				AgregarAccion(menu, 1, "Conciliar y pagar", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirConciliacion(orden)));

				// Each workflow step is offered only in the single state it advances from, so a
				// card shows at most one of the three step actions.
				if (orden.EstadoCompra == EstadoCompraOrden.NoIniciada)
				{
					AgregarAccion(menu, 2, "Incorporar al workflow", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ejecutar(orden, "incorporar", "Orden incorporada")));
				}

				if (orden.EstadoCompra == EstadoCompraOrden.Emitida)
				{
					AgregarAccion(menu, 3, "Proveedor confirmó", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ejecutar(orden, "confirmar-proveedor", "Confirmación registrada")));
				}

				if (orden.EstadoCompra == EstadoCompraOrden.ConfirmadaProveedor)
				{
					AgregarAccion(menu, 4, "Marcar en tránsito", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ejecutar(orden, "marcar-transito", "Pedido marcado en tránsito")));
				}

				// Reception and incident entries are offered for every open stage, from Emitida to
				// RecepcionParcial, but not for Borrador or closed states.
				if (orden.EstadoCompra is EstadoCompraOrden.Emitida or EstadoCompraOrden.ConfirmadaProveedor or EstadoCompraOrden.EnTransito or EstadoCompraOrden.ParcialmenteRecibida)
				{
					AgregarAccion(menu, 5, "Registrar recepción", EventCallback.Factory.Create<MouseEventArgs>(this, () => RegistrarRecepcion(orden)));
					AgregarAccion(menu, 6, "Registrar incidencia", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirIncidencia(orden)));
				}
			}));
			builder.CloseComponent();
			builder.CloseElement();

			AgregarTexto(builder, 11, Typo.body2, "fs--1 mb-1", orden.ProveedorNombre);
			// The order total uses en-US number formatting, so 1234.5 shows as $1,234.50. Other
			// amounts on the card go through Moneda.
			AgregarTexto(builder, 12, Typo.strong, "fs--1 d-block mb-1", orden.Total.ToString("C", new CultureInfo("en-US").NumberFormat));

			if (orden.FechaOrden.HasValue)
			{
				// Formatted with the current culture's abbreviated month name.
				AgregarTexto(builder, 13, Typo.body2, "fs--2 text-500 mb-1", "Emitida " + orden.FechaOrden.Value.ToString("dd-MMM-yyyy"));
			}

			// Progress is skipped when nothing was ordered, which also keeps orders without
			// quantities from showing a 0-of-0 line.
			if (orden.CantidadOrdenada > 0)
			{
				builder.OpenElement(14, "div");
				builder.AddAttribute(15, "class", "progress mb-1");
				builder.AddAttribute(16, "style", "height: 5px;");
				builder.OpenElement(17, "div");
				builder.AddAttribute(18, "class", "progress-bar bg-success");
				builder.AddAttribute(19, "role", "progressbar");
				// Formatted with up to two decimals, so a PorcentajeRecibido of 66.6667 gives
				// width: 66.67%.
				builder.AddAttribute(20, "style", $"width: {orden.PorcentajeRecibido:0.##}%");
				builder.CloseElement();
				builder.CloseElement();
				AgregarTexto(builder, 21, Typo.body2, "fs--2 text-500 mb-1", recepcion =>
				{
					// Up to four decimals with trailing zeros dropped: 12.5 stays 12.5, and 10
					// prints as 10.
					recepcion.AddContent(0, orden.CantidadRecibida.ToString("0.####"));
					recepcion.AddContent(1, " de ");
					recepcion.AddContent(2, orden.CantidadOrdenada.ToString("0.####"));
					recepcion.AddContent(3, " recibidas");
					if (orden.NumeroRecepciones > 0)
					{
						recepcion.OpenElement(4, "span");
						recepcion.AddContent(5, " · ");
						recepcion.AddContent(6, orden.NumeroRecepciones);
						recepcion.AddContent(7, " recepción(es)");
						recepcion.CloseElement();
					}
				});
			}

			builder.OpenComponent<Chips>(22);
			builder.AddAttribute(23, "Class", ClaseEstado(orden.EstadoCompra));
			builder.AddAttribute(24, "Icon", "fas fa-truck-loading ml-1");
			builder.AddAttribute(25, "Text", TextoEstado(orden.EstadoCompra));
			builder.CloseComponent();

			builder.OpenComponent<Chips>(26);
			builder.AddAttribute(27, "Class", ClaseEstadoFinanciero(orden.EstadoFinanciero));
			builder.AddAttribute(28, "Icon", "fas fa-file-invoice-dollar ml-1");
			builder.AddAttribute(29, "Text", TextoEstadoFinanciero(orden.EstadoFinanciero));
			builder.CloseComponent();

			// Any positive delay shows the day count, and the same condition adds exactly one to
			// TotalAlertas.
			if (orden.DiasAtraso > 0)
			{
				builder.OpenElement(30, "div");
				builder.AddAttribute(31, "class", "text-danger fs--2 mt-1");
				builder.AddMarkupContent(32, "<i class=\"fas fa-exclamation-triangle mr-1\"></i>");
				builder.AddContent(33, orden.DiasAtraso);
				builder.AddContent(34, " día(s) de atraso");
				builder.CloseElement();
			}

			// The wrapper is emitted only when at least one counter is positive. The separator
			// sits inside the second span, so it appears even when the invoice span is absent.
			if (orden.FacturasSinConciliar > 0 || orden.CuentasProximasVencer > 0)
			{
				builder.OpenElement(35, "div");
				builder.AddAttribute(36, "class", "text-warning fs--2 mt-1");
				if (orden.FacturasSinConciliar > 0)
				{
					builder.OpenElement(37, "span");
					builder.AddContent(38, orden.FacturasSinConciliar);
					builder.AddContent(39, " factura(s) sin conciliar");
					builder.CloseElement();
				}

				if (orden.CuentasProximasVencer > 0)
				{
					builder.OpenElement(40, "span");
					builder.AddContent(41, " · ");
					builder.AddContent(42, orden.CuentasProximasVencer);
					builder.AddContent(43, " cuenta(s) por vencer");
					builder.CloseElement();
				}

				builder.CloseElement();
			}

			// The difference is shown only beside a positive pending amount. A difference on an
			// order with nothing pending is not displayed.
			if (orden.MontoPendiente > 0)
			{
				AgregarTexto(builder, 44, Typo.body2, "fs--2 text-600 mb-0 mt-1", pendiente =>
				{
					pendiente.AddContent(0, "Pendiente: ");
					pendiente.AddContent(1, Moneda(orden.MontoPendiente));
					if (orden.MontoDiferencias > 0)
					{
						pendiente.OpenElement(2, "span");
						pendiente.AddContent(3, " · Diferencia: ");
						pendiente.AddContent(4, Moneda(orden.MontoDiferencias));
						pendiente.CloseElement();
					}
				});
			}

			builder.CloseElement();
			builder.CloseRegion();
		}

		protected override async Task OnInitializedAsync()
		{
			// The first render happens while this await is pending, which is why Cargando starts
			// true.
			await Cargar();
		}

		/// <summary>
		/// Fetches the whole pipeline in one call. On failure it shows the server's message and
		/// clears the board instead of keeping stale data. Cargando is reset either way.
		/// </summary>
		private async Task Cargar()
		{
			Cargando = true;
			var response = await repositorio.Get<List<OrdenCompraPipelineDTO>>("api/ordenes-compra/pipeline");
			if (response.Error)
			{
				var message = await response.GetBody();
				await mostrarMensajes.MostrarMensajeError(message);
				Ordenes = new List<OrdenCompraPipelineDTO>();
			}
			else
			{
				// A successful response without a body is treated as an empty list, so Ordenes
				// never becomes null.
				Ordenes = response.Response ?? new List<OrdenCompraPipelineDTO>();
			}

			Cargando = false;
		}

		/// <summary>
		/// Counts loaded orders in one stage. The summary tiles and the Incidencias column check
		/// both use it.
		/// </summary>
		private int Contar(EstadoCompraOrden estado) => Ordenes.Count(x => x.EstadoCompra == estado);

		/// <summary>
		/// Each order adds one for any delay, however many days, plus its unreconciled invoices and
		/// due accounts. For example, 3 days late, 2 invoices and 1 account gives 1 + 2 + 1 = 4.
		/// </summary>
		private int TotalAlertas => Ordenes.Sum(x => (x.DiasAtraso > 0 ? 1 : 0) + x.FacturasSinConciliar + x.CuentasProximasVencer);

		/// <summary>
		/// Rebuilt on every access from the current Ordenes and MostrarCerradas. The five
		/// open-stage columns are always present, even when empty.
		/// </summary>
		private List<ColumnaCompra> ColumnasVisibles
		{
			get
			{
				var columnas = new List<ColumnaCompra>
				{
					new() { Estado = EstadoCompraOrden.NoIniciada, Nombre = "Históricas", Clase = "bg-200 text-600" },
					new() { Estado = EstadoCompraOrden.Emitida, Nombre = "Emitidas", Clase = "bg-soft-warning text-warning" },
					new() { Estado = EstadoCompraOrden.ConfirmadaProveedor, Nombre = "Confirmadas", Clase = "bg-soft-primary text-primary" },
					new() { Estado = EstadoCompraOrden.EnTransito, Nombre = "En tránsito", Clase = "bg-soft-info text-info" },
					new() { Estado = EstadoCompraOrden.ParcialmenteRecibida, Nombre = "Recepción parcial", Clase = "bg-soft-warning text-warning" }
				};

				// Incidencias is placed first, and only while some order is in that state. Once
				// none remain, the column disappears after the next load.
				if (Contar(EstadoCompraOrden.Incidencia) > 0)
				{
					columnas.Insert(0, new ColumnaCompra { Estado = EstadoCompraOrden.Incidencia, Nombre = "Incidencias", Clase = "bg-soft-danger text-danger" });
				}

				// Closed stages are appended after the open ones, in the order Recibidas, Sin
				// recepción, Canceladas.
				if (MostrarCerradas)
				{
					columnas.Add(new ColumnaCompra { Estado = EstadoCompraOrden.Recibida, Nombre = "Recibidas", Clase = "bg-soft-success text-success" });
					columnas.Add(new ColumnaCompra { Estado = EstadoCompraOrden.NoRequiereRecepcion, Nombre = "Sin recepción", Clase = "bg-soft-secondary text-secondary" });
					columnas.Add(new ColumnaCompra { Estado = EstadoCompraOrden.Cancelada, Nombre = "Canceladas", Clase = "bg-200 text-600" });
				}

				return columnas;
			}
		}

		/// <summary>
		/// Posts a body-less workflow step whose path segment names the action, for example
		/// api/Orden/42/compra-workflow/marcar-transito. Mensaje is shown only on success.
		/// </summary>
		private async Task Ejecutar(OrdenCompraPipelineDTO orden, string accion, string mensaje)
		{
			var response = await repositorio.Post<object>($"api/Orden/{orden.OrdenId}/compra-workflow/{accion}", null);
			if (response.Error)
			{
				var message = await response.GetBody();
				await mostrarMensajes.MostrarMensajeError(message);
				// A failed step leaves the board as it was, without reloading.
				return;
			}

			await mostrarMensajes.MostrarMensajeExitoso(mensaje);
			await Cargar();
		}

		/// <summary>
		/// Only this navigation passes the route through ConRetornoActual. The other two navigate
		/// to their URLs directly.
		/// </summary>
		private void VerDetalle(OrdenCompraPipelineDTO orden) => navigationManager.NavigateTo(navigationManager.ConRetornoActual($"orden-detalles/{orden.OrdenId}"));

		private void AbrirConciliacion(OrdenCompraPipelineDTO orden) => navigationManager.NavigateTo($"/compras2/conciliacion/{orden.OrdenId}");

		/// <summary>
		/// Builds a relative URL; proveedorId is appended only when the order has one. OrdenId 42
		/// with supplier 7 gives formulario-recepcion?ordenCompraId=42&amp;proveedorId=7.
		/// </summary>
		private void RegistrarRecepcion(OrdenCompraPipelineDTO orden)
		{
			var url = $"formulario-recepcion?ordenCompraId={orden.OrdenId}";
			if (orden.ProveedorClienteId.HasValue)
			{
				url += $"&proveedorId={orden.ProveedorClienteId.Value}";
			}

			navigationManager.NavigateTo(url);
		}

		/// <summary>
		/// Records the target order and clears old text before showing the modal, so the modal
		/// always starts blank.
		/// </summary>
		private void AbrirIncidencia(OrdenCompraPipelineDTO orden)
		{
			OrdenIncidencia = orden;
			DescripcionIncidencia = null;
			VerModalIncidencia = true;
		}

		/// <summary>
		/// Leaves DescripcionIncidencia as it is; AbrirIncidencia is what clears it.
		/// </summary>
		private void CerrarIncidencia()
		{
			VerModalIncidencia = false;
			OrdenIncidencia = null;
		}

		private async Task GuardarIncidencia()
		{
			// Whitespace-only text counts as empty, and the modal stays open with an error.
			if (OrdenIncidencia == null || string.IsNullOrWhiteSpace(DescripcionIncidencia))
			{
				await mostrarMensajes.MostrarMensajeError("Describe la incidencia.");
				return;
			}

			// Trimmed so leading or trailing blanks typed in the textarea are not sent.
			var dto = new IncidenciaCompraOrdenDTO { Descripcion = DescripcionIncidencia.Trim() };
			var response = await repositorio.Post($"api/Orden/{OrdenIncidencia.OrdenId}/compra-workflow/incidencia", dto);
			if (response.Error)
			{
				var message = await response.GetBody();
				await mostrarMensajes.MostrarMensajeError(message);
				return;
			}

			// The modal is closed before reloading, so the board redraws with the modal already
			// hidden.
			CerrarIncidencia();
			await Cargar();
		}

		/// <summary>
		/// Labels for the status chip. Any state not listed, including Borrador, reads Histórica,
		/// matching that column's name.
		/// </summary>
		private static string TextoEstado(EstadoCompraOrden estado) => estado switch
		{
			EstadoCompraOrden.Emitida => "Emitida",
			EstadoCompraOrden.ConfirmadaProveedor => "Confirmada",
			EstadoCompraOrden.EnTransito => "En tránsito",
			EstadoCompraOrden.ParcialmenteRecibida => "Recepción parcial",
			EstadoCompraOrden.Recibida => "Recibida",
			EstadoCompraOrden.Incidencia => "Incidencia",
			EstadoCompraOrden.Cancelada => "Cancelada",
			EstadoCompraOrden.NoRequiereRecepcion => "Sin recepción",
			_ => "Histórica"
		};

		/// <summary>
		/// Badge colour for the status chip. Everything not listed, such as Emitida,
		/// RecepcionParcial or SinRecepcion, falls to warning.
		/// </summary>
		private static string ClaseEstado(EstadoCompraOrden estado) => estado switch
		{
			EstadoCompraOrden.Recibida => "badge badge-pill badge-soft-success fs--2",
			EstadoCompraOrden.Incidencia or EstadoCompraOrden.Cancelada => "badge badge-pill badge-soft-danger fs--2",
			EstadoCompraOrden.EnTransito => "badge badge-pill badge-soft-info fs--2",
			EstadoCompraOrden.ConfirmadaProveedor => "badge badge-pill badge-soft-primary fs--2",
			_ => "badge badge-pill badge-soft-warning fs--2",
		};

		/// <summary>
		/// Unlisted financial states fall back to the enum member's own name rather than a blank
		/// chip.
		/// </summary>
		private static string TextoEstadoFinanciero(EstadoFinancieroCompra estado) => estado switch
		{
			EstadoFinancieroCompra.PendienteRecepcion => "Pendiente recepción",
			EstadoFinancieroCompra.PendienteFactura => "Pendiente factura",
			EstadoFinancieroCompra.ConDiferencias => "Con diferencias",
			EstadoFinancieroCompra.ListaParaPagar => "Lista para pagar",
			EstadoFinancieroCompra.ParcialmentePagada => "Pago parcial",
			EstadoFinancieroCompra.Pagada => "Pagada",
			_ => estado.ToString()
		};

		/// <summary>
		/// Badge colour for the financial chip. States not listed, such as PendienteFactura, use
		/// warning.
		/// </summary>
		private static string ClaseEstadoFinanciero(EstadoFinancieroCompra estado) => estado switch
		{
			EstadoFinancieroCompra.Pagada => "badge badge-pill badge-soft-success fs--2",
			EstadoFinancieroCompra.ListaParaPagar => "badge badge-pill badge-soft-primary fs--2",
			EstadoFinancieroCompra.ParcialmentePagada => "badge badge-pill badge-soft-info fs--2",
			EstadoFinancieroCompra.ConDiferencias => "badge badge-pill badge-soft-danger fs--2",
			_ => "badge badge-pill badge-soft-warning fs--2",
		};

		/// <summary>
		/// Formats in the es-MX culture and is used for every amount except the card total.
		/// </summary>
		private static string Moneda(decimal valor) => valor.ToString("C", new CultureInfo("es-MX"));

		/// <summary>
		/// Display descriptor for one board column: the stage it filters on, its header text and
		/// the CSS classes for its header.
		/// </summary>
		private sealed class ColumnaCompra
		{
			public EstadoCompraOrden Estado { get; set; }

			public string Nombre { get; set; }

			public string Clase { get; set; }
		}
	}
}
