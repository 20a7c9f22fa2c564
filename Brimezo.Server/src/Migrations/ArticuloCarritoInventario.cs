/*
 * Declares a schema migration bound to ApplicationDbContext; Entity Framework Core orders
 * migrations by their timestamped identifier, so this one is applied or rolled back relative to
 * the others.
 */
namespace Brimezo.Server.Migrations {
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Brimezo.Server.Contexts;
    
    public partial class ArticuloCarritoInventario : Microsoft.EntityFrameworkCore.Migrations.Migration {
        /// <summary>
        /// Entity Framework Core creates migrations by reflection, which needs this parameterless
        /// constructor.
        /// </summary>
        public ArticuloCarritoInventario() {
        }
    }
}
