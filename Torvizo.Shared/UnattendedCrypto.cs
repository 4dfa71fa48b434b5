using System.Security.Cryptography;
using System.Text;

namespace Torvizo.Shared;

// Autenticazione "senza presidio" del PC: il tecnico DIMOSTRA di conoscere la password impostata,
// senza che questa attraversi mai la rete (challenge–response). La chiave è derivata con PBKDF2, e
// la prova è un HMAC sulla sfida corrente: un attaccante che ascolti non può riusarla (è one-shot).
public static class UnattendedCrypto
{
    public const int DefaultIterations = 300_000;
    public const int MinPasswordLength = 12;

    // Deriva la chiave di 32 byte dalla password + sale (uguale su helper e tecnico).
    public static byte[] DeriveKey(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);

    // Prova = HMAC-SHA256(chiave, contesto + sessione + sfida). Lega la sfida a QUESTA sessione: non riusabile.
    public static byte[] Proof(byte[] key, string sessionId, byte[] nonce) =>
        HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("vh-na-1|" + sessionId + "|" + Convert.ToBase64String(nonce)));

    public static bool Verify(byte[] key, string sessionId, byte[] nonce, string proofBase64)
    {
        try
        {
            // A null proof decodes to no bytes and never matches the 32-byte HMAC. Malformed
            // Base64 returns false instead of throwing. The fixed-time comparison takes the same
            // time wherever the first difference falls.
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(proofBase64 ?? ""), Proof(key, sessionId, nonce));
        }
        catch (FormatException) { return false; }
    }

    // Una password debole vale quanto nessuna (chi sceglie abc123 su un PC aperto è scoperto per
    // primo): rifiutiamo password corte, poco varie o banali. Restituisce null se è accettabile,
    // altrimenti il motivo. Le regole stanno CONDIVISE così il client mostra lo stesso rifiuto del server.
    static readonly string[] CommonWords = { "password", "qwerty", "123456", "abcdef", "admin", "torvizo", "helper", "computer", "lanciano", "ciaociao", "amore" };

    public static string? CheckPassword(string? password)
    {
        // Length counts UTF-16 chars, so a character outside the BMP counts as 2.
        if (string.IsNullOrEmpty(password) || password.Length < MinPasswordLength)
            return $"La password deve avere almeno {MinPasswordLength} caratteri.";

        // Counts which of the four kinds are present (lower, upper, digit, other). At least 3 are
        // needed.
        int varieta = new[]
        {
            password.Any(char.IsLower), password.Any(char.IsUpper), password.Any(char.IsDigit),
            password.Any(c => !char.IsLetterOrDigit(c)),
        }.Count(k => k);
        // Length and variety are not enough on their own. "aaaaaaaaaaA1!" has 13 characters and
        // all four kinds, but only 4 distinct characters, so it is rejected.
        if (password.Distinct().Count() < 7 || varieta < 3)
            return "La password è troppo semplice: usa almeno tre tipi tra minuscole, maiuscole, numeri e simboli, con caratteri diversi.";

        // Lower-casing first means "PassWord" or "ADMIN" still match the list.
        string minuscola = password.ToLowerInvariant();
        foreach (string parola in CommonWords)
            if (minuscola.Contains(parola))
                return $"La password contiene una parola troppo comune (es. \"{parola}\"): scegline una diversa.";

        return null;
    }
}
