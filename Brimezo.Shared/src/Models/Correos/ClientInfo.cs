/*
 * Describes the mail client that opened or clicked a message, read from hyphenated JSON keys such
 * as client-name through Newtonsoft attributes; System.Text.Json ignores those attributes and
 * would expect the C# names.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Brimezo.Shared.Models.Correos;

public class ClientInfo
{
    [Newtonsoft.Json.JsonProperty("client-name")]
    public string? clientName { get; set; }
    [Newtonsoft.Json.JsonProperty("client-type")]
    public string? clientType { get; set; }
    [Newtonsoft.Json.JsonProperty("user-agent")]
    public string? userAgent { get; set; }
    [Newtonsoft.Json.JsonProperty("device-type")]
    public string? deviceType { get; set; }
    [Newtonsoft.Json.JsonProperty("client-os")]
    public string? clientOs { get; set; }
}
