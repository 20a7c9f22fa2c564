/*
 * Stacking modes; Percent100 carries the EnumMember text "100%".
 */
using System.Runtime.Serialization;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum StackType
    {
        Normal,
        [EnumMember(Value = "100%")]
        Percent100
    }
}
