using Microsoft.EntityFrameworkCore.Metadata;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    public partial class OrdenFacturaFolio : Migration { 
    
    }
}
