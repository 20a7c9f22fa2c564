/*
 * Changes the database schema in one reversible step. Up builds lookup tables for economic
 * sectors, service types, sale types, cities, company divisions and sales channels, and link
 * tables that tie sales-management profiles to purchases and projects and tie projects to sales
 * channels. Each table is created only after the tables it references. Indexes and the foreign key
 * from Perfiles to Ciudades come last, once both sides exist. Down undoes the same changes, always
 * dropping a referencing table or constraint before the table it points at. Rolling back discards
 * every row in the new tables and every value in the added columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;
using System;
#nullable disable
namespace Brimezo.Server.Migrations
{
    /// <summary>
    /// EF Core records the id in the Migration attribute in its history table once Up succeeds, and
    /// runs Down when rolling back past that id. The DbContext attribute ties this step to
    /// ApplicationDbContext's migration set.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))][Migration("20211202204605_RenovaciondeProyectos")]public class RenovaciondeProyectos : Migration
    {
        /// <summary>
        /// The sector catalog comes first because CatalogoDivisionesEmpresariales references it.
        /// Its GrupoEmpresarialId is required, but no foreign key constrains it here, so any int is
        /// accepted. Id is an identity starting at 1 and stepping by 1.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder){migrationBuilder.CreateTable(name: "CatalogoSectoresEconomicos",columns: x =>new{ Codigo = x.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),Descripcion = x.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),GrupoEmpresarialId = x.Column<int>(type: "int", nullable: false),Id = x.Column<int>(type: "int", nullable: false).Annotation("SqlServer:Identity", "1, 1") },constraints: table =>{ table.PrimaryKey("PK_CatalogoSectoresEconomicos", x => x.Id); });
        // Service codes are capped at 15 characters and descriptions at 250. With SQL Server's
        // default settings, an insert or update with a longer value fails.
        migrationBuilder.CreateTable(name: "CatalogoTiposdeServicio",columns: x =>new{ Servicio = x.Column<string>(type: "nvarchar(15)", maxLength: 15, nullable: false),Descripcion = x.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),GrupoEmpresarialId = x.Column<int>(type: "int", nullable: false),Id = x.Column<int>(type: "int", nullable: false).Annotation("SqlServer:Identity", "1, 1") },constraints: table =>{ table.PrimaryKey("PK_CatalogoTiposdeServicio", x => x.Id); });
        // Same shape as the service-type catalog, with the code held in Venta.
        migrationBuilder.CreateTable(name: "CatalogoTiposdeVenta",columns: x =>new{ Venta = x.Column<string>(type: "nvarchar(15)", maxLength: 15, nullable: false),Descripcion = x.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),GrupoEmpresarialId = x.Column<int>(type: "int", nullable: false),Id = x.Column<int>(type: "int", nullable: false).Annotation("SqlServer:Identity", "1, 1") },constraints: table =>{ table.PrimaryKey("PK_CatalogoTiposdeVenta", x => x.Id); });
        // Creado is required, while Modificado and the audit user ids may be null. The keys to
        // AspNetUserStamps, PaisU and States use the default no action, so deleting a stamp,
        // country or state fails while a city points at it. Deleting a GrupoEmpresarial row
        // cascades and removes its cities. A null CountryID or StateID skips its check.
        migrationBuilder.CreateTable(name: "Ciudades",columns: x =>new{ Nombre = x.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: false),Estado = x.Column<bool>(type: "bit", nullable: false), CountryID = x.Column<int>(type: "int", nullable: true), StateID = x.Column<int>(type: "int", nullable: true), CreadoPorID = x.Column<int>(type: "int", nullable: true), Creado = x.Column<System.DateTime>(type: "datetime2", nullable: false), ModificadoPorID = x.Column<int>(type: "int", nullable: true), Modificado = x.Column<System.DateTime>(type: "datetime2", nullable: true), GrupoEmpresarialId = x.Column<int>(type: "int", nullable: false),Id = x.Column<int>(type: "int", nullable: false).Annotation("SqlServer:Identity", "1, 1") }, constraints: table =>{ table.PrimaryKey("PK_Ciudades", x => x.Id);table.ForeignKey(name: "FK_Ciudades_AspNetUserStamps_CreadoPorID",column: x => x.CreadoPorID,principalTable: "AspNetUserStamps",principalColumn: "UserId");table.ForeignKey(name: "FK_Ciudades_AspNetUserStamps_ModificadoPorID",column: x => x.ModificadoPorID,principalTable: "AspNetUserStamps",principalColumn: "UserId");table.ForeignKey(name: "FK_Ciudades_GrupoEmpresarial_GrupoEmpresarialId",column: x => x.GrupoEmpresarialId,principalTable: "GrupoEmpresarial",principalColumn: "Id",onDelete: ReferentialAction.Cascade);table.ForeignKey(name: "FK_Ciudades_PaisU_CountryID",column: x => x.CountryID,principalTable: "PaisU",principalColumn: "PaisuId");table.ForeignKey(name: "FK_Ciudades_States_StateID",column: x => x.StateID,principalTable: "States",principalColumn: "Id"); });

        // Destino is added to a table created just above. Because it is nullable, it needs no
        // default. Down drops the whole table, which removes this column too, so Down has no
        // DropColumn for it.
        migrationBuilder.AddColumn<string>(name: "Destino", table: "CatalogoTiposdeServicio", type: "nvarchar(max)", nullable: true);

        migrationBuilder.AddColumn<string>(name: "Destino", table: "CatalogoTiposdeVenta", type: "nvarchar(max)", nullable: true);

        // The composite key lets a profile be linked to a given purchase at most once. Deleting
        // the purchase or the profile cascades and removes the link row.
        migrationBuilder.CreateTable(name: "CompraProductoPerDirVenta",columns: x =>new{ PerfildeUsuarioId = x.Column<int>(type: "int", nullable: false),CompraProductoId = x.Column<int>(type: "int", nullable: false)},constraints: table =>{ table.PrimaryKey("PK_CompraProductoPerDirVenta", x => new { x.PerfildeUsuarioId, x.CompraProductoId });
                    table.ForeignKey(name: "FK_CompraProductoPerDirVenta_CompraProducto_CompraProductoId",column: x => x.CompraProductoId,principalTable: "CompraProducto",principalColumn: "Id",onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_CompraProductoPerDirVenta_PerfilDirVentasUsuario_PerfildeUsuarioId",column: x => x.PerfildeUsuarioId,principalTable: "PerfilDirVentasUsuario",principalColumn: "Id",onDelete: ReferentialAction.Cascade); });

        // The identity Id lets the same profile and purchase pair appear in many rows.
        // PerfildeUsuarioId and CompraProductoId are required plain ints with no foreign key. Only
        // the nullable columns below are checked against other tables.
        migrationBuilder.CreateTable(name: "CompraProductoPerDirVentasUsuario",columns: x =>new{ Id = x.Column<int>(type: "int", nullable: false).Annotation("SqlServer:Identity", "1, 1"), PerfildeUsuarioId = x.Column<int>(type: "int", nullable: false), CompraProductoId = x.Column<int>(type: "int", nullable: false), PerfilDirVentasUsuarioId = x.Column<int>(type: "int", nullable: true), CompraProductoPerDirVenta_PerfildeUsuarioId = x.Column<int>(type: "int", nullable: true), CompraProductoPerDirVenta_CompraProductoId = x.Column<int>(type: "int", nullable: true)}, constraints: table =>{ table.PrimaryKey("PK_CompraProductoPerDirVentasUsuario", x => x.Id);
                    // SQL Server checks this composite key only when both columns are non-null; a
                    // row with either one null is accepted unchecked. With no onDelete, a link row
                    // that a row here points at cannot be deleted until that pointer is cleared.
                    table.ForeignKey(name: "FK_CompraProductoPerDirVentasUsuario_CompraProductoPerDirVenta_CompraProductoPerDirVenta_PerfildeUsuarioId_CompraProductoPerDirVenta_CompraProductoId",columns: x => new { x.CompraProductoPerDirVenta_PerfildeUsuarioId, x.CompraProductoPerDirVenta_CompraProductoId },principalTable: "CompraProductoPerDirVenta",principalColumns: new[] { "PerfildeUsuarioId", "CompraProductoId" });
                    // Nullable and no action. Deleting a profile that a row here names fails
                    // rather than cascading.
                    table.ForeignKey(name: "FK_CompraProductoPerDirVentasUsuario_PerfilDirVentasUsuario_PerfilDirVentasUsuarioId",column: x => x.PerfilDirVentasUsuarioId,principalTable: "PerfilDirVentasUsuario",principalColumn: "Id"); });

        // Divisions need an existing sector, so this table follows the sector catalog. Deleting a
        // sector cascades to its divisions, and deleting a GrupoEmpresarial row does the same.
        migrationBuilder.CreateTable(name: "CatalogoDivisionesEmpresariales",columns: x =>new{ Codigo = x.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),Descripcion = x.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false), SectorEconomicoId = x.Column<int>(type: "int", nullable: false), GrupoEmpresarialId = x.Column<int>(type: "int", nullable: false),Id = x.Column<int>(type: "int", nullable: false).Annotation("SqlServer:Identity", "1, 1") }, constraints: table =>{ table.PrimaryKey("PK_CatalogoDivisionesEmpresariales", x => x.Id);
                    table.ForeignKey(name: "FK_CatalogoDivisionesEmpresariales_CatalogoSectoresEconomicos_SectorEconomicoId",column: x => x.SectorEconomicoId,principalTable: "CatalogoSectoresEconomicos",principalColumn: "Id",onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_CatalogoDivisionesEmpresariales_GrupoEmpresarial_GrupoEmpresarialId",column: x => x.GrupoEmpresarialId,principalTable: "GrupoEmpresarial",principalColumn: "Id",onDelete: ReferentialAction.Cascade); });

        migrationBuilder.AddColumn<string>(name: "Destino", table: "CatalogoSectoresEconomicos", type: "nvarchar(max)", nullable: true);
        // Nullable, so existing profile rows stay valid holding null. The foreign key to Ciudades
        // is added at the end of Up, once Ciudades exists.
        migrationBuilder.AddColumn<int>(name: "CiudadID", table: "Perfiles", type: "int", nullable: true);
        // No foreign key is placed on GrupoEmpresarial.CiudadID here, so the database accepts any
        // int or null in it.
        migrationBuilder.AddColumn<int>(name: "CiudadID", table: "GrupoEmpresarial", type: "int", nullable: true);

        // The composite key keeps each profile and project pair unique. Only the profile side has
        // a foreign key, which cascades. ProyectoId is unconstrained here.
        migrationBuilder.CreateTable(name: "ProyectosPerDirVenta",columns: x =>new{ PerfildeUsuarioId = x.Column<int>(type: "int", nullable: false),ProyectoId = x.Column<int>(type: "int", nullable: false)},constraints: table =>{ table.PrimaryKey("PK_ProyectosPerDirVenta", x => new { x.PerfildeUsuarioId, x.ProyectoId });
                    table.ForeignKey(name: "FK_ProyectosPerDirVenta_PerfilDirVentasUsuario_PerfildeUsuarioId",column: x => x.PerfildeUsuarioId,principalTable: "PerfilDirVentasUsuario",principalColumn: "Id",onDelete: ReferentialAction.Cascade); 




});

        // Each channel requires a division, so this table follows the division catalog. Deleting a
        // division cascades to its channels, and from there to their ProyectosCanalesVentas rows.
        migrationBuilder.CreateTable(name: "CanalesVentas",columns: x =>new{ Codigo = x.Column<string>(type: "nvarchar(15)", maxLength: 15, nullable: false),Descripcion = x.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false), DivisionesEmpresarialesId = x.Column<int>(type: "int", nullable: false), GrupoEmpresarialId = x.Column<int>(type: "int", nullable: false),Id = x.Column<int>(type: "int", nullable: false).Annotation("SqlServer:Identity", "1, 1") }, constraints: table =>{ table.PrimaryKey("PK_CanalesVentas", x => x.Id);
                    table.ForeignKey(name: "FK_CanalesVentas_CatalogoDivisionesEmpresariales_DivisionesEmpresarialesId",column: x => x.DivisionesEmpresarialesId,principalTable: "CatalogoDivisionesEmpresariales",principalColumn: "Id",onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_CanalesVentas_GrupoEmpresarial_GrupoEmpresarialId",column: x => x.GrupoEmpresarialId,principalTable: "GrupoEmpresarial",principalColumn: "Id",onDelete: ReferentialAction.NoAction); });

        // Mirrors CompraProductoPerDirVentasUsuario, with projects in place of purchases. It uses
        // the same nullable, check-only-when-complete composite key and no cascading.
        migrationBuilder.CreateTable(name: "ProyectosPerDirVentasUsuario",columns: x =>new{ Id = x.Column<int>(type: "int", nullable: false).Annotation("SqlServer:Identity", "1, 1"), PerfildeUsuarioId = x.Column<int>(type: "int", nullable: false), ProyectoId = x.Column<int>(type: "int", nullable: false), PerfilDirVentasUsuarioId = x.Column<int>(type: "int", nullable: true), ProyectosPerDirVenta_PerfildeUsuarioId = x.Column<int>(type: "int", nullable: true), ProyectosPerDirVenta_ProyectoId = x.Column<int>(type: "int", nullable: true)}, constraints: table =>{ table.PrimaryKey("PK_ProyectosPerDirVentasUsuario", x => x.Id);
                    table.ForeignKey(name: "FK_ProyectosPerDirVentasUsuario_PerfilDirVentasUsuario_PerfilDirVentasUsuarioId",column: x => x.PerfilDirVentasUsuarioId,principalTable: "PerfilDirVentasUsuario",principalColumn: "Id");
                    table.ForeignKey(name: "FK_ProyectosPerDirVentasUsuario_ProyectosPerDirVenta_ProyectosPerDirVenta_PerfildeUsuarioId_ProyectosPerDirVenta_ProyectoId",columns: x => new { x.ProyectosPerDirVenta_PerfildeUsuarioId, x.ProyectosPerDirVenta_ProyectoId },principalTable: "ProyectosPerDirVenta",principalColumns: new[] { "PerfildeUsuarioId", "ProyectoId" }); });

        // Each project and channel pair appears at most once. Deleting a channel removes its
        // project links. ProyectoId has no foreign key.
        migrationBuilder.CreateTable(name: "ProyectosCanalesVentas",columns: x =>new{ ProyectoId = x.Column<int>(type: "int", nullable: false),CanalVentaId = x.Column<int>(type: "int", nullable: false)},constraints: table =>{ table.PrimaryKey("PK_ProyectosCanalesVentas", x => new { x.ProyectoId, x.CanalVentaId });
                    table.ForeignKey(name: "FK_ProyectosCanalesVentas_CanalesVentas_CanalVentaId",column: x => x.CanalVentaId,principalTable: "CanalesVentas",principalColumn: "Id",onDelete: ReferentialAction.Cascade); });

        // Id is already unique as the identity primary key, so this constraint never rejects a row
        // on its own. It gives an index that leads with GrupoEmpresarialId, which serves lookups
        // scoped to one group.
        migrationBuilder.CreateIndex(name: "CatalogoSectoresEconomicos_GrupoEmpresarial_Index",table: "CatalogoSectoresEconomicos",columns: new[] { "GrupoEmpresarialId", "Id" },unique: true);
        migrationBuilder.CreateIndex(name: "CatalogoTiposdeServicio_GrupoEmpresarial_Index",table: "CatalogoTiposdeServicio",columns: new[] { "GrupoEmpresarialId", "Id" },unique: true);
        migrationBuilder.CreateIndex(name: "CatalogoTiposdeVenta_GrupoEmpresarial_Index",table: "CatalogoTiposdeVenta",columns: new[] { "GrupoEmpresarialId", "Id" },unique: true);
        // Each Ciudades foreign-key column gets its own index. This lets a delete of a referenced
        // country, state, stamp or group find dependent cities without scanning the table.
        migrationBuilder.CreateIndex(name: "IX_Ciudades_CountryID",table: "Ciudades",column: "CountryID");
        migrationBuilder.CreateIndex(name: "IX_Ciudades_CreadoPorID",table: "Ciudades",column: "CreadoPorID");
        migrationBuilder.CreateIndex(name: "IX_Ciudades_GrupoEmpresarialId",table: "Ciudades",column: "GrupoEmpresarialId");
        migrationBuilder.CreateIndex(name: "IX_Ciudades_ModificadoPorID",table: "Ciudades",column: "ModificadoPorID");
        migrationBuilder.CreateIndex(name: "IX_Ciudades_StateID",table: "Ciudades",column: "StateID");
        // Same (GrupoEmpresarialId, Id) unique pattern as the catalogs.
        migrationBuilder.CreateIndex(name: "Ciudades_GrupoEmpresarial_Index",table: "Ciudades",columns: new[] { "GrupoEmpresarialId", "Id" },unique: true);

        // The primary key leads with PerfildeUsuarioId, which already serves lookups by profile.
        // CompraProductoId needs its own index for lookups and cascaded deletes from
        // CompraProducto.
        migrationBuilder.CreateIndex(name: "IX_CompraProductoPerDirVenta_CompraProductoId",table: "CompraProductoPerDirVenta",column: "CompraProductoId");
        // Indexes the composite key in column order, matching how SQL Server checks it when a link
        // row is deleted.
        migrationBuilder.CreateIndex(name: "IX_CompraProductoPerDirVentasUsuario_CompraProductoPerDirVenta_PerfildeUsuarioId_CompraProductoPerDirVenta_CompraProductoId",table: "CompraProductoPerDirVentasUsuario",columns: new[] { "CompraProductoPerDirVenta_PerfildeUsuarioId", "CompraProductoPerDirVenta_CompraProductoId" });
        migrationBuilder.CreateIndex(name: "IX_CompraProductoPerDirVentasUsuario_PerfilDirVentasUsuarioId",table: "CompraProductoPerDirVentasUsuario",column: "PerfilDirVentasUsuarioId");

        // Both cascading keys of the division catalog get indexes, so deleting a group or a sector
        // can find its divisions.
        migrationBuilder.CreateIndex(name: "IX_CatalogoDivisionesEmpresariales_GrupoEmpresarialId",table: "CatalogoDivisionesEmpresariales",column: "GrupoEmpresarialId");
        migrationBuilder.CreateIndex(name: "IX_CatalogoDivisionesEmpresariales_SectorEconomicoId",table: "CatalogoDivisionesEmpresariales",column: "SectorEconomicoId");
        migrationBuilder.CreateIndex(name: "CatalogoDivisionesEmpresariales_GrupoEmpresarial_Index",table: "CatalogoDivisionesEmpresariales",columns: new[] { "GrupoEmpresarialId", "Id" },unique: true);
        // Same reasoning for channels, by division and by group.
        migrationBuilder.CreateIndex(name: "IX_CanalesVentas_DivisionesEmpresarialesId",table: "CanalesVentas",column: "DivisionesEmpresarialesId");
        migrationBuilder.CreateIndex(name: "IX_CanalesVentas_GrupoEmpresarialId",table: "CanalesVentas",column: "GrupoEmpresarialId");
        // This key can only be added now, after Ciudades exists. With no onDelete, a city named by
        // any profile cannot be deleted. Existing profiles, all null in CiudadID, pass the check.
        migrationBuilder.AddForeignKey(name: "FK_Perfiles_Ciudades_CiudadID",table: "Perfiles",column: "CiudadID",principalTable: "Ciudades",principalColumn: "Id");

        // The primary key leads with ProyectoId, so only CanalVentaId needs a separate index.
        migrationBuilder.CreateIndex(name: "IX_ProyectosCanalesVentas_CanalVentaId",table: "ProyectosCanalesVentas",column: "CanalVentaId");


        migrationBuilder.CreateIndex(name: "IX_ProyectosPerDirVentasUsuario_PerfilDirVentasUsuarioId",table: "ProyectosPerDirVentasUsuario",column: "PerfilDirVentasUsuarioId");
        // Supports the composite-key check from ProyectosPerDirVenta, as in the purchase-side
        // table.
        migrationBuilder.CreateIndex(name: "IX_ProyectosPerDirVentasUsuario_ProyectosPerDirVenta_PerfildeUsuarioId_ProyectosPerDirVenta_ProyectoId",table: "ProyectosPerDirVentasUsuario",columns: new[] { "ProyectosPerDirVenta_PerfildeUsuarioId", "ProyectosPerDirVenta_ProyectoId" });
            }

        /// <summary>
        /// Down drops this key first, because Ciudades cannot be dropped while Perfiles.CiudadID
        /// references it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder){migrationBuilder.DropForeignKey(name: "FK_Perfiles_Ciudades_CiudadID",table: "Perfiles");
        migrationBuilder.DropTable(name: "CatalogoTiposdeServicio");
        migrationBuilder.DropTable(name: "CatalogoTiposdeVenta");
        // Dropping a table also removes its own foreign keys and indexes, so Down never drops
        // those separately.
        migrationBuilder.DropTable(name: "Ciudades");

        // Must precede CompraProductoPerDirVenta, whose rows it references.
        migrationBuilder.DropTable(name: "CompraProductoPerDirVentasUsuario");
        migrationBuilder.DropTable(name: "CompraProductoPerDirVenta");
        // Channel links must go before CanalesVentas, channels before divisions, and divisions
        // before sectors. This follows the order in which each table references the next.
        migrationBuilder.DropTable(name: "ProyectosCanalesVentas");
        // Must precede ProyectosPerDirVenta, dropped below, because it references that table's key
        // pair.
        migrationBuilder.DropTable(name: "ProyectosPerDirVentasUsuario");
        migrationBuilder.DropTable(name: "CanalesVentas");
        migrationBuilder.DropTable(name: "CatalogoDivisionesEmpresariales");
        migrationBuilder.DropTable(name: "CatalogoSectoresEconomicos");
        migrationBuilder.DropTable(name: "ProyectosPerDirVenta");
        

        // Perfiles.CiudadID can be removed only because its foreign key was dropped first. Both
        // CiudadID columns lose their values.
        migrationBuilder.DropColumn(name: "CiudadID", table: "Perfiles");
        migrationBuilder.DropColumn(name: "CiudadID", table: "GrupoEmpresarial");}
    }
}
