/*
 * Declares a migration class that EF Core finds through its attributes, tied to
 * ApplicationDbContext and keyed by the migration id.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using global::Microsoft.EntityFrameworkCore.Infrastructure;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    public partial class ClaseContrato3 : Migration
    {
        /// <summary>
        /// The empty parameterless constructor lets EF Core's migration tooling create this class.
        /// </summary>
        public ClaseContrato3()
        {

        }
    }
}
