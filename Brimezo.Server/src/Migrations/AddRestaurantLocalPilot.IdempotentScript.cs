/*
 * Brings the restaurant schema up to date through one SQL Server batch, where each statement first
 * checks the system catalog and so can be rerun on a database that already has some or all of the
 * changes. Up adds the display columns to dining tables, creates the invoice and kitchen-order
 * tables, then adds the foreign key and indexes that depend on them. Statements run in order, so
 * each table exists before anything that refers to it. Down leaves the schema unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261205023405_AddRestaurantLocalPilot")]
    public partial class AddRestaurantLocalPilot : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // COL_LENGTH yields NULL for a missing column, and OBJECT_ID with 'U' yields NULL for
            // a missing user table, so each guard adds only what is absent. Existing dining tables
            // get NULL in ColorTema, and 0 in Orden through its default, which lets the NOT NULL
            // column be added to a table with rows. The (InquilinoId, Id) unique index is built
            // only in the same block that creates RestauranteComandas. The order-to-bill key
            // checks existing rows (WITH CHECK) and is added only when RestauranteCuentas exists.
            // Index checks also match object_id, so an index of that name on another table does
            // not count.
            migrationBuilder.Sql(
                @"
IF COL_LENGTH('RestauranteMesas', 'ColorTema') IS NULL
    ALTER TABLE [RestauranteMesas] ADD [ColorTema] nvarchar(max) NULL;

IF COL_LENGTH('RestauranteMesas', 'Orden') IS NULL
    ALTER TABLE [RestauranteMesas] ADD [Orden] int NOT NULL DEFAULT 0;

IF OBJECT_ID('RestauranteFacturas', 'U') IS NULL
BEGIN
    CREATE TABLE [RestauranteFacturas] (
        [Id] int NOT NULL IDENTITY,
        [InquilinoId] int NOT NULL,
        [CuentaId] int NULL,
        [PedidoId] int NULL,
        [Numero] nvarchar(max) NOT NULL,
        [Fecha] datetime2 NOT NULL,
        [Subtotal] decimal(18,2) NOT NULL,
        [Descuento] decimal(18,2) NOT NULL,
        [ITBIS] decimal(18,2) NOT NULL,
        [Propina] decimal(18,2) NOT NULL,
        [Total] decimal(18,2) NOT NULL,
        [MontoPagado] decimal(18,2) NOT NULL,
        [MetodoPago] nvarchar(max) NULL,
        [DatosFiscales] nvarchar(max) NULL,
        [CreadoPor] nvarchar(max) NULL,
        [FechaCreacion] datetime2 NOT NULL,
        CONSTRAINT [PK_RestauranteFacturas] PRIMARY KEY ([Id])
    );
END

IF OBJECT_ID('RestauranteComandas', 'U') IS NULL
BEGIN
    CREATE TABLE [RestauranteComandas] (
        [Id] int NOT NULL IDENTITY,
        [InquilinoId] int NOT NULL,
        [CuentaId] int NOT NULL,
        [Numero] nvarchar(max) NOT NULL,
        [PedidoIds] nvarchar(max) NULL,
        [Fecha] datetime2 NOT NULL,
        [CreadoPor] nvarchar(max) NULL,
        CONSTRAINT [PK_RestauranteComandas] PRIMARY KEY ([Id])
    );

    IF NOT EXISTS (
        SELECT 1
        FROM sys.indexes
        WHERE [name] = 'AK_RestauranteComandas_InquilinoId_Id'
          AND object_id = OBJECT_ID('RestauranteComandas')
    )
    BEGIN
        CREATE UNIQUE INDEX [AK_RestauranteComandas_InquilinoId_Id] ON [RestauranteComandas] ([InquilinoId], [Id]);
    END
END

IF OBJECT_ID('RestauranteCuentas', 'U') IS NOT NULL
   AND NOT EXISTS (
       SELECT 1
       FROM sys.foreign_keys
       WHERE [name] = 'FK_RestauranteComandas_RestauranteCuentas_InquilinoId_CuentaId'
   )
BEGIN
    ALTER TABLE [RestauranteComandas] WITH CHECK ADD CONSTRAINT [FK_RestauranteComandas_RestauranteCuentas_InquilinoId_CuentaId] FOREIGN KEY ([InquilinoId], [CuentaId]) REFERENCES [RestauranteCuentas] ([InquilinoId], [Id]) ON DELETE NO ACTION;
END

IF OBJECT_ID('RestauranteFacturas', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE [name] = 'IX_RestauranteFacturas_CuentaId' AND object_id = OBJECT_ID('RestauranteFacturas'))
BEGIN
    CREATE INDEX [IX_RestauranteFacturas_CuentaId] ON [RestauranteFacturas] ([CuentaId]);
END

IF OBJECT_ID('RestauranteFacturas', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE [name] = 'IX_RestauranteFacturas_PedidoId' AND object_id = OBJECT_ID('RestauranteFacturas'))
BEGIN
    CREATE INDEX [IX_RestauranteFacturas_PedidoId] ON [RestauranteFacturas] ([PedidoId]);
END

IF OBJECT_ID('RestauranteComandas', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE [name] = 'IX_RestauranteComandas_CuentaId' AND object_id = OBJECT_ID('RestauranteComandas'))
BEGIN
    CREATE INDEX [IX_RestauranteComandas_CuentaId] ON [RestauranteComandas] ([CuentaId]);
END

IF OBJECT_ID('RestauranteComandas', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE [name] = 'IX_RestauranteComandas_InquilinoId_Numero' AND object_id = OBJECT_ID('RestauranteComandas'))
BEGIN
    CREATE UNIQUE INDEX [IX_RestauranteComandas_InquilinoId_Numero] ON [RestauranteComandas] ([InquilinoId], [Numero]);
END
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down no se requiere para este piloto. Al ser un script idempotente más completo y
            // robusto en producción no realizamos la reversión directa automática para evitar desincronizaciones.
        }
    }
}
