using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations;

[DbContext(typeof(Brimezo.Server.Contexts.ApplicationDbContext))]
[Migration("20210915165644_FacturasOrden")]
public partial class FacturasOrden : Migration {
    /// <summary>
    /// Constructor por defecto de la migración.</summary>
    public FacturasOrden() {
    }
}
