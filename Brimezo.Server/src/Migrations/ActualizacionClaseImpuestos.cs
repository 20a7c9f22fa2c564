/*
 * Reshapes the Impuesto and Tasaocuota tables through Entity Framework Core migration operations,
 * with Up applying the changes and Down undoing them. Up renames one Impuesto column, adds a third
 * decimal place to the rate, turns the tax key from an integer into text, and adds columns for
 * validity dates, factor, range-or-fixed setting and minimum and maximum values. Tasaocuota gains
 * two optional text columns. Both directions end by setting one seeded role row's concurrency
 * stamp to a fixed value.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable IDE1006 // Estilos de nombres
namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(Contexts.ApplicationDbContext))]
    [Migration("20210930172927_ActualizacionClaseImpuestos")]
    public partial class ActualizacionClaseImpuestos : Migration
    {
        /// <summary>
        /// Existing Impuesto rows get 0 in every new non-null column and null in both date columns.
        /// After Up, such a row therefore has Factor and RangoOFijo of 0, ValorMinimo and
        /// ValorMaximo both at 0, and no validity period until real values are written.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A rename keeps the stored data, so each row's old Fijo value is now read as Activo.
            migrationBuilder.RenameColumn(
                name: "Fijo",
                table: "Impuesto",
                newName: "Activo");

            migrationBuilder.AddColumn<string>(
                name: "ClaveImpuesto",
                table: "Tasaocuota",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Descripcion",
                table: "Tasaocuota",
                type: "nvarchar(max)",
                nullable: true);

            // Moving from scale 2 to scale 3 keeps every stored rate exact, for example 16.00
            // becomes 16.000. It also allows rates such as 0.265.
            migrationBuilder.AlterColumn<decimal>(
                name: "Tasa",
                table: "Impuesto",
                type: "decimal(18,3)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(18,2)");

            // SQL Server converts each stored integer to its text form, so a key of 2 becomes "2".
            migrationBuilder.AlterColumn<string>(
                name: "ClaveImpuesto",
                table: "Impuesto",
                type: "nvarchar(max)",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "int");

            migrationBuilder.AddColumn<int>(
                name: "Factor",
                table: "Impuesto",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<DateTime>(
                name: "FechaFinDeVigencia",
                table: "Impuesto",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "FechaInicioDeVigencia",
                table: "Impuesto",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "RangoOFijo",
                table: "Impuesto",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<decimal>(
                name: "ValorMaximo",
                table: "Impuesto",
                type: "decimal(18,3)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "ValorMinimo",
                table: "Impuesto",
                type: "decimal(18,3)",
                nullable: false,
                defaultValue: 0m);

            // Matches the role row by its Id and replaces only its ConcurrencyStamp column.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "92023ea8-9258-4777-9d6a-14056ba08977");
        }

        /// <summary>
        /// Drops the added columns first, which discards their values, then undoes the rename and
        /// the two type changes.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ClaveImpuesto",
                table: "Tasaocuota");

            migrationBuilder.DropColumn(
                name: "Descripcion",
                table: "Tasaocuota");

            migrationBuilder.DropColumn(
                name: "Factor",
                table: "Impuesto");

            migrationBuilder.DropColumn(
                name: "FechaFinDeVigencia",
                table: "Impuesto");

            migrationBuilder.DropColumn(
                name: "FechaInicioDeVigencia",
                table: "Impuesto");

            migrationBuilder.DropColumn(
                name: "RangoOFijo",
                table: "Impuesto");

            migrationBuilder.DropColumn(
                name: "ValorMaximo",
                table: "Impuesto");

            migrationBuilder.DropColumn(
                name: "ValorMinimo",
                table: "Impuesto");

            migrationBuilder.RenameColumn(
                name: "Activo",
                table: "Impuesto",
                newName: "Fijo");

            // Going back to two decimal places loses the third digit, so a rate of 0.265 can no
            // longer be held exactly.
            migrationBuilder.AlterColumn<decimal>(
                name: "Tasa",
                table: "Impuesto",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(18,3)");

            // Converting back to int fails if any row holds a key whose text is not a whole
            // number, such as "A1".
            migrationBuilder.AlterColumn<int>(
                name: "ClaveImpuesto",
                table: "Impuesto",
                type: "int",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            // Writes a different fixed stamp to the same role row, again matched by Id.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "58785078-033c-4dfc-b0a0-30ec42595930");
        }
    }
}
#pragma warning restore IDE1006 // Estilos de nombres
