/*
 * Renders the admin board of work orders as summary counts above a strip of stage columns, plus
 * two modals for assigning an order and changing its status. On start it reads the signed-in
 * user's id, loads the user list and then loads the board. Every action that changes an order
 * calls the API and then reloads the whole board rather than patching the local list. Each order's
 * column comes from ObtenerEtapa, whose stage strings must match the column names built in
 * ColumnasVisibles. The render tree is built by hand, and every helper opens a region so its own
 * sequence numbers can start at zero.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Switch;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.ordentrabajo;

/// <summary>
/// Only users in the admin role reach this page. The route is relative to the app base, and the
/// navigation targets below are relative too.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/ordenes-trabajo")]
public class OrdenesTrabajoBoard : ComponentBase
{
    #region Parámetros

    /// <summary>
    /// Supplied by a cascading authentication state provider when one wraps the page. If it is
    /// null, MiUserId stays null and the "Mis asignadas" total is always 0.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? authStateTask { get; set; }

    #endregion

    #region Inyecciones

    [Inject]
    private NavigationManager navigationManager { get; set; } = default!;
    [Inject]
    private IMostrarMensaje mostrarMensajes { get; set; } = default!;
    [Inject]
    private IRepositorio repositorio { get; set; } = default!;

    #endregion

    #region Estado

    /// <summary>
    /// Replaced wholesale on each load. Counts, columns and the multi-company flag are recomputed
    /// from it on every render, so nothing derived from it is cached.
    /// </summary>
    private List<OrdenTrabajoPipelineDTO> Ordenes = new();
    /// <summary>
    /// Feeds the assignee picker and the lookup that preselects the current assignee. It stays
    /// empty if the user request fails.
    /// </summary>
    private List<UsuarioDTO> ListaUsuarios = new();
    // Cargando comienza en true para mostrar el spinner desde el primer render.
    private bool Cargando = true;
    /// <summary>
    /// Compared by plain string equality with each order's AsignadoUserId to count the orders
    /// assigned to the current user.
    /// </summary>
    private string? MiUserId;
    /// <summary>
    /// Toggled by the header switch. It only decides whether the "Canceladas" column is drawn;
    /// cancelled orders are always loaded and kept in Ordenes.
    /// </summary>
    private bool MostrarCanceladas = false;
    #endregion

    #region Modal Asignar

    /// <summary>
    /// The assign modal is visible only while this is true. OrdenAsignar is always set before this
    /// flag turns on, and GuardarAsignacion relies on that.
    /// </summary>
    private bool VerModalAsignar = false;
    private OrdenTrabajoPipelineDTO? OrdenAsignar;
    /// <summary>
    /// Holds the picker's current choice; null means no user is selected.
    /// </summary>
    private UsuarioDTO? UsuarioAsignado;

    #endregion

    #region Modal Estado

    /// <summary>
    /// Works the same way for the status modal. OrdenEstado is set before this flag turns on, and
    /// GuardarEstado relies on it.
    /// </summary>
    private bool VerModalEstado = false;
    private OrdenTrabajoPipelineDTO? OrdenEstado;
    /// <summary>
    /// A working copy of the chosen status, so the card's own Estado is not changed until the
    /// server accepts the update.
    /// </summary>
    private EstadoOrdenTrabajo EstadoSeleccionado;

    #endregion

    #region Ciclo de Vida

    /// <summary>
    /// The steps run one after another. The user id must be known before the board's first real
    /// render so "Mis asignadas" is right, and users load before the board so the assign modal has
    /// its list ready.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (authStateTask != null)
        {
            AuthenticationState state = await authStateTask;
            // Reads the standard name-identifier claim type. If the claim is absent, the value is
            // null.
            MiUserId = state.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
        }

        // A failure here is silent and leaves the user list empty; the board still loads.
        await CargarUsuarios();
        await CargarTablero();
    }

    #endregion

    #region Carga

    // El tablero se reparte en columnas por etapa (Estado).
    private async Task CargarTablero()
    {
        // Turns the spinner back on for reloads after an action, not only for the first load.
        Cargando = true;
        HttpResponseWrapper<List<OrdenTrabajoPipelineDTO>>? resp =
            await repositorio.Get<List<OrdenTrabajoPipelineDTO>>("api/OrdenTrabajo/board");
        // On failure the server body is shown as the error and the list is emptied, so the page
        // falls to the "no orders" card instead of showing stale cards.
        if (resp.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
            Ordenes = new List<OrdenTrabajoPipelineDTO>();
        }
        else
        {
            // A successful response with no body is treated as an empty board.
            Ordenes = resp.Response ?? new List<OrdenTrabajoPipelineDTO>();
        }
        Cargando = false;
        // Asks for a render right away so the spinner is replaced by the fresh data.
        StateHasChanged();
    }

    private async Task CargarUsuarios()
    {
        HttpResponseWrapper<List<UsuarioDTO>>? resp =
            await repositorio.Get<List<UsuarioDTO>>("api/Usuarios/Sinpaginacion");
        // Errors are ignored here. With an empty list the assign modal shows only its label and no
        // picker.
        if (!resp.Error)
            ListaUsuarios = resp.Response ?? new List<UsuarioDTO>();
    }

    #endregion

    #region Columnas

    // Etapa derivada del estado: Pendiente / En proceso / Terminada / Cerrada /
    // Canceladas (cancelada directa o estado Cancelada).
    private string ObtenerEtapa(OrdenTrabajoPipelineDTO o)
    {
        // The cancelled flag wins over any status. For example, an order with Cancelada = true and
        // Estado = EnProceso goes to "Canceladas", not "En proceso".
        if (o.Cancelada || o.Estado == EstadoOrdenTrabajo.Cancelada)
            return "Canceladas";

        // Pendiente and any status not listed fall through to "Pendiente". The returned strings
        // are compared against column names, so they must match exactly.
        return o.Estado switch
        {
            EstadoOrdenTrabajo.EnProceso => "En proceso",
            EstadoOrdenTrabajo.Terminada => "Terminada",
            EstadoOrdenTrabajo.Cerrada => "Cerrada",
            _ => "Pendiente",
        };
    }

    /// <summary>
    /// Scans every order and runs ObtenerEtapa on each one, so its result always agrees with
    /// ContarEtapa for the same stage name.
    /// </summary>
    private List<OrdenTrabajoPipelineDTO> PorEtapa(string etapa) =>
        Ordenes.Where(x => ObtenerEtapa(x) == etapa).ToList();

    /// <summary>
    /// Takes a stage name such as "Pendiente", not the plural summary label shown on screen.
    /// </summary>
    private int ContarEtapa(string etapa) => Ordenes.Count(x => ObtenerEtapa(x) == etapa);

    /// <summary>
    /// Counts orders with a blank assignee and leaves out cancelled orders by either rule. For
    /// example, an unassigned order with Cancelada = true is not counted.
    /// </summary>
    private int SinAsignar => Ordenes.Count(x => string.IsNullOrWhiteSpace(x.AsignadoUserId) && !x.Cancelada && x.Estado != EstadoOrdenTrabajo.Cancelada);

    /// <summary>
    /// Is 0 when there is no user id, so a null id never matches orders that are also unassigned.
    /// </summary>
    private int MisAsignadas => string.IsNullOrWhiteSpace(MiUserId)
        ? 0
        : Ordenes.Count(x => x.AsignadoUserId == MiUserId && !x.Cancelada && x.Estado != EstadoOrdenTrabajo.Cancelada);

    // Se muestra la empresa dueña únicamente cuando hay más de una.
    private bool MultiEmpresa
        => Ordenes.Select(x => x.InquilinoId).Distinct().Count() > 1;

    // Columnas del tablero: cada estado es una zona del pipeline. Las canceladas
    // solo se añaden si el usuario lo activa con el switch.
    private List<ColumnaPipeline> ColumnasVisibles
    {
        // Builds a new list on each access. The four fixed columns always appear in pipeline
        // order, and cancelled orders have no column unless the switch is on.
        get
        {
            List<ColumnaPipeline> columnas = new()
            {
                new ColumnaPipeline { Nombre = "Pendiente", ClaseCabecera = "bg-soft-primary text-primary" },
                new ColumnaPipeline { Nombre = "En proceso", ClaseCabecera = "bg-soft-warning text-warning" },
                new ColumnaPipeline { Nombre = "Terminada", ClaseCabecera = "bg-soft-info text-info" },
                new ColumnaPipeline { Nombre = "Cerrada", ClaseCabecera = "bg-soft-success text-success" }
            };

            // When the switch is off, cancelled orders still count toward Ordenes.Count. If every
            // order is cancelled, the summary row and four empty "Sin órdenes" columns show
            // instead of the empty-board card.
            if (MostrarCanceladas)
                columnas.Add(new ColumnaPipeline { Nombre = "Canceladas", ClaseCabecera = "bg-200 text-600" });

            return columnas;
        }
    }

    /// <summary>
    /// Nombre is both the heading shown and the key passed to PorEtapa. ClaseCabecera is appended
    /// to the header's CSS classes.
    /// </summary>
    private sealed class ColumnaPipeline
    {
        public string Nombre { get; set; } = null!;
        public string ClaseCabecera { get; set; } = null!;
    }

    #endregion

    #region Helpers de Presentación

    /// <summary>
    /// Falls back from client name to contact name to a fixed label. Whitespace-only values count
    /// as missing.
    /// </summary>
    private string NombreClienteOContacto(OrdenTrabajoPipelineDTO ot)
    {
        if (!string.IsNullOrWhiteSpace(ot.ClienteNombre))
            return ot.ClienteNombre!;
        if (!string.IsNullOrWhiteSpace(ot.NombreContacto))
            return ot.NombreContacto!;
        return "Contacto sin nombre";
    }

    /// <summary>
    /// Used only when AsignadoUserId is set. It prefers the name, then the email, then the generic
    /// "Asignada".
    /// </summary>
    private string NombreAsignado(OrdenTrabajoPipelineDTO ot)
    {
        if (!string.IsNullOrWhiteSpace(ot.AsignadoNombre))
            return ot.AsignadoNombre!;
        if (!string.IsNullOrWhiteSpace(ot.AsignadoEmail))
            return ot.AsignadoEmail!;
        return "Asignada";
    }

    /// <summary>
    /// A null channel or an unlisted value gets the generic speech-bubble icon.
    /// </summary>
    private string IconoCanal(CanalInteraccion? canal) => canal switch
    {
        CanalInteraccion.Llamada => "fas fa-phone-alt",
        CanalInteraccion.WhatsApp => "fab fa-whatsapp",
        CanalInteraccion.Correo => "fas fa-envelope",
        CanalInteraccion.Presencial => "fas fa-handshake",
        _ => "fas fa-comment-dots"
    };

    /// <summary>
    /// Builds the picker text. With name N and email E it gives "N (E)"; with no name it gives just
    /// E; with neither it gives the UserId.
    /// </summary>
    private string EtiquetaUsuario(UsuarioDTO usuario)
    {
        string visible = string.IsNullOrWhiteSpace(usuario.Nombre) ? usuario.Email : usuario.Nombre;
        if (string.IsNullOrWhiteSpace(visible)) return usuario.UserId;
        // Skips the parenthesis when the visible text already is the email, so the email is never
        // shown twice.
        if (!string.IsNullOrWhiteSpace(usuario.Email) && visible != usuario.Email)
            return $"{visible} ({usuario.Email})";
        return visible;
    }

    #endregion

    #region Acciones de Tarjeta

    // La creación se hace en una página dedicada.
    private void NuevaOrden() => navigationManager.NavigateTo("formulario-orden-trabajo");

    /// <summary>
    /// Uses a relative path, which NavigationManager resolves against the app base URI.
    /// </summary>
    private void VerDetalle(Guid id) => navigationManager.NavigateTo($"detalles-orden-trabajo/{id}");

    /// <summary>
    /// Editing reuses the creation form, with the order id added as a route segment.
    /// </summary>
    private void Editar(Guid id) => navigationManager.NavigateTo($"formulario-orden-trabajo/{id}");

    /// <summary>
    /// Opens the modal already set to the order's current assignee. If there is no assignee, or
    /// that user is not in ListaUsuarios, the picker starts empty.
    /// </summary>
    private void AbrirModalAsignar(OrdenTrabajoPipelineDTO ot)
    {
        OrdenAsignar = ot;
        UsuarioAsignado = ListaUsuarios.FirstOrDefault(u => u.UserId == ot.AsignadoUserId);
        VerModalAsignar = true;
    }

    /// <summary>
    /// Only hides the modal. OrdenAsignar and UsuarioAsignado stay as they are until the next open
    /// overwrites them.
    /// </summary>
    private void CerrarModalAsignar() => VerModalAsignar = false;

    /// <summary>
    /// Sends the selected user's id, or null when nothing is picked. On error the modal stays open
    /// so the choice can be retried. On success it closes and the board reloads.
    /// </summary>
    private async Task GuardarAsignacion()
    {
        AsignarOrdenTrabajoDTO dto = new()
        {
            OrdenTrabajoId = OrdenAsignar!.OrdenTrabajoId,
            AsignadoUserId = UsuarioAsignado?.UserId,
        };
        // The server's reply body is used only as the error text. A success carries no data back.
        HttpResponseWrapper<object>? resp = await repositorio.Put("api/OrdenTrabajo/asignar", dto);
        if (resp.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
            return;
        }
        await mostrarMensajes.MostrarMensajeExitoso("Orden asignada");
        VerModalAsignar = false;
        await CargarTablero();
    }

    /// <summary>
    /// Seeds the status picker with the order's current status so that closing without a change
    /// keeps it.
    /// </summary>
    private void AbrirModalEstado(OrdenTrabajoPipelineDTO ot)
    {
        OrdenEstado = ot;
        EstadoSeleccionado = ot.Estado;
        VerModalEstado = true;
    }

    private void CerrarModalEstado() => VerModalEstado = false;

    /// <summary>
    /// Called from the status modal's valid-submit callback. Like the assignment save, it leaves
    /// the modal open on error and closes and reloads on success.
    /// </summary>
    private async Task GuardarEstado()
    {
        CambiarEstadoOrdenTrabajoDTO dto = new()
        {
            OrdenTrabajoId = OrdenEstado!.OrdenTrabajoId,
            Estado = EstadoSeleccionado,
        };
        HttpResponseWrapper<object>? resp = await repositorio.Put("api/OrdenTrabajo/estado", dto);
        if (resp.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
            return;
        }
        await mostrarMensajes.MostrarMensajeExitoso("Estado actualizado");
        VerModalEstado = false;
        await CargarTablero();
    }

    /// <summary>
    /// Issues a DELETE for the order. The success message uses the folio of the card the action was
    /// launched from, and the board then reloads to move the card.
    /// </summary>
    private async Task Cancelar(OrdenTrabajoPipelineDTO ot)
    {
        HttpResponseWrapper<object>? resp = await repositorio.Delete($"api/OrdenTrabajo/{ot.OrdenTrabajoId}");
        if (resp.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
            return;
        }
        await mostrarMensajes.MostrarMensajeExitoso($"Orden #{ot.Folio} cancelada");
        await CargarTablero();
    }

    #endregion

    #region Renderizado

    /// <summary>
    /// The header and both modals are always rendered. Between them comes exactly one of the
    /// spinner, the empty-board card or the summary and columns.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        ConstruirCabecera(builder, 0);

        // Cargando is checked first, so while a reload runs the spinner replaces the board even if
        // orders are already loaded.
        if (Cargando)
        {
            builder.OpenComponent<BarraProgresivaCircular>(1);
            builder.AddComponentParameter(2, "IsLoading", Cargando);
            builder.CloseComponent();
        }
        else if (Ordenes.Count == 0)
        {
            ConstruirSinOrdenes(builder, 3);
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row mb-3");
            // Summary labels are plural, but ContarEtapa needs the singular stage names from
            // ObtenerEtapa.
            AgregarResumen(builder, 6, "Pendientes", ContarEtapa("Pendiente"));
            AgregarResumen(builder, 7, "En proceso", ContarEtapa("En proceso"));
            AgregarResumen(builder, 8, "Terminadas", ContarEtapa("Terminada"));
            AgregarResumen(builder, 9, "Sin asignar", SinAsignar);
            AgregarResumen(builder, 10, "Mis asignadas", MisAsignadas);
            builder.CloseElement();

            // The notice depends only on the list size. Any board with 300 or more orders shows
            // it.
            if (Ordenes.Count >= 300)
                AgregarTexto(builder, 11, Typo.body2, "fs--1 text-500 mb-2", b => b.AddContent(0, "Mostrando las 300 órdenes más recientes."));

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "pipeline-strip");
            // Every column is emitted with the same sequence number inside the loop. Each column
            // opens its own region, so the sequence numbers inside it do not clash.
            foreach (ColumnaPipeline columna in ColumnasVisibles)
                ConstruirColumna(builder, 14, columna);
            builder.CloseElement();
        }

        // The modals are always present in the tree and take their visibility from a flag, so
        // opening one is just a state change and a re-render.
        ConstruirModalAsignar(builder, 15);
        ConstruirModalEstado(builder, 16);
    }

    /// <summary>
    /// Draws the header card with the title, the switch for cancelled orders and the "Nueva"
    /// button.
    /// </summary>
    private void ConstruirCabecera(RenderTreeBuilder builder, int secuencia)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<CardCabecera>(0);
            b2.AddComponentParameter(1, "Class", "card-header");
            b2.AddAttribute(2, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenElement(0, "div");
                b3.AddAttribute(1, "class", "row");

                b3.OpenElement(2, "div");
                b3.AddAttribute(3, "class", "col");
                AgregarTexto(b3, 4, Typo.h5, "mb-0", b4 => b4.AddContent(0, "Órdenes de Trabajo — Seguimiento de Interacciones"));
                AgregarTexto(b3, 5, Typo.body2, "fs--1 text-500 mb-0", b4 => b4.AddContent(0, "Registra cada llamada o mensaje y asígnalo a un responsable"));
                b3.CloseElement();

                b3.OpenElement(6, "div");
                b3.AddAttribute(7, "class", "col-auto d-flex align-items-center");
                b3.OpenComponent<Switch<bool>>(8);
                b3.AddComponentParameter(9, "Label", "Mostrar canceladas");
                b3.AddComponentParameter(10, "Id", "switchCanceladasOT");
                b3.AddComponentParameter(11, "Name", "switchCanceladasOT");
                b3.AddComponentParameter(12, "Value", MostrarCanceladas);
                // The callback is created with this component as receiver, so flipping the switch
                // re-renders the board and ColumnasVisibles is evaluated again.
                b3.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => MostrarCanceladas = valor));
                b3.CloseComponent();
                b3.CloseElement();

                b3.OpenElement(14, "div");
                b3.AddAttribute(15, "class", "col-auto d-flex align-items-center");
                b3.OpenComponent<Boton>(16);
                b3.AddComponentParameter(17, "Class", "btn btn-primary btn-sm");
                b3.AddComponentParameter(18, "ButtonType", ButtonType.Button);
                // The button's text is hidden on extra-small screens by its CSS classes, so only
                // the plus icon shows there.
                b3.AddComponentParameter(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevaOrden));
                b3.AddAttribute(20, "ChildContent", (RenderFragment)(b4 =>
                {
                    b4.OpenComponent<Icono>(0);
                    b4.AddComponentParameter(1, "Icon", "fas fa-plus");
                    b4.AddComponentParameter(2, "data-fa-transform", "shrink-3 down-2");
                    b4.CloseComponent();
                    AgregarTexto(b4, 3, Typo.normal, "d-none d-sm-inline-block ml-1", b5 => b5.AddContent(0, "Nueva"));
                }));
                b3.CloseComponent();
                b3.CloseElement();

                b3.CloseElement();
            }));
            b2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shown only when the load returned no orders, including after a failed load, which empties
    /// the list.
    /// </summary>
    private void ConstruirSinOrdenes(RenderTreeBuilder builder, int secuencia)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<CardContenido>(0);
            b2.AddComponentParameter(1, "Class", "card-body text-center py-5");
            b2.AddAttribute(2, "ChildContent", (RenderFragment)(b3 =>
            {
                AgregarIcono(b3, 0, "fas fa-headset fs-4 text-300 mb-3");
                AgregarTexto(b3, 1, Typo.h5, "mb-2", b4 => b4.AddContent(0, "Aún no hay órdenes de trabajo"));
                AgregarTexto(b3, 2, Typo.body2, "text-500 mb-3", b4 => b4.AddContent(0, "Cuando un cliente llame o escriba, crea una orden para empezar a darle seguimiento."));
                b3.OpenComponent<Boton>(3);
                b3.AddComponentParameter(4, "Class", "btn btn-primary btn-sm");
                b3.AddComponentParameter(5, "ButtonType", ButtonType.Button);
                b3.AddComponentParameter(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevaOrden));
                b3.AddAttribute(7, "ChildContent", (RenderFragment)(b4 =>
                {
                    AgregarIcono(b4, 0, "fas fa-plus mr-1");
                    b4.AddContent(1, "Nueva orden de trabajo");
                }));
                b3.CloseComponent();
            }));
            b2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static because it uses only its arguments. The title and value are captured in closures used
    /// when the card's content renders.
    /// </summary>
    private static void AgregarResumen(RenderTreeBuilder builder, int secuencia, string titulo, int valor)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-6 col-md mb-2 mb-md-0");
        builder.OpenComponent<Card>(2);
        builder.AddComponentParameter(3, "Class", "card h-100");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<CardContenido>(0);
            b2.AddComponentParameter(1, "Class", "card-body py-3");
            b2.AddAttribute(2, "ChildContent", (RenderFragment)(b3 =>
            {
                AgregarTexto(b3, 0, Typo.body2, "fs--1 text-600 mb-1", b4 => b4.AddContent(0, titulo));
                AgregarTexto(b3, 1, Typo.h5, "mb-0", b4 => b4.AddContent(0, valor));
            }));
            b2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The cards are filtered once, before the fragments are built, so the header badge count and
    /// the card list come from the same list.
    /// </summary>
    private void ConstruirColumna(RenderTreeBuilder builder, int secuencia, ColumnaPipeline columna)
    {
        List<OrdenTrabajoPipelineDTO> tarjetas = PorEtapa(columna.Nombre);

        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pipeline-col");
        builder.OpenComponent<Card>(2);
        builder.AddComponentParameter(3, "Class", "card");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<CardCabecera>(0);
            // The column's colour classes are appended after a shared base, so ClaseCabecera must
            // not start without a space separator; this line adds one.
            b2.AddComponentParameter(1, "Class", "card-header py-2 " + columna.ClaseCabecera);
            b2.AddAttribute(2, "ChildContent", (RenderFragment)(b3 =>
                AgregarTexto(b3, 0, Typo.h6, "mb-0", b4 =>
                {
                    b4.AddContent(0, columna.Nombre);
                    b4.AddContent(1, " ");
                    b4.OpenElement(2, "span");
                    b4.AddAttribute(3, "class", "badge badge-pill badge-light ml-1");
                    b4.AddContent(4, tarjetas.Count);
                    b4.CloseElement();
                })));
            b2.CloseComponent();

            b2.OpenComponent<CardContenido>(3);
            b2.AddComponentParameter(4, "Class", "card-body p-2");
            b2.AddAttribute(5, "ChildContent", (RenderFragment)(b3 =>
            {
                // An empty column shows a placeholder line and returns early, so no cards are
                // drawn.
                if (tarjetas.Count == 0)
                {
                    AgregarTexto(b3, 0, Typo.body2, "fs--1 text-500 text-center mb-0 py-2", b4 => b4.AddContent(0, "Sin órdenes"));
                    return;
                }
                // Cards share one sequence number; each card's own region keeps its inner
                // numbering apart.
                foreach (OrdenTrabajoPipelineDTO ot in tarjetas)
                    ConstruirTarjeta(b3, 1, ot);
            }));
            b2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one card: folio and action menu, subject, client, phone, assignee chip, last
    /// interaction and, on multi-company boards, the company chip.
    /// </summary>
    private void ConstruirTarjeta(RenderTreeBuilder builder, int secuencia, OrdenTrabajoPipelineDTO ot)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "border rounded p-2 mb-2");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-start");
        AgregarTexto(builder, 4, Typo.strong, "fs--1", b =>
        {
            b.AddContent(0, "#");
            b.AddContent(1, ot.Folio);
        });
        builder.OpenComponent<Desplegable<string>>(5);
        builder.AddComponentParameter(6, "Class", "btn btn-link text-600 btn-sm btn-reveal p-0");
        builder.AddComponentParameter(7, "ClassDropdown", "dropdown text-sans-serif");
        builder.AddComponentParameter(8, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
        // The ellipsis icon is the menu trigger; the links below are the menu items.
        builder.AddAttribute(9, "InitialTip", (RenderFragment)(b => AgregarIcono(b, 0, "fas fa-ellipsis-h fs--1")));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b =>
        {
            AgregarEnlace(b, 0, "Ver Detalles", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalle(ot.OrdenTrabajoId)));
            AgregarEnlace(b, 1, "Editar", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editar(ot.OrdenTrabajoId)));
            AgregarEnlace(b, 2, "Asignar", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalAsignar(ot)));
            AgregarEnlace(b, 3, "Cambiar estado", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalEstado(ot)));
            // The cancel link is left out for orders flagged as cancelled. Its lambda returns the
            // Task, so the callback waits for the whole cancel-and-reload sequence.
            if (!ot.Cancelada)
                AgregarEnlace(b, 4, "Cancelar", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => Cancelar(ot))));
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // The optional lines (subject, phone and last interaction) are skipped when empty, and
        // each keeps a fixed sequence number, so their presence can change without shifting the
        // others.
        if (!string.IsNullOrWhiteSpace(ot.Asunto))
            AgregarTexto(builder, 11, Typo.strong, "fs--1 d-block mb-1", b => b.AddContent(0, ot.Asunto));

        AgregarTexto(builder, 12, Typo.body2, "fs--1 mb-1", b => b.AddContent(0, NombreClienteOContacto(ot)));

        if (!string.IsNullOrWhiteSpace(ot.TelefonoContacto))
            AgregarTexto(builder, 13, Typo.body2, "fs--2 text-500 mb-1", b =>
            {
                AgregarIcono(b, 0, "fas fa-phone-alt mr-1");
                b.AddContent(1, ot.TelefonoContacto);
            });

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "mb-1");
        // Assignment is decided by AsignadoUserId alone. The chip text then comes from
        // NombreAsignado, which never returns blank.
        if (!string.IsNullOrWhiteSpace(ot.AsignadoUserId))
            AgregarChip(builder, 16, "badge badge-pill badge-soft-primary fs--2", "fas fa-user ml-1", NombreAsignado(ot));
        else
            AgregarChip(builder, 17, "badge badge-pill badge-soft-secondary fs--2", "fas fa-user-slash ml-1", "Sin asignar");
        builder.CloseElement();

        if (ot.UltimaInteraccionFecha.HasValue)
            AgregarTexto(builder, 18, Typo.body2, "fs--2 text-500 mb-1", b =>
            {
                AgregarIcono(b, 0, IconoCanal(ot.UltimoCanal) + " mr-1");
                // Formats the value as a two-digit day, the abbreviated month name for the current
                // culture and a 24-hour time, with no year.
                b.AddContent(1, ot.UltimaInteraccionFecha.Value.ToString("dd-MMM HH:mm"));
            });

        // MultiEmpresa counts the distinct InquilinoId values across all loaded orders, so the
        // company chip shows on every card or on none.
        if (MultiEmpresa)
            AgregarChip(builder, 19, "badge badge-pill badge-soft-info fs--2", "fas fa-building ml-1", ot.EmpresaNombre);

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The modal has no built-in buttons; its footer supplies its own close and "Asignar" buttons,
    /// wired to the same close and save methods.
    /// </summary>
    private void ConstruirModalAsignar(RenderTreeBuilder builder, int secuencia)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<ModalContent>(0);
        builder.AddComponentParameter(1, "EsVisible", VerModalAsignar);
        builder.AddComponentParameter(2, "Titulo", "Asignar Orden de Trabajo");
        builder.AddComponentParameter(3, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalAsignar));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "form-group");
            AgregarEtiqueta(b, 2, "Asignado a");
            // Without users the picker is not rendered, and saving then sends a null assignee
            // because UsuarioAsignado stays null.
            if (ListaUsuarios.Count > 0)
            {
                b.OpenComponent<Select2<UsuarioDTO>>(3);
                b.AddComponentParameter(4, "Placeholder", "Seleccionar usuario");
                b.AddComponentParameter(5, "Id", "sel-asignado-board");
                b.AddComponentParameter(6, "Data", ListaUsuarios);
                // The picker text for each user comes from EtiquetaUsuario.
                b.AddComponentParameter(7, "TextExpression", new Func<UsuarioDTO, string>(EtiquetaUsuario));
                // ValueExpression, Value and ValueChanged together form a manual two-way binding,
                // since a hand-built tree cannot use @bind-Value.
                b.AddComponentParameter(8, "ValueExpression", (Expression<Func<UsuarioDTO>>)(() => UsuarioAsignado!));
                b.AddComponentParameter(9, "Value", UsuarioAsignado);
                b.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<UsuarioDTO>(this, u => UsuarioAsignado = u));
                b.CloseComponent();
            }
            b.CloseElement();
        }));
        // Closing from the footer button and closing through OnClose both only hide the modal;
        // neither clears the selection.
        builder.AddAttribute(6, "ModalPie", (RenderFragment)(b =>
        {
            b.OpenComponent<Boton>(0);
            b.AddComponentParameter(1, "ButtonType", ButtonType.Button);
            b.AddComponentParameter(2, "Class", "btn btn-sm btn-secondary");
            b.AddComponentParameter(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarModalAsignar));
            b.AddAttribute(4, "ChildContent", (RenderFragment)(b2 => b2.AddContent(0, "Cerrar")));
            b.CloseComponent();

            b.OpenComponent<Boton>(5);
            b.AddComponentParameter(6, "ButtonType", ButtonType.Button);
            b.AddComponentParameter(7, "Class", "btn btn-sm btn-primary");
            b.AddComponentParameter(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarAsignacion));
            b.AddAttribute(9, "ChildContent", (RenderFragment)(b2 =>
            {
                AgregarIcono(b2, 0, "fas fa-user-check mr-1");
                b2.AddContent(1, "Asignar");
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void ConstruirModalEstado(RenderTreeBuilder builder, int secuencia)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<ModalContent>(0);
        builder.AddComponentParameter(1, "EsVisible", VerModalEstado);
        builder.AddComponentParameter(2, "Titulo", "Cambiar Estado");
        // Unlike the assign modal, this one uses the modal's own OK button, and saving goes
        // through OnValidSubmit instead of a footer button.
        builder.AddComponentParameter(3, "BotonesModal", ModalContent.TiposdeBoton.Ok);
        builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalEstado));
        builder.AddComponentParameter(5, "OnValidSubmit", EventCallback.Factory.Create(this, GuardarEstado));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "form-group");
            AgregarEtiqueta(b, 2, "Estado");
            b.OpenElement(3, "select");
            b.AddAttribute(4, "class", "form-control form-control-sm");
            // Does by hand what @bind does on a select. The current status is formatted to the
            // same text that AgregarOpcion writes as each option's value, so the matching option
            // shows as selected.
            b.AddAttribute(5, "value", BindConverter.FormatValue(EstadoSeleccionado));
            // The binder converts the chosen option's string back to EstadoOrdenTrabajo and passes
            // the current value as the fallback.
            b.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder<EstadoOrdenTrabajo>(this, valor => EstadoSeleccionado = valor, EstadoSeleccionado));
            // Tells the renderer that the browser can change "value" itself, so the diff compares
            // against the live value and does not overwrite the user's choice.
            b.SetUpdatesAttributeName("value");
            AgregarOpcion(b, 7, EstadoOrdenTrabajo.Pendiente, "Pendiente");
            AgregarOpcion(b, 8, EstadoOrdenTrabajo.EnProceso, "En Proceso");
            AgregarOpcion(b, 9, EstadoOrdenTrabajo.Terminada, "Terminada");
            AgregarOpcion(b, 10, EstadoOrdenTrabajo.Cerrada, "Cerrada");
            AgregarOpcion(b, 11, EstadoOrdenTrabajo.Cancelada, "Cancelada");
            b.CloseElement();
            b.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps content in the shared Texto component with a type style and CSS classes. Nearly every
    /// text on the board goes through here.
    /// </summary>
    private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, RenderFragment contenido)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Texto>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "Class", clase);
        builder.AddAttribute(3, "ChildContent", contenido);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AgregarIcono(RenderTreeBuilder builder, int secuencia, string icono)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Icono>(0);
        builder.AddComponentParameter(1, "Icon", icono);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The text may be null, for example when an order has no company name.
    /// </summary>
    private static void AgregarChip(RenderTreeBuilder builder, int secuencia, string clase, string icono, string? texto)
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
    /// Adds one item to the card's dropdown menu; the callback runs when the item is clicked.
    /// </summary>
    private static void AgregarEnlace(RenderTreeBuilder builder, int secuencia, string texto, EventCallback<MouseEventArgs> alHacerClic)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<DesplegableLink>(0);
        builder.AddComponentParameter(1, "onclick", alHacerClic);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, texto)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AgregarEtiqueta(RenderTreeBuilder builder, int secuencia, string texto)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<InputLabel>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, texto)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Writes one status option. The status and its display text are passed separately, so the
    /// label can differ from the enum name, as "En Proceso" does for EnProceso.
    /// </summary>
    private static void AgregarOpcion(RenderTreeBuilder builder, int secuencia, EstadoOrdenTrabajo estado, string texto)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "option");
        // The enum is written as an object attribute value, and this text must match the formatted
        // value set on the select for the current status to appear selected.
        builder.AddAttribute(1, "value", estado);
        builder.AddContent(2, texto);
        builder.CloseElement();
        builder.CloseRegion();
    }

    #endregion
}
