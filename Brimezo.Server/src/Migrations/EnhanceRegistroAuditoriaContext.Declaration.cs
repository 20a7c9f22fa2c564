using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations;

public partial class EnhanceRegistroAuditoriaContext : Migration
{
}
