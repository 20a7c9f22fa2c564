/*
 * Creates a customer or supplier; the bool in the route decides which. The form appears only after
 * OnInitializedAsync has preset the record. The form reports the chosen concepts and any pending
 * tax-status document through two callbacks that simply store them. On valid submit, Crear posts
 * the record with its concepts, uploads the stored document using the id the server returns, and
 * then navigates away.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using System.Collections.Generic;

namespace Brimezo.Client.Pages.cliente;

/// <summary>
/// A route value of true means customer and false means supplier. A segment that is not a bool does
/// not match this route.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/crear-clientes/{ClienteOrProveedor:bool}")]
public class CrearCliente : ComponentBase
{
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private IRepositorio repositorio { get; set; }
    [Parameter]
    public bool ClienteOrProveedor { get; set; }
    private Cliente Cliente = new Cliente();
    /// <summary>
    /// Null until the form reports a selection. It is posted as is, so a client created without
    /// choosing concepts is sent with Conceptos null.
    /// </summary>
    private List<Concepto> ListaConceptosSeleccionados;
    /// <summary>
    /// Kept only in memory until the client exists, because the upload URL needs the new client's
    /// id.
    /// </summary>
    private CsfUploadDTO CsfDocumentoPendiente;

    private bool MostrarFormulario { get; set; } = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Until initialization sets MostrarFormulario, the page renders only a loading text, so
        // the form never receives an unprepared Cliente.
        if (MostrarFormulario)
        {
            builder.OpenComponent<FormularioCliente>(0);
            builder.AddComponentParameter(1, "Cliente", Cliente);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create(this, Crear));
            builder.AddComponentParameter(3, "OnSelectedClienteConfiguracionAjuste", EventCallback.Factory.Create<List<Concepto>>(this, ClienteConfiguracionAjusteSeleccionado));
            builder.AddComponentParameter(4, "OnCsfDocumentoSeleccionado", EventCallback.Factory.Create<CsfUploadDTO>(this, CsfDocumentoSeleccionado));
            builder.AddComponentParameter(5, "ClienteOrProveedor", ClienteOrProveedor);
            builder.CloseComponent();
            return;
        }
        builder.AddContent(6, "Cargando...");
    }

    protected async override Task OnInitializedAsync()
    {
        Cliente.Rfc = "XAXX010101000";
        if (ClienteOrProveedor)
        {
            Cliente.ClienteProveedor = ClienteProveedor.Cliente;
            // Only customers get a billing modality preset; suppliers keep the model's default.
            Cliente.ModalidadFacturacion = ModalidadFacturacionCliente.SiempreFacturar;
        }
        else
        {
            Cliente.ClienteProveedor = ClienteProveedor.Proveedor;
        }
        MostrarFormulario = true;
    }

    private Task ClienteConfiguracionAjusteSeleccionado(List<Concepto> listaconceptos)
    {
        ListaConceptosSeleccionados = listaconceptos;
        return Task.CompletedTask;
    }

    private Task CsfDocumentoSeleccionado(CsfUploadDTO dto)
    {
        CsfDocumentoPendiente = dto;
        return Task.CompletedTask;
    }

    private async Task Crear()
    {
        var clienteconfiguracionajuste = new ClienteConfiguracionAjuste
        {
            Cliente = Cliente,
            Conceptos = ListaConceptosSeleccionados
        };

        var httpResponse = await repositorio.Post<ClienteConfiguracionAjuste, Guid>("api/Cliente", clienteconfiguracionajuste);
        if (httpResponse.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
        }
        else
        {
            var clienteId = httpResponse.Response;

            if (CsfDocumentoPendiente is not null)
            {
                var httpCsf = await repositorio.Post<CsfUploadDTO, ClienteDocumentoDTO>(
                    $"api/Cliente/{clienteId}/Documentos/CSF", CsfDocumentoPendiente);
                if (httpCsf.Error)
                {
                    await mostrarMensajes.MostrarMensajeError("Cliente creado, pero no se pudo guardar la CSF: " + await httpCsf.GetBody());
                    // If the upload fails, the client already exists, so the user is sent to its
                    // details page. The early return skips the success message.
                    navigationManager.NavigateTo($"detalles-cliente/{clienteId}");
                    return;
                }
            }

            await mostrarMensajes.MostrarMensajeExitoso("Cliente Creado");
            navigationManager.NavigateTo("indice-clientes/true");
        }

    }
}
