/*
 * Code-behind for an admin-only page. On load it fetches bank accounts, per-account balances and
 * the ten latest transactions in parallel. The markup can then narrow the transaction list to one
 * account, reset it, or delete an account after a JavaScript confirmation. TodasTransacciones
 * keeps the loaded set, and the table renders UltimasTransacciones. Deleting relies on
 * TablaCuentasBancarias, which the markup's @ref assigns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Client.Pages.bancos
{
    [Authorize(Roles ="admin")]
    public partial class Indice_Bancos
    {
        /// <summary>
        /// Stays null when the accounts request fails or returns no body.
        /// </summary>
        public List<CuentasBancarias> CuentasBancarias { get; set; }
      
        TablaDiseño<CuentasBancarias> TablaCuentasBancarias;
        List<SaldoCuentaBancariasDTO> SaldosCuentas = new();
        List<TransaccionBancariaDTO> UltimasTransacciones = new();
        List<TransaccionBancariaDTO> TodasTransacciones = new();
        bool Cargando = true;

        [Inject]
        IJSRuntime JS { get; set; }
        [Inject] NavigationManager navigationManager { get; set; }
        [Inject]
        IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] IRepositorio repositorio { get; set; }

        protected override async Task OnInitializedAsync()
        {
            var taskCuentas = repositorio.Get<List<CuentasBancarias>>("api/CuentasBancarias");
            var taskSaldos = repositorio.Get<List<SaldoCuentaBancariasDTO>>("api/Pagos/saldos-por-cuenta");
            var taskTx = repositorio.Get<List<TransaccionBancariaDTO>>("api/Pagos/ultimas-transacciones?cantidad=10");

            // All three requests start before any await, so they run concurrently; the awaits
            // below only read finished results.
            await Task.WhenAll(taskCuentas, taskSaldos, taskTx);

            var cuentas = await taskCuentas;
            if (!cuentas.Error && cuentas.Response is not null)
                CuentasBancarias = cuentas.Response;

            var saldos = await taskSaldos;
            if (!saldos.Error && saldos.Response is not null)
                SaldosCuentas = saldos.Response;

            var tx = await taskTx;
            if (!tx.Error && tx.Response is not null)
            {
                TodasTransacciones = tx.Response;
                // Both fields share one list; filtering builds a new list with ToList, so
                // TodasTransacciones is never altered.
                UltimasTransacciones = tx.Response;
            }

            // Cleared even after failed requests, so the spinner always hides; failed sections
            // keep their empty defaults.
            Cargando = false;
        }

        private void FiltrarPorCuenta(Guid? cuentaId)
        {
            // A null id leaves the current view unchanged rather than clearing it.
            if (cuentaId == null) return;
            UltimasTransacciones = TodasTransacciones
                .Where(t => t.CuentasBancariasId == cuentaId)
                .ToList();
        }

        private void MostrarTodas()
        {
            // Restores the full loaded set of at most ten transactions.
            UltimasTransacciones = TodasTransacciones;
        }
        async Task BorrarCuentaBancaria(CuentasBancarias cuentasbancarias)
        {
            var mensaje = "¿Desea borrar este Cuenta: " + cuentasbancarias.Nombre + "?";
            var option = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (option)
            {
                var HttpResponse = await repositorio.Delete($"/api/CuentasBancarias/{cuentasbancarias.CuentasBancariasId}");
                if (HttpResponse.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await HttpResponse.GetBody());
                }
                else
                {
                    // Reached only on a successful delete; on error the response body is shown and
                    // the table is left as is.
                    await TablaCuentasBancarias.RefrescarAlBorrar();
                }
            }
        }

    }
}
