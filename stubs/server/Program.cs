// Stand-in for the maker's server (not in this repository), so that the desktop program runs here: the SignalR
// hub (RemoteHub.cs), the health API (HealthRoutes.cs), the file-part endpoint and the support functions
// (SupportRoutes.cs). Everything is kept in memory or in a temporary folder for the run.
// Start: dotnet run --project stubs/server -- --urls http://127.0.0.1:5050
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torvizo.ServerStub;
using Torvizo.Shared;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var settingsPath = builder.Configuration["settings"] ?? Path.Combine(AppContext.BaseDirectory, "settings.json");
var settings = JsonSerializer.Deserialize<StubSettings>(File.ReadAllText(settingsPath), JsonSerializerOptions.Web)!;
var folder = Directory.CreateTempSubdirectory("torvizo-server-").FullName;
builder.Services.AddSingleton(settings);
builder.Services.AddSingleton(new Tickets());
builder.Services.AddSingleton<HubState>();
builder.Services.AddSingleton(new HealthStore(folder));
// I fotogrammi passano per l'hub: ben oltre i 32 KB predefiniti.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 16 * 1024 * 1024);
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);

var app = builder.Build();
app.MapHub<RemoteHub>(HubPaths.Remote);
app.MapGet("/", () => "Torvizo: server di prova");
HealthRoutes.Map(app.MapGroup("/salute"));
FileRoutes.Map(app.MapGroup("/file"), Path.Combine(folder, "file"));
SupportRoutes.Map(app.MapGroup("/functions/v1"), settings);
app.Lifetime.ApplicationStopped.Register(() => { try { Directory.Delete(folder, true); } catch { } });
app.Run();

namespace Torvizo.ServerStub
{
    /// <summary>settings.json: technician codes and names, whether only technicians may connect, the support token.</summary>
    public sealed record StubSettings(Dictionary<string, string> Tecnici, bool SoloTecnici, string TokenTecnico);

    /// <summary>Tickets of the run, signed with a key made at start.</summary>
    public sealed class Tickets
    {
        private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

        public string Sign(string message) => Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(message)));

        public bool Check(string message, string? signature)
            => signature is not null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(message)), Encoding.ASCII.GetBytes(signature));

        public static string FileMessage(string prefix, long expires) => $"file\n{prefix}\n{expires}";

        public HealthTicket Health(string baseUrl, string scope, TimeSpan life)
        {
            var expires = DateTimeOffset.UtcNow.Add(life).ToUnixTimeSeconds();
            return new HealthTicket(baseUrl + "/salute", scope, expires, Sign(HealthLimits.TicketMessage(scope, expires)));
        }

        /// <summary>The scope of a valid, unexpired ticket in the headers, or null.</summary>
        public string? Scope(HttpRequest request)
        {
            string? scope = request.Headers["x-vh-scope"];
            return scope is not null && long.TryParse(request.Headers["x-vh-exp"], out var exp)
                && exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                && Check(HealthLimits.TicketMessage(scope, exp), request.Headers["x-vh-sig"]) ? scope : null;
        }
    }

    /// <summary>The parts of the files that the two sides of a session exchange through a ticket.</summary>
    public static class FileRoutes
    {
        public static void Map(RouteGroupBuilder group, string folder)
        {
            Directory.CreateDirectory(folder);
            group.MapGet("/", () => "ok");
            string? PartPath(HttpRequest request, Tickets tickets, string prefix, long part)
                => long.TryParse(request.Query["exp"], out var exp) && exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                   && prefix.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
                   && tickets.Check(Tickets.FileMessage(prefix, exp), request.Query["sig"])
                    ? Path.Combine(folder, $"{prefix}.{part}") : null;

            group.MapPut("/p/{prefix}/{part:long}", async (HttpRequest request, Tickets tickets, string prefix, long part) =>
            {
                if (PartPath(request, tickets, prefix, part) is not { } path) return Results.StatusCode(403);
                await using (var file = File.Create(path)) await request.Body.CopyToAsync(file);
                return Results.Ok();
            });
            group.MapGet("/p/{prefix}/{part:long}", (HttpRequest request, Tickets tickets, string prefix, long part) =>
                PartPath(request, tickets, prefix, part) is not { } path ? Results.StatusCode(403)
                : File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound());
            group.MapDelete("/p/{prefix}/{part:long}", (HttpRequest request, Tickets tickets, string prefix, long part) =>
            {
                if (PartPath(request, tickets, prefix, part) is not { } path) return Results.StatusCode(403);
                File.Delete(path);
                return Results.Ok();
            });
        }
    }
}
