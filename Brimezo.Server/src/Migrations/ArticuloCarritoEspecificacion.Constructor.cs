/*
 * Declares a schema migration step for Entity Framework Core.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace Brimezo.Server.Migrations {
    public partial class ArticuloCarritoEspecificacion : Migration {
        /// <summary>
        /// Parameterless and empty, so creating it needs no arguments.
        /// </summary>
        public ArticuloCarritoEspecificacion() { }
    }
}
