/*
 * Checks that a diagnostic report comes back as gzip-compressed UTF-8 text holding the note, the
 * user name, the program log line written first, the newest modem logs and the modem settings with
 * the password masked. The files go into the data folder that TestSetup places in a temporary
 * directory.
 */
using System.IO.Compression;
using System.Text;
using TelreVio.Services;
using Xunit;

namespace TelreVio.Tests;

public class DiagReportTests
{
    [Fact]
    public void ReportHoldsNoteLogsAndIniWithPasswordHidden()
    {
        ModemBridge.FileLog("строка журнала для отчёта");
        var run = Directory.CreateDirectory(Path.Combine(ModemBridge.DataDir(), "run")).FullName;
        for (int i = 1; i <= 4; i++)
        {
            var f = Path.Combine(run, $"MMDVM-{i}.log");
            File.WriteAllText(f, $"журнал модема {i}");
            // Each file is stamped i minutes ahead, so MMDVM-4 is newest and MMDVM-1 oldest; the
            // asserts expect only the three newest, newest first.
            File.SetLastWriteTime(f, DateTime.Now.AddMinutes(i));
        }
        File.WriteAllLines(Path.Combine(run, "MMDVM.ini"), ["[General]", "password=secret", "Port=COM3"]);

        // The note is padded with spaces; the assert expects it trimmed and followed by a line
        // break.
        var gz = DiagReport.Build("  не слышно эфир ", "R2ABC", true);

        using var rd = new StreamReader(new GZipStream(new MemoryStream(gz), CompressionMode.Decompress), Encoding.UTF8);
        var text = rd.ReadToEnd();
        Assert.Contains("Пользователь: R2ABC", text);
        Assert.Contains("Комментарий: не слышно эфир" + Environment.NewLine, text);
        Assert.Contains("Мост сейчас: работает", text);
        Assert.Contains("Экземпляр: " + (Instance.Label == "" ? "основной" : Instance.Label), text);
        Assert.Contains("строка журнала для отчёта", text);
        Assert.DoesNotContain("журнал модема 1", text);
        Assert.Contains("журнал модема 2", text);
        Assert.True(text.IndexOf("журнал модема 4") < text.IndexOf("журнал модема 3"));
        Assert.Contains("Password=***", text);
        Assert.DoesNotContain("secret", text);
        Assert.Contains("Port=COM3", text);
    }
}
