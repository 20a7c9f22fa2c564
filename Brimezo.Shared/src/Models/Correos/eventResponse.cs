/*
 * Top-level event query result: one page of Item records plus its paging links.
 */
namespace Brimezo.Shared.Models.Correos;

public class eventResponse
{
    public IList<Item>? items { get; set; }
    public Paging? paging { get; set; }
    
}
