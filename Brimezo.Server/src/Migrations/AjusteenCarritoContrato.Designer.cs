#pragma warning disable 1591
using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations
{
    public partial class AjusteenCarritoContrato : Migration
    {
    }
}
#pragma warning restore 1591
