/*
 * Focus targets for a control: none, itself, its first child or its last child.
 */
namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores para transiciones de un control
    /// </summary>
    public enum DefaultFocus
    {
        None,
        Element,
        FirstChild,
        LastChild
    }
}
