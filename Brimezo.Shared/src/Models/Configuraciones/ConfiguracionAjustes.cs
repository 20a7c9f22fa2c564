/*
 * Join row tying a settings container to one Concepto, with a copy of the concept type stored
 * beside it.
 */
namespace Brimezo.Shared.Models.Configuraciones;

public class ConfiguracionAjustes
{
    public Guid ConfiguraciondelSistemaId { get; set; }
    public Guid ConceptoId { get; set; }
    public TipoDeConcepto TipoConcepto { get; set; }

    public virtual ConfiguraciondelSistema ConfiguraciondelSistema { get; set; }
    public virtual Concepto Concepto { get; set; }
}
