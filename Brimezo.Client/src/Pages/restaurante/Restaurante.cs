/*
 * The menu's "restaurante" entry: the restaurant screen is the server's own page (/restaurante-local/index.html,
 * the one BravoTro's restaurant window opens), so this route loads it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.Pages.restaurante
{
    [Authorize]
    [Route("/restaurante")]
    public class Restaurante : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; }

        protected override void OnInitialized() => navigationManager.NavigateTo("/restaurante-local/index.html", forceLoad: true);
    }
}
