#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class PreciosProducto : Migration
    {
        /// <inheritdoc />
        public PreciosProducto()
        {
        }
    }
}
