namespace TelreVio.Services;

/// <summary>Папка данных и журнал программы.</summary>
public static class ModemBridge
{
    private static readonly object LogLock = new();

    /// <summary>Папка данных экземпляра (см. Instance.DataDir).</summary>
    public static string DataDir() => Instance.DataDir();

    /// <summary>Журнал программы в папке данных.</summary>
    public static string LogPath() => Path.Combine(DataDir(), "TelreVio.log");

    /// <summary>Дописывает в журнал строку с отметкой времени; ошибки записи не выходят наружу.</summary>
    public static void FileLog(string text)
    {
        try
        {
            lock (LogLock)
                File.AppendAllText(LogPath(), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
        }
        catch { /* журнал не ломает работу окна */ }
    }
}
