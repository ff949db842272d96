// Заглушка сервера портала (настоящий портал здесь недоступен): список групп из talkgroups.json,
// картинки групп из tglogos/ и голосовой ретранслятор по протоколу из README. Запуск:
// dotnet run --project stubs/Portal --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;

PortalStub.Build(args).Run();

/// <summary>Сборка заглушки; тесты запускают её у себя в процессе.</summary>
public static class PortalStub
{
    private const int Frame = 320; // 20 мс PCM: 8000 Гц, 16 бит, моно

    private sealed class Listener(WebSocket ws, int tg)
    {
        public readonly WebSocket Ws = ws;
        public readonly int Tg = tg;
        public readonly SemaphoreSlim Sending = new(1, 1);
    }

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var dir = AppContext.BaseDirectory;
        var listeners = new ConcurrentDictionary<Listener, byte>();
        app.UseWebSockets();

        app.MapGet("/app/v1/talkgroups", () => Results.File(Path.Combine(dir, "talkgroups.json"), "application/json"));

        app.MapGet("/tglogos/{tg:int}.jpg", (int tg) =>
        {
            var f = Path.Combine(dir, "tglogos", tg + ".jpg");
            return File.Exists(f) ? Results.File(f, "image/jpeg") : Results.NotFound();
        });

        // Слушатель группы tg: клиент ничего не шлёт и закрывает сокет, чтобы уйти.
        app.MapGet("/app/v1/voice", async (HttpContext ctx, int tg) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var l = new Listener(ws, tg);
            listeners[l] = 0;
            try
            {
                var buf = new byte[1024];
                while (!(await ws.ReceiveAsync(buf, ctx.RequestAborted)).CloseStatus.HasValue) { }
            }
            catch { /* связь оборвалась */ }
            finally { listeners.TryRemove(l, out _); }
            return Results.Empty;
        });

        // Передача целиком: принимается сразу и раздаётся всем слушателям группы.
        app.MapPost("/app/v1/voice", async (HttpContext ctx) =>
        {
            int tg;
            byte[] pcm;
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                tg = doc.RootElement.GetProperty("tg").GetInt32();
                pcm = Convert.FromBase64String(doc.RootElement.GetProperty("pcm").GetString() ?? "");
            }
            catch { return Results.BadRequest(); }
            var to = listeners.Keys.Where(l => l.Tg == tg).ToArray();
            _ = Relay(to, ctx.Connection.RemoteIpAddress?.ToString() ?? "", pcm);
            return Results.Accepted();
        });
        return app;
    }

    // Говорящий, кадры по 20 мс в реальном времени, затем тишина.
    private static async Task Relay(Listener[] to, string talker, byte[] pcm)
    {
        Task All(byte[] data, WebSocketMessageType type) => Task.WhenAll(to.Select(l => Send(l, data, type)));
        await All(JsonSerializer.SerializeToUtf8Bytes(new { talker }), WebSocketMessageType.Text);
        var clock = Stopwatch.StartNew();
        for (int i = 0; i < pcm.Length; i += Frame)
        {
            await All(pcm[i..Math.Min(i + Frame, pcm.Length)], WebSocketMessageType.Binary);
            var wait = (i / Frame + 1) * 20 - clock.ElapsedMilliseconds;
            if (wait > 0) await Task.Delay((int)wait);
        }
        await All(JsonSerializer.SerializeToUtf8Bytes(new { talker = "" }), WebSocketMessageType.Text);
    }

    private static async Task Send(Listener l, byte[] data, WebSocketMessageType type)
    {
        await l.Sending.WaitAsync();
        try { await l.Ws.SendAsync(data, type, true, CancellationToken.None); }
        catch { /* слушатель ушёл */ }
        finally { l.Sending.Release(); }
    }
}
