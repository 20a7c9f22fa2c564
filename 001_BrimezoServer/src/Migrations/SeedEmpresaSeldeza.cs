/*
 * The Seldeza company that the storefront and its staff page serve (SeldezaCatalog.TenantId), so that an
 * administrator can give users a membership in it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261216120000_SeedEmpresaSeldeza")]
    public class SeedEmpresaSeldeza : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.InsertData(
                table: "Inquilinos",
                columns: new[] { "InquilinoId", "TituloEmpresa" },
                values: new object[] { new Guid("7ec4074b-5ae4-48eb-b337-518750994205"), "Seldeza" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DeleteData(table: "Inquilinos", keyColumn: "InquilinoId", keyValue: new Guid("7ec4074b-5ae4-48eb-b337-518750994205"));
        }
    }
}
