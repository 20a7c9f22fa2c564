/*
 * Catalog codes that XML serialization writes and reads as the three-digit strings in XmlEnum, not
 * as the member names.
 */
namespace Brimezo.Shared.Models.CFDI33;

[System.SerializableAttribute()]
public enum c_Impuesto {
    [System.Xml.Serialization.XmlEnumAttribute("001")]
    Item001,
    
    [System.Xml.Serialization.XmlEnumAttribute("002")]
    Item002,
    
    [System.Xml.Serialization.XmlEnumAttribute("003")]
    Item003,
}
