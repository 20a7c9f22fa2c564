namespace Brimezo.Shared.Models.Sua;

/// <summary>
/// Disability type valued 1 to 3, so the default 0 matches no member.
/// </summary>
public enum TipoIncapacidadSat
{
    RiesgoDeTrabajo = 1,
    EnfermedadGeneral = 2,
    MaternidadRiesgo = 3
}
