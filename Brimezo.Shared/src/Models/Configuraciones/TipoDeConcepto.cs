/*
 * Lists the kinds of configuration entry that settings are keyed by. These cover CFDI payment
 * method, payment form and use, certificate and key directories, and place of issue. They also
 * cover folio and series counters for invoices, quotes, payments, orders, tickets, returns,
 * coupons, payroll receipts, contracts and journal entries, plus the issuer's RFC, name and tax
 * regime. Each member carries a DataAnnotations Display name as its Spanish label. Values are
 * implicit from 0 in declaration order, MetodoPago being 0 and REGIMEN_EMISOR 34, so inserting a
 * member mid-list renumbers every later one.
 */
using System.ComponentModel.DataAnnotations;
using Brimezo.Shared.Models.CuentasparaBancos;
namespace Brimezo.Shared.Models.Configuraciones;
    public enum TipoDeConcepto
    {
       [Display(Name= "Método de pago")]
       MetodoPago,
       [Display(Name= "Forma de pago")]
       FormaPago,
       [Display(Name= "Uso del CFDI")]
       UsoCFDI,
       [Display(Name= "Directorio del certificado")]
       CERT_DIR,
       [Display(Name= "Directorio de la llave (Key)")]
       KEY_DIR,
       [Display(Name= "Directorio")]
       DIR,
       [Display(Name= "Reporte")]
       Reporte,
       [Display(Name= "Prueba")]
       Prueba,
       [Display(Name= "Lugar de expedicion" )]
       LugarExpedicion,
       [Display(Name= "Folio Facturas" )]
       FolioFacturas,
       [Display(Name= "Serie Facturas" )]
       SerieFacturas,
       [Display(Name= "Folio Cotizaciones" )]
       FolioCotizaciones,
       [Display(Name= "Folio Pagos" )]
       FolioPagos,
       [Display(Name= "Serie Pagos" )]
       SeriePagos,
       [Display(Name= "Condiciones de Pago" )]
       CondicionesPago,
       [Display(Name= "Vigencia de Precio" )]
       VigenciaPrecio,
       [Display(Name= "Listado de Precios" )]
       ListadoPrecios,
       [Display(Name= "Folio Ordenes" )]
       FolioOrdenes,
       [Display(Name= "Lista de Especialidad" )]
       ListadoEspecialidad,
       [Display(Name= "Folio Tickets" )]
       FolioTickets,
       [Display(Name= "Folio PickList" )]
       FolioPicklist,
       [Display(Name= "Folio Devolucion" )]
       FolioDevolucion,
       [Display(Name= "Folio Cupon" )]
       FolioCupon,
       [Display(Name="Numeracion Consecutiva")]
       NumeracionConsecutiva,
       [Display(Name= "Folio Recibo de Nomina" )]
       FolioRecibodeNomina,
       [Display(Name="Numeracion Empleado")]
       NumeracionEmpleado,
       /// <summary>
       /// This label repeats the identifier without spaces, unlike the other labels here.
       /// </summary>
       [Display(Name="VerPrecioConImpuestos")]
       VerPrecioConImpuestos,
       [Display(Name="Requiere Factura")]
       RequiereFactura,
       [Display(Name="Folio Contrato")]
       FolioContrato,
       [Display(Name="Folio Poliza")]
       FolioPoliza,
       [Display(Name="Numero de Movimiento Poliza")]
       NumerodeMovimientoPoliza,
       [Display(Name="Regimen Fiscal")]
       RegimenFiscal,
       [Display(Name="RFC del Emisor")]
       RFC_EMISOR,
       [Display(Name="Nombre del Emisor")]
       NOMBRE_EMISOR,
       [Display(Name="Régimen Fiscal del Emisor")]
       REGIMEN_EMISOR,

       // Usados por el servidor y las pantallas.
       Ingreso,
       Costo,
       IngresoaGastoFijo,
       Metodo_De_Pago,
       CuentaBancaria,
       Obligatorio_A_Depositar_En_Banco,
       RutaLogotipos,
       
    }
