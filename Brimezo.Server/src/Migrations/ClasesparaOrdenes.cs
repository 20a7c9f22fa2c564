using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations
{
    public partial class ClasesparaOrdenes : Migration
    {
    }
}
