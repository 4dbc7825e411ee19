// Stands in for IINACT: replays a recorded fight (a session file) to the plugin over the
// WebSocket /ws endpoint and over the IINACT IPC gates, and sets the game's InCombat as it goes.
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Dalamud.Plugin.Ipc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalamudHost;

public sealed class IinactStandIn : IDisposable
{
    private const string ListeningGate = "IINACT.Server.Listening";
    private const string CreateSubscriberGate = "IINACT.CreateSubscriber";
    private const string UnsubscribeGate = "IINACT.Unsubscribe";
    private const string ProviderPrefix = "IINACT.IpcProvider.";

    private readonly List<(double T, bool InCombat, JObject Msg)> _records;
    private readonly double _speed;
    private readonly CallGateRegistry _ipc;
    private readonly Action<bool> _setInCombat;
    private readonly Action<string> _log;
    private readonly Action<string>? _logLineSent;
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private readonly Dictionary<WebSocket, HashSet<string>> _sockets = new();
    private readonly Dictionary<string, HashSet<string>> _ipcSubscribers = new();
    private Thread? _replay;
    private DateTimeOffset _lastStamp;

    public IinactStandIn(string sessionFile, double speed, int port, CallGateRegistry ipc, Action<bool> setInCombat, Action<string> log,
        Action<string>? logLineSent = null)
    {
        _records = File.ReadLines(sessionFile).Where(l => l.Trim().Length > 0).Select(l =>
        {
            var o = JObject.Parse(l);
            return ((double)o["t"]!, (bool)o["inCombat"]!, (JObject)o["msg"]!);
        }).ToList();
        _speed = speed;
        _ipc = ipc;
        _setInCombat = setInCombat;
        _log = log;
        _logLineSent = logLineSent;

        _ipc.Register(ListeningGate, new Func<bool>(() => !_cts.IsCancellationRequested));
        _ipc.Register(CreateSubscriberGate, new Func<string, bool>(CreateSubscriber));
        _ipc.Register(UnsubscribeGate, new Func<string, bool>(Unsubscribe));

        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(AcceptLoop);
        _log($"ws://127.0.0.1:{port}/ws and IPC, {_records.Count} session lines, speed {speed}");
    }

    private bool CreateSubscriber(string name)
    {
        lock (_lock)
        {
            if (!_ipcSubscribers.TryAdd(name, new HashSet<string>()))
            {
                return false;
            }
        }
        _ipc.Register(ProviderPrefix + name, new Action<JObject>(call => Subscribe(call, _ipcSubscribers, name)));
        return true;
    }

    private bool Unsubscribe(string name)
    {
        lock (_lock)
        {
            _ipcSubscribers.Remove(name);
        }
        _ipc.Register(ProviderPrefix + name, null);
        return true;
    }

    // Honours {"call":"subscribe","events":[...]}; every other call is ignored.
    private void Subscribe<TKey>(JObject call, Dictionary<TKey, HashSet<string>> subscribers, TKey key) where TKey : notnull
    {
        if (call["call"]?.ToString() != "subscribe" || call["events"] is not JArray events)
        {
            return;
        }
        lock (_lock)
        {
            if (subscribers.TryGetValue(key, out var set))
            {
                set.UnionWith(events.Select(e => e.ToString()));
            }
            if (_replay == null)
            {
                _replay = new Thread(Replay) { IsBackground = true, Name = "IINACT stand-in replay" };
                _replay.Start();
            }
        }
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }
            if (ctx.Request.Url?.AbsolutePath != "/ws" || !ctx.Request.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                continue;
            }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private async Task Serve(HttpListenerContext ctx)
    {
        WebSocket ws;
        try
        {
            ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        }
        catch
        {
            return;
        }
        lock (_lock)
        {
            _sockets[ws] = new HashSet<string>();
        }
        var buffer = new byte[8192];
        var text = new StringBuilder();
        try
        {
            while (ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(buffer, _cts.Token);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                if (!r.EndOfMessage)
                {
                    continue;
                }
                var frame = text.ToString();
                text.Clear();
                try
                {
                    Subscribe(JObject.Parse(frame), _sockets, ws);
                }
                catch (JsonException)
                {
                    // Not JSON (e.g. the "." keepalive): ignored.
                }
            }
        }
        catch
        {
            // The client went away or the stand-in is stopping.
        }
        lock (_lock)
        {
            _sockets.Remove(ws);
        }
        ws.Abort();
    }

    private void Replay()
    {
        _log("replay started");
        var clock = Stopwatch.StartNew();
        foreach (var (t, inCombat, record) in _records)
        {
            var wait = TimeSpan.FromSeconds(Math.Max(0, t) / _speed) - clock.Elapsed;
            if (wait > TimeSpan.Zero && _cts.Token.WaitHandle.WaitOne(wait) || _cts.IsCancellationRequested)
            {
                return;
            }
            _setInCombat(inCombat);
            var msg = (JObject)record.DeepClone();
            var type = msg["type"]?.ToString() ?? "";
            if (type == "LogLine" && msg["rawLine"]?.ToString() is { } raw)
            {
                var parts = raw.Split('|');
                if (parts.Length > 1)
                {
                    parts[1] = SendStamp().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffffzzz");
                    msg["rawLine"] = string.Join('|', parts);
                }
                _logLineSent?.Invoke(msg["rawLine"]!.ToString());
            }
            Send(type, msg);
        }
        _log("replay finished");
    }

    // The send time, kept strictly increasing so lines sent in one burst stay in order.
    private DateTimeOffset SendStamp()
    {
        var now = DateTimeOffset.Now;
        _lastStamp = now > _lastStamp ? now : _lastStamp.AddTicks(1);
        return _lastStamp;
    }

    private void Send(string type, JObject msg)
    {
        List<WebSocket> sockets;
        List<string> names;
        lock (_lock)
        {
            sockets = _sockets.Where(s => s.Value.Contains(type)).Select(s => s.Key).ToList();
            names = _ipcSubscribers.Where(s => s.Value.Contains(type)).Select(s => s.Key).ToList();
        }
        var bytes = Encoding.UTF8.GetBytes(msg.ToString(Formatting.None));
        foreach (var ws in sockets)
        {
            try
            {
                ws.SendAsync(bytes, WebSocketMessageType.Text, true, _cts.Token).GetAwaiter().GetResult();
            }
            catch
            {
                // A closed connection is dropped by its receive loop.
            }
        }
        foreach (var name in names)
        {
            try
            {
                _ipc.Get(name)?.DynamicInvoke(msg);
            }
            catch (Exception ex)
            {
                _log($"IPC push to {name} failed: {ex.InnerException?.Message ?? ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        if (_cts.IsCancellationRequested)
        {
            return;
        }
        _cts.Cancel();
        _listener.Close();
        _replay?.Join();
        List<WebSocket> sockets;
        List<string> names;
        lock (_lock)
        {
            sockets = _sockets.Keys.ToList();
            names = _ipcSubscribers.Keys.ToList();
        }
        foreach (var ws in sockets)
        {
            ws.Abort();
        }
        foreach (var name in names)
        {
            _ipc.Register(ProviderPrefix + name, null);
        }
        _ipc.Register(ListeningGate, null);
        _ipc.Register(CreateSubscriberGate, null);
        _ipc.Register(UnsubscribeGate, null);
    }
}
