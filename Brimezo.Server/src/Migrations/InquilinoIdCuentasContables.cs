using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260716034441_InquilinoIdCuentasContables")]
    public partial class InquilinoIdCuentasContables : Migration
    {
    }
}
