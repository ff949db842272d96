/*
 * Exercises VoiceService against the portal stub: listening per group, a dropped connection, a
 * closed port and a push-to-talk with nothing recorded. Events are gathered through Watch and
 * polled with Until, since the service raises them from its receive loop, not on the caller's
 * thread.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using TelreVio.Services;
using Xunit;

namespace TelreVio.Tests;

public class VoiceTests
{
    // События службы по порядку, в виде "talker:…", "listen:…", "status:…".
    static ConcurrentQueue<string> Watch(VoiceService vs)
    {
        var q = new ConcurrentQueue<string>();
        vs.TalkerChanged += t => q.Enqueue("talker:" + t);
        vs.ListenChanged += on => q.Enqueue("listen:" + on);
        vs.Status += s => q.Enqueue("status:" + s);
        return q;
    }

    static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms for about 5 s at most, then returns either way; the asserts after it
        // report a timeout.
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(50);
    }

    /// <summary>
    /// 16 bytes per millisecond of 8000 Hz 16-bit mono silence, so 60 ms gives 960 bytes, three
    /// 320-byte frames.
    /// </summary>
    static Task<HttpResponseMessage> Transmit(int tg, int ms)
        => new HttpClient().PostJsonAsync(Constants.Api + "/app/v1/voice",
            new { tg, slot = 2, pcm = Convert.ToBase64String(new byte[16 * ms]) });

    [Fact]
    public async Task ListenerOfGroupHearsTransmissionAndOtherGroupDoesNot()
    {
        using var a = new VoiceService();
        using var b = new VoiceService();
        var qa = Watch(a);
        var qb = Watch(b);
        await a.StartListenAsync(101);
        await b.StartListenAsync(102);
        Assert.True(a.Listening);
        // Gives the stub time to register both listeners before the transmission is relayed.
        await Task.Delay(100);

        Assert.Equal(HttpStatusCode.Accepted, (await Transmit(101, 60)).StatusCode);
        // The empty talker ends each relay, so its arrival means the whole transmission was heard.
        await Until(() => qa.Contains("talker:"));

        var heard = qa.Where(e => e.StartsWith("talker:")).ToArray();
        // The stub names the talker by the sender's IP address.
        Assert.Equal(["talker:127.0.0.1", "talker:"], heard);
        Assert.DoesNotContain(qb, e => e.StartsWith("talker:"));

        a.StopListen();
        Assert.False(a.Listening);
        Assert.Equal("listen:False", qa.Where(e => e.StartsWith("listen:")).Last());
    }

    // Служба против другого адреса портала; после теста — снова общая заглушка.
    static async Task WithApi(string api, Func<Task> test)
    {
        Environment.SetEnvironmentVariable("TELREVIO_API", api);
        try { await test(); }
        finally { Environment.SetEnvironmentVariable("TELREVIO_API", TestSetup.Api); }
    }

    [Fact]
    public async Task ClosedPortReportsStatusAndDoesNotListen()
    {
        // Binding port 0 and stopping yields a free port that nothing listens on.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        await WithApi(closed, async () =>
        {
            using var vs = new VoiceService();
            var q = Watch(vs);
            await vs.StartListenAsync(101);
            Assert.False(vs.Listening);
            Assert.Equal(["status:Не удалось подключиться к эфиру группы 101."], q);
        });
    }

    [Fact]
    public async Task DroppedLinkEndsListening()
    {
        await using var portal = PortalStub.Build(["--urls", "http://127.0.0.1:0"]);
        await portal.StartAsync();
        await WithApi(portal.Urls.First(), async () =>
        {
            using var vs = new VoiceService();
            var q = Watch(vs);
            await vs.StartListenAsync(101);
            Assert.True(vs.Listening);

            // An already cancelled token stops the stub at once, breaking the open socket.
            await portal.StopAsync(new CancellationToken(true));
            await Until(() => q.Contains("listen:False"));

            Assert.False(vs.Listening);
            Assert.Contains("talker:", q);
            // The status comes last because EndListen raises the listen and talker events before
            // ReceiveAsync reports it.
            Assert.Equal("status:Связь с эфиром прервана.", q.Last());
        });
    }

    [Fact]
    public async Task HoldWithoutMicrophoneSendsNothing()
    {
        using var ear = new VoiceService();
        using var vs = new VoiceService();
        var heard = Watch(ear);
        var q = Watch(vs);
        // No other test uses this group, so a talker event here could only come from this
        // push-to-talk.
        await ear.StartListenAsync(9990);
        await Task.Delay(100);

        vs.StartPtt();
        await vs.StopPttAsync(9990, 2);
        await Task.Delay(300);

        Assert.Equal("status:Ничего не записано, передача не отправлена.", q.Last());
        Assert.DoesNotContain(heard, e => e.StartsWith("talker:"));
    }
}
