/*
 * Tenant record holding optional API and secret key GUIDs, logo and style references, a company
 * title, a MongoDB path, a CFDI test-stamping flag and its clients.
 */
using Brimezo.Shared.Models.ClienteModel;

namespace Brimezo.Shared.Models.Configuraciones;
public class Inquilino
{
    public Guid InquilinoId { get; set; }
    public Guid? SecretKey { get; set; }
    public Guid? APIKey { get; set; }
    public Guid? Logo { get; set; }   
    public Guid? Estilos { get; set; }
    public string? TituloEmpresa { get; set; }
    public string? MongoDB_Ruta { get; set; }
    public bool TimbradoCfdiPruebas { get; set; }
    public virtual List<Cliente>? Clientes { get; set; }
}
