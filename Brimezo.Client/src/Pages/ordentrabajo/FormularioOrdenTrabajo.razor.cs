/*
 * Runs the admin form for creating or editing a work order. On load it fetches the client and user
 * lists, and in edit mode it also fetches the existing order. The form binds straight to one
 * shared OrdenTrabajo object. UsuarioAsignado mirrors OrdenTrabajo.AsignadoUserId so the user
 * picker can bind to a whole user. Saving first checks that a subject, client or contact is given,
 * then sends a PUT when editing or a POST when creating, and navigates away on success.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Microsoft.AspNetCore.Components.Forms;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.DTOs;
using NEvaldas.Blazor.Select2;

namespace Brimezo.Client.Pages.ordentrabajo
{
    [Authorize(Roles = "admin")]
    [Route("/formulario-orden-trabajo")]
    [Route("/formulario-orden-trabajo/{OrdenTrabajoId:guid}")]
    public partial class FormularioOrdenTrabajo
    {
        /// <summary>
        /// Starts new orders as Pendiente; in edit mode the fetched order replaces this object
        /// entirely.
        /// </summary>
        private Brimezo.Shared.Models.Ordenes.OrdenTrabajo OrdenTrabajo { get; set; } = new Brimezo.Shared.Models.Ordenes.OrdenTrabajo { Estado = EstadoOrdenTrabajo.Pendiente };
        private List<Cliente> ListaClientes { get; set; } = new List<Cliente>();
        private List<UsuarioDTO> ListaUsuarios { get; set; } = new List<UsuarioDTO>();

        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        [Parameter] public Guid? OrdenTrabajoId { get; set; }

        /// <summary>
        /// The selected user object for the picker; SeleccionarAsignado keeps it in step with the
        /// order's AsignadoUserId.
        /// </summary>
        private UsuarioDTO UsuarioAsignado { get; set; }

        /// <summary>
        /// True only on the route carrying a guid; the plain route leaves the parameter null.
        /// </summary>
        private bool EsEditar => OrdenTrabajoId.HasValue;

        protected override async Task OnInitializedAsync()
        {
            // If the request fails, the list stays empty and no message is shown.
            var respClientes = await repositorio.Get<List<Cliente>>("api/Cliente");
            if (!respClientes.Error)
            {
                ListaClientes = respClientes.Response;
            }

            // This must finish before the order lookup below, because the assigned user is matched
            // against this list.
            var respUsuarios = await repositorio.Get<List<UsuarioDTO>>("api/Usuarios/Sinpaginacion");
            if (!respUsuarios.Error)
            {
                // A null response becomes an empty list, so the markup's Count check and the
                // FirstOrDefault match cannot hit null.
                ListaUsuarios = respUsuarios.Response ?? new List<UsuarioDTO>();
            }


            if (EsEditar)
            {
                var respOrden = await repositorio.Get<Brimezo.Shared.Models.Ordenes.OrdenTrabajo>($"api/OrdenTrabajo/{OrdenTrabajoId}");

                // If the request fails, the form keeps the default new order.
                if (!respOrden.Error)
                {
                    OrdenTrabajo = respOrden.Response;
                    // If the id is null or matches no user, this stays null and the picker shows
                    // its placeholder.
                    UsuarioAsignado = ListaUsuarios.FirstOrDefault(u => u.UserId == OrdenTrabajo.AsignadoUserId);
                }
            }
        }


        private void SeleccionarAsignado(UsuarioDTO u)
        {
            UsuarioAsignado = u;
            // Clearing the selection with null also clears the stored id.
            OrdenTrabajo.AsignadoUserId = u?.UserId;
        }

        // <summary>Texto a mostrar de un usuario: prioriza nombre; cae a email y luego userId.</summary>
        private string EtiquetaUsuario(UsuarioDTO usuario)
        {
            // priorizar NOMBRE y caer a email solo si el nombre está vacío.
            var principal = string.IsNullOrWhiteSpace(usuario.Nombre) ? usuario.Email : usuario.Nombre;
            // If Nombre and Email are both blank, the result is UserId. Nombre "Ana" with Email
            // "a@x" gives "Ana (a@x)". A blank Nombre with Email "a@x" gives just "a@x".
            if (string.IsNullOrWhiteSpace(principal)) return usuario.UserId;
            if (!string.IsNullOrWhiteSpace(usuario.Email) && principal != usuario.Email)
                return $"{principal} ({usuario.Email})";
            return principal;
        }

        private async Task Guardar()
        {
            // Rejects the order only when all three are empty. This runs after data-annotation
            // validation, because Guardar is the form's valid-submit handler.
            if (string.IsNullOrWhiteSpace(OrdenTrabajo.Asunto)
                && OrdenTrabajo.Cliente == null
                && string.IsNullOrWhiteSpace(OrdenTrabajo.NombreContacto))
            {
                await mostrarMensajes.MostrarMensajeError("Captura al menos un asunto, un cliente o un contacto");
                return;
            }

            if (EsEditar)
            {
                var resp = await repositorio.Put<Brimezo.Shared.Models.Ordenes.OrdenTrabajo>("api/OrdenTrabajo", OrdenTrabajo);
                if (!resp.Error)
                {
                    await mostrarMensajes.MostrarMensajeExitoso("Orden de trabajo actualizada");
                    // Uses the id held on the loaded order to open its detail page.
                    navigationManager.NavigateTo($"/detalles-orden-trabajo/{OrdenTrabajo.OrdenTrabajoId}");
                }
                else
                {
                    // Shows the server's response body as the error and leaves the user on the
                    // form with their input intact.
                    await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                }
            }
            else
            {
                var resp = await repositorio.Post<Brimezo.Shared.Models.Ordenes.OrdenTrabajo>("api/OrdenTrabajo", OrdenTrabajo);
                if (!resp.Error)
                {
                    await mostrarMensajes.MostrarMensajeExitoso("Orden de trabajo creada");
                    navigationManager.NavigateTo("/ordenes-trabajo");
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                }
            }
        }

        /// <summary>
        /// Leaves without saving, so any unsaved edits are discarded.
        /// </summary>
        private void Cancelar() => navigationManager.NavigateTo("/ordenes-trabajo");

    }
}
