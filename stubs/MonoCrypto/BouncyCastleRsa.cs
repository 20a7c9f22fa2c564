/*
 * Stand-in for the RSA key object Mono lacks (one that handles RSA-PSS): an RSA whose signing and
 * verification hand on to BouncyCastle, for PKCS#1 v1.5 and PSS (salt length = hash length, as in
 * .NET). Registered for RSA.Create() by Registration.Register.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace MonoCrypto;

/// <summary>
/// Encrypt and Decrypt are not overridden, so they fall to the base RSA class, which throws. The
/// platform's RSA encrypts and decrypts.
/// </summary>
public sealed class BouncyCastleRsa : RSA
{
    RSAParameters parameters;
    RsaKeyParameters publicKey;
    RsaPrivateCrtKeyParameters privateKey;

    /// <summary>
    /// RSA.Create() in .NET makes a key pair when one is first needed. This object holds no key
    /// until ImportParameters, so exporting, signing or verifying before that throws.
    /// </summary>
    public BouncyCastleRsa()
    {
        LegalKeySizesValue = [new KeySizes(512, 16384, 8)];
        KeySizeValue = 2048;
    }

    public override string SignatureAlgorithm => "RSA";
    public override string KeyExchangeAlgorithm => "RSA";

    public override RSAParameters ExportParameters(bool includePrivateParameters)
    {
        if (publicKey is null) throw new CryptographicException("No RSA key has been imported.");
        if (includePrivateParameters && privateKey is null) throw new CryptographicException("The key has no private part.");
        var result = new RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent };
        if (includePrivateParameters)
        {
            result.D = parameters.D; result.P = parameters.P; result.Q = parameters.Q;
            result.DP = parameters.DP; result.DQ = parameters.DQ; result.InverseQ = parameters.InverseQ;
        }
        return result;
    }

    public override void ImportParameters(RSAParameters value)
    {
        if (value.Modulus is null || value.Exponent is null) throw new CryptographicException("The RSA key is incomplete.");
        publicKey = new RsaKeyParameters(false, Unsigned(value.Modulus), Unsigned(value.Exponent));
        privateKey = value.D is null ? null : new RsaPrivateCrtKeyParameters(publicKey.Modulus, publicKey.Exponent, Unsigned(value.D),
            Unsigned(value.P), Unsigned(value.Q), Unsigned(value.DP), Unsigned(value.DQ), Unsigned(value.InverseQ));
        parameters = value;
        KeySizeValue = publicKey.Modulus.BitLength;
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        var digest = Digest(hashAlgorithm);
        digest.BlockUpdate(data, offset, count);
        var hash = new byte[digest.GetDigestSize()];
        digest.DoFinal(hash, 0);
        return hash;
    }

    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
    {
        var digest = Digest(hashAlgorithm);
        var buffer = new byte[81920]; int read;
        while ((read = data.Read(buffer, 0, buffer.Length)) > 0) digest.BlockUpdate(buffer, 0, read);
        var hash = new byte[digest.GetDigestSize()];
        digest.DoFinal(hash, 0);
        return hash;
    }

    public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (privateKey is null) throw new CryptographicException("The key has no private part.");
        var signer = Signer(hashAlgorithm, padding, hash);
        signer.Init(true, privateKey);
        signer.BlockUpdate(hash, 0, hash.Length);
        return signer.GenerateSignature();
    }

    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (publicKey is null) throw new CryptographicException("No RSA key has been imported.");
        var signer = Signer(hashAlgorithm, padding, hash);
        signer.Init(false, publicKey);
        signer.BlockUpdate(hash, 0, hash.Length);
        return signer.VerifySignature(signature);
    }

    /// <summary>Signers over an already computed hash, as RSA.SignHash/VerifyHash take it.</summary>
    static ISigner Signer(HashAlgorithmName hashAlgorithm, RSASignaturePadding padding, byte[] hash)
    {
        var digest = Digest(hashAlgorithm);
        if (hash.Length != digest.GetDigestSize()) throw new CryptographicException("The hash does not match the hash algorithm.");
        if (padding == RSASignaturePadding.Pss)
            return PssSigner.CreateRawSigner(new RsaBlindedEngine(), digest, digest, digest.GetDigestSize(), PssSigner.TrailerImplicit);
        if (padding == RSASignaturePadding.Pkcs1)
            return new RsaDigestSigner(new NullDigest(), DigestOid(hashAlgorithm));
        throw new CryptographicException("Unsupported RSA signature padding.");
    }

    static IDigest Digest(HashAlgorithmName name) =>
        name == HashAlgorithmName.SHA256 ? new Sha256Digest() :
        name == HashAlgorithmName.SHA384 ? new Sha384Digest() :
        name == HashAlgorithmName.SHA512 ? new Sha512Digest() :
        name == HashAlgorithmName.SHA1 ? new Sha1Digest() :
        throw new CryptographicException("Unsupported hash algorithm: " + name.Name);

    static DerObjectIdentifier DigestOid(HashAlgorithmName name) =>
        name == HashAlgorithmName.SHA256 ? NistObjectIdentifiers.IdSha256 :
        name == HashAlgorithmName.SHA384 ? NistObjectIdentifiers.IdSha384 :
        name == HashAlgorithmName.SHA512 ? NistObjectIdentifiers.IdSha512 :
        OiwObjectIdentifiers.IdSha1;

    static BigInteger Unsigned(byte[] value) => new(1, value);
}
