/*
 * OCR job status for shipping labels; Queued is 0, the default.
 */
namespace Brimezo.Shared.Models.Ocr;

public enum ShippingLabelOcrJobStatus
{
    Queued,
    Processing,
    Succeeded,
    Failed
}
