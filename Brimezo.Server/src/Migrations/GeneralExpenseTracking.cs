/*
 * Extends the SQL Server schema behind ApplicationDbContext in one forward step for expense
 * tracking. Up adds columns to ServiciosRecurrentes, ServicioPagos and MovimientoPoliza, creates
 * seven tables, then their indexes, and last the foreign keys on the three extended tables.
 * GastosFacturas is the hub: it shares its key with FacturasProveedor, and GastosDistribuciones,
 * GastosEventosContables, GastosPagos and GastosDocumentos all point back to it. Statements run in
 * the order written, so each referenced table is created before anything that points to it. Every
 * relationship uses ReferentialAction.NoAction, so a referenced row cannot be deleted while
 * another row still points to it.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260907195251_GeneralExpenseTracking")]
    public partial class GeneralExpenseTracking : Migration
    {
                /// <summary>
                /// EF Core runs Up once, when this migration is applied, after every migration
                /// whose identifier sorts earlier; it then records the identifier from the
                /// Migration attribute in the migrations history table. The order inside is
                /// columns, tables, indexes, foreign keys, and that order carries the dependencies.
                /// </summary>
                protected override void Up(MigrationBuilder migrationBuilder)
                {
                    // Every new ServiciosRecurrentes column except Frecuencia is nullable, so
                    // existing rows get NULL and need no backfill. The constraint to Almacenes is
                    // attached only near the end of Up, after the column and its index exist.
                    migrationBuilder.AddColumn<Guid>(
                        name: "AlmacenId",
                        table: "ServiciosRecurrentes",
                        type: "uniqueidentifier",
                        nullable: true);

                    // Holds a CentrosCostos key once the foreign key added at the end of Up is in
                    // place; NULL means no cost centre is linked.
                    migrationBuilder.AddColumn<Guid>(
                        name: "CentroCostosId",
                        table: "ServiciosRecurrentes",
                        type: "uniqueidentifier",
                        nullable: true);

                    // Points into CuentasContables, whose key column is named CuentasContablesId
                    // rather than matching this column's name; the later AddForeignKey spells out
                    // both names.
                    migrationBuilder.AddColumn<Guid>(
                        name: "CuentaGastoId",
                        table: "ServiciosRecurrentes",
                        type: "uniqueidentifier",
                        nullable: true);

                    // SQL Server cannot add a NOT NULL column to a table that already has rows
                    // unless a default is given. defaultValue 0 fills every existing row with 0,
                    // so code reading Frecuencia must handle 0 for services that predate this
                    // change.
                    migrationBuilder.AddColumn<int>(
                        name: "Frecuencia",
                        table: "ServiciosRecurrentes",
                        type: "int",
                        nullable: false,
                        defaultValue: 0);

                    // A plain nullable int with no check constraint, so the database accepts any
                    // integer here, including 0 or negative values.
                    migrationBuilder.AddColumn<int>(
                        name: "MesCobro",
                        table: "ServiciosRecurrentes",
                        type: "int",
                        nullable: true);

                    // nvarchar(3) holds exactly three characters, enough for an ISO 4217 code such
                    // as USD. With SQL Server's default settings, a longer value fails the insert
                    // with a truncation error rather than being cut short.
                    migrationBuilder.AddColumn<string>(
                        name: "Moneda",
                        table: "ServiciosRecurrentes",
                        type: "nvarchar(3)",
                        maxLength: 3,
                        nullable: true);

                    // Despite the Proveedor prefix, the foreign key added at the end of Up makes
                    // this reference Clientes.ClienteId, so the value must be an existing Clientes
                    // key.
                    migrationBuilder.AddColumn<Guid>(
                        name: "ProveedorClienteId",
                        table: "ServiciosRecurrentes",
                        type: "uniqueidentifier",
                        nullable: true);

                    // Optional link to Sucursales, enforced by a foreign key added at the end of
                    // Up.
                    migrationBuilder.AddColumn<Guid>(
                        name: "SucursalId",
                        table: "ServiciosRecurrentes",
                        type: "uniqueidentifier",
                        nullable: true);

                    // datetime2 stores up to 100-nanosecond precision and no time zone. Nothing in
                    // the schema relates VigenciaDesde to VigenciaHasta, so the database does not
                    // check their order.
                    migrationBuilder.AddColumn<DateTime>(
                        name: "VigenciaDesde",
                        table: "ServiciosRecurrentes",
                        type: "datetime2",
                        nullable: true);

                    // Nullable like VigenciaDesde; rows that existed before this migration have
                    // NULL in both columns.
                    migrationBuilder.AddColumn<DateTime>(
                        name: "VigenciaHasta",
                        table: "ServiciosRecurrentes",
                        type: "datetime2",
                        nullable: true);

                    // Same nvarchar(3) width as the other Moneda columns in this migration, so a
                    // value copied between ServicioPagos, ServiciosRecurrentes and GastosFacturas
                    // always fits.
                    migrationBuilder.AddColumn<string>(
                        name: "Moneda",
                        table: "ServicioPagos",
                        type: "nvarchar(3)",
                        maxLength: 3,
                        nullable: true);

                    // Four nullable columns let each MovimientoPoliza line carry its own
                    // warehouse, cost centre, branch and source invoice; existing lines keep NULL
                    // in all four.
                    migrationBuilder.AddColumn<Guid>(
                        name: "AlmacenId",
                        table: "MovimientoPoliza",
                        type: "uniqueidentifier",
                        nullable: true);

                    // Referenced to CentrosCostos by a foreign key added at the end of Up.
                    migrationBuilder.AddColumn<Guid>(
                        name: "CentroCostosId",
                        table: "MovimientoPoliza",
                        type: "uniqueidentifier",
                        nullable: true);

                    // References GastosFacturas.FacturaProveedorId, not a column named
                    // GastoFacturaId. That foreign key can only be added once GastosFacturas
                    // exists, which is why it comes after the CreateTable calls.
                    migrationBuilder.AddColumn<Guid>(
                        name: "GastoFacturaId",
                        table: "MovimientoPoliza",
                        type: "uniqueidentifier",
                        nullable: true);

                    // Referenced to Sucursales by a foreign key added at the end of Up; the index
                    // created for it serves filters by branch.
                    migrationBuilder.AddColumn<Guid>(
                        name: "SucursalId",
                        table: "MovimientoPoliza",
                        type: "uniqueidentifier",
                        nullable: true);

                    // Per-tenant account settings. All four account columns are nullable, so a
                    // tenant row can be saved with some accounts still unset.
                    migrationBuilder.CreateTable(
                        name: "ConfiguracionesGastos",
                        columns: table => new
                        {
                            InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            CuentaProveedoresId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            CuentaAnticipadosId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            CuentaPerdidaCambiariaId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            CuentaGananciaCambiariaId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                        },
                        constraints: table =>
                        {
                            // The key is InquilinoId alone, so each tenant has at most one
                            // settings row; inserting a second row for the same tenant fails.
                            // InquilinoId has no foreign key here.
                            table.PrimaryKey("PK_ConfiguracionesGastos", x => x.InquilinoId);
                            // Under NoAction, deleting a CuentasContables row fails while any
                            // settings row names it in this column. Nothing stops the same account
                            // from appearing in more than one of the four columns.
                            table.ForeignKey(
                                name: "FK_ConfiguracionesGastos_CuentasContables_CuentaAnticipadosId",
                                column: x => x.CuentaAnticipadosId,
                                principalTable: "CuentasContables",
                                principalColumn: "CuentasContablesId",
                                onDelete: ReferentialAction.NoAction);
                            // Same rule as the other account columns: a CuentasContables row named
                            // here cannot be deleted until the settings row stops pointing to it.
                            table.ForeignKey(
                                name: "FK_ConfiguracionesGastos_CuentasContables_CuentaGananciaCambiariaId",
                                column: x => x.CuentaGananciaCambiariaId,
                                principalTable: "CuentasContables",
                                principalColumn: "CuentasContablesId",
                                onDelete: ReferentialAction.NoAction);
                            // Kept as a separate column from CuentaGananciaCambiariaId, each with
                            // its own foreign key and index.
                            table.ForeignKey(
                                name: "FK_ConfiguracionesGastos_CuentasContables_CuentaPerdidaCambiariaId",
                                column: x => x.CuentaPerdidaCambiariaId,
                                principalTable: "CuentasContables",
                                principalColumn: "CuentasContablesId",
                                onDelete: ReferentialAction.NoAction);
                            // Fourth constraint on the same principal table, CuentasContables,
                            // with the same NoAction rule.
                            table.ForeignKey(
                                name: "FK_ConfiguracionesGastos_CuentasContables_CuentaProveedoresId",
                                column: x => x.CuentaProveedoresId,
                                principalTable: "CuentasContables",
                                principalColumn: "CuentasContablesId",
                                onDelete: ReferentialAction.NoAction);
                        });

                    // TipoCambioMxn is decimal(18,6): up to 12 digits before the point and 6
                    // after, so 17.254312 is stored exactly. The Moneda and exchange-rate columns
                    // are nullable. PeriodoDesde, PeriodoHasta, Tipo, the two flags and CreadaUtc
                    // are NOT NULL with no database default, so every insert must supply them.
                    migrationBuilder.CreateTable(
                        name: "GastosFacturas",
                        columns: table => new
                        {
                            FacturaProveedorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            Tipo = table.Column<int>(type: "int", nullable: false),
                            ServicioRecurrenteId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            Moneda = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                            TipoCambioMxn = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                            FuenteTipoCambio = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                            FechaTipoCambio = table.Column<DateTime>(type: "datetime2", nullable: true),
                            PeriodoDesde = table.Column<DateTime>(type: "datetime2", nullable: false),
                            PeriodoHasta = table.Column<DateTime>(type: "datetime2", nullable: false),
                            DistribuirPorPeriodo = table.Column<bool>(type: "bit", nullable: false),
                            Anulada = table.Column<bool>(type: "bit", nullable: false),
                            MotivoAnulacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                            Notas = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                            Contrato = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                            ClaveDocumento = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                            CreadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                        },
                        constraints: table =>
                        {
                            // The primary key is also the foreign key to FacturasProveedor, making
                            // a one-to-one extension: each FacturasProveedor row has at most one
                            // GastosFacturas row, and both share one Guid.
                            table.PrimaryKey("PK_GastosFacturas", x => x.FacturaProveedorId);
                            // An insert here requires the FacturasProveedor row to exist first.
                            // With NoAction, that FacturasProveedor row cannot be deleted while
                            // its GastosFacturas row remains.
                            table.ForeignKey(
                                name: "FK_GastosFacturas_FacturasProveedor_FacturaProveedorId",
                                column: x => x.FacturaProveedorId,
                                principalTable: "FacturasProveedor",
                                principalColumn: "FacturaProveedorId",
                                onDelete: ReferentialAction.NoAction);
                            // Optional link to a recurring service. The index on this column is
                            // not unique, so one ServiciosRecurrentes row can be referenced by
                            // many invoices.
                            table.ForeignKey(
                                name: "FK_GastosFacturas_ServiciosRecurrentes_ServicioRecurrenteId",
                                column: x => x.ServicioRecurrenteId,
                                principalTable: "ServiciosRecurrentes",
                                principalColumn: "ServicioRecurrenteId",
                                onDelete: ReferentialAction.NoAction);
                        });

                    // One assignment per RecibosNominaTimbrados row. Branch, cost centre, account
                    // and PolizaExistenteId are all nullable, so an assignment may set only some
                    // of them. ActualizadaUtc is required on every insert.
                    migrationBuilder.CreateTable(
                        name: "GastosNominaAsignaciones",
                        columns: table => new
                        {
                            ReciboNominaTimbradoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            SucursalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            CentroCostosId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            CuentaContableId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            PolizaExistenteId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            Nota = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                            ActualizadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                        },
                        constraints: table =>
                        {
                            // Keying on ReciboNominaTimbradoId means a second assignment for the
                            // same receipt fails to insert, so changing an assignment has to
                            // update the existing row.
                            table.PrimaryKey("PK_GastosNominaAsignaciones", x => x.ReciboNominaTimbradoId);
                            // Optional cost centre. A CentrosCostos row referenced here cannot be
                            // deleted under NoAction.
                            table.ForeignKey(
                                name: "FK_GastosNominaAsignaciones_CentrosCostos_CentroCostosId",
                                column: x => x.CentroCostosId,
                                principalTable: "CentrosCostos",
                                principalColumn: "CentroCostosId",
                                onDelete: ReferentialAction.NoAction);
                            // Account references resolve against
                            // CuentasContables.CuentasContablesId, the same principal column used
                            // throughout this migration.
                            table.ForeignKey(
                                name: "FK_GastosNominaAsignaciones_CuentasContables_CuentaContableId",
                                column: x => x.CuentaContableId,
                                principalTable: "CuentasContables",
                                principalColumn: "CuentasContablesId",
                                onDelete: ReferentialAction.NoAction);
                            // Points at the table named PolizaContable (singular), key
                            // PolizaContableId. A póliza referenced here cannot be deleted while
                            // the assignment remains.
                            table.ForeignKey(
                                name: "FK_GastosNominaAsignaciones_PolizaContable_PolizaExistenteId",
                                column: x => x.PolizaExistenteId,
                                principalTable: "PolizaContable",
                                principalColumn: "PolizaContableId",
                                onDelete: ReferentialAction.NoAction);
                            // Foreign key on the primary key itself: an assignment can only exist
                            // for a receipt already present in RecibosNominaTimbrados.
                            table.ForeignKey(
                                name: "FK_GastosNominaAsignaciones_RecibosNominaTimbrados_ReciboNominaTimbradoId",
                                column: x => x.ReciboNominaTimbradoId,
                                principalTable: "RecibosNominaTimbrados",
                                principalColumn: "ReciboNominaTimbradoId",
                                onDelete: ReferentialAction.NoAction);
                            // Optional branch, enforced against Sucursales.
                            table.ForeignKey(
                                name: "FK_GastosNominaAsignaciones_Sucursales_SucursalId",
                                column: x => x.SucursalId,
                                principalTable: "Sucursales",
                                principalColumn: "SucursalId",
                                onDelete: ReferentialAction.NoAction);
                        });

                    // Cost lines for an invoice, many per GastosFacturas row. Importe is
                    // decimal(18,2), so values run up to 9999999999999999.99 with two decimal
                    // places. No constraint ties the lines' Importe total to anything on the
                    // invoice.
                    migrationBuilder.CreateTable(
                        name: "GastosDistribuciones",
                        columns: table => new
                        {
                            GastoDistribucionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            FacturaProveedorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            Concepto = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                            Importe = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                            CuentaContableId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            SucursalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            CentroCostosId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            AlmacenId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                        },
                        constraints: table =>
                        {
                            // GastoDistribucionId has no database default, so every insert must
                            // supply its Guid.
                            table.PrimaryKey("PK_GastosDistribuciones", x => x.GastoDistribucionId);
                            // Optional warehouse per line; under NoAction, an Almacenes row
                            // referenced by any line cannot be deleted.
                            table.ForeignKey(
                                name: "FK_GastosDistribuciones_Almacenes_AlmacenId",
                                column: x => x.AlmacenId,
                                principalTable: "Almacenes",
                                principalColumn: "AlmacenId",
                                onDelete: ReferentialAction.NoAction);
                            // Optional cost centre per line, separate from any cost centre on the
                            // related MovimientoPoliza rows.
                            table.ForeignKey(
                                name: "FK_GastosDistribuciones_CentrosCostos_CentroCostosId",
                                column: x => x.CentroCostosId,
                                principalTable: "CentrosCostos",
                                principalColumn: "CentroCostosId",
                                onDelete: ReferentialAction.NoAction);
                            // Optional account per line; if it is NULL, the database does not
                            // supply one.
                            table.ForeignKey(
                                name: "FK_GastosDistribuciones_CuentasContables_CuentaContableId",
                                column: x => x.CuentaContableId,
                                principalTable: "CuentasContables",
                                principalColumn: "CuentasContablesId",
                                onDelete: ReferentialAction.NoAction);
                            // The parent is GastosFacturas, not FacturasProveedor, so a line can
                            // be inserted only after the GastosFacturas row exists. That is also
                            // why this table is created after GastosFacturas.
                            table.ForeignKey(
                                name: "FK_GastosDistribuciones_GastosFacturas_FacturaProveedorId",
                                column: x => x.FacturaProveedorId,
                                principalTable: "GastosFacturas",
                                principalColumn: "FacturaProveedorId",
                                onDelete: ReferentialAction.NoAction);
                            // Optional branch per line.
                            table.ForeignKey(
                                name: "FK_GastosDistribuciones_Sucursales_SucursalId",
                                column: x => x.SucursalId,
                                principalTable: "Sucursales",
                                principalColumn: "SucursalId",
                                onDelete: ReferentialAction.NoAction);
                        });

                    // Each row ties an invoice to exactly one PolizaContable; PolizaContableId is
                    // NOT NULL, while Clave is optional.
                    migrationBuilder.CreateTable(
                        name: "GastosEventosContables",
                        columns: table => new
                        {
                            GastoEventoContableId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            FacturaProveedorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            Clave = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                            PolizaContableId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                        },
                        constraints: table =>
                        {
                            // Rows have their own Guid key, so one invoice can have many events.
                            table.PrimaryKey("PK_GastosEventosContables", x => x.GastoEventoContableId);
                            // An event requires an existing GastosFacturas row; the invoice cannot
                            // be deleted while events remain.
                            table.ForeignKey(
                                name: "FK_GastosEventosContables_GastosFacturas_FacturaProveedorId",
                                column: x => x.FacturaProveedorId,
                                principalTable: "GastosFacturas",
                                principalColumn: "FacturaProveedorId",
                                onDelete: ReferentialAction.NoAction);
                            // Because PolizaContableId is required and NoAction applies, a póliza
                            // named by any event cannot be deleted until that event is removed.
                            table.ForeignKey(
                                name: "FK_GastosEventosContables_PolizaContable_PolizaContableId",
                                column: x => x.PolizaContableId,
                                principalTable: "PolizaContable",
                                principalColumn: "PolizaContableId",
                                onDelete: ReferentialAction.NoAction);
                        });

                    // Extends PagosProveedor with expense data: each payment has its own
                    // TipoCambioMxn, using the same decimal(18,6) as the invoice, plus a required
                    // Secuencia and an Anulado flag.
                    migrationBuilder.CreateTable(
                        name: "GastosPagos",
                        columns: table => new
                        {
                            PagoProveedorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            FacturaProveedorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            TipoCambioMxn = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                            FuenteTipoCambio = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                            CuentaSalidaId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            Medio = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: true),
                            Secuencia = table.Column<int>(type: "int", nullable: false),
                            Anulado = table.Column<bool>(type: "bit", nullable: false),
                            MotivoAnulacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
                        },
                        constraints: table =>
                        {
                            // Like GastosFacturas, the primary key doubles as the foreign key,
                            // making a one-to-one extension of PagosProveedor.
                            table.PrimaryKey("PK_GastosPagos", x => x.PagoProveedorId);
                            // Optional outgoing account, checked against CuentasContables.
                            table.ForeignKey(
                                name: "FK_GastosPagos_CuentasContables_CuentaSalidaId",
                                column: x => x.CuentaSalidaId,
                                principalTable: "CuentasContables",
                                principalColumn: "CuentasContablesId",
                                onDelete: ReferentialAction.NoAction);
                            // Every payment row names a GastosFacturas row, so the payment's
                            // invoice must already have its expense extension.
                            table.ForeignKey(
                                name: "FK_GastosPagos_GastosFacturas_FacturaProveedorId",
                                column: x => x.FacturaProveedorId,
                                principalTable: "GastosFacturas",
                                principalColumn: "FacturaProveedorId",
                                onDelete: ReferentialAction.NoAction);
                            // The payment must already exist in PagosProveedor before its
                            // GastosPagos row is inserted, and it cannot be deleted while that row
                            // remains.
                            table.ForeignKey(
                                name: "FK_GastosPagos_PagosProveedor_PagoProveedorId",
                                column: x => x.PagoProveedorId,
                                principalTable: "PagosProveedor",
                                principalColumn: "PagoProveedorId",
                                onDelete: ReferentialAction.NoAction);
                        });

                    // Created last because it references both GastosFacturas and GastosPagos.
                    // Contenido is varbinary(max), which keeps the file bytes in the database, up
                    // to 2 GB per value. Sha256 is 64 characters, the length of a 32-byte SHA-256
                    // digest written in hex.
                    migrationBuilder.CreateTable(
                        name: "GastosDocumentos",
                        columns: table => new
                        {
                            GastoDocumentoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            FacturaProveedorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                            PagoProveedorId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                            Nombre = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                            ContentType = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: true),
                            Sha256 = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                            Contenido = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                            CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                        },
                        constraints: table =>
                        {
                            // No database default for GastoDocumentoId; the inserting code
                            // supplies the Guid.
                            table.PrimaryKey("PK_GastosDocumentos", x => x.GastoDocumentoId);
                            // Every document belongs to an invoice; FacturaProveedorId is NOT
                            // NULL.
                            table.ForeignKey(
                                name: "FK_GastosDocumentos_GastosFacturas_FacturaProveedorId",
                                column: x => x.FacturaProveedorId,
                                principalTable: "GastosFacturas",
                                principalColumn: "FacturaProveedorId",
                                onDelete: ReferentialAction.NoAction);
                            // The optional payment link targets GastosPagos rather than
                            // PagosProveedor, so a document can name only a payment that has a
                            // GastosPagos row.
                            table.ForeignKey(
                                name: "FK_GastosDocumentos_GastosPagos_PagoProveedorId",
                                column: x => x.PagoProveedorId,
                                principalTable: "GastosPagos",
                                principalColumn: "PagoProveedorId",
                                onDelete: ReferentialAction.NoAction);
                        });

                    // SQL Server does not index foreign key columns by itself. These single-column
                    // indexes support joins and the check for referencing rows that runs when a
                    // principal row is deleted under NoAction.
                    migrationBuilder.CreateIndex(
                        name: "IX_ServiciosRecurrentes_AlmacenId",
                        table: "ServiciosRecurrentes",
                        column: "AlmacenId");

                    migrationBuilder.CreateIndex(
                        name: "IX_ServiciosRecurrentes_CentroCostosId",
                        table: "ServiciosRecurrentes",
                        column: "CentroCostosId");

                    migrationBuilder.CreateIndex(
                        name: "IX_ServiciosRecurrentes_CuentaGastoId",
                        table: "ServiciosRecurrentes",
                        column: "CuentaGastoId");

                    migrationBuilder.CreateIndex(
                        name: "IX_ServiciosRecurrentes_ProveedorClienteId",
                        table: "ServiciosRecurrentes",
                        column: "ProveedorClienteId");

                    migrationBuilder.CreateIndex(
                        name: "IX_ServiciosRecurrentes_SucursalId",
                        table: "ServiciosRecurrentes",
                        column: "SucursalId");

                    // The same per-foreign-key indexing is applied to the four new
                    // MovimientoPoliza columns.
                    migrationBuilder.CreateIndex(
                        name: "IX_MovimientoPoliza_AlmacenId",
                        table: "MovimientoPoliza",
                        column: "AlmacenId");

                    migrationBuilder.CreateIndex(
                        name: "IX_MovimientoPoliza_CentroCostosId",
                        table: "MovimientoPoliza",
                        column: "CentroCostosId");

                    // Lets the journal lines for a given invoice be found without scanning all of
                    // MovimientoPoliza.
                    migrationBuilder.CreateIndex(
                        name: "IX_MovimientoPoliza_GastoFacturaId",
                        table: "MovimientoPoliza",
                        column: "GastoFacturaId");

                    migrationBuilder.CreateIndex(
                        name: "IX_MovimientoPoliza_SucursalId",
                        table: "MovimientoPoliza",
                        column: "SucursalId");

                    // One index per settings account column, so deleting a CuentasContables row
                    // can check for references quickly.
                    migrationBuilder.CreateIndex(
                        name: "IX_ConfiguracionesGastos_CuentaAnticipadosId",
                        table: "ConfiguracionesGastos",
                        column: "CuentaAnticipadosId");

                    migrationBuilder.CreateIndex(
                        name: "IX_ConfiguracionesGastos_CuentaGananciaCambiariaId",
                        table: "ConfiguracionesGastos",
                        column: "CuentaGananciaCambiariaId");

                    migrationBuilder.CreateIndex(
                        name: "IX_ConfiguracionesGastos_CuentaPerdidaCambiariaId",
                        table: "ConfiguracionesGastos",
                        column: "CuentaPerdidaCambiariaId");

                    migrationBuilder.CreateIndex(
                        name: "IX_ConfiguracionesGastos_CuentaProveedoresId",
                        table: "ConfiguracionesGastos",
                        column: "CuentaProveedoresId");

                    // Indexes on each GastosDistribuciones foreign key column, following the same
                    // pattern.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosDistribuciones_AlmacenId",
                        table: "GastosDistribuciones",
                        column: "AlmacenId");

                    migrationBuilder.CreateIndex(
                        name: "IX_GastosDistribuciones_CentroCostosId",
                        table: "GastosDistribuciones",
                        column: "CentroCostosId");

                    migrationBuilder.CreateIndex(
                        name: "IX_GastosDistribuciones_CuentaContableId",
                        table: "GastosDistribuciones",
                        column: "CuentaContableId");

                    // Supports reading all distribution lines of one invoice.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosDistribuciones_FacturaProveedorId",
                        table: "GastosDistribuciones",
                        column: "FacturaProveedorId");

                    migrationBuilder.CreateIndex(
                        name: "IX_GastosDistribuciones_SucursalId",
                        table: "GastosDistribuciones",
                        column: "SucursalId");

                    // Supports listing the documents of one invoice.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosDocumentos_FacturaProveedorId",
                        table: "GastosDocumentos",
                        column: "FacturaProveedorId");

                    // Unique and unfiltered, and SQL Server treats NULLs as equal in unique
                    // indexes. With the same tenant, invoice and hash, a second row with
                    // PagoProveedorId NULL fails, but the same hash under two different payments
                    // is accepted.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosDocumentos_InquilinoId_FacturaProveedorId_Sha256_PagoProveedorId",
                        table: "GastosDocumentos",
                        columns: new[] { "InquilinoId", "FacturaProveedorId", "Sha256", "PagoProveedorId" },
                        unique: true);

                    // Supports finding the documents attached to one payment.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosDocumentos_PagoProveedorId",
                        table: "GastosDocumentos",
                        column: "PagoProveedorId");

                    // Supports listing the events of one invoice.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosEventosContables_FacturaProveedorId",
                        table: "GastosEventosContables",
                        column: "FacturaProveedorId");

                    // Because of the filter, uniqueness applies only when Clave is set. An invoice
                    // may have any number of events with a NULL Clave, but only one with a given
                    // Clave, such as two rows both keyed "A".
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosEventosContables_InquilinoId_FacturaProveedorId_Clave",
                        table: "GastosEventosContables",
                        columns: new[] { "InquilinoId", "FacturaProveedorId", "Clave" },
                        unique: true,
                        filter: "[Clave] IS NOT NULL");

                    // Lets deletes in PolizaContable check for referencing events without a scan.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosEventosContables_PolizaContableId",
                        table: "GastosEventosContables",
                        column: "PolizaContableId");

                    // The filter leaves annulled rows out, so a ClaveDocumento used by an annulled
                    // invoice can be used again by a new one in the same tenant, while two live
                    // invoices cannot share it.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosFacturas_InquilinoId_ClaveDocumento",
                        table: "GastosFacturas",
                        columns: new[] { "InquilinoId", "ClaveDocumento" },
                        unique: true,
                        filter: "[Anulada] = 0");

                    // Column order puts the tenant first, so queries that fix InquilinoId and
                    // filter on a PeriodoDesde range can seek on this index.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosFacturas_InquilinoId_PeriodoDesde_PeriodoHasta",
                        table: "GastosFacturas",
                        columns: new[] { "InquilinoId", "PeriodoDesde", "PeriodoHasta" });

                    // Not unique, so many invoices can reference the same recurring service.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosFacturas_ServicioRecurrenteId",
                        table: "GastosFacturas",
                        column: "ServicioRecurrenteId");

                    // Indexes on each nullable assignment reference, following the foreign key
                    // pattern.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosNominaAsignaciones_CentroCostosId",
                        table: "GastosNominaAsignaciones",
                        column: "CentroCostosId");

                    migrationBuilder.CreateIndex(
                        name: "IX_GastosNominaAsignaciones_CuentaContableId",
                        table: "GastosNominaAsignaciones",
                        column: "CuentaContableId");

                    // InquilinoId has no foreign key; this index only serves per-tenant reads of
                    // assignments.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosNominaAsignaciones_InquilinoId",
                        table: "GastosNominaAsignaciones",
                        column: "InquilinoId");

                    // Lets deletes in PolizaContable check for assignments that reference the
                    // póliza.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosNominaAsignaciones_PolizaExistenteId",
                        table: "GastosNominaAsignaciones",
                        column: "PolizaExistenteId");

                    migrationBuilder.CreateIndex(
                        name: "IX_GastosNominaAsignaciones_SucursalId",
                        table: "GastosNominaAsignaciones",
                        column: "SucursalId");

                    // Index for the optional outgoing account on payments.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosPagos_CuentaSalidaId",
                        table: "GastosPagos",
                        column: "CuentaSalidaId");

                    // Single-column index on the invoice a payment belongs to.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosPagos_FacturaProveedorId",
                        table: "GastosPagos",
                        column: "FacturaProveedorId");

                    // Tenant-then-invoice order matches lookups of a tenant's payments for one
                    // invoice.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosPagos_InquilinoId_FacturaProveedorId",
                        table: "GastosPagos",
                        columns: new[] { "InquilinoId", "FacturaProveedorId" });

                    // Unique and unfiltered: within one tenant and invoice, each Secuencia value
                    // can appear once. An annulled payment keeps its number, so after payments 1,
                    // 2 and 3, inserting another 2 fails even if payment 2 is annulled.
                    migrationBuilder.CreateIndex(
                        name: "IX_GastosPagos_InquilinoId_FacturaProveedorId_Secuencia",
                        table: "GastosPagos",
                        columns: new[] { "InquilinoId", "FacturaProveedorId", "Secuencia" },
                        unique: true);

                    // Foreign keys on the extended tables come last, after GastosFacturas exists.
                    // SQL Server checks existing rows when a constraint is added, and that check
                    // passes because every newly added column is still NULL.
                    migrationBuilder.AddForeignKey(
                        name: "FK_MovimientoPoliza_Almacenes_AlmacenId",
                        table: "MovimientoPoliza",
                        column: "AlmacenId",
                        principalTable: "Almacenes",
                        principalColumn: "AlmacenId",
                        onDelete: ReferentialAction.NoAction);

                    // Ties MovimientoPoliza.CentroCostosId to CentrosCostos under NoAction.
                    migrationBuilder.AddForeignKey(
                        name: "FK_MovimientoPoliza_CentrosCostos_CentroCostosId",
                        table: "MovimientoPoliza",
                        column: "CentroCostosId",
                        principalTable: "CentrosCostos",
                        principalColumn: "CentroCostosId",
                        onDelete: ReferentialAction.NoAction);

                    // Lets a journal line point back to its expense invoice; the invoice cannot be
                    // deleted while such lines exist.
                    migrationBuilder.AddForeignKey(
                        name: "FK_MovimientoPoliza_GastosFacturas_GastoFacturaId",
                        table: "MovimientoPoliza",
                        column: "GastoFacturaId",
                        principalTable: "GastosFacturas",
                        principalColumn: "FacturaProveedorId",
                        onDelete: ReferentialAction.NoAction);

                    // Ties MovimientoPoliza.SucursalId to Sucursales.
                    migrationBuilder.AddForeignKey(
                        name: "FK_MovimientoPoliza_Sucursales_SucursalId",
                        table: "MovimientoPoliza",
                        column: "SucursalId",
                        principalTable: "Sucursales",
                        principalColumn: "SucursalId",
                        onDelete: ReferentialAction.NoAction);

                    // The same pattern for the new ServiciosRecurrentes references: each
                    // constraint is added only after its column and index.
                    migrationBuilder.AddForeignKey(
                        name: "FK_ServiciosRecurrentes_Almacenes_AlmacenId",
                        table: "ServiciosRecurrentes",
                        column: "AlmacenId",
                        principalTable: "Almacenes",
                        principalColumn: "AlmacenId",
                        onDelete: ReferentialAction.NoAction);

                    // Ties ServiciosRecurrentes.CentroCostosId to CentrosCostos.
                    migrationBuilder.AddForeignKey(
                        name: "FK_ServiciosRecurrentes_CentrosCostos_CentroCostosId",
                        table: "ServiciosRecurrentes",
                        column: "CentroCostosId",
                        principalTable: "CentrosCostos",
                        principalColumn: "CentroCostosId",
                        onDelete: ReferentialAction.NoAction);

                    // The principal is Clientes.ClienteId, so a supplier stored here must exist as
                    // a Clientes row.
                    migrationBuilder.AddForeignKey(
                        name: "FK_ServiciosRecurrentes_Clientes_ProveedorClienteId",
                        table: "ServiciosRecurrentes",
                        column: "ProveedorClienteId",
                        principalTable: "Clientes",
                        principalColumn: "ClienteId",
                        onDelete: ReferentialAction.NoAction);

                    // CuentaGastoId resolves against CuentasContables.CuentasContablesId.
                    migrationBuilder.AddForeignKey(
                        name: "FK_ServiciosRecurrentes_CuentasContables_CuentaGastoId",
                        table: "ServiciosRecurrentes",
                        column: "CuentaGastoId",
                        principalTable: "CuentasContables",
                        principalColumn: "CuentasContablesId",
                        onDelete: ReferentialAction.NoAction);

                    // Last statement of Up; once it runs, every column added to
                    // ServiciosRecurrentes that holds a Guid is constrained.
                    migrationBuilder.AddForeignKey(
                        name: "FK_ServiciosRecurrentes_Sucursales_SucursalId",
                        table: "ServiciosRecurrentes",
                        column: "SucursalId",
                        principalTable: "Sucursales",
                        principalColumn: "SucursalId",
                        onDelete: ReferentialAction.NoAction);
                }
    }
}
