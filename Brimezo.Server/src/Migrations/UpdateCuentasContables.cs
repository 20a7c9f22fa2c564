/*
 * Replaces the ledger entries table and the chart-of-accounts table with rebuilt copies that use
 * new column names, after dropping a linking table outright. Up passes one raw T-SQL script to the
 * migration builder. For each table in turn, the script creates a _New table, copies every row
 * into it, renames the live table to _Backup, and then renames the _New table and its primary key
 * into place, all inside one explicit transaction per table. The ledger is rebuilt before the
 * chart of accounts, and the two sections share nothing but the session options set at the top.
 * Down has no automatic reverse and always throws.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations;

[DbContext(typeof(ApplicationDbContext))]
[Migration("20211027173533_UpdateCuentasContables")]
public partial class UpdateCuentasContables : Migration
{
    /// <summary>
    /// All schema work goes through the single raw script below, so none of it is expressed as
    /// typed migration operations such as CreateTable or RenameColumn. The script runs exactly as
    /// written against SQL Server and depends on T-SQL features like sp_rename, OBJECT_ID and DROP
    /// TABLE IF EXISTS. The order inside the script matters: each table's copy must finish before
    /// its renames, because the INSERT reads the old table under its live name and sp_rename then
    /// moves that name away.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Raw string literal: each line loses the leading whitespace up to the closing delimiter's
        // column, so the GO line stands on its own. EF Core's SQL Server provider splits Sql text
        // at GO lines into separate batches, so the SET options run first. In each INSERT ...
        // SELECT, columns are matched by position, not by alias; the AS names are only labels. The
        // SELECT order must therefore match the INSERT list. For example, the sixth source column
        // Asiento fills the sixth target NroAsiento, and the seventeenth, DebeSolesImporte, fills
        // Debe.
        const string sql = """
            SET QUOTED_IDENTIFIER ON;
            SET ARITHABORT ON;
            SET CONCAT_NULL_YIELDS_NULL ON;
            SET ANSI_DEFAULTS ON;
            SET ANSI_WARNINGS ON;
            SET ANSI_NULL_DFLT_ON ON;
            SET ANSI_PADDING ON;
            SET NUMERIC_ROUNDABORT OFF;
            GO

            ---------------------------
            -- Primero, se eliminan  --
            ---------------------------
            DROP TABLE IF EXISTS [dbo].[CuentasRelacioneDocumentos];



            ---------------------------
            -- Actualizacion de la   --
            -- tabla Libros Contable --
            ---------------------------
            DROP TABLE IF EXISTS [dbo].[LibrosContables_Backup];

            BEGIN TRANSACTION;

            -- Paso 1: crear nueva tabla con estructura final
            IF OBJECT_ID(N'[dbo].[LibrosContables_New]', N'U') IS NOT NULL
                DROP TABLE [dbo].[LibrosContables_New];

            CREATE TABLE [dbo].[LibrosContables_New](
                [IdLibroContable] [nvarchar](450) NOT NULL,
                [IdEmpresa] [nvarchar](450) NOT NULL,
                [IdSistemaOrigenContable] [nvarchar](50) NOT NULL,
                [Anyo] [int] NULL,
                [CodigoLibro] [nvarchar](50) NULL,
                [NroAsiento] [nvarchar](50) NULL,
                [NroDocumento] [nvarchar](50) NULL,
                [IdCuentaContable] [nvarchar](450) NULL,
                [CuentaContable] [nvarchar](100) NULL,
                [TipoAsiento] [float] NULL,
                [TipoRecord1] [int] NULL,
                [TipoRecord2] [int] NULL,
                [TipoRecord3] [int] NULL,
                [FechaContable] [datetime2](7) NULL,
                [Glosa] [nvarchar](256) NULL,
                [FechaVencimiento] [datetime2](7) NULL,
                [Debe] [float] NULL,
                [Haber] [float] NULL,
                [Saldo] [float] NULL,
                [ConciliacionTexto1] [nvarchar](20) NULL,
                [ConciliacionTexto2] [nvarchar](20) NULL,
                [CodigoTipoDoc] [nvarchar](20) NULL,
                [CodigoIdentificacion] [nvarchar](100) NULL,
                [IdTipoDocumentoBrimezo] [nvarchar](450) NULL,
                [NombreTipoDocumento] [nvarchar](450) NULL,
                [NroSerie] [nvarchar](20) NULL,
                [NroDoc] [nvarchar](16) NULL,
                [PagoCobroTexto1] [nvarchar](30) NULL,
                [PagoCobroTexto2] [nvarchar](30) NULL,
                [CodigoAuxiliar] [nvarchar](20) NULL,
                [PagoCobroDocIdentidad] [nvarchar](15) NULL,
                [Mes] [nvarchar](50) NULL,
                [GlosaCentroGestion] [nvarchar](100) NULL,
                [AbonosCargos] [float] NULL,
                [PagoPrevio] [float] NULL,
                [ConversionADolares] [float] NULL,
                [ConversionAEuros] [float] NULL,
                [SaldoUSD] [float] NULL,
                [SaldoEUR] [float] NULL,
                [IdLibroContableDocOrigen] [nvarchar](450) NULL,
                [FechaCreacion] [datetime] NULL,
                [FechaModificacion] [datetime] NULL,
                CONSTRAINT [PK_LibrosContables_New] PRIMARY KEY CLUSTERED
                (
                    [IdLibroContable] ASC
                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
            ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY];

            -- Paso 2: migrar datos desde la tabla actual, usando aliases existentes
            INSERT INTO [dbo].[LibrosContables_New](
                [IdLibroContable],
                [IdEmpresa],
                [IdSistemaOrigenContable],
                [Anyo],
                [CodigoLibro],
                [NroAsiento],
                [NroDocumento],
                [IdCuentaContable],
                [CuentaContable],
                [TipoAsiento],
                [TipoRecord1],
                [TipoRecord2],
                [TipoRecord3],
                [FechaContable],
                [Glosa],
                [FechaVencimiento],
                [Debe],
                [Haber],
                [Saldo],
                [ConciliacionTexto1],
                [ConciliacionTexto2],
                [CodigoTipoDoc],
                [CodigoIdentificacion],
                [IdTipoDocumentoBrimezo],
                [NombreTipoDocumento],
                [NroSerie],
                [NroDoc],
                [PagoCobroTexto1],
                [PagoCobroTexto2],
                [CodigoAuxiliar],
                [PagoCobroDocIdentidad],
                [Mes],
                [GlosaCentroGestion],
                [AbonosCargos],
                [PagoPrevio],
                [ConversionADolares],
                [ConversionAEuros],
                [SaldoUSD],
                [SaldoEUR],
                [IdLibroContableDocOrigen],
                [FechaCreacion],
                [FechaModificacion]
            )
            SELECT
                [IdLibroContable],
                [IdEmpresa],
                [IdSistemaOrigenContable],
                [Anyo],
                [CodigoLibro],
                [Asiento] AS [NroAsiento],
                [NroDocumento],
                [IdCuentaContable],
                [CuentaContable],
                [TipoAsiento],
                [TipoRecord1],
                [TipoRecord2],
                [TipoRecord3],
                [FechaContable],
                [Glosa],
                [FechaVencimiento],
                [DebeSolesImporte] AS [Debe],
                [HaberSolesImporte] AS [Haber],
                [Saldo],
                [TextoConciliacion1] AS [ConciliacionTexto1],
                [TextoConciliacion2] AS [ConciliacionTexto2],
                [CodigoTipoDocumento] AS [CodigoTipoDoc],
                [CodigoIdentificacion],
                [IdTipoDocumentoBrimezo],
                [NombreTipoDocumentoEmpresa] AS [NombreTipoDocumento],
                [Serie] AS [NroSerie],
                [Numero] AS [NroDoc],
                [TextoPagoCobranza1] AS [PagoCobroTexto1],
                [TextoPagoCobranza2] AS [PagoCobroTexto2],
                [Auxiliar] AS [CodigoAuxiliar],
                [DocIdentidadPagoCobranza] AS [PagoCobroDocIdentidad],
                [Mes],
                [TextoGlosaCtroGestion] AS [GlosaCentroGestion],
                [DebeDolaresAbonocargo] AS [AbonosCargos],
                [PagoPrevio],
                [DebeUsdConversion] AS [ConversionADolares],
                [DebeEurConversion] AS [ConversionAEuros],
                [DolaresImporteConversion] AS [SaldoUSD],
                [EurosImporteConversion] AS [SaldoEUR],
                [IdLibroContableDocOrigen],
                [FechaCreacion],
                [FechaModificacion]
            FROM [dbo].[LibrosContables];

            -- Paso 3: backup de tabla anterior
            EXEC sp_rename N'LibrosContables', N'LibrosContables_Backup';

            IF OBJECT_ID(N'[dbo].[PK_LibrosContables]', N'PK') IS NOT NULL
                EXEC sp_rename N'PK_LibrosContables', N'PK_LibrosContables_Backup';

            -- Paso 4: promover tabla nueva
            EXEC sp_rename N'LibrosContables_New', N'LibrosContables';

            EXEC sp_rename N'PK_LibrosContables_New', N'PK_LibrosContables';

            COMMIT TRANSACTION;


            ----------------------------------------------------
            -- Actualizacion de la tabla Plan de Cuenta Conta --
            ----------------------------------------------------
            DROP TABLE IF EXISTS [dbo].[PlanDeCuentasContable_Backup];

            BEGIN TRANSACTION;

            -- Paso 1: crear nueva tabla con estructura final en inglés
            IF OBJECT_ID(N'[dbo].[PlanDeCuentasContable_New]', N'U') IS NOT NULL
                DROP TABLE [dbo].[PlanDeCuentasContable_New];

            CREATE TABLE [dbo].[PlanDeCuentasContable_New](
            	[IdPlanCuenta] [nvarchar](450) NOT NULL,
            	[IdContable] [nvarchar](450) NULL,
            	[IdEmpresa] [nvarchar](450) NOT NULL,
            	[Anio] [int] NULL,
            	[NroLinea] [nvarchar](20) NULL,
            	[Cuenta] [nvarchar](20) NULL,
            	[DescripcionCuenta] [nvarchar](100) NULL,
            	[IdCuentaAgrupacion] [nvarchar](20) NULL,
            	[NombreCuentaAgrupacion] [nvarchar](100) NULL,
            	[IdAuxiliar] [nvarchar](450) NULL,
            	[Auxiliar] [nvarchar](100) NULL,
            	[TipoCuenta] [nvarchar](20) NULL,
            	[EsActGrupo] [bit] NULL,
            	[NivelCuenta] [nvarchar](20) NULL,
            	[IdPlantilla] [nvarchar](450) NULL,
            	[TituloCuenta] [nvarchar](100) NULL,
            	[NombrePlantilla] [nvarchar](100) NULL,
            	[Simbolo] [nvarchar](20) NULL,
            	[BalanceSituacionalFavorable] [nvarchar](20) NULL,
            	[PerdidaGanacia] [nvarchar](20) NULL,
            	[ControlMovimiento] [nvarchar](20) NULL,
            	[Titulo] [nvarchar](100) NULL,
            	[CuentaOrigen] [nvarchar](20) NULL,
            	[IdPlanCuentaDestino] [nvarchar](450) NULL,
            	[RubroCuenta] [nvarchar](50) NULL,
            	[CuentaDestino] [nvarchar](100) NULL,
            	[IdSistemaOrigenContable] [nvarchar](20) NULL,
            	[TipoCuentaContable] [int] NULL,
            	[EsTotalizador] [bit] NOT NULL,
            	[BalanceResultado] [int] NULL,
            	[AfectaFlujoCaja] [bit] NULL,
                CONSTRAINT [PK_PlanDeCuentasContable_New] PRIMARY KEY CLUSTERED
                (
                	[IdPlanCuenta] ASC
                )WITH (PAD_INDEX=OFF, STATISTICS_NORECOMPUTE=OFF, IGNORE_DUP_KEY=OFF, ALLOW_ROW_LOCKS=ON, ALLOW_PAGE_LOCKS=ON, OPTIMIZE_FOR_SEQUENTIAL_KEY=OFF) ON [PRIMARY]
            ) ON [PRIMARY];

            -- Paso 2: migrar datos desde la tabla actual, usando aliases existentes
            INSERT INTO [dbo].[PlanDeCuentasContable_New](
                [IdPlanCuenta],
                [IdContable],
                [IdEmpresa],
                [Anio],
                [NroLinea],
                [Cuenta],
                [DescripcionCuenta],
                [IdCuentaAgrupacion],
                [NombreCuentaAgrupacion],
                [IdAuxiliar],
                [Auxiliar],
                [TipoCuenta],
                [EsActGrupo],
                [NivelCuenta],
                [IdPlantilla],
                [TituloCuenta],
                [NombrePlantilla],
                [Simbolo],
                [BalanceSituacionalFavorable],
                [PerdidaGanacia],
                [ControlMovimiento],
                [Titulo],
                [CuentaOrigen],
                [IdPlanCuentaDestino],
                [RubroCuenta],
                [CuentaDestino],
                [IdSistemaOrigenContable],
                [TipoCuentaContable],
                [EsTotalizador],
                [BalanceResultado],
                [AfectaFlujoCaja]
            )
            SELECT
                [IdPlanCuenta],
                [IdContable],
                [IdEmpresa],
                [Anyo],
                [NroLinea],
                [Cuenta],
                [DescripcionCuenta],
                [IdCuentaAgrupacion],
                [NombreCuentaAgrupacion],
                [IdAuxiliar],
                [Auxiliar],
                [TipoCuenta],
                [EsActGrupo],
                [NivelCuenta],
                [IdPlantilla],
                [TituloCuenta],
                [NombrePlantilla],
                [Simbolo],
                [BalanceSituacionalFavorable],
                [PerdidaGanacia],
                [ControlMovimiento],
                [Titulo],
                [CuentaOrigen],
                [IdPlanCuentaDestino],
                [RubroCuenta],
                [CuentaDestino],
                [IdSistemaOrigenContable],
                [TipoCuentaContable],
                [EsTotalizador],
                [BalanceResultado],
                [AfectaFlujoCaja]
            FROM [dbo].[PlanDeCuentasContable];

            -- Paso 3: backup de tabla anterior
            EXEC sp_rename N'PlanDeCuentasContable', N'PlanDeCuentasContable_Backup';

            IF OBJECT_ID(N'[dbo].[PK_PlanDeCuentasContable]', N'PK') IS NOT NULL
                EXEC sp_rename N'PK_PlanDeCuentasContable', N'PK_PlanDeCuentasContable_Backup';

            -- Paso 4: promover tabla nueva
            EXEC sp_rename N'PlanDeCuentasContable_New', N'PlanDeCuentasContable';

            EXEC sp_rename N'PK_PlanDeCuentasContable_New', N'PK_PlanDeCuentasContable';

            COMMIT TRANSACTION;
            """;

        // Runs the whole script as one migration step. Before each table's transaction, any
        // earlier _Backup table is dropped, so a rerun replaces the previous backup instead of
        // failing on the sp_rename to that name. A leftover _New table is dropped inside the
        // transaction for the same reason. In the chart-of-accounts copy the only renamed source
        // column is Anyo, which is read into Anio; every other column keeps its name.
        // EsTotalizador is NOT NULL in the new chart table, so a source row with NULL there makes
        // that INSERT fail. The dropped linking table gets no backup.
        migrationBuilder.Sql(sql);
    }

    /// <summary>
    /// Overrides the reverse step so that a request to undo this migration stops with an exception
    /// instead of quietly doing nothing. To restore the previous shape by hand, start from the
    /// LibrosContables_Backup and PlanDeCuentasContable_Backup tables left by Up; the old column
    /// names survive only there.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Thrown unconditionally, so any rollback that has to pass through this migration fails
        // here, for example updating the database to a migration older than this one. Newer
        // migrations are reverted first, so their Down steps have already run by the time this
        // throw stops the sequence.
        throw new NotSupportedException("Esta migración reemplaza nombres de columnas y tablas. Downgrade manual requerido.");
    }
}
