/*
 * SAT catalogue c_TipoDeComprobante of CFDI 3.3: I ingreso, E egreso, T traslado, N nómina,
 * P pago. XML serialization reads and writes the one-letter codes.
 */
namespace Brimezo.Shared.Models.CFDI33;

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlType(Namespace = "http://www.sat.gob.mx/sitio_internet/cfd/catalogos")]
public enum c_TipoDeComprobante
{
    I,
    E,
    T,
    N,
    P
}
