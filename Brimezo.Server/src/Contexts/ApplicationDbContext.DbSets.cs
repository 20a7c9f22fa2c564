/*
 * Maps the server's domain entities to database tables through Entity Framework Core, and its base
 * class IdentityDbContext<ApplicationUser> adds the ASP.NET Core Identity user, role, claim, login
 * and token tables. Each DbSet property puts its entity type into the model by convention and is
 * the entry point for LINQ queries and for adding or removing rows of that type. Changes tracked
 * through any of these sets on one context instance are written together by a single SaveChanges
 * call, so work that spans several modules can be committed as a unit. The class is declared
 * partial, so other declarations of it can add members to the same context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Auditoria;
using Brimezo.Shared.Models.CajaChica;
using Brimezo.Shared.Models.Contabilidad;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Errores;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Server.Models.MercadoLibre;
using Brimezo.Shared.Models.Correos;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Crm;
using Brimezo.Shared.Models.DocumentIntake;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.Impresion;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Ocr;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Pendientes;
using Brimezo.Shared.Models.Proyectos;
using Brimezo.Shared.Models.Reporteador;
using Brimezo.Shared.Models.Sat;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Server.Contexts
{
  
        public partial class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {

        /// <summary>
        /// Every set has a public setter, so EF Core assigns a DbSet instance to each one when the
        /// context is constructed; that is why none of them needs an initializer and they are not
        /// null when used.
        /// </summary>
        public DbSet<Contacto> Contactos { get; set; }
        public DbSet<Direccion> Direcciones { get; set; }
        public DbSet<FolioSecuencia> FolioSecuencias { get; set; }
        public DbSet<Pendiente> Pendientes { get; set; }
        public DbSet<ServicioRecurrente> ServiciosRecurrentes { get; set; }
        public DbSet<ServicioPago> ServicioPagos { get; set; }

        // Módulo Gastos ($/Logística)
        public DbSet<GastoFactura> GastosFacturas { get; set; }
        /// <summary>
        /// The property name, not the entity class name, is the default table name unless the model
        /// configuration maps the type explicitly. Renaming a set such as GastosDistribuciones can
        /// therefore rename its table and needs a matching migration.
        /// </summary>
        public DbSet<GastoDistribucion> GastosDistribuciones { get; set; }
        public DbSet<GastoPago> GastosPagos { get; set; }
        public DbSet<GastoDocumento> GastosDocumentos { get; set; }
        public DbSet<ConfiguracionGastos> ConfiguracionesGastos { get; set; }
        public DbSet<GastoEventoContable> GastosEventosContables { get; set; }
        public DbSet<GastoNominaAsignacion> GastosNominaAsignaciones { get; set; }

        // Módulo Caja Chica / Viáticos
        public DbSet<CentroCostos> CentrosCostos { get; set; }
        /// <summary>
        /// Declaring a set only adds the type to the model. The table appears in the database only
        /// after a migration or schema creation runs, and until then queries against the set fail
        /// at run time.
        /// </summary>
        public DbSet<CajaChicaMovimiento> CajaChicaMovimientos { get; set; }
        public DbSet<GuiaFlete> GuiasFlete { get; set; }

        // Módulo SUA / IMSS
        public DbSet<RegistroPatronal> RegistrosPatronales { get; set; }
        /// <summary>
        /// A type that is reachable only through a navigation property of a listed entity is still
        /// included in the model. A set of its own, like this one, adds a direct query root rather
        /// than being the only way a type becomes mapped.
        /// </summary>
        public DbSet<PrimaRiesgoTrabajo> PrimasRiesgoTrabajo { get; set; }
        public DbSet<MovimientoAfiliatorio> MovimientosAfiliatorios { get; set; }
        public DbSet<PeriodoSua> PeriodosSua { get; set; }
        public DbSet<CuotaImssEmpleado> CuotasImssEmpleado { get; set; }
        public DbSet<ValorUma> ValoresUma { get; set; }
        public DbSet<SalarioMinimoVigente> SalariosMinimos { get; set; }
        public DbSet<ValorInfonavit> ValoresInfonavit { get; set; }
        public DbSet<TarifaCesantiaVejez> TarifasCesantiaVejez { get; set; }
        public DbSet<ReciboNominaTimbrado> RecibosNominaTimbrados { get; set; }
        public DbSet<PercepcionFijaEmpleado> PercepcionesFijasEmpleado { get; set; }
        public DbSet<IncidenciaNomina> IncidenciasNomina { get; set; }

        // ISR
        public DbSet<TarifaIsr> TarifasIsr { get; set; }
        public DbSet<SubsidioEmpleoVigente> SubsidiosEmpleo { get; set; }
        public DbSet<ConfiguracionNominaEmpleado> ConfiguracionesNominaEmpleado { get; set; }


        // Brimezo
        public DbSet<FormadePagoBrimezo> FormasdePagoBrimezo { get; set; }
        public DbSet<Correo> Correos { get; set; }
        //Producto
        public DbSet<Persona> Personas { get; set; }
        public DbSet<Cliente> Clientes { get; set; }
        public DbSet<ClienteDocumento> ClienteDocumentos { get; set; }
        public DbSet<Producto> Productos { get; set; }
        public DbSet<PrecioProducto> PrecioProductos { get; set; }
        public DbSet<Categoria> Categorias { get; set; }
        public DbSet<CategoriaProducto> CategoriaProductos { get; set; }
        /// <summary>
        /// Here the property name is singular and equal to the type name TipodeProducto. C# allows
        /// this, and by convention the table takes that singular name, unlike the plural names used
        /// by most other sets.
        /// </summary>
        public DbSet<TipodeProducto> TipodeProducto { get; set; }
        public DbSet<CategoriaTipodeProducto> CategoriaTipodeProductos { get; set; }

        public DbSet<VotoProducto> VotoProductos { get; set; }
        public DbSet<ImpuestoProducto> ImpuestoProducto { get; set; }
        public DbSet<MatrizdeUtilidades> MatrizdeUtilidades { get; set; }
        //Carrito de compra
        public DbSet<Carrito> Carritos { get; set; }
        public DbSet<ArticuloCarrito> ArticuloCarritos { get; set; }
        public DbSet<ArticuloCarritoImpuesto> ArticuloCarritoImpuestos { get; set; }


        /// <summary>
        /// A DbContext instance is not thread-safe. Queries on Ordenes and the other sets must not
        /// run concurrently on the same instance, or EF Core throws on the second operation.
        /// </summary>
        public DbSet<Orden> Ordenes { get; set; }
        public DbSet<ReservaInventarioOrden> ReservasInventarioOrden{ get; set; }  
        public DbSet<EnvioOrden> EnviosOrden { get; set; }
        public DbSet<EnvioOrdenLinea> EnviosOrdenLineas { get; set; }
        public DbSet<EventoOrden> EventosOrden { get; set; }
        public DbSet<EventoCompraOrden> EventosCompraOrden { get; set; }
        public DbSet<ConfiguracionConciliacionCompra> ConfiguracionesConciliacionCompra { get; set; }
        public DbSet<FacturaProveedor> FacturasProveedor { get; set; }
        public DbSet<FacturaProveedorLinea> FacturasProveedorLineas { get; set; }
        public DbSet<FacturaProveedorOrden> FacturasProveedorOrdenes { get; set; }
        public DbSet<FacturaProveedorRecepcion> FacturasProveedorRecepciones { get; set; }
        public DbSet<ConciliacionCompra> ConciliacionesCompra { get; set; }
        public DbSet<DiferenciaConciliacionCompra> DiferenciasConciliacionCompra { get; set; }
        public DbSet<AuditoriaCompra> AuditoriasCompra { get; set; }
        public DbSet<PagoProveedor> PagosProveedor { get; set; }
        public DbSet<DevolucionProveedorMetadata> DevolucionesProveedorMetadata { get; set; }
        public DbSet<CotizacionActividad> CotizacionActividades { get; set; }
        public DbSet<Lead> Leads { get; set; }
        public DbSet<Oportunidad> Oportunidades { get; set; }
        public DbSet<NotaCliente> NotasCliente { get; set; }
        public DbSet<OrdenTrabajo> OrdenesTrabajo { get; set; }
        public DbSet<WhatsAppConversacion> WhatsAppConversaciones { get; set; }
        /// <summary>
        /// The property name Embarques differs from its type EmbarqueRegistro, so the conventional
        /// table name follows Embarques. Code that looks for a table by the class name will not
        /// find it.
        /// </summary>
        public DbSet<EmbarqueRegistro> Embarques { get; set; }
        public DbSet<EmbarqueAnalisis> EmbarqueAnalisis { get; set; }
        public DbSet<EmbarqueVinculo> EmbarqueVinculos { get; set; }
        public DbSet<EmbarqueAuditoria> EmbarqueAuditorias { get; set; }
        public DbSet<OrdenTrabajoInteraccion> OrdenTrabajoInteracciones { get; set; }
        public DbSet<Pago> Pagos { get; set; }
        /// <summary>
        /// The extra space in "get ;" has no effect. DetallePago is an ordinary auto-property like
        /// the others.
        /// </summary>
        public DbSet<DetallePago> DetallePago { get ; set; }
        public DbSet<CupondeDevolucion> CupondeDevolucion { get; set; }
        public DbSet<FacturaOrden> FacturaOrden { get; set; }
        public DbSet<SolicitudFactura> SolicitudFacturas { get; set; }
        public DbSet<Brimezo.Shared.Models.CFDI.Factura> Facturas { get; set; }
        //Contabilidad


        public DbSet<CFDImetadata> CFDImetadata { get; set; }
        public DbSet<CFDIPagoRelacion> CFDIPagoRelaciones { get; set; }
        public DbSet<CFDIMaintenanceRun> CFDIMaintenanceRuns { get; set; }
        public DbSet<ShippingLabelOcrJob> ShippingLabelOcrJobs { get; set; }
        public DbSet<DocumentIntakeRequest> DocumentIntakeRequests { get; set; }
        public DbSet<OcrNode> OcrNodes { get; set; }


        public DbSet<Contrato> Contratos { get; set; }
        /// <summary>
        /// ContratoOrden, ContratoenParcialidades, OrdenParaContrato, CarritoContrato and
        /// ParcialidadesCarrito are all named after their types in singular form. Each becomes its
        /// own table by default, with no plural renaming.
        /// </summary>
        public DbSet<ContratoOrden> ContratoOrden { get; set; }
        public DbSet<ContratoenParcialidades> ContratoenParcialidades { get; set; }
        public DbSet<OrdenParaContrato> OrdenParaContrato { get; set; }
        public DbSet<CarritoContrato> CarritoContrato { get; set; }
        public DbSet<ParcialidadesCarrito> ParcialidadesCarrito { get; set; }

        public DbSet<PolizaContable> PolizaContable {  get; set; }
        public DbSet<MovimientoPoliza> MovimientoPoliza { get; set; }
        public DbSet<PolizaconMovimiento> PolizaconMovimiento { get; set; }



        //Configuraciones
        public DbSet<Inquilino> Inquilinos { get; set; }
        /// <summary>
        /// This set exposes the type Auditable under the name Auditoria. Queries must use the
        /// property name, and the default table name is Auditoria, not Auditable.
        /// </summary>
        public DbSet<Auditable> Auditoria { get; set; }
        public DbSet<Concepto> Conceptos { get; set; }
        public DbSet<ConfiguracionAjustes> ConfiguracionAjustes { get; set; }
        public DbSet<ConfiguraciondelSistema> ConfiguraciondelSistema { get; set; }
        public DbSet<UsuarioEmpresa> UsuarioEmpresas { get; set; }
        public DbSet<AgenteImpresion> AgentesImpresion { get; set; }
        public DbSet<SolicitudVinculacionAgente> SolicitudesVinculacionAgente { get; set; }
        public DbSet<TrabajoImpresion> TrabajosImpresion { get; set; }
        public DbSet<InquilinoAsset> InquilinoAssets { get; set; }
        //Logistica
        public DbSet<Sucursal> Sucursales { get; set; }
        public DbSet<Almacen> Almacenes { get; set; }
        public DbSet<Dimensiones> Dimensiones { get; set; }
        public DbSet<Contenedor> Contenedores { get; set; }
        public DbSet<TipodeAlmacen> TipodeAlmacen { get; set; }
        public DbSet<TransaccionArticulos> TransaccionArticulos { get; set; }
        public DbSet<DetalleDeTransaccionArticulos> DetalleDeTransaccionArticulos { get; set; }
        /// <summary>
        /// Entities returned by queries on these sets are change-tracked by default. Modifying a
        /// loaded StockProducto and calling SaveChanges persists the change, while a read-only
        /// query can skip tracking with AsNoTracking.
        /// </summary>
        public DbSet<StockProducto> StockProductos { get; set; }
        public DbSet<LoteSerial> LotesSeriales { get; set; }
        public DbSet<StockLote> StockLotes { get; set; }
        public DbSet<RecepcionMetadata> RecepcionMetadatas { get; set; }
        public DbSet<ReciboImportacion> RecibosImportacion { get; set; }
        public DbSet<ReciboImportacionPaquete> RecibosImportacionPaquetes { get; set; }
        public DbSet<ReciboImportacionFoto> RecibosImportacionFotos { get; set; }

        //Nomina
        public DbSet<Empleado> Empleados { get; set; }
        public DbSet<EmpleadoDocumento> EmpleadoDocumentos { get; set; }
        /// <summary>
        /// The property Bancos has the same name as its type Bancos. Inside this class, the name in
        /// a member access refers to the property, while the name as a generic argument still
        /// refers to the type.
        /// </summary>
        public DbSet<Bancos> Bancos { get; set; }
        public DbSet<Departamento> Departamentos { get; set; }
        public DbSet<FormadeCobro> FormadeCobros { get; set; }
        public DbSet<FrecuenciaPago> FrecuenciaPagos { get; set; }
        public DbSet<Imss> Imss { get; set; }
        public DbSet<Vacaciones> Vacaciones { get; set; }
        public DbSet<Asistencia> Asistencia { get; set; }   
        public DbSet<Justificante> Justificante { get; set; }
        public DbSet<Turnos> Turnos { get; set; }   
        public DbSet<Ingresos> Ingresos { get; set; }   
        public DbSet<RecibodeNomina> RecibodeNomina { get; set; }
        public DbSet<DepartamentoEmpleado> DepartamentoEmpleado { get; set; }
        public DbSet<EmpleadoPuestos> EmpleadoPuestos { get; set; }

        //CXC - CXP - BANCOS
        public DbSet<Cuentas> Cuentas { get; set; }
        /// <summary>
        /// Cuentas, CuentasPorCobrar, CuentasPorPagar, CuentasBancarias and CuentasContables are
        /// separate entity types with separate tables by default. Sharing a name prefix does not
        /// make them share storage.
        /// </summary>
        public DbSet<CuentasPorCobrar> CuentasPorCobrar { get; set; }
        public DbSet<Deposito> Deposito { get; set; }
        public DbSet<CuentasPorPagar> CuentasPorPagar { get; set; }
        public DbSet<CuentasBancarias> CuentasBancarias { get; set; }
        public DbSet<CuentaBancariaBitacora> CuentaBancariaBitacora { get; set; }
        public DbSet<CuentasContables> CuentasContables { get; set; }
        public DbSet<CuentaContableAsignacion> CuentaContableAsignaciones { get; set; }
        public DbSet<ConfiguracionContabilidad> ConfiguracionContabilidad { get; set; }

        // Conciliacion de Estados de Cuenta
        public DbSet<ImportacionEstadoCuenta> ImportacionesEstadoCuenta { get; set; }
        public DbSet<MovimientoBancario> MovimientosBancarios { get; set; }
        public DbSet<CuentaContraparteCliente> CuentasContraparteCliente { get; set; }
        public DbSet<ReglaClasificacionBancaria> ReglasClasificacionBancaria { get; set; }


        //Reporte
        public DbSet<ReporteGenericoDB> ReporteGenericoDB { get; set; }
        /// <summary>
        /// Find on any set, for example TicketVenta.Find(key), returns an entity already tracked by
        /// this context before it queries the database. A second Find with the same key in the same
        /// context does not read the row again.
        /// </summary>
        public DbSet<TicketVenta> TicketVenta { get; set; }
        public DbSet<Logs> Logs { get; set; }

        //SAT
        public DbSet<MetododePago> MetodosdePago { get; set; }
        public DbSet<FormadePago> FormasdePago { get; set; }
        public DbSet<UsodeCfdi> UsodeCfdis { get; set; }
        /// <summary>
        /// Claveprodserv, Claveunidad and the other catalog sets below are plain DbSets with no
        /// special loading. Whether their rows are seeded depends on migrations or data loading,
        /// not on these declarations.
        /// </summary>
        public DbSet<Claveprodserv> Claveprodserv { get; set; }
        public DbSet<Claveunidad> Claveunidad { get; set; }
        public DbSet<Impuesto> Impuesto { get; set; }

        //Monedas
        public DbSet<Moneda> Moneda { get; set; }        

        //Regimen Fiscal
        public DbSet<RegimenFiscal> RegimenFiscal { get; set; }

        //Aduanas
        public DbSet<Aduana> Aduana { get; set; }
        /// <summary>
        /// Caducidadfolios through Tiporelacion keep their type names as property names. By
        /// convention each maps to a table with that exact name.
        /// </summary>
        public DbSet<Caducidadfolios> Caducidadfolios { get; set; }
        public DbSet<Codigopostal> Codigopostal { get; set; }
        public DbSet<Numpedimentoaduana> Numpedimentoaduana { get; set; }
        public DbSet<Pais> Pais { get; set; }
        public DbSet<Patenteaduanal> Patenteaduanal { get; set; }
        public DbSet<Tasaocuota> Tasaocuota { get; set; }
        public DbSet<Tipodecomprobante> Tipodecomprobante { get; set; }
        public DbSet<Tipofactor> Tipofactor { get; set; }
        public DbSet<Tiporelacion> Tiporelacion { get; set; }

        //Proyectos
        public DbSet<Actividad> Actividades { get; set; }
        /// <summary>
        /// Remove on a set such as Proyectos only marks the entity as Deleted. The row is deleted
        /// at SaveChanges, and any cascade to dependent rows follows the relationship configuration
        /// of the model.
        /// </summary>
        public DbSet<Proyecto> Proyectos { get; set; }
        public DbSet<Etapa> Etapas { get; set; }
        public DbSet<Tarea> Tareas { get; set; }
        public DbSet<TareaHistorial> TareaHistoriales { get; set; }
        public DbSet<PlantillaProyecto> PlantillasProyectos { get; set; }
        public DbSet<Entrega> Entregas { get; set; }
        public DbSet<TareaEmpleadosAsignados> TareaEmpleadosAsignados { get; set; }
        public DbSet<Herramienta> Herramientas { get; set; }
        public DbSet<HerramientaMovimiento> HerramientaMovimientos { get; set; }
        public DbSet<PlantillaEtapas> PlantillaEtapas { get; set; }

        // Modulo Administracion
        public DbSet<RegistroAuditoria> RegistrosAuditoria { get; set; }
        /// <summary>
        /// MercadoLibreAccount and MercadoLibreImportedOrder are resolved through the
        /// Brimezo.Server.Models.MercadoLibre import. It is the one model namespace in the usings
        /// outside Brimezo.Shared.Models.
        /// </summary>
        public DbSet<MercadoLibreAccount> MercadoLibreAccounts { get; set; }
        /// <summary>
        /// Like every other set, this one is enlisted in the same unit of work. Rows added here and
        /// in Ordenes before one SaveChanges call are saved in one database transaction by default.
        /// </summary>
        public DbSet<MercadoLibreImportedOrder> MercadoLibreImportedOrders { get; set; }
    }


}
