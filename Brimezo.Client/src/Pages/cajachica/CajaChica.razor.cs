/*
 * Drives a single admin page, built by hand on a RenderTreeBuilder instead of Razor markup, that
 * lists petty-cash movements and freight waybills from the api/CajaChica endpoints and edits them
 * through three modals. Every action follows one cycle. A handler posts, puts or deletes through
 * the injected repository, shows the response body through the message service on error and stops;
 * otherwise it closes the modal and reloads the list, and the next render reads the refreshed
 * fields. The movements tab loads on initialization, while the freight tab fetches its providers
 * and waybills only the first time it is opened. Editing always works on a fresh save DTO copied
 * from the row, and select values travel as strings that are parsed back into Guids on save. The
 * render helpers take a starting sequence number and consume a fixed run of numbers after it, so
 * callers space their calls to keep numbers from colliding.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CajaChica;

namespace Brimezo.Client.Pages.cajachica
{
    /// <summary>
    /// Reachable at /caja-chica only for users in the admin role; the whole page is one component
    /// with no markup file, so BuildRenderTree below is its only view.
    /// </summary>
    [Route("/caja-chica")]
    [Authorize(Roles = "admin")]
    public class CajaChica : ComponentBase
    {
        /// <summary>
        /// Supplied by dependency injection; every failed request passes its response body here,
        /// and GuardarGuia also passes its own text when no provider is chosen.
        /// </summary>
        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }
        /// <summary>
        /// All server traffic goes through this; each call returns a response whose Error flag
        /// decides between showing GetBody() and using Response.
        /// </summary>
        [Inject]
        private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Selects which tab BuildRenderTree draws; only the exact value "movimientos" counts as
        /// that tab, and any other value shows the freight tab.
        /// </summary>
        private string Tab = "movimientos";
        /// <summary>
        /// Last result of the movements query, holding the rows and the server-computed totals;
        /// null before the first load and after a failed one, which hides the summary cards.
        /// </summary>
        private CajaChicaConsultaDTO? Consulta;
        /// <summary>
        /// Starts true so the first render, which runs before OnInitializedAsync finishes, shows
        /// the spinner instead of the empty-state message.
        /// </summary>
        private bool CargandoMovs = true;

        /// <summary>
        /// Active centers only, derived from CentrosTodos in CargarCentros; the filter and the
        /// movement form list these, so inactive centers can't be picked there.
        /// </summary>
        private List<CentroCostosDTO> Centros = new();
        /// <summary>
        /// Every center, inactive ones included; only the centers modal lists it, so inactive
        /// entries can be reactivated there.
        /// </summary>
        private List<CentroCostosDTO> CentrosTodos = new();
        /// <summary>
        /// Filter values are bound on change but only take effect when CargarMovimientos runs,
        /// through Buscar or Limpiar; editing a field alone never reloads.
        /// </summary>
        private DateTime? FiltroDesde;
        private DateTime? FiltroHasta;
        /// <summary>
        /// Holds the selected center id as text, or empty for all centers, and is sent in the query
        /// without parsing.
        /// </summary>
        private string FiltroCentro = "";
        private string FiltroPersona = "";
        /// <summary>
        /// Holds the enum name of the selected option, such as "Gasto", or empty for all types.
        /// </summary>
        private string FiltroTipo = "";

        /// <summary>
        /// Movement modal state: VerModalMov shows it, EsNuevoMov only changes its title, and
        /// MovEditando is the working copy that Guardar posts.
        /// </summary>
        private bool VerModalMov;
        private bool EsNuevoMov;
        private GuardarMovimientoCajaDTO? MovEditando;
        /// <summary>
        /// Selected center id kept as a string apart from MovEditando.CentroCostosId because the
        /// select binds strings; GuardarMovimiento converts it just before posting, with empty
        /// meaning no center.
        /// </summary>
        private string CentroSeleccionado = "";

        /// <summary>
        /// Centers modal state; NuevoCentroNombre is cleared on open and after each successful add.
        /// </summary>
        private bool VerModalCentros;
        private string NuevoCentroNombre = "";

        // --- Fletes por guía ---
        private List<GuiaFleteDTO> Guias = new();
        /// <summary>
        /// Providers for waybills, reusing CentroCostosDTO: its CentroCostosId is what GuardarGuia
        /// stores as ProveedorClienteId.
        /// </summary>
        private List<CentroCostosDTO> Proveedores = new();
        /// <summary>
        /// True until the first CargarGuias completes; since waybills load lazily, the freight tab
        /// shows the spinner until then.
        /// </summary>
        private bool CargandoGuias = true;
        /// <summary>
        /// Sent as the soloNoPagadas query value; the header totals then cover only the unpaid
        /// waybills that came back.
        /// </summary>
        private bool SoloNoPagadas = false;
        /// <summary>
        /// Set once providers and waybills have been requested, so later tab switches reuse what is
        /// already in memory.
        /// </summary>
        private bool FletesCargados = false;
        /// <summary>
        /// Selected provider id as text, parsed into ProveedorClienteId by GuardarGuia; an empty
        /// value blocks saving.
        /// </summary>
        private string ProveedorSeleccionado = "";
        private bool VerModalGuia;
        private bool EsNuevaGuia;
        private GuardarGuiaFleteDTO? GuiaEditando;

        /// <summary>
        /// Fixed culture for every money string, so amounts read the same whatever the browser
        /// culture; with "C2", 1234.5 shows as $1,234.50. Dates formatted with "dd-MMM-yyyy" don't
        /// use it and follow the current culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Mx = new("es-MX");

        /// <summary>
        /// Centers are awaited before the first movements query, so the filter select already has
        /// its options by the time the spinner clears.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await CargarCentros();
            await CargarMovimientos();
        }

        /// <summary>
        /// Always fetches inactive centers too and splits them locally, so one request feeds both
        /// lists. On an error both lists stay as they were and no message is shown.
        /// </summary>
        private async Task CargarCentros()
        {
            var resp = await repositorio.Get<List<CentroCostosDTO>>("api/CajaChica/centros?incluirInactivos=true");
            if (resp.Error == false)
            {
                CentrosTodos = resp.Response ?? new();
                Centros = CentrosTodos.Where(x => x.Activo).ToList();
            }
        }

        /// <summary>
        /// Builds the query from whichever filters are set, each followed by &amp;, then trims the
        /// tail. With only a center and type set the URL is
        /// api/CajaChica/movimientos?centroCostosId=&lt;id&gt;&amp;tipo=Gasto; with no filters the
        /// trim removes the lone ? and leaves api/CajaChica/movimientos.
        /// </summary>
        private async Task CargarMovimientos()
        {
            CargandoMovs = true;
            string query = "api/CajaChica/movimientos?";
            // The dash is a literal in custom date formats, so the query value has the same
            // yyyy-MM-dd shape in any culture.
            if (FiltroDesde.HasValue)
                query += $"desde={FiltroDesde:yyyy-MM-dd}&";
            if (FiltroHasta.HasValue)
                query += $"hasta={FiltroHasta:yyyy-MM-dd}&";
            if (!string.IsNullOrEmpty(FiltroCentro))
                query += $"centroCostosId={FiltroCentro}&";
            // Persona is the only free-text filter, so it is URL-escaped: "a b" becomes a%20b.
            // Whitespace-only text counts as empty here, unlike the empty checks on the other
            // filters.
            if (!string.IsNullOrWhiteSpace(FiltroPersona))
                query += $"persona={Uri.EscapeDataString(FiltroPersona)}&";
            if (!string.IsNullOrEmpty(FiltroTipo))
                query += $"tipo={FiltroTipo}&";

            // TrimEnd strips every trailing & and ? character, which covers both the dangling &
            // and the bare ? when no filter was added.
            var resp = await repositorio.Get<CajaChicaConsultaDTO>(query.TrimEnd('&', '?'));
            if (resp.Error)
            {
                // On failure the old rows are dropped rather than kept, so the table shows the
                // empty state and the summary cards disappear.
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                Consulta = null;
            }
            else
            {
                Consulta = resp.Response;
            }
            // Cleared on both paths, then a render is requested so the table swaps the spinner for
            // the new data.
            CargandoMovs = false;
            StateHasChanged();
        }

        /// <summary>
        /// Resets all five filters and queries at once, unlike editing the filters, which waits for
        /// Buscar.
        /// </summary>
        private async Task LimpiarFiltros()
        {
            FiltroDesde = null;
            FiltroHasta = null;
            FiltroCentro = "";
            FiltroPersona = "";
            FiltroTipo = "";
            await CargarMovimientos();
        }

        /// <summary>
        /// Starts a blank movement dated today and preselects the active center whose name equals
        /// the literal below; if no active center has that name the form opens with no center.
        /// </summary>
        private void NuevoMovimiento()
        {
            EsNuevoMov = true;
            MovEditando = new GuardarMovimientoCajaDTO { FechaPago = DateTime.Today };
            CentroSeleccionado = Centros.FirstOrDefault(x => x.Nombre == "Evrevex")?.CentroCostosId.ToString() ?? "";
            VerModalMov = true;
        }

        /// <summary>
        /// Copies the row into a separate save DTO so changes typed in the modal leave the table
        /// row untouched until a save reloads the list. Any field added to the DTOs has to be
        /// copied here as well, or an edit would post it empty.
        /// </summary>
        private void EditarMovimiento(CajaChicaMovimientoDTO m)
        {
            EsNuevoMov = false;
            MovEditando = new GuardarMovimientoCajaDTO
            {
                CajaChicaMovimientoId = m.CajaChicaMovimientoId,
                Tipo = m.Tipo,
                Persona = m.Persona,
                Concepto = m.Concepto,
                CentroCostosId = m.CentroCostosId,
                Dias = m.Dias,
                Semana = m.Semana,
                EsGasolina = m.EsGasolina,
                Monto = m.Monto,
                FechaPago = m.FechaPago,
                Comentario = m.Comentario
            };
            // A movement with no center yields an empty string, which selects the "Sin centro"
            // option.
            CentroSeleccionado = m.CentroCostosId?.ToString() ?? "";
            VerModalMov = true;
        }

        /// <summary>
        /// The same POST serves new and edited movements; on the client side they differ only in
        /// whether CajaChicaMovimientoId was copied in. On error the modal stays open with the
        /// typed data; on success it closes and the list reloads with the current filters.
        /// </summary>
        private async Task GuardarMovimiento()
        {
            // Turns the select's string back into a Guid; option values are written from
            // CentroCostosId, so any chosen option round-trips through Guid.Parse.
            MovEditando.CentroCostosId = string.IsNullOrEmpty(CentroSeleccionado)
                ? null
                : Guid.Parse(CentroSeleccionado);

            var resp = await repositorio.Post<GuardarMovimientoCajaDTO, Guid>("api/CajaChica/movimientos", MovEditando);
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            VerModalMov = false;
            await CargarMovimientos();
        }

        /// <summary>
        /// Sends the delete as soon as the menu item is clicked and reloads with the current
        /// filters; on error the message is shown and the list is left as it was.
        /// </summary>
        private async Task EliminarMovimiento(CajaChicaMovimientoDTO m)
        {
            var resp = await repositorio.Delete($"api/CajaChica/movimientos/{m.CajaChicaMovimientoId}");
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            await CargarMovimientos();
        }

        private void AbrirModalCentros()
        {
            NuevoCentroNombre = "";
            VerModalCentros = true;
        }

        /// <summary>
        /// Blank or whitespace names are ignored without a message. A new center is posted with no
        /// id and Activo true; after success the name box clears and both center lists reload.
        /// </summary>
        private async Task AgregarCentro()
        {
            if (string.IsNullOrWhiteSpace(NuevoCentroNombre))
                return;
            var resp = await repositorio.Post<CentroCostosDTO, Guid>("api/CajaChica/centros",
                new CentroCostosDTO { Nombre = NuevoCentroNombre, Activo = true });
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            NuevoCentroNombre = "";
            await CargarCentros();
        }

        /// <summary>
        /// Reuses the create endpoint with the existing id and the opposite Activo flag. Because
        /// CargarCentros rebuilds Centros from active entries, a deactivated center vanishes from
        /// the filter and movement form but stays in the modal, greyed.
        /// </summary>
        private async Task AlternarCentro(CentroCostosDTO c)
        {
            var resp = await repositorio.Post<CentroCostosDTO, Guid>("api/CajaChica/centros",
                new CentroCostosDTO { CentroCostosId = c.CentroCostosId, Nombre = c.Nombre, Activo = !c.Activo });
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            await CargarCentros();
        }

        /// <summary>
        /// Switches the tab first so the next render shows the freight view. Providers and waybills
        /// are fetched only on the first visit; a provider fetch error shows no message and leaves
        /// the list empty, which NuevaGuia then turns into an empty selection.
        /// </summary>
        private async Task CambiarATabFletes()
        {
            Tab = "fletes";
            if (FletesCargados == false)
            {
                var resp = await repositorio.Get<List<CentroCostosDTO>>("api/CajaChica/proveedores");
                if (resp.Error == false)
                    Proveedores = resp.Response ?? new();
                await CargarGuias();
                // Set after the attempt whatever its outcome, so later visits never refetch;
                // waybills reload only through the checkbox, a save or a paid toggle.
                FletesCargados = true;
            }
        }

        /// <summary>
        /// The bool interpolates as True or False in the query. A failure clears the list, so the
        /// header chips and table show nothing rather than stale waybills.
        /// </summary>
        private async Task CargarGuias()
        {
            CargandoGuias = true;
            var resp = await repositorio.Get<List<GuiaFleteDTO>>($"api/CajaChica/fletes?soloNoPagadas={SoloNoPagadas}");
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                Guias = new();
            }
            else
                Guias = resp.Response ?? new();
            CargandoGuias = false;
            StateHasChanged();
        }

        /// <summary>
        /// A checkbox change event carries a bool in Value; the new setting is stored first so that
        /// CargarGuias sends it.
        /// </summary>
        private async Task ToggleSoloNoPagadas(ChangeEventArgs e)
        {
            SoloNoPagadas = (bool)e.Value;
            await CargarGuias();
        }

        /// <summary>
        /// Preview of what the waybill will cost: USD times exchange rate, rounded to four places,
        /// plus domestic shipping. For 12.35 USD at 17.1234 the product 211.47399 rounds to
        /// 211.4740, and 150.00 shipping makes 361.4740, shown as $361.47. Math.Round here rounds
        /// exact midpoints to even. With no waybill open the value is 0.
        /// </summary>
        private decimal TotalGuiaCalculado => GuiaEditando is null ? 0
            : Math.Round(GuiaEditando.MontoUsd * GuiaEditando.TipoCambio, 4) + GuiaEditando.EnvioPaqueteriaMxn;

        /// <summary>
        /// A new waybill starts unpaid with the first provider preselected; with no providers the
        /// selection is empty and GuardarGuia won't post it.
        /// </summary>
        private void NuevaGuia()
        {
            EsNuevaGuia = true;
            GuiaEditando = new GuardarGuiaFleteDTO { Pagada = false };
            ProveedorSeleccionado = Proveedores.FirstOrDefault()?.CentroCostosId.ToString() ?? "";
            VerModalGuia = true;
        }

        /// <summary>
        /// Copies the row into a new save DTO, including the linked CajaChicaMovimientoId, so that
        /// link is posted back unchanged; the row itself stays as loaded until the list reloads.
        /// </summary>
        private void EditarGuia(GuiaFleteDTO g)
        {
            EsNuevaGuia = false;
            GuiaEditando = new GuardarGuiaFleteDTO
            {
                GuiaFleteId = g.GuiaFleteId,
                ProveedorClienteId = g.ProveedorClienteId,
                NumeroGuia = g.NumeroGuia,
                FechaEmbarque = g.FechaEmbarque,
                MontoUsd = g.MontoUsd,
                TipoCambio = g.TipoCambio,
                EnvioPaqueteriaMxn = g.EnvioPaqueteriaMxn,
                FechaPago = g.FechaPago,
                Pagada = g.Pagada,
                Notas = g.Notas,
                CajaChicaMovimientoId = g.CajaChicaMovimientoId
            };
            ProveedorSeleccionado = g.ProveedorClienteId.ToString();
            VerModalGuia = true;
        }

        /// <summary>
        /// The provider check runs before parsing, so an empty selection never reaches Guid.Parse.
        /// New and edited waybills share the POST; on success the modal closes and the list reloads
        /// with the current paid filter.
        /// </summary>
        private async Task GuardarGuia()
        {
            if (string.IsNullOrEmpty(ProveedorSeleccionado))
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona el proveedor");
                return;
            }
            GuiaEditando.ProveedorClienteId = Guid.Parse(ProveedorSeleccionado);
            var resp = await repositorio.Post<GuardarGuiaFleteDTO, Guid>("api/CajaChica/fletes", GuiaEditando);
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            VerModalGuia = false;
            await CargarGuias();
        }

        /// <summary>
        /// Sends the paid flag in the query with an empty object as body, then reloads; with Solo
        /// no pagadas checked, a waybill marked paid drops out of the list.
        /// </summary>
        private async Task MarcarPagada(GuiaFleteDTO g, bool pagada)
        {
            var resp = await repositorio.Put($"api/CajaChica/fletes/{g.GuiaFleteId}/pagada?pagada={pagada}", new { });
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            await CargarGuias();
        }

        // --- Vista ---

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Draws the header, then the active tab's content, then all three modals. The summary
            // cards read Consulta, so they are skipped while it is null.
            PintarEncabezado(builder);
            if (Tab == "movimientos")
            {
                if (Consulta != null)
                    PintarResumen(builder);
                PintarMovimientos(builder);
            }
            else
            {
                PintarFletes(builder);
            }

            // The modals are emitted on every render with their visibility passed in rather than
            // added and removed, so the ModalContent components persist. Each uses six sequence
            // numbers from its base, and the bases sit above the ranges the header and tab content
            // use.
            PintarModal(builder, 521, VerModalMov, EsNuevoMov ? "Nuevo movimiento" : "Editar movimiento",
                () => VerModalMov = false, PintarFormularioMovimiento);
            PintarModal(builder, 694, VerModalGuia, EsNuevaGuia ? "Nueva guía de flete" : "Editar guía de flete",
                () => VerModalGuia = false, PintarFormularioGuia);
            PintarModal(builder, 853, VerModalCentros, "Centros de costos",
                () => VerModalCentros = false, PintarCentros);
        }

        private void PintarEncabezado(RenderTreeBuilder builder)
        {
            // A card holding only a header; the header's content is passed as a child fragment, so
            // its numbers form their own sequence inside the card.
            PintarComponente<Card>(builder, 0, "card mb-3", tarjeta =>
                PintarComponente<CardCabecera>(tarjeta, 3, "card-header pb-0", PintarContenidoEncabezado));
        }

        private void PintarContenidoEncabezado(RenderTreeBuilder b)
        {
            // Title block on the left, then a button column whose buttons depend on the tab:
            // centers and new movement on the movements tab, new waybill on the freight tab.
            AbrirDiv(b, 6, "row");
            AbrirDiv(b, 8, "col");
            PintarTexto(b, 10, Typo.h5, "mb-0", Contenido("Caja chica"));
            PintarTexto(b, 16, Typo.body2, "fs--1 text-500 mb-0",
                Contenido("Fondo de la matriz: fondeos, gastos por centro de costos y fletes por guía"));
            b.CloseElement();

            AbrirDiv(b, 22, "col-auto d-flex align-items-center");
            if (Tab == "movimientos")
            {
                PintarBoton(b, 24, "btn btn-falcon-default btn-sm mr-2", AlClic(AbrirModalCentros), ConIcono("fas fa-tags mr-1", "Centros"));
                PintarBoton(b, 33, "btn btn-primary btn-sm", AlClic(NuevoMovimiento), ConIcono("fas fa-plus mr-1", "Nuevo movimiento"));
            }
            else
            {
                PintarBoton(b, 41, "btn btn-primary btn-sm", AlClic(NuevaGuia), ConIcono("fas fa-plus mr-1", "Nueva guía"));
            }
            // The two CloseElement calls end the button column and then the row, before the tab
            // list opens.
            b.CloseElement();
            b.CloseElement();

            // Tab list; clicking Movimientos only sets Tab, while Fletes goes through
            // CambiarATabFletes so its data loads on the first visit.
            b.OpenElement(50, "ul");
            b.AddAttribute(51, "class", "nav nav-tabs card-header-tabs mt-2");
            PintarPestana(b, 52, "movimientos", AlClic(() => Tab = "movimientos"), "fas fa-cash-register mr-1", "Movimientos");
            PintarPestana(b, 62, "fletes", AlClic(CambiarATabFletes), "fas fa-shipping-fast mr-1", "Fletes por guía");
            b.CloseElement();
        }

        /// <summary>
        /// Renders one tab link using numbers seq through seq+8, which is why the callers are ten
        /// apart. The active tab gets the active class; the others keep a trailing space in the
        /// class, which the browser ignores.
        /// </summary>
        private void PintarPestana(RenderTreeBuilder b, int seq, string pestana, EventCallback<MouseEventArgs> alClic, string icono, string texto)
        {
            b.OpenElement(seq, "li");
            b.AddAttribute(seq + 1, "class", "nav-item");
            b.OpenElement(seq + 2, "a");
            b.AddAttribute(seq + 3, "class", "nav-link " + (Tab == pestana ? "active" : null));
            b.AddAttribute(seq + 4, "style", "cursor:pointer");
            b.AddAttribute(seq + 5, "onclick", alClic);
            PintarIcono(b, seq + 6, icono);
            b.AddContent(seq + 8, texto);
            b.CloseElement();
            b.CloseElement();
        }

        private void PintarResumen(RenderTreeBuilder builder)
        {
            // Four summary cards, each taking 22 sequence numbers; every figure is a server total
            // from Consulta.Saldo and is not recomputed here.
            AbrirDiv(builder, 71, "row mb-3");
            PintarIndicador(builder, 73, "card h-100", "fs--2 text-500 mb-1", "fas fa-arrow-down mr-1 text-success", "Fondeos",
                Typo.h5, "mb-0", Consulta.Saldo.TotalEntradas.ToString("C2", Mx));
            PintarIndicador(builder, 95, "card h-100", "fs--2 text-500 mb-1", "fas fa-arrow-up mr-1 text-danger", "Gastado",
                Typo.h5, "mb-0", Consulta.Saldo.TotalGastos.ToString("C2", Mx));
            PintarIndicador(builder, 117, "card h-100", "fs--2 text-500 mb-1", "fas fa-balance-scale mr-1 text-warning", "Ajustes",
                Typo.h5, "mb-0", Consulta.Saldo.TotalAjustes.ToString("C2", Mx));
            PintarIndicador(builder, 139, "card h-100 bg-soft-success", "fs--2 text-600 mb-1", "fas fa-wallet mr-1", "Saldo del fondo",
                Typo.h4, "mb-0 text-success", Consulta.Saldo.Saldo.ToString("C2", Mx));
            builder.CloseElement();
        }

        /// <summary>
        /// Draws one column with a card showing an icon and title over an amount the caller has
        /// already formatted; it is static because it reads no page state.
        /// </summary>
        private static void PintarIndicador(RenderTreeBuilder b, int seq, string claseTarjeta, string claseTitulo, string icono,
            string titulo, Typo typoMonto, string claseMonto, string monto)
        {
            AbrirDiv(b, seq, "col-6 col-md-3 mb-2");
            PintarComponente<Card>(b, seq + 2, claseTarjeta, tarjeta =>
                PintarComponente<CardContenido>(tarjeta, seq + 5, "card-body py-2", cuerpo =>
                {
                    PintarTexto(cuerpo, seq + 8, Typo.body2, claseTitulo, ConIcono(icono, titulo));
                    PintarTexto(cuerpo, seq + 12, typoMonto, claseMonto, Contenido(monto));
                }));
            b.CloseElement();
        }

        private void PintarMovimientos(RenderTreeBuilder builder)
        {
            // A card whose header holds the filters and whose body holds the list, both passed in
            // as child fragments.
            PintarComponente<Card>(builder, 160, "card mb-3", tarjeta =>
            {
                PintarComponente<CardCabecera>(tarjeta, 163, "card-header py-2", PintarFiltros);
                PintarComponente<CardContenido>(tarjeta, 276, "card-body p-0", PintarListaMovimientos);
            });
        }

        private void PintarFiltros(RenderTreeBuilder b)
        {
            // The fields update their values on change, but nothing is queried until Buscar calls
            // CargarMovimientos. The date fields are 14 numbers apart, room for PintarCampoFecha's
            // seq through seq+10.
            AbrirDiv(b, 166, "form-row align-items-end");

            PintarCampoFecha(b, 168, "col-6 col-md-2 form-group mb-0", "f-desde", "Desde", FiltroDesde, v => FiltroDesde = v);
            PintarCampoFecha(b, 182, "col-6 col-md-2 form-group mb-0", "f-hasta", "Hasta", FiltroHasta, v => FiltroHasta = v);

            AbrirDiv(b, 196, "col-6 col-md-2 form-group mb-0");
            PintarEtiqueta(b, 198, "f-centro", "Centro de costos");
            // AbrirSelect leaves the select open; the options follow, then the first CloseElement
            // below ends the select and the second ends the column.
            AbrirSelect(b, 203, "f-centro", FiltroCentro, v => FiltroCentro = v);
            PintarOpcion(b, 208, "", "Todos");
            // Only active centers are offered; every option from the loop shares one sequence
            // number, as repeated output from one code location does.
            foreach (var centro in Centros)
                PintarOpcion(b, 211, centro.CentroCostosId, centro.Nombre);
            b.CloseElement();
            b.CloseElement();

            AbrirDiv(b, 215, "col-6 col-md-2 form-group mb-0");
            PintarEtiqueta(b, 217, "f-persona", "Persona");
            b.OpenElement(222, "input");
            b.AddAttribute(223, "id", "f-persona");
            b.AddAttribute(224, "type", "text");
            b.AddAttribute(225, "class", "form-control form-control-sm");
            b.AddAttribute(226, "placeholder", "Ej. Marta");
            // Plain bound input rather than CampoTexto; SetUpdatesAttributeName lets the renderer
            // keep value in step with what the browser changed.
            b.AddAttribute(227, "value", BindConverter.FormatValue(FiltroPersona));
            b.AddAttribute(228, "onchange", EventCallback.Factory.CreateBinder(this, v => FiltroPersona = v, FiltroPersona));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            AbrirDiv(b, 230, "col-6 col-md-2 form-group mb-0");
            PintarEtiqueta(b, 232, "f-tipo", "Tipo");
            AbrirSelect(b, 237, "f-tipo", FiltroTipo, v => FiltroTipo = v);
            PintarOpcion(b, 242, "", "Todos");
            // Enum options render their name as the value, so FiltroTipo ends up holding text such
            // as "Fondeo" that goes straight into the query.
            PintarOpcion(b, 246, TipoMovimientoCaja.Gasto, "Gastos");
            PintarOpcion(b, 250, TipoMovimientoCaja.Fondeo, "Fondeos");
            PintarOpcion(b, 254, TipoMovimientoCaja.Ajuste, "Ajustes");
            b.CloseElement();
            b.CloseElement();

            AbrirDiv(b, 258, "col-12 col-md-2 form-group mb-0 text-right");
            PintarBoton(b, 260, "btn btn-falcon-default btn-sm mr-1", AlClic(LimpiarFiltros), Contenido("Limpiar"));
            PintarBoton(b, 267, "btn btn-primary btn-sm", AlClic(CargarMovimientos), ConIcono("fas fa-search mr-1", "Buscar"));
            b.CloseElement();

            b.CloseElement();
        }

        private void PintarListaMovimientos(RenderTreeBuilder b)
        {
            // Shows the spinner while loading, the empty state when there is no result or no rows,
            // and otherwise a count line followed by the table.
            if (CargandoMovs)
            {
                PintarCargando(b, 279);
                return;
            }
            if (Consulta == null || Consulta.Movimientos.Count == 0)
            {
                PintarSinDatos(b, 283, "fas fa-cash-register fs-4 text-300 mb-3", "Sin movimientos",
                    "Ajusta los filtros o captura el primer movimiento.");
                return;
            }

            AbrirDiv(b, 299, "px-3 pt-2");
            // Both the count and the total are taken from the response as they are; nothing is
            // summed on the client.
            PintarTexto(b, 301, Typo.body2, "fs--1 text-600 mb-1", resumen =>
            {
                resumen.AddContent(0, Consulta.TotalRegistros);
                resumen.AddMarkupContent(1, " movimientos — gastos del filtro: ");
                resumen.OpenElement(2, "strong");
                resumen.AddContent(3, Consulta.TotalFiltrado.ToString("C2", Mx));
                resumen.CloseElement();
            });
            b.CloseElement();

            AbrirDiv(b, 310, "table-responsive");
            b.OpenElement(312, "table");
            b.AddAttribute(313, "class", "table table-sm table-hover align-middle mb-0");
            // The header row never changes, so it is added as one piece of static markup.
            b.AddMarkupContent(314, "<thead class=\"thead-dark\"><tr><th>Fecha</th><th>Tipo</th><th>Persona</th><th>Concepto</th><th>Centro</th><th class=\"text-right\">Monto</th><th></th></tr></thead>");
            b.OpenElement(315, "tbody");
            // Every row starts at the same sequence number; without keys, rows are matched by
            // position when the list changes.
            foreach (var m in Consulta.Movimientos)
                PintarFilaMovimiento(b, m);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        private void PintarFilaMovimiento(RenderTreeBuilder b, CajaChicaMovimientoDTO m)
        {
            b.OpenElement(316, "tr");
            // Dates use the current culture while amounts use the es-MX culture.
            PintarCelda(b, 317, "fs--1 text-nowrap", m.FechaPago.ToString("dd-MMM-yyyy"));

            b.OpenElement(321, "td");
            // Fondeo and Ajuste get their own chips; any other type is shown as Gasto.
            if (m.Tipo == TipoMovimientoCaja.Fondeo)
                PintarChip(b, 322, "badge badge-pill badge-soft-success fs--2", null, "Fondeo");
            else if (m.Tipo == TipoMovimientoCaja.Ajuste)
                PintarChip(b, 325, "badge badge-pill badge-soft-warning fs--2", null, "Ajuste");
            else
                PintarChip(b, 328, "badge badge-pill badge-soft-primary fs--2", null, "Gasto");
            b.CloseElement();

            PintarCelda(b, 332, "fs--1", string.IsNullOrWhiteSpace(m.Persona) ? "—" : m.Persona);

            b.OpenElement(336, "td");
            b.AddAttribute(337, "class", "fs--1");
            b.AddAttribute(338, "style", "max-width:420px");
            // Fuel movements get a pump icon before the concept. The week line appears only with a
            // Semana value, and the day count is appended only when Dias is set, for example
            // Semana: S1 (3 días).
            if (m.EsGasolina)
                PintarIcono(b, 339, "fas fa-gas-pump text-warning mr-1");
            b.AddContent(341, m.Concepto);
            if (!string.IsNullOrWhiteSpace(m.Semana))
            {
                b.OpenElement(342, "span");
                b.AddAttribute(343, "class", "fs--2 text-500 d-block");
                b.AddContent(344, "Semana: ");
                b.AddContent(345, m.Semana);
                b.AddContent(346, " ");
                b.AddContent(347, m.Dias.HasValue ? $"({m.Dias} días)" : null);
                b.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(m.Comentario))
            {
                b.OpenElement(348, "span");
                b.AddAttribute(349, "class", "fs--2 text-500 d-block font-italic");
                b.AddContent(350, m.Comentario);
                b.CloseElement();
            }
            b.CloseElement();

            PintarCelda(b, 352, "fs--1", m.CentroCostosNombre ?? "—");
            // Expenses get no color; fundings and adjustments are red when negative and green
            // otherwise, zero included.
            PintarCelda(b, 356, "text-right fs--1 " + (m.Tipo == TipoMovimientoCaja.Gasto ? null : m.Monto < 0 ? "text-danger" : "text-success"),
                m.Monto.ToString("C2", Mx));

            b.OpenElement(360, "td");
            b.AddAttribute(361, "class", "text-right");
            // The menu items are built in a fragment that captures this row's m, so Editar and
            // Eliminar act on the movement that was clicked.
            PintarAcciones(b, 362, acciones =>
            {
                PintarAccion(acciones, 0, AlClic(() => EditarMovimiento(m)), "Editar");
                PintarAccion(acciones, 3, AlClic(() => EliminarMovimiento(m)), "Eliminar");
            });
            b.CloseElement();
            b.CloseElement();
        }

        private void PintarFletes(RenderTreeBuilder builder)
        {
            // Same card layout as the movements tab, with the paid filter in the header and the
            // waybill list in the body.
            PintarComponente<Card>(builder, 379, "card mb-3", tarjeta =>
            {
                PintarComponente<CardCabecera>(tarjeta, 382, "card-header py-2", PintarCabeceraFletes);
                PintarComponente<CardContenido>(tarjeta, 417, "card-body p-0", PintarListaGuias);
            });
        }

        private void PintarCabeceraFletes(RenderTreeBuilder b)
        {
            AbrirDiv(b, 385, "row align-items-center");
            AbrirDiv(b, 387, "col");
            // The chips sum only the waybills currently loaded, so with Solo no pagadas checked
            // they cover unpaid ones only, and they are hidden when the list is empty. USD uses N2
            // in the current culture, MXN the es-MX currency format.
            if (Guias.Count > 0)
            {
                PintarChip(b, 389, "badge badge-pill badge-soft-info fs--2 mr-1", "fas fa-dollar-sign ml-1",
                    "USD: " + Guias.Sum(x => x.MontoUsd).ToString("N2"));
                PintarChip(b, 394, "badge badge-pill badge-soft-info fs--2 mr-1", "fas fa-money-bill-wave ml-1",
                    "MXN: " + Guias.Sum(x => x.TotalMxn).ToString("C2", Mx));
                PintarChip(b, 399, "badge badge-pill badge-soft-warning fs--2", "fas fa-hourglass-half ml-1",
                    $"Sin pagar: {Guias.Count(x => !x.Pagada)}");
            }
            b.CloseElement();

            AbrirDiv(b, 404, "col-auto");
            AbrirDiv(b, 406, "form-check d-inline-block");
            // A plain checkbox whose handler both stores the value and reloads, instead of a
            // binder, since each change has to trigger a fetch.
            b.OpenElement(408, "input");
            b.AddAttribute(409, "type", "checkbox");
            b.AddAttribute(410, "class", "form-check-input");
            b.AddAttribute(411, "id", "soloNoPagadas");
            b.AddAttribute(412, "checked", SoloNoPagadas);
            b.AddAttribute(413, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSoloNoPagadas));
            b.CloseElement();
            b.AddMarkupContent(415, "<label class=\"form-check-label fs--1\" for=\"soloNoPagadas\">Solo no pagadas</label>");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        private void PintarListaGuias(RenderTreeBuilder b)
        {
            // Same spinner, empty-state and table pattern as the movements list, in its own
            // sequence range.
            if (CargandoGuias)
            {
                PintarCargando(b, 420);
                return;
            }
            if (Guias.Count == 0)
            {
                PintarSinDatos(b, 424, "fas fa-shipping-fast fs-4 text-300 mb-3", "Sin guías registradas",
                    "Registra los fletes del proveedor con su monto en dólares y tipo de cambio.");
                return;
            }

            AbrirDiv(b, 440, "table-responsive");
            b.OpenElement(442, "table");
            b.AddAttribute(443, "class", "table table-sm table-hover align-middle mb-0");
            b.AddMarkupContent(444, "<thead class=\"thead-dark\"><tr><th>Guía</th><th>Proveedor</th><th class=\"text-nowrap\">Embarque</th><th class=\"text-right\">USD</th><th class=\"text-right\">T.C.</th><th class=\"text-right\">Conversión</th><th class=\"text-right\">Envío nal.</th><th class=\"text-right\">Total</th><th class=\"text-nowrap\">Pago</th><th class=\"text-center\">Estatus</th><th></th></tr></thead>");
            b.OpenElement(445, "tbody");
            foreach (var g in Guias)
                PintarFilaGuia(b, g);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Conversion and total are read from the row as the server sent them; TotalGuiaCalculado
        /// is only the preview shown while editing.
        /// </summary>
        private void PintarFilaGuia(RenderTreeBuilder b, GuiaFleteDTO g)
        {
            b.OpenElement(446, "tr");

            b.OpenElement(447, "td");
            b.AddAttribute(448, "class", "fs--1");
            // An empty guide number shows a dash; notes appear beneath it as a narrow italic line.
            b.AddContent(449, string.IsNullOrWhiteSpace(g.NumeroGuia) ? "—" : g.NumeroGuia);
            if (!string.IsNullOrWhiteSpace(g.Notas))
            {
                b.OpenElement(450, "span");
                b.AddAttribute(451, "class", "fs--2 text-500 d-block font-italic");
                b.AddAttribute(452, "style", "max-width:340px");
                b.AddContent(453, g.Notas);
                b.CloseElement();
            }
            b.CloseElement();

            PintarCelda(b, 455, "fs--1", g.ProveedorNombre);
            PintarCelda(b, 459, "fs--1 text-nowrap", g.FechaEmbarque?.ToString("dd-MMM-yyyy") ?? "—");
            PintarCelda(b, 463, "text-right fs--1", g.MontoUsd.ToString("N2"));
            PintarCelda(b, 467, "text-right fs--1", g.TipoCambio.ToString("N4"));
            PintarCelda(b, 471, "text-right fs--1", g.ConversionMxn.ToString("C2", Mx));
            PintarCelda(b, 475, "text-right fs--1", g.EnvioPaqueteriaMxn.ToString("C2", Mx));

            b.OpenElement(479, "td");
            b.AddAttribute(480, "class", "text-right fs--1");
            b.OpenElement(481, "strong");
            b.AddContent(482, g.TotalMxn.ToString("C2", Mx));
            b.CloseElement();
            b.CloseElement();

            PintarCelda(b, 484, "fs--1 text-nowrap", g.FechaPago?.ToString("dd-MMM-yyyy") ?? "—");

            b.OpenElement(488, "td");
            b.AddAttribute(489, "class", "text-center");
            // Paid waybills show a check chip and unpaid ones an hourglass chip.
            if (g.Pagada)
                PintarChip(b, 490, "badge badge-pill badge-soft-success fs--2", "fas fa-check ml-1", "Pagada");
            else
                PintarChip(b, 494, "badge badge-pill badge-soft-warning fs--2", "fas fa-hourglass-half ml-1", "Por pagar");
            b.CloseElement();

            b.OpenElement(499, "td");
            b.AddAttribute(500, "class", "text-right");
            PintarAcciones(b, 501, acciones =>
            {
                PintarAccion(acciones, 0, AlClic(() => EditarGuia(g)), "Editar");
                // Only the action that flips the current state is offered; the two alternatives
                // use different sequence numbers so the renderer treats them as distinct items.
                if (g.Pagada)
                    PintarAccion(acciones, 3, AlClic(() => MarcarPagada(g, false)), "Marcar por pagar");
                else
                    PintarAccion(acciones, 6, AlClic(() => MarcarPagada(g, true)), "Marcar pagada");
            });
            b.CloseElement();

            b.CloseElement();
        }

        private void PintarFormularioMovimiento(RenderTreeBuilder b)
        {
            // Renders nothing until a movement has been opened, since the modal is emitted on
            // every render.
            if (MovEditando == null)
                return;

            AbrirDiv(b, 527, "form-row");

            AbrirDiv(b, 529, "col-sm-4 form-group");
            PintarEtiqueta(b, 531, "mov-tipo", "Tipo");
            b.OpenElement(536, "select");
            b.AddAttribute(537, "id", "mov-tipo");
            b.AddAttribute(538, "class", "form-control form-control-sm");
            b.AddAttribute(539, "value", BindConverter.FormatValue(MovEditando.Tipo));
            // The binder parses the option text back into TipoMovimientoCaja, matching the enum
            // names PintarOpcion writes as values.
            b.AddAttribute(540, "onchange", EventCallback.Factory.CreateBinder<TipoMovimientoCaja>(this, v => MovEditando.Tipo = v, MovEditando.Tipo));
            b.SetUpdatesAttributeName("value");
            PintarOpcion(b, 541, TipoMovimientoCaja.Gasto, "Gasto");
            PintarOpcion(b, 545, TipoMovimientoCaja.Fondeo, "Fondeo (entrada)");
            PintarOpcion(b, 549, TipoMovimientoCaja.Ajuste, "Ajuste");
            b.CloseElement();
            b.CloseElement();

            AbrirDiv(b, 553, "col-sm-4 form-group");
            PintarEtiqueta(b, 555, "mov-persona", "Persona");
            PintarCampoTexto(b, 560, "mov-persona", "Ej. Marta, Elena, Jorge", MovEditando.Persona, v => MovEditando.Persona = v);
            b.CloseElement();

            AbrirDiv(b, 566, "col-sm-4 form-group");
            PintarEtiqueta(b, 568, "mov-centro", "Centro de costos");
            // Bound to CentroSeleccionado rather than to the DTO; the empty option maps to no
            // center on save, and only active centers are listed.
            AbrirSelect(b, 573, "mov-centro", CentroSeleccionado, v => CentroSeleccionado = v);
            PintarOpcion(b, 578, "", "— Sin centro —");
            foreach (var centro in Centros)
                PintarOpcion(b, 581, centro.CentroCostosId, centro.Nombre);
            b.CloseElement();
            b.CloseElement();

            AbrirDiv(b, 585, "col-12 form-group");
            PintarEtiqueta(b, 587, "mov-concepto", "Concepto");
            b.OpenElement(592, "textarea");
            b.AddAttribute(593, "id", "mov-concepto");
            b.AddAttribute(594, "class", "form-control form-control-sm");
            b.AddAttribute(595, "rows", "2");
            b.AddAttribute(596, "placeholder", "Ej. Limpieza martes y viernes");
            b.AddAttribute(597, "value", BindConverter.FormatValue(MovEditando.Concepto));
            b.AddAttribute(598, "onchange", EventCallback.Factory.CreateBinder(this, v => MovEditando.Concepto = v, MovEditando.Concepto));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            // Amounts use the invariant culture so the decimal point matches what a number input
            // sends; step 0.01 sets the input's increment to cents.
            PintarCampoDecimal(b, 600, "col-sm-3 form-group", "mov-monto", "Monto", "0.01", MovEditando.Monto, v => MovEditando.Monto = v);

            AbrirDiv(b, 615, "col-sm-3 form-group");
            PintarEtiqueta(b, 617, "mov-fecha", "Fecha de pago");
            b.OpenElement(622, "input");
            b.AddAttribute(623, "id", "mov-fecha");
            b.AddAttribute(624, "type", "date");
            b.AddAttribute(625, "class", "form-control form-control-sm");
            // Bound directly to the DTO rather than through PintarCampoFecha, exchanging
            // yyyy-MM-dd in the invariant culture as a date input expects.
            b.AddAttribute(626, "value", BindConverter.FormatValue(MovEditando.FechaPago, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.AddAttribute(627, "onchange", EventCallback.Factory.CreateBinder(this, v => MovEditando.FechaPago = v, MovEditando.FechaPago, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            AbrirDiv(b, 629, "col-sm-2 form-group");
            PintarEtiqueta(b, 631, "mov-dias", "Días");
            b.OpenElement(636, "input");
            b.AddAttribute(637, "id", "mov-dias");
            b.AddAttribute(638, "type", "number");
            b.AddAttribute(639, "min", "0");
            b.AddAttribute(640, "class", "form-control form-control-sm");
            // Dias is nullable, so clearing the box leaves it unset; min 0 is only a browser-side
            // constraint.
            b.AddAttribute(641, "value", BindConverter.FormatValue(MovEditando.Dias, CultureInfo.InvariantCulture));
            b.AddAttribute(642, "onchange", EventCallback.Factory.CreateBinder(this, v => MovEditando.Dias = v, MovEditando.Dias, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            AbrirDiv(b, 644, "col-sm-4 form-group");
            PintarEtiqueta(b, 646, "mov-semana", "Semana / periodo");
            PintarCampoTexto(b, 651, "mov-semana", "Ej. 06 al 10 de julio", MovEditando.Semana, v => MovEditando.Semana = v);
            b.CloseElement();

            PintarCasilla(b, 657, "col-sm-6 form-group", "mov-gas", "Es gasolina / vuelta en carro", MovEditando.EsGasolina, v => MovEditando.EsGasolina = v);

            AbrirDiv(b, 670, "col-sm-6 form-group");
            PintarEtiqueta(b, 672, "mov-com", "Comentario");
            PintarCampoTexto(b, 677, "mov-com", "Opcional", MovEditando.Comentario, v => MovEditando.Comentario = v);
            b.CloseElement();

            b.CloseElement();

            // The modal has no buttons of its own, so the form supplies the Guardar button.
            PintarGuardar(b, 683, GuardarMovimiento);
        }

        private void PintarFormularioGuia(RenderTreeBuilder b)
        {
            // Same guard for waybills: nothing is drawn until GuiaEditando is set.
            if (GuiaEditando == null)
                return;

            AbrirDiv(b, 700, "form-row");

            AbrirDiv(b, 702, "col-sm-6 form-group");
            PintarEtiqueta(b, 704, "gf-prov", "Proveedor");
            // There is no empty option here, so a provider has to be picked; NuevaGuia preselects
            // the first one.
            AbrirSelect(b, 709, "gf-prov", ProveedorSeleccionado, v => ProveedorSeleccionado = v);
            foreach (var proveedor in Proveedores)
                PintarOpcion(b, 714, proveedor.CentroCostosId, proveedor.Nombre);
            b.CloseElement();
            b.CloseElement();

            AbrirDiv(b, 718, "col-sm-6 form-group");
            PintarEtiqueta(b, 720, "gf-guia", "Número de guía");
            PintarCampoTexto(b, 725, "gf-guia", "Ej. 9211245525340 (vacío si no aplica)", GuiaEditando.NumeroGuia, v => GuiaEditando.NumeroGuia = v);
            b.CloseElement();

            PintarCampoFecha(b, 731, "col-sm-4 form-group", "gf-emb", "Fecha de embarque", GuiaEditando.FechaEmbarque, v => GuiaEditando.FechaEmbarque = v);
            PintarCampoDecimal(b, 745, "col-sm-4 form-group", "gf-usd", "Monto USD", "0.01", GuiaEditando.MontoUsd, v => GuiaEditando.MontoUsd = v);
            // The exchange rate takes four decimals, matching the four-place rounding in
            // TotalGuiaCalculado.
            PintarCampoDecimal(b, 760, "col-sm-4 form-group", "gf-tc", "Tipo de cambio", "0.0001", GuiaEditando.TipoCambio, v => GuiaEditando.TipoCambio = v);
            PintarCampoDecimal(b, 775, "col-sm-4 form-group", "gf-envio", "Envío paquetería (MXN)", "0.01", GuiaEditando.EnvioPaqueteriaMxn, v => GuiaEditando.EnvioPaqueteriaMxn = v);

            // Read-only preview recomputed on every render; it follows each amount once that
            // field's change event fires, not on every keystroke.
            AbrirDiv(b, 790, "col-sm-4 form-group");
            PintarEtiqueta(b, 792, null, "Total a pagar");
            b.OpenElement(796, "input");
            b.AddAttribute(797, "type", "text");
            b.AddAttribute(798, "class", "form-control form-control-sm");
            b.AddAttribute(799, "disabled");
            b.AddAttribute(800, "value", TotalGuiaCalculado.ToString("C2", Mx));
            b.CloseElement();
            b.CloseElement();

            PintarCampoFecha(b, 802, "col-sm-4 form-group", "gf-fpago", "Fecha de pago", GuiaEditando.FechaPago, v => GuiaEditando.FechaPago = v);
            PintarCasilla(b, 816, "col-sm-4 form-group", "gf-pagada", "Pagada", GuiaEditando.Pagada, v => GuiaEditando.Pagada = v);

            AbrirDiv(b, 829, "col-sm-8 form-group");
            PintarEtiqueta(b, 831, "gf-notas", "Notas");
            PintarCampoTexto(b, 836, "gf-notas", "Opcional", GuiaEditando.Notas, v => GuiaEditando.Notas = v);
            b.CloseElement();

            b.CloseElement();

            PintarGuardar(b, 842, GuardarGuia);
        }

        private void PintarCentros(RenderTreeBuilder b)
        {
            // Add row at the top, then every center with inactive rows greyed, each with a button
            // that flips its state.
            AbrirDiv(b, 859, "form-row align-items-end mb-2");
            AbrirDiv(b, 861, "col form-group mb-0");
            PintarEtiqueta(b, 863, "cc-nombre", "Nuevo centro");
            PintarCampoTexto(b, 868, "cc-nombre", "Ej. Sucursal Oriente", NuevoCentroNombre, v => NuevoCentroNombre = v);
            b.CloseElement();
            AbrirDiv(b, 874, "col-auto form-group mb-0");
            PintarBoton(b, 876, "btn btn-primary btn-sm", AlClic(AgregarCentro), ConIcono("fas fa-plus mr-1", "Agregar"));
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(885, "table");
            b.AddAttribute(886, "class", "table table-sm mb-0");
            b.OpenElement(887, "tbody");
            foreach (var c in CentrosTodos)
            {
                b.OpenElement(888, "tr");
                // A null class leaves the attribute off for active rows.
                b.AddAttribute(889, "class", c.Activo ? null : "text-400");
                b.OpenElement(890, "td");
                b.AddContent(891, c.Nombre);
                b.CloseElement();
                b.OpenElement(893, "td");
                b.AddAttribute(894, "class", "text-right");
                PintarBoton(b, 895, "btn btn-link btn-sm p-0", AlClic(() => AlternarCentro(c)), Contenido(c.Activo ? "Desactivar" : "Reactivar"));
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Wraps one ModalContent using numbers seq through seq+5. OnClose receives a bool, which
        /// is ignored; closing only clears the page's visibility flag.
        /// </summary>
        private void PintarModal(RenderTreeBuilder builder, int seq, bool visible, string titulo, Action cerrar, RenderFragment contenido)
        {
            builder.OpenComponent<ModalContent>(seq);
            builder.AddComponentParameter(seq + 1, "EsVisible", visible);
            builder.AddComponentParameter(seq + 2, "Titulo", titulo);
            builder.AddComponentParameter(seq + 3, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            builder.AddComponentParameter(seq + 4, "OnClose", EventCallback.Factory.Create<bool>(this, cerrar));
            builder.AddComponentParameter(seq + 5, "ChildContent", contenido);
            builder.CloseComponent();
        }

        private void PintarGuardar(RenderTreeBuilder b, int seq, Func<Task> guardar)
        {
            // Uses seq through seq+6 for the wrapper and the button.
            AbrirDiv(b, seq, "text-right");
            PintarBoton(b, seq + 2, "btn btn-primary btn-sm", AlClic(guardar), ConIcono("fas fa-check mr-1", "Guardar"));
            b.CloseElement();
        }

        /// <summary>
        /// Opens a bound select and leaves it open for the caller's options and CloseElement; an
        /// option shows as selected only when its value text equals the bound string. Uses seq
        /// through seq+4.
        /// </summary>
        private void AbrirSelect(RenderTreeBuilder b, int seq, string id, string valor, Action<string> asignar)
        {
            b.OpenElement(seq, "select");
            b.AddAttribute(seq + 1, "id", id);
            b.AddAttribute(seq + 2, "class", "form-control form-control-sm");
            b.AddAttribute(seq + 3, "value", BindConverter.FormatValue(valor));
            b.AddAttribute(seq + 4, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor));
            b.SetUpdatesAttributeName("value");
        }

        private void PintarCampoFecha(RenderTreeBuilder b, int seq, string claseColumna, string id, string etiqueta, DateTime? valor, Action<DateTime?> asignar)
        {
            // Nullable date field with its label; yyyy-MM-dd in the invariant culture is the
            // format a date input exchanges, and an empty input becomes null.
            AbrirDiv(b, seq, claseColumna);
            PintarEtiqueta(b, seq + 2, id, etiqueta);
            b.OpenElement(seq + 5, "input");
            b.AddAttribute(seq + 6, "id", id);
            b.AddAttribute(seq + 7, "type", "date");
            b.AddAttribute(seq + 8, "class", "form-control form-control-sm");
            b.AddAttribute(seq + 9, "value", BindConverter.FormatValue(valor, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.AddAttribute(seq + 10, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
        }

        private void PintarCampoDecimal(RenderTreeBuilder b, int seq, string claseColumna, string id, string etiqueta, string paso, decimal valor, Action<decimal> asignar)
        {
            // Decimal field with its label, using seq through seq+11; the invariant culture keeps
            // the point as decimal separator whatever the current culture.
            AbrirDiv(b, seq, claseColumna);
            PintarEtiqueta(b, seq + 2, id, etiqueta);
            b.OpenElement(seq + 5, "input");
            b.AddAttribute(seq + 6, "id", id);
            b.AddAttribute(seq + 7, "type", "number");
            b.AddAttribute(seq + 8, "step", paso);
            b.AddAttribute(seq + 9, "class", "form-control form-control-sm");
            b.AddAttribute(seq + 10, "value", BindConverter.FormatValue(valor, CultureInfo.InvariantCulture));
            b.AddAttribute(seq + 11, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
        }

        private void PintarCasilla(RenderTreeBuilder b, int seq, string claseColumna, string id, string etiqueta, bool valor, Action<bool> asignar)
        {
            // Checkbox bound through the checked attribute rather than value, using seq through
            // seq+13.
            AbrirDiv(b, seq, claseColumna);
            AbrirDiv(b, seq + 2, "form-check mt-4");
            b.OpenElement(seq + 4, "input");
            b.AddAttribute(seq + 5, "type", "checkbox");
            b.AddAttribute(seq + 6, "class", "form-check-input");
            b.AddAttribute(seq + 7, "id", id);
            b.AddAttribute(seq + 8, "checked", BindConverter.FormatValue(valor));
            b.AddAttribute(seq + 9, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.OpenElement(seq + 10, "label");
            b.AddAttribute(seq + 11, "class", "form-check-label");
            b.AddAttribute(seq + 12, "for", id);
            b.AddContent(seq + 13, etiqueta);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        private void PintarCampoTexto(RenderTreeBuilder b, int seq, string id, string placeholder, string valor, Action<string> asignar)
        {
            // Hands the value and a callback to CampoTexto; the page field changes only when that
            // component raises ValueChanged.
            b.OpenComponent<CampoTexto<string>>(seq);
            b.AddComponentParameter(seq + 1, "id", id);
            b.AddComponentParameter(seq + 2, "placeholder", placeholder);
            b.AddComponentParameter(seq + 3, "Value", valor);
            b.AddComponentParameter(seq + 4, "ValueChanged", EventCallback.Factory.Create<string>(this, asignar));
            b.CloseComponent();
        }

        /// <summary>
        /// Passing this page as receiver makes Blazor re-render it after the handler runs, which is
        /// why handlers that only set flags need no StateHasChanged.
        /// </summary>
        private EventCallback<MouseEventArgs> AlClic(Action accion) =>
            EventCallback.Factory.Create<MouseEventArgs>(this, accion);

        /// <summary>
        /// Async overload; the page renders again when the returned task completes, after any
        /// reload inside it.
        /// </summary>
        private EventCallback<MouseEventArgs> AlClic(Func<Task> accion) =>
            EventCallback.Factory.Create<MouseEventArgs>(this, accion);

        private static void PintarComponente<TComponente>(RenderTreeBuilder b, int seq, string clase, RenderFragment contenido)
            where TComponente : IComponent
        {
            // Opens any component taking Class and ChildContent, using seq through seq+2.
            b.OpenComponent<TComponente>(seq);
            b.AddComponentParameter(seq + 1, "Class", clase);
            b.AddComponentParameter(seq + 2, "ChildContent", contenido);
            b.CloseComponent();
        }

        private static void AbrirDiv(RenderTreeBuilder b, int seq, string clase)
        {
            b.OpenElement(seq, "div");
            b.AddAttribute(seq + 1, "class", clase);
        }

        private static void PintarCelda(RenderTreeBuilder b, int seq, string clase, string texto)
        {
            b.OpenElement(seq, "td");
            b.AddAttribute(seq + 1, "class", clase);
            b.AddContent(seq + 2, texto);
            b.CloseElement();
        }

        private static void PintarOpcion(RenderTreeBuilder b, int seq, object valor, string texto)
        {
            // The value is an object so Guids and enum values can be passed directly; it reaches
            // the DOM as text, which is what Guid.Parse and the enum binder read back.
            b.OpenElement(seq, "option");
            b.AddAttribute(seq + 1, "value", valor);
            b.AddContent(seq + 2, texto);
            b.CloseElement();
        }

        private static void PintarEtiqueta(RenderTreeBuilder b, int seq, string? para, string texto)
        {
            b.OpenComponent<InputLabel>(seq);
            // The for parameter is skipped when null, as for the read-only total field.
            if (para != null)
                b.AddComponentParameter(seq + 1, "for", para);
            b.AddComponentParameter(seq + 2, "ChildContent", Contenido(texto));
            b.CloseComponent();
        }

        private static void PintarTexto(RenderTreeBuilder b, int seq, Typo typo, string clase, RenderFragment contenido)
        {
            b.OpenComponent<Texto>(seq);
            b.AddComponentParameter(seq + 1, "Typo", typo);
            b.AddComponentParameter(seq + 2, "Class", clase);
            b.AddComponentParameter(seq + 3, "ChildContent", contenido);
            b.CloseComponent();
        }

        private static void PintarIcono(RenderTreeBuilder b, int seq, string icono)
        {
            b.OpenComponent<Icono>(seq);
            b.AddComponentParameter(seq + 1, "Icon", icono);
            b.CloseComponent();
        }

        private static void PintarBoton(RenderTreeBuilder b, int seq, string clase, EventCallback<MouseEventArgs> alClic, RenderFragment contenido)
        {
            b.OpenComponent<Boton>(seq);
            b.AddComponentParameter(seq + 1, "Class", clase);
            b.AddComponentParameter(seq + 2, "ButtonType", ButtonType.Button);
            b.AddComponentParameter(seq + 3, "onclick", alClic);
            b.AddComponentParameter(seq + 4, "ChildContent", contenido);
            b.CloseComponent();
        }

        private static void PintarChip(RenderTreeBuilder b, int seq, string clase, string? icono, string texto)
        {
            b.OpenComponent<Chips>(seq);
            b.AddComponentParameter(seq + 1, "Class", clase);
            // The icon is optional; its sequence number is reserved either way so the text always
            // keeps seq+3.
            if (icono != null)
                b.AddComponentParameter(seq + 2, "Icon", icono);
            b.AddComponentParameter(seq + 3, "Text", texto);
            b.CloseComponent();
        }

        private static void PintarCargando(RenderTreeBuilder b, int seq)
        {
            // Wraps the circular progress bar with IsLoading fixed to true; callers decide when to
            // show it.
            AbrirDiv(b, seq, "p-3");
            b.OpenComponent<BarraProgresivaCircular>(seq + 2);
            b.AddComponentParameter(seq + 3, "IsLoading", true);
            b.CloseComponent();
            b.CloseElement();
        }

        private static void PintarSinDatos(RenderTreeBuilder b, int seq, string icono, string titulo, string detalle)
        {
            AbrirDiv(b, seq, "text-center py-5");
            PintarIcono(b, seq + 2, icono);
            PintarTexto(b, seq + 4, Typo.h5, "mb-2", Contenido(titulo));
            PintarTexto(b, seq + 8, Typo.body2, "text-500 mb-0", Contenido(detalle));
            b.CloseElement();
        }

        private static void PintarAcciones(RenderTreeBuilder b, int seq, RenderFragment opciones)
        {
            // Dropdown with an ellipsis icon as its trigger; the items come from the caller's
            // fragment.
            b.OpenComponent<Desplegable<string>>(seq);
            b.AddComponentParameter(seq + 1, "Class", "btn btn-link text-600 btn-sm btn-reveal p-0");
            b.AddComponentParameter(seq + 2, "ClassDropdown", "dropdown text-sans-serif");
            b.AddComponentParameter(seq + 3, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            b.AddComponentParameter(seq + 4, "InitialTip", (RenderFragment)(tip => PintarIcono(tip, 0, "fas fa-ellipsis-h fs--1")));
            b.AddComponentParameter(seq + 5, "ChildContent", opciones);
            b.CloseComponent();
        }

        private static void PintarAccion(RenderTreeBuilder b, int seq, EventCallback<MouseEventArgs> alClic, string texto)
        {
            b.OpenComponent<DesplegableLink>(seq);
            b.AddComponentParameter(seq + 1, "onclick", alClic);
            b.AddComponentParameter(seq + 2, "ChildContent", Contenido(texto));
            b.CloseComponent();
        }

        /// <summary>
        /// Text-only fragment; fragments number from 0 because they render as their own content.
        /// </summary>
        private static RenderFragment Contenido(string texto) => b => b.AddContent(0, texto);

        /// <summary>
        /// Icon followed by text; the icon takes numbers 0 and 1, so the text uses 2.
        /// </summary>
        private static RenderFragment ConIcono(string icono, string texto) => b =>
        {
            PintarIcono(b, 0, icono);
            b.AddContent(2, texto);
        };
    }
}
