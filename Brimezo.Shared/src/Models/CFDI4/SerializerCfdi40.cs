/*
 * Writes a CFDI 4.0 Comprobante back to XML text with the SAT prefixes (cfdi, tfd, pago20), as
 * stored documents are downloaded.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Brimezo.Shared.Models.CFDI4
{
    public static class SerializerCfdi40
    {
        /// <summary>
        /// The serializer is built once and reused, because constructing an XmlSerializer generates
        /// code for the type. Its Serialize method can be called from several threads.
        /// </summary>
        private static readonly XmlSerializer Serializador = new(typeof(Comprobante));

        public static string SerializeDocument(Comprobante comprobante)
        {
            if (comprobante == null) throw new ArgumentNullException(nameof(comprobante));

            var prefijos = new XmlSerializerNamespaces();
            prefijos.Add("cfdi", "http://www.sat.gob.mx/cfd/4");
            prefijos.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            prefijos.Add("tfd", "http://www.sat.gob.mx/TimbreFiscalDigital");
            // The pago20 prefix is declared only when some complement holds Pagos, so a plain
            // invoice carries no unused namespace declaration.
            if (comprobante.Complemento?.Any(c => c?.Pagos != null) == true)
                prefijos.Add("pago20", "http://www.sat.gob.mx/Pagos20");

            // UTF8Encoding(false) writes no byte-order mark, so the decoded string starts at the
            // XML declaration.
            var ajustes = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };
            using var ms = new MemoryStream();
            using (var writer = XmlWriter.Create(ms, ajustes))
            {
                Serializador.Serialize(writer, comprobante, prefijos);
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
