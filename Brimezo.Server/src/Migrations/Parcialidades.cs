/*
 * Attributes bind this partial migration class to a database context and an id, through which
 * Entity Framework Core finds it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(Brimezo.Server.Contexts.ApplicationDbContext))]
    [Migration("20211008164700_Parcialidades")]
    public partial class Parcialidades : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// An empty public parameterless constructor, which Entity Framework Core can use to create
        /// the migration.
        /// </summary>
        public Parcialidades()
        { }
    }
}
