using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Torvizo.Desktop;

/// <summary>
/// Una sola istanza per profilo: la prima tiene una porta locale (solo loopback) ricavata dal
/// profilo; le successive non la ottengono, le mandano le loro opzioni e si chiudono.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private readonly TcpListener? _listener;
    private readonly int _port;

    public bool IsFirst => _listener is not null;

    public SingleInstance(string profile)
    {
        // Stessa porta per lo stesso profilo in ogni processo; profili diversi ne hanno di diverse.
        var hash = 0u;
        foreach (var c in "Torvizo." + profile) hash = hash * 31 + c;
        _port = 40000 + (int)(hash % 9000);
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            _listener = listener;
        }
        catch (SocketException) { } // Porta già presa: c'è già un'istanza.
    }

    public void ForwardToFirst(StartupOptions options)
    {
        try
        {
            using var client = new TcpClient();
            if (!client.ConnectAsync(IPAddress.Loopback, _port).Wait(5000)) return;
            var bytes = Encoding.UTF8.GetBytes(options.ToJson());
            client.GetStream().Write(bytes, 0, bytes.Length);
        }
        catch { } // La prima istanza si sta chiudendo: niente da inoltrare.
    }

    /// <summary>Chiama <paramref name="received"/> (da un thread di fondo) per ogni istanza successiva.</summary>
    public void Listen(Action<StartupOptions> received)
    {
        if (_listener is null) return;
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                // Dispose ferma il listener: l'attesa finisce con un'eccezione e il giro con lei.
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                using (client)
                {
                    try
                    {
                        client.ReceiveTimeout = 5000;
                        using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                        if (StartupOptions.FromJson(reader.ReadToEnd()) is { } options)
                            received(options);
                    }
                    catch { } // Un messaggio rotto non ferma l'ascolto.
                }
            }
        });
    }

    public void Dispose() => _listener?.Stop();
}
