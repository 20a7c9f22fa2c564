using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Contexts.ApplicationDbContext))]
[Migration("20260612144004_ReciboImportacion")]
public partial class ReciboImportacion : Migration
{
}
