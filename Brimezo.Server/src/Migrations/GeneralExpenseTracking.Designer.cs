using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    partial class GeneralExpenseTracking
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_MovimientoPoliza_Almacenes_AlmacenId",
                table: "MovimientoPoliza");

            migrationBuilder.DropForeignKey(
                name: "FK_MovimientoPoliza_CentrosCostos_CentroCostosId",
                table: "MovimientoPoliza");

            migrationBuilder.DropForeignKey(
                name: "FK_MovimientoPoliza_GastosFacturas_GastoFacturaId",
                table: "MovimientoPoliza");

            migrationBuilder.DropForeignKey(
                name: "FK_MovimientoPoliza_Sucursales_SucursalId",
                table: "MovimientoPoliza");

            migrationBuilder.DropForeignKey(
                name: "FK_ServiciosRecurrentes_Almacenes_AlmacenId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropForeignKey(
                name: "FK_ServiciosRecurrentes_CentrosCostos_CentroCostosId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropForeignKey(
                name: "FK_ServiciosRecurrentes_Clientes_ProveedorClienteId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropForeignKey(
                name: "FK_ServiciosRecurrentes_CuentasContables_CuentaGastoId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropForeignKey(
                name: "FK_ServiciosRecurrentes_Sucursales_SucursalId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropTable(
                name: "ConfiguracionesGastos");

            migrationBuilder.DropTable(
                name: "GastosDistribuciones");

            migrationBuilder.DropTable(
                name: "GastosDocumentos");

            migrationBuilder.DropTable(
                name: "GastosEventosContables");

            migrationBuilder.DropTable(
                name: "GastosNominaAsignaciones");

            migrationBuilder.DropTable(
                name: "GastosPagos");

            migrationBuilder.DropTable(
                name: "GastosFacturas");

            migrationBuilder.DropIndex(
                name: "IX_ServiciosRecurrentes_AlmacenId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropIndex(
                name: "IX_ServiciosRecurrentes_CentroCostosId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropIndex(
                name: "IX_ServiciosRecurrentes_CuentaGastoId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropIndex(
                name: "IX_ServiciosRecurrentes_ProveedorClienteId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropIndex(
                name: "IX_ServiciosRecurrentes_SucursalId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropIndex(
                name: "IX_MovimientoPoliza_AlmacenId",
                table: "MovimientoPoliza");

            migrationBuilder.DropIndex(
                name: "IX_MovimientoPoliza_CentroCostosId",
                table: "MovimientoPoliza");

            migrationBuilder.DropIndex(
                name: "IX_MovimientoPoliza_GastoFacturaId",
                table: "MovimientoPoliza");

            migrationBuilder.DropIndex(
                name: "IX_MovimientoPoliza_SucursalId",
                table: "MovimientoPoliza");

            migrationBuilder.DropColumn(
                name: "AlmacenId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropColumn(
                name: "CentroCostosId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropColumn(
                name: "CuentaGastoId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropColumn(
                name: "Frecuencia",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropColumn(
                name: "MesCobro",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropColumn(
                name: "Moneda",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropColumn(
                name: "ProveedorClienteId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropColumn(
                name: "SucursalId",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropColumn(
                name: "VigenciaDesde",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropColumn(
                name: "VigenciaHasta",
                table: "ServiciosRecurrentes");

            migrationBuilder.DropColumn(
                name: "Moneda",
                table: "ServicioPagos");

            migrationBuilder.DropColumn(
                name: "AlmacenId",
                table: "MovimientoPoliza");

            migrationBuilder.DropColumn(
                name: "CentroCostosId",
                table: "MovimientoPoliza");

            migrationBuilder.DropColumn(
                name: "GastoFacturaId",
                table: "MovimientoPoliza");

            migrationBuilder.DropColumn(
                name: "SucursalId",
                table: "MovimientoPoliza");
        }
    }
}
