/*
 * Reworks the schema so the former employee table becomes a shared Personas table, then adds
 * payroll, contract and HR tables around it. Up works in a fixed order. It first removes the
 * foreign keys and the primary key that tie other tables to the old employee key, then renames the
 * table and moves the key to a new PersonaId column. Next it creates the new tables, and only at
 * the end adds the indexes and foreign keys, since each constraint needs its principal table and
 * key to already exist. The added Discriminator column is what EF Core uses to store several
 * entity types in this one table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations;

/// <inheritdoc />
[DbContext(typeof(ApplicationDbContext))]
[Migration("20210909185917_ClasesPersonaEmpleado")]
public partial class ClasesPersonaEmpleado : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both foreign keys that point at the employee table's primary key are dropped first,
        // because SQL Server will not drop a primary key that a foreign key constraint still
        // references. Each is recreated near the end of Up, aimed at Personas.PersonaId.
        migrationBuilder.DropForeignKey(
            name: "FK_Direcciones_Empleados_EmpleadoId",
            table: "Direcciones");

        migrationBuilder.DropForeignKey(
            name: "FK_Ordenes_Empleados_EmpleadoId",
            table: "Ordenes");

        // The key is removed so it can move from EmpleadoId to the new PersonaId column. It has to
        // be gone before RenameTable, and a new key is added once PersonaId exists.
        migrationBuilder.DropPrimaryKey(
            name: "PK_Empleados",
            table: "Empleados");

        // Renaming keeps every existing row and column in place, so the data moves under the new
        // name without a copy step.
        migrationBuilder.RenameTable(
            name: "Empleados",
            newName: "Personas");

        // The Direcciones column is renamed, and its index next, so that both names follow the
        // IX_Table_Column pattern and later operations that address the index by name find it.
        migrationBuilder.RenameColumn(
            name: "EmpleadoId",
            table: "Direcciones",
            newName: "EmpleadoPersonaId");

        migrationBuilder.RenameIndex(
            name: "IX_Direcciones_EmpleadoId",
            table: "Direcciones",
            newName: "IX_Direcciones_EmpleadoPersonaId");

        // EmpleadoId stays on Personas but is no longer the key. Making it nullable lets rows be
        // inserted without it once PersonaId carries identity.
        migrationBuilder.AlterColumn<Guid>(
            name: "EmpleadoId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true,
            oldClrType: typeof(Guid),
            oldType: "uniqueidentifier");

        // This is the new key column. Because it is non-nullable, SQL Server needs a default to
        // fill rows that already exist, and the value given here is written into each of them.
        migrationBuilder.AddColumn<Guid>(
            name: "PersonaId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

        migrationBuilder.Sql("UPDATE [Personas] SET [PersonaId] = [EmpleadoId]");

        // From here on, the person and employee fields are added as nullable. Existing rows stay
        // valid without defaults, and rows of any Discriminator value can leave fields unset that
        // their type does not map.
        migrationBuilder.AddColumn<bool>(
            name: "Activo",
            table: "Personas",
            type: "bit",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "Antiguedad",
            table: "Personas",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Ap_Materno",
            table: "Personas",
            type: "nvarchar(max)",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Ap_Paterno",
            table: "Personas",
            type: "nvarchar(max)",
            nullable: true);

        // This is the first of several Guid reference columns (banks, accounts, department,
        // payment form and frequency, Imss, fiscal regime, shift, vacations). Each gets an index
        // and a Restrict foreign key later in Up.
        migrationBuilder.AddColumn<Guid>(
            name: "BancosId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Celular",
            table: "Personas",
            type: "nvarchar(max)",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Comentarios",
            table: "Personas",
            type: "nvarchar(max)",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ComentariosMotivosdebaja",
            table: "Personas",
            type: "nvarchar(max)",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "Contrato",
            table: "Personas",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "CuentasBancariasId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "DepartamentoId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "DerechoaPTU",
            table: "Personas",
            type: "bit",
            nullable: true);

        // EF Core reads this column to decide which entity type each row becomes. It is
        // non-nullable, so the default shown fills the rows already in the table.
        migrationBuilder.AddColumn<string>(
            name: "Discriminator",
            table: "Personas",
            type: "nvarchar(max)",
            nullable: false,
            defaultValue: "");

        migrationBuilder.Sql("UPDATE [Personas] SET [Discriminator] = N'Empleado'");

        migrationBuilder.AddColumn<string>(
            name: "Email",
            table: "Personas",
            type: "nvarchar(max)",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "Es_Sindicalizado",
            table: "Personas",
            type: "bit",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "Es_Supervisor",
            table: "Personas",
            type: "bit",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "Fecha_Alta",
            table: "Personas",
            type: "datetime2",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "Fecha_Baja",
            table: "Personas",
            type: "datetime2",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "Fecha_Nacimiento",
            table: "Personas",
            type: "datetime2",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "FormadePagoId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        // Foto is a non-nullable Guid with a default for existing rows. Unlike the other Guid
        // columns here, it gets no index and no foreign key, so the database does not check its
        // value against any table.
        migrationBuilder.AddColumn<Guid>(
            name: "Foto",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: false,
            defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

        migrationBuilder.AddColumn<Guid>(
            name: "FrecuenciaPagoId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "ImssId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        // InquilinoId on Personas has no index or foreign key in this step. Asistencia, Turnos and
        // Justificante carry their own non-nullable InquilinoId columns, also without constraints.
        migrationBuilder.AddColumn<Guid>(
            name: "InquilinoId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "Jornada",
            table: "Personas",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "MotivosdeBaja",
            table: "Personas",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Nombre",
            table: "Personas",
            type: "nvarchar(max)",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "Num_Empleado",
            table: "Personas",
            type: "int",
            nullable: true);

        // Num_SupervisorId gets no index or constraint. The supervisor link the database enforces
        // is SupervisorPersonaId, added below.
        migrationBuilder.AddColumn<Guid>(
            name: "Num_SupervisorId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "RegimenFiscalId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "Registra_Asistencia",
            table: "Personas",
            type: "bit",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "RiesgodePuesto",
            table: "Personas",
            type: "int",
            nullable: true);

        // SupervisorPersonaId later receives a self-referencing foreign key to Personas.PersonaId,
        // so a supervisor is another row of this same table.
        migrationBuilder.AddColumn<Guid>(
            name: "SupervisorPersonaId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "Telefono",
            table: "Personas",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "TipodePuesto",
            table: "Personas",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "TurnosId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "VacacionesId",
            table: "Personas",
            type: "uniqueidentifier",
            nullable: true);

        // sexo is the only non-nullable int added here. Existing rows receive the default of 0
        // when the column is created.
        migrationBuilder.AddColumn<int>(
            name: "sexo",
            table: "Personas",
            type: "int",
            nullable: false,
            defaultValue: 0);

        // The new key must exist before any table is created or any foreign key is added that
        // names Personas.PersonaId as its principal, because SQL Server requires the principal
        // column to be a primary or unique key.
        migrationBuilder.AddPrimaryKey(
            name: "PK_Personas",
            table: "Personas",
            column: "PersonaId");

        // Each attendance row belongs to one person through EmpleadoId. The table is created after
        // PK_Personas because its foreign key points there.
        migrationBuilder.CreateTable(
            name: "Asistencia",
            columns: table => new
            {
                AsistenciaId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Entrada = table.Column<DateTime>(type: "datetime2", nullable: true),
                Salida = table.Column<DateTime>(type: "datetime2", nullable: true),
                EntradaComida = table.Column<DateTime>(type: "datetime2", nullable: true),
                SalidaComida = table.Column<DateTime>(type: "datetime2", nullable: true),
                FechaqueNoAsistio = table.Column<DateTime>(type: "datetime2", nullable: true),
                ComentariosEntrada = table.Column<string>(type: "nvarchar(max)", nullable: true),
                ComentariosSalida = table.Column<string>(type: "nvarchar(max)", nullable: true),
                ComentariosEntradaComida = table.Column<string>(type: "nvarchar(max)", nullable: true),
                ComentariosSalidaComida = table.Column<string>(type: "nvarchar(max)", nullable: true),
                EstadodeAsistencia = table.Column<int>(type: "int", nullable: false),
                TipodeEntradasSalidas = table.Column<int>(type: "int", nullable: false),
                EmpleadoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Asistencia", x => x.AsistenciaId);
                // With Cascade, deleting a Personas row deletes all of that person's Asistencia
                // rows. Through the Justificante cascade below, it also deletes their
                // justifications.
                table.ForeignKey(
                    name: "FK_Asistencia_Personas_EmpleadoId",
                    column: x => x.EmpleadoId,
                    principalTable: "Personas",
                    principalColumn: "PersonaId",
                    onDelete: ReferentialAction.Cascade);
            });

        // FrecuenciaPagos has no foreign keys of its own. It must exist before the
        // Personas.FrecuenciaPagoId constraint is added near the end of Up.
        migrationBuilder.CreateTable(
            name: "FrecuenciaPagos",
            columns: table => new
            {
                FrecuenciaPagoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Dias_Periodo = table.Column<int>(type: "int", nullable: false),
                Dias_A_Cotizar = table.Column<int>(type: "int", nullable: false),
                Nombre_Periodicidad = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Clave_Periodicidad_Sat = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Septimo_Dia = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Dias_Neto = table.Column<int>(type: "int", nullable: false),
                Desglose_Septimo = table.Column<bool>(type: "bit", nullable: false),
                Incapacidad_Septimo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Tarifa_Isr = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Hacer_Ajuste = table.Column<bool>(type: "bit", nullable: false),
                Hacer_Devolucion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Calcular_Isr = table.Column<bool>(type: "bit", nullable: false),
                Calcular_Imss = table.Column<bool>(type: "bit", nullable: false),
                Cuentas_Pagos_Efectivo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Cuentas_Pagos_Transferencia = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Cuentas_Pagos_Especie = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Tipo_Poliza = table.Column<string>(type: "nvarchar(max)", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_FrecuenciaPagos", x => x.FrecuenciaPagoId);
            });

        // The salary and credit amounts use decimal(18,2), which keeps exactly two fractional
        // digits and at most 16 before the point. For example, 1234.567 is stored with two
        // decimals, not three.
        migrationBuilder.CreateTable(
            name: "Imss",
            columns: table => new
            {
                ImssId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Num_Seguro = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Num_Clinica = table.Column<int>(type: "int", nullable: false),
                Salario_Diario = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                Salario_Deseado = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                Salario_Hora = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                Salario_Integrado = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                Curp = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Rfc = table.Column<string>(type: "nvarchar(max)", nullable: true),
                InfonavitFijo = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                InfonavitVSM = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                Fonacot = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                CreditoInfonavit = table.Column<bool>(type: "bit", nullable: false),
                Pensionado = table.Column<bool>(type: "bit", nullable: false),
                TipodePension = table.Column<int>(type: "int", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Imss", x => x.ImssId);
            });

        // Entry time, exit time and Tolerancia are all stored as full datetime2 values and are
        // non-nullable, so every shift row must supply all three.
        migrationBuilder.CreateTable(
            name: "Turnos",
            columns: table => new
            {
                TurnosId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Nombre = table.Column<string>(type: "nvarchar(max)", nullable: true),
                HoradeEntrada = table.Column<DateTime>(type: "datetime2", nullable: false),
                HoradeSalida = table.Column<DateTime>(type: "datetime2", nullable: false),
                Tolerancia = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Turnos", x => x.TurnosId);
            });

        // The day counts are non-nullable ints, while the start and end dates are nullable, so a
        // row can hold counts with no period set.
        migrationBuilder.CreateTable(
            name: "Vacaciones",
            columns: table => new
            {
                VacacionesId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Antiguedad = table.Column<int>(type: "int", nullable: false),
                Dias_Vacaciones = table.Column<int>(type: "int", nullable: false),
                Dias_Tomados = table.Column<int>(type: "int", nullable: false),
                Dias_Programados = table.Column<int>(type: "int", nullable: false),
                Fecha_Inicio = table.Column<DateTime>(type: "datetime2", nullable: true),
                Fecha_Final = table.Column<DateTime>(type: "datetime2", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Vacaciones", x => x.VacacionesId);
            });

        // Justificante is created after Asistencia because its required AsistenciaId foreign key
        // points there. Usuario_Aprueba and Usuario_Solicita are non-nullable Guids with no
        // constraint, so the database does not check them.
        migrationBuilder.CreateTable(
            name: "Justificante",
            columns: table => new
            {
                JustificanteId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Es_Aprobado = table.Column<bool>(type: "bit", nullable: false),
                Comentarios = table.Column<string>(type: "nvarchar(max)", nullable: true),
                FechadeExpedicion = table.Column<DateTime>(type: "datetime2", nullable: true),
                FechadeConfirmacion = table.Column<DateTime>(type: "datetime2", nullable: true),
                NombreQuienSolicita = table.Column<string>(type: "nvarchar(max)", nullable: true),
                NombreQuienAprueba = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Usuario_Aprueba = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Usuario_Solicita = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                ParaCuando = table.Column<DateTime>(type: "datetime2", nullable: true),
                InicioV = table.Column<DateTime>(type: "datetime2", nullable: true),
                FinalV = table.Column<DateTime>(type: "datetime2", nullable: true),
                TipodeJustificante = table.Column<int>(type: "int", nullable: false),
                AsistenciaId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Justificante", x => x.JustificanteId);
                // This Cascade forms a single chain, Personas to Asistencia to Justificante. SQL
                // Server accepts it because no table is reached by two cascading paths.
                table.ForeignKey(
                    name: "FK_Justificante_Asistencia_AsistenciaId",
                    column: x => x.AsistenciaId,
                    principalTable: "Asistencia",
                    principalColumn: "AsistenciaId",
                    onDelete: ReferentialAction.Cascade);
            });

        // Overwrites the ConcurrencyStamp of the one AspNetRoles row whose Id matches keyValue.
        // ASP.NET Core Identity checks this stamp when it saves a role, so a role loaded before
        // this step with the old stamp will fail to update.
        migrationBuilder.UpdateData(
            table: "AspNetRoles",
            keyColumn: "Id",
            keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
            column: "ConcurrencyStamp",
            value: "eb1f1531-bc18-4cd9-81d0-0d21a4dad41b");

        // SQL Server does not index foreign key columns on its own. These non-unique indexes serve
        // joins and the lookups that Restrict runs when a referenced row is deleted. Because they
        // are non-unique, many persons may share one bank, department and so on.
        migrationBuilder.CreateIndex(
            name: "IX_Personas_BancosId",
            table: "Personas",
            column: "BancosId");

        migrationBuilder.CreateIndex(
            name: "IX_Personas_CuentasBancariasId",
            table: "Personas",
            column: "CuentasBancariasId");

        migrationBuilder.CreateIndex(
            name: "IX_Personas_DepartamentoId",
            table: "Personas",
            column: "DepartamentoId");

        migrationBuilder.CreateIndex(
            name: "IX_Personas_FormadePagoId",
            table: "Personas",
            column: "FormadePagoId");

        migrationBuilder.CreateIndex(
            name: "IX_Personas_FrecuenciaPagoId",
            table: "Personas",
            column: "FrecuenciaPagoId");

        // This index is non-unique like the others, so the schema lets several Personas rows point
        // at the same Imss row.
        migrationBuilder.CreateIndex(
            name: "IX_Personas_ImssId",
            table: "Personas",
            column: "ImssId");

        migrationBuilder.CreateIndex(
            name: "IX_Personas_RegimenFiscalId",
            table: "Personas",
            column: "RegimenFiscalId");

        migrationBuilder.CreateIndex(
            name: "IX_Personas_SupervisorPersonaId",
            table: "Personas",
            column: "SupervisorPersonaId");

        migrationBuilder.CreateIndex(
            name: "IX_Personas_TurnosId",
            table: "Personas",
            column: "TurnosId");

        migrationBuilder.CreateIndex(
            name: "IX_Personas_VacacionesId",
            table: "Personas",
            column: "VacacionesId");

        // Indexes the cascade column, so deleting a person finds that person's attendance rows
        // without scanning the table.
        migrationBuilder.CreateIndex(
            name: "IX_Asistencia_EmpleadoId",
            table: "Asistencia",
            column: "EmpleadoId");

        migrationBuilder.CreateIndex(
            name: "IX_Justificante_AsistenciaId",
            table: "Justificante",
            column: "AsistenciaId");

        // Recreates the Direcciones link dropped at the start, now using the renamed column.
        // Adding it checks existing rows, so every non-null EmpleadoPersonaId must already equal
        // some PersonaId or this step fails.
        migrationBuilder.AddForeignKey(
            name: "FK_Direcciones_Personas_EmpleadoPersonaId",
            table: "Direcciones",
            column: "EmpleadoPersonaId",
            principalTable: "Personas",
            principalColumn: "PersonaId",
            onDelete: ReferentialAction.Restrict);

        // Ordenes keeps its EmpleadoId column name but now references Personas.PersonaId. The same
        // check on existing rows applies: each non-null value must match a PersonaId.
        migrationBuilder.AddForeignKey(
            name: "FK_Ordenes_Personas_EmpleadoId",
            table: "Ordenes",
            column: "EmpleadoId",
            principalTable: "Personas",
            principalColumn: "PersonaId",
            onDelete: ReferentialAction.Restrict);

        // These constraints use Restrict. Deleting a Bancos, CuentasBancarias, Departamentos,
        // FormasdePago or RegimenFiscal row fails while any person still references it. Those
        // tables must already exist when this step runs.
        migrationBuilder.AddForeignKey(
            name: "FK_Personas_Bancos_BancosId",
            table: "Personas",
            column: "BancosId",
            principalTable: "Bancos",
            principalColumn: "BancosId",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_Personas_CuentasBancarias_CuentasBancariasId",
            table: "Personas",
            column: "CuentasBancariasId",
            principalTable: "CuentasBancarias",
            principalColumn: "CuentasBancariasId",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_Personas_Departamentos_DepartamentoId",
            table: "Personas",
            column: "DepartamentoId",
            principalTable: "Departamentos",
            principalColumn: "DepartamentoId",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_Personas_FormasdePago_FormadePagoId",
            table: "Personas",
            column: "FormadePagoId",
            principalTable: "FormasdePago",
            principalColumn: "FormadePagoId",
            onDelete: ReferentialAction.Restrict);

        // FrecuenciaPagos, Imss, Turnos and Vacaciones were created earlier in Up, which is why
        // their foreign keys can only be added here.
        migrationBuilder.AddForeignKey(
            name: "FK_Personas_FrecuenciaPagos_FrecuenciaPagoId",
            table: "Personas",
            column: "FrecuenciaPagoId",
            principalTable: "FrecuenciaPagos",
            principalColumn: "FrecuenciaPagoId",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_Personas_Imss_ImssId",
            table: "Personas",
            column: "ImssId",
            principalTable: "Imss",
            principalColumn: "ImssId",
            onDelete: ReferentialAction.Restrict);

        // This self-reference uses Restrict, so a person who is still named as someone's
        // SupervisorPersonaId cannot be deleted until those rows are cleared or changed.
        migrationBuilder.AddForeignKey(
            name: "FK_Personas_Personas_SupervisorPersonaId",
            table: "Personas",
            column: "SupervisorPersonaId",
            principalTable: "Personas",
            principalColumn: "PersonaId",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_Personas_RegimenFiscal_RegimenFiscalId",
            table: "Personas",
            column: "RegimenFiscalId",
            principalTable: "RegimenFiscal",
            principalColumn: "RegimenFiscalId",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_Personas_Turnos_TurnosId",
            table: "Personas",
            column: "TurnosId",
            principalTable: "Turnos",
            principalColumn: "TurnosId",
            onDelete: ReferentialAction.Restrict);

        // This is the last constraint, and Up ends here. Vacaciones rows that a person references
        // are protected from deletion the same way as the other lookup tables.
        migrationBuilder.AddForeignKey(
            name: "FK_Personas_Vacaciones_VacacionesId",
            table: "Personas",
            column: "VacacionesId",
            principalTable: "Vacaciones",
            principalColumn: "VacacionesId",
            onDelete: ReferentialAction.Restrict);
    }
}
