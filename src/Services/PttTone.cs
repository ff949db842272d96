using NAudio.Wave;

namespace TelreVio.Services;

/// <summary>Сигналы ПТТ, как в родной DMR COMM: высокий сигнал при нажатии
/// (готов), «ту‑ту» при отпускании (конец передачи). Тихие синтезированные
/// тона через ту же звуковку, что у рации; отключается в настройках.</summary>
public static class PttTone
{
    public static bool Enabled
    {
        get => AppSettings.GetBool("ptt_tone", true);
        set => AppSettings.SetBool("ptt_tone", value);
    }

    /// <summary>Высокое «бип» — встаём на передачу.</summary>
    public static void Press()
    {
        if (Enabled) Play((1000, 70));
    }

    /// <summary>«ту‑ту» — передача закрыта.</summary>
    public static void Release()
    {
        // Zero hertz writes a 30 ms silent gap between the two notes.
        if (Enabled) Play((900, 50), (0, 30), (650, 60));
    }

    private static void Play(params (int Hz, int Ms)[] parts)
    {
        var pcm = new List<byte>();
        foreach (var (hz, ms) in parts)
        {
            // At 16 kHz, 70 ms gives 1120 samples; the 80-sample ramp at each end is 5 ms.
            int n = 16000 * ms / 1000;
            for (int i = 0; i < n; i++)
            {
                // мягкое нарастание/затухание, чтобы не щёлкало
                double env = Math.Min(1.0, Math.Min(i, n - i) / 80.0);
                short s = (short)((hz == 0 ? 0 : Math.Sin(2 * Math.PI * hz * i / 16000) * 0.25 * env) * 32767);
                // Low byte first, matching the little-endian 16-bit mono format used at playback.
                pcm.Add((byte)s);
                pcm.Add((byte)(s >> 8));
            }
        }

        // Playback runs off the caller's thread; the loop keeps the device open until the tone
        // ends.
        _ = Task.Run(() =>
        {
            try
            {
                using var stream = new RawSourceWaveStream(new MemoryStream(pcm.ToArray()),
                    new WaveFormat(16000, 16, 1));
                using var o = new WaveOut();
                o.Init(stream);
                o.Play();
                while (o.PlaybackState == PlaybackState.Playing) Thread.Sleep(10);
            }
            catch (Exception ex) { ModemBridge.FileLog("тон PTT: " + ex.Message); }
        });
    }
}
