/*
 * EF Core orders this migration by the timestamp prefix of its ID and ties it to
 * ApplicationDbContext through its attributes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211203191155_RenovaciondeProyectosseis")]
    public partial class RenovaciondeProyectosseis : Migration
    {
        /// <summary>
        /// With no operations, applying it only records its ID in the migrations history.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {

        }

        /// <summary>
        /// Reverting it only removes that history entry.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
