/*
 * Holds the headers of a message in an event; only message-id needs a mapped name, because the
 * other keys already match the property names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Brimezo.Shared.Models.Correos;

public class Headers
{
    [Newtonsoft.Json.JsonProperty("message-id")]
    public string? messageId { get; set; }
    public string? to { get; set; }
    public string? from { get; set; }
    public string? subject { get; set; }
}
