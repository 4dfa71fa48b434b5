/*
 * Signs and verifies with ECDSA on the P-256 curve through BouncyCastle, behind the .NET ECDsa
 * base class, so callers can use the usual SignData and VerifyData. A key comes from Create, which
 * generates a new pair; from ImportFromPem, which takes a private key and derives its public
 * point; or from ImportSubjectPublicKeyInfo, which takes a public key only, after which the
 * instance can only verify. Signatures are 64 bytes: r then s, each 32 bytes big-endian. The base
 * class hashes data through the HashData overrides, which accept only SHA-256.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Torvizo.Shared;

/// <summary>ECDSA P-256 con SHA-256 su BouncyCastle: Mono non ha ECDsa.Create() e net48 non ha
/// ImportSubjectPublicKeyInfo. Firma nella forma IEEE P1363 (r‖s, 64 byte) come fa .NET.
/// CommandSigning e SelfUpdate, nello stesso namespace, la usano con il nome ECDsa.</summary>
public sealed class ECDsa : System.Security.Cryptography.ECDsa
{
    static readonly X9ECParameters Curve = NistNamedCurves.GetByName("P-256");
    /// <summary>
    /// Every key held by this class, generated or imported, is bound to this one domain, which
    /// carries the P-256 OID together with the curve.
    /// </summary>
    static readonly ECDomainParameters Domain = new ECNamedDomainParameters(NistNamedCurves.GetOid("P-256"), Curve);

    ECPrivateKeyParameters? _private;
    ECPublicKeyParameters? _public;

    ECDsa() => KeySizeValue = 256;

    /// <summary>Una chiave P-256 nuova; Import* la sostituisce.</summary>
    public static new ECDsa Create()
    {
        var ec = new ECDsa();
        var gen = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        ec._private = (ECPrivateKeyParameters)pair.Private;
        ec._public = (ECPublicKeyParameters)pair.Public;
        return ec;
    }

    public void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
    {
        try
        {
            _public = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(source);
        }
        catch (Exception e) when (e is not CryptographicException)
        {
            throw new CryptographicException("chiave pubblica non valida", e);
        }
        // Any private key held before is dropped, so SignHash throws until a PEM private key is
        // imported.
        _private = null;
        bytesRead = source.Length;
    }

    public byte[] ExportSubjectPublicKeyInfo() =>
        Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_public).GetDerEncoded();

    /// <summary>Chiave privata in PEM ("EC PRIVATE KEY" o "PRIVATE KEY").</summary>
    public void ImportFromPem(string pem)
    {
        object read;
        try { read = new PemReader(new StringReader(pem)).ReadObject(); }
        catch (Exception e) { throw new CryptographicException("PEM non valido", e); }
        var key = read switch
        {
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair pair => pair.Private,
            ECPrivateKeyParameters p => p,
            _ => null,
        } as ECPrivateKeyParameters ?? throw new CryptographicException("il PEM non contiene una chiave EC privata");
        // Only the scalar D is kept, bound to the P-256 domain; the public point is recomputed as
        // D·G in affine form, so the two halves of the pair always match.
        _private = new ECPrivateKeyParameters(key.D, Domain);
        _public = new ECPublicKeyParameters(Domain.G.Multiply(key.D).Normalize(), Domain);
    }

    public override byte[] SignHash(byte[] hash)
    {
        if (_private == null) throw new CryptographicException("manca la chiave privata");
        // The nonce is derived with HMAC-SHA256 from the key and the hash, so the same key and
        // hash always give the same signature.
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Org.BouncyCastle.Crypto.Digests.Sha256Digest()));
        signer.Init(true, _private);
        var rs = signer.GenerateSignature(hash);
        var result = new byte[64];
        // ToByteArrayUnsigned drops leading zero bytes, so each half is right-aligned in its
        // 32-byte slot: an r of 31 bytes is copied at offset 1, and result[0] stays 0.
        rs[0].ToByteArrayUnsigned().CopyTo(result, 32 - rs[0].ToByteArrayUnsigned().Length);
        rs[1].ToByteArrayUnsigned().CopyTo(result, 64 - rs[1].ToByteArrayUnsigned().Length);
        return result;
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (_public == null) throw new CryptographicException("manca la chiave pubblica");
        // A signature of any other length gives false rather than an exception.
        if (signature.Length != 64) return false;
        var signer = new ECDsaSigner();
        signer.Init(false, _public);
        // Both halves are read as unsigned big-endian numbers (sign 1): r from bytes 0–31 and s
        // from bytes 32–63.
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256) throw new CryptographicException("solo SHA-256");
        using var sha = SHA256.Create();
        return sha.ComputeHash(data, offset, count);
    }

    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256) throw new CryptographicException("solo SHA-256");
        using var sha = SHA256.Create();
        return sha.ComputeHash(data);
    }

    public override string SignatureAlgorithm => "ECDsa";
    public override string? KeyExchangeAlgorithm => null;
}
