/*
 * Restricts principals in the "cliente" role to actions of PortalClienteController.
 * ValidateTokenAsync fails JWT authentication for other endpoints, and InvokeAsync answers 403
 * without calling the next middleware.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Brimezo.Server.Controllers.Portal;

namespace Brimezo.Server.Middleware
{
    public class PortalAccessMiddleware
    {
        private readonly RequestDelegate next;

        public PortalAccessMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public static Task ValidateTokenAsync(TokenValidatedContext context)
        {
            if (context.Principal.IsInRole("cliente")
                && !EsEndpointDeCliente(context.HttpContext))
            {
                context.Fail("El token de cliente solo permite acceso al portal.");
            }

            return Task.CompletedTask;
        }

        private static bool EsEndpointDeCliente(HttpContext context)
        {
            // Returns false when no endpoint is selected or it is not a controller action, so
            // client tokens are refused there.
            return context.GetEndpoint()?.Metadata
                .GetMetadata<Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor>()
                ?.ControllerTypeInfo.AsType() == typeof(PortalClienteController);
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if (context.User.IsInRole("cliente") && !EsEndpointDeCliente(context))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            await next(context);
        }
    }
}
