#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA2227 // Collection properties should be read only

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class NominaTimbradoWorkflow : Migration
    {
    }
}
