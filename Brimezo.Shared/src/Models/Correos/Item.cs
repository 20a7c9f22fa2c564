/*
 * One event record, the element type of eventResponse.items, which nests the client, message,
 * storage, delivery, flag, template and envelope objects. Each nested object is null when its key
 * is absent, so readers must check it before use.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Brimezo.Shared.Models.Correos;

public class Item
{
    public Geolocation? geolocation { get; set; }
    public IList<object>? tags { get; set; }
    
    public string? ip { get; set; }
    [Newtonsoft.Json.JsonProperty("recipient-domain")]
    public string? recipientDomain { get; set; }
    /// <summary>
    /// event is a C# keyword, so the property is named evento and its JSON key is mapped
    /// explicitly.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("event")]
    public string? evento { get; set; }
    public IList<object>? campaigns { get; set; }
    [Newtonsoft.Json.JsonProperty("user-variables")]
    public UserVariables? userVariables { get; set; }
    [Newtonsoft.Json.JsonProperty("log-level")]
    public string? logLevel { get; set; }
    /// <summary>
    /// A raw double, so fractional parts survive deserialization; nothing here turns it into a
    /// date.
    /// </summary>
    public double timestamp { get; set; }
    [Newtonsoft.Json.JsonProperty("client-info")]
    public ClientInfo? clientInfo { get; set; }
    public Message? message { get; set; }
    public string? recipient { get; set; }
    public string? id { get; set; }
    public Storage? storage { get; set; }
    [Newtonsoft.Json.JsonProperty("delivery-status")]
    public DeliveryStatus? deliveryStatus { get; set; }
    public Flags? flags { get; set; }
    public Template? template { get; set; }
    public Envelope? envelope { get; set; }
    public string? method { get; set; }
}
