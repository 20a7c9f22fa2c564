/*
 * Makes the Dim text columns of CFDImetadata that have a source value in the row computed columns of
 * that value (as ApplicationDbContext declares them), so every row, already written or new, holds
 * them for the CFDI listing's search. SQL Server turns a column into a computed one by dropping it and
 * adding it again; Down gives back the plain nvarchar(max) columns, empty.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations;

[DbContext(typeof(ApplicationDbContext))]
[Migration("20261217120000_CFDImetadataDimCalculadas")]
public class CFDImetadataDimCalculadas : Migration
{
    private static readonly (string Columna, string Sql)[] Columnas =
    [
        ("DimSerie", "[Serie]"), ("DimFolio", "[Folio]"), ("DimTipoDeComprobante", "[TipoDeComprobante]"),
        ("DimFormaPago", "[FormaPago]"), ("DimMetodoPago", "[MetodoPago]"), ("DimMoneda", "[Moneda]"),
        ("DimTotal", "CONVERT(nvarchar(40), [Total])"), ("DimFechaEmision", "CONVERT(nvarchar(30), [FechaEmision], 126)"),
        ("Emisor_DimNombre", "[Emisor_Nombre]"), ("Receptor_DimNombre", "[Receptor_Nombre]"),
    ];

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        foreach (var (columna, sql) in Columnas)
            migrationBuilder.AlterColumn<string>(name: columna, table: "CFDImetadata", type: "nvarchar(max)", nullable: true, computedColumnSql: sql,
                oldClrType: typeof(string), oldType: "nvarchar(max)", oldNullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        foreach (var (columna, sql) in Columnas)
            migrationBuilder.AlterColumn<string>(name: columna, table: "CFDImetadata", type: "nvarchar(max)", nullable: true,
                oldClrType: typeof(string), oldType: "nvarchar(max)", oldNullable: true, oldComputedColumnSql: sql);
    }
}
