namespace Brimezo.Server.Objects.CFDI
{
    /// <summary>
    /// Decide si la consulta de estado del SAT confirma que un CFDI ya está cancelado.
    /// </summary>
    public static class CFDICancellationConfirmation
    {
        /// <summary>
        /// Solo una consulta exitosa cuyo Estado es "Cancelado" confirma la cancelación; una
        /// solicitud en proceso sigue reportando "Vigente".
        /// </summary>
        public static bool IsConfirmedBySat(SatConsultaResult consulta)
            => consulta is { Success: true }
               && string.Equals(consulta.Estado?.Trim(), "Cancelado", StringComparison.OrdinalIgnoreCase);
    }
}
