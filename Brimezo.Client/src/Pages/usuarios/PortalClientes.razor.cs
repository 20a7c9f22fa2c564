/*
 * Admin page that lists a customer's portal accounts and lets the admin invite a contact, issue a
 * new activation link or revoke access. The component draws its own render tree.
 * OnInitializedAsync loads the customer list once, and choosing a customer runs CambiarCliente and
 * then CargarUsuarios to fill the account table. Invitar, Reenviar and Revocar post to the
 * api/portal-admin endpoints and then update the shared fields: usuarios, cargando, ligaGenerada
 * and emailGenerado. Each handler is wired through EventCallback with this component as receiver,
 * so Blazor re-renders after the handler yields and again when it finishes, and ContenidoTarjeta
 * redraws from whatever those fields hold then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;

namespace Brimezo.Client.Pages.usuarios;

/// <summary>
/// Only users in the admin role can reach this route; the role check happens before any of the
/// component's code runs.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/portal-clientes")]
public class PortalClientes : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = default!;
    /// <summary>
    /// Every call below follows one pattern with the returned wrapper: check Error, show GetBody
    /// through mostrarMensajes if set, otherwise read Response.
    /// </summary>
    [Inject] private IRepositorio repositorio { get; set; } = default!;

    /// <summary>
    /// Holds only entries whose ClienteProveedor is Cliente, sorted by name; both the select
    /// options and ClienteSeleccionado read from this list.
    /// </summary>
    private List<Cliente> clientes = new();
    /// <summary>
    /// Accounts of the selected customer; always replaced as a whole list, never edited in place,
    /// and emptied whenever the selection changes.
    /// </summary>
    private List<PortalUsuarioDTO> usuarios = new();

    /// <summary>
    /// True only while CargarUsuarios waits on the server; while true the body renders the selector
    /// and a loading message, nothing else.
    /// </summary>
    private bool cargando;
    /// <summary>
    /// Raw selection from the dropdown, kept separate from the customer object so a parsed Guid can
    /// be stored before the lookup.
    /// </summary>
    private Guid? ClienteSeleccionadoId;
    /// <summary>
    /// Recomputed on every read with a linear search, so it is null both when nothing is chosen and
    /// when the id is not in clientes.
    /// </summary>
    private Cliente? ClienteSeleccionado => ClienteSeleccionadoId.HasValue
        ? clientes.FirstOrDefault(x => x.ClienteId == ClienteSeleccionadoId.Value)
        : null;

    /// <summary>
    /// The three invite form fields are filled by the onchange binders below and set back to null
    /// after a successful invitation.
    /// </summary>
    private string? nuevoEmail;
    private string? nuevoNombre;
    private string? nuevoApellido;
    /// <summary>
    /// Last activation link returned by invite or reissue; a non-empty value makes the link alert
    /// appear, and changing customer clears it.
    /// </summary>
    private string? ligaGenerada;
    /// <summary>
    /// Address shown next to the link; it is not cleared with the link but stays hidden, because
    /// the alert depends only on ligaGenerada.
    /// </summary>
    private string? emailGenerado;

    /// <summary>
    /// Sequence numbers are fixed literals because the diff matches frames between renders by them;
    /// computing them or reusing one in the same parent could mismatch elements. The header is
    /// static text and the body is delegated to ContenidoTarjeta.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<CardCabecera>(3);
            card.AddAttribute(4, "Class", "card-header bg-light");
            card.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(6, "div");
                cabecera.AddAttribute(7, "class", "row align-items-center");
                cabecera.OpenElement(8, "div");
                cabecera.AddAttribute(9, "class", "col");

                cabecera.OpenComponent<Texto>(10);
                cabecera.AddAttribute(11, "Typo", Typo.h5);
                cabecera.AddAttribute(12, "Class", "mb-0");
                cabecera.AddAttribute(13, "ChildContent", (RenderFragment)(texto =>
                    texto.AddContent(14, "Accesos al portal de clientes")));
                cabecera.CloseComponent();

                cabecera.AddMarkupContent(15, "\n");

                cabecera.OpenComponent<Texto>(16);
                cabecera.AddAttribute(17, "Typo", Typo.body2);
                cabecera.AddAttribute(18, "Class", "text-600 mb-0");
                cabecera.AddAttribute(19, "ChildContent", (RenderFragment)(texto =>
                    texto.AddMarkupContent(20, "Da de alta la cuenta con la que un cliente consulta sus pedidos y su estado de cuenta.")));
                cabecera.CloseComponent();

                cabecera.CloseElement();
                cabecera.CloseElement();
            }));
            card.CloseComponent();

            card.AddMarkupContent(21, "\n");

            card.OpenComponent<CardContenido>(22);
            card.AddAttribute(23, "Class", "card-body");
            // Passed as a method group, so the body is rebuilt from current field values each time
            // the card content renders.
            card.AddAttribute(24, "ChildContent", (RenderFragment)ContenidoTarjeta);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the sections in order: selector, table, invite form, link alert. It returns early
    /// while loading, when no customer is resolved, and when there is no link. Every early return
    /// comes after all opened elements are closed, which any new section must also respect.
    /// </summary>
    private void ContenidoTarjeta(RenderTreeBuilder contenido)
    {
        contenido.OpenElement(25, "div");
        contenido.AddAttribute(26, "class", "row mb-3");
        contenido.OpenElement(27, "div");
        contenido.AddAttribute(28, "class", "col-lg-6");
        contenido.AddMarkupContent(29, "<label class=\"form-label\">Cliente</label>\n");
        contenido.OpenElement(30, "select");
        contenido.AddAttribute(31, "class", "form-control");
        // The select is one-way: its value comes from ClienteSeleccionadoId, and changes return
        // only through CambiarCliente.
        contenido.AddAttribute(32, "value", ClienteSeleccionadoId);
        contenido.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarCliente));
        contenido.OpenElement(34, "option");
        // The placeholder option has an empty value, which is not a Guid, so choosing it makes
        // CambiarCliente clear the selection.
        contenido.AddAttribute(35, "value");
        contenido.AddContent(36, "-- Seleccione un cliente --");
        contenido.CloseElement();
        foreach (var cliente in clientes)
        {
            contenido.OpenElement(37, "option");
            // The Guid is written out as text here and parsed back in CambiarCliente.
            contenido.AddAttribute(38, "value", cliente.ClienteId);
            contenido.AddContent(39, cliente.Nombre);
            contenido.AddContent(40, " (");
            contenido.AddContent(41, cliente.Rfc);
            contenido.AddContent(42, ")");
            contenido.CloseElement();
        }
        contenido.CloseElement();
        contenido.CloseElement();
        contenido.CloseElement();

        if (cargando)
        {
            contenido.OpenComponent<Texto>(43);
            contenido.AddAttribute(44, "Typo", Typo.body1);
            contenido.AddAttribute(45, "ChildContent", (RenderFragment)(texto =>
                texto.AddContent(46, "Cargando...")));
            contenido.CloseComponent();
            return;
        }

        // Covers both no selection and an id that does not match any loaded customer, for example
        // when the customer list failed to load.
        if (ClienteSeleccionado == null)
            return;

        contenido.AddMarkupContent(47, "<hr>");
        contenido.OpenComponent<Texto>(48);
        contenido.AddAttribute(49, "Typo", Typo.h6);
        contenido.AddAttribute(50, "ChildContent", (RenderFragment)(texto =>
        {
            texto.AddContent(51, "Cuentas de ");
            texto.AddContent(52, ClienteSeleccionado?.Nombre);
        }));
        contenido.CloseComponent();

        // An empty list shows this message, which also appears after a failed load because
        // CambiarCliente empties usuarios before loading.
        if (!usuarios.Any())
        {
            contenido.OpenComponent<Texto>(53);
            contenido.AddAttribute(54, "Typo", Typo.body2);
            contenido.AddAttribute(55, "Class", "text-600");
            contenido.AddAttribute(56, "ChildContent", (RenderFragment)(texto =>
                texto.AddMarkupContent(57, "Este cliente todavía no tiene acceso al portal.")));
            contenido.CloseComponent();
        }
        else
        {
            contenido.OpenElement(58, "div");
            contenido.AddAttribute(59, "class", "table-responsive");
            contenido.OpenElement(60, "table");
            contenido.AddAttribute(61, "class", "table table-sm");
            contenido.AddMarkupContent(62, "<thead><tr><th>Correo</th><th>Nombre</th><th>Acceso</th><th>Alta</th><th class=\"text-right\">Acciones</th></tr></thead>");
            contenido.OpenElement(63, "tbody");
            foreach (var usuario in usuarios)
            {
                // An account counts as active only when both flags are true; if either is false
                // the row shows Revocado and hides the revoke button, while the new link button is
                // always shown.
                var activo = usuario.TieneAcceso && usuario.EsActivo;

                contenido.OpenElement(64, "tr");

                contenido.OpenElement(65, "td");
                contenido.AddContent(66, usuario.Email);
                contenido.CloseElement();

                contenido.OpenElement(68, "td");
                contenido.AddContent(69, usuario.Nombre);
                contenido.CloseElement();

                contenido.OpenElement(71, "td");
                if (activo)
                    contenido.AddMarkupContent(72, "<span class=\"badge badge-soft-success\">Activo</span>");
                else
                    contenido.AddMarkupContent(73, "<span class=\"badge badge-soft-secondary\">Revocado</span>");
                contenido.CloseElement();

                contenido.OpenElement(75, "td");
                // A missing creation date shows a dash; the slash in the format is the culture's
                // date separator.
                contenido.AddContent(76, usuario.FechadeCreacion?.ToString("dd/MM/yyyy") ?? "—");
                contenido.CloseElement();

                contenido.OpenElement(78, "td");
                contenido.AddAttribute(79, "class", "text-right");

                contenido.OpenComponent<Boton>(80);
                contenido.AddAttribute(81, "Class", "btn btn-falcon-default btn-sm mr-1");
                contenido.AddAttribute(82, "ButtonType", ButtonType.Button);
                // Since C# 5 each foreach iteration has its own usuario, so each row's lambda acts
                // on that row's account.
                contenido.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reenviar(usuario)));
                contenido.AddAttribute(84, "ChildContent", (RenderFragment)(boton =>
                    boton.AddMarkupContent(85, "Nueva liga")));
                contenido.CloseComponent();

                if (activo)
                {
                    contenido.OpenComponent<Boton>(86);
                    contenido.AddAttribute(87, "Class", "btn btn-falcon-danger btn-sm");
                    contenido.AddAttribute(88, "ButtonType", ButtonType.Button);
                    contenido.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Revocar(usuario)));
                    contenido.AddAttribute(90, "ChildContent", (RenderFragment)(boton =>
                        boton.AddMarkupContent(91, "Revocar")));
                    contenido.CloseComponent();
                }

                contenido.CloseElement();
                contenido.CloseElement();
            }
            contenido.CloseElement();
            contenido.CloseElement();
            contenido.CloseElement();
        }

        contenido.AddMarkupContent(92, "<hr>");
        contenido.OpenComponent<Texto>(93);
        contenido.AddAttribute(94, "Typo", Typo.h6);
        contenido.AddAttribute(95, "ChildContent", (RenderFragment)(texto =>
            texto.AddContent(96, "Invitar un contacto")));
        contenido.CloseComponent();

        contenido.OpenElement(98, "div");
        contenido.AddAttribute(99, "class", "row");

        contenido.OpenElement(100, "div");
        contenido.AddAttribute(101, "class", "col-lg-4 mb-2");
        contenido.AddMarkupContent(102, "<label class=\"form-label\">Correo</label>\n");
        contenido.OpenElement(103, "input");
        contenido.AddAttribute(104, "class", "form-control");
        contenido.AddAttribute(105, "type", "email");
        contenido.AddAttribute(106, "placeholder", "contacto@empresa.example");
        contenido.AddAttribute(107, "value", BindConverter.FormatValue(nuevoEmail));
        // The binder writes the typed text into the field on the change event, not on each
        // keystroke.
        contenido.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, valor => nuevoEmail = valor, nuevoEmail));
        // Tells the renderer this event updates value, so the stored value tracks what the browser
        // shows and a later null clears the input.
        contenido.SetUpdatesAttributeName("value");
        contenido.CloseElement();
        contenido.CloseElement();

        contenido.OpenElement(110, "div");
        contenido.AddAttribute(111, "class", "col-lg-3 mb-2");
        contenido.AddMarkupContent(112, "<label class=\"form-label\">Nombre</label>\n");
        contenido.OpenElement(113, "input");
        contenido.AddAttribute(114, "class", "form-control");
        contenido.AddAttribute(115, "placeholder", "Opcional");
        contenido.AddAttribute(116, "value", BindConverter.FormatValue(nuevoNombre));
        contenido.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, valor => nuevoNombre = valor, nuevoNombre));
        contenido.SetUpdatesAttributeName("value");
        contenido.CloseElement();
        contenido.CloseElement();

        contenido.OpenElement(119, "div");
        contenido.AddAttribute(120, "class", "col-lg-3 mb-2");
        contenido.AddMarkupContent(121, "<label class=\"form-label\">Apellido</label>\n");
        contenido.OpenElement(122, "input");
        contenido.AddAttribute(123, "class", "form-control");
        contenido.AddAttribute(124, "placeholder", "Opcional");
        contenido.AddAttribute(125, "value", BindConverter.FormatValue(nuevoApellido));
        contenido.AddAttribute(126, "onchange", EventCallback.Factory.CreateBinder(this, valor => nuevoApellido = valor, nuevoApellido));
        contenido.SetUpdatesAttributeName("value");
        contenido.CloseElement();
        contenido.CloseElement();

        contenido.OpenElement(128, "div");
        contenido.AddAttribute(129, "class", "col-lg-2 mb-2 d-flex align-items-end");
        contenido.OpenComponent<Boton>(130);
        contenido.AddAttribute(131, "Class", "btn btn-primary btn-block");
        contenido.AddAttribute(132, "ButtonType", ButtonType.Button);
        contenido.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Invitar));
        contenido.AddAttribute(134, "ChildContent", (RenderFragment)(boton =>
            boton.AddMarkupContent(135, "Invitar")));
        contenido.CloseComponent();
        contenido.CloseElement();

        contenido.CloseElement();

        // The alert and copy box appear only after an invite or reissue has returned a link for
        // the current customer.
        if (string.IsNullOrEmpty(ligaGenerada))
            return;

        contenido.OpenElement(136, "div");
        contenido.AddAttribute(137, "class", "alert alert-info mt-3");

        contenido.OpenComponent<Texto>(138);
        contenido.AddAttribute(139, "Typo", Typo.body2);
        contenido.AddAttribute(140, "Class", "mb-2");
        contenido.AddAttribute(141, "ChildContent", (RenderFragment)(texto =>
        {
            texto.OpenElement(142, "strong");
            texto.AddMarkupContent(143, "Liga de activación para ");
            texto.AddContent(144, emailGenerado);
            texto.AddContent(145, ".");
            texto.CloseElement();
            texto.AddMarkupContent(146, " Envíesela al cliente; con ella define su contraseña. Es de un solo uso.");
        }));
        contenido.CloseComponent();

        contenido.OpenElement(148, "div");
        contenido.AddAttribute(149, "class", "input-group");
        contenido.OpenElement(150, "input");
        contenido.AddAttribute(151, "class", "form-control");
        // Read-only so the admin can select or copy the link but not edit it.
        contenido.AddAttribute(152, "readonly");
        contenido.AddAttribute(153, "value", ligaGenerada);
        contenido.CloseElement();

        contenido.OpenElement(155, "div");
        contenido.AddAttribute(156, "class", "input-group-append");
        contenido.OpenComponent<Boton>(157);
        contenido.AddAttribute(158, "Class", "btn btn-falcon-default");
        contenido.AddAttribute(159, "ButtonType", ButtonType.Button);
        contenido.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopiarLiga));
        contenido.AddAttribute(161, "ChildContent", (RenderFragment)(boton =>
            boton.AddMarkupContent(162, "Copiar")));
        contenido.CloseComponent();
        contenido.CloseElement();

        contenido.CloseElement();
        contenido.CloseElement();
    }

    /// <summary>
    /// Runs once when the page starts. On error clientes stays empty, so the dropdown shows only
    /// the placeholder and no customer can be chosen.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var http = await repositorio.Get<List<Cliente>>("api/Cliente");
        if (http.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await http.GetBody());
            return;
        }

        clientes = http.Response
            .Where(x => x.ClienteProveedor == ClienteProveedor.Cliente)
            .OrderBy(x => x.Nombre)
            .ToList();
    }

    /// <summary>
    /// Clears the previous link and accounts before loading, so nothing from the old customer stays
    /// visible even if the new load fails.
    /// </summary>
    private async Task CambiarCliente(ChangeEventArgs e)
    {
        ligaGenerada = null;
        usuarios = new List<PortalUsuarioDTO>();

        // An empty or non-Guid value, such as the placeholder's, goes to the else branch and
        // clears the selection.
        if (System.Guid.TryParse(e.Value?.ToString(), out var id))
        {
            ClienteSeleccionadoId = id;
            await CargarUsuarios();
        }
        else
        {
            ClienteSeleccionadoId = null;
        }
    }

    /// <summary>
    /// Loads the accounts for the current selection and does nothing without one. It also reloads
    /// the table after an invite or revoke.
    /// </summary>
    private async Task CargarUsuarios()
    {
        if (!ClienteSeleccionadoId.HasValue)
            return;

        // Set before the await so the render ComponentBase does when the handler first yields
        // shows the loading message; it is reset before the error check so a failed request does
        // not leave the page stuck loading.
        cargando = true;
        var http = await repositorio.Get<List<PortalUsuarioDTO>>(
            $"api/portal-admin/cliente/{ClienteSeleccionadoId}/usuarios");
        cargando = false;

        if (http.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await http.GetBody());
            return;
        }

        // A null response is treated as no accounts.
        usuarios = http.Response ?? new List<PortalUsuarioDTO>();
    }

    /// <summary>
    /// Checks locally that a customer is chosen and an email entered before calling the server. On
    /// failure the typed values are kept so the admin can correct and retry.
    /// </summary>
    private async Task Invitar()
    {
        if (!ClienteSeleccionadoId.HasValue)
        {
            await mostrarMensajes.MostrarMensajeError("Seleccione un cliente");
            return;
        }

        if (string.IsNullOrWhiteSpace(nuevoEmail))
        {
            await mostrarMensajes.MostrarMensajeError("Escriba el correo del contacto");
            return;
        }

        // Only the email is trimmed; the name and surname are sent as typed, including null when
        // left blank.
        var http = await repositorio.Post<InvitarPortalUsuarioDTO, InvitacionPortalCreadaDTO>(
            "api/portal-admin/invitar",
            new InvitarPortalUsuarioDTO
            {
                ClienteId = ClienteSeleccionadoId.Value,
                Email = nuevoEmail.Trim(),
                Nombre = nuevoNombre,
                ApellidoPaterno = nuevoApellido
            });

        if (http.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await http.GetBody());
            return;
        }

        ligaGenerada = http.Response.LigaDeActivacion;
        emailGenerado = http.Response.Email;
        // Clears the form only after success; the inputs empty on the next render because their
        // value attributes now format null.
        nuevoEmail = nuevoNombre = nuevoApellido = null;

        await mostrarMensajes.MostrarMensajeExitoso("Acceso creado");
        // Reloads so the new account appears in the table; the link stays in ligaGenerada and is
        // shown below the form.
        await CargarUsuarios();
    }

    /// <summary>
    /// Asks the server for a new one-time link, sending the same body shape as revoke with only
    /// UserId. There is no success message; the link alert appearing is the feedback, and the table
    /// is not reloaded.
    /// </summary>
    private async Task Reenviar(PortalUsuarioDTO usuario)
    {
        var http = await repositorio.Post<RevocarPortalUsuarioDTO, InvitacionPortalCreadaDTO>(
            "api/portal-admin/reenviar",
            new RevocarPortalUsuarioDTO { UserId = usuario.UserId });

        if (http.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await http.GetBody());
            return;
        }

        ligaGenerada = http.Response.LigaDeActivacion;
        emailGenerado = http.Response.Email;
    }

    /// <summary>
    /// The request posts without expecting a response body. On success the list is reloaded, so the
    /// row changes to Revocado and its revoke button disappears.
    /// </summary>
    private async Task Revocar(PortalUsuarioDTO usuario)
    {
        var http = await repositorio.Post(
            "api/portal-admin/revocar",
            new RevocarPortalUsuarioDTO { UserId = usuario.UserId });

        if (http.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await http.GetBody());
            return;
        }

        await mostrarMensajes.MostrarMensajeExitoso("Acceso revocado");
        await CargarUsuarios();
    }

    /// <summary>
    /// Does nothing without a link. It writes through the browser Clipboard API via JS interop, and
    /// the success message shows only after that call completes; if the browser rejects the write,
    /// the interop call throws and no message appears.
    /// </summary>
    private async Task CopiarLiga()
    {
        if (string.IsNullOrEmpty(ligaGenerada))
            return;

        await JS.InvokeVoidAsync("navigator.clipboard.writeText", ligaGenerada);
        await mostrarMensajes.MostrarMensajeExitoso("Liga copiada");
    }
}
