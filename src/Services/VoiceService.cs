using System.Net.WebSockets;
using System.Text.Json;
using NAudio.Wave;

namespace TelreVio.Services;

/// <summary>
/// Программная рация: приём эфира группы через WebSocket портала и передача записанного
/// с микрофона. Звук — 16-бит моно PCM 8000 Гц. Без звукового устройства приём и передача
/// продолжаются: говорящий виден, а пустое зажатие ничего не отправляет.
/// </summary>
public sealed class VoiceService : IDisposable
{
    private static readonly WaveFormat Pcm = new(8000, 16, 1);

    /// <summary>Кто говорит в эфире; "" — тишина.</summary>
    public event Action<string>? TalkerChanged;
    /// <summary>Короткая фраза для строки состояния.</summary>
    public event Action<string>? Status;
    public event Action<bool>? ListenChanged;

    public bool Listening { get; private set; }

    private ClientWebSocket? _ws;
    private WaveOut? _out;
    private BufferedWaveProvider? _play;
    private WaveIn? _in;
    private readonly MemoryStream _rec = new();

    /// <summary>Открывает эфир группы tg и играет принятый звук.</summary>
    public async Task StartListenAsync(int tg)
    {
        if (Listening) return;
        // ws:// для http-адреса, wss:// для https.
        var uri = new Uri("ws" + Constants.Api[4..] + "/app/v1/voice?tg=" + tg);
        var ws = new ClientWebSocket();
        try { await ws.ConnectAsync(uri, CancellationToken.None); }
        catch (Exception ex)
        {
            ws.Dispose();
            ModemBridge.FileLog("приём, подключение: " + ex.Message);
            Status?.Invoke($"Не удалось подключиться к эфиру группы {tg}.");
            return;
        }
        _ws = ws;
        Listening = true;
        ListenChanged?.Invoke(true);
        Status?.Invoke($"Слушаем группу {tg}.");
        try
        {
            _play = new BufferedWaveProvider(Pcm) { DiscardOnBufferOverflow = true };
            var o = new WaveOut();
            _out = o;
            o.Init(_play);
            o.Play();
        }
        catch (Exception ex)
        {
            CloseOutput();
            ModemBridge.FileLog("приём, вывод звука: " + ex.Message);
            Status?.Invoke("Нет устройства вывода звука: эфир без звука.");
        }
        _ = ReceiveAsync(ws);
    }

    private async Task ReceiveAsync(ClientWebSocket ws)
    {
        var buf = new byte[8192];
        var msg = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var data = msg.ToArray();
                msg.SetLength(0);
                // После StopListen старый сокет больше ничего не показывает.
                if (_ws != ws) break;
                if (r.MessageType == WebSocketMessageType.Binary) _play?.AddSamples(data, 0, data.Length);
                else if (Talker(data) is { } who) TalkerChanged?.Invoke(who);
            }
        }
        catch (Exception ex) { if (_ws == ws) ModemBridge.FileLog("приём: " + ex.Message); }
        // Сервер закрыл эфир или связь оборвалась.
        if (EndListen(ws)) Status?.Invoke("Связь с эфиром прервана.");
    }

    // {"talker":"NAME"}; null — не такой текст.
    private static string? Talker(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.GetProperty("talker").GetString() ?? "";
        }
        catch { return null; }
    }

    /// <summary>Закрывает эфир и вывод звука.</summary>
    public void StopListen() => EndListen(_ws);

    // Закрывает сокет ws, если он ещё текущий; true — закрыт этим вызовом.
    private bool EndListen(ClientWebSocket? ws)
    {
        if (ws == null || Interlocked.CompareExchange(ref _ws, null, ws) != ws) return false;
        try { ws.Abort(); ws.Dispose(); } catch { }
        CloseOutput();
        Listening = false;
        ListenChanged?.Invoke(false);
        TalkerChanged?.Invoke("");
        return true;
    }

    private void CloseOutput()
    {
        try { _out?.Dispose(); } catch { }
        _out = null;
        _play = null;
    }

    /// <summary>Начинает запись микрофона в буфер.</summary>
    public void StartPtt()
    {
        StopRecording();
        lock (_rec) _rec.SetLength(0);
        try
        {
            var w = new WaveIn { WaveFormat = Pcm };
            w.DataAvailable += (_, e) => { lock (_rec) _rec.Write(e.Buffer, 0, e.BytesRecorded); };
            _in = w;
            w.StartRecording();
        }
        catch (Exception ex)
        {
            StopRecording();
            ModemBridge.FileLog("передача, микрофон: " + ex.Message);
            Status?.Invoke("Нет микрофона: передача невозможна.");
        }
    }

    /// <summary>Останавливает запись и отправляет передачу целиком в группу tg.</summary>
    public async Task StopPttAsync(int tg, int slot)
    {
        if (_in is { } w)
        {
            // Последний буфер приходит вместе с RecordingStopped.
            var stopped = new TaskCompletionSource();
            w.RecordingStopped += (_, _) => stopped.TrySetResult();
            try { w.StopRecording(); await Task.WhenAny(stopped.Task, Task.Delay(500)); } catch { }
        }
        StopRecording();
        byte[] pcm;
        lock (_rec) { pcm = _rec.ToArray(); _rec.SetLength(0); }
        if (pcm.Length == 0) { Status?.Invoke("Ничего не записано, передача не отправлена."); return; }
        try
        {
            using var r = await App.Portal.Http.PostJsonAsync(Constants.Api + "/app/v1/voice",
                new { tg, slot, pcm = Convert.ToBase64String(pcm) });
            Status?.Invoke(r.IsSuccessStatusCode
                ? $"Передано {pcm.Length / 16000.0:0.0} с в группу {tg}."
                : $"Портал не принял передачу: код {(int)r.StatusCode}.");
        }
        catch (Exception ex)
        {
            ModemBridge.FileLog("передача: " + ex.Message);
            Status?.Invoke("Передача не отправлена: нет связи с порталом.");
        }
    }

    private void StopRecording()
    {
        try { _in?.Dispose(); } catch { }
        _in = null;
    }

    /// <summary>Останавливает приём и запись и освобождает устройства.</summary>
    public void Dispose()
    {
        StopListen();
        StopRecording();
    }
}
