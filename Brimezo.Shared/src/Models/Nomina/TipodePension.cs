/*
 * Pension type: old age, work risk, disability, widowhood, or orphanhood.
 */
namespace Brimezo.Shared.Models.Nomina
{
    public enum TipodePension
    {
        PorVejez,
        PorRiesgodeTrabajo,
        PorInvalidez,
        PorViudez,
        PorOrfandad
    }
}
