/*
 * Location of a stored message copy, given as a URL and a key.
 */
namespace Brimezo.Shared.Models.Correos;

public class Storage
{
    public string? url { get; set; }
    public string? key { get; set; }
}
