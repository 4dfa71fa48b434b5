using System.Security.Cryptography;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Il lato del PC della prova della password non presidiata: a ogni richiesta una sfida nuova
/// (sale, iterazioni e un nonce mai usato), la risposta si controlla per quella sessione sola.
/// Dopo troppe risposte sbagliate l'accesso resta bloccato per 15 minuti.
/// </summary>
internal sealed class UnattendedChallenge(UnattendedConfig config)
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(15);

    private readonly Dictionary<string, byte[]> _nonces = [];
    private int _failures;
    private DateTimeOffset _lockedUntil;

    private bool Locked => DateTimeOffset.UtcNow < _lockedUntil;
    private static AuthMessage Blocked => new(AuthKinds.Result, Proof: "bloccato");

    /// <summary>La sfida per una richiesta in arrivo, o l'esito "bloccato" se l'accesso è bloccato.</summary>
    public AuthMessage Challenge(string sessionId)
    {
        if (Locked)
            return Blocked;
        var nonce = RandomNumberGenerator.GetBytes(32);
        lock (_nonces) _nonces[sessionId] = nonce;
        return new AuthMessage(AuthKinds.Challenge, Convert.ToBase64String(config.Salt!), config.Iterations, Convert.ToBase64String(nonce));
    }

    /// <summary>
    /// Controlla la risposta: true apre la sessione; altrimenti l'esito da mandare al tecnico
    /// (null se la risposta non riguarda una sfida aperta). Ogni sfida vale una risposta sola.
    /// </summary>
    public (bool Open, AuthMessage? Reply) Answer(string sessionId, AuthMessage message)
    {
        byte[]? nonce;
        lock (_nonces)
        {
            if (message.Kind != AuthKinds.Response || !_nonces.Remove(sessionId, out nonce))
                return (false, null);
        }
        if (Locked)
            return (false, Blocked);
        if (UnattendedCrypto.Verify(config.Key!, sessionId, nonce, message.Proof))
        {
            _failures = 0;
            return (true, null);
        }
        if (++_failures >= MaxFailures)
        {
            _failures = 0;
            _lockedUntil = DateTimeOffset.UtcNow + LockTime;
            LocalSessionLog.Write("Accesso non presidiato bloccato per 15 minuti: troppe password sbagliate");
            return (false, Blocked);
        }
        return (false, new AuthMessage(AuthKinds.Result));
    }
}
