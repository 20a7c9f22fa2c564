namespace Brimezo.Server.Objects.CFDI
{
    /// <summary>
    /// Respuesta del servicio de consulta de estado de CFDI del SAT. Con <see cref="Success"/> en
    /// false solo <see cref="Error"/> trae información.
    /// </summary>
    public class SatConsultaResult
    {
        public Guid Uuid { get; set; }
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? CodigoEstatus { get; set; }
        public string? Estado { get; set; }
        public string? EsCancelable { get; set; }
        public string? EstatusCancelacion { get; set; }
    }
}
