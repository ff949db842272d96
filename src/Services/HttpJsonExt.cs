using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelreVio.Services;

/// <summary>Тонкое расширение для отправки JSON без шаблонного кода в каждом методе.</summary>
public static class HttpJsonExt
{
    /// <summary>
    /// Uses default JsonSerializer options, so property names keep their C# casing.
    /// </summary>
    public static Task<HttpResponseMessage> PostJsonAsync(this HttpClient http, string path, object body)
    {
        var json = JsonSerializer.Serialize(body);
        return http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
    }
}
