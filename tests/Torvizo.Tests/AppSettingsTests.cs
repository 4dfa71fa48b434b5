/*
 * Tests which server addresses AppSettings.CheckServerUrl accepts and which error text it returns
 * for the rest.
 */
using Torvizo.Desktop;

namespace Torvizo.Tests;

public class AppSettingsTests
{
    const string NotHttps = "Il server deve usare un collegamento cifrato (https).";

    [Theory]
    [InlineData("https://assistenza.example", false, null)]
    [InlineData("http://127.0.0.1:5000", false, null)]
    [InlineData("http://localhost:5000", false, null)]
    [InlineData("http://192.168.1.5", false, NotHttps)]
    [InlineData("http://192.168.1.5", true, null)]
    [InlineData("http://172.32.0.1", true, NotHttps)]
    [InlineData("http://nas.lan", true, NotHttps)]
    [InlineData("http://[a00::1]", true, NotHttps)]
    [InlineData("ftp://assistenza.example", false, "Indirizzo del server non valido nelle impostazioni.")]
    public void CheckServerUrl(string url, bool allowLanHttp, string? error) =>
        Assert.Equal(error, AppSettings.CheckServerUrl(url, allowLanHttp));
}
