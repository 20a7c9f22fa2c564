using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260728174823_AddOcrNodesAndJobMetrics")]
    public partial class AddOcrNodesAndJobMetrics : Migration
    {
        public AddOcrNodesAndJobMetrics()
        {
        }
    }
}
