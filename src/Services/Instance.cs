using System;
using System.IO;
using System.Linq;

namespace TelreVio.Services;

/// <summary>
/// Два экземпляра на одной машине.
///
/// - портативная копия: рядом с exe лежит portable.txt —
///   данные хранятся рядом с exe;
/// - профиль: --profile NAME — свои реестр и своя папка данных
///   у копии, запущенной рядом. Без аргументов — всё как было.
/// </summary>
public static class Instance
{
    const string BaseKey = @"Software\DordeVan\TelreVio";
    public const string PortableMarker = "portable.txt";

    public static bool Portable { get; private set; }
    public static string Profile { get; private set; } = "";

    public static void Init(string[] args)
    {
        Portable = File.Exists(Path.Combine(AppContext.BaseDirectory, PortableMarker));
        // Stopping one short of the end ignores a trailing --profile with no value; if repeated,
        // the last one wins.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--profile") Profile = Clean(args[i + 1]);
    }

    /// имя профиля меняет и реестр, и путь данных — лишние символы выбрасываются
    static string Clean(string s)
    {
        // Example: " my profile! " becomes "myprofile"; input of only symbols becomes "", which
        // means the main instance.
        var c = new string((s ?? "").Trim().Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());
        return c.Length <= 32 ? c : c[..32];
    }

    /// подпись для окна и журнала
    public static string Label =>
        Portable ? (Profile == "" ? "портативная" : "портативная, профиль " + Profile)
                 : (Profile == "" ? "" : "профиль " + Profile);

    /// папка данных: у портативной рядом с exe, у профиля — своя подпапка
    public static string DataDir()
    {
        // If LocalApplicationData is empty, the user profile folder is used instead.
        var dir = Portable
            ? Path.Combine(AppContext.BaseDirectory, "Data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                           is { Length: > 0 } la ? la :
                           Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "TelreVio");
        // Profiles nest under the base folder, so a portable profile lives in Data\profiles\NAME.
        if (Profile != "") dir = Path.Combine(dir, "profiles", Profile);
        // Every call creates the folder if it is missing.
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string RegistryKey => Profile == "" ? BaseKey : BaseKey + @"\Profiles\" + Profile;

    /// имя записи в "запускать с Windows"
    public static string RunName =>
        "TelreVio" + (Portable ? "-portable" : "") + (Profile == "" ? "" : "-" + Profile);

    /// аргументы для перезапуска внутри копии
    public static string RelaunchArgs => Profile == "" ? "" : "--profile \"" + Profile + "\"";
}
