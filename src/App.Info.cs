using System.Reflection;
using TelreVio.Services;

namespace TelreVio;

/// <summary>Часть App без WPF: название, версия и клиент портала.</summary>
public partial class App
{
    public const string Name = "TelreVio";

    /// <summary>Версия сборки, три числа.</summary>
    public static string Ver { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static PortalClient Portal { get; } = new();
}
