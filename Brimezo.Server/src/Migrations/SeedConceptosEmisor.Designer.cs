using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations;

[DbContext(typeof(ApplicationDbContext))]
[Migration("20260420120000_SeedConceptosEmisor")]
public partial class SeedConceptosEmisor : Migration
{
}
