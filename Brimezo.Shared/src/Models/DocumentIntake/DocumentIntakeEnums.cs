/*
 * Gives the intake job status, from Queued through Completed or Failed, and the detected document
 * kind. Unknown is 0, so an unset kind defaults to it.
 */
namespace Brimezo.Shared.Models.DocumentIntake;

public enum DocumentIntakeStatus
{
    Queued,
    Processing,
    Completed,
    Failed
}

public enum DocumentIntakeType
{
    Unknown,

    InvoiceCfdi,

    FuelTicketPendingInvoice,

    FuelCfdi,

    PurchaseTicketPendingInvoice,

    ExpenseReceipt,

    PaymentProof,

    ShippingLabel,

    DeliveryOrPackingSlip,

    OtherDocument
}
