/*
 * SAT CFDI use catalogue (c_UsoCFDI).
 */
namespace Brimezo.Shared.Models.Sat
{
    public class UsodeCfdi
    {
        public Guid UsodeCfdiId { get; set; }
        public string? ClaveUsoCfdi { get; set; }
        public string? Descripcion { get; set; }
    }
}
