namespace TelreVio;

/// <summary>Общие постоянные программы.</summary>
public static class Constants
{
    /// <summary>
    /// Адрес портала без косой черты в конце: переменная окружения TELREVIO_API, если задана,
    /// иначе адрес по умолчанию. Аватары, PortalClient и VoiceService строят свои адреса от него.
    /// </summary>
    public static string Api =>
        Environment.GetEnvironmentVariable("TELREVIO_API") is { Length: > 0 } api
            ? api.TrimEnd('/')
            : "https://portal.telrevio.ru";
}
