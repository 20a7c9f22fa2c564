/*
 * SAT tax regime catalogue (c_RegimenFiscal).
 */
namespace Brimezo.Shared.Models.Sat
{
    /// <summary>
    /// The key and its description are nullable strings, so either may be absent.
    /// </summary>
    public class RegimenFiscal
    {
        public Guid RegimenFiscalId { get; set; }
        public string? ClaveRegimenFiscal { get; set; }
        public string? Descripcion { get; set; }
    }
}
