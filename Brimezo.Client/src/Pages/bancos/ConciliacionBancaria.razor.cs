/*
 * Holds the state of a bank reconciliation page: the selected account and import, the loaded
 * customers, complements, accounting accounts and summary, an uploaded statement file, and the
 * targets of the assign, ignore and rules dialogs. Each operation in progress has its own boolean
 * flag, and each dialog pairs a visibility flag with the movement it acts on.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CuentasparaBancos;
namespace Brimezo.Client.Pages.bancos;

[Route("/bancos/conciliacion")]
public partial class ConciliacionBancaria : ComponentBase
{
    private bool CargandoMovimientos = false;
    private bool SubiendoArchivo = false;
    private bool Importando = false;
    private bool ConciliandoLote = false;
    private string? ImportacionSeleccionadaId;
    private List<ComplementoPendienteDTO> Complementos = [];
    private bool CargandoComplementos = false;
    private string? CuentaSeleccionadaId;
    // Repeat of the copy built in ConciliacionBancaria.Render.razor.cs.
#if false
    private List<Cliente> Clientes = [];
#endif
    private ImportarEstadoCuentaResultadoDTO? Preview;
    /// <summary>
    /// The file name and its encoded content are kept as a pair, and both start as null until a
    /// file is chosen.
    /// </summary>
    private string? ArchivoNombre;
    private string? ArchivoBase64;
    private bool ModalAsignarVisible;
    private MovimientoBancarioDTO? MovimientoAsignar;
    private Cliente? ClienteAsignar;
    private bool CargandoDocumentos;
    private bool GuardandoAsignacion;
    private bool ModalIgnorarVisible;
    private MovimientoBancarioDTO? MovimientoIgnorar;
    /// <summary>
    /// The ignore reason starts as an empty string rather than null.
    /// </summary>
    private string MotivoIgnorar = "";
    private bool ModalReglasVisible;
    private CuentasContables? CuentaContableForm;
    // Repeat of the copy built in ConciliacionBancaria.Render.razor.cs.
#if false
    private List<CuentasContables> ListaCuentasContables = [];
#endif
    private bool GuardandoRegla;
    private bool AplicandoReglas;
    private bool GenerandoPolizas;
    private ResumenDetalleDTO? ResumenDetalle;
    private bool CargandoResumen;
}
