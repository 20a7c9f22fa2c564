#nullable disable
// 20260706052152_FolioSecuencias.cs
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260706052152_FolioSecuencias")]
    public partial class FolioSecuencias : Migration
    {
    }
}
#nullable enable
