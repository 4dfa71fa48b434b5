namespace Torvizo.Shared;

// Autenticazione "senza presidio" del PC: il tecnico DIMOSTRA di conoscere la password impostata,
// senza che questa attraversi mai la rete (challenge–response). I dettagli stanno tra chi li usa.
public static class AuthKinds
{
    public const string Challenge = "sfida";
    public const string Response = "risposta";
    public const string Result = "esito";

    // Limiti condivisi col client PC, che deve mostrare GLI STESSI errori del server: il percorso
    // che fallisce un'autenticazione non può avere regole diverse da quello che l'accetta.
    public const int MaxFieldLength = 200;
    /// <summary>
    /// DefaultIterations, at 300,000, lies inside this 100,000–2,000,000 range. Raising the minimum
    /// above it would reject keys derived with the default.
    /// </summary>
    public const int MinIterations = 100_000;
    public const int MaxIterations = 2_000_000;
}
