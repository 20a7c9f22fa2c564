/*
 * Names the template a message was sent with, if any.
 */
namespace Brimezo.Shared.Models.Correos;

public class Template
{
    public string? name { get; set; }
}
