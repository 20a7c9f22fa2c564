using Brimezo.Server.Contexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20210930172927_ActualizacionClaseImpuestos")]
    public partial class ActualizacionClaseImpuestos : Migration
    {
    }
}
