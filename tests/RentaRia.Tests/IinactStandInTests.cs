using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Dalamud.Plugin.Ipc;
using DalamudHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RentaRia.Tests;

public class IinactStandInTests
{
    private static readonly string Session = Path.Combine(AppContext.BaseDirectory, "sessions", "ifrit-sample.jsonl");

    private static List<JObject> SessionMessages(string type) =>
        File.ReadLines(Session).Select(l => (JObject)JObject.Parse(l)["msg"]!).Where(m => m["type"]!.ToString() == type).ToList();

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public async Task WebSocketSubscriberGetsOnlyItsEventsInOrderWithSendTimestamps()
    {
        var expected = SessionMessages("LogLine");
        var port = FreePort();
        var start = DateTimeOffset.Now;
        using var iinact = new IinactStandIn(Session, 25, port, new CallGateRegistry(), _ => { }, _ => { });
        using var ws = new ClientWebSocket();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws"), timeout.Token);
        foreach (var frame in new[] { new JObject { ["type"] = "set_id", ["msgData"] = "x" }, new JObject { ["call"] = "subscribe", ["events"] = new JArray("LogLine") } })
        {
            await ws.SendAsync(Encoding.UTF8.GetBytes(frame.ToString()), WebSocketMessageType.Text, true, timeout.Token);
        }

        var buffer = new byte[1 << 16];
        var last = DateTimeOffset.MinValue;
        foreach (var want in expected)
        {
            var text = new StringBuilder();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, timeout.Token);
                text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
            } while (!r.EndOfMessage);
            var got = JObject.Parse(text.ToString());
            Assert.Equal("LogLine", got["type"]!.ToString());
            var gotParts = got["rawLine"]!.ToString().Split('|');
            var wantParts = want["rawLine"]!.ToString().Split('|');
            var stamp = DateTimeOffset.Parse(gotParts[1]);
            Assert.True(stamp >= start && stamp <= DateTimeOffset.Now && stamp > last, gotParts[1]);
            last = stamp;
            gotParts[1] = wantParts[1];
            Assert.Equal(wantParts, gotParts);
        }
    }

    [Fact]
    public void IpcSubscriberGetsPushedCombatDataWhileInCombatFollowsTheSession()
    {
        var expected = SessionMessages("CombatData").Count;
        var registry = new CallGateRegistry();
        var received = new List<JObject>();
        var done = new ManualResetEventSlim();
        registry.Register("RentaRia.IinactIpc", new Func<JObject, bool>(m =>
        {
            received.Add(m);
            if (received.Count == expected)
                done.Set();
            return true;
        }));
        var combat = new List<bool>();
        using var iinact = new IinactStandIn(Session, 25, FreePort(), registry, combat.Add, _ => { });

        Assert.True(((Func<bool>)registry.Get("IINACT.Server.Listening")!)());
        Assert.True(((Func<string, bool>)registry.Get("IINACT.CreateSubscriber")!)("RentaRia.IinactIpc"));
        ((Action<JObject>)registry.Get("IINACT.IpcProvider.RentaRia.IinactIpc")!)(new JObject { ["call"] = "subscribe", ["events"] = new JArray("CombatData") });

        Assert.True(done.Wait(TimeSpan.FromSeconds(15)));
        Assert.All(received, m => Assert.Equal("CombatData", m["type"]!.ToString()));
        Assert.Equal("Ifrit", received[^1]["Encounter"]!["title"]!.ToString());
        Assert.Contains(true, combat);
        Assert.False(combat[^1]);
    }
}
