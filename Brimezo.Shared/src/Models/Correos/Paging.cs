/*
 * Links to the previous, first, last and next pages of an event listing, held as strings.
 */
namespace Brimezo.Shared.Models.Correos;

public class Paging
{
    public string? previous { get; set; }
    public string? first { get; set; }
    public string? last { get; set; }
    public string? next { get; set; }
}
