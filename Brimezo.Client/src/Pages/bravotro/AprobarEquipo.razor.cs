/*
 * Approval page that BravoTro opens in the browser (/bravotro?code=...). An administrator checks
 * the code the device shows, picks the company, names the device and chooses its site, role,
 * printing duty and restaurant address; the approval is posted to api/bravotro/pairing/approve and
 * the device picks it up on its next poll. Role names travel as the BravoTro.Core DeviceRole names.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;

namespace Brimezo.Client.Pages.bravotro;

[Authorize(Roles = "admin")]
[Route("/bravotro")]
public partial class AprobarEquipo : ComponentBase
{
    [Inject] private IRepositorio repositorio { get; set; }
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; }

    [SupplyParameterFromQuery(Name = "code")]
    public string Code { get; set; }

    /// <summary>Funciones de BravoTro.Core.DeviceRole, con el nombre que muestra BravoTro.</summary>
    private static readonly Dictionary<string, string> Funciones = new()
    {
        { "Cashier", "Caja" },
        { "Waiter", "Mesero" },
        { "Kitchen", "Cocina" },
        { "RestaurantServer", "Servidor de restaurante" },
        { "Office", "Oficina" },
        { "Support", "Soporte" },
    };

    private readonly SolicitudAprobacion _solicitud = new();
    private List<EmpresaEquipo> _empresas = new();
    private bool _enviando;
    private bool _aprobado;

    protected override async Task OnInitializedAsync()
    {
        _solicitud.Code = Code;
        var respuesta = await repositorio.Get<List<EmpresaEquipo>>("api/bravotro/companies");
        if (respuesta.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            return;
        }
        _empresas = respuesta.Response ?? new();
        _solicitud.TenantId = _empresas.FirstOrDefault()?.TenantId ?? Guid.Empty;
    }

    private async Task Aprobar()
    {
        if (string.IsNullOrWhiteSpace(_solicitud.Code) || string.IsNullOrWhiteSpace(_solicitud.DeviceName))
        {
            await mostrarMensajes.MostrarMensajeError("Escribe el código y el nombre del equipo.");
            return;
        }
        _enviando = true;
        try
        {
            _solicitud.RestaurantUrl = string.IsNullOrWhiteSpace(_solicitud.RestaurantUrl) ? null : _solicitud.RestaurantUrl.Trim();
            var respuesta = await repositorio.Post("api/bravotro/pairing/approve", _solicitud);
            if (respuesta.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                return;
            }
            _aprobado = true;
            await mostrarMensajes.MostrarMensajeExitoso("Equipo autorizado.");
        }
        finally
        {
            _enviando = false;
        }
    }

    /// <summary>La forma de BravoTro.Core.PairingApproveRequest.</summary>
    private sealed class SolicitudAprobacion
    {
        public Guid TenantId { get; set; }
        public string Code { get; set; }
        public string DeviceName { get; set; }
        public string SiteName { get; set; }
        public string Role { get; set; } = "Cashier";
        public bool HandlesPrinting { get; set; }
        public string RestaurantUrl { get; set; }
    }

    /// <summary>La forma de BravoTro.Core.AppCompany.</summary>
    private sealed class EmpresaEquipo
    {
        public Guid TenantId { get; set; }
        public string Name { get; set; }
    }
}
