using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class EstablizarMigraciones : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
