/*
 * Queries the tax authority's public SOAP service for the current status of one invoice.
 * ConsultarAsync checks the UUID and builds the printed-expression query string from the two tax
 * IDs, the total and the UUID. It wraps that string in a SOAP envelope and posts it with the
 * SOAPAction header. The reply is not parsed as XML; Extract pulls each status field out of the
 * raw body by element name. Every failure is reported through Success and Error on the returned
 * result rather than thrown.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Objects.CFDI
{
    /// <summary>
    /// Cliente HTTP del servicio SOAP público del SAT:
    /// <c>https://consultaqr.facturaelectronica.sat.gob.mx/ConsultaCFDIService.svc</c>
    ///
    /// Devuelve el estatus vigente actual de un CFDI dado el UUID, RFCs y total.
    /// No requiere e.firma — el servicio es público.
    /// </summary>
    public class SatConsultaService : ISatConsultaService
    {
        private const string EndpointUrl = "https://consultaqr.facturaelectronica.sat.gob.mx/ConsultaCFDIService.svc";
        private const string SoapAction = "http://tempuri.org/IConsultaCFDIService/Consulta";

        private readonly HttpClient _http;
        private readonly string _endpoint;

        public SatConsultaService(HttpClient http, IConfiguration configuration)
        {
            _http = http;
            // Sat:ConsultaCfdiUrl apunta el servicio a otro host (p. ej. el sustituto local).
            _endpoint = configuration["Sat:ConsultaCfdiUrl"] ?? EndpointUrl;
        }

        public async Task<SatConsultaResult> ConsultarAsync(
            string rfcEmisor,
            string rfcReceptor,
            decimal total,
            string uuid,
            CancellationToken cancellationToken = default)
        {
            var result = new SatConsultaResult();
            // Checked before any network call; an invalid UUID returns at once and leaves Uuid
            // unset.
            if (!Guid.TryParse(uuid, out var uuidGuid))
            {
                result.Success = false;
                result.Error = "UUID inválido";
                return result;
            }
            result.Uuid = uuidGuid;

            try
            {
                var expresion = BuildExpresionImpresa(rfcEmisor, rfcReceptor, total, uuid);
                var soap = BuildSoapEnvelope(expresion);

                using var content = new StringContent(soap, Encoding.UTF8, "text/xml");
                // Replaces the content type with the exact text "text/xml; charset=utf-8", added
                // without header validation.
                content.Headers.Remove("Content-Type");
                content.Headers.TryAddWithoutValidation("Content-Type", "text/xml; charset=utf-8");

                using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
                {
                    Content = content
                };
                request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{SoapAction}\"");

                using var response = await _http.SendAsync(request, cancellationToken);
                var body = await response.Content.ReadAsStringAsync(cancellationToken);

                // The body is read before the status check, but a non-success response keeps only
                // its numeric code, such as "HTTP 500", as the error.
                if (!response.IsSuccessStatusCode)
                {
                    result.Success = false;
                    result.Error = $"HTTP {(int)response.StatusCode}";
                    return result;
                }

                // Any field missing from the reply comes back null while Success is still true.
                result.CodigoEstatus = Extract(body, "CodigoEstatus");
                result.Estado = Extract(body, "Estado");
                result.EsCancelable = Extract(body, "EsCancelable");
                result.EstatusCancelacion = Extract(body, "EstatusCancelacion");
                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // Catching every exception here also turns timeouts, cancellation and network
                // errors into a failed result.
                result.Success = false;
                result.Error = ex.Message;
                return result;
            }
        }

        private static string BuildExpresionImpresa(string rfcEmisor, string rfcReceptor, decimal total, string uuid)
        {
            // El SAT requiere el total con máximo 6 decimales (sin redondear hacia arriba extra
            // para evitar HTTP 500 por discrepancia). Lo formateamos a 6 decimales con
            // invariant culture (punto decimal obligatorio).
            var totalStr = total.ToString("F6", CultureInfo.InvariantCulture);
            // A total of 1234.5 is sent as tt=1234.500000; the uuid goes in as the caller passed
            // it, not as the parsed Guid.
            return $"?re={rfcEmisor}&rr={rfcReceptor}&tt={totalStr}&id={uuid}";
        }

        private static string BuildSoapEnvelope(string expresionImpresa)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\">");
            sb.Append("<soap:Body>");
            sb.Append("<tem:Consulta>");
            sb.Append("<tem:expresionImpresa>");
            // HTML-encoding turns the & separators into &amp; so the query string stays valid text
            // inside the XML element.
            sb.Append(WebUtility.HtmlEncode(expresionImpresa));
            sb.Append("</tem:expresionImpresa>");
            sb.Append("</tem:Consulta>");
            sb.Append("</soap:Body>");
            sb.Append("</soap:Envelope>");
            return sb.ToString();
        }

        private static string Extract(string xml, string localName)
        {
            // Matches the element with or without a namespace prefix and captures its text up to
            // the next tag. In "<a:Estado>Vigente</a:Estado>" it captures "Vigente". Only the
            // first match is used, trimmed, and null is returned when nothing matches.
            var pattern = $@"<(?:\w+:)?{Regex.Escape(localName)}[^>]*>([^<]*)</(?:\w+:)?{Regex.Escape(localName)}>";
            var m = Regex.Match(xml, pattern, RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
    }
}
