/*
 * Boolean markers on an event, each read from a hyphenated is-* JSON key; a key missing from the
 * payload leaves its value false.
 */
using Newtonsoft.Json;

namespace Brimezo.Shared.Models.Correos;

public class Flags
{
    [Newtonsoft.Json.JsonProperty("is-routed")]
    public bool isRouted { get; set; }
    [Newtonsoft.Json.JsonProperty("is-authenticated")]
    public bool isAuthenticated { get; set; }
    [Newtonsoft.Json.JsonProperty("is-amp")]
    public bool isAmp { get; set; }
    [Newtonsoft.Json.JsonProperty("is-system-test")]
    public bool isSsystemTest { get; set; }
    [Newtonsoft.Json.JsonProperty("is-test-mode")]
    public bool isTestMode  { get; set; }
}
