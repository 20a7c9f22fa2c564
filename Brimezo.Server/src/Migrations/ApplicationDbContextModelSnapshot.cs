using Microsoft.EntityFrameworkCore.Infrastructure;
using Brimezo.Server.Contexts;

#pragma warning disable EF1001

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    internal partial class ApplicationDbContextModelSnapshot : ModelSnapshot
    {
    }
}
