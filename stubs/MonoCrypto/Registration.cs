/*
 * Stand-in for what Mono's class library lacks at run time: its RSA (RSACryptoServiceProvider)
 * refuses RSA-PSS, and RSACng does not exist. On Mono, Register points the "RSA" name of
 * CryptoConfig at BouncyCastleRsa, so RSA.Create() in the program's own code returns a key that
 * verifies PSS signatures. On .NET Framework for Windows nothing changes.
 */
using System.Security.Cryptography;

namespace MonoCrypto;

public static class Registration
{
    public static bool IsMono { get; } = Type.GetType("Mono.Runtime") is not null;
    static bool registered;

    public static void Register()
    {
        if (!IsMono || registered) return;
        CryptoConfig.AddAlgorithm(typeof(BouncyCastleRsa), "RSA", "System.Security.Cryptography.RSA");
        registered = true;
    }
}
