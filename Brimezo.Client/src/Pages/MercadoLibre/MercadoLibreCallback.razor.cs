/*
 * Finishes the seller-account authorization redirect. On the first parameter pass it checks the
 * query's error, code and state values, posts code and state to the server, and on success
 * replaces this history entry with the marketplace page. On any failure it shows a message and a
 * back link, and removes the query string from the URL.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.MercadoLibre;

[Authorize(Roles = "admin")]
[Route("/mercadolibre/callback")]
public class MercadoLibreCallback : ComponentBase
{
    /// <summary>
    /// This is the only text in the status paragraph, and each failure path overwrites it before
    /// the back link appears.
    /// </summary>
    private string message = "Conectando tu cuenta…";
    /// <summary>
    /// Blazor calls OnParametersSetAsync again when FinishWithError navigates to this route without
    /// a query. The started guard stops that second pass from posting again or replacing the
    /// server's message.
    /// </summary>
    private bool started;
    private bool finished;

    [SupplyParameterFromQuery(Name = "code")]
    public string Code { get; set; }

    [SupplyParameterFromQuery(Name = "state")]
    public string State { get; set; }

    [SupplyParameterFromQuery(Name = "error")]
    public string Error { get; set; }

    [Inject] private NavigationManager Navigation { get; set; }
    [Inject] private IRepositorio Repository { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Conectar Mercado Libre")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body");
        builder.AddMarkupContent(8, "<h1 class=\"h4\">Conectar Mercado Libre</h1>\n    ");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "role", "status");
        builder.AddContent(11, message);
        builder.CloseElement();
        // The link only appears after a failure, because success navigates away.
        if (finished)
        {
            builder.AddMarkupContent(12, "<a class=\"btn btn-primary\" href=\"mercadolibre\">Volver a Mercado Libre</a>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (started) return;
        started = true;

        // An error value, or a missing code or state, skips the server call.
        if (!string.IsNullOrWhiteSpace(Error) || string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(State))
        {
            message = "No se completó la autorización. Vuelve a Mercado Libre e inicia la conexión de nuevo.";
            FinishWithError();
            return;
        }

        try
        {
            var result = await Repository.Post("api/mercadolibre/callback", new MercadoLibreCallbackDTO { Code = Code, State = State });
            if (result.Error)
            {
                message = await result.GetBody();
                FinishWithError();
                return;
            }

            // replace: true keeps the callback URL, with its used code, out of the back history.
            Navigation.NavigateTo("mercadolibre", replace: true);
        }
        catch (Exception)
        {
            message = "No se pudo completar la conexión. Intenta de nuevo.";
            FinishWithError();
        }
    }

    private void FinishWithError()
    {
        finished = true;
        // Navigation happens only while a query is present, so the query-free reload this causes
        // doesn't navigate again.
        if (!string.IsNullOrEmpty(new Uri(Navigation.Uri).Query))
            Navigation.NavigateTo("mercadolibre/callback", replace: true);
    }
}
