using Microsoft.EntityFrameworkCore.Migrations;


namespace Brimezo.Server.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Contexts.ApplicationDbContext))]
    [Migration("20210610164309_Initial")]
    public partial class Initial : Migration
    {
    }
}
