/*
 * Shown by the router when a page needs a signed-in user and there is none: it sends the browser
 * to the login page, which returns to the current page after signing in.
 */
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;

namespace Brimezo.Client.Shared
{
    public class RedirigirALogin : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; }

        protected override void OnInitialized()
        {
            navigationManager.NavigateTo(navigationManager.ConRetornoActual("login"));
        }
    }
}
