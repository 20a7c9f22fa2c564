/*
 * Reports the outcome of a stamping attempt. Uuid, Serie and Folio are nullable, and Mensaje
 * carries accompanying text.
 */
namespace Brimezo.Shared.DTOs
{
    public class TimbrarNominaResultadoDTO
    {
        public bool Timbrado { get; set; }
        public string? Uuid { get; set; }
        public string? Serie { get; set; }
        public string? Folio { get; set; }
        public decimal Total { get; set; }
        public string? Mensaje { get; set; }
    }
}
