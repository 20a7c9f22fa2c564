/*
 * Changes the database schema through Entity Framework Core. Up removes the two cart tables and
 * the Contratos column that pointed at them, and renames three amount columns on
 * ContratoenParcialidades. It then adds installment numbering, expected-payment, running-subtotal
 * and adjustment columns, and ties each installment row to its contract, the one whose cart held
 * it, with a cascading foreign key. Down applies the same steps in reverse. In both directions the
 * order matters: a foreign key or index must be dropped before the table or column it depends on,
 * and created only after its columns exist.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211013221730_AjusteparaCuadrar")]
    public partial class AjusteparaCuadrar : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The drop is guarded by a lookup in sys.foreign_keys on both the constraint name and
            // the parent table, so it succeeds whether or not the constraint exists. It runs
            // inside the migration transaction and must come first, because SQL Server refuses to
            // drop CarritoContratoParcialidad while a foreign key still references it.
            migrationBuilder.Sql(@"
IF EXISTS (
    SELECT 1
    FROM sys.foreign_keys
    WHERE name = N'FK_Contratos_CarritoContratoParcialidad_CarritoContratoParcialidadId'
      AND parent_object_id = OBJECT_ID(N'[dbo].[Contratos]')
)
BEGIN
    ALTER TABLE [dbo].[Contratos]
        DROP CONSTRAINT [FK_Contratos_CarritoContratoParcialidad_CarritoContratoParcialidadId];
END", suppressTransaction: false);

            // Until now an installment row reaches its contract only through a cart line and the
            // contract's cart; that pairing is kept in a session temp table, before the drops below
            // remove it, to fill ContratoId once that column exists.
            migrationBuilder.Sql(@"
SELECT DISTINCT cc.ContratoenParcialidadesId, c.ContratoId
INTO #ParcialidadesContrato
FROM ContratoCarritos cc
INNER JOIN Contratos c ON c.CarritoContratoParcialidadId = cc.CarritoContratoParcialidadId;
");

            // ContratoCarritos goes before CarritoContratoParcialidad because its own foreign key
            // references that table.
            migrationBuilder.DropTable(
                name: "ContratoCarritos");

            migrationBuilder.DropTable(
                name: "CarritoContratoParcialidad");

            // The index is removed before its column, because SQL Server will not drop a column
            // that an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_Contratos_CarritoContratoParcialidadId",
                table: "Contratos");

            migrationBuilder.DropColumn(
                name: "CarritoContratoParcialidadId",
                table: "Contratos");

            // Renames keep the stored data and the column types, so existing amounts reappear
            // unchanged under the new names.
            migrationBuilder.RenameColumn(
                name: "Importe_con_Impuesto",
                table: "ContratoenParcialidades",
                newName: "Subtotal_ajustado");

            migrationBuilder.RenameColumn(
                name: "Importe_SinImpuesto",
                table: "ContratoenParcialidades",
                newName: "PagoEsperadoRedondeado");

            migrationBuilder.RenameColumn(
                name: "Importe",
                table: "ContratoenParcialidades",
                newName: "IVA");

            // The column is non-nullable, so every contract already in the table receives 0.
            migrationBuilder.AddColumn<int>(
                name: "Cantidad_Parcialidades",
                table: "Contratos",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // The running subtotals use different scales. decimal(18,2) keeps two fractional
            // digits, while decimal(18,6) keeps six fractional and up to twelve integer digits. A
            // value such as 33.333333 fits whole in the 18,6 column but only as two places in an
            // 18,2 column.
            migrationBuilder.AddColumn<decimal>(
                name: "Acumulado_subtotal_real",
                table: "ContratoenParcialidades",
                type: "decimal(18,2)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "Acumulado_virtual_subtotal",
                table: "ContratoenParcialidades",
                type: "decimal(18,6)",
                nullable: false,
                defaultValue: 0m);

            // This column uses the two-place scale, unlike the six-place
            // Acumulado_virtual_subtotal above it.
            migrationBuilder.AddColumn<decimal>(
                name: "Acumulado_virtual_subtotal_redondeado",
                table: "ContratoenParcialidades",
                type: "decimal(18,2)",
                nullable: false,
                defaultValue: 0m);

            // Existing rows start with the flag off.
            migrationBuilder.AddColumn<bool>(
                name: "Ajuste_CuadrarCantidades",
                table: "ContratoenParcialidades",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // The column is nullable with no default, so existing rows get NULL.
            migrationBuilder.AddColumn<string>(
                name: "ComentariosdeAjuste",
                table: "ContratoenParcialidades",
                type: "nvarchar(max)",
                nullable: true);

            // The column is non-nullable, so rows already present receive the supplied default, which
            // the statement after it replaces with the contract whose cart held each row. It must
            // exist before the index and foreign key at the end of Up can be created on it.
            migrationBuilder.AddColumn<Guid>(
                name: "ContratoId",
                table: "ContratoenParcialidades",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.Sql(@"
UPDATE p
SET ContratoId = pc.ContratoId
FROM ContratoenParcialidades p
INNER JOIN #ParcialidadesContrato pc ON pc.ContratoenParcialidadesId = p.ContratoenParcialidadesId;
DROP TABLE #ParcialidadesContrato;
");

            migrationBuilder.AddColumn<int>(
                name: "Numero_Parcialidad",
                table: "ContratoenParcialidades",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // PagoEsperado keeps six places, while the renamed PagoEsperadoRedondeado keeps
            // whatever type the old Importe_SinImpuesto column had.
            migrationBuilder.AddColumn<decimal>(
                name: "PagoEsperado",
                table: "ContratoenParcialidades",
                type: "decimal(18,6)",
                nullable: false,
                defaultValue: 0m);

            // Subtotal_virtual uses scale 7, the finest of the added amounts.
            migrationBuilder.AddColumn<decimal>(
                name: "Subtotal_virtual",
                table: "ContratoenParcialidades",
                type: "decimal(18,7)",
                nullable: false,
                defaultValue: 0m);

            // Rewrites the ConcurrencyStamp of one seeded role row so the database matches the
            // seed data in the model. Down writes a different stamp back.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "fd390a21-7e95-47ff-9087-791a07f4362f");

            // The index serves lookups by contract and the cascade deletes from the foreign key
            // added next.
            migrationBuilder.CreateIndex(
                name: "IX_ContratoenParcialidades_ContratoId",
                table: "ContratoenParcialidades",
                column: "ContratoId");

            // With Cascade, deleting a Contratos row also deletes all its ContratoenParcialidades
            // rows. This step is last because it needs both the column and the index.
            migrationBuilder.AddForeignKey(
                name: "FK_ContratoenParcialidades_Contratos_ContratoId",
                table: "ContratoenParcialidades",
                column: "ContratoId",
                principalTable: "Contratos",
                principalColumn: "ContratoId",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// Down runs Up's steps backwards. Data held in the dropped columns is lost, and the cart
        /// tables come back empty.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key and index go before the ContratoId column they cover.
            migrationBuilder.DropForeignKey(
                name: "FK_ContratoenParcialidades_Contratos_ContratoId",
                table: "ContratoenParcialidades");

            migrationBuilder.DropIndex(
                name: "IX_ContratoenParcialidades_ContratoId",
                table: "ContratoenParcialidades");

            migrationBuilder.DropColumn(
                name: "Cantidad_Parcialidades",
                table: "Contratos");

            migrationBuilder.DropColumn(
                name: "Acumulado_subtotal_real",
                table: "ContratoenParcialidades");

            migrationBuilder.DropColumn(
                name: "Acumulado_virtual_subtotal",
                table: "ContratoenParcialidades");

            migrationBuilder.DropColumn(
                name: "Acumulado_virtual_subtotal_redondeado",
                table: "ContratoenParcialidades");

            migrationBuilder.DropColumn(
                name: "Ajuste_CuadrarCantidades",
                table: "ContratoenParcialidades");

            migrationBuilder.DropColumn(
                name: "ComentariosdeAjuste",
                table: "ContratoenParcialidades");

            migrationBuilder.DropColumn(
                name: "ContratoId",
                table: "ContratoenParcialidades");

            migrationBuilder.DropColumn(
                name: "Numero_Parcialidad",
                table: "ContratoenParcialidades");

            migrationBuilder.DropColumn(
                name: "PagoEsperado",
                table: "ContratoenParcialidades");

            migrationBuilder.DropColumn(
                name: "Subtotal_virtual",
                table: "ContratoenParcialidades");

            // The amount columns return to their old names with their data intact.
            migrationBuilder.RenameColumn(
                name: "Subtotal_ajustado",
                table: "ContratoenParcialidades",
                newName: "Importe_con_Impuesto");

            migrationBuilder.RenameColumn(
                name: "PagoEsperadoRedondeado",
                table: "ContratoenParcialidades",
                newName: "Importe_SinImpuesto");

            migrationBuilder.RenameColumn(
                name: "IVA",
                table: "ContratoenParcialidades",
                newName: "Importe");

            // The column is nullable with no default, so existing contracts simply hold NULL.
            migrationBuilder.AddColumn<Guid>(
                name: "CarritoContratoParcialidadId",
                table: "Contratos",
                type: "uniqueidentifier",
                nullable: true);

            // The table is created before ContratoCarritos and before the Contratos foreign key,
            // both of which reference it.
            migrationBuilder.CreateTable(
                name: "CarritoContratoParcialidad",
                columns: table => new
                {
                    CarritoContratoParcialidadId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TiempoDeVidaEnSegundos = table.Column<int>(type: "int", nullable: false),
                    UltimoAcceso = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CarritoContratoParcialidad", x => x.CarritoContratoParcialidadId);
                });

            // ContratoenParcialidades must already exist here, because one of this table's foreign
            // keys points to it.
            migrationBuilder.CreateTable(
                name: "ContratoCarritos",
                columns: table => new
                {
                    ContratoCarritoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Cantidad = table.Column<int>(type: "int", nullable: false),
                    CarritoContratoParcialidadId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ContratoenParcialidadesId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ImporteConImpuestos = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    ImporteSinImpuestos = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    VerImporteConImpuestos = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContratoCarritos", x => x.ContratoCarritoId);
                    // With Restrict, a CarritoContratoParcialidad row cannot be deleted while cart
                    // items still reference it. Because the column is nullable, items may also
                    // have no cart.
                    table.ForeignKey(
                        name: "FK_ContratoCarritos_CarritoContratoParcialidad_CarritoContratoParcialidadId",
                        column: x => x.CarritoContratoParcialidadId,
                        principalTable: "CarritoContratoParcialidad",
                        principalColumn: "CarritoContratoParcialidadId",
                        onDelete: ReferentialAction.Restrict);
                    // With Cascade, deleting an installment row removes its cart items.
                    table.ForeignKey(
                        name: "FK_ContratoCarritos_ContratoenParcialidades_ContratoenParcialidadesId",
                        column: x => x.ContratoenParcialidadesId,
                        principalTable: "ContratoenParcialidades",
                        principalColumn: "ContratoenParcialidadesId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Puts back the seeded role's ConcurrencyStamp value that Up replaced.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "57a27af8-cf9c-456a-a247-ae4e6f7b1e9d");

            // The indexes are created only after every table and column they cover exists.
            migrationBuilder.CreateIndex(
                name: "IX_Contratos_CarritoContratoParcialidadId",
                table: "Contratos",
                column: "CarritoContratoParcialidadId");

            migrationBuilder.CreateIndex(
                name: "IX_ContratoCarritos_CarritoContratoParcialidadId",
                table: "ContratoCarritos",
                column: "CarritoContratoParcialidadId");

            migrationBuilder.CreateIndex(
                name: "IX_ContratoCarritos_ContratoenParcialidadesId",
                table: "ContratoCarritos",
                column: "ContratoenParcialidadesId");

            // Added last because both Contratos.CarritoContratoParcialidadId and the recreated
            // principal table must exist. There is no existence check here, unlike in Up, since
            // Down has just created the column.
            migrationBuilder.AddForeignKey(
                name: "FK_Contratos_CarritoContratoParcialidad_CarritoContratoParcialidadId",
                table: "Contratos",
                column: "CarritoContratoParcialidadId",
                principalTable: "CarritoContratoParcialidad",
                principalColumn: "CarritoContratoParcialidadId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
