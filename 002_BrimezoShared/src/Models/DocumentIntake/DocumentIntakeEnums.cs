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
    Failed,

    // Otros nombres de los mismos valores.
    Received = Queued,
    Classified = Completed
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

    OtherDocument,

    // Otros nombres de los mismos valores.
    NonInvoiceTicket = PurchaseTicketPendingInvoice,
    Invoice = InvoiceCfdi,
    FuelInvoice = FuelCfdi,
    PendingFuelInvoice = FuelTicketPendingInvoice,
    FuelNonInvoice = FuelTicketPendingInvoice,
    PendingInvoice = PurchaseTicketPendingInvoice,
    PaymentReceipt = PaymentProof,
    DeliveryNote = DeliveryOrPackingSlip,
    Other = OtherDocument
}
