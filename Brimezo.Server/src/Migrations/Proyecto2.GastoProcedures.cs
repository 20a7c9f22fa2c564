/*
 * Creates, through raw SQL, two table types and two stored procedures for recording and editing
 * expenses. The table types come first because both procedures declare readonly parameters of
 * those types. guardar_gasto inserts a Referencia row and reads its new identity. It then writes
 * the concepto row linked to that reference and copies the detail lines from a table parameter.
 * editar_gasto updates the matching referencia and concepto rows. Down drops the two procedures
 * and then the two types they use.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211111162924_Proyecto2")]
    public partial class Proyecto2 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds one row per detail line, keyed by id_concepto. guardar_gasto copies only
            // id_concepto, detalle_concepto, fecha and monto from it, so id_detalle_concepto is
            // never copied.
            migrationBuilder.Sql("CREATE TYPE concepto_detalle_tipo AS table (id_concepto int, id_detalle_concepto int, detalle_concepto varchar(255), fecha date, monto decimal )");
            // Requires values for id_concepto, moneda, tipo, identificacion, both retention flags,
            // método_pago and estado; every other column may be left empty.
            migrationBuilder.Sql("CREATE TYPE concepto_tipo AS table ( id_concepto int not null, id_proyecto bigint null, fecha datetime null, moneda varchar(10) not null, cambio numeric null, monto_concepto numeric null, concepto varchar(MAX) null, tipo varchar(2) not null, identificacion varchar(12) not null, retencion bit not null, porcentaje_retencion numeric null, retencion_venta bit not null, modificado datetime null, método_pago varchar(35) not null, fecha_pago datetime null, detalle varchar(MAX) null, fecha_proveeduria datetime null, estado varchar(25) not null)");
            // Stamps modificado with the current time and sets metodo_pago and estado to
            // 'pendiente'. It inserts the Referencia row with an empty observacion, then uses
            // scope_identity so the concepto row links to the reference inserted in this same
            // scope. Details are copied with a set-based insert-select, so an empty detail table
            // inserts no detail rows.
            migrationBuilder.Sql(@"CREATE PROCEDURE guardar_gasto
@concepto_base concepto_tipo readonly,
@concepto_detalle concepto_detalle_tipo readonly,
@id_concepto int output,
@identificacion varchar(12),
@id_proyecto bigint,
@fecha datetime,
@moneda varchar(10),
@cambio decimal,
@monto_concepto decimal,
@concepto varchar(MAX),
@tipo varchar(2),
@retencion bit,
@porcentaje_retencion numeric,
@retencion_venta bit
AS
BEGIN
declare @modificado datetime
set @modificado = getdate()
declare @metodo_pago varchar(35)
set @metodo_pago = 'pendiente'
declare @estado varchar(25) = 'pendiente'
insert into Referencia (fecha, idusr, tipo, moneda, cambio, monto, concepto, id_proyecto, observacion)
values (@fecha, @identificacion,@tipo, @moneda, @cambio, @monto_concepto, @concepto, @id_proyecto, '')

declare @pid_refencia int = scope_identity()

insert into concepto(id_concepto, fecha, moneda, cambio, monto_concepto, concepto, tipo, identificacion, retencion, porcentaje_retencion, retencion_venta, modificado, metodo_pago, estado, pid_refencia, pid_proyecto)
values(@id_concepto, @fecha, @moneda, @cambio, @monto_concepto, @concepto, @tipo, @identificacion, @retencion, @porcentaje_retencion, @retencion_venta, @modificado, @metodo_pago, @estado, @pid_refencia, @id_proyecto)

insert into concepto_detalle(id_concepto, detalle_concepto, fecha, monto) select id_concepto, detalle_concepto, fecha, monto from @concepto_detalle
END");
            // The referencia update changes a row only when pid and idusr both match and anulo is
            // not 2, so rows for other users are left unchanged. The concepto update is filtered
            // only by pid_refencia and refreshes modificado to the current time.
            migrationBuilder.Sql(@"CREATE PROCEDURE editar_gasto @modificar_referencia concepto_tipo readonly,
@identificacion varchar(12),
@pid_refencia int,
@moneda varchar(10),
@cambio decimal,
@monto_concepto decimal,
@concepto varchar(MAX),
@retencion bit,
@retencion_ventas bit,
@retencion_porcentaje numeric,
@tipo varchar(2),
@id_proyecto bigint,
@metodo_pago varchar(35),
@fecha_pago datetime,
@detalle varchar(MAX),
@fecha_proveeduria datetime
AS
BEGIN
declare @modificado datetime
 set @modificado = getdate()
 update referencia set
        idusr = @identificacion, 
        tipo = @tipo, 
        moneda = @moneda,
        cambio = @cambio, 
        monto = @monto_concepto, 
        concepto = @concepto, 
        id_proyecto = @id_proyecto
        where pid = @pid_refencia and idusr = @identificacion and anulo <> 2


            update concepto set
        cambio = @cambio, 
        monto  = @monto_concepto, 
        concepto = @concepto, 
        tipo = @tipo, 
        identificacion = @identificacion, 
        modificado = @modificado, 
        metodo_pago = @metodo_pago, 
        fecha_pago = @fecha_pago, 
        detalle = @detalle,
        fecha_proveeduria = @fecha_proveeduria,
        id_proyecto = @id_proyecto 
        where pid_refencia = @pid_refencia
END");
        }
        /// <summary>
        /// Drops the two procedures first, because a type cannot be dropped while a procedure
        /// parameter still uses it, and then the two types.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP PROCEDURE editar_gasto");
            migrationBuilder.Sql("DROP PROCEDURE guardar_gasto");
            migrationBuilder.Sql("DROP TYPE concepto_tipo");
            migrationBuilder.Sql("DROP TYPE concepto_detalle_tipo");
        }
    }
}
