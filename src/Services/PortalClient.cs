using System.Net.Http;
using System.Text.Json;

namespace TelreVio.Services;

/// <summary>Запросы к порталу по адресу Constants.Api.</summary>
public sealed class PortalClient
{
    /// <summary>Общий HttpClient; VoiceService шлёт им передачу.</summary>
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>GET Constants.Api + path: корень ответа JSON (копия, живущая дольше документа) или null.</summary>
    public async Task<JsonElement?> GetJsonAsync(string path)
    {
        try
        {
            using var r = await Http.GetAsync(Constants.Api + path);
            if (!r.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStreamAsync());
            return doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            ModemBridge.FileLog("портал " + path + ": " + ex.Message);
            return null;
        }
    }
}
