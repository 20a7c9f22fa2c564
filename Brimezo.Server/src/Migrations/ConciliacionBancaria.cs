/*
 * Rolling back drops these three tables in the listed order, permanently deleting every row they
 * hold along with their schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class ConciliacionBancaria : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "CuentasContraparteCliente");
            migrationBuilder.DropTable(name: "MovimientosBancarios");
            migrationBuilder.DropTable(name: "ImportacionesEstadoCuenta");
        }
    }
}
