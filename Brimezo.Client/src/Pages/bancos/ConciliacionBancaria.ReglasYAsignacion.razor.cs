/*
 * Reconciles the movements of one imported bank statement: it edits and saves classification
 * rules, has the server apply them to the whole import or to one movement, generates journal
 * entries, and ignores movements one by one or all pending withdrawals at once. A deposit can be
 * assigned to a client by loading that client's pending documents, pre-filling amounts up to the
 * deposit, and passing the chosen lines to CrearPagoYConciliar. Pending payment complements are
 * stamped by rebuilding an invoice from the linked order. Most actions post to the API, show the
 * server's message on error, and then reload through RefrescarTodo, CargarReglas or
 * CargarComplementos. Ids in Procesando mark the rows whose request is still running.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Client.Pages.bancos;

public partial class ConciliacionBancaria : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;

    /// <summary>
    /// Starts on the deposits tab, in the loading state, showing only pending movements.
    /// </summary>
    private string Tab = "depositos";
    private bool Cargando = true;
    private bool SoloPendientes = true;

    private List<ImportacionResumenDTO> Importaciones = new();
    private List<MovimientoBancarioDTO> Movimientos = new();
    private Dictionary<Guid, SugerenciaConciliacionDTO> Sugerencias = new();
    private List<CuentasBancarias> Cuentas = new();
    private List<FormadePago> FormasPago = new();
    private List<Moneda> Monedas = new();
    /// <summary>
    /// Holds movement ids or payment ids while a request for that row is running; an id is added
    /// before the call and removed after it, whatever the outcome.
    /// </summary>
    private readonly HashSet<Guid> Procesando = new();

    // ---- Asignar a cliente (detalle de factura/orden) ----
    private List<DocumentoAsignable> DocumentosAsignar = new();

    // ---- Reglas ----
    private List<ReglaClasificacionDTO> Reglas = new();
    /// <summary>
    /// New rules start active; NuevaRegla is called after a successful save to clear the form.
    /// </summary>
    private GuardarReglaClasificacionDTO ReglaForm = new() { Activa = true };

    /// <summary>
    /// A fixed culture keeps currency text the same whatever the browser's culture is.
    /// </summary>
    private static readonly CultureInfo CulturaMoneda = new("en-US");

    private void EditarRegla(ReglaClasificacionDTO regla)
    {
        // Copies the rule into a new form object, so edits do not touch the listed rule until it
        // is saved and reloaded.
        ReglaForm = new GuardarReglaClasificacionDTO
        {
            ReglaClasificacionBancariaId = regla.ReglaClasificacionBancariaId,
            Patron = regla.Patron,
            AplicaA = regla.AplicaA,
            Accion = regla.Accion,
            CuentaContableId = regla.CuentaContableId,
            Motivo = regla.Motivo,
            Activa = regla.Activa,
            Prioridad = regla.Prioridad
        };
        // Stays null when the account list is null or holds no matching id, so the account picker
        // shows empty.
        CuentaContableForm = ListaCuentasContables?.FirstOrDefault(x => x.CuentasContablesId == regla.CuentaContableId);
    }

    private async Task GuardarRegla()
    {
        if (string.IsNullOrWhiteSpace(ReglaForm.Patron))
        {
            await mostrarMensajes.MostrarMensajeError("Escribe el patrón de la regla (texto a buscar en el concepto)");
            return;
        }

        // Only the expense action uses an account; for every other action the id is cleared so a
        // stale choice is not saved with the rule.
        if (ReglaForm.Accion == AccionReglaClasificacion.CuentaContable)
        {
            ReglaForm.CuentaContableId = CuentaContableForm?.CuentasContablesId;
            if (ReglaForm.CuentaContableId is null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona la cuenta contable a la que se aplicará el movimiento");
                return;
            }
        }
        else
        {
            ReglaForm.CuentaContableId = null;
        }

        GuardandoRegla = true;
        // The same endpoint is used for new and edited rules; the id copied in EditarRegla is what
        // separates the two cases.
        var response = await repositorio.Post<GuardarReglaClasificacionDTO, Guid>("api/ConciliacionBancaria/reglas", ReglaForm);
        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
        }
        else
        {
            await mostrarMensajes.MostrarMensajeExitoso("Regla guardada");
            NuevaRegla();
            await CargarReglas();
        }
        GuardandoRegla = false;
    }

    private async Task EliminarRegla(ReglaClasificacionDTO regla)
    {
        // Uses the browser's confirm dialog; cancelling returns before any request is sent.
        if (!await JS.InvokeAsync<bool>("confirm", $"¿Eliminar la regla \"{regla.Patron}\"?")) return;
        var response = await repositorio.Delete($"api/ConciliacionBancaria/reglas/{regla.ReglaClasificacionBancariaId}");
        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
        }
        else
        {
            await CargarReglas();
        }
    }

    /// <summary>
    /// A null movimientoId applies the rules to every movement of the current import, and a value
    /// applies them to that one movement only.
    /// </summary>
    private async Task AplicarReglas(Guid? movimientoId)
    {
        var imp = ImportacionActual;
        if (imp is null) return;

        AplicandoReglas = true;
        if (movimientoId.HasValue) Procesando.Add(movimientoId.Value);
        // Renders now so the busy state shows while the request is pending.
        StateHasChanged();

        var response = await repositorio.Post<AplicarReglasDTO, AplicarReglasResultadoDTO>("api/ConciliacionBancaria/aplicar-reglas",
            new AplicarReglasDTO { ImportacionEstadoCuentaId = imp.ImportacionEstadoCuentaId, MovimientoBancarioId = movimientoId });

        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
        }
        else
        {
            var r = response.Response!;
            var texto = $"{r.Clasificados} clasificado(s), {r.Ignorados} ignorado(s)";
            // The no-match count is reported only for a whole-import run, where it covers several
            // movements.
            if (!movimientoId.HasValue && r.SinCoincidencia > 0) texto += $", {r.SinCoincidencia} sin regla que coincida";
            await mostrarMensajes.MostrarMensajeExitoso(texto);
        }

        AplicandoReglas = false;
        if (movimientoId.HasValue) Procesando.Remove(movimientoId.Value);
        // Reloads in every case, so the table reflects whatever the server changed even when the
        // call failed.
        await RefrescarTodo();
    }

    private async Task GenerarPolizas()
    {
        var imp = ImportacionActual;
        if (imp is null) return;

        GenerandoPolizas = true;
        StateHasChanged();

        var response = await repositorio.Post<GenerarPolizasDTO, GenerarPolizasResultadoDTO>("api/ConciliacionBancaria/generar-polizas",
            new GenerarPolizasDTO { ImportacionEstadoCuentaId = imp.ImportacionEstadoCuentaId });

        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
        }
        else
        {
            var r = response.Response!;
            // The success message appears only when at least one entry was created; each warning
            // is then shown as its own error message, so a run can show both.
            if (r.Generadas > 0)
                await mostrarMensajes.MostrarMensajeExitoso($"{r.Generadas} póliza(s) generada(s)");
            foreach (var aviso in r.Avisos)
                await mostrarMensajes.MostrarMensajeError(aviso);
        }

        GenerandoPolizas = false;
        await RefrescarTodo();
    }

    /// <summary>
    /// Any value other than deposits or withdrawals is shown as "Ambos".
    /// </summary>
    private static string DescribirAplicaA(AplicaAMovimiento aplicaA) => aplicaA switch
    {
        AplicaAMovimiento.Depositos => "Depósitos",
        AplicaAMovimiento.Retiros => "Retiros",
        _ => "Ambos"
    };

    private void AbrirIgnorar(MovimientoBancarioDTO mov)
    {
        MovimientoIgnorar = mov;
        // Clears the previous reason so the modal opens empty.
        MotivoIgnorar = null;
        ModalIgnorarVisible = true;
    }

    private void CerrarIgnorar()
    {
        ModalIgnorarVisible = false;
        MovimientoIgnorar = null;
    }

    private async Task ConfirmarIgnorar()
    {
        if (MovimientoIgnorar is null) return;
        var response = await repositorio.Post("api/ConciliacionBancaria/ignorar",
            new IgnorarMovimientoDTO
            {
                MovimientoBancarioId = MovimientoIgnorar.MovimientoBancarioId,
                Motivo = string.IsNullOrWhiteSpace(MotivoIgnorar) ? "No aplica" : MotivoIgnorar
            });

        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
        }

        // The modal closes and the data reloads whether or not the server accepted the request.
        CerrarIgnorar();
        await RefrescarTodo();
    }

    private async Task IgnorarTodosRetiros()
    {
        // Snapshot taken before the confirm dialog, so the count in the prompt is the number of
        // movements that will be posted.
        var pendientes = Retiros.Where(x => x.Estado == EstadoMovimientoBancario.Pendiente).ToList();
        if (!await JS.InvokeAsync<bool>("confirm", $"¿Marcar los {pendientes.Count} retiros pendientes como egresos?"))
        {
            return;
        }

        ConciliandoLote = true;
        StateHasChanged();
        // Posts one request per movement in sequence, all with the same fixed reason; the
        // responses are not read.
        foreach (var mov in pendientes)
        {
            await repositorio.Post("api/ConciliacionBancaria/ignorar",
                new IgnorarMovimientoDTO { MovimientoBancarioId = mov.MovimientoBancarioId, Motivo = "Egreso / pago a proveedor" });
        }
        ConciliandoLote = false;
        await RefrescarTodo();
    }

    // ---- Asignación a cliente (detalle de documentos) ----
    private void CerrarAsignacion()
    {
        ModalAsignarVisible = false;
        MovimientoAsignar = null;
        ClienteAsignar = null;
        // Resets the documents list as well, so reopening the modal never shows another client's
        // documents.
        DocumentosAsignar = new();
    }

    private async Task ClienteAsignarCambiado(Cliente? cliente)
    {
        ClienteAsignar = cliente;
        // Clears the old client's documents before loading, and clearing the client leaves the
        // list empty.
        DocumentosAsignar = new();
        if (cliente is null) return;

        CargandoDocumentos = true;
        StateHasChanged();

        var response = await repositorio.Get<List<DocumentoPendientePagoDTO>>($"api/Pagos/documentos-pendientes?clienteId={cliente.ClienteId}");
        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
        }
        else
        {
            // Pre-incluye los documentos hasta cubrir el depósito.
            var restante = MovimientoAsignar?.Deposito ?? 0m;
            DocumentosAsignar = (response.Response ?? new List<DocumentoPendientePagoDTO>())
                .Select(doc =>
                {
                    // Math.Max keeps the remainder from going negative, so once the deposit is
                    // used up every later document gets 0.
                    var aPrellenar = Math.Min(doc.Pendiente, Math.Max(restante, 0m));
                    restante -= aPrellenar;
                    return new DocumentoAsignable
                    {
                        Documento = doc,
                        Incluir = aPrellenar > 0,
                        Importe = decimal.Round(aPrellenar, 2)
                    };
                })
                .ToList();
        }

        CargandoDocumentos = false;
        StateHasChanged();
    }

    private void IncluirCambiado(DocumentoAsignable doc, bool incluir)
    {
        doc.Incluir = incluir;
        if (!incluir)
        {
            // Unticking sets the amount to zero, so a document that is ticked again is pre-filled
            // anew.
            doc.Importe = 0;
            return;
        }

        // Al incluir por primera vez, pre-rellena con lo que aún falta por aplicar del depósito.
        if (doc.Importe <= 0)
        {
            // Despite the name, this is what is still left of the deposit: the deposit minus the
            // amounts of the other ticked documents.
            var yaApartado = (MovimientoAsignar?.Deposito ?? 0m)
                - DocumentosAsignar.Where(x => x.Incluir && !ReferenceEquals(x, doc)).Sum(x => x.Importe);
            // Example: deposit 1000, other ticked documents 600, this document pending 700 gives
            // min(700, 400) = 400; if the others already exceed the deposit, it gets 0.
            doc.Importe = decimal.Round(Math.Min(doc.Documento.Pendiente, Math.Max(yaApartado, 0m)), 2);
        }
    }

    private async Task GuardarAsignacion()
    {
        if (MovimientoAsignar is null || ClienteAsignar is null) return;

        GuardandoAsignacion = true;
        // Only ticked lines with a positive amount become payment details; a ticked line at zero
        // is dropped.
        var detalles = DocumentosAsignar
            .Where(x => x.Incluir && x.Importe > 0)
            .Select(x => new CrearDetallePagoDTO
            {
                OrdenId = x.Documento.OrdenId,
                FacturaOrdenId = x.Documento.FacturaOrdenId,
                ImportePagado = x.Importe
            })
            .ToList();

        // The movement and client id are read before CerrarAsignacion, which sets both to null.
        var mov = MovimientoAsignar;
        var clienteId = ClienteAsignar.ClienteId;
        CerrarAsignacion();

        await CrearPagoYConciliar(mov, clienteId, detalles);
        GuardandoAsignacion = false;
    }

    // ---- Complementos CFDI ----
    private async Task TimbrarComplemento(ComplementoPendienteDTO comp)
    {
        // Stamping needs the linked order, because the invoice is built from that order's client
        // and cart.
        if (comp.OrdenId is null)
        {
            await mostrarMensajes.MostrarMensajeError("El pago no tiene una orden ligada; timbra el complemento desde Cuentas x Cobrar");
            return;
        }

        // Keyed by the payment id, so only that complement row shows as busy.
        Procesando.Add(comp.PagoId);
        StateHasChanged();

        var responseOrden = await repositorio.Get<Orden>($"api/Orden/{comp.OrdenId.Value}");
        if (responseOrden.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await responseOrden.GetBody());
        }
        else
        {
            var orden = responseOrden.Response!;
            // The order's client is passed as both of the first two constructor arguments; the
            // payment id ties the invoice to this payment, and it starts as pending.
            var factura = new Factura(orden.Cliente, orden.Cliente, orden.Carrito, true)
            {
                Orden = orden,
                OrdenId = orden.OrdenId,
                PagoId = comp.PagoId,
                Estatus = EstadoFacturacion.EnEspera
            };

            var responseFactura = await repositorio.Post<Factura>("api/Factura/FacturarPago", factura);
            if (responseFactura.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await responseFactura.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Complemento de pago timbrado correctamente");
            }
        }

        // The row is released and the list reloaded whether the fetch or the stamping failed or
        // succeeded.
        Procesando.Remove(comp.PagoId);
        await CargarComplementos();
    }

    // ---- helpers ----
    private Guid? FormaPagoPara(MovimientoBancarioDTO mov)
    {
        // Looks for clave "02" when the movement is a cheque and "03" otherwise, comparing trimmed
        // keys; when neither is found it takes the first payment form, and it returns null only
        // when the list is empty.
        var clave = mov.EsCheque ? "02" : "03";
        var forma = FormasPago.FirstOrDefault(x => x.ClaveFormaPago?.Trim() == clave) ?? FormasPago.FirstOrDefault();
        return forma?.FormadePagoId;
    }

    private Guid? MonedaPorDefecto()
    {
        // Tries, in order, a trimmed name equal to MXN in any case, then a description containing
        // "mexicano" in any case, then the first currency; null only when the list is empty.
        var moneda = Monedas.FirstOrDefault(x => x.NombreMoneda?.Trim().ToUpperInvariant() == "MXN")
            ?? Monedas.FirstOrDefault(x => x.Descripcion?.Contains("mexicano", StringComparison.OrdinalIgnoreCase) == true)
            ?? Monedas.FirstOrDefault();
        return moneda?.MonedaId;
    }

    /// <summary>
    /// Example: 1234.5 becomes "$1,234.50"; a null value becomes an em dash.
    /// </summary>
    private static string Money(decimal? valor) => valor.HasValue ? valor.Value.ToString("C", CulturaMoneda) : "—";

    private static string Truncar(string? texto, int largo)
    {
        if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
        // Runs of two or more whitespace characters become one space before trimming and
        // measuring. Example: "A   B  C" with largo 3 becomes "A B C", which is longer than 3, so
        // the result is "A B…".
        var limpio = Regex.Replace(texto, @"\s{2,}", " ").Trim();
        return limpio.Length > largo ? limpio[..largo] + "…" : limpio;
    }

    /// <summary>
    /// With no invoice folio the document is shown by its order folio only; otherwise both folios
    /// are shown.
    /// </summary>
    private static string DescribirDoc(DocumentoSugeridoDTO doc)
        => string.IsNullOrWhiteSpace(doc.FacturaFolio) ? $"Orden {doc.FolioOrden}" : $"Fact {doc.FacturaFolio} (orden {doc.FolioOrden})";

    private static string DescribirDocAsignable(DocumentoAsignable doc)
        => string.IsNullOrWhiteSpace(doc.Documento.FacturaFolio) ? $"Orden {doc.Documento.FolioOrden}" : $"Fact {doc.Documento.FacturaFolio} (orden {doc.Documento.FolioOrden})";

    /// <summary>
    /// Each badge has its own fixed sequence numbers, so the render diff stays stable when some
    /// badges are left out.
    /// </summary>
    private RenderFragment SenalesChips(MovimientoBancarioDTO mov) => builder =>
    {
        if (!string.IsNullOrWhiteSpace(mov.RfcDetectado))
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "badge badge-soft-info mr-1");
            builder.AddContent(2, mov.RfcDetectado);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(mov.FoliosDetectados))
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "badge badge-soft-primary mr-1");
            builder.OpenComponent<BrimezoBlazor.Componentes.Icono.Icono>(5);
            builder.AddComponentParameter(6, "Icon", "fas fa-file-invoice mr-1");
            builder.CloseComponent();
            builder.AddContent(7, mov.FoliosDetectados);
            builder.CloseElement();
        }
        if (mov.EsCheque)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "badge badge-soft-warning mr-1");
            builder.AddContent(10, "Cheque ");
            builder.AddContent(11, mov.Referencia);
            builder.CloseElement();
        }
        // The counterparty account is shown only when no RFC was detected.
        if (!string.IsNullOrWhiteSpace(mov.CuentaContraparte) && string.IsNullOrWhiteSpace(mov.RfcDetectado))
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "badge badge-soft-secondary mr-1");
            builder.AddContent(14, "Cta ");
            builder.AddContent(15, mov.CuentaContraparte);
            builder.CloseElement();
        }
    };

    private RenderFragment ConfianzaBadge(SugerenciaConciliacionDTO sug) => builder =>
    {
        // The suggestion type is checked before confidence, so rule and manual suggestions never
        // show a confidence level, and any confidence other than high or medium falls to "Baja".
        if (sug.Tipo == TipoSugerenciaConciliacion.Clasificar)
        {
            builder.AddMarkupContent(0, "<span class=\"badge badge-soft-info mr-1\">Regla</span>");
        }
        else if (sug.Tipo == TipoSugerenciaConciliacion.Manual)
        {
            builder.AddMarkupContent(1, "<span class=\"badge badge-soft-secondary mr-1\">Manual</span>");
        }
        else if (sug.Confianza == ConfianzaSugerencia.Alta)
        {
            builder.AddMarkupContent(2, "<span class=\"badge badge-soft-success mr-1\">Alta</span>");
        }
        else if (sug.Confianza == ConfianzaSugerencia.Media)
        {
            builder.AddMarkupContent(3, "<span class=\"badge badge-soft-warning mr-1\">Media</span>");
        }
        else
        {
            builder.AddMarkupContent(4, "<span class=\"badge badge-soft-secondary mr-1\">Baja</span>");
        }
    };
}
