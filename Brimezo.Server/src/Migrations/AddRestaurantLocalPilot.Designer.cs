#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Brimezo.Server.Contexts;
using Brimezo.Shared;

#nullable enable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261205023405_AddRestaurantLocalPilot")]
    public partial class AddRestaurantLocalPilot : Migration
    {
    }
}
