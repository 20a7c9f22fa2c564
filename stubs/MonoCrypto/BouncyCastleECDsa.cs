/*
 * Stand-in for an ECDsa public key object on Mono (see CertificateKeys.cs): key size from the curve,
 * verification handed on to BouncyCastle (signatures as r||s, as .NET's VerifyHash takes them).
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace MonoCrypto;

public sealed class BouncyCastleECDsa : ECDsa
{
    readonly ECPublicKeyParameters key;

    public BouncyCastleECDsa(ECPublicKeyParameters key)
    {
        this.key = key;
        KeySizeValue = key.Parameters.Curve.FieldSize;
        LegalKeySizesValue = [new KeySizes(KeySizeValue, KeySizeValue, 0)];
    }

    public override byte[] SignHash(byte[] hash) => throw new CryptographicException("The key has no private part.");

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (signature.Length % 2 != 0) return false;
        int half = signature.Length / 2;
        var signer = new ECDsaSigner();
        signer.Init(false, key);
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, half), new BigInteger(1, signature, half, half));
    }
}
