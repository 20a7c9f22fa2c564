/*
 * Seeds three restaurant staff roles into the Identity role table and removes them on rollback. Up
 * writes each row with a fixed Id and ConcurrencyStamp, so every database gets identical keys and
 * Down can find the rows again by Id alone. NormalizedName is the upper-case form of Name, which
 * is the column Identity matches role lookups against.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261207000249_AddRestaurantStaffRoles")]
    public partial class AddRestaurantStaffRoles : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Semillamos los roles operativos del restaurante en la tabla AspNetRoles.
            // Los IDs son fijos (deterministas).
            migrationBuilder.InsertData(
                table: "AspNetRoles",
                columns: new[] { "Id", "ConcurrencyStamp", "Name", "NormalizedName" },
                values: new object[,]
                {
                    { "d4a63971-b413-43b8-b44d-332a050e2401", "restaurante-mesero-v1", "restaurante_mesero", "RESTAURANTE_MESERO" },
                    { "d4a63971-b413-43b8-b44d-332a050e2402", "restaurante-cocina-v1", "restaurante_cocina", "RESTAURANTE_COCINA" },
                    { "d4a63971-b413-43b8-b44d-332a050e2403", "restaurante-caja-v1", "restaurante_caja", "RESTAURANTE_CAJA" }
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This Id must match the mesero row inserted in Up; a mismatch would leave that role
            // behind after rollback.
            migrationBuilder.DeleteData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "d4a63971-b413-43b8-b44d-332a050e2401");

            // Removes the cocina row by its fixed Id.
            migrationBuilder.DeleteData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "d4a63971-b413-43b8-b44d-332a050e2402");

            // Removes the caja row; the three deletes are independent, so their order does not
            // matter.
            migrationBuilder.DeleteData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "d4a63971-b413-43b8-b44d-332a050e2403");
        }
    }
}
