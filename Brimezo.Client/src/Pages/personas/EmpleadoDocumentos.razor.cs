/*
 * Loads one employee's document file from the API and keeps it in Expediente, which the markup
 * renders as one card per entry in Tipos. Upload and delete send their request and then edit
 * Expediente.Documentos in place instead of reloading, so the category badges, per-category lists
 * and completion figures are all recomputed from that one list on the next render. TipoSubiendo
 * records which category has an upload in progress, and the markup shows a spinner in place of
 * that category's file input. The completion figures depend on Expediente being loaded, and the
 * markup only evaluates them when it is not null.
 */
using System.Text;
using BlazorInputFile;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Client.Pages.personas;

[Authorize(Roles = "admin")]
public partial class EmpleadoDocumentos
{
    [Parameter] public Guid EmpleadoId { get; set; }

    [Inject] private IJSRuntime JS { get; set; }
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
    [Inject] private IRepositorio repositorio { get; set; }

    /// <summary>
    /// List order is the order the category cards are shown in; every entry except Otros counts as
    /// a required category.
    /// </summary>
    private static readonly List<TipoExpediente> Tipos = new()
    {
        new(TipoDocumentoEmpleado.ActaNacimiento, "Acta de nacimiento", "Documento de identidad y datos de nacimiento.", "fas fa-file-alt"),
        new(TipoDocumentoEmpleado.CertificadoEstudios, "Certificado de estudios", "Comprobante del último grado de estudios.", "fas fa-graduation-cap"),
        new(TipoDocumentoEmpleado.ComprobanteDomicilio, "Comprobante de domicilio", "Recibo o constancia vigente del domicilio.", "fas fa-home"),
        new(TipoDocumentoEmpleado.Contrato, "Contrato", "Contrato laboral firmado o plantilla de trabajo.", "fas fa-file-signature"),
        new(TipoDocumentoEmpleado.ConstanciaSituacionFiscal, "Constancia de situación fiscal", "CSF emitida por el SAT.", "fas fa-receipt"),
        new(TipoDocumentoEmpleado.Curp, "CURP", "Constancia de la Clave Única de Registro de Población.", "fas fa-id-badge"),
        new(TipoDocumentoEmpleado.EstadoCuentaBancario, "Estado de cuenta bancario", "Carátula o estado con la cuenta para nómina.", "fas fa-university"),
        new(TipoDocumentoEmpleado.IdentificacionBeneficiario, "Identificación de beneficiario", "Identificación oficial de la persona beneficiaria.", "fas fa-user-friends"),
        new(TipoDocumentoEmpleado.IdentificacionOficial, "Identificación oficial", "INE, pasaporte u otra identificación vigente.", "fas fa-address-card"),
        new(TipoDocumentoEmpleado.NumeroSeguridadSocial, "Número de Seguridad Social", "Constancia de asignación o localización del NSS.", "fas fa-shield-alt"),
        new(TipoDocumentoEmpleado.Otro, "Otros documentos", "Cualquier documento adicional del expediente.", "fas fa-folder-plus")
    };

    private EmpleadoExpedienteDTO Expediente;
    private bool Cargando = true;
    private string Error;
    /// <summary>
    /// Null when no upload is running; holds a single value, so only one category is marked as
    /// uploading at a time.
    /// </summary>
    private TipoDocumentoEmpleado? TipoSubiendo;

    /// <summary>
    /// Builds a new filtered list on every access.
    /// </summary>
    private static List<TipoExpediente> TiposRequeridos =>
        Tipos.Where(x => x.Tipo != TipoDocumentoEmpleado.Otro).ToList();

    /// <summary>
    /// A category counts once as soon as it has any document, so several versions of the same type
    /// still add only one.
    /// </summary>
    private int TiposCompletos =>
        TiposRequeridos.Count(x => Expediente.Documentos.Any(d => d.Tipo == x.Tipo));

    /// <summary>
    /// With the ten required categories, 3 complete gives 3 * 100.0 / 10 = 30.
    /// </summary>
    private int PorcentajeCompletado =>
        TiposRequeridos.Count == 0 ? 0 : (int)Math.Round(TiposCompletos * 100.0 / TiposRequeridos.Count);

    /// <summary>
    /// Runs again whenever the route parameter changes, so moving to another EmpleadoId reloads
    /// that employee's file.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await Cargar();
    }

    private async Task Cargar()
    {
        // Set before the await so the loading card shows while the request is pending.
        Cargando = true;
        Error = null;

        var respuesta = await repositorio.Get<EmpleadoExpedienteDTO>($"api/Empleados/{EmpleadoId}/Documentos");
        if (respuesta.Error)
        {
            // A 404 gets a fixed message; any other failure shows the response body. The Error
            // branch is checked before Expediente in the markup, so it replaces the file view.
            Error = respuesta.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound
                ? "El empleado no existe o no pertenece a la empresa actual."
                : await respuesta.GetBody();

            Cargando = false;
            return;
        }

        Expediente = respuesta.Response;
        Cargando = false;
    }

    /// <summary>
    /// Newest upload first, so the latest version of a type is listed at the top.
    /// </summary>
    private List<EmpleadoDocumentoDTO> DocumentosDe(TipoDocumentoEmpleado tipo)
    {
        return Expediente.Documentos
            .Where(x => x.Tipo == tipo)
            .OrderByDescending(x => x.FechaDeSubida)
            .ToList();
    }

    private async Task Subir(TipoDocumentoEmpleado tipo, IFileListEntry[] files)
    {
        // Only the first selected file is used; a null or empty selection returns without changing
        // any state.
        var file = files?.FirstOrDefault();
        if (file == null)
        {
            return;
        }

        TipoSubiendo = tipo;

        try
        {
            // The whole file is buffered in memory and sent as one byte array.
            await using var ms = new MemoryStream();
            await file.Data.CopyToAsync(ms);

            var documento = new EmpleadoDocumentoUploadDTO
            {
                FileName = file.Name,
                ContentType = file.Type,
                Content = ms.ToArray()
            };

            // The category is sent in the route as its integer enum value.
            var respuesta = await repositorio.Post<EmpleadoDocumentoUploadDTO, EmpleadoDocumentoDTO>(
                $"api/Empleados/{EmpleadoId}/Documentos/{(int)tipo}", documento);

            if (respuesta.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                return;
            }

            // Adds the saved document returned by the server, which updates the counters and badge
            // without another load.
            Expediente.Documentos.Add(respuesta.Response);
            await mostrarMensajes.MostrarMensajeExitoso("Documento agregado al expediente");
        }
        catch (Exception ex)
        {
            await mostrarMensajes.MostrarMensajeError("No se pudo subir el documento: " + ex.Message);
        }
        finally
        {
            // Runs on success, error and early return alike, so the file input always comes back.
            TipoSubiendo = null;
        }
    }

    private async Task Descargar(EmpleadoDocumentoDTO documento)
    {
        var respuesta = await repositorio.GetBytes(
            $"api/Empleados/{EmpleadoId}/Documentos/{documento.EmpleadoDocumentoId}/Contenido");

        // A missing body is treated like a failed request.
        if (respuesta.Error || respuesta.Response == null)
        {
            await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            return;
        }

        // The bytes go to the JS download function as base64, along with the stored name and
        // content type.
        var base64 = Convert.ToBase64String(respuesta.Response);
        await JS.InvokeVoidAsync("mudWindow.downloadFile", documento.FileName, documento.ContentType, base64);
    }

    private async Task Eliminar(EmpleadoDocumentoDTO documento)
    {
        var confirmado = await JS.Confirm(
            "Eliminar documento",
            $"¿Desea eliminar {documento.FileName} del expediente?",
            IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.warning);

        // Cancelling returns before any request is made.
        if (!confirmado)
        {
            return;
        }

        var respuesta = await repositorio.Delete($"api/Empleados/{EmpleadoId}/Documentos/{documento.EmpleadoDocumentoId}");
        if (respuesta.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            return;
        }

        // Removes every entry with that id from the local list only after the server delete
        // succeeds.
        Expediente.Documentos.RemoveAll(x => x.EmpleadoDocumentoId == documento.EmpleadoDocumentoId);
        await mostrarMensajes.MostrarMensajeExitoso("Documento eliminado");
    }

    /// <summary>
    /// Uses binary units and at most one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB", 1048576
    /// gives "1 MB".
    /// </summary>
    private static string FormatearTamano(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0.#} KB";
        }

        return $"{bytes / 1024.0 / 1024.0:0.#} MB";
    }

    /// <summary>
    /// Read-only description of a category that is used to draw its card: enum value, display name,
    /// description and icon classes.
    /// </summary>
    private sealed class TipoExpediente
    {
        public TipoExpediente(TipoDocumentoEmpleado tipo, string nombre, string descripcion, string icono)
        {
            Tipo = tipo;
            Nombre = nombre;
            Descripcion = descripcion;
            Icono = icono;
        }

        public TipoDocumentoEmpleado Tipo { get; }
        public string Nombre { get; }
        public string Descripcion { get; }
        public string Icono { get; }
    }
}
