/*
 * Stands in for the SAT CFDI status service (ConsultaCFDIService.svc, SOAP action
 * http://tempuri.org/IConsultaCFDIService/Consulta) as SatConsultaService calls it: it reads
 * expresionImpresa (?re=&rr=&tt=&id=) from the envelope and answers CodigoEstatus, EsCancelable,
 * Estado and EstatusCancelacion from the stamps and cancellations Multifacturas holds here. As the
 * SAT does, a CFDI whose issuer, receiver or total does not match is "No Encontrado". Stamps made
 * with the demo account are answered too, so the cancellation flows can be followed here.
 */
using System.Globalization;
using System.Security;
using System.Xml.Linq;
using Microsoft.AspNetCore.WebUtilities;

namespace ServiciosExternos
{
    public static class ConsultaCfdiSat
    {
        private const string Accion = "http://tempuri.org/IConsultaCFDIService/Consulta";

        public static void Mapear(WebApplication app)
        {
            app.MapPost("/sat/ConsultaCFDIService.svc", async (HttpRequest request, Timbres timbres) =>
            {
                var cuerpo = await new StreamReader(request.Body).ReadToEndAsync();
                if (request.Headers["SOAPAction"].ToString().Trim('"') != Accion)
                    return Falla("La acción SOAP no es " + Accion);
                string expresion;
                try
                {
                    expresion = XDocument.Parse(cuerpo).Descendants().FirstOrDefault(e => e.Name.LocalName == "expresionImpresa")?.Value;
                }
                catch (System.Xml.XmlException) { return Falla("El sobre SOAP no es XML válido."); }
                if (expresion == null) return Falla("Falta expresionImpresa.");

                var q = QueryHelpers.ParseQuery(expresion.StartsWith('?') ? expresion : "?" + expresion);
                Timbre timbre = null;
                if (Guid.TryParse(q["id"], out var uuid)
                    && timbres.PorUuid.TryGetValue(uuid, out var t)
                    && string.Equals(t.RfcEmisor, q["re"], StringComparison.OrdinalIgnoreCase)
                    && string.Equals(t.RfcReceptor, q["rr"], StringComparison.OrdinalIgnoreCase)
                    && decimal.TryParse(q["tt"], NumberStyles.Number, CultureInfo.InvariantCulture, out var total)
                    && total == t.Total)
                    timbre = t;

                // Every CFDI that is found is answered as cancelable without acceptance, and a
                // cancelled one as cancelled without acceptance. The SAT service itself also
                // answers with acceptance or not cancelable, depending on the CFDI.
                var (codigo, esCancelable, estado, estatus) = timbre == null
                    ? ("N - 602: Comprobante no encontrado.", "", "No Encontrado", "")
                    : timbre.Cancelado
                        ? ("S - Comprobante obtenido satisfactoriamente.", "Cancelable sin aceptación", "Cancelado", "Cancelado sin aceptación")
                        : ("S - Comprobante obtenido satisfactoriamente.", "Cancelable sin aceptación", "Vigente", "");
                string Elemento(string nombre, string valor) =>
                    valor.Length == 0 ? $"<a:{nombre}/>" : $"<a:{nombre}>{SecurityElement.Escape(valor)}</a:{nombre}>";
                var respuesta =
                    "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                    "<ConsultaResponse xmlns=\"http://tempuri.org/\"><ConsultaResult xmlns:a=\"http://schemas.datacontract.org/2004/07/Sat.Cfdi.Negocio.ConsultaCfdi.Servicio\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                    Elemento("CodigoEstatus", codigo) + Elemento("EsCancelable", esCancelable) + Elemento("Estado", estado) +
                    Elemento("EstatusCancelacion", estatus) +
                    "</ConsultaResult></ConsultaResponse></s:Body></s:Envelope>";
                return Results.Text(respuesta, "text/xml; charset=utf-8");
            });
        }

        private static IResult Falla(string mensaje) => Results.Text(
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><faultcode>s:Client</faultcode>" +
            $"<faultstring>{SecurityElement.Escape(mensaje)}</faultstring></s:Fault></s:Body></s:Envelope>",
            "text/xml; charset=utf-8", statusCode: 500);
    }
}
