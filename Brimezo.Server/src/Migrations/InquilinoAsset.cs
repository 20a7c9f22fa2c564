namespace Brimezo.Server.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Brimezo.Server.Contexts;

    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260518093646_InquilinoAsset")]
    public partial class InquilinoAsset : Migration
    {
    }
}
