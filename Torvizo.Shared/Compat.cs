using System.Security.Cryptography;

namespace Torvizo.Shared;

// Membri di .NET 5+ che né net48 né Polyfill danno, nella forma in cui i file li chiamano.
internal static class CryptoCompat
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations,
            HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return kdf.GetBytes(outputLength);
        }
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }
}
