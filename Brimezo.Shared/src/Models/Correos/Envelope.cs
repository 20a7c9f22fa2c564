/*
 * SMTP envelope data: transport, sender, the sending IP read from sending-ip, and the targets as
 * one string.
 */
namespace Brimezo.Shared.Models.Correos;

public class Envelope
{
    public string? transport { get; set; }
    public string? sender { get; set; }
    [Newtonsoft.Json.JsonProperty("sending-ip")]
    
    public string? sendingIp { get; set; }
    public string? targets { get; set; }
}
