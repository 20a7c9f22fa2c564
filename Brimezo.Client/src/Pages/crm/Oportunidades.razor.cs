/*
 * Renders an admin-only sales pipeline page entirely in C# through BuildRenderTree, with no Razor
 * markup. On start it fetches the pipeline list, then loads the user and client catalogs in
 * parallel. The summary figures and stage columns are recomputed from ListaOportunidades on every
 * render. Three modals (create/edit, stage change, linked quotes) are always present in the render
 * tree and are shown through boolean flags. Each save or stage change writes through IRepositorio
 * and then reloads the whole pipeline instead of patching the list in place. Small static helpers
 * wrap each child component in its own region, so callers can number their frames from zero.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Switch;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Crm;

namespace Brimezo.Client.Pages.crm
{
    [Authorize(Roles = "admin")]
    [Route("/oportunidades")]
    public class Oportunidades : ComponentBase
    {
        // ---------------- Servicios ----------------
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private NavigationManager navigationManager { get; set; } = default!;
        /// <summary>
        /// All server traffic goes through repositorio. Depending on the method, a failed call
        /// either shows the response body through mostrarMensajes or is silently ignored.
        /// </summary>
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = default!;
        [Inject] private IRepositorio repositorio { get; set; } = default!;

        // ---------------- Estado ----------------
        private bool MostrarCerradas;
        /// <summary>
        /// This list is the page's single source of truth. Abiertas, Ganadas, Perdidas, the summary
        /// figures and every column are filtered from it on each access, and CargarPipeline
        /// replaces it wholesale.
        /// </summary>
        private List<OportunidadPipelineDTO> ListaOportunidades = new();
        private List<UsuarioDTO> ListaUsuarios = new();
        private List<Cliente> ListaClientes = new();
        /// <summary>
        /// Starts true so the first render shows the progress spinner, not the empty-state card,
        /// until the pipeline request returns.
        /// </summary>
        private bool Cargando = true;
        /// <summary>
        /// Holds the combined user and client load so the modal openers can await it. It stays a
        /// completed task until OnInitializedAsync reaches the catalog step, so an await before
        /// then returns immediately.
        /// </summary>
        private Task CargaCatalogos = Task.CompletedTask;

        // -------- Modal crear/editar oportunidad --------
        private bool Guardando;
        /// <summary>
        /// Guardando, declared just above, is shared by the form and stage modals.
        /// EditandoExistente picks PUT versus POST in GuardarOportunidad and also the modal title.
        /// VerModalForm only toggles EsVisible on a modal that is always rendered.
        /// </summary>
        private bool VerModalForm;
        private bool EditandoExistente;
        /// <summary>
        /// A detached copy: AbrirModalEditar copies the DTO fields into a new Oportunidad. Typing
        /// in the form therefore never changes the card until the pipeline is reloaded after a
        /// successful save.
        /// </summary>
        private Oportunidad FormOportunidad = new();
        /// <summary>
        /// SeleccionarCliente and LimpiarCliente keep this in step with FormOportunidad.ClienteId,
        /// and GuardarOportunidad requires both to be set.
        /// </summary>
        private Cliente? ClienteSeleccionado;
        private UsuarioDTO? PropietarioSeleccionado;
        /// <summary>
        /// Search text for the client picker. It is cleared whenever a client is chosen or the
        /// modal is opened, so the suggestion list starts hidden.
        /// </summary>
        private string FiltroCliente = "";

        // -------- Modal de cambio de etapa --------
        private bool VerModalEtapa;
        /// <summary>
        /// The DTO whose stage is being changed. AbrirModalEtapa sets it before the modal becomes
        /// visible.
        /// </summary>
        private OportunidadPipelineDTO? OportunidadEtapa;
        /// <summary>
        /// Both start from the deal's current stage and stored loss reason. MotivoPerdida keeps its
        /// text even if the user switches away from Perdida, and CambiarEtapa sends it either way.
        /// </summary>
        private EtapaOportunidad EtapaSeleccionada;
        private string MotivoPerdida = "";

        // -------- Modal de cotizaciones ligadas --------
        private bool VerModalCotizaciones;
        /// <summary>
        /// True while the quotes request is in flight; during that time the modal body shows a
        /// loading text instead of the table.
        /// </summary>
        private bool CargandoCotizaciones;
        private List<OportunidadCotizacionDTO> CotizacionesLigadas = new();

        // ---------------- Ciclo de vida ----------------
        protected override async Task OnInitializedAsync()
        {
            // The pipeline is awaited first so the spinner clears and the cards appear before the
            // paged client load starts, which may take many requests.
            await CargarPipeline();
            // Usuarios y clientes van en paralelo.
            CargaCatalogos = Task.WhenAll(CargarUsuarios(), CargarClientes());
            // Initialization stays incomplete until both catalogs finish. A failed users request
            // just leaves ListaUsuarios empty, which hides the owner picker.
            await CargaCatalogos;
        }

        private async Task CargarPipeline()
        {
            // Set again on every reload, so after a save the page briefly swaps the pipeline for
            // the spinner.
            Cargando = true;

            var responseHttp = await repositorio.Get<List<OportunidadPipelineDTO>>("api/Oportunidad/pipeline");
            if (responseHttp.Error)
            {
                string mensaje = await responseHttp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
                ListaOportunidades = new();
            }
            else
            {
                // A null body with no error is treated as an empty pipeline, which renders the
                // empty-state card.
                ListaOportunidades = responseHttp.Response ?? new();
            }

            Cargando = false;
            // Needed because this method is awaited inside OnInitializedAsync before the catalogs
            // load. This re-render shows the pipeline without waiting for the rest of
            // initialization.
            StateHasChanged();
        }

        private async Task CargarUsuarios()
        {
            var responseHttp = await repositorio.Get<List<UsuarioDTO>>("api/Usuarios/Sinpaginacion");
            // Errors are ignored here: the list stays empty and the owner picker is simply not
            // rendered.
            if (!responseHttp.Error)
                ListaUsuarios = responseHttp.Response ?? new();
        }

        private async Task CargarClientes()
        {
            // Tope defensivo: hasta 5000 clientes en la lista del combo (50
            // páginas de 100).
            ListaClientes = new();
            // Pages start at 1. With 230 clients the loop reads 100, 100 and 30 rows, then stops
            // after the third page because 30 is less than 100. An error or a null body also ends
            // the loop, but the rows already gathered are kept.
            for (int pagina = 1; pagina <= 50; pagina++)
            {
                var responseHttp = await repositorio.Get<List<Cliente>>($"api/Cliente?pagina={pagina}");
                if (responseHttp.Error || responseHttp.Response == null)
                    break;

                ListaClientes.AddRange(responseHttp.Response);
                // A page shorter than 100 marks the end. When the total is an exact multiple of
                // 100, one extra request is made, and its result, whether short or failing, ends
                // the loop.
                if (responseHttp.Response.Count < 100)
                    break;
            }
        }

        // ---------------- Listas derivadas ----------------
        private bool EsAbierta(EtapaOportunidad etapa) =>
            etapa != EtapaOportunidad.Ganada && etapa != EtapaOportunidad.Perdida;

        /// <summary>
        /// Each access re-filters the whole list, and RenderResumen reads Abiertas several times
        /// per render.
        /// </summary>
        private List<OportunidadPipelineDTO> Abiertas =>
            ListaOportunidades.Where(x => EsAbierta(x.Etapa)).ToList();

        private List<OportunidadPipelineDTO> Ganadas =>
            ListaOportunidades.Where(x => x.Etapa == EtapaOportunidad.Ganada).ToList();

        private List<OportunidadPipelineDTO> Perdidas =>
            ListaOportunidades.Where(x => x.Etapa == EtapaOportunidad.Perdida).ToList();

        /// <summary>
        /// Weighted value of open deals only, with Probabilidad taken as a whole percentage. For
        /// example, 10,000 at 40 plus 5,000 at 50 gives 4,000 + 2,500 = 6,500.
        /// </summary>
        private decimal ValorPonderado =>
            Abiertas.Sum(x => x.ValorEstimado * x.Probabilidad / 100m);

        private string TasaDeCierre
        {
            get
            {
                int ganadas = Ganadas.Count;
                int cerradas = ganadas + Perdidas.Count;
                // Close rate is won over won-plus-lost, ignoring open deals. For example, 2 won
                // and 1 lost give 200 / 3 = 66.66…, which "0.#" formats as "66.7%" using the
                // current culture's decimal separator. With no closed deals the division is
                // skipped and "0%" is returned.
                return cerradas == 0 ? "0%" : ((decimal)ganadas * 100 / cerradas).ToString("0.#") + "%";
            }
        }

        /// <summary>
        /// RenderPipeline calls this once per visible column. The won and lost stages are only
        /// filtered when MostrarCerradas adds their columns.
        /// </summary>
        private List<OportunidadPipelineDTO> PorEtapa(EtapaOportunidad etapa) =>
            ListaOportunidades.Where(x => x.Etapa == etapa).ToList();

        // Columnas visibles del pipeline; Ganadas/Perdidas ocultas por defecto.
        private class ColumnaOportunidad
        {
            /// <summary>
            /// Stage, header label and CSS classes for one pipeline column. Instances are built
            /// fresh on each access to ColumnasVisibles.
            /// </summary>
            public EtapaOportunidad Etapa { get; set; }
            public string Nombre { get; set; } = "";
            public string ClaseCabecera { get; set; } = "";
        }

        private List<ColumnaOportunidad> ColumnasVisibles
        {
            get
            {
                // The open stages are always present, and the order of this list is the
                // left-to-right order of the columns on screen.
                var columnas = new List<ColumnaOportunidad>
                {
                    new() { Etapa = EtapaOportunidad.Prospeccion, Nombre = "Prospección", ClaseCabecera = "bg-soft-secondary text-secondary" },
                    new() { Etapa = EtapaOportunidad.Propuesta, Nombre = "Propuesta", ClaseCabecera = "bg-soft-primary text-primary" },
                    new() { Etapa = EtapaOportunidad.Negociacion, Nombre = "Negociación", ClaseCabecera = "bg-soft-warning text-warning" }
                };

                // The header switch sets MostrarCerradas, and only the columns change. The summary
                // cards count won and lost deals either way.
                if (MostrarCerradas)
                {
                    columnas.Add(new() { Etapa = EtapaOportunidad.Ganada, Nombre = "Ganadas", ClaseCabecera = "bg-soft-success text-success" });
                    columnas.Add(new() { Etapa = EtapaOportunidad.Perdida, Nombre = "Perdidas", ClaseCabecera = "bg-soft-danger text-danger" });
                }

                return columnas;
            }
        }

        // ---------------- Formato ----------------
        private static readonly CultureInfo CulturaMoneda = new("en-US");

        /// <summary>
        /// Always uses the en-US number format regardless of the browser culture, so 1234.5m
        /// renders as $1,234.50. T can be any IFormattable value, such as decimal.
        /// </summary>
        private static string Moneda<T>(T valor) where T : IFormattable =>
            valor.ToString("C", CulturaMoneda.NumberFormat);

        private string EtiquetaUsuario(UsuarioDTO usuario)
        {
            // Falls back from Nombre to Email to UserId. With both a name and an email the label
            // is "name (email)". With only an email, nombre equals Email, so the email appears
            // once without parentheses. With neither, the raw UserId is shown.
            string nombre = string.IsNullOrWhiteSpace(usuario.Nombre) ? usuario.Email : usuario.Nombre;
            if (string.IsNullOrWhiteSpace(nombre))
                return usuario.UserId;
            if (!string.IsNullOrWhiteSpace(usuario.Email) && nombre != usuario.Email)
                return nombre + " (" + usuario.Email + ")";
            return nombre;
        }

        // ---------------- Navegación ligada ----------------
        private void NuevaCotizacion(Guid oportunidadId) =>
            navigationManager.NavigateTo($"cotizar2/nueva?oportunidadId={oportunidadId}");

        /// <summary>
        /// These navigation helpers use relative routes and carry the client or order Guid in the
        /// path. NuevaCotizacion, just above, sends the deal id in the query string.
        /// </summary>
        private void VerCliente(Guid clienteId) =>
            navigationManager.NavigateTo($"cliente-panorama/{clienteId}");

        private void VerDetalleOrden(Guid ordenId) =>
            navigationManager.NavigateTo($"orden-detalles/{ordenId}");

        // ---------------- Modal crear/editar ----------------
        private IEnumerable<Cliente> ClientesFiltrados =>
            string.IsNullOrWhiteSpace(FiltroCliente)
                ? ListaClientes.Take(15)
                : ListaClientes.Where(x => (x.Nombre ?? "").Contains(FiltroCliente, StringComparison.OrdinalIgnoreCase)
                                        || (x.Rfc ?? "").Contains(FiltroCliente, StringComparison.OrdinalIgnoreCase)
                                        || (x.Email ?? "").Contains(FiltroCliente, StringComparison.OrdinalIgnoreCase))
                          .Take(15);

        private async Task AbrirModalNueva()
        {
            // Waits for the catalogs so the form opens with the client and user lists available. A
            // new deal starts at 50 percent in Prospeccion with no client or owner.
            await CargaCatalogos;
            EditandoExistente = false;
            FormOportunidad = new Oportunidad { Probabilidad = 50, Etapa = EtapaOportunidad.Prospeccion };
            ClienteSeleccionado = null;
            PropietarioSeleccionado = null;
            FiltroCliente = "";
            VerModalForm = true;
        }

        private async Task AbrirModalEditar(OportunidadPipelineDTO op)
        {
            await CargaCatalogos;
            EditandoExistente = true;
            // Copies the editable fields into a fresh entity so the form never mutates the card's
            // DTO. Etapa is carried over even though the form has no stage field.
            FormOportunidad = new Oportunidad
            {
                OportunidadId = op.OportunidadId,
                Nombre = op.Nombre,
                ClienteId = op.ClienteId,
                ValorEstimado = op.ValorEstimado,
                Probabilidad = op.Probabilidad,
                Etapa = op.Etapa,
                FechaCierreEstimada = op.FechaCierreEstimada,
                Notas = op.Notas,
                PropietarioUserId = op.PropietarioUserId
            };
            // Looks up the client and owner in the loaded catalogs. If the client is not in the
            // loaded pages, the lookup yields null: the search box appears and saving is blocked
            // until a client is picked. If the owner is not in the user list, the save keeps the
            // copied PropietarioUserId unless another owner is picked.
            ClienteSeleccionado = ListaClientes.FirstOrDefault(x => x.ClienteId == op.ClienteId);
            PropietarioSeleccionado = ListaUsuarios.FirstOrDefault(u => u.UserId == op.PropietarioUserId);
            FiltroCliente = "";
            VerModalForm = true;
        }

        private void CerrarModalForm() => VerModalForm = false;

        private void SeleccionarCliente(Cliente cliente)
        {
            // Sets both the display object and the id that is sent, then clears the filter, which
            // hides the suggestion list.
            ClienteSeleccionado = cliente;
            FormOportunidad.ClienteId = cliente.ClienteId;
            FiltroCliente = "";
        }

        private void LimpiarCliente()
        {
            ClienteSeleccionado = null;
            // Guid.Empty is the "no client" marker that GuardarOportunidad checks. Clearing it
            // swaps the summary box back to the search input.
            FormOportunidad.ClienteId = Guid.Empty;
        }

        private async Task GuardarOportunidad()
        {
            // Validation happens in the browser before any request. A blank name or a missing
            // client shows an error and leaves the modal open.
            if (string.IsNullOrWhiteSpace(FormOportunidad.Nombre))
            {
                await mostrarMensajes.MostrarMensajeError("El nombre de la oportunidad es requerido");
                return;
            }
            if (ClienteSeleccionado == null || FormOportunidad.ClienteId == Guid.Empty)
            {
                await mostrarMensajes.MostrarMensajeError("Debes seleccionar un cliente");
                return;
            }

            // The owner comes from the picker when one is selected or the copied owner is in the
            // list; otherwise the copied owner is kept.
            if (PropietarioSeleccionado != null || ListaUsuarios.Any(u => u.UserId == FormOportunidad.PropietarioUserId))
                FormOportunidad.PropietarioUserId = PropietarioSeleccionado?.UserId;

            // Guardando disables the Guardar button and changes its label. The finally block
            // resets it on every exit, including the early returns after a failed request.
            Guardando = true;
            try
            {
                if (EditandoExistente)
                {
                    // PUT for an existing deal and POST for a new one, both sending the whole
                    // entity to the same endpoint. On failure the server's body is shown, and the
                    // modal stays open with the user's input.
                    var responseHttp = await repositorio.Put("api/Oportunidad", FormOportunidad);
                    if (responseHttp.Error)
                    {
                        string mensaje = await responseHttp.GetBody();
                        await mostrarMensajes.MostrarMensajeError(mensaje);
                        return;
                    }
                    await mostrarMensajes.MostrarMensajeExitoso("Oportunidad actualizada");
                }
                else
                {
                    var responseHttp = await repositorio.Post("api/Oportunidad", FormOportunidad);
                    if (responseHttp.Error)
                    {
                        string mensaje = await responseHttp.GetBody();
                        await mostrarMensajes.MostrarMensajeError(mensaje);
                        return;
                    }
                    await mostrarMensajes.MostrarMensajeExitoso("Oportunidad creada");
                }

                // Runs only after success: the modal closes and the full pipeline is fetched
                // again, so cards, totals and close rate reflect the server's state.
                VerModalForm = false;
                await CargarPipeline();
            }
            finally
            {
                Guardando = false;
            }
        }

        // ---------------- Modal de cambio de etapa ----------------
        private void AbrirModalEtapa(OportunidadPipelineDTO op)
        {
            // Preselects the current stage, so pressing Aplicar without a change still sends a
            // request.
            OportunidadEtapa = op;
            EtapaSeleccionada = op.Etapa;
            MotivoPerdida = op.MotivoPerdida ?? "";
            VerModalEtapa = true;
        }

        private void CerrarModalEtapa() => VerModalEtapa = false;

        private async Task CambiarEtapa()
        {
            // A loss needs a non-blank reason. Other stages are accepted with whatever reason text
            // remains in the field.
            if (EtapaSeleccionada == EtapaOportunidad.Perdida && string.IsNullOrWhiteSpace(MotivoPerdida))
            {
                await mostrarMensajes.MostrarMensajeError("Debes indicar el motivo de la pérdida");
                return;
            }

            // The null-forgiving operator relies on AbrirModalEtapa having set OportunidadEtapa
            // before this modal could be shown.
            var dto = new CambiarEtapaOportunidadDTO
            {
                OportunidadId = OportunidadEtapa!.OportunidadId,
                Etapa = EtapaSeleccionada,
                MotivoPerdida = MotivoPerdida
            };

            // Shares Guardando with the form modal, and that flag disables Aplicar while the
            // request runs.
            Guardando = true;
            try
            {
                var responseHttp = await repositorio.Put("api/Oportunidad/etapa", dto);
                if (responseHttp.Error)
                {
                    string mensaje = await responseHttp.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensaje);
                    return;
                }
                await mostrarMensajes.MostrarMensajeExitoso("Etapa actualizada");
                VerModalEtapa = false;
                // The reload moves the card to its new column. A card moved to a won or lost stage
                // disappears from view unless MostrarCerradas is on.
                await CargarPipeline();
            }
            finally
            {
                Guardando = false;
            }
        }

        // ---------------- Modal de cotizaciones ligadas ----------------
        private async Task AbrirModalCotizaciones(OportunidadPipelineDTO op)
        {
            // The modal opens with an emptied list before the request, so it shows the loading
            // text instead of a previous deal's quotes.
            VerModalCotizaciones = true;
            CargandoCotizaciones = true;
            CotizacionesLigadas = new();

            // A failed request shows no error message; the modal just reports that the deal has no
            // linked quotes.
            var responseHttp = await repositorio.Get<List<OportunidadCotizacionDTO>>($"api/Oportunidad/{op.OportunidadId}/cotizaciones");
            if (!responseHttp.Error && responseHttp.Response != null)
                CotizacionesLigadas = responseHttp.Response;

            CargandoCotizaciones = false;
            StateHasChanged();
        }

        private void CerrarModalCotizaciones() => VerModalCotizaciones = false;

        // ---------------- Renderizado ----------------
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each part is wrapped in a region so the helper methods can number their frames from
            // zero without clashing with siblings. The three modals are always emitted and depend
            // on their EsVisible parameter, so they exist even while loading.
            builder.OpenRegion(0);
            RenderCabecera(builder);
            builder.CloseRegion();

            // Three mutually exclusive bodies: the spinner while loading, an empty-state card when
            // there are no deals, and otherwise the summary and columns. A distinct sequence
            // number per branch lets the diff replace one branch with another.
            if (Cargando)
            {
                builder.OpenComponent<BarraProgresivaCircular>(1);
                builder.AddComponentParameter(2, "IsLoading", Cargando);
                builder.CloseComponent();
            }
            else if (ListaOportunidades.Count == 0)
            {
                builder.OpenRegion(3);
                RenderSinOportunidades(builder);
                builder.CloseRegion();
            }
            else
            {
                builder.OpenRegion(4);
                RenderResumen(builder);
                builder.CloseRegion();

                builder.OpenRegion(5);
                RenderPipeline(builder);
                builder.CloseRegion();
            }

            builder.OpenRegion(6);
            RenderModalForm(builder);
            builder.CloseRegion();

            builder.OpenRegion(7);
            RenderModalEtapa(builder);
            builder.CloseRegion();

            builder.OpenRegion(8);
            RenderModalCotizaciones(builder);
            builder.CloseRegion();
        }

        private void RenderCabecera(RenderTreeBuilder b)
        {
            // Header card: the title on the left, then the closed-deals switch and the new-deal
            // button as auto-width columns.
            AgregarBloque<Card>(b, 0, "card mb-3", card =>
                AgregarBloque<CardCabecera>(card, 0, "card-header", cab =>
                {
                    cab.OpenElement(0, "div");
                    cab.AddAttribute(1, "class", "row");

                    cab.OpenElement(2, "div");
                    cab.AddAttribute(3, "class", "col");
                    AgregarTexto(cab, 4, Typo.h5, "mb-0", t => t.AddContent(0, "Oportunidades — Pipeline de ventas"));
                    AgregarTexto(cab, 5, Typo.body2, "fs--1 text-500 mb-0", t => t.AddContent(0, "Da seguimiento a tus negocios en juego por etapa"));
                    cab.CloseElement();

                    cab.OpenElement(6, "div");
                    cab.AddAttribute(7, "class", "col-auto d-flex align-items-center");
                    cab.OpenComponent<Switch<bool>>(8);
                    cab.AddComponentParameter(9, "Label", "Mostrar cerradas");
                    cab.AddComponentParameter(10, "Id", "switchCerradas");
                    cab.AddComponentParameter(11, "Name", "switchCerradas");
                    cab.AddComponentParameter(12, "Value", MostrarCerradas);
                    // The callback writes MostrarCerradas directly. Because the EventCallback
                    // targets this component, it then re-renders and ColumnasVisibles picks up the
                    // change.
                    cab.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => MostrarCerradas = valor));
                    cab.CloseComponent();
                    cab.CloseElement();

                    cab.OpenElement(14, "div");
                    cab.AddAttribute(15, "class", "col-auto d-flex align-items-center");
                    // The Bootstrap d-none d-sm-inline-block classes hide the button text below
                    // the sm breakpoint, leaving only the icon on narrow screens.
                    AgregarBoton(cab, 16, "btn btn-primary btn-sm", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirModalNueva), boton =>
                    {
                        boton.OpenComponent<Icono>(0);
                        boton.AddComponentParameter(1, "Icon", "fas fa-plus");
                        boton.AddComponentParameter(2, "data-fa-transform", "shrink-3 down-2");
                        boton.CloseComponent();
                        AgregarTexto(boton, 3, Typo.normal, "d-none d-sm-inline-block ml-1", t => t.AddContent(0, "Nueva Oportunidad"));
                    });
                    cab.CloseElement();

                    cab.CloseElement();
                }));
        }

        private void RenderSinOportunidades(RenderTreeBuilder b)
        {
            // Shown only when the loaded list is empty. Its button opens the same create modal as
            // the header button.
            AgregarBloque<Card>(b, 0, "card mb-3", card =>
                AgregarBloque<CardContenido>(card, 0, "card-body text-center py-5", cuerpo =>
                {
                    AgregarIcono(cuerpo, 0, "fas fa-bullseye fs-4 text-300 mb-3");
                    AgregarTexto(cuerpo, 1, Typo.h5, "mb-2", t => t.AddContent(0, "Aún no hay oportunidades"));
                    AgregarTexto(cuerpo, 2, Typo.body2, "text-500 mb-3", t => t.AddContent(0, "Crea tu primera oportunidad para comenzar a darle seguimiento en el pipeline de ventas."));
                    AgregarBoton(cuerpo, 3, "btn btn-primary btn-sm", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirModalNueva), boton =>
                    {
                        AgregarIcono(boton, 0, "fas fa-plus mr-1");
                        boton.AddContent(1, "Nueva Oportunidad");
                    });
                }));
        }

        private void RenderResumen(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "row mb-3");
            // Four indicator cards: the open count with its total value, the weighted value, the
            // won count with its total value, and the close rate.
            AgregarIndicador(b, 2, "Abiertas", Abiertas.Count.ToString(), Moneda(Abiertas.Sum(x => x.ValorEstimado)), "fs--1 text-primary mb-0");
            AgregarIndicador(b, 3, "Ponderado", Moneda(ValorPonderado), "Valor × probabilidad", "fs--1 text-500 mb-0");
            AgregarIndicador(b, 4, "Ganadas", Ganadas.Count.ToString(), Moneda(Ganadas.Sum(x => x.ValorEstimado)), "fs--1 text-success mb-0");
            AgregarIndicador(b, 5, "Tasa de cierre", TasaDeCierre, "Ganadas vs cerradas", "fs--1 text-500 mb-0");
            b.CloseElement();

            // The notice appears once the list holds 300 or more deals. Every figure above is
            // computed only from the deals that were loaded.
            if (ListaOportunidades.Count >= 300)
                AgregarTexto(b, 6, Typo.body2, "fs--1 text-500 mb-2", t => t.AddContent(0, "Mostrando las 300 oportunidades más recientes; el resumen se calcula solo sobre ellas."));
        }

        private void RenderPipeline(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "pipeline-strip");

            // One card per visible column. PorEtapa filters the full list again for each column,
            // and the header badge shows that filtered count.
            foreach (var columna in ColumnasVisibles)
            {
                var tarjetas = PorEtapa(columna.Etapa);

                b.OpenElement(2, "div");
                b.AddAttribute(3, "class", "pipeline-col");
                AgregarBloque<Card>(b, 4, "card", card =>
                {
                    AgregarBloque<CardCabecera>(card, 0, "card-header py-2 " + columna.ClaseCabecera, cab =>
                        AgregarTexto(cab, 0, Typo.h6, "mb-0", t =>
                        {
                            t.AddContent(0, columna.Nombre);
                            t.AddContent(1, " ");
                            t.OpenElement(2, "span");
                            t.AddAttribute(3, "class", "badge badge-pill badge-light ml-1");
                            t.AddContent(4, tarjetas.Count);
                            t.CloseElement();
                        }));

                    AgregarBloque<CardContenido>(card, 1, "card-body p-2", cuerpo =>
                    {
                        if (tarjetas.Count == 0)
                        {
                            AgregarTexto(cuerpo, 0, Typo.body2, "fs--1 text-500 text-center mb-0 py-2", t => t.AddContent(0, "Sin oportunidades"));
                            return;
                        }

                        // Every card is emitted with the same sequence number 1. RenderTarjeta
                        // opens a region for each card, so cards are matched by their position
                        // when the list changes.
                        foreach (var op in tarjetas)
                            RenderTarjeta(cuerpo, 1, op);
                    });
                });
                b.CloseElement();
            }

            b.CloseElement();
        }

        private void RenderTarjeta(RenderTreeBuilder b, int seq, OportunidadPipelineDTO op)
        {
            // The region lets the card body use fixed sequence numbers from 0 to 20 wherever the
            // card sits in the column.
            b.OpenRegion(seq);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "border rounded p-2 mb-2");

            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "d-flex justify-content-between align-items-start");
            AgregarTexto(b, 4, Typo.strong, "fs--1", t => t.AddContent(0, op.Nombre));
            b.OpenComponent<Desplegable<string>>(5);
            b.AddComponentParameter(6, "Class", "btn btn-link text-600 btn-sm btn-reveal p-0");
            b.AddComponentParameter(7, "ClassDropdown", "dropdown text-sans-serif");
            b.AddComponentParameter(8, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            b.AddAttribute(9, "InitialTip", (RenderFragment)(tip => AgregarIcono(tip, 0, "fas fa-ellipsis-h fs--1")));
            b.AddAttribute(10, "ChildContent", (RenderFragment)(menu =>
            {
                // Only open deals can be edited. Won or lost deals still offer stage change,
                // quoting and the navigation options.
                if (EsAbierta(op.Etapa))
                    AgregarOpcionMenu(menu, 0, "Editar", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalEditar(op)));
                AgregarOpcionMenu(menu, 1, "Cambiar etapa", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalEtapa(op)));
                AgregarOpcionMenu(menu, 2, "Nueva cotización", EventCallback.Factory.Create<MouseEventArgs>(this, () => NuevaCotizacion(op.OportunidadId)));
                AgregarOpcionMenu(menu, 3, "Ver cotizaciones", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalCotizaciones(op)));
                AgregarOpcionMenu(menu, 4, "Ver cliente", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerCliente(op.ClienteId)));
            }));
            b.CloseComponent();
            b.CloseElement();

            AgregarTexto(b, 11, Typo.body2, "fs--1 mb-1", t => t.AddContent(0, op.ClienteNombre));

            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "d-flex align-items-center mb-1");
            AgregarTexto(b, 14, Typo.strong, "fs--1 mr-2", t => t.AddContent(0, Moneda(op.ValorEstimado)));
            AgregarChip(b, 15, "badge badge-pill badge-soft-info fs--2", "fas fa-percentage ml-1", $"{op.Probabilidad}%");
            b.CloseElement();

            if (!string.IsNullOrWhiteSpace(op.PropietarioNombre))
            {
                AgregarTexto(b, 16, Typo.body2, "fs--2 text-500 mb-1", t =>
                {
                    AgregarIcono(t, 0, "fas fa-user fs--2 mr-1");
                    t.AddContent(1, op.PropietarioNombre);
                });
            }

            if (op.FechaCierreEstimada.HasValue)
            {
                var fecha = op.FechaCierreEstimada.Value;
                // An open deal whose estimated close date is before today gets a red overdue chip.
                // Closed deals, and dates from today onward, show the plain calendar line. The
                // comparison uses the date only, so a close date of today is not overdue.
                if (EsAbierta(op.Etapa) && fecha.Date < DateTime.Today)
                {
                    AgregarChip(b, 17, "badge badge-pill badge-soft-danger fs--2", "fas fa-exclamation-circle ml-1", $"Cierre {fecha:dd-MMM-yyyy}");
                }
                else
                {
                    AgregarTexto(b, 18, Typo.body2, "fs--2 text-500 mb-1", t =>
                    {
                        AgregarIcono(t, 0, "fas fa-calendar fs--2 mr-1");
                        t.AddContent(1, "Cierre ");
                        t.AddContent(2, fecha.ToString("dd-MMM-yyyy"));
                    });
                }
            }

            // The loss reason is shown only on lost deals, and only when it is not blank.
            if (op.Etapa == EtapaOportunidad.Perdida && !string.IsNullOrWhiteSpace(op.MotivoPerdida))
            {
                AgregarTexto(b, 19, Typo.body2, "fs--2 text-danger mb-1", t =>
                {
                    t.AddContent(0, "Motivo: ");
                    t.AddContent(1, op.MotivoPerdida);
                });
            }

            // Every card ends with its quote count and quoted amount, both taken as supplied in
            // the pipeline DTO.
            AgregarTexto(b, 20, Typo.body2, "fs--2 text-500 mb-0", t =>
            {
                t.AddContent(0, op.CantidadCotizaciones);
                t.AddContent(1, " cotizaciones · ");
                t.AddContent(2, Moneda(op.MontoCotizado));
            });

            b.CloseElement();
            b.CloseRegion();
        }

        private void RenderModalForm(RenderTreeBuilder b)
        {
            // The form modal is built on every render, whether it is visible or not. The ModalPie
            // fragment below supplies the Cerrar and Guardar buttons.
            b.OpenComponent<ModalContent>(0);
            b.AddComponentParameter(1, "EsVisible", VerModalForm);
            b.AddComponentParameter(2, "Titulo", EditandoExistente ? "Editar oportunidad" : "Nueva oportunidad");
            b.AddComponentParameter(3, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            b.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalForm));
            b.AddAttribute(5, "ChildContent", (RenderFragment)(cuerpo =>
            {
                // Nombre
                cuerpo.OpenElement(0, "div");
                cuerpo.AddAttribute(1, "class", "form-group");
                AgregarEtiqueta(cuerpo, 2, "Nombre *");
                cuerpo.OpenComponent<CampoTexto<string>>(3);
                cuerpo.AddComponentParameter(4, "Placeholder", "Ej. CCTV planta Apodaca");
                cuerpo.AddComponentParameter(5, "Value", FormOportunidad.Nombre);
                cuerpo.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => FormOportunidad.Nombre = valor));
                cuerpo.CloseComponent();
                cuerpo.CloseElement();

                // Cliente
                cuerpo.OpenElement(7, "div");
                cuerpo.AddAttribute(8, "class", "form-group");
                AgregarEtiqueta(cuerpo, 9, "Cliente *");
                // The client field has two states. Once a client is chosen it shows a summary box
                // with a Cambiar button, and otherwise a search input. Cambiar calls
                // LimpiarCliente, which returns the field to the search state.
                if (ClienteSeleccionado != null)
                {
                    cuerpo.OpenElement(10, "div");
                    cuerpo.AddAttribute(11, "class", "border rounded p-2 mb-2 bg-light d-flex justify-content-between align-items-center");
                    cuerpo.OpenElement(12, "div");
                    cuerpo.OpenElement(13, "b");
                    cuerpo.AddContent(14, ClienteSeleccionado.Nombre);
                    cuerpo.CloseElement();
                    cuerpo.OpenElement(15, "span");
                    cuerpo.AddAttribute(16, "class", "text-500 fs--1 ml-2");
                    cuerpo.AddContent(17, ClienteSeleccionado.Rfc);
                    cuerpo.CloseElement();
                    cuerpo.CloseElement();
                    AgregarBoton(cuerpo, 18, "btn btn-falcon-default btn-sm py-0 px-2", EventCallback.Factory.Create<MouseEventArgs>(this, LimpiarCliente), c => c.AddContent(0, "Cambiar"));
                    cuerpo.CloseElement();
                }
                else
                {
                    cuerpo.OpenComponent<CampoTexto<string>>(19);
                    cuerpo.AddComponentParameter(20, "Inmediato", true);
                    cuerpo.AddComponentParameter(21, "Placeholder", "Buscar por nombre, RFC o email...");
                    cuerpo.AddComponentParameter(22, "Value", FiltroCliente);
                    cuerpo.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => FiltroCliente = valor));
                    cuerpo.CloseComponent();

                    // Suggestions appear only for non-blank filter text, so the list never shows
                    // ClientesFiltrados' fallback of the first 15 clients for an empty filter.
                    if (!string.IsNullOrWhiteSpace(FiltroCliente))
                    {
                        cuerpo.OpenElement(24, "div");
                        cuerpo.AddAttribute(25, "class", "border rounded mt-1");
                        cuerpo.AddAttribute(26, "style", "max-height:180px;overflow-y:auto");
                        // ClientesFiltrados matches the text case-insensitively against Nombre,
                        // Rfc or Email, treating null fields as empty, and returns at most 15
                        // clients. Typing part of an Rfc lists up to 15 clients whose Rfc contains
                        // it.
                        foreach (var cliente in ClientesFiltrados)
                        {
                            cuerpo.OpenElement(27, "div");
                            cuerpo.AddAttribute(28, "class", "p-2 border-bottom");
                            cuerpo.AddAttribute(29, "style", "cursor:pointer");
                            // Each row's lambda captures its own cliente. Clicking a row selects
                            // that client, and SeleccionarCliente's filter reset then closes the
                            // list.
                            cuerpo.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SeleccionarCliente(cliente)));
                            cuerpo.OpenElement(31, "b");
                            cuerpo.AddContent(32, cliente.Nombre);
                            cuerpo.CloseElement();
                            cuerpo.OpenElement(33, "span");
                            cuerpo.AddAttribute(34, "class", "text-500 fs--1 ml-2");
                            cuerpo.AddContent(35, cliente.Rfc);
                            cuerpo.AddContent(36, " ");
                            // The email is prefixed with a middle dot only when present, so rows
                            // without an email end with just the Rfc.
                            cuerpo.AddContent(37, string.IsNullOrWhiteSpace(cliente.Email) ? "" : "· " + cliente.Email);
                            cuerpo.CloseElement();
                            cuerpo.CloseElement();
                        }
                        cuerpo.CloseElement();
                    }
                }
                cuerpo.CloseElement();

                // Valor y probabilidad
                cuerpo.OpenElement(38, "div");
                cuerpo.AddAttribute(39, "class", "form-row");

                cuerpo.OpenElement(40, "div");
                cuerpo.AddAttribute(41, "class", "col-sm-6");
                cuerpo.OpenElement(42, "div");
                cuerpo.AddAttribute(43, "class", "form-group");
                AgregarEtiqueta(cuerpo, 44, "Valor estimado");
                cuerpo.OpenComponent<CampoNumero<decimal>>(45);
                cuerpo.AddComponentParameter(46, "Value", FormOportunidad.ValorEstimado);
                cuerpo.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => FormOportunidad.ValorEstimado = valor));
                cuerpo.CloseComponent();
                cuerpo.CloseElement();
                cuerpo.CloseElement();

                cuerpo.OpenElement(48, "div");
                cuerpo.AddAttribute(49, "class", "col-sm-6");
                cuerpo.OpenElement(50, "div");
                cuerpo.AddAttribute(51, "class", "form-group");
                AgregarEtiqueta(cuerpo, 52, "Probabilidad (0-100)");
                // Min and Max are passed to the number input as 0 and 100, matching the
                // whole-percentage reading used by ValorPonderado.
                cuerpo.OpenComponent<CampoNumero<int>>(53);
                cuerpo.AddComponentParameter(54, "Min", 0);
                cuerpo.AddComponentParameter(55, "Max", 100);
                cuerpo.AddComponentParameter(56, "Value", FormOportunidad.Probabilidad);
                cuerpo.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<int>(this, valor => FormOportunidad.Probabilidad = valor));
                cuerpo.CloseComponent();
                cuerpo.CloseElement();
                cuerpo.CloseElement();

                cuerpo.CloseElement();

                // Fecha de cierre y propietario
                cuerpo.OpenElement(58, "div");
                cuerpo.AddAttribute(59, "class", "form-row");

                cuerpo.OpenElement(60, "div");
                cuerpo.AddAttribute(61, "class", "col-sm-6");
                cuerpo.OpenElement(62, "div");
                cuerpo.AddAttribute(63, "class", "form-group");
                AgregarEtiqueta(cuerpo, 64, "Fecha de cierre estimada");
                cuerpo.OpenComponent<InputFecha<DateTime?>>(65);
                cuerpo.AddComponentParameter(66, "Value", FormOportunidad.FechaCierreEstimada);
                cuerpo.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, valor => FormOportunidad.FechaCierreEstimada = valor));
                cuerpo.CloseComponent();
                cuerpo.CloseElement();
                cuerpo.CloseElement();

                cuerpo.OpenElement(68, "div");
                cuerpo.AddAttribute(69, "class", "col-sm-6");
                cuerpo.OpenElement(70, "div");
                cuerpo.AddAttribute(71, "class", "form-group");
                AgregarEtiqueta(cuerpo, 72, "Propietario");
                // The owner picker is rendered only after users have loaded. With an empty list
                // the Propietario label stands alone, and the save keeps the copied owner, which
                // is null for a new deal.
                if (ListaUsuarios.Count > 0)
                {
                    cuerpo.OpenComponent<Select2<UsuarioDTO>>(73);
                    cuerpo.AddComponentParameter(74, "Placeholder", "Seleccionar usuario");
                    cuerpo.AddComponentParameter(75, "Id", "sel-propietario-oportunidad");
                    cuerpo.AddComponentParameter(76, "Data", ListaUsuarios);
                    // Labels come from EtiquetaUsuario, and the selection is the UsuarioDTO object
                    // itself. An owner appears preselected only if AbrirModalEditar found it in
                    // ListaUsuarios.
                    cuerpo.AddComponentParameter(77, "TextExpression", new Func<UsuarioDTO, string>(item => EtiquetaUsuario(item)));
                    cuerpo.AddComponentParameter(78, "ValueExpression", (Expression<Func<UsuarioDTO?>>)(() => PropietarioSeleccionado));
                    cuerpo.AddComponentParameter(79, "Value", PropietarioSeleccionado);
                    cuerpo.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<UsuarioDTO>(this, u => PropietarioSeleccionado = u));
                    cuerpo.CloseComponent();
                }
                cuerpo.CloseElement();
                cuerpo.CloseElement();

                cuerpo.CloseElement();

                // Notas
                cuerpo.OpenElement(81, "div");
                cuerpo.AddAttribute(82, "class", "form-group");
                AgregarEtiqueta(cuerpo, 83, "Notas");
                cuerpo.OpenComponent<CampoTexto<string>>(84);
                cuerpo.AddComponentParameter(85, "Rows", 3);
                cuerpo.AddComponentParameter(86, "Value", FormOportunidad.Notas);
                cuerpo.AddComponentParameter(87, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => FormOportunidad.Notas = valor));
                cuerpo.CloseComponent();
                cuerpo.CloseElement();
            }));
            b.AddAttribute(6, "ModalPie", (RenderFragment)(pie =>
            {
                AgregarBoton(pie, 0, "btn btn-sm btn-secondary", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarModalForm), c => c.AddContent(0, "Cerrar"));
                // The last argument passes Guardando as Disabled, which blocks a second submission
                // while a save is in flight.
                AgregarBoton(pie, 1, "btn btn-sm btn-primary", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarOportunidad), c =>
                {
                    AgregarIcono(c, 0, "fas fa-check mr-1");
                    c.AddContent(1, Guardando ? "Guardando..." : "Guardar");
                }, Guardando);
            }));
            b.CloseComponent();
        }

        private void RenderModalEtapa(RenderTreeBuilder b)
        {
            b.OpenComponent<ModalContent>(0);
            b.AddComponentParameter(1, "EsVisible", VerModalEtapa);
            b.AddComponentParameter(2, "Titulo", "Cambiar etapa");
            b.AddComponentParameter(3, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            b.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalEtapa));
            b.AddAttribute(5, "ChildContent", (RenderFragment)(cuerpo =>
            {
                // The deal's name and client are shown only when a target is set, and
                // AbrirModalEtapa always sets one before showing the modal.
                if (OportunidadEtapa != null)
                {
                    var oportunidad = OportunidadEtapa;
                    AgregarTexto(cuerpo, 0, Typo.body2, "mb-2", t =>
                    {
                        t.OpenElement(0, "b");
                        t.AddContent(1, oportunidad.Nombre);
                        t.CloseElement();
                        t.AddContent(2, " — ");
                        t.AddContent(3, oportunidad.ClienteNombre);
                    });
                }

                cuerpo.OpenElement(1, "div");
                cuerpo.AddAttribute(2, "class", "form-group");
                AgregarEtiqueta(cuerpo, 3, "Etapa");
                cuerpo.OpenElement(4, "select");
                cuerpo.AddAttribute(5, "class", "form-control form-control-sm");
                // A hand-written equivalent of @bind on a select. BindConverter formats the
                // current value, CreateBinder parses the change event back to EtapaOportunidad,
                // and SetUpdatesAttributeName tells the renderer that this event updates value.
                cuerpo.AddAttribute(6, "value", BindConverter.FormatValue(EtapaSeleccionada));
                cuerpo.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder<EtapaOportunidad>(this, valor => EtapaSeleccionada = valor, EtapaSeleccionada));
                cuerpo.SetUpdatesAttributeName("value");
                // Options are emitted in pipeline order, each carrying its enum value as the value
                // attribute so the binder can parse the selection back.
                AgregarOpcionEtapa(cuerpo, 8, EtapaOportunidad.Prospeccion, "Prospección");
                AgregarOpcionEtapa(cuerpo, 9, EtapaOportunidad.Propuesta, "Propuesta");
                AgregarOpcionEtapa(cuerpo, 10, EtapaOportunidad.Negociacion, "Negociación");
                AgregarOpcionEtapa(cuerpo, 11, EtapaOportunidad.Ganada, "Ganada");
                AgregarOpcionEtapa(cuerpo, 12, EtapaOportunidad.Perdida, "Perdida");
                cuerpo.CloseElement();
                cuerpo.CloseElement();

                // The reason field appears as soon as Perdida is chosen, because the select's
                // change event re-renders this component. The field binds on change, so its text
                // is stored when the textarea loses focus.
                if (EtapaSeleccionada == EtapaOportunidad.Perdida)
                {
                    cuerpo.OpenElement(13, "div");
                    cuerpo.AddAttribute(14, "class", "form-group");
                    AgregarEtiqueta(cuerpo, 15, "Motivo de la pérdida *");
                    cuerpo.OpenElement(16, "textarea");
                    cuerpo.AddAttribute(17, "class", "form-control");
                    cuerpo.AddAttribute(18, "rows", "3");
                    cuerpo.AddAttribute(19, "placeholder", "Ingresa el motivo de la pérdida...");
                    cuerpo.AddAttribute(20, "value", BindConverter.FormatValue(MotivoPerdida));
                    cuerpo.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, valor => MotivoPerdida = valor, MotivoPerdida));
                    cuerpo.SetUpdatesAttributeName("value");
                    cuerpo.CloseElement();
                    cuerpo.CloseElement();
                }
            }));
            b.AddAttribute(6, "ModalPie", (RenderFragment)(pie =>
            {
                AgregarBoton(pie, 0, "btn btn-sm btn-secondary", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarModalEtapa), c => c.AddContent(0, "Cerrar"));
                AgregarBoton(pie, 1, "btn btn-sm btn-primary", EventCallback.Factory.Create<MouseEventArgs>(this, CambiarEtapa), c =>
                {
                    AgregarIcono(c, 0, "fas fa-arrow-right mr-1");
                    c.AddContent(1, "Aplicar");
                }, Guardando);
            }));
            b.CloseComponent();
        }

        private void RenderModalCotizaciones(RenderTreeBuilder b)
        {
            b.OpenComponent<ModalContent>(0);
            b.AddComponentParameter(1, "EsVisible", VerModalCotizaciones);
            b.AddComponentParameter(2, "Titulo", "Cotizaciones de la oportunidad");
            // This modal uses the Cancelar button set and has no footer fragment, unlike the other
            // two modals.
            b.AddComponentParameter(3, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
            b.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalCotizaciones));
            b.AddAttribute(5, "ChildContent", (RenderFragment)(cuerpo =>
            {
                // The early returns give three states: loading text, an empty message, or the
                // quotes table.
                if (CargandoCotizaciones)
                {
                    cuerpo.AddContent(0, "Cargando...");
                    return;
                }

                if (CotizacionesLigadas.Count == 0)
                {
                    AgregarTexto(cuerpo, 1, Typo.body2, "text-500 mb-0", t => t.AddContent(0, "Esta oportunidad aún no tiene cotizaciones ligadas."));
                    return;
                }

                cuerpo.OpenElement(2, "div");
                cuerpo.AddAttribute(3, "class", "table-responsive");
                cuerpo.OpenElement(4, "table");
                cuerpo.AddAttribute(5, "class", "table table-sm table-hover");
                // Static table header written as raw markup: Folio, Fecha, Total, Estado and an
                // action column.
                cuerpo.AddMarkupContent(6, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Folio</th><th scope=\"col\">Fecha</th><th scope=\"col\">Total</th><th scope=\"col\">Estado</th><th></th></tr></thead>");
                cuerpo.OpenElement(7, "tbody");
                foreach (var cot in CotizacionesLigadas)
                {
                    cuerpo.OpenElement(8, "tr");

                    cuerpo.OpenElement(9, "td");
                    // An accepted quote shows its order folio with an arrow, and any other quote
                    // shows its own folio. A missing FechaCotizacion renders as a dash.
                    cuerpo.AddContent(10, cot.Aceptada ? $"#{cot.FolioOrden} → Orden" : $"#{cot.FolioCotizacion}");
                    cuerpo.CloseElement();

                    cuerpo.OpenElement(11, "td");
                    cuerpo.AddContent(12, cot.FechaCotizacion?.ToString("dd-MMM-yyyy") ?? "—");
                    cuerpo.CloseElement();

                    cuerpo.OpenElement(13, "td");
                    cuerpo.AddContent(14, Moneda(cot.Total));
                    cuerpo.CloseElement();

                    cuerpo.OpenElement(15, "td");
                    // Status precedence: Cancelada takes priority over Aceptada, which takes
                    // priority over Borrador; anything else is shown as Vigente.
                    if (cot.Cancelada)
                        cuerpo.AddMarkupContent(16, "<span class=\"badge badge-soft-danger\">Cancelada</span>");
                    else if (cot.Aceptada)
                        cuerpo.AddMarkupContent(17, "<span class=\"badge badge-soft-success\">Aceptada</span>");
                    else if (cot.EsBorrador)
                        cuerpo.AddMarkupContent(18, "<span class=\"badge badge-soft-secondary\">Borrador</span>");
                    else
                        cuerpo.AddMarkupContent(19, "<span class=\"badge badge-soft-primary\">Vigente</span>");
                    cuerpo.CloseElement();

                    cuerpo.OpenElement(20, "td");
                    cuerpo.AddAttribute(21, "class", "text-right");
                    // Ver always navigates to the order detail page by OrdenId, for every row
                    // whatever its status.
                    AgregarBoton(cuerpo, 22, "btn btn-falcon-default btn-sm py-0 px-2", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalleOrden(cot.OrdenId)), c => c.AddContent(0, "Ver"));
                    cuerpo.CloseElement();

                    cuerpo.CloseElement();
                }
                cuerpo.CloseElement();
                cuerpo.CloseElement();
                cuerpo.CloseElement();
            }));
            b.CloseComponent();
        }

        // ---------------- Piezas de renderizado ----------------
        private static void AgregarBloque<TComponente>(RenderTreeBuilder b, int seq, string clase, RenderFragment contenido)
            where TComponente : IComponent
        {
            // Wraps any component that takes Class and ChildContent. The region resets the
            // numbering, so the fragment's own frames start at 0.
            b.OpenRegion(seq);
            b.OpenComponent<TComponente>(0);
            b.AddComponentParameter(1, "Class", clase);
            b.AddAttribute(2, "ChildContent", contenido);
            b.CloseComponent();
            b.CloseRegion();
        }

        private static void AgregarTexto(RenderTreeBuilder b, int seq, Typo typo, string clase, RenderFragment contenido)
        {
            b.OpenRegion(seq);
            // Same region pattern for the Texto component, passing the Typo variant and the class.
            b.OpenComponent<Texto>(0);
            b.AddComponentParameter(1, "Typo", typo);
            b.AddComponentParameter(2, "Class", clase);
            b.AddAttribute(3, "ChildContent", contenido);
            b.CloseComponent();
            b.CloseRegion();
        }

        private static void AgregarIcono(RenderTreeBuilder b, int seq, string icono)
        {
            // Unlike the other helpers, this one opens no region and uses seq and seq + 1 directly
            // in the caller's numbering.
            b.OpenComponent<Icono>(seq);
            b.AddComponentParameter(seq + 1, "Icon", icono);
            b.CloseComponent();
        }

        private static void AgregarChip(RenderTreeBuilder b, int seq, string clase, string icono, string texto)
        {
            b.OpenRegion(seq);
            b.OpenComponent<Chips>(0);
            b.AddComponentParameter(1, "Class", clase);
            b.AddComponentParameter(2, "Icon", icono);
            b.AddComponentParameter(3, "Text", texto);
            b.CloseComponent();
            b.CloseRegion();
        }

        private static void AgregarBoton(RenderTreeBuilder b, int seq, string clase, EventCallback<MouseEventArgs> onclick, RenderFragment contenido, bool? deshabilitado = null)
        {
            b.OpenRegion(seq);
            b.OpenComponent<Boton>(0);
            b.AddComponentParameter(1, "Class", clase);
            b.AddComponentParameter(2, "ButtonType", ButtonType.Button);
            // Disabled is passed only when a value is given, so buttons called without it keep
            // Boton's default. ButtonType.Button is always set.
            if (deshabilitado.HasValue)
                b.AddComponentParameter(3, "Disabled", deshabilitado.Value);
            b.AddComponentParameter(4, "onclick", onclick);
            b.AddAttribute(5, "ChildContent", contenido);
            b.CloseComponent();
            b.CloseRegion();
        }

        private static void AgregarEtiqueta(RenderTreeBuilder b, int seq, string texto)
        {
            b.OpenRegion(seq);
            b.OpenComponent<InputLabel>(0);
            b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(0, texto)));
            b.CloseComponent();
            b.CloseRegion();
        }

        private static void AgregarOpcionMenu(RenderTreeBuilder b, int seq, string texto, EventCallback<MouseEventArgs> onclick)
        {
            b.OpenRegion(seq);
            b.OpenComponent<DesplegableLink>(0);
            b.AddComponentParameter(1, "onclick", onclick);
            b.AddAttribute(2, "ChildContent", (RenderFragment)(t => t.AddContent(0, texto)));
            b.CloseComponent();
            b.CloseRegion();
        }

        private static void AgregarOpcionEtapa(RenderTreeBuilder b, int seq, EtapaOportunidad etapa, string texto)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "option");
            // The enum is added as an object, so it is written out as the member's text. That is
            // the same form BindConverter.FormatValue gives the select's value, so the selected
            // option matches.
            b.AddAttribute(1, "value", (object)etapa);
            b.AddContent(2, texto);
            b.CloseElement();
            b.CloseRegion();
        }

        private static void AgregarIndicador(RenderTreeBuilder b, int seq, string titulo, string valor, string detalle, string claseDetalle)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "div");
            // Each indicator is a responsive Bootstrap column: two per row on small screens, and
            // equal widths from md upward.
            b.AddAttribute(1, "class", "col-6 col-md mb-2 mb-md-0");
            AgregarBloque<Card>(b, 2, "card h-100", card =>
                AgregarBloque<CardContenido>(card, 0, "card-body py-3", cuerpo =>
                {
                    AgregarTexto(cuerpo, 0, Typo.body2, "fs--1 text-600 mb-1", t => t.AddContent(0, titulo));
                    AgregarTexto(cuerpo, 1, Typo.h5, "mb-0", t => t.AddContent(0, valor));
                    AgregarTexto(cuerpo, 2, Typo.body2, claseDetalle, t => t.AddContent(0, detalle));
                }));
            b.CloseElement();
            b.CloseRegion();
        }
    }
}
