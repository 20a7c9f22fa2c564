/*
 * Rules of purchase reconciliation, without storage. Detectar compares each product line of an
 * order against what was received and invoiced and returns one unsaved DiferenciaConciliacionCompra
 * per difference beyond the tolerances, keyed by type and product so a recalculation finds the
 * same row again. PuedeAprobar demands an explicit acceptance of every difference.
 * ValidarDevolucion checks a return to the supplier against what was received, already returned
 * and what the container holds.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public static class MotorConciliacionCompra
    {
        /// <summary>
        /// Tolerances are absolute: units for quantities, money for amounts. A product invoiced or
        /// received without being ordered is always a difference.
        /// </summary>
        public static List<DiferenciaConciliacionCompra> Detectar(
            IEnumerable<LineaComparacionCompra> lineas,
            decimal toleranciaCantidad,
            decimal toleranciaMonto)
        {
            var diferencias = new List<DiferenciaConciliacionCompra>();
            if (lineas == null) return diferencias;

            foreach (var l in lineas.Where(x => x != null))
            {
                var producto = string.IsNullOrWhiteSpace(l.Producto) ? l.ProductoId.ToString() : l.Producto;

                if (l.CantidadOrdenada == 0 && (l.CantidadRecibida > 0 || l.CantidadFacturada > 0))
                {
                    diferencias.Add(Nueva(TipoDiferenciaCompra.ProductoNoOrdenado, l, $"{producto}: recibido o facturado sin estar en la orden",
                        0m, Math.Max(l.CantidadRecibida, l.CantidadFacturada), 0m, Math.Max(l.TotalRecibido, l.TotalFacturado)));
                    continue;
                }

                // Lo recibido contra lo ordenado.
                var diferenciaRecibida = l.CantidadRecibida - l.CantidadOrdenada;
                if (Math.Abs(diferenciaRecibida) > toleranciaCantidad)
                {
                    var tipo = diferenciaRecibida < 0 ? TipoDiferenciaCompra.Faltante : TipoDiferenciaCompra.Sobrante;
                    diferencias.Add(Nueva(tipo, l, $"{producto}: se ordenaron {l.CantidadOrdenada:0.####} y se recibieron {l.CantidadRecibida:0.####}",
                        l.CantidadOrdenada, l.CantidadRecibida, l.TotalOrdenado, l.TotalRecibido));
                }

                // Lo facturado contra lo recibido, solo si ya hay factura.
                if (l.CantidadFacturada > 0)
                {
                    if (Math.Abs(l.CantidadFacturada - l.CantidadRecibida) > toleranciaCantidad)
                    {
                        diferencias.Add(Nueva(TipoDiferenciaCompra.DiferenciaCantidad, l, $"{producto}: se recibieron {l.CantidadRecibida:0.####} y se facturaron {l.CantidadFacturada:0.####}",
                            l.CantidadRecibida, l.CantidadFacturada, l.TotalRecibido, l.TotalFacturado));
                    }

                    // El precio se compara por el total de lo facturado.
                    var efectoPrecio = (l.PrecioFacturado - l.PrecioOrdenado) * l.CantidadFacturada;
                    if (Math.Abs(efectoPrecio) > toleranciaMonto)
                    {
                        diferencias.Add(Nueva(TipoDiferenciaCompra.DiferenciaPrecio, l, $"{producto}: precio ordenado {l.PrecioOrdenado:0.####}, facturado {l.PrecioFacturado:0.####}",
                            l.CantidadFacturada, l.CantidadFacturada, l.PrecioOrdenado * l.CantidadFacturada, l.PrecioFacturado * l.CantidadFacturada));
                    }

                    // El impuesto esperado es el ordenado en proporción a lo facturado.
                    var impuestoEsperado = l.CantidadOrdenada == 0 ? 0m : l.ImpuestoOrdenado * l.CantidadFacturada / l.CantidadOrdenada;
                    if (Math.Abs(l.ImpuestoFacturado - impuestoEsperado) > toleranciaMonto)
                    {
                        diferencias.Add(Nueva(TipoDiferenciaCompra.DiferenciaImpuesto, l, $"{producto}: impuesto esperado {impuestoEsperado:0.##}, facturado {l.ImpuestoFacturado:0.##}",
                            l.CantidadFacturada, l.CantidadFacturada, impuestoEsperado, l.ImpuestoFacturado));
                    }
                }
            }

            return diferencias;
        }

        /// <summary>
        /// True only when every difference was explicitly accepted; no differences also approves.
        /// </summary>
        public static bool PuedeAprobar(IEnumerable<EstadoDecisionDiferencia> estados)
            => estados == null || estados.All(x => x == EstadoDecisionDiferencia.Aceptada);

        /// <summary>
        /// Throws InvalidOperationException with the reason when the return cannot be made.
        /// </summary>
        public static ValidacionDevolucionProveedor ValidarDevolucion(decimal recibido, decimal yaDevuelto, decimal solicitado, decimal enContenedor)
        {
            if (solicitado < 0)
                throw new InvalidOperationException("La cantidad a devolver no puede ser negativa.");
            var disponible = recibido - yaDevuelto;
            if (solicitado > disponible)
                throw new InvalidOperationException($"No se pueden devolver {solicitado:0.####}: de lo recibido ({recibido:0.####}) solo quedan {disponible:0.####} por devolver.");
            if (solicitado > enContenedor)
                throw new InvalidOperationException($"No se pueden devolver {solicitado:0.####}: el contenedor solo tiene {enContenedor:0.####}.");

            return new ValidacionDevolucionProveedor(recibido, yaDevuelto + solicitado);
        }

        private static DiferenciaConciliacionCompra Nueva(TipoDiferenciaCompra tipo, LineaComparacionCompra linea, string descripcion,
            decimal cantidadEsperada, decimal cantidadReal, decimal montoEsperado, decimal montoReal) => new()
        {
            Clave = $"{tipo}:{linea.ProductoId}",
            Tipo = tipo,
            ProductoId = linea.ProductoId,
            Descripcion = descripcion,
            CantidadEsperada = cantidadEsperada,
            CantidadReal = cantidadReal,
            MontoEsperado = montoEsperado,
            MontoReal = montoReal
        };
    }

    /// <summary>
    /// What a product's returns add up to after a validated return.
    /// </summary>
    public record ValidacionDevolucionProveedor(decimal Recibido, decimal Devuelto)
    {
        /// <summary>Lo devuelto no pasa de lo recibido.</summary>
        public bool DevolucionDentroDelMargen() => Devuelto <= Recibido;
    }
}
