/*
 * Runs a one-way data migration: Up runs one SQL batch that overwrites six financial columns of
 * DeliveryServiceOrder from the joined ContractItem, then resets two columns on rows with no
 * ContractItemId; Down does nothing, so copied values stay after rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260725150909_BackfillPurchaseFinancialStates")]
    public partial class BackfillPurchaseFinancialStates : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows whose ContractItemId matches no ContractItem are missed by the inner join and
            // by the NULL filter, so they keep their values; the two statements touch disjoint
            // rows, so their order doesn't matter.
            migrationBuilder.Sql(@"
UPDATE dso SET
    IsFinanciallyProcessed = ci.IsFinanciallyProcessed,
    PaymentStatus          = ci.PaymentStatus,
    DocumentType           = ci.DocumentType,
    DocumentNo             = ci.DocumentNo,
    NetValue               = ci.NetValue,
    VatValue               = ci.VatValue
FROM DeliveryServiceOrder dso
JOIN ContractItem ci ON ci.Id = dso.ContractItemId;

-- Структурни снимки (без документи), попаднали от CreateDeliveryAsync преди тази backfill —
-- нямат данни, които да се извлекат. Маркираме ги явно, за да може оператор да ги пренареди.
UPDATE dso SET
    IsFinanciallyProcessed = 0,
    PaymentStatus          = 0
FROM DeliveryServiceOrder dso
WHERE dso.ContractItemId IS NULL;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // backfill; rollback не връща предишно съдържание.
        }
    }
}
