/*
 * Message details in an event: its headers, attachment list and a nullable size.
 */
namespace Brimezo.Shared.Models.Correos;

public class Message
{
    public Headers? headers { get; set; }
    public IList<object>? attachments { get; set; }
    public int? size { get; set; }
}
