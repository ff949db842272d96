/*
 * Collects diagnostics into one UTF-8 text and returns it compressed with gzip. Build writes a
 * header with the app, the OS, the instance, the bridge state, the COM ports and the listed
 * settings that are not empty. AppendTail then adds the end of the app log and the newest MMDVM
 * logs, and Build adds MMDVM.ini with password lines masked. Read errors are written into the text
 * instead of being thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace TelreVio.Services;

/// <summary>
/// Диагностический журнал: версия, ОС, порты, настройки, куски логов — одним текстом.
/// </summary>
public static class DiagReport
{
    /// настройки, которые стоит видеть в журнале
    static readonly string[] Keys = {
        "bridge_type", "port", "rx_mhz", "tx_mhz", "cc", "duplex", "rf_level",
        "autoconnect", "an_in", "an_out", "an_ptt_mode", "an_ptt_port", "an_ptt_signal",
        "an_sql", "an_tg", "an_slot", "an_hang", "an_preroll" };

    /// <summary>
    /// Tail limits are in bytes: 2 MiB of the app log and 1 MiB for each MMDVM log.
    /// </summary>
    const int AppLogTail = 2 * 1024 * 1024;
    const int MmdvmLogTail = 1 * 1024 * 1024;
    const int MmdvmLogFiles = 3;

    // Текст журнала, сжатый gzip.
    public static byte[] Build(string note, string user, bool bridgeRunning)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== {App.Name} {App.Ver}, журнал от {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz} ===");
        sb.AppendLine($"Пользователь: {user}");
        sb.AppendLine($"Windows: {Environment.OSVersion.VersionString}, 64-бит: {Environment.Is64BitOperatingSystem}");
        sb.AppendLine($"Экземпляр: {(Instance.Label == "" ? "основной" : Instance.Label)}, данные: {ModemBridge.DataDir()}");
        sb.AppendLine($"Мост сейчас: {(bridgeRunning ? "работает" : "остановлен")}");
        // If listing the ports throws, the ports line is left out with no message.
        try { sb.AppendLine("COM-порты: " + string.Join(", ", SerialPort.GetPortNames())); } catch { }
        foreach (var k in Keys) { var v = AppSettings.Get(k, ""); if (!string.IsNullOrEmpty(v)) sb.AppendLine($"  {k} = {v}"); }
        if (!string.IsNullOrWhiteSpace(note)) sb.AppendLine("Комментарий: " + note.Trim());

        AppendTail(sb, ModemBridge.LogPath(), AppLogTail);
        try
        {
            var run = Path.Combine(ModemBridge.DataDir(), "run");
            if (Directory.Exists(run))
            {
                // Sorted newest first by last write time, so at most MmdvmLogFiles of the most
                // recent logs are included.
                foreach (var f in new DirectoryInfo(run).GetFiles("MMDVM-*.log")
                             .OrderByDescending(f => f.LastWriteTime).Take(MmdvmLogFiles))
                    AppendTail(sb, f.FullName, MmdvmLogTail);
                var ini = Path.Combine(run, "MMDVM.ini");
                if (File.Exists(ini))
                {
                    sb.AppendLine().AppendLine("=== MMDVM.ini (пароль скрыт) ===");
                    // Any line starting with "Password=", in any letter case, becomes
                    // "Password=***". Other lines are copied as they are.
                    foreach (var line in File.ReadAllLines(ini))
                        sb.AppendLine(line.StartsWith("Password=", StringComparison.OrdinalIgnoreCase) ? "Password=***" : line);
                }
            }
        }
        catch (Exception e) { sb.AppendLine($"(папка run: {e.Message})"); }

        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after gz is disposed. The inner block must end before ToArray
        // so gzip writes its final block.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
        {
            // Encoded without a BOM.
            var bytes = new UTF8Encoding(false).GetBytes(sb.ToString());
            gz.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    static void AppendTail(StringBuilder sb, string path, int max)
    {
        sb.AppendLine().AppendLine($"=== {Path.GetFileName(path)} ===");
        try
        {
            if (!File.Exists(path)) { sb.AppendLine("(файла нет)"); return; }
            // Sharing ReadWrite and Delete lets the log be read while another process still has it
            // open for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
            // For a 5 MiB file with max 2 MiB, start is 3145728, so the note reports that 3072 KB
            // were skipped.
            long start = Math.Max(0, fs.Length - max);
            if (start > 0) sb.AppendLine($"(первые {start / 1024} КБ пропущены)");
            fs.Seek(start, SeekOrigin.Begin);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            sb.Append(sr.ReadToEnd());
        }
        catch (Exception e) { sb.AppendLine($"(не прочитался: {e.Message})"); }
    }
}
