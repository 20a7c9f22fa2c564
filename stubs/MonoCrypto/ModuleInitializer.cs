// Linked into the net48 programs that use the Mono crypto stand-in (stubs/MonoCrypto): registers it
// before the program's first line runs.
namespace MonoCrypto;

internal static class ModuleInitializer
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() => Registration.Register();
}
