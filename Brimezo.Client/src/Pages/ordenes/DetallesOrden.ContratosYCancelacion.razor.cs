/*
 * Handles the order-details page: it saves the user's chosen contracts onto the order, pages
 * through the contracts already reconciled with it, cancels it once a reason is given, and opens
 * one contract in a dialog. Each server call follows the same pattern: a not-found status
 * navigates away, any other error shows the response body, and success updates the page's fields.
 * Every request reads ProveedorEstado.Orden.OrdenId, so that order must already be loaded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;

using Brimezo.Shared.Models.Ordenes;
using System.Net;
using System.Text.Json;

namespace Brimezo.Client.Pages.ordenes
{
    public partial class DetallesOrden
	{
		public int Lada = 52;
		private bool Procesando = true;

		[Inject] private IJSRuntime JS {get; set;} = null!;
		[Inject] private NavigationManager navigationManager {get; set;} = null!;
		[Inject] private IMostrarMensaje mostrarMensajes {get; set;} = null!;
		[Inject] private IRepositorio repositorio {get; set;} = null!;

		private string UsoCfdiSeleccionado = "G03";

		private List<Contrato> ListaContratos { get; set; } = new List<Contrato>();
		private List<ContratoOrden> ContratosSeleccionados { get; set; } = new List<ContratoOrden>();
		private List<Contrato> ListaContratosdelaOrden { get; set; } = new List<Contrato>();

		private async Task QuitarContrato(ContratoOrden contSeleccionado)
		{
			// The contract is removed from the selection only if the user confirms the dialog.
			var confirmez = await JS.Confirm("Confirmar", $"¿Desea remover este contrato: {contSeleccionado.Contrato.Nombre}?", IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);

			if (confirmez)
			{
				ContratosSeleccionados.Remove(contSeleccionado);
			}

		}

		private async Task CrearConciliacion()
		{
			// The order is fetched again so the Put sends the server's current values with only
			// the contract list changed.
			var RespuestaOrden = await repositorio.Get<Orden>($"api/Orden/{ProveedorEstado.Orden.OrdenId}");

			if (RespuestaOrden.Error)
			{
				if(RespuestaOrden.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
				{
					navigationManager.NavigateTo("indice-contratos");
				}
				else
				{
					var mensajeDeErrorobt = await RespuestaOrden.GetBody();
					await mostrarMensajes.MostrarMensajeError(mensajeDeErrorobt);
				}

				return;
			}

			Orden OrdenModificar = RespuestaOrden.Response;
			// This replaces the order's contracts rather than adding to them, so an empty
			// selection sends an empty list.
			OrdenModificar.Contratos = ContratosSeleccionados;

			var HttpRespuestapost = await repositorio.Put("api/Orden", OrdenModificar);

			if (HttpRespuestapost.Error)
			{
				var mensajeDeErrorm = await HttpRespuestapost.GetBody();
				await mostrarMensajes.MostrarMensajeError(mensajeDeErrorm);
				return;

			}
			else
			{
				await mostrarMensajes.MostrarMensajeExitoso("Conciliación Creada");
				Vermodalconciliacion = false;
				// The page navigates to its own detail route so it reloads with the saved
				// reconciliation.
				navigationManager.NavigateTo($"/orden-detalles/{ProveedorEstado.Orden.OrdenId}", false);
			}

		}

		public async Task VerContratosConciliados()
		{
			// This toggles visibility but always reloads page 1, even when the list is being
			// hidden.
			Ver_Contratos = !Ver_Contratos;
			await ObtenerContratosConciliados(1);
		}

		async Task paginaSeleccionada(int pagina)
		{
			paginaActual = pagina;
			await ObtenerContratosConciliados(pagina);
		}

		public async Task ObtenerContratosConciliados(int pagina = 1)
		{
			var respuestaContratos = await repositorio.Get<PaginadorGenerico<Contrato>>($"api/Contrato/ContratoOrden/{ProveedorEstado.Orden.OrdenId}?pagina={pagina}");

			// The null-conditional lets this read run before the error check without throwing when
			// there is no response.
			var contratosConciliados = respuestaContratos.Response?.Resultado;

			if (respuestaContratos.Error)
			{
				if(respuestaContratos.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
				{
					navigationManager.NavigateTo("detalles-xml");
				}
				else
				{
					var mensajeDeError = await respuestaContratos.GetBody();
					await mostrarMensajes.MostrarMensajeError(mensajeDeError);
				}

				return;

			}

			// The current page is taken from the server's reply, which replaces the value set by
			// paginaSeleccionada.
			paginaActual = respuestaContratos.Response.PaginaActual;
			paginasTotales = respuestaContratos.Response.TotalPaginas;
			// The cast expects Resultado to be a List<Contrato>; any other collection type would
			// throw here.
			ListaContratosdelaOrden = (List<Contrato>)contratosConciliados!;

		}

		string MotivoCancelacion = "";

		private void AbrirModalCancelarOrden()
		{
			// The reason is cleared on every open so text from an earlier attempt is not carried
			// over.
			MotivoCancelacion = "";
			VerModalCancelarOrden = true;
		}

		private void CerrarModalCancelarOrden()
		{
			VerModalCancelarOrden = false;
		}

		private async Task CancelarOrden()
		{
			// Empty or whitespace-only reasons are rejected before any request is sent.
			if (string.IsNullOrWhiteSpace(MotivoCancelacion))
			{
				await mostrarMensajes.MostrarMensajeError("El motivo de cancelación es requerido");
				return;
			}

			var request = new CancelarOrdenDTO
			{
				OrdenId = ProveedorEstado.Orden.OrdenId,
				MotivoCancelacion = MotivoCancelacion
			};

			var respuesta = await repositorio.Put("api/Orden/CancelarOrden", request);

			if (respuesta.Error)
			{
				var mensaje = await respuesta.GetBody();
				await mostrarMensajes.MostrarMensajeError(mensaje);
				return;
			}

			await mostrarMensajes.MostrarMensajeExitoso("Orden cancelada correctamente");
			// The dialog closes only on success, so after an error the user can edit the reason
			// and retry.
			VerModalCancelarOrden = false;
			// The order details are reloaded so the page shows the cancelled state.
			await CargarDetalleOrden(ProveedorEstado.Orden.OrdenId);
		}

		private async Task VerDetalledelContrato(Guid id)
		{
			var respuestacontrato = await repositorio.Get<Contrato>($"api/Contrato/{id}");

			if(respuestacontrato.Error)
			{
				if(respuestacontrato.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
				{
					navigationManager.NavigateTo("indice-contratos");
				}
				else
				{
					var mensajeDeErrorc = await respuestacontrato.GetBody();
					await mostrarMensajes.MostrarMensajeError(mensajeDeErrorc);
				}
			}
			else
            {
				DetalleContrato = respuestacontrato.Response;
			}

			// The dialog opens even after an error, and then shows whatever DetalleContrato held
			// before.
			VerDetalleContrato = true;

		}

		/// <summary>
		/// This has no awaits and completes synchronously.
		/// </summary>
		private async Task CerrarModalDetalleContrato()
		{
			VerDetalleContrato = false;
		}

	}
}
