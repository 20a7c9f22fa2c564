/*
 * Lets an admin pick a role and assign it to, or remove it from, the user whose id comes from the
 * route. On initialization the role list is fetched from api/Usuarios/roles into roles, which
 * RenderContenido turns into options of a select bound to rolSeleccionado. Both buttons go through
 * EditarRol, which refuses to post while the placeholder is selected. Otherwise it posts an
 * EditarRolDTO to the chosen endpoint and shows either the error response body or a success
 * message through IMostrarMensaje.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.usuarios
{
    [Authorize(Roles = "admin")]
    [Route("/editar-usuario/{UserId}")]
    public class Editar_Usuario : ComponentBase
    {
        [Parameter] public string UserId { get; set; }

        private List<RolDTO> roles = new List<RolDTO>();

        /// <summary>
        /// "0" is the value of the Seleccionar Rol placeholder option, and EditarRol refuses to
        /// post while the field still holds it.
        /// </summary>
        private string rolSeleccionado = "0";

        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject]
        private IRepositorio repositorio { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cardBuilder =>
            {
                cardBuilder.OpenComponent<CardCabecera>(3);
                cardBuilder.AddAttribute(4, "Class", "card-header");
                cardBuilder.AddAttribute(5, "ChildContent", (RenderFragment)RenderCabecera);
                cardBuilder.CloseComponent();

                cardBuilder.OpenComponent<CardContenido>(6);
                cardBuilder.AddAttribute(7, "Class", "card-body border-top");
                cardBuilder.AddAttribute(8, "ChildContent", (RenderFragment)RenderContenido);
                cardBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Each RenderFragment writes into its own builder with its own sequence space. That is why
        /// numbering restarts at 0 here and in RenderContenido without clashing with the Card
        /// frames.
        /// </summary>
        private void RenderCabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            builder.OpenComponent<Texto>(4);
            builder.AddAttribute(5, "Typo", Typo.h5);
            builder.AddAttribute(6, "Class", "mb-0");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(textoBuilder => textoBuilder.AddContent(0, "Usuarios")));
            builder.CloseComponent();
            builder.AddMarkupContent(8, "<br>");
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderContenido(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-inline");

            builder.OpenElement(2, "select");
            builder.AddAttribute(3, "class", "form-control mb-2 mr-sm-2");
            // These three calls do by hand what @bind does. The select's value is formatted from
            // rolSeleccionado, and the change binder writes the chosen option's value back into
            // the field. SetUpdatesAttributeName tells the renderer that onchange updates value,
            // keeping DOM and field in step across re-renders.
            builder.AddAttribute(4, "value", BindConverter.FormatValue(rolSeleccionado));
            builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, valor => rolSeleccionado = valor, rolSeleccionado));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(6, "option");
            builder.AddAttribute(7, "value", "0");
            builder.AddContent(8, "Seleccionar Rol");
            builder.CloseElement();
            // The list is empty on the first render and fills once OnInitializedAsync completes
            // and the component renders again. Each option's value is the role's Nombre, so that
            // name is what EditarRol later sends as RoleId.
            foreach (var item in roles)
            {
                builder.OpenElement(9, "option");
                builder.AddAttribute(10, "value", item.Nombre);
                builder.AddContent(11, item.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenComponent<Boton>(12);
            builder.AddAttribute(13, "Class", "btn btn-success mb-2 mr-sm-2");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AsignarRol));
            builder.AddAttribute(15, "ChildContent", ContenidoBoton("fas fa-arrow-right mr-1", " Asignar Rol"));
            builder.CloseComponent();

            builder.OpenComponent<Boton>(16);
            builder.AddAttribute(17, "Class", "btn btn-danger mb-2 mr-sm-2");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoverRol));
            builder.AddAttribute(19, "ChildContent", ContenidoBoton("fas fa-trash mr-1", "Rol"));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private static RenderFragment ContenidoBoton(string icono, string texto) => builder =>
        {
            builder.OpenComponent<Texto>(0);
            builder.AddAttribute(1, "Typo", Typo.normal);
            builder.AddAttribute(2, "Class", icono);
            builder.AddAttribute(3, "data-fa-transform", "shrink-3");
            builder.CloseComponent();
            builder.AddContent(4, texto);
        };

        protected override async Task OnInitializedAsync()
        {
            var Response = await repositorio.Get<List<RolDTO>>("api/Usuarios/roles");
            // On failure the response body becomes the error message and roles keeps its empty
            // list, so the select offers only the placeholder.
            if (Response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await Response.GetBody());
            }
            else
            {
                roles = Response.Response;
            }
        }

        private async Task AsignarRol()
        {
            await EditarRol("api/Usuarios/asignarRol");
        }

        private async Task RemoverRol()
        {
            await EditarRol("api/Usuarios/removerRol");
        }

        private async Task EditarRol(string url)
        {
            // Guard against the placeholder: with nothing chosen, no request is made and only an
            // error message is shown.
            if (rolSeleccionado == "0")
            {
                await mostrarMensajes.MostrarMensajeError("Debe seleccionar un rol");
                return;
            }

            // UserId is used as taken from the route segment. The selection is not reset after the
            // post, so another click repeats the same operation with the same role.
            var editarRolDTO = new EditarRolDTO() { RoleId = rolSeleccionado, UserId = UserId };
            var response = await repositorio.Post(url, editarRolDTO);

            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Operación realizada");
            }
        }
    }
}
