/*
 * SMTP delivery outcome for one attempt: TLS and UTF-8 use, receiving MX host, status code and
 * text, session length and attempt count.
 */
using Newtonsoft.Json;

namespace Brimezo.Shared.Models.Correos;

public class DeliveryStatus
{
    public bool tls { get; set; }
    [Newtonsoft.Json.JsonProperty("mx-host")]
    public string? mxHost { get; set; }
    public int code { get; set; }
    public string? description { get; set; }
    [Newtonsoft.Json.JsonProperty("session-seconds")]
    public double sessionSeconds { get; set; }
    public bool utf8 { get; set; }
    /// <summary>
    /// Newtonsoft matches this key exactly as spelled, so the attribute text must match the
    /// incoming JSON key.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("attemp-no")]
    public int attemptNo { get; set; }
    public string? message { get; set; }
    [Newtonsoft.Json.JsonProperty("certificate-verified")]
    public bool certificateVerified { get; set; }
}
