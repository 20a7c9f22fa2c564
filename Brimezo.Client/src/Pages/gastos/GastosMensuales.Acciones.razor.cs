/*
 * Runs the monthly expenses page: it loads catalogs and the month's data from the API, opens one
 * modal at a time, and sends the edited record when it is saved. Abrir sets Modal and a one-shot
 * focus flag. OnAfterRenderAsync then opens the dialog through a lazily imported JavaScript
 * module, which is cached in Modulo and shared with downloads, export and disposal. PuedeGuardar
 * gates Guardar for each modal. After a successful save, Guardar reloads the month and either
 * reopens the invoice detail or closes the dialog. Server errors travel as
 * InvalidOperationException messages through Leer and Enviar into Error.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Gastos;

namespace Brimezo.Client.Pages.gastos;

public partial class GastosMensuales : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Save is enabled only once catalogs have loaded and the open modal's own rule holds. For an
    /// invoice, the split must leave RestanteDistribucion at exactly 0 and every line needs a
    /// positive amount and a concept. For a payment, a new payment may not exceed the invoice
    /// balance, but reclassifying an existing payment skips that cap. A preview entry can be posted
    /// only while its Id is still Guid.Empty and it has lines.
    /// </summary>
    bool PuedeGuardar => CatalogosListos && Modal switch
    {
        "servicio" => !string.IsNullOrWhiteSpace(ServicioEdit?.Nombre) && ServicioEdit.MontoEstimado >= 0,
        "factura" or "clasificar" => FacturaEdit?.ProveedorClienteId is { } provId && provId != Guid.Empty &&
                                     !string.IsNullOrWhiteSpace(FacturaEdit.Folio) && TotalEdit > 0 &&
                                     RestanteDistribucion == 0 && FacturaEdit.Distribuciones.All(d =>
                                         d.Importe > 0 && !string.IsNullOrWhiteSpace(d.Concepto)),
        "pago" => PagoEdit is { Monto: > 0 } && (PagoAClasificar is not null || PagoEdit.Monto <= Detalle!.Saldo),
        "anular" => !string.IsNullOrWhiteSpace(Motivo),
        "poliza" => PolizaVista?.Id == Guid.Empty && PolizaVista.Lineas.Count > 0,
        "nomina" => NominaEdit.PolizaExistenteId is null,
        "config" => true,
        _ => false,
    };
    protected override Task OnInitializedAsync() => Cargar();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // EnfocarModal is cleared before any await, so renders that happen while the import is
        // pending do not open the dialog a second time.
        if (!EnfocarModal || Modal is null) return;
        EnfocarModal = false;
        try
        {
            // The module is imported once and reused; a JSException here leaves the dialog
            // unopened without surfacing an error.
            Modulo ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/gastos.js");
            await Modulo.InvokeVoidAsync("openDialog", Dialogo);
        }
        catch (JSException)
        {
        }
    }

    async Task<T> Leer<T>(string url)
    {
        var r = await Repositorio.Get<T>(url);
        // A failed response becomes an InvalidOperationException that carries the response body,
        // and MensajeError shows that body to the user as is.
        if (r.Error) throw new InvalidOperationException(await r.GetBody());
        return r.Response!;
    }

    async Task<Guid> Enviar<T>(string url, T value)
    {
        var r = await Repositorio.Post<T, Guid>(url, value);
        if (r.Error) throw new InvalidOperationException(await r.GetBody());
        // The Guid comes from the server; for a new invoice it is the id Guardar uses to reload
        // and show the detail.
        return r.Response;
    }

    async Task RecargarCatalogos()
    {
        try
        {
            Catalogos = await Leer<GastosCatalogosDTO>("api/gastos/catalogos");
            // A failed catalog reload keeps the previous catalogs and the previous CatalogosListos
            // value.
            CatalogosListos = true;
            Error = null;
        }
        catch (Exception ex) { Error = MensajeError(ex); }
    }

    async Task Cargar()
    {
        Cargando = true;
        Error = null;
        try
        {
            Catalogos = await Leer<GastosCatalogosDTO>("api/gastos/catalogos");
            // Any failure in this block clears CatalogosListos, including a month-data failure
            // after the catalogs loaded, which disables the create actions and saving.
            CatalogosListos = true;
            Datos = await Leer<GastosMesDTO>($"api/gastos/mes/{Mes.Year}/{Mes.Month}");
        }
        catch (Exception ex) { Error = MensajeError(ex); CatalogosListos = false; }
        finally { Cargando = false; }
    }

    /// <summary>
    /// Only messages from InvalidOperationException are shown verbatim; network and other
    /// exceptions get a generic message.
    /// </summary>
    static string MensajeError(Exception e) => e is InvalidOperationException ? e.Message
        : "No se pudo completar la solicitud. Revisa tu conexión y vuelve a intentarlo.";

    async Task CambiarMes(int delta)
    {
        var m = Mes.AddMonths(delta);
        // Months outside 2000–2100 are ignored, and so are clicks while a load is running. For
        // example, one month back from January 2000 gives December 1999, so the click does
        // nothing.
        if (m.Year is < 2000 or > 2100 || Cargando) return;
        Mes = m;
        await Cargar();
        // The payroll list is month-specific, so it is reloaded only while that view is active.
        if (Vista == "nomina") await CargarNomina();
    }

    async Task SeleccionarMes(ChangeEventArgs e)
    {
        // Accepts only year-month text in yyyy-MM form within the same year range; anything else
        // leaves Mes unchanged.
        if (DateTime.TryParseExact(e.Value?.ToString(), "yyyy-MM", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var m) && m.Year is >= 2000 and <= 2100)
        {
            Mes = m;
            await Cargar();
            if (Vista == "nomina") await CargarNomina();
        }
    }
    void LimpiarFiltros() { TipoFiltro = ""; SucursalFiltro = CentroFiltro = null; Busqueda = ""; }

    void Abrir(string modal)
    {
        Error = null;
        Aviso = null;
        Modal = modal;
        EnfocarModal = true;
    }
    /// <summary>
    /// Closing is refused during a save. Closing also drops any attachment chosen for a new
    /// invoice.
    /// </summary>
    async Task Cerrar() { if (Guardando) return; Modal = null; Error = null; ArchivoPendiente = null; if (Modulo is not null) await Modulo.InvokeVoidAsync("closeDialog"); }
    Task TeclaDialogo(KeyboardEventArgs e) => e.Key == "Escape" ? Cerrar() : Task.CompletedTask;

    void AbrirServicio()
    {
        if (!CatalogosListos) return;
        Detalle = null;
        ServicioEdit = new() { Moneda = MonedaFiltro == "" ? null : MonedaFiltro };
        Abrir("servicio");
    }

    void EditarServicio(GastoServicioDTO servicio)
    {
        Detalle = null;
        ServicioEdit = Copia(servicio);
        Abrir("servicio");
    }

    void NuevaFactura()
    {
        if (!CatalogosListos) return;
        Detalle = null;
        ArchivoPendiente = null;
        FacturaEdit = new()
        {
            IdempotencyKey = Guid.NewGuid(),
            Moneda = MonedaFiltro == "" ? "MXN" : MonedaFiltro,
            FechaEmision = DateTime.Today,
            FechaVencimiento = DateTime.Today,
            PeriodoDesde = DateTime.Today,
            PeriodoHasta = DateTime.Today,
            Distribuciones = [new() { Concepto = "Gasto general" }]
        };
        Abrir("factura");
    }

    void FacturaDeServicio(GastoServicioDTO servicio) { NuevaFactura(); CopiarServicio(servicio); }

    void SeleccionarServicio(ChangeEventArgs e)
    {
        // An unparsable or unknown service id only unlinks the service and leaves the other fields
        // as they are.
        var servicio = Guid.TryParse(e.Value?.ToString(), out var id) ? Datos!.Servicios.FirstOrDefault(s => s.ServicioRecurrenteId == id) : null;
        if (servicio is null) { FacturaEdit!.ServicioRecurrenteId = null; return; }
        CopiarServicio(servicio);
    }

    void CopiarServicio(GastoServicioDTO s)
    {
        FacturaEdit!.Tipo = s.Tipo;
        FacturaEdit.ServicioRecurrenteId = s.ServicioRecurrenteId;
        FacturaEdit.ProveedorClienteId = s.ProveedorClienteId ?? Guid.Empty;
        FacturaEdit.Contrato = s.Referencia;
        FacturaEdit.Moneda = s.Moneda ?? "";
        // The due day is clamped to the length of the selected month: a limit day of 31 in a
        // 28-day February gives the 28th.
        FacturaEdit.FechaVencimiento = new DateTime(Mes.Year, Mes.Month, Math.Min(s.DiaLimitePago, DateTime.DaysInMonth(Mes.Year, Mes.Month)));
        // Replaces any existing split with a single line for the current total, charged to the
        // service's account and cost centres.
        FacturaEdit.Distribuciones = [new() {
            Concepto = s.Nombre, Importe = TotalEdit, CuentaContableId = s.CuentaGastoId,
            SucursalId = s.SucursalId, CentroCostosId = s.CentroCostosId, AlmacenId = s.AlmacenId }];
    }

    void ActualizarDistribucionSimple()
    {
        // While there is a single split line it tracks the total; once there are several lines,
        // the user balances them.
        if (FacturaEdit!.Distribuciones.Count == 1) FacturaEdit.Distribuciones[0].Importe = TotalEdit;
    }
    /// <summary>
    /// A new line takes whatever amount is still unassigned, or 0 if the lines already exceed the
    /// total.
    /// </summary>
    void AgregarDistribucion() => FacturaEdit!.Distribuciones.Add(new() { Concepto = "Gasto general", Importe = Math.Max(0m, RestanteDistribucion) });

    void VerDetalle(GastoFacturaDTO f) { Detalle = f; AdjuntoPagoId = null; Abrir("detalle"); }
    void CorregirFactura()
    {
        var actual = Detalle!;
        // NuevaFactura runs first to clear Detalle and the pending attachment; the copy then
        // replaces its blank draft, and a new key makes the correction a separate submission.
        NuevaFactura();
        FacturaEdit = Copia<GuardarGastoFacturaDTO>(actual);
        FacturaEdit.IdempotencyKey = Guid.NewGuid(); Abrir("factura");
    }
    /// <summary>
    /// Detalle stays set because the clasificar save posts to that invoice's id.
    /// </summary>
    void ClasificarDetalle() { FacturaEdit = Copia((GuardarGastoFacturaDTO)Detalle!); Abrir("clasificar"); }

    void AbrirPago(GastoFacturaDTO f)
    {
        Detalle = f;
        PagoAClasificar = null;
        // The amount defaults to the full outstanding balance.
        PagoEdit = new() { IdempotencyKey = Guid.NewGuid(), Monto = f.Saldo, Fecha = DateTime.Today };
        Abrir("pago");
    }

    void ClasificarPago(GastoPagoDTO p)
    {
        PagoAClasificar = p.PagoProveedorId;
        PagoEdit = Copia<GuardarGastoPagoDTO>(p);
        Abrir("pago");
    }

    void AbrirConfiguracion()
    {
        if (!CatalogosListos) return;
        Detalle = null;
        ConfigEdit = Copia(Catalogos!.Configuracion);
        Abrir("config");
    }

    async Task CargarNomina()
    {
        Vista = "nomina";
        CargandoNomina = true;
        Error = null;
        try { Nomina = await Leer<List<GastoNominaDTO>>($"api/gastos/nomina/{Mes.Year}/{Mes.Month}"); }
        catch (Exception ex) { Error = MensajeError(ex); Nomina = []; }
        finally { CargandoNomina = false; }
    }

    void AsignarNomina(GastoNominaDTO n) { Detalle = null; NominaSeleccionada = n; NominaEdit = Copia(n.Asignacion); Abrir("nomina"); }
    /// <summary>
    /// A null payment id voids the whole invoice; otherwise only that payment is voided.
    /// </summary>
    void PrepararAnulacion(Guid? pago) { PagoAAnular = pago; Motivo = ""; Abrir("anular"); }

    async Task PrevisualizarPoliza(string clave)
    {
        Error = null;
        try
        {
            PolizaVista = await Leer<GastoPolizaDTO>($"api/gastos/facturas/{Detalle!.FacturaProveedorId}/poliza?clave={Uri.EscapeDataString(clave)}");
            // The key is kept so the later posting uses the same key as the preview.
            ClavePoliza = clave; Abrir("poliza");
        }
        catch (Exception ex) { Error = MensajeError(ex); }
    }

    static async Task<GastoDocumentoDTO> Archivo(InputFileChangeEventArgs e)
    {
        // Files over 10 MB are rejected before reading; the same limit is passed to
        // OpenReadStream, which throws if the stream grows past it.
        if (e.File.Size > 10L * 1024 * 1024) throw new InvalidOperationException("El archivo supera el límite de 10 MB.");
        await using var stream = e.File.OpenReadStream(10L * 1024 * 1024);
        using var ms = new MemoryStream(); await stream.CopyToAsync(ms);
        return new GastoDocumentoDTO { Nombre = e.File.Name, Contenido = ms.ToArray() };
    }

    async Task SeleccionarArchivo(InputFileChangeEventArgs e)
    {
        Error = null;
        ArchivoPendiente = null;
        try { ArchivoPendiente = await Archivo(e); }
        catch (Exception ex) { Error = MensajeError(ex); }
    }

    /// <summary>
    /// The detail is requested for the current Mes, so Mes must already hold the intended month.
    /// </summary>
    async Task RefrescarDetalle(Guid id) => Detalle = await Leer<GastoFacturaDTO>($"api/gastos/facturas/{id}/{Mes.Year}/{Mes.Month}");
    async Task AdjuntarDetalle(InputFileChangeEventArgs e)
    {
        if (Guardando) return;
        Guardando = true;
        Error = null;
        try
        {
            var doc = await Archivo(e);
            // When AdjuntoPagoId is set, the document is linked to that payment rather than to the
            // invoice alone.
            doc.PagoProveedorId = AdjuntoPagoId;
            await Enviar($"api/gastos/facturas/{Detalle!.FacturaProveedorId}/documentos", doc);
            await RefrescarDetalle(Detalle.FacturaProveedorId);
        }
        catch (Exception ex) { Error = MensajeError(ex); }
        finally { Guardando = false; }
    }
    async Task Descargar(GastoDocumentoDTO d)
    {
        Error = null;
        try
        {
            // The full document, including its content and content type, is fetched by Id and then
            // handed to the JavaScript download helper.
            var archivo = await Leer<GastoDocumentoDTO>($"api/gastos/documentos/{d.Id}");
            Modulo ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/gastos.js");
            await Modulo.InvokeVoidAsync("download", archivo.Nombre, archivo.ContentType, archivo.Contenido);
        }
        catch (Exception ex) { Error = MensajeError(ex); }
    }

    async Task Guardar()
    {
        // Guardando blocks double submission and also blocks Cerrar while the request runs.
        if (Guardando || !PuedeGuardar) return;
        Guardando = true;
        Error = null;
        Guid? abrirFactura = null;
        try
        {
            switch (Modal)
            {
                case "servicio":
                    await Enviar("api/gastos/servicios", ServicioEdit!);
                    MonedaFiltro = ServicioEdit!.Moneda ?? "";
                    Vista = "servicios";
                    break;
                case "factura":
                    abrirFactura = await Enviar("api/gastos/facturas", FacturaEdit!);
                    MonedaFiltro = FacturaEdit!.Moneda;
                    // Mes moves to the emission month first, so both the detail request and the
                    // later reload use the month the invoice belongs to.
                    Mes = new DateTime(FacturaEdit.FechaEmision.Year, FacturaEdit.FechaEmision.Month, 1);
                    await RefrescarDetalle(abrirFactura.Value);
                    Modal = "detalle";
                    EnfocarModal = true;
                    if (ArchivoPendiente is not null)
                    {
                        // The invoice already exists at this point, so an attachment failure only
                        // reloads, reports the partial save and returns with the detail still
                        // open; Aviso is not set.
                        try { await Enviar($"api/gastos/facturas/{abrirFactura}/documentos", ArchivoPendiente); ArchivoPendiente = null; }
                        catch (Exception ex) { await Cargar(); Error = "La factura se guardó. Falta adjuntar el comprobante: " + MensajeError(ex); return; }
                    }
                    break;
                case "clasificar":
                    abrirFactura = Detalle!.FacturaProveedorId;
                    await Enviar($"api/gastos/facturas/{abrirFactura}/clasificacion", FacturaEdit!);
                    break;
                case "pago":
                    abrirFactura = Detalle!.FacturaProveedorId;
                    await Enviar(PagoAClasificar is null
                        ? $"api/gastos/facturas/{abrirFactura}/pagos"
                        : $"api/gastos/facturas/{abrirFactura}/pagos/{PagoAClasificar}/clasificacion", PagoEdit!);
                    break;
                case "config":
                    await Enviar("api/gastos/configuracion", ConfigEdit!);
                    break;
                case "nomina":
                    await Enviar("api/gastos/nomina/asignacion", NominaEdit);
                    await CargarNomina();
                    break;
                case "poliza":
                    abrirFactura = Detalle!.FacturaProveedorId;
                    await Enviar($"api/gastos/facturas/{abrirFactura}/poliza?clave={Uri.EscapeDataString(ClavePoliza)}", new { });
                    break;
                case "anular":
                    abrirFactura = Detalle!.FacturaProveedorId;
                    await Enviar(PagoAAnular is null
                        ? $"api/gastos/facturas/{abrirFactura}/anular"
                        : $"api/gastos/facturas/{abrirFactura}/pagos/{PagoAAnular}/anular", new GastoMotivoDTO { Motivo = Motivo! });
                    break;
            }
            // Every successful save reloads the catalogs and the month, so totals and balances
            // reflect the change.
            await Cargar();
            // Saves tied to an invoice return to its refreshed detail; the other saves close the
            // dialog.
            if (abrirFactura is not null)
            {
                await RefrescarDetalle(abrirFactura.Value);
                Modal = "detalle";
                EnfocarModal = true;
            }
            else
            {
                Modal = null;
                if (Modulo is not null) await Modulo.InvokeVoidAsync("closeDialog");
            }
            Aviso = "Cambios guardados.";
        }
        catch (Exception ex) { Error = MensajeError(ex); }
        finally { Guardando = false; }
    }

    async Task Exportar()
    {
        try
        {
            // The header row is written with an explicit CRLF line ending.
            var csv = new StringBuilder("Proveedor,Servicio,Factura,Emisión,Vencimiento,Moneda,Total,Pagado,Saldo,Gasto período,Estado\r\n");
            // Only the invoices currently passing the filters are exported. Every field is quoted
            // and inner quotes are doubled; a null field becomes an empty quoted value.
            foreach (var f in FacturasVisibles)
                csv.AppendLine(string.Join(",", new[] {
                    f.ProveedorNombre, f.ServicioNombre, f.Folio, f.FechaEmision.ToString("yyyy-MM-dd"), f.FechaVencimiento.ToString("yyyy-MM-dd"), f.Moneda,
                    f.Total.ToString(CultureInfo.InvariantCulture), f.Pagado.ToString(CultureInfo.InvariantCulture), f.Saldo.ToString(CultureInfo.InvariantCulture),
                    f.DevengadoMes.ToString(CultureInfo.InvariantCulture), Estado(f) }.Select(x => $"\"{x?.Replace("\"", "\"\"")}\"")));
            Modulo ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/gastos.js");
            // A UTF-8 byte order mark is prepended so readers can detect the encoding of the
            // accented header text.
            await Modulo.InvokeVoidAsync("download", $"gastos-{MesTexto}-{MonedaEtiqueta}.csv", "text/csv;charset=utf-8", Encoding.UTF8.GetBytes("\uFEFF" + csv));
            Aviso = "Se exportaron las facturas visibles con los filtros actuales.";
        }
        catch (Exception ex) { Error = MensajeError(ex); }
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing needs releasing if the module was never imported.
        if (Modulo is not null)
        {
            try
            {
                // A JSDisconnectedException is ignored because the JavaScript runtime is already
                // gone.
                await Modulo.InvokeVoidAsync("closeDialog");
                await Modulo.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
        }
    }
}
