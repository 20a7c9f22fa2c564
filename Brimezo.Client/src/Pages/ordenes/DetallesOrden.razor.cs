/*
 * Declares the state of a routed Blazor component for one order: toggles for modals and sections,
 * invoicing progress flags, nullable slots for fetched results (a tax recalculation preview, the
 * stamping environment, the accounting statement), money totals and contract paging. Only the page
 * counter is given a starting value here, so reference fields start as null and flags as false.
 */
using Humanizer;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.Ordenes;
using System.Net.Http.Json;
using System.Text.Json;

namespace Brimezo.Client.Pages.ordenes
{
    [Route("/orden-detalles/{OrdenId:guid}")]
    public partial class DetallesOrden : ComponentBase, IAsyncDisposable
    {
        private String returnUrl;

        private Guid IdArchivo;
        public String DireccionParte1;
        public String DireccionParte2;
        public bool VerFacturas;
        public List<Comprobante> Facturas;
        private bool VerModalRetasar;
        private bool Retasando;
        /// <summary>
        /// Stays null until a preview is assigned, so any code that reads it must check for null
        /// first.
        /// </summary>
        private RecongelarImpuestosResultDTO? RetasarPreview;
        private AmbienteTimbradoCfdiDTO? AmbienteTimbrado;
        private EstadoCuentaOrdenDTO? EstadoCuentaContable;
        private bool Aceptada=false;
        public bool OrdenPagada;
        public bool Ver_Pagos;
        private bool isFacturando = false;
        private bool isFacturado = false;
        private Brimezo.Shared.Models.Ordenes.SolicitudFactura? SolicitudActual;
        /// <summary>
        /// Null until a hub connection is assigned, so any use or disposal of it must check for
        /// null first.
        /// </summary>
        private Microsoft.AspNetCore.SignalR.Client.HubConnection? _facturacionHub;
        private bool VerModalUsoCfdi;
        private bool Vermodalconciliacion;
        public decimal Total;
        public decimal SubTotal;
        public bool Ver_Contratos;
        /// <summary>
        /// Pages count from 1, so the first page is the starting state.
        /// </summary>
        private int paginaActual = 1;
        private int paginasTotales;
        private bool VerModalCancelarOrden;
        private bool VerDetalleContrato;
        public Contrato? DetalleContrato;
    }
}
