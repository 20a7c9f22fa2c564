/*
 * Implements an admin-only user management page by building its render tree by hand. Cargar
 * fetches users, roles and companies, then rebuilds two per-user selection dictionaries keyed by
 * UserId; every row reads those dictionaries while rendering. Each row's dropdowns and buttons
 * call the async actions, which post to the API, show a message, and on success call Cargar again.
 * A reload therefore refreshes the table and resets all pending selections. The search box filters
 * the rows through UsuariosFiltrados and Contiene on every keystroke, with no server call.
 */
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.usuarios
{
    /// <summary>
    /// Only users in the admin role reach this component, and both routes render the same page.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/usuario")]
    [Route("/user-manager")]
    public class Usuario : ComponentBase
    {
        /// <summary>
        /// Holds the users from the last successful load, and is the source for both the table rows
        /// and the selection dictionaries.
        /// </summary>
        private List<UsuarioManagerDTO> usuarios = new List<UsuarioManagerDTO>();
        private List<RolDTO> roles = new List<RolDTO>();
        private List<EmpresaUsuarioDTO> empresas = new List<EmpresaUsuarioDTO>();
        /// <summary>
        /// Maps each UserId to the role name picked in that row's role dropdown; Cargar resets
        /// every entry to an empty string.
        /// </summary>
        private Dictionary<string, string> rolesSeleccionados = new Dictionary<string, string>();
        /// <summary>
        /// Maps each UserId to the company id, as a Guid string, picked in that row's assign
        /// dropdown; after each load it starts at the user's current InquilinoId.
        /// </summary>
        private Dictionary<string, string> empresasSeleccionadas = new Dictionary<string, string>();
        /// <summary>
        /// True while Cargar awaits its three requests, so RenderContenido shows only a loading
        /// text instead of the table.
        /// </summary>
        private bool cargando;
        /// <summary>
        /// Search text bound on every input event; null or whitespace disables filtering.
        /// </summary>
        private string busqueda;
        /// <summary>
        /// Name of the role to create, bound on the change event rather than on each keystroke.
        /// </summary>
        private string nuevoRol;

        /// <summary>
        /// Its Get, Post, Put and Delete results expose Error, Response and GetBody, which every
        /// action here checks the same way.
        /// </summary>
        [Inject] IRepositorio repositorio { get; set; }
        [Inject] IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] IJSRuntime JS { get; set; }

        /// <summary>
        /// Returns all users when the search is blank, otherwise those where any of email, name,
        /// active company, a global role, or a company/role pair contains the search text. For
        /// example, "adm" matches a user whose Roles holds "admin". The rule assumes Roles and
        /// EmpresasRoles are never null.
        /// </summary>
        private IEnumerable<UsuarioManagerDTO> UsuariosFiltrados
        {
            get
            {
                if (string.IsNullOrWhiteSpace(busqueda))
                {
                    return usuarios;
                }

                return usuarios.Where(x =>
                    Contiene(x.Email) ||
                    Contiene(x.Nombre) ||
                    Contiene(x.Empresa) ||
                    x.Roles.Any(Contiene) ||
                    x.EmpresasRoles.Any(y => Contiene(y.Empresa) || Contiene(y.Rol)));
            }
        }

        /// <summary>
        /// Wraps the page in a Card whose header and body are supplied as RenderFragment delegates,
        /// so both are rebuilt on every render from the current field values.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BrimezoBlazor.Componentes.Card.Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<BrimezoBlazor.Componentes.Card.CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header bg-light");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)RenderCabecera);
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(6, "\n");
                tarjeta.OpenComponent<BrimezoBlazor.Componentes.Card.CardContenido>(7);
                tarjeta.AddComponentParameter(8, "Class", "card-body");
                tarjeta.AddAttribute(9, "ChildContent", (RenderFragment)RenderContenido);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Draws the title, subtitle and a refresh button whose click runs the full Cargar reload.
        /// </summary>
        private void RenderCabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row align-items-center");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            RenderTexto(builder, 4, BrimezoBlazor.Enum.Typo.h5, "mb-0", "Administrador de usuarios");
            builder.AddMarkupContent(5, "\n");
            RenderTexto(builder, 6, BrimezoBlazor.Enum.Typo.body2, "text-600 mb-0", "Asigna empresas, roles y permisos de acceso.");
            builder.CloseElement();

            builder.AddMarkupContent(7, "\n");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col-auto");
            builder.OpenComponent<BrimezoBlazor.Componentes.Boton.Boton>(10);
            builder.AddComponentParameter(11, "Class", "btn btn-falcon-default btn-sm");
            builder.AddComponentParameter(12, "ButtonType", BrimezoBlazor.Enum.ButtonType.Button);
            builder.AddComponentParameter(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cargar));
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(contenido =>
            {
                // Passing null text renders only the icon class, with no child content.
                RenderTexto(contenido, 0, BrimezoBlazor.Enum.Typo.normal, "fas fa-sync-alt mr-1", null);
                contenido.AddMarkupContent(1, "Actualizar\n");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders the search box, the new-role form and the users table, or only a loading line
        /// while cargando is true.
        /// </summary>
        private void RenderContenido(RenderTreeBuilder builder)
        {
            if (cargando)
            {
                RenderTexto(builder, 0, BrimezoBlazor.Enum.Typo.body1, null, "Cargando usuarios...");
                return;
            }

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "row mb-3");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-lg-8 mb-2");
            builder.OpenElement(5, "input");
            builder.AddAttribute(6, "class", "form-control form-control-sm");
            builder.AddAttribute(7, "placeholder", "Buscar usuario por correo, nombre, empresa o rol");
            // The value, oninput binder and SetUpdatesAttributeName together form two-way binding,
            // so busqueda changes and the table refilters on each keystroke.
            builder.AddAttribute(8, "value", BindConverter.FormatValue(busqueda));
            builder.AddAttribute(9, "oninput", EventCallback.Factory.CreateBinder(this, valor => busqueda = valor, busqueda));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(10, "\n");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "col-lg-4 mb-2");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "input-group input-group-sm");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "class", "form-control");
            builder.AddAttribute(17, "placeholder", "Nuevo rol o permiso");
            builder.AddAttribute(18, "value", BindConverter.FormatValue(nuevoRol));
            // Because this binder listens to onchange, nuevoRol is only updated when the input
            // fires its change event.
            builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, valor => nuevoRol = valor, nuevoRol));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "input-group-append");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "btn btn-primary");
            builder.AddAttribute(25, "type", "button");
            // CrearRol reads nuevoRol, so the text must already be committed through the change
            // event.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CrearRol));
            builder.AddContent(27, "Crear");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "table-responsive");
            builder.OpenElement(30, "table");
            builder.AddAttribute(31, "class", "table table-sm table-hover mb-0");
            builder.AddMarkupContent(32,
                "<thead class=\"thead-light\"><tr><th>Usuario</th>\n" +
                "<th>Empresa activa</th>\n" +
                "<th>Empresas, roles y permisos</th>\n" +
                "<th class=\"text-right\">Acciones</th></tr></thead>\n");
            builder.OpenElement(33, "tbody");
            // Each user row gets its own region, so the sequence numbers inside RenderFila restart
            // at zero without clashing across rows.
            foreach (var usuario in UsuariosFiltrados)
            {
                builder.OpenRegion(34);
                RenderFila(builder, usuario);
                builder.CloseRegion();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds one table row with four cells: identity, active company selector, company/role
        /// badges with assign controls, and actions. It reads rolesSeleccionados and
        /// empresasSeleccionadas by the user's UserId.
        /// </summary>
        private void RenderFila(RenderTreeBuilder builder, UsuarioManagerDTO usuario)
        {
            builder.OpenElement(0, "tr");

            builder.OpenElement(1, "td");
            builder.AddAttribute(2, "class", "align-middle");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "font-weight-semi-bold");
            builder.AddContent(5, usuario.Email);
            builder.CloseElement();
            builder.AddMarkupContent(6, "\n");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "text-600 fs--1");
            // Falls back to a fixed label when the name is null or whitespace.
            builder.AddContent(9, !string.IsNullOrWhiteSpace(usuario.Nombre) ? usuario.Nombre : "Sin nombre");
            builder.CloseElement();
            if (!usuario.EsActivo)
            {
                builder.AddMarkupContent(10, "<span class=\"badge badge-soft-warning\">Inactivo</span>");
            }
            builder.CloseElement();

            builder.AddMarkupContent(11, "\n");

            builder.OpenElement(12, "td");
            builder.AddAttribute(13, "class", "align-middle");
            builder.AddAttribute(14, "style", "min-width: 220px;");
            builder.OpenElement(15, "select");
            builder.AddAttribute(16, "class", "form-control form-control-sm");
            // This select is not bound to a field; it always shows the user's stored InquilinoId,
            // and any change is sent right away through ActualizarEmpresa.
            builder.AddAttribute(17, "value", EmpresaSeleccionada(usuario));
            builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => ActualizarEmpresa(usuario, e.Value?.ToString())));
            builder.OpenElement(19, "option");
            // The blank option has an empty value, which makes ActualizarEmpresa fail its Guid
            // parse and show an error instead of sending a request.
            builder.AddAttribute(20, "value");
            builder.AddContent(21, "Seleccionar empresa");
            builder.CloseElement();
            foreach (var empresa in empresas)
            {
                builder.OpenElement(22, "option");
                builder.AddAttribute(23, "value", empresa.InquilinoId);
                builder.AddContent(24, empresa.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "text-600 fs--1 mt-1");
            builder.AddContent(28, !string.IsNullOrWhiteSpace(usuario.Empresa) ? usuario.Empresa : "Sin empresa asignada");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(29, "\n");

            builder.OpenElement(30, "td");
            builder.AddAttribute(31, "class", "align-middle");
            // Company/role pairs take priority; global roles show only when the user has no pairs,
            // and "Sin roles" only when both are empty.
            if (usuario.EmpresasRoles.Any())
            {
                foreach (var empresaRol in usuario.EmpresasRoles)
                {
                    builder.OpenElement(32, "span");
                    builder.AddAttribute(33, "class", "badge badge-soft-primary mr-1 mb-1");
                    builder.AddContent(34, empresaRol.Empresa);
                    builder.AddContent(35, ": ");
                    builder.AddContent(36, empresaRol.Rol);
                    if (empresaRol.EsPredeterminada)
                    {
                        // An asterisk marks the pair flagged as the user's default company.
                        builder.AddMarkupContent(37, "<span> *</span>");
                    }
                    builder.CloseElement();
                }
            }
            else if (usuario.Roles.Any())
            {
                foreach (var rol in usuario.Roles)
                {
                    builder.OpenElement(38, "span");
                    builder.AddAttribute(39, "class", "badge badge-soft-secondary mr-1 mb-1");
                    builder.AddContent(40, rol);
                    builder.AddContent(41, " global");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(42, "<span class=\"text-600 fs--1\">Sin roles</span>");
            }

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "form-inline mt-2");

            builder.OpenElement(45, "select");
            builder.AddAttribute(46, "class", "form-control form-control-sm mr-2 mb-1");
            // The indexer throws if the UserId is missing, so every rendered user must have an
            // entry; Cargar builds both dictionaries from the same list the rows come from.
            builder.AddAttribute(47, "value", BindConverter.FormatValue(empresasSeleccionadas[usuario.UserId]));
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this,
                valor => empresasSeleccionadas[usuario.UserId] = valor,
                empresasSeleccionadas[usuario.UserId]));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value");
            builder.AddContent(51, "Empresa");
            builder.CloseElement();
            foreach (var empresa in empresas)
            {
                builder.OpenElement(52, "option");
                builder.AddAttribute(53, "value", empresa.InquilinoId);
                builder.AddContent(54, empresa.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(55, "\n");

            builder.OpenElement(56, "select");
            builder.AddAttribute(57, "class", "form-control form-control-sm mr-2 mb-1");
            builder.AddAttribute(58, "value", BindConverter.FormatValue(rolesSeleccionados[usuario.UserId]));
            builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this,
                valor => rolesSeleccionados[usuario.UserId] = valor,
                rolesSeleccionados[usuario.UserId]));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(60, "option");
            builder.AddAttribute(61, "value");
            builder.AddContent(62, "Rol o permiso");
            builder.CloseElement();
            foreach (var rol in roles)
            {
                builder.OpenElement(63, "option");
                // The role name serves as the option value, and that name is what EditarEmpresaRol
                // sends as RoleId.
                builder.AddAttribute(64, "value", rol.Nombre);
                builder.AddContent(65, rol.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(66, "\n");

            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "type", "button");
            builder.AddAttribute(69, "class", "btn btn-success btn-sm mr-1 mb-1");
            // Assign and Predeterminada share the same company and role selections; only the
            // predeterminada flag differs, false here and true on the third button.
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AsignarEmpresaRol(usuario, false)));
            builder.AddMarkupContent(71, "<span class=\"fas fa-plus mr-1\"></span>Asignar\n");
            builder.CloseElement();

            builder.AddMarkupContent(72, "\n");

            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            builder.AddAttribute(75, "class", "btn btn-outline-danger btn-sm mr-1 mb-1");
            // Removal uses the same two selections as assignment to identify the pair.
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoverEmpresaRol(usuario)));
            builder.AddMarkupContent(77, "<span class=\"fas fa-minus mr-1\"></span>Remover\n");
            builder.CloseElement();

            builder.AddMarkupContent(78, "\n");

            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "type", "button");
            builder.AddAttribute(81, "class", "btn btn-falcon-default btn-sm mb-1");
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AsignarEmpresaRol(usuario, true)));
            builder.AddMarkupContent(83, "\nPredeterminada\n");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(84, "\n");

            builder.OpenElement(85, "td");
            builder.AddAttribute(86, "class", "align-middle text-right");
            builder.OpenElement(87, "a");
            builder.AddAttribute(88, "class", "btn btn-falcon-default btn-sm mr-1");
            // Relative link to the edit page for this user, built from the UserId.
            builder.AddAttribute(89, "href", "editar-usuario/" + usuario.UserId);
            builder.AddContent(90, "Vista anterior");
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n");
            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "type", "button");
            builder.AddAttribute(94, "class", "btn btn-falcon-danger btn-sm");
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarUsuario(usuario)));
            builder.AddMarkupContent(96, "<span class=\"fas fa-trash\"></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Wraps a Texto component in its own region so callers can pass any single sequence
        /// number. Class and child content are added only when they are non-null, which lets an
        /// icon-only call pass null text.
        /// </summary>
        private static void RenderTexto(RenderTreeBuilder builder, int secuencia, BrimezoBlazor.Enum.Typo typo, string clase, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<BrimezoBlazor.Componentes.Tipografia.Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            if (clase != null)
            {
                builder.AddComponentParameter(2, "Class", clase);
            }
            if (texto != null)
            {
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The first render happens during the awaits inside Cargar, so the loading text shows
        /// until the data arrives.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Cargar();
        }

        /// <summary>
        /// Sends the three GET requests one after another, then clears the loading flag before
        /// checking for errors. On the first failed response it shows that body and returns, so the
        /// previous lists and selections stay as they were. Otherwise it replaces all lists and
        /// rebuilds both selection dictionaries, which discards any pending dropdown choices.
        /// </summary>
        private async Task Cargar()
        {
            cargando = true;
            var usuariosResponse = await repositorio.Get<List<UsuarioManagerDTO>>("api/Usuarios/manager");
            var rolesResponse = await repositorio.Get<List<RolDTO>>("api/Usuarios/roles");
            var empresasResponse = await repositorio.Get<List<EmpresaUsuarioDTO>>("api/Usuarios/empresas");
            cargando = false;

            if (usuariosResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await usuariosResponse.GetBody());
                return;
            }

            if (rolesResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await rolesResponse.GetBody());
                return;
            }

            if (empresasResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await empresasResponse.GetBody());
                return;
            }

            // A null body is treated as an empty list, so the rendering loops never see null.
            usuarios = usuariosResponse.Response ?? new List<UsuarioManagerDTO>();
            roles = rolesResponse.Response ?? new List<RolDTO>();
            empresas = empresasResponse.Response ?? new List<EmpresaUsuarioDTO>();
            // ToDictionary throws if two users share a UserId.
            rolesSeleccionados = usuarios.ToDictionary(x => x.UserId, x => string.Empty);
            // Each assign dropdown is preselected with the user's active company, or empty when
            // the user has none.
            empresasSeleccionadas = usuarios.ToDictionary(x => x.UserId, x => x.InquilinoId?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Rejects a null or whitespace name before posting. On success it clears the input and
        /// reloads, so the new role appears in every row's role dropdown.
        /// </summary>
        private async Task CrearRol()
        {
            if (string.IsNullOrWhiteSpace(nuevoRol))
            {
                await mostrarMensajes.MostrarMensajeError("Debe indicar el nombre del rol o permiso");
                return;
            }

            var response = await repositorio.Post("api/Usuarios/roles", new CrearRolDTO { Nombre = nuevoRol });
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }

            nuevoRol = string.Empty;
            await mostrarMensajes.MostrarMensajeExitoso("Rol o permiso creado");
            await Cargar();
        }

        /// <summary>
        /// Receives the raw option value from the change event; the value reaches the PUT only if
        /// it parses as a Guid.
        /// </summary>
        private async Task ActualizarEmpresa(UsuarioManagerDTO usuario, string inquilinoId)
        {
            // The empty option and a null event value both fail this parse, so no request is sent.
            if (!Guid.TryParse(inquilinoId, out Guid empresaId))
            {
                await mostrarMensajes.MostrarMensajeError("Debe seleccionar una empresa");
                return;
            }

            var response = await repositorio.Put("api/Usuarios/empresa", new ActualizarEmpresaUsuarioDTO
            {
                UserId = usuario.UserId,
                InquilinoId = empresaId
            });

            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso("Empresa actualizada");
            // Reloading refreshes the stored InquilinoId, which the row's select and the company
            // text below it display.
            await Cargar();
        }

        /// <summary>
        /// Sends the selected role to the global assign endpoint, with no company, through
        /// EditarRol.
        /// </summary>
        private async Task AsignarRol(UsuarioManagerDTO usuario)
        {
            await EditarRol(usuario, "api/Usuarios/asignarRol", "Rol o permiso asignado");
        }

        /// <summary>
        /// The predeterminada flag travels unchanged to EditarEmpresaRol and into EsPredeterminada.
        /// </summary>
        private async Task AsignarEmpresaRol(UsuarioManagerDTO usuario, bool predeterminada = false)
        {
            await EditarEmpresaRol(usuario, "api/Usuarios/empresa-rol", "Empresa y rol asignados", predeterminada);
        }

        /// <summary>
        /// Removal never sets the default flag, so EsPredeterminada is sent as false.
        /// </summary>
        private async Task RemoverEmpresaRol(UsuarioManagerDTO usuario)
        {
            await EditarEmpresaRol(usuario, "api/Usuarios/empresa-rol/remover", "Empresa y rol removidos");
        }

        /// <summary>
        /// Reads the row's company and role selections, falling back to empty strings when the
        /// UserId has no entry. It validates the company first, then the role. For example, with
        /// both blank only the company error shows. It posts the pair to the given url, and on
        /// success shows the message and reloads, which also resets the selections.
        /// </summary>
        private async Task EditarEmpresaRol(
            UsuarioManagerDTO usuario,
            string url,
            string mensaje,
            bool predeterminada = false)
        {
            var empresaSeleccionada = empresasSeleccionadas.ContainsKey(usuario.UserId)
                ? empresasSeleccionadas[usuario.UserId]
                : string.Empty;
            var rolSeleccionado = rolesSeleccionados.ContainsKey(usuario.UserId)
                ? rolesSeleccionados[usuario.UserId]
                : string.Empty;

            // An empty or non-Guid selection stops here before any request is made.
            if (!Guid.TryParse(empresaSeleccionada, out Guid empresaId))
            {
                await mostrarMensajes.MostrarMensajeError("Debe seleccionar una empresa");
                return;
            }

            if (string.IsNullOrWhiteSpace(rolSeleccionado))
            {
                await mostrarMensajes.MostrarMensajeError("Debe seleccionar un rol o permiso");
                return;
            }

            // RoleId carries the role name taken from the dropdown value.
            var response = await repositorio.Post(url, new EditarUsuarioEmpresaRolDTO
            {
                UserId = usuario.UserId,
                InquilinoId = empresaId,
                RoleId = rolSeleccionado,
                EsPredeterminada = predeterminada
            });

            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso(mensaje);
            await Cargar();
        }

        private async Task RemoverRol(UsuarioManagerDTO usuario)
        {
            await EditarRol(usuario, "api/Usuarios/removerRol", "Rol o permiso removido");
        }

        /// <summary>
        /// Like EditarEmpresaRol but without a company: only a non-blank role selection is
        /// required, and it is posted with the UserId to the given url.
        /// </summary>
        private async Task EditarRol(UsuarioManagerDTO usuario, string url, string mensaje)
        {
            var rolSeleccionado = rolesSeleccionados.ContainsKey(usuario.UserId)
                ? rolesSeleccionados[usuario.UserId]
                : string.Empty;

            if (string.IsNullOrWhiteSpace(rolSeleccionado))
            {
                await mostrarMensajes.MostrarMensajeError("Debe seleccionar un rol o permiso");
                return;
            }

            var response = await repositorio.Post(url, new EditarRolDTO
            {
                UserId = usuario.UserId,
                RoleId = rolSeleccionado
            });

            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso(mensaje);
            await Cargar();
        }

        /// <summary>
        /// Asks for confirmation through the JS Confirm helper with a question-type dialog; any
        /// answer other than true stops before the DELETE.
        /// </summary>
        private async Task BorrarUsuario(UsuarioManagerDTO usuario)
        {
            var confirmar = await JS.Confirm(
                "Confirmar",
                $"¿Desea borrar este usuario: {usuario.Email}?",
                IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);

            if (!confirmar)
            {
                return;
            }

            // The UserId is placed directly in the path. On success there is no message, only a
            // reload that drops the user from the table.
            var response = await repositorio.Delete($"/api/Usuarios/{usuario.UserId}");
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }

            await Cargar();
        }

        /// <summary>
        /// Converts the nullable company id to the select's value string; empty selects the blank
        /// option.
        /// </summary>
        private string EmpresaSeleccionada(UsuarioManagerDTO usuario)
        {
            return usuario.InquilinoId?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Case-insensitive ordinal substring test that is false for a blank value or a blank
        /// search. For example, busqueda "ACME" matches the company "Acme SA". It serves as the
        /// predicate for both the scalar fields and the role collections in UsuariosFiltrados.
        /// </summary>
        private bool Contiene(string valor)
        {
            return !string.IsNullOrWhiteSpace(valor) &&
                !string.IsNullOrWhiteSpace(busqueda) &&
                valor.IndexOf(busqueda, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
