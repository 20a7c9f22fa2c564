/*
 * Sets up the composite primary keys and cascading foreign keys for two link tables, one joining
 * categories to product types and one joining categories to products. Each method takes the
 * builder for its table and adds one key and two foreign keys; neither keeps state, so the order
 * of calls does not matter.
 */
using Microsoft.EntityFrameworkCore.Migrations;
namespace Brimezo.Server.Migrations
{
    public partial class ClasesparaProducto : Migration
    {
        private sealed partial class TableConstraints
        {
            /// <summary>
            /// The class has no fields, so this shared instance carries nothing between calls.
            /// </summary>
            public static readonly ClasesparaProducto.TableConstraints Instance = new ClasesparaProducto.TableConstraints();
            public TableConstraints() { }
            internal void CategoriaTipodeProductosKeys(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<CategoriaTipodeProductosColumns<Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
            {
                // The key spans both columns, so a category and product type pair can appear only
                // once, while each id alone may repeat.
                table.PrimaryKey("PK_CategoriaTipodeProductos", x => new { x.CategoriaId, x.TipodeProductoId });
                // Cascade means deleting a category also deletes its link rows here; the next line
                // does the same for a deleted product type.
                table.ForeignKey(name: "FK_CategoriaTipodeProductos_Categorias_CategoriaId", column: x => x.CategoriaId, principalTable: "Categorias", principalColumn: "CategoriaId", onDelete: ReferentialAction.Cascade);
                table.ForeignKey(name: "FK_CategoriaTipodeProductos_TipodeProducto_TipodeProductoId", column: x => x.TipodeProductoId, principalTable: "TipodeProducto", principalColumn: "TipodeProductoId", onDelete: ReferentialAction.Cascade);
            }

            internal void CategoriaProductosKeys(Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.CreateTableBuilder<CategoriaProductosColumns<Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>, Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>>> table)
            {
                // The same pairing rule as CategoriaTipodeProductosKeys holds: a category and
                // product pair is rejected if repeated, and deleting either side removes its link
                // rows.
                table.PrimaryKey("PK_CategoriaProductos", x => new { x.CategoriaId, x.ProductoId });
                table.ForeignKey(name: "FK_CategoriaProductos_Categorias_CategoriaId", column: x => x.CategoriaId, principalTable: "Categorias", principalColumn: "CategoriaId", onDelete: ReferentialAction.Cascade);
                table.ForeignKey(name: "FK_CategoriaProductos_Productos_ProductoId", column: x => x.ProductoId, principalTable: "Productos", principalColumn: "ProductoId", onDelete: ReferentialAction.Cascade);
            }

        }
    }
}
