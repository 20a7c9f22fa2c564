/*
 * Stands in for the Multifacturas PAC (CFDI 4.0 stamping and cancellation) under /multifacturas/api/, as
 * MultifacturasRestTimbradoService posts to it: form fields modo=JSON and json=<payload>.
 * Stamping builds the cfdi:Comprobante from the payload (factura, emisor, receptor, conceptos,
 * impuestos, CfdisRelacionados and the pagos20 or nomina12 complement), seals it with the issuer's
 * CSD from conf (cer, key, pass) over its cadena original, and adds a tfd:TimbreFiscalDigital 1.1
 * with a fresh UUID, FechaTimbrado, SelloCFD (the comprobante's Sello), and a SelloSAT signed with
 * the key this program makes at start (CertificadoSat, whose serial is NoCertificadoSAT). The
 * cadena original takes every attribute value in document order, Sello and Certificado left out.
 * Cancellation (modulo cancelacion2022, accion cancelar) marks a stamp it holds as cancelled and
 * answers with the SAT code and acuse. The stamps and cancellations are what ConsultaCfdiSat
 * answers from. PAC accounts come from Multifacturas:Usuarios (usuario:pass), by default only the
 * demo account DEMO700101XXX.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace ServiciosExternos
{
    public class Timbre
    {
        public Guid Uuid { get; set; }
        public string RfcEmisor { get; set; }
        public string RfcReceptor { get; set; }
        public decimal Total { get; set; }
        public DateTime FechaTimbrado { get; set; }
        public bool Cancelado { get; set; }
        public DateTime? FechaCancelacion { get; set; }
        public string Motivo { get; set; }
    }

    /// <summary>Los CFDI timbrados aquí y sus cancelaciones.</summary>
    public class Timbres
    {
        public ConcurrentDictionary<Guid, Timbre> PorUuid { get; } = new();
    }

    /// <summary>El certificado con el que este PAC sella los timbres (SelloSAT).</summary>
    public class CertificadoSat
    {
        /// <summary>
        /// The key and its self-signed certificate (subject CN=PAC LOCAL DE PRUEBAS) are created
        /// anew each time the process builds this singleton. So every SelloSAT here is signed by a
        /// certificate that the SAT did not issue, unlike real stamps, and stamps from an earlier
        /// run cannot be checked against the certificate of a later one.
        /// </summary>
        public RSA Llave { get; } = RSA.Create(2048);
        public string NoCertificado { get; }
        public X509Certificate2 Certificado { get; }

        public CertificadoSat()
        {
            // Como los del SAT: el número de serie son los 20 dígitos del número de certificado en ASCII.
            NoCertificado = string.Concat(Enumerable.Range(0, 20).Select(i => i == 0 ? (char)('1' + RandomNumberGenerator.GetInt32(9)) : (char)('0' + RandomNumberGenerator.GetInt32(10))));
            var nombre = new X500DistinguishedName("CN=PAC LOCAL DE PRUEBAS");
            var solicitud = new CertificateRequest(nombre, Llave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Certificado = solicitud.Create(nombre, X509SignatureGenerator.CreateForRSA(Llave, RSASignaturePadding.Pkcs1),
                DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(4), Encoding.ASCII.GetBytes(NoCertificado));
        }

        public string Sellar(string cadena) =>
            Convert.ToBase64String(Llave.SignData(Encoding.UTF8.GetBytes(cadena), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    public static class Multifacturas
    {
        private static readonly XNamespace Cfdi = "http://www.sat.gob.mx/cfd/4";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
        private static readonly XNamespace Pago20 = "http://www.sat.gob.mx/Pagos20";
        private static readonly XNamespace Nomina12 = "http://www.sat.gob.mx/nomina12";
        /// <summary>
        /// Every stamp names this one fixed RFC as RfcProvCertif, whereas a real
        /// TimbreFiscalDigital carries the RFC of the PAC that certified it.
        /// </summary>
        private const string RfcProvCertif = "AAA010101AAA";

        /// <summary>Nombres del JSON de Multifacturas que no son el atributo SAT con mayúscula inicial.</summary>
        private static readonly Dictionary<string, string> NombresSat = new(StringComparer.OrdinalIgnoreCase)
        {
            ["forma_pago"] = "FormaPago", ["metodo_pago"] = "MetodoPago", ["fecha_expedicion"] = "Fecha",
            ["tipocomprobante"] = "TipoDeComprobante", ["tipocambio"] = "TipoCambio", ["subtotal"] = "SubTotal",
            ["condicionesDePago"] = "CondicionesDePago", ["valorunitario"] = "ValorUnitario", ["id"] = "NoIdentificacion",
            ["tasa"] = "TasaOCuota", ["rfc"] = "Rfc", ["UsoCFDI"] = "UsoCFDI",
        };

        /// <summary>Orden de los atributos del comprobante según el esquema CFDI 4.0.</summary>
        private static readonly string[] OrdenComprobante =
        {
            "Version", "Serie", "Folio", "Fecha", "Sello", "FormaPago", "NoCertificado", "Certificado", "CondicionesDePago",
            "SubTotal", "Descuento", "Moneda", "TipoCambio", "Total", "TipoDeComprobante", "Exportacion", "MetodoPago",
            "LugarExpedicion", "Confirmacion"
        };

        /// <summary>Listas del JSON: el contenedor que llevan en el XML (null: ninguno) y el nombre de cada elemento.</summary>
        private static readonly Dictionary<string, (string Contenedor, string Elemento)> Repetidos = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Pagos"] = (null, "Pago"), ["DoctoRelacionado"] = (null, "DoctoRelacionado"),
            ["TrasladoDR"] = ("TrasladosDR", "TrasladoDR"), ["RetencionDR"] = ("RetencionesDR", "RetencionDR"),
            ["TrasladosP"] = ("TrasladosP", "TrasladoP"), ["RetencionesP"] = ("RetencionesP", "RetencionP"),
            ["Traslados"] = ("Traslados", "Traslado"), ["translados"] = ("Traslados", "Traslado"),
            ["Retenciones"] = ("Retenciones", "Retencion"),
            ["Percepciones"] = ("Percepciones", "Percepcion"), ["Deducciones"] = ("Deducciones", "Deduccion"),
            ["OtrosPagos"] = ("OtrosPagos", "OtroPago"), ["Incapacidades"] = ("Incapacidades", "Incapacidad"),
            ["HorasExtras"] = (null, "HorasExtra"),
        };

        public static void Mapear(WebApplication app)
        {
            app.MapPost("/multifacturas/api/", Atender);
        }

        private static async Task<IResult> Atender(HttpRequest request, Timbres timbres, CertificadoSat sat, IConfiguration configuracion)
        {
            if (!request.HasFormContentType)
                return Error("1", "Se esperaba un formulario con modo=JSON y json=<datos>.");
            var form = await request.ReadFormAsync();
            if (!string.Equals(form["modo"], "JSON", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(form["json"]))
                return Error("1", "Falta modo=JSON o el campo json.");

            JsonObject datos;
            try { datos = JsonNode.Parse(form["json"].ToString()) as JsonObject; }
            catch (System.Text.Json.JsonException ex) { return Error("1", "JSON no valido: " + ex.Message); }
            if (datos == null) return Error("1", "El campo json no es un objeto.");

            var pac = Hijo(datos, "PAC") as JsonObject;
            var usuarios = configuracion.GetSection("Multifacturas:Usuarios").Get<string[]>() ?? new[] { "DEMO700101XXX:DEMO700101XXX" };
            if (pac == null || !usuarios.Contains($"{Texto(pac, "usuario")}:{Texto(pac, "pass")}"))
                return Error("2", "Usuario o contraseña del PAC incorrectos.");

            return string.Equals(Texto(datos, "modulo"), "cancelacion2022", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Texto(datos, "accion"), "cancelar", StringComparison.OrdinalIgnoreCase)
                ? Cancelar(datos, timbres)
                : Timbrar(datos, timbres, sat);
        }

        private static IResult Timbrar(JsonObject datos, Timbres timbres, CertificadoSat sat)
        {
            if (Texto(datos, "version_cfdi") != "4.0")
                return Error("3", "Solo se timbra CFDI version 4.0.");
            var conf = Hijo(datos, "conf") as JsonObject;
            var (certificado, llave, errorCsd) = LeerCsd(Texto(conf, "cer"), Texto(conf, "key"), Texto(conf, "pass"));
            if (errorCsd != null) return Error("4", errorCsd);

            var factura = Hijo(datos, "factura") as JsonObject;
            var emisor = Hijo(datos, "emisor") as JsonObject;
            var receptor = Hijo(datos, "receptor") as JsonObject;
            var conceptos = Hijo(datos, "conceptos") as JsonArray;
            if (factura == null || emisor == null || receptor == null || conceptos == null || conceptos.Count == 0)
                return Error("5", "Faltan factura, emisor, receptor o conceptos.");

            var rfcCertificado = RfcDelCertificado(certificado);
            if (rfcCertificado != null && !string.Equals(rfcCertificado, Texto(emisor, "rfc"), StringComparison.OrdinalIgnoreCase))
                return Error("CFDI40102", $"El RFC del emisor ({Texto(emisor, "rfc")}) no corresponde al del certificado ({rfcCertificado}).");

            // Comprobante con sus atributos en el orden del esquema.
            var atributos = factura.Where(x => x.Value is JsonValue)
                .ToDictionary(x => NombreSat(x.Key), x => Valor(x.Value));
            atributos["Version"] = "4.0";
            atributos["NoCertificado"] = NoCertificado(certificado);
            atributos["Certificado"] = Convert.ToBase64String(certificado.RawData);
            var comprobante = new XElement(Cfdi + "Comprobante",
                new XAttribute(XNamespace.Xmlns + "cfdi", Cfdi.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "tfd", Tfd.NamespaceName));
            foreach (var nombre in OrdenComprobante.Where(atributos.ContainsKey).Concat(atributos.Keys.Except(OrdenComprobante)))
                if (!string.IsNullOrEmpty(atributos[nombre])) comprobante.Add(new XAttribute(nombre, atributos[nombre]));

            if (Hijo(datos, "CfdisRelacionados") is JsonObject relacionados)
            {
                var nodo = new XElement(Cfdi + "CfdiRelacionados", new XAttribute("TipoRelacion", Texto(relacionados, "TipoRelacion") ?? ""));
                foreach (var uuid in (Hijo(relacionados, "UUID") as JsonArray ?? new JsonArray()))
                    nodo.Add(new XElement(Cfdi + "CfdiRelacionado", new XAttribute("UUID", Valor(uuid))));
                comprobante.Add(nodo);
            }
            comprobante.Add(Nodo(Cfdi, "Emisor", emisor));
            comprobante.Add(Nodo(Cfdi, "Receptor", receptor));
            comprobante.Add(new XElement(Cfdi + "Conceptos", conceptos.OfType<JsonObject>().Select(c => Nodo(Cfdi, "Concepto", c))));
            if (Hijo(datos, "impuestos") is JsonObject impuestos)
                comprobante.Add(Nodo(Cfdi, "Impuestos", impuestos));

            var complemento = new XElement(Cfdi + "Complemento");
            if (Hijo(datos, "pagos20") is JsonObject pagos)
            {
                comprobante.Add(new XAttribute(XNamespace.Xmlns + "pago20", Pago20.NamespaceName));
                var nodo = new XElement(Pago20 + "Pagos", new XAttribute("Version", "2.0"));
                if (Hijo(pagos, "Totales") is JsonObject totales) nodo.Add(Nodo(Pago20, "Totales", totales));
                Escribir(nodo, Pago20, "Pagos", Hijo(pagos, "Pagos"));
                complemento.Add(nodo);
            }
            if (Hijo(datos, "nomina12") is JsonObject nomina)
            {
                comprobante.Add(new XAttribute(XNamespace.Xmlns + "nomina12", Nomina12.NamespaceName));
                var nodo = Nodo(Nomina12, "Nomina", nomina);
                nodo.ReplaceAttributes(new XAttribute("Version", "1.2"), nodo.Attributes().ToList());
                complemento.Add(nodo);
            }
            comprobante.Add(complemento);

            // Besides the version, the CSD, the issuer's RFC and these two sums, this stub checks
            // nothing before stamping, while the SAT's CFDI 4.0 rules also check the schema, the
            // catalog keys and many other amounts.
            var error = ValidarImportes(comprobante);
            if (error != null) return Error(error.Value.Codigo, error.Value.Texto);

            // Sello del emisor sobre la cadena original; el PAC comprueba que la llave corresponda al certificado.
            var cadena = CadenaOriginal(comprobante);
            var sello = llave.SignData(Encoding.UTF8.GetBytes(cadena), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!certificado.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(cadena), sello, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Error("CFDI40104", "La llave privada no corresponde al certificado del emisor.");
            var selloCfd = Convert.ToBase64String(sello);
            comprobante.SetAttributeValue("Sello", selloCfd);
            OrdenarAtributos(comprobante);

            var timbre = new Timbre
            {
                Uuid = Guid.NewGuid(),
                RfcEmisor = Texto(emisor, "rfc"),
                RfcReceptor = Texto(receptor, "rfc"),
                Total = decimal.TryParse((string)comprobante.Attribute("Total"), NumberStyles.Number, CultureInfo.InvariantCulture, out var total) ? total : 0m,
                FechaTimbrado = DateTime.Now,
            };
            var fechaTimbrado = timbre.FechaTimbrado.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            // En minúsculas, como lo buscan XmlController y el resto del servidor en Mongo.
            var uuidTexto = timbre.Uuid.ToString();
            var cadenaTfd = $"||1.1|{uuidTexto}|{fechaTimbrado}|{RfcProvCertif}|{selloCfd}|{sat.NoCertificado}||";
            complemento.Add(new XElement(Tfd + "TimbreFiscalDigital",
                new XAttribute(Xsi + "schemaLocation", "http://www.sat.gob.mx/TimbreFiscalDigital http://www.sat.gob.mx/sitio_internet/cfd/TimbreFiscalDigital/TimbreFiscalDigitalv11.xsd"),
                new XAttribute("Version", "1.1"),
                new XAttribute("UUID", uuidTexto),
                new XAttribute("FechaTimbrado", fechaTimbrado),
                new XAttribute("RfcProvCertif", RfcProvCertif),
                new XAttribute("SelloCFD", selloCfd),
                new XAttribute("NoCertificadoSAT", sat.NoCertificado),
                new XAttribute("SelloSAT", sat.Sellar(cadenaTfd))));
            timbres.PorUuid[timbre.Uuid] = timbre;

            var xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + comprobante.ToString(SaveOptions.DisableFormatting);
            return Results.Json(new JsonObject
            {
                ["codigo_mf_numero"] = 0,
                ["codigo_mf_texto"] = "OK",
                ["uuid"] = uuidTexto,
                ["archivo_xml"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)),
            });
        }

        private static IResult Cancelar(JsonObject datos, Timbres timbres)
        {
            var conf = Hijo(datos, "conf") as JsonObject;
            // The private key is opened only to prove that the password works and is then dropped,
            // so nothing in the cancellation is signed, unlike a real SAT cancellation request,
            // which is signed with the issuer's CSD.
            var (certificado, _, errorCsd) = LeerCsd(Texto(conf, "cer"), Texto(conf, "key"), Texto(datos, "password"));
            if (errorCsd != null) return Error("4", errorCsd);

            var rfc = Texto(datos, "rfc");
            var rfcCertificado = RfcDelCertificado(certificado);
            if (rfcCertificado != null && !string.Equals(rfcCertificado, rfc, StringComparison.OrdinalIgnoreCase))
                return Error("4", "El RFC no corresponde al del certificado.");
            var motivo = Texto(datos, "motivo");
            if (motivo is not ("01" or "02" or "03" or "04"))
                return Error("6", "Motivo de cancelacion no valido.");
            if (motivo == "01" && !Guid.TryParse(Texto(datos, "folioSustitucion"), out _))
                return Error("6", "El motivo 01 requiere folioSustitucion.");
            if (!Guid.TryParse(Texto(datos, "uuid"), out var uuid))
                return Error("6", "UUID no valido.");

            // Códigos del SAT: 201 solicitud aceptada, 202 previamente cancelado, 205 no existe.
            string codigoSat;
            timbres.PorUuid.TryGetValue(uuid, out var timbre);
            if (timbre == null || !string.Equals(timbre.RfcEmisor, rfc, StringComparison.OrdinalIgnoreCase))
                codigoSat = "205";
            else
            {
                lock (timbre)
                {
                    codigoSat = timbre.Cancelado ? "202" : "201";
                    if (!timbre.Cancelado)
                    {
                        timbre.Cancelado = true;
                        timbre.FechaCancelacion = DateTime.Now;
                        timbre.Motivo = motivo;
                    }
                }
            }

            var fecha = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            // This acuse carries no signature, while the SAT's cancellation acuse is a signed XML
            // document.
            var acuse = new XElement("Acuse",
                new XAttribute("Fecha", fecha), new XAttribute("RfcEmisor", rfc ?? ""),
                new XElement("Folios",
                    new XElement("UUID", uuid.ToString().ToUpperInvariant()),
                    new XElement("EstatusUUID", codigoSat)));
            var respuesta = new JsonObject
            {
                ["codigo_mf_numero"] = 0,
                ["codigo_mf_texto"] = codigoSat == "205" ? "UUID no existe" : "Solicitud de cancelacion recibida",
                ["codigo_sat"] = codigoSat,
                ["acuse"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(acuse.ToString(SaveOptions.DisableFormatting))),
            };
            // Any UUID this process stamped for that RFC is reported as cancelled at once. A real
            // cancellation may instead stay pending until the receiver accepts it, when the SAT
            // requires that acceptance for the invoice.
            if (codigoSat != "205")
            {
                respuesta["estado_sat"] = "Cancelado";
                respuesta["estatus_cancelacion"] = "Cancelado sin aceptación";
            }
            return Results.Json(respuesta);
        }

        /// <summary>SubTotal y Total como los revisa el SAT (CFDI40108, CFDI40119), salvo en pagos (P) y traslados (T).</summary>
        private static (string Codigo, string Texto)? ValidarImportes(XElement comprobante)
        {
            var tipo = (string)comprobante.Attribute("TipoDeComprobante");
            if (tipo is "P" or "T") return null;
            decimal Num(XElement e, string nombre) =>
                decimal.TryParse((string)e?.Attribute(nombre), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
            var subTotal = Num(comprobante, "SubTotal");
            var suma = comprobante.Element(Cfdi + "Conceptos").Elements(Cfdi + "Concepto").Sum(c => Num(c, "Importe"));
            if (Math.Abs(subTotal - suma) > 0.01m)
                return ("CFDI40108", $"El SubTotal {subTotal} no es la suma de los importes de los conceptos ({suma}).");
            var impuestos = comprobante.Element(Cfdi + "Impuestos");
            var esperado = subTotal - Num(comprobante, "Descuento")
                + Num(impuestos, "TotalImpuestosTrasladados") - Num(impuestos, "TotalImpuestosRetenidos");
            var total = Num(comprobante, "Total");
            if (Math.Abs(total - esperado) > 0.01m)
                return ("CFDI40119", $"El Total {total} no corresponde al subtotal menos descuentos más traslados menos retenciones ({esperado}).");
            return null;
        }

        /// <summary>Todos los valores de atributo en orden de documento, sin Sello ni Certificado.</summary>
        private static string CadenaOriginal(XElement comprobante)
        {
            // The SAT builds the cadena original with its own transformation, which takes a set
            // list of attributes for each element in a set order. Here every attribute without a
            // namespace is taken in document order instead, so the result matches the SAT's only
            // as far as the XML's attributes and their order match that transformation.
            var valores = comprobante.DescendantsAndSelf()
                .SelectMany(e => e.Attributes())
                .Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None
                    && !(a.Parent == comprobante && a.Name.LocalName is "Sello" or "Certificado"))
                .Select(a => string.Join(' ', a.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)))
                .Where(v => v.Length > 0);
            return "||" + string.Join('|', valores) + "||";
        }

        private static void OrdenarAtributos(XElement comprobante)
        {
            var atributos = comprobante.Attributes().ToList();
            comprobante.RemoveAttributes();
            comprobante.Add(atributos.Where(a => a.IsNamespaceDeclaration));
            comprobante.Add(atributos.Where(a => !a.IsNamespaceDeclaration)
                .OrderBy(a => Array.IndexOf(OrdenComprobante, a.Name.LocalName) is var i && i < 0 ? int.MaxValue : i));
        }

        /// <summary>Un objeto del JSON como elemento: valores sueltos a atributos, objetos y listas a hijos.</summary>
        private static XElement Nodo(XNamespace ns, string nombre, JsonObject objeto)
        {
            var elemento = new XElement(ns + nombre);
            foreach (var (clave, valor) in objeto)
            {
                if (valor is JsonValue)
                {
                    var texto = Valor(valor);
                    if (!string.IsNullOrEmpty(texto)) elemento.Add(new XAttribute(NombreSat(clave), texto));
                }
                else if (valor != null)
                    Escribir(elemento, ns, clave, valor);
            }
            return elemento;
        }

        private static void Escribir(XElement padre, XNamespace ns, string clave, JsonNode valor)
        {
            if (!Repetidos.TryGetValue(clave, out var lista))
            {
                if (valor is JsonObject objeto) padre.Add(Nodo(ns, NombreSat(clave), objeto));
                return;
            }
            // Listas como arreglo JSON, o como objeto con claves "0", "1"... (y atributos del contenedor).
            var destino = padre;
            if (lista.Contenedor != null)
            {
                destino = new XElement(ns + lista.Contenedor);
                padre.Add(destino);
            }
            IEnumerable<JsonNode> elementos = valor as JsonArray;
            if (valor is JsonObject conClaves)
            {
                foreach (var (c, v) in conClaves.Where(x => x.Value is JsonValue && !int.TryParse(x.Key, out _)))
                    destino.Add(new XAttribute(NombreSat(c), Valor(v)));
                elementos = conClaves.Where(x => int.TryParse(x.Key, out _)).Select(x => x.Value);
            }
            foreach (var elemento in (elementos ?? Enumerable.Empty<JsonNode>()).OfType<JsonObject>())
                destino.Add(Nodo(ns, lista.Elemento, elemento));
        }

        private static (X509Certificate2 Certificado, RSA Llave, string Error) LeerCsd(string cer, string key, string pass)
        {
            if (string.IsNullOrWhiteSpace(cer) || string.IsNullOrWhiteSpace(key) || pass == null)
                return (null, null, "Faltan el certificado, la llave o su contraseña (conf).");
            X509Certificate2 certificado;
            try { certificado = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(cer)); }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            { return (null, null, "El certificado (cer) no es valido."); }
            if (certificado.NotAfter < DateTime.Now || certificado.NotBefore > DateTime.Now)
                return (null, null, "El certificado del emisor no esta vigente.");
            var llave = RSA.Create();
            try
            {
                var bytes = Convert.FromBase64String(key);
                var texto = Encoding.ASCII.GetString(bytes);
                if (texto.StartsWith("-----BEGIN", StringComparison.Ordinal)) llave.ImportFromEncryptedPem(texto, pass);
                else llave.ImportEncryptedPkcs8PrivateKey(pass, bytes, out _);
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
            { return (null, null, "No se pudo abrir la llave privada con la contraseña dada."); }
            return (certificado, llave, null);
        }

        /// <summary>El SAT pone "RFC / CURP" en x500UniqueIdentifier (2.5.4.45); null si el certificado no lo trae.</summary>
        private static string RfcDelCertificado(X509Certificate2 certificado)
        {
            foreach (var rdn in certificado.SubjectName.EnumerateRelativeDistinguishedNames())
                if (rdn.GetSingleElementType().Value == "2.5.4.45")
                    return rdn.GetSingleElementValue()?.Split('/')[0].Trim();
            return null;
        }

        /// <summary>Serie del certificado: los 20 dígitos en ASCII de los certificados del SAT, o la serie en hexadecimal.</summary>
        private static string NoCertificado(X509Certificate2 certificado)
        {
            var serie = Convert.FromHexString(certificado.SerialNumber);
            return serie.All(b => b is >= (byte)'0' and <= (byte)'9') ? Encoding.ASCII.GetString(serie) : certificado.SerialNumber;
        }

        private static string NombreSat(string clave) =>
            NombresSat.TryGetValue(clave, out var nombre) ? nombre : char.ToUpperInvariant(clave[0]) + clave[1..];

        private static JsonNode Hijo(JsonObject objeto, string clave) =>
            objeto?.FirstOrDefault(x => string.Equals(x.Key, clave, StringComparison.OrdinalIgnoreCase)).Value;

        private static string Texto(JsonObject objeto, string clave) => Hijo(objeto, clave) is JsonValue v ? Valor(v) : null;

        private static string Valor(JsonNode nodo) =>
            nodo is JsonValue v && v.TryGetValue<string>(out var s) ? s : nodo?.ToJsonString();

        private static IResult Error(string codigo, string texto) =>
            Results.Json(new JsonObject { ["codigo_mf_numero"] = codigo, ["codigo_mf_texto"] = texto });
    }
}
