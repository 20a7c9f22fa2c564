/*
 * Seeds a "Cliente" role row under a fixed identifier when upgrading and deletes it by that same
 * identifier when downgrading. The IF NOT EXISTS guard makes the insert do nothing if the row is
 * already present.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260913000000_AddRolCliente")]
    public partial class AddRolCliente : Migration
    {
        /// <summary>
        /// The identifier literal must stay identical in Up and both Down statements.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Crear el rol Cliente si no existe
            migrationBuilder.Sql(
                "IF NOT EXISTS (SELECT 1 FROM Rol_ WHERE Uuid_Rol = '11111111-1111-1111-1111-000000000005')" +
                " INSERT INTO Rol_ (Uuid_Rol, Nombre_Rol) VALUES ('11111111-1111-1111-1111-000000000005', 'Cliente');");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Assignments are deleted first, so no UsuarioRol row is left pointing at a removed
            // role.
            migrationBuilder.Sql(
                "DELETE FROM UsuarioRol WHERE Uuid_Rol = '11111111-1111-1111-1111-000000000005';");
            migrationBuilder.Sql(
                "DELETE FROM Rol_ WHERE Uuid_Rol = '11111111-1111-1111-1111-000000000005';");
        }
    }
}
