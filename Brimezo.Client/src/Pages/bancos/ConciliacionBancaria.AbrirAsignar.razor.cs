/*
 * Opens the assignment dialog for a bank movement, clears any earlier selection, fetches the
 * customer list once from the API and preselects the suggested customer before re-rendering.
 */
using Microsoft.AspNetCore.Components;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.bancos
{
    public partial class ConciliacionBancaria : ComponentBase
    {
        private async Task modalAsignarOpenClick(SugerenciaConciliacionDTO sug, MovimientoBancarioDTO mov)
        {
            MovimientoAsignar = mov;
            // Resetting the customer and documents keeps the previous movement's choices out of
            // the reopened dialog.
            ClienteAsignar = null;
            DocumentosAsignar = new List<DocumentoAsignable>();
            ModalAsignarVisible = true;

            // Asegurar que la lista de clientes está cargada
            if (Clientes == null)
            {
                var respCli = await repositorio.Get<List<Cliente>>($"api/Cliente");
                // If the request fails, Clientes stays null, so preselection is skipped and the
                // next opening retries the load.
                if (!respCli.Error)
                    Clientes = respCli.Response ?? new List<Cliente>();
            }

            // Preseleccionar cliente si el motor lo detectó
            if (sug?.ClienteId.HasValue == true && Clientes != null)
            {
                // If the suggested Id is not in the list, nothing is preselected and the dialog
                // opens empty.
                var cli = Clientes.FirstOrDefault(c => c.ClienteId == sug.ClienteId!.Value);
                if (cli is not null)
                    await ClienteAsignarCambiado(cli);
            }

            StateHasChanged();
        }
    }
}
