#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations;

[DbContext(typeof(Contexts.ApplicationDbContext))]
[Migration("20261207000249_AddRestaurantStaffRoles")]
public partial class AddRestaurantStaffRoles : Migration
{
}
