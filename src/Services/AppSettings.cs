using Microsoft.Win32;

namespace TelreVio.Services;

/// <summary>
/// Настройки строками в HKCU\Instance.RegistryKey: у каждого профиля свой раздел.
/// Без реестра (не Windows) Get отдаёт значение по умолчанию, а Set ничего не делает.
/// </summary>
public static class AppSettings
{
    public static string Get(string key, string def)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Instance.RegistryKey);
            return k?.GetValue(key) as string ?? def;
        }
        catch { return def; }
    }

    /// <summary>Да/нет хранится как "1"/"0"; иное значение даёт def.</summary>
    public static bool GetBool(string key, bool def) => Get(key, "") switch
    {
        "1" => true,
        "0" => false,
        _ => def,
    };

    public static void SetBool(string key, bool value)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(Instance.RegistryKey);
            k.SetValue(key, value ? "1" : "0");
        }
        catch (Exception ex) { ModemBridge.FileLog("настройка " + key + ": " + ex.Message); }
    }
}
