/*
 * The side menu of MainLayout, drawn from the MenuNavegacion catalogue: the options the signed-in
 * user may see, first those without a section, then one collapsible section per group with its
 * options under their sub-headings (Apartado). The option that matches the current address is
 * marked active and its section stays open; the menu redraws on every navigation.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using System.Security.Claims;

namespace Brimezo.Client.Shared.Navegacion;

/// <summary>
/// Implements IDisposable so the LocationChanged subscription made in OnInitialized is dropped when
/// the component goes away.
/// </summary>
public class MenuLateral : ComponentBase, IDisposable
{
    [Inject] private NavigationManager navigationManager { get; set; }
    [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }

    /// <summary>
    /// Holds the options visible to the current user. It starts empty, so a render before the
    /// authentication state is known draws an empty menu.
    /// </summary>
    private List<OpcionMenu> opciones = new();
    /// <summary>
    /// Holds the ids of the sections the user opened by clicking. A section that holds the active
    /// option is open regardless of this set.
    /// </summary>
    private readonly HashSet<string> gruposAbiertos = new();

    protected override void OnInitialized()
    {
        navigationManager.LocationChanged += AlNavegar;
    }

    protected override async Task OnParametersSetAsync()
    {
        // A missing cascading authentication state leaves the menu empty instead of throwing. The
        // options are rebuilt each time parameters are set, including when the cascaded task
        // changes.
        ClaimsPrincipal usuario = AuthenticationStateTask == null ? null : (await AuthenticationStateTask).User;
        opciones = usuario == null ? new() : MenuNavegacion.ObtenerOpciones(usuario);
    }

    /// <summary>
    /// LocationChanged can be raised outside the renderer's dispatcher, so the re-render is queued
    /// through InvokeAsync. The redraw recomputes the active option from the new address.
    /// </summary>
    private void AlNavegar(object sender, LocationChangedEventArgs e) => InvokeAsync(StateHasChanged);

    private void AlternarGrupo(string grupoId)
    {
        // Toggles the section: Remove returns false when the id was absent, and then the id is
        // added.
        if (!gruposAbiertos.Remove(grupoId))
            gruposAbiertos.Add(grupoId);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var activa = MenuNavegacion.ObtenerActiva(opciones, navigationManager.ToBaseRelativePath(navigationManager.Uri));

        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "navbar navbar-vertical navbar-light menu-lateral");
        builder.OpenElement(2, "ul");
        builder.AddAttribute(3, "class", "navbar-nav flex-column");

        // Options with no group, and those whose group id matches none of MenuNavegacion.Grupos,
        // are drawn at the top level. An option with an unknown group is therefore still shown.
        foreach (var opcion in opciones.Where(x => x.GrupoId == null || MenuNavegacion.Grupos.All(g => g.Id != x.GrupoId)))
        {
            // The region gives AgregarOpcion its own sequence numbers, so its 0 to 8 do not clash
            // with the ones used here.
            builder.OpenRegion(4);
            AgregarOpcion(builder, opcion, opcion == activa);
            builder.CloseRegion();
        }

        foreach (var grupo in MenuNavegacion.Grupos)
        {
            var delGrupo = opciones.Where(x => x.GrupoId == grupo.Id).ToList();
            if (delGrupo.Count == 0)
                continue;
            // Because the active option forces its section open, clicking that section's heading
            // changes the set but leaves the section open until the address changes.
            bool abierto = gruposAbiertos.Contains(grupo.Id) || delGrupo.Contains(activa);

            builder.OpenElement(5, "li");
            builder.SetKey(grupo.Id);
            builder.AddAttribute(6, "class", "nav-item");
            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "class", abierto ? "nav-link dropdown-indicator" : "nav-link dropdown-indicator collapsed");
            builder.AddAttribute(9, "href", "javascript:void(0)");
            // An EventCallback bound to this component makes Blazor re-render it after the click,
            // which redraws the section open or closed.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AlternarGrupo(grupo.Id)));
            builder.AddMarkupContent(11, $"<span class=\"nav-link-icon {grupo.Icono}\"></span>");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "nav-link-text");
            builder.AddContent(14, grupo.Titulo);
            builder.CloseElement();
            builder.CloseElement();

            if (abierto)
            {
                builder.OpenElement(15, "ul");
                builder.AddAttribute(16, "class", "nav flex-column");
                string apartado = null;
                foreach (var opcion in delGrupo)
                {
                    // A heading is written each time the sub-heading differs from the previous
                    // option's. For options with Apartado A, A, null, A, it appears before the
                    // first and the fourth, so options that share a sub-heading get one heading
                    // only when they are adjacent.
                    if (opcion.Apartado != null && opcion.Apartado != apartado)
                    {
                        builder.OpenElement(17, "li");
                        builder.AddAttribute(18, "class", "navbar-vertical-label");
                        builder.AddContent(19, opcion.Apartado);
                        builder.CloseElement();
                    }
                    apartado = opcion.Apartado;
                    builder.OpenRegion(20);
                    AgregarOpcion(builder, opcion, opcion == activa);
                    builder.CloseRegion();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private static void AgregarOpcion(RenderTreeBuilder builder, OpcionMenu opcion, bool activa)
    {
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "nav-item");
        builder.OpenElement(2, "a");
        builder.AddAttribute(3, "class", activa ? "nav-link active" : "nav-link");
        builder.AddAttribute(4, "href", opcion.Href);
        builder.AddMarkupContent(5, $"<span class=\"nav-link-icon {opcion.Icono}\"></span>");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "nav-link-text");
        builder.AddContent(8, opcion.Titulo);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    public void Dispose()
    {
        // Without this, the NavigationManager would keep calling AlNavegar on a component that is
        // no longer rendered.
        navigationManager.LocationChanged -= AlNavegar;
    }
}
