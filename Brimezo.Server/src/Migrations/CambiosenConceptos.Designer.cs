using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations;

[DbContext(typeof(ApplicationDbContext))]

[Migration("20210913173847_CambiosenConceptos")]


public partial class CambiosenConceptos : Migration
{
}
