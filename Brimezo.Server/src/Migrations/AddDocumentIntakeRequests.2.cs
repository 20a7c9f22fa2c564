using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    public partial class AddDocumentIntakeRequests : Migration
    {
    }
}
