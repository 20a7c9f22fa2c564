namespace Brimezo.Server.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Brimezo.Server.Contexts.ApplicationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260724222738_PercepcionesFijasEmpleado")]
    public partial class PercepcionesFijasEmpleado : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
