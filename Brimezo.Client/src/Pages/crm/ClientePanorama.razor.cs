/*
 * Drives a staff page that summarizes one customer from a single api/Cliente360 request and lets
 * staff change the account owner and add or delete notes. OnParametersSetAsync loads the user list
 * first and then the summary, because Cargar resolves the current owner against ListaUsuarios.
 * Panorama is the shared state that the markup and the computed properties read, so LineaDeTiempo
 * and TasaDeConversion always reflect the last load. Every write sends one request and shows a
 * message, and only on success calls Cargar, so the view is refreshed from the server rather than
 * patched locally.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Crm;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.crm
{
    [Authorize(Roles = "admin")]
    [Route("/cliente-panorama/{ClienteId:guid}")]
    public partial class ClientePanorama
    {
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        [Parameter] public Guid ClienteId { get; set; }

        /// <summary>
        /// Starts true so the first render shows the spinner instead of the not-found card while
        /// Panorama is still null.
        /// </summary>
        private bool Cargando = true;
        private Cliente360DTO? Panorama;

        private List<UsuarioDTO> ListaUsuarios = new();
        private UsuarioDTO? UsuarioPropietario;

        private string NuevaNotaContenido = "";
        private bool GuardandoNota = false;

        /// <summary>
        /// Runs on the first render and again whenever ClienteId changes, so the whole page reloads
        /// for a new customer. The order matters: with ListaUsuarios still empty, Cargar could not
        /// resolve UsuarioPropietario.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await CargarUsuarios();
            await Cargar();
        }

        private async Task CargarUsuarios()
        {
            var respuesta = await repositorio.Get<List<UsuarioDTO>>("api/Usuarios/Sinpaginacion");
            // On error the previous list is kept. Initially that list is empty, which makes the
            // markup show PropietarioNombre as plain text instead of the selector.
            if (!respuesta.Error)
            {
                ListaUsuarios = respuesta.Response ?? new List<UsuarioDTO>();
            }
        }

        private async Task Cargar()
        {
            Cargando = true;

            var respuesta = await repositorio.Get<Cliente360DTO>($"api/Cliente360/{ClienteId}");
            if (respuesta.Error)
            {
                // Clearing Panorama makes the markup show the not-found card with only a back
                // button.
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                Panorama = null;
            }
            else
            {
                Panorama = respuesta.Response;
                if (Panorama is not null)
                {
                    // If no listed user has that id, or the customer has no owner, FirstOrDefault
                    // yields null and the selector shows its placeholder.
                    UsuarioPropietario = ListaUsuarios.FirstOrDefault(u => u.UserId == Panorama.PropietarioUserId);
                }
            }

            Cargando = false;
            StateHasChanged();
        }

        /// <summary>
        /// Rebuilt from Panorama on every access, and the markup reads it twice per render (Count,
        /// then foreach). It merges quotes, work orders, emails and notes into one display shape.
        /// </summary>
        private List<EventoTimeline> LineaDeTiempo
        {
            get
            {
                var eventos = new List<EventoTimeline>();
                if (Panorama is null) return eventos;

                foreach (var cot in Panorama.UltimasCotizaciones)
                {
                    // An accepted quote is titled by its order folio rather than its quote folio.
                    // OrdenId is set only for quote events, so only these become links to order
                    // details.
                    var esOrden = cot.Aceptada;
                    eventos.Add(new EventoTimeline
                    {
                        Fecha = cot.FechaCotizacion,
                        Icono = "fas fa-file-invoice-dollar",
                        ColorIcono = "text-primary",
                        Titulo = esOrden ? $"Orden #{cot.FolioOrden}" : $"Cotización #{cot.FolioCotizacion}",
                        Detalle = cot.Total.ToString("C", new CultureInfo("en-US").NumberFormat),
                        Estado = EstadoCotizacion(cot),
                        ColorChip = ColorEstadoCotizacion(cot),
                        OrdenId = cot.OrdenId,
                    });
                }

                foreach (var ot in Panorama.OrdenesTrabajo)
                {
                    eventos.Add(new EventoTimeline
                    {
                        Fecha = ot.Fecha,
                        Icono = "fas fa-headset",
                        ColorIcono = "text-info",
                        Titulo = string.IsNullOrWhiteSpace(ot.Asunto) ? "Orden de trabajo" : ot.Asunto,
                        Detalle = $"{ot.Interacciones} interacción(es)",
                        Estado = ot.Cancelada ? "Cancelada" : ot.Estado.ToString(),
                        ColorChip = ot.Cancelada ? "badge-soft-secondary" : "badge-soft-info",
                    });
                }

                foreach (var correo in Panorama.Correos)
                {
                    eventos.Add(new EventoTimeline
                    {
                        Fecha = correo.Fecha_envio,
                        Icono = "fas fa-envelope",
                        ColorIcono = "text-warning",
                        Titulo = string.IsNullOrWhiteSpace(correo.Asunto) ? "Correo enviado" : correo.Asunto,
                        Estado = correo.Estado_Mensajes,
                        ColorChip = "badge-soft-warning",
                    });
                }

                foreach (var nota in Panorama.Notas)
                {
                    eventos.Add(new EventoTimeline
                    {
                        Fecha = nota.Fecha,
                        Icono = "fas fa-sticky-note",
                        ColorIcono = "text-success",
                        Titulo = "Nota",
                        Detalle = nota.Contenido,
                        Estado = nota.AutorNombre,
                        ColorChip = "badge-soft-success",
                    });
                }

                // Newest first; events without a date map to DateTime.MinValue and so sink to the
                // end.
                return eventos.OrderByDescending(x => x.Fecha ?? DateTime.MinValue).ToList();
            }
        }

        /// <summary>
        /// The checks run in priority order: a cancelled quote never reads as accepted, and expiry
        /// is tested only for quotes that are not cancelled, accepted or drafts. The comparison is
        /// strict, so a quote expiring today is still "Vigente".
        /// </summary>
        private string EstadoCotizacion(Cliente360CotizacionDTO cot)
        {
            if (cot.Cancelada) return "Cancelada";
            if (cot.Aceptada) return "Aceptada";
            if (cot.EsBorrador) return "Borrador";
            if (cot.FechaVencimiento.HasValue && cot.FechaVencimiento.Value.Date < DateTime.Today) return "Vencida";
            return "Vigente";
        }

        /// <summary>
        /// Mirrors the branch order of EstadoCotizacion, so a label and its colour always match;
        /// change both together.
        /// </summary>
        private string ColorEstadoCotizacion(Cliente360CotizacionDTO cot)
        {
            if (cot.Cancelada) return "badge-soft-secondary";
            if (cot.Aceptada) return "badge-soft-success";
            if (cot.EsBorrador) return "badge-soft-secondary";
            if (cot.FechaVencimiento.HasValue && cot.FechaVencimiento.Value.Date < DateTime.Today) return "badge-soft-danger";
            return "badge-soft-primary";
        }

        private string TasaDeConversion
        {
            get
            {
                // A zero total returns "0%" before the division, which avoids a divide-by-zero.
                if (Panorama is null || Panorama.CotizacionesTotal == 0) return "0%";
                // The decimal cast keeps the fraction. For example, 2 accepted of 3 gives 66.66…
                // and formats as "66.7%", 3 of 8 gives "37.5%", and 4 of 4 gives "100%".
                var tasa = (decimal)Panorama.CotizacionesAceptadas * 100 / Panorama.CotizacionesTotal;
                return tasa.ToString("0.#") + "%";
            }
        }

        /// <summary>
        /// Only the four listed stages get specific colours; every other stage falls back to
        /// primary.
        /// </summary>
        private string ColorEtapa(EtapaOportunidad etapa) => etapa switch
        {
            EtapaOportunidad.Ganada => "badge-soft-success",
            EtapaOportunidad.Perdida => "badge-soft-danger",
            EtapaOportunidad.Propuesta => "badge-soft-warning",
            EtapaOportunidad.Contactado => "badge-soft-info",
            _ => "badge-soft-primary",
        };

        /// <summary>
        /// The label uses the name, then the email, then the user id. The email is appended only
        /// when it differs from the chosen name: name "N" with email "e" gives "N (e)", and an
        /// empty name gives just "e".
        /// </summary>
        private string EtiquetaUsuario(UsuarioDTO usuario)
        {
            var nombre = string.IsNullOrWhiteSpace(usuario.Nombre) ? usuario.Email : usuario.Nombre;
            if (string.IsNullOrWhiteSpace(nombre)) return usuario.UserId;
            return !string.IsNullOrWhiteSpace(usuario.Email) && nombre != usuario.Email
                ? nombre + " (" + usuario.Email + ")"
                : nombre;
        }

        private void Volver()
        {
            navigationManager.NavigateTo("indice-clientes/true");
        }

        private async Task GuardarPropietario()
        {
            // With nothing selected, PropietarioUserId is sent as null.
            var cambio = new CambiarPropietarioClienteDTO
            {
                ClienteId = ClienteId,
                PropietarioUserId = UsuarioPropietario?.UserId,
            };

            // On failure the dropdown keeps the unsaved selection, because Cargar is not called.
            var respuesta = await repositorio.Put<CambiarPropietarioClienteDTO>("api/Cliente360/propietario", cambio);
            if (respuesta.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso("Propietario actualizado");
            await Cargar();
        }

        private async Task AgregarNota()
        {
            // Ignores repeated clicks while a save is in flight. The markup also disables the
            // button through the same flag.
            if (GuardandoNota) return;

            if (string.IsNullOrWhiteSpace(NuevaNotaContenido))
            {
                await mostrarMensajes.MostrarMensajeError("El contenido de la nota es requerido");
                return;
            }

            // Only the customer id and the text are sent; the author and date shown later come
            // back from the reload.
            var nota = new NotaCliente
            {
                ClienteId = ClienteId,
                Contenido = NuevaNotaContenido,
            };

            GuardandoNota = true;
            try
            {
                var respuesta = await repositorio.Post<NotaCliente, NotaCliente>("api/Cliente360/nota", nota);
                if (respuesta.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                    return;
                }

                // The draft is cleared only after a successful save, so a failed request keeps the
                // typed text.
                NuevaNotaContenido = "";
                await mostrarMensajes.MostrarMensajeExitoso("Nota agregada");
                await Cargar();
            }
            finally
            {
                // Runs on every exit path, including the early return on error and any exception,
                // so the button never stays disabled.
                GuardandoNota = false;
            }
        }

        private async Task BorrarNota(NotaCliente nota)
        {
            // The note is identified only by NotaClienteId, and the list refreshes through Cargar
            // after success.
            var respuesta = await repositorio.Delete($"api/Cliente360/nota/{nota.NotaClienteId}");
            if (respuesta.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso("Nota eliminada");
            await Cargar();
        }

        /// <summary>
        /// One row of the merged timeline. Estado and ColorChip drive the badge, and OrdenId, when
        /// present, turns the title into a link.
        /// </summary>
        private class EventoTimeline
        {
            public DateTime? Fecha { get; set; }
            public string Icono { get; set; }
            public string ColorIcono { get; set; }
            public string Titulo { get; set; }
            public string? Detalle { get; set; }
            public string? Estado { get; set; }
            public string? ColorChip { get; set; }
            public Guid? OrdenId { get; set; }
        }
    }
}
