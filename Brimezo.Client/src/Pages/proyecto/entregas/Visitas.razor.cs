/*
 * Loads one project and its site visits, and lets staff build and save a new visit with an
 * installer, an optional site, material lines and loaned tools. Initialization fetches the project
 * and its client's sites, and then the visits. After the first render the page loads the employee, storable product and
 * available tool catalogs, plus the sites of the project's client. Form selections pile up in
 * fields until GuardarVisita posts the visit, posts the tool loan against the returned id, resets
 * the form and reloads the data. Separate actions deduct a visit's material after confirmation and
 * return its unreturned tools with a condition chosen per tool.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Shared;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Proyectos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.proyecto.entregas
{
    [Authorize(Roles = "admin")]
    [Route("/proyecto-visitas/{ProyectoId:guid}")]
    public partial class Visitas : ComponentBase
    {
        [Inject] private IJSRuntime js { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        /// <summary>
        /// Results from Get calls are used only when Error is false, so a failed load keeps the
        /// field's earlier value.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; }

        [Parameter] public Guid ProyectoId { get; set; }

        /// <summary>
        /// Stays null if the project request fails; the site load and GuardarVisita both check for
        /// that.
        /// </summary>
        Proyecto Proyecto;
        /// <summary>
        /// Null until the first successful load, and replaced as a whole by every reload.
        /// </summary>
        List<Entrega> ListaVisitas;
        List<Empleado> Empleados = new();
        List<Direccion> Sitios = new();
        List<ProductoLiteDTO> Productos = new();
        /// <summary>
        /// Refetched after saving a visit and after returning tools, since both change which tools
        /// are free.
        /// </summary>
        List<Herramienta> HerramientasDisponibles = new();

        bool MostrarForm = false;
        string Nombre;
        string NombreRecibe;
        DateTime? Fecha = DateTime.Today;

        // Form: material + instalador
        Empleado Tecnico;
        Direccion Sitio;
        ProductoLiteDTO ProductoSel;
        int CantidadSel = 1;
        string EspecificacionSel;
        /// <summary>
        /// Holds one line per product, because AgregarMaterial merges repeats into the existing
        /// line.
        /// </summary>
        List<ArticuloCarrito> MaterialLineas = new();

        // Form: herramientas (préstamo)
        Herramienta HerramientaSel;
        /// <summary>
        /// Holds each tool at most once, compared by HerramientaId.
        /// </summary>
        List<Herramienta> HerramientasSel = new();

        // Modal de devolución
        bool VerDevolver = false;
        /// <summary>
        /// The visit whose return dialog is open; ConfirmarDevolucion posts against its EntregaId.
        /// </summary>
        Entrega VisitaDevolver;
        /// <summary>
        /// Null while the dialog's list is loading, and empty after a failed load.
        /// </summary>
        List<HerramientaVisitaDTO> HerramientasDevolver;
        /// <summary>
        /// Condition chosen for each pending tool, rebuilt every time the dialog opens.
        /// </summary>
        Dictionary<Guid, CondicionRetorno> CondicionPorHerramienta = new();

        protected override async Task OnInitializedAsync()
        {
            // The project loads before the visits because the site query and GuardarVisita need
            // its ClienteId.
            var proyectoResponse = await repositorio.Get<Proyecto>($"api/Proyecto/ObtenerProyecto/{ProyectoId}");
            if (!proyectoResponse.Error)
            {
                Proyecto = proyectoResponse.Response;
                var sitiosInicio = await repositorio.Get<List<Direccion>>($"api/Direccion/PorCliente/{Proyecto.ClienteId}");
                if (!sitiosInicio.Error && sitiosInicio.Response != null)
                {
                    Sitios = sitiosInicio.Response.Where(d => d != null).ToList();
                }
            }
            await CargarVisitas();
        }

        /// <summary>
        /// Catalogs load once, on the first render only; StateHasChanged is needed because the
        /// results arrive after that render has finished.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                var empleadosResponse = await repositorio.Get<List<Empleado>>("api/Persona/ListaEmpleadosSencilla");
                if (!empleadosResponse.Error)
                {
                    Empleados = empleadosResponse.Response;
                }

                // Catálogo de productos lite y herramientas disponibles
                var productosResponse = await repositorio.Get<List<ProductoLiteDTO>>("api/Producto/lite?soloAlmacenables=true");
                if (!productosResponse.Error)
                {
                    Productos = productosResponse.Response;
                }
                var herrResponse = await repositorio.Get<List<Herramienta>>("api/Herramienta?soloDisponibles=true");
                if (!herrResponse.Error)
                {
                    HerramientasDisponibles = herrResponse.Response;
                }

                // Sitios registrados del cliente del proyecto
                if (Proyecto != null)
                {
                    // Sites reload here if Proyecto is already set when the first render runs.
                    var sitiosResponse = await repositorio.Get<List<Direccion>>($"api/Direccion/PorCliente/{Proyecto.ClienteId}");
                    if (!sitiosResponse.Error && sitiosResponse.Response != null)
                    {
                        // Null entries are dropped so DescribirSitio and the selector receive only
                        // real addresses.
                        Sitios = sitiosResponse.Response.Where(d => d != null).ToList();
                    }
                }

                StateHasChanged();
            }
        }

        private async Task CargarVisitas()
        {
            var response = await repositorio.Get<List<Entrega>>($"api/Entrega/PorProyecto/{ProyectoId}");
            if (!response.Error)
            {
                ListaVisitas = response.Response;
            }
        }

        private string DescribirSitio(Direccion d)
        {
            if (d == null) return "";
            // Uses NombreDireccion, or Calle when it is blank, and appends "- " and the city only
            // when present. For example, Calle "Av 5" with Ciudad "León" gives "Av 5 - León", and
            // with no city it gives "Av 5 " with a trailing space.
            return $"{(string.IsNullOrWhiteSpace(d.NombreDireccion) ? d.Calle : d.NombreDireccion)} {(string.IsNullOrWhiteSpace(d.Ciudad) ? "" : "- " + d.Ciudad)}";
        }

        private string NombreProducto(Guid id)
        {
            // Falls back to the id text when the product is not in the storable catalog.
            return Productos.FirstOrDefault(p => p.ProductoId == id)?.Nombre ?? id.ToString();
        }

        private void AgregarMaterial()
        {
            // Nothing is added when no product is selected or the quantity is zero or negative.
            if (ProductoSel == null || CantidadSel <= 0) return;
            if (MaterialLineas.Any(l => l.ProductoId == ProductoSel.ProductoId))
            {
                // Adding 2 and then 3 of the same product gives one line of 5. A non-blank new
                // specification replaces the old one, and a blank one keeps it.
                var line = MaterialLineas.First(l => l.ProductoId == ProductoSel.ProductoId);
                line.Cantidad += CantidadSel;
                if (!string.IsNullOrWhiteSpace(EspecificacionSel)) line.Especificacion = EspecificacionSel;
            }
            else
            {
                // NumeroDeLinea is Count + 1, so lines are numbered 1, 2, 3 in insertion order.
                MaterialLineas.Add(new ArticuloCarrito
                {
                    ArticuloCarritoId = Guid.NewGuid(),
                    ProductoId = ProductoSel.ProductoId,
                    Cantidad = CantidadSel,
                    Especificacion = EspecificacionSel,
                    ContenedorId = ProductoSel.ContenedorDefaultId,
                    NumeroDeLinea = MaterialLineas.Count + 1
                });
            }
            // Quantity and specification are reset, but ProductoSel stays selected for the next
            // entry.
            CantidadSel = 1;
            EspecificacionSel = null;
        }

        private void AgregarHerramienta()
        {
            if (HerramientaSel == null) return;
            // A tool that is already selected is ignored without a message.
            if (HerramientasSel.Any(h => h.HerramientaId == HerramientaSel.HerramientaId)) return;
            HerramientasSel.Add(HerramientaSel);
        }

        private async Task GuardarVisita()
        {
            // An installer is required, while the site is optional and leaves DireccionId null.
            if (Tecnico == null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona el instalador (técnico)");
                return;
            }
            if (Proyecto == null)
            {
                await mostrarMensajes.MostrarMensajeError("Proyecto no cargado");
                return;
            }

            // Articulos takes a new list holding the same ArticuloCarrito objects as
            // MaterialLineas.
            var visita = new Entrega
            {
                EntregaId = Guid.NewGuid(),
                ProyectoId = ProyectoId,
                ClienteId = Proyecto.ClienteId,
                EmpleadoId = Tecnico.EmpleadoId,
                DireccionId = Sitio?.DireccionId,
                Nombre = Nombre,
                NombreRecibe = NombreRecibe,
                FechaInicio = Fecha,
                Carrito = new Carrito
                {
                    CarritoId = Guid.NewGuid(),
                    Articulos = MaterialLineas.ToList()
                }
            };

            // The server returns the visit's id, and the tool loan uses that id.
            var response = await repositorio.Post<Entrega, Guid>("api/Entrega", visita);
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }
            var entregaId = response.Response;

            // Préstamo de herramientas (si se agregaron)
            if (HerramientasSel.Any())
            {
                var dto = new SacarHerramientasDTO
                {
                    EmpleadoId = Tecnico.EmpleadoId,
                    HerramientaIds = HerramientasSel.Select(h => h.HerramientaId).ToList()
                };
                // The loan is sent only after the visit is created, because it addresses the visit
                // by its id, with the installer as the borrower.
                var prestamoResponse = await repositorio.Post($"api/Entrega/{entregaId}/sacar-herramientas", dto);
                if (prestamoResponse.Error)
                {
                    // The visit is already saved, so the form is cleared as after a success.
                    await mostrarMensajes.MostrarMensajeError(await prestamoResponse.GetBody());
                    LimpiarForm();
                    MostrarForm = false;
                    await CargarVisitas();
                    return;
                }
            }

            await mostrarMensajes.MostrarMensajeExitoso("Visita registrada");
            // The form is cleared and hidden before the visits and available tools are refetched.
            LimpiarForm();
            MostrarForm = false;
            await CargarVisitas();
            // Refrescar disponibles
            var d = await repositorio.Get<List<Herramienta>>("api/Herramienta?soloDisponibles=true");
            if (!d.Error) HerramientasDisponibles = d.Response;
        }

        private async Task AplicarSalida(Entrega v)
        {
            // Cancelling the confirmation returns without sending any request.
            if (!await js.Confirm("Confirmar", $"¿Descontar del inventario el material de la visita '{v.Nombre}'? Esta acción no se puede deshacer.", IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.warning))
            {
                return;
            }
            // Each confirmed attempt sends a newly generated IdempotencyKey.
            var dto = new AplicarSalidaDTO { IdempotencyKey = Guid.NewGuid() };
            var response = await repositorio.Post($"api/Entrega/{v.EntregaId}/aplicar-salida", dto);
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Material descontado del inventario");
            // Visits are reloaded so the list reflects the deduction reported by the server.
            await CargarVisitas();
        }

        private async Task AbrirDevolver(Entrega v)
        {
            // The dialog opens at once with a null list, and the tools fill in when the request
            // completes.
            VisitaDevolver = v;
            HerramientasDevolver = null;
            VerDevolver = true;

            var response = await repositorio.Get<List<HerramientaVisitaDTO>>($"api/Entrega/{v.EntregaId}/herramientas");
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                // Falls back to an empty list so the dialog can close through ConfirmarDevolucion.
                HerramientasDevolver = new List<HerramientaVisitaDTO>();
                return;
            }
            // Only tools with no FechaRetorno are still out and can be returned.
            HerramientasDevolver = response.Response.Where(h => h.FechaRetorno == null).ToList();
            // Every pending tool starts with the condition Buena until the user changes it.
            CondicionPorHerramienta = HerramientasDevolver.ToDictionary(h => h.HerramientaId, _ => CondicionRetorno.Buena);
        }

        private async Task ConfirmarDevolucion()
        {
            // With nothing pending, the dialog just closes and no request is sent.
            if (HerramientasDevolver == null || !HerramientasDevolver.Any())
            {
                VerDevolver = false;
                return;
            }

            var dto = new DevolverHerramientasDTO
            {
                Devoluciones = HerramientasDevolver.Select(h => new DevolucionHerramientaDTO
                {
                    HerramientaId = h.HerramientaId,
                    Condicion = CondicionPorHerramienta[h.HerramientaId]
                }).ToList()
            };

            var response = await repositorio.Post($"api/Entrega/{VisitaDevolver.EntregaId}/devolver-herramientas", dto);
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                // The dialog stays open on error, so the user can try again.
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Herramientas devueltas");
            VerDevolver = false;
            // Refrescar disponibles para nueva asignación
            var d = await repositorio.Get<List<Herramienta>>("api/Herramienta?soloDisponibles=true");
            // Available tools are refetched so the returned tools can be loaned again.
            if (!d.Error) HerramientasDisponibles = d.Response;
        }

        private void LimpiarForm()
        {
            Nombre = null;
            NombreRecibe = null;
            Fecha = DateTime.Today;
            Tecnico = null;
            Sitio = null;
            ProductoSel = null;
            CantidadSel = 1;
            HerramientaSel = null;
            // New lists are assigned rather than clearing the old ones.
            MaterialLineas = new List<ArticuloCarrito>();
            HerramientasSel = new List<Herramienta>();
        }
    }
}
