/*
 * Up adds a required boolean flag to the Inquilinos table and then inserts four rows with that
 * flag set to true. Down undoes this in reverse order: it deletes those four rows by their fixed
 * InquilinoId values and then drops the flag column. The column must be added before the insert,
 * because the insert writes to it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;


#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260901043224_AddTenantCfdiEnvironment")]
    public partial class AddTenantCfdiEnvironment : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is not nullable, the default of false fills in every existing
            // row, so tenants that already exist start with the flag off.
            migrationBuilder.AddColumn<bool>(
                name: "TimbradoCfdiPruebas",
                table: "Inquilinos",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // The keys are fixed GUIDs so that Down can find and delete exactly these rows. Only
            // these three columns are set in each row.
            migrationBuilder.InsertData(
                table: "Inquilinos",
                columns: new[] { "InquilinoId", "TituloEmpresa", "TimbradoCfdiPruebas" },
                values: new object[,]
                {
                    { new Guid("cf4d1000-0000-4000-8000-000000000001"), "CFDI PRUEBAS - EKU9003173C9", true },
                    { new Guid("cf4d1000-0000-4000-8000-000000000002"), "CFDI PRUEBAS - ONO120726RX3", true },
                    { new Guid("cf4d1000-0000-4000-8000-000000000003"), "CFDI PRUEBAS - LAN7008173R5", true },
                    { new Guid("cf4d1000-0000-4000-8000-000000000004"), "CFDI PRUEBAS - XIA190128J61", true }
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each call deletes one seeded row, matched on InquilinoId by the same GUID that Up
            // inserted.
            migrationBuilder.DeleteData(
                table: "Inquilinos",
                keyColumn: "InquilinoId",
                keyValue: new Guid("cf4d1000-0000-4000-8000-000000000001"));

            migrationBuilder.DeleteData(
                table: "Inquilinos",
                keyColumn: "InquilinoId",
                keyValue: new Guid("cf4d1000-0000-4000-8000-000000000002"));

            migrationBuilder.DeleteData(
                table: "Inquilinos",
                keyColumn: "InquilinoId",
                keyValue: new Guid("cf4d1000-0000-4000-8000-000000000003"));

            migrationBuilder.DeleteData(
                table: "Inquilinos",
                keyColumn: "InquilinoId",
                keyValue: new Guid("cf4d1000-0000-4000-8000-000000000004"));

            // The column is dropped last, reversing Up. The flag values of all remaining tenants
            // are discarded.
            migrationBuilder.DropColumn(
                name: "TimbradoCfdiPruebas",
                table: "Inquilinos");
        }
    }
}
