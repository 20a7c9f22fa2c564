namespace Brimezo.Server.Migrations
{
    using Microsoft.EntityFrameworkCore.Migrations;

    public partial class ModulodePersonas : Migration
    {

    }
}
