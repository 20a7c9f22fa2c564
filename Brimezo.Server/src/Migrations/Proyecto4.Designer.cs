using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Brimezo.Server.Contexts.ApplicationDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20211111202732_Proyecto4")]
public partial class Proyecto4 : Migration
{
}
