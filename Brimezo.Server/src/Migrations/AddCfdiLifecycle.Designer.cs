#nullable disable

using Brimezo.Server.Contexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260901010639_AddCfdiLifecycle")]
    public partial class AddCfdiLifecycle : Migration
    {
    }
}
