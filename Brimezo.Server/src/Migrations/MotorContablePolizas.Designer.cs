using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260718203822_MotorContablePolizas")]
    public partial class MotorContablePolizas : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "CreadaPorUserId",
                table: "PolizaContable",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "CreadaUtc",
                table: "PolizaContable",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Origen",
                table: "PolizaContable",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<Guid>(
                name: "OrigenId",
                table: "PolizaContable",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReversaDePolizaId",
                table: "PolizaContable",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReversadaPorPolizaId",
                table: "PolizaContable",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ClienteId",
                table: "MovimientoPoliza",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "FacturaOrdenId",
                table: "MovimientoPoliza",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "PagoId",
                table: "MovimientoPoliza",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "ConfiguracionContabilidad",
                columns: table => new
                {
                    InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ContabilidadOrdenesActiva = table.Column<bool>(type: "bit", nullable: false),
                    ActivadaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ActivadaPorUserId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConfiguracionContabilidad", x => x.InquilinoId);
                });

            migrationBuilder.CreateTable(
                name: "CuentaContableAsignaciones",
                columns: table => new
                {
                    CuentaContableAsignacionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Llave = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    CuentasContablesId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CuentaContableAsignaciones", x => x.CuentaContableAsignacionId);
                    table.ForeignKey(
                        name: "FK_CuentaContableAsignaciones_CuentasContables_CuentasContablesId",
                        column: x => x.CuentasContablesId,
                        principalTable: "CuentasContables",
                        principalColumn: "CuentasContablesId");
                });

            migrationBuilder.CreateIndex(
                name: "IX_PolizaContable_InquilinoId_Origen_OrigenId",
                table: "PolizaContable",
                columns: new[] { "InquilinoId", "Origen", "OrigenId" });

            migrationBuilder.CreateIndex(
                name: "IX_MovimientoPoliza_InquilinoId_CuentasContablesId",
                table: "MovimientoPoliza",
                columns: new[] { "InquilinoId", "CuentasContablesId" });

            migrationBuilder.CreateIndex(
                name: "IX_MovimientoPoliza_InquilinoId_OrdenId",
                table: "MovimientoPoliza",
                columns: new[] { "InquilinoId", "OrdenId" },
                filter: "[OrdenId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_MovimientoPoliza_InquilinoId_PagoId",
                table: "MovimientoPoliza",
                columns: new[] { "InquilinoId", "PagoId" },
                filter: "[PagoId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_CuentaContableAsignaciones_CuentasContablesId",
                table: "CuentaContableAsignaciones",
                column: "CuentasContablesId");

            migrationBuilder.CreateIndex(
                name: "IX_CuentaContableAsignaciones_InquilinoId_Llave",
                table: "CuentaContableAsignaciones",
                columns: new[] { "InquilinoId", "Llave" },
                unique: true);

            // Las pólizas existentes que se originaron en una conciliación
            // bancaria quedan clasificadas con Origen = 1.
            migrationBuilder.Sql(
                "UPDATE PolizaContable SET Origen = 1 WHERE Concepto LIKE N'Conciliación bancaria%'",
                suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "ConfiguracionContabilidad");

            migrationBuilder.DropTable(name: "CuentaContableAsignaciones");

            migrationBuilder.DropIndex(
                name: "IX_PolizaContable_InquilinoId_Origen_OrigenId",
                table: "PolizaContable");

            migrationBuilder.DropIndex(
                name: "IX_MovimientoPoliza_InquilinoId_CuentasContablesId",
                table: "MovimientoPoliza");

            migrationBuilder.DropIndex(
                name: "IX_MovimientoPoliza_InquilinoId_OrdenId",
                table: "MovimientoPoliza");

            migrationBuilder.DropIndex(
                name: "IX_MovimientoPoliza_InquilinoId_PagoId",
                table: "MovimientoPoliza");

            migrationBuilder.DropColumn(name: "CreadaPorUserId", table: "PolizaContable");
            migrationBuilder.DropColumn(name: "CreadaUtc", table: "PolizaContable");
            migrationBuilder.DropColumn(name: "Origen", table: "PolizaContable");
            migrationBuilder.DropColumn(name: "OrigenId", table: "PolizaContable");
            migrationBuilder.DropColumn(name: "ReversaDePolizaId", table: "PolizaContable");
            migrationBuilder.DropColumn(name: "ReversadaPorPolizaId", table: "PolizaContable");
            migrationBuilder.DropColumn(name: "ClienteId", table: "MovimientoPoliza");
            migrationBuilder.DropColumn(name: "FacturaOrdenId", table: "MovimientoPoliza");
            migrationBuilder.DropColumn(name: "PagoId", table: "MovimientoPoliza");
        }
    }
}
