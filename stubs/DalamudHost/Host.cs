// Stands in for Dalamud and the game around the plugin: creates the services, loads the plugin as Dalamud does,
// runs frames (framework update, UI draw, native addons) and executes the typed lines of HOST.md.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using Dalamud.Plugin.Services;
using FFXIVClientStructs;
using FFXIVClientStructs.FFXIV.Component.GUI;
using KamiToolKit;
using KamiToolKit.Nodes;
using Lumina.Excel;
using ClassJob = Lumina.Excel.Sheets.ClassJob;

namespace DalamudHost;

public sealed class Host : IDisposable
{
    public const double FrameSeconds = 0.05;

    private readonly object _outputLock = new();
    private readonly List<string> _output = new();
    private readonly StringBuilder _transcript = new();
    private readonly ClientState _clientState = new();
    private readonly Condition _condition = new();
    private readonly Framework _framework = new();
    private readonly UiBuilder _uiBuilder = new();
    private readonly CommandManager _commandManager = new();
    private readonly AddonLifecycle _addonLifecycle = new();
    private readonly List<Character> _characters = new();
    private readonly HashSet<string> _inputLabels = new();
    private readonly IinactStandIn? _iinact;
    private bool _capturing;

    public Host(params string[] args)
    {
        var options = ParseOptions(args);
        ConfigDirectory = Path.GetFullPath(options.GetValueOrDefault("--config-dir", ".host-config"));
        Directory.CreateDirectory(ConfigDirectory);
        var speed = double.Parse(options.GetValueOrDefault("--speed", "1"), CultureInfo.InvariantCulture);
        var stats = options.GetValueOrDefault("--stats", "100,3000,2000,2500").Split(',').Select(int.Parse).ToArray();

        GameState.Current = new GameState
        {
            ChatBoxEntry = text => Print("[game] " + text),
            Level = stats[0],
            CriticalHit = stats[1],
            DirectHit = stats[2],
            Determination = stats[3],
        };
        ImGuiHost.Reset();

        var party = (options.GetValueOrDefault("--player", "Aria Tide:WAR") + "," + options.GetValueOrDefault("--party", "Mira Solis:AST,Kai Storm:BLM"))
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var jobs = ExcelSheet<ClassJob>.Load();
        foreach (var member in party)
        {
            var (name, job) = (member.Split(':')[0], member.Split(':').ElementAtOrDefault(1) ?? "ADV");
            var jobId = jobs.FirstOrDefault(j => j.Abbreviation.ExtractText().Equals(job, StringComparison.OrdinalIgnoreCase)).RowId;
            _characters.Add(new Character(name, 0x10FF0001u + (uint)_characters.Count, jobId, (byte)(_characters.Count == 0 ? stats[0] : 100)));
            GameState.Current.PartyMembers.Add((name, _characters[^1].EntityId));
        }

        var pluginAssembly = typeof(RentaRia.Configuration).Assembly;
        var services = new object[]
        {
            new PluginInterface(new DirectoryInfo(ConfigDirectory), new FileInfo(pluginAssembly.Location), _uiBuilder, Ipc),
            _commandManager, new ChatGui(Print), new PluginLog(Print), new TextureProvider(), _condition, _clientState,
            _framework, new ObjectTable(_clientState, _characters), new GameGui(), _addonLifecycle,
            new PartyList(_clientState, _characters), new DataManager(),
        };
        Plugin = LoadPlugin(pluginAssembly, services);

        if (options.TryGetValue("--session", out var session))
        {
            var port = (Plugin?.GetType().GetProperty("Configuration")?.GetValue(Plugin) as RentaRia.Configuration
                        ?? new RentaRia.Configuration()).WebSocketPort;
            _iinact = new IinactStandIn(session, speed, port, Ipc,
                inCombat => _condition[ConditionFlag.InCombat] = inCombat, s => Print("[iinact] " + s), ApplyLogLine);
        }

        if (!options.ContainsKey("--logged-out"))
            Execute(":login");
    }

    /// <summary>The IPC gates of this host (the plugin's and the IINACT stand-in's).</summary>
    public CallGateRegistry Ipc { get; } = new();

    public string ConfigDirectory { get; }

    /// <summary>The loaded plugin, null when the RentaRia assembly holds none.</summary>
    public IDalamudPlugin? Plugin { get; private set; }

    private bool Echo { get; set; }

    /// <summary>Writes what was printed so far to the console, then every line as it is printed (the program does).</summary>
    public void StartEcho()
    {
        lock (_outputLock)
        {
            Console.Write(_transcript.ToString());
            Echo = true;
        }
    }

    /// <summary>True once `:quit` ran.</summary>
    public bool HasQuit { get; private set; }

    /// <summary>Everything printed since the host started.</summary>
    public string Transcript
    {
        get { lock (_outputLock) return _transcript.ToString(); }
    }

    /// <summary>The characters in the object table: the local player first, then the party.</summary>
    internal IReadOnlyList<Character> Characters => _characters;

    public void Print(string line)
    {
        lock (_outputLock)
        {
            if (_capturing)
                _output.Add(line);
            _transcript.AppendLine(line);
            if (Echo)
                Console.WriteLine(line);
        }
    }

    private IDalamudPlugin? LoadPlugin(Assembly assembly, object[] services)
    {
        var type = assembly.GetTypes().FirstOrDefault(t => typeof(IDalamudPlugin).IsAssignableFrom(t) && !t.IsAbstract);
        if (type == null)
        {
            Print($"[host] {assembly.GetName().Name} holds no IDalamudPlugin; running without a plugin");
            return null;
        }
        var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        var arguments = ctor.GetParameters().Select(p => services.FirstOrDefault(p.ParameterType.IsInstanceOfType)
                                                         ?? throw new InvalidOperationException($"no service of type {p.ParameterType.Name}")).ToArray();
        try
        {
            return (IDalamudPlugin)ctor.Invoke(arguments);
        }
        catch (TargetInvocationException ex)
        {
            Print($"[host] {type.Name} failed to load: {ex.InnerException}");
            return null;
        }
    }

    private void Guarded(string what, Delegate handler, Action call)
    {
        try
        {
            call();
        }
        catch (Exception ex)
        {
            Print($"[host] {what} handler {handler.Method.DeclaringType?.Name}.{handler.Method.Name} threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>One frame: IFramework.Update, then IUiBuilder.Draw (recorded by the ImGui stand-in), then OnUpdate of every open native addon.</summary>
    public void RunFrame()
    {
        _framework.RunFrame(Guarded);
        ImGuiHost.NewFrame();
        foreach (var handler in _uiBuilder.DrawHandlers)
            Guarded("IUiBuilder.Draw", handler, () => ((Action)handler)());
        foreach (var line in ImGuiHost.Lines)
        {
            var colon = line.IndexOf(": ", StringComparison.Ordinal);
            if (colon > 0)
                _inputLabels.Add(line[..colon]);
        }
        foreach (var addon in NativeAddon.OpenAddons)
        {
            try
            {
                addon.RunUpdate();
            }
            catch (Exception ex)
            {
                Print($"[host] native addon {addon.InternalName} OnUpdate threw {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>Runs one typed line synchronously and returns everything printed meanwhile.</summary>
    public string Execute(string line)
    {
        lock (_outputLock)
        {
            _output.Clear();
            _capturing = true;
        }
        try
        {
            Run(line.Trim());
        }
        catch (Exception ex)
        {
            Print($"[host] {line} threw {ex.GetType().Name}: {ex.Message}");
        }
        lock (_outputLock)
        {
            _capturing = false;
            return _output.Count == 0 ? string.Empty : string.Join('\n', _output) + "\n";
        }
    }

    private void Run(string line)
    {
        if (line.Length == 0 || HasQuit)
            return;
        if (line.StartsWith('/'))
        {
            if (!_commandManager.ProcessCommand(line))
                Print($"[host] unknown command: {line.Split(' ')[0]}");
            return;
        }

        var space = line.IndexOf(' ');
        var verb = space < 0 ? line : line[..space];
        var rest = space < 0 ? string.Empty : line[(space + 1)..].Trim();
        switch (verb)
        {
            case ":wait":
                Wait(double.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case ":frame":
                RunFrame();
                foreach (var l in ImGuiHost.Lines.ToList())
                    Print(l);
                break;
            case ":click":
                ImGuiHost.PendingClick = rest;
                RunFrame();
                if (ImGuiHost.PendingClick != null)
                    Print($"[host] nothing to click: {rest}");
                ImGuiHost.PendingClick = null;
                break;
            case ":set":
                Set(rest);
                break;
            case ":native":
                foreach (var l in NativeText())
                    Print(l);
                break;
            case ":nativeclick":
                if (!NativeClick(rest))
                    Print($"[host] nothing to click: {rest}");
                break;
            case ":login":
                Login();
                break;
            case ":logout":
                Logout();
                break;
            case ":combat":
                _condition[ConditionFlag.InCombat] = rest == "on";
                break;
            case ":addon":
                var name = rest[..rest.LastIndexOf(' ')];
                if (rest.EndsWith(" on"))
                    GameState.Current.OpenAddon(name);
                else
                    GameState.Current.CloseAddon(name);
                break;
            case ":examine":
                Examine(rest);
                break;
            case ":openconfig":   // the plugin installer's settings button
                _uiBuilder.RaiseOpenConfigUi();
                break;
            case ":openmain":     // the plugin installer's open button
                _uiBuilder.RaiseOpenMainUi();
                break;
            case ":quit":
                Quit();
                break;
            default:
                Print($"[host] unknown line: {line}");
                break;
        }
    }

    private void Wait(double seconds)
    {
        var watch = Stopwatch.StartNew();
        var frames = 0;
        while (watch.Elapsed.TotalSeconds < seconds)
        {
            RunFrame();
            frames++;
            var next = frames * FrameSeconds;
            var delay = next - watch.Elapsed.TotalSeconds;
            if (delay > 0)
                Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, Math.Min(delay, seconds - watch.Elapsed.TotalSeconds + 0.001))));
        }
    }

    /// <summary>`:set LABEL VALUE`: LABEL is the longest input label shown so far that the line starts with, or a quoted or first word.</summary>
    private void Set(string rest)
    {
        if (_inputLabels.Count == 0)
            RunFrame();
        string label, value;
        if (rest.StartsWith('"') && rest.IndexOf('"', 1) is var close and > 0)
        {
            label = rest[1..close];
            value = rest[(close + 1)..].Trim();
        }
        else if (_inputLabels.Where(l => rest.StartsWith(l + " ", StringComparison.Ordinal)).MaxBy(l => l.Length) is { } known)
        {
            label = known;
            value = rest[(known.Length + 1)..];
        }
        else
        {
            var space = rest.IndexOf(' ');
            label = space < 0 ? rest : rest[..space];
            value = space < 0 ? string.Empty : rest[(space + 1)..];
        }
        ImGuiHost.PendingSets[label] = value;
        RunFrame();
        if (ImGuiHost.PendingSets.Remove(label))
            Print($"[host] no input labelled: {label}");
    }

    /// <summary>The item level the examine window shows.</summary>
    private const int ExaminedItemLevel = 710;

    private const string InspectAddon = "CharacterInspect";

    /// <summary>`:examine NAME`: the game's examine window opens on that party member, showing its job, level and the
    /// --stats values.</summary>
    private void Examine(string name)
    {
        var character = _characters.FirstOrDefault(c => c.Name.TextValue.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (character == null || !_clientState.IsLoggedIn)
        {
            Print($"[host] no party member named {name}");
            return;
        }
        GameState.Current.InspectedEntityId = character.EntityId;
        GameState.Current.InspectedItemLevel = ExaminedItemLevel;
        GameState.Current.CloseAddon(InspectAddon);
        var addon = GameState.Current.OpenAddon(InspectAddon);
        foreach (var handler in _addonLifecycle.Listeners(AddonEvent.PostSetup, InspectAddon))
            Guarded("IAddonLifecycle PostSetup", handler,
                () => ((IAddonLifecycle.AddonEventDelegate)handler)(AddonEvent.PostSetup, new AddonArgs(InspectAddon, addon)));
    }

    /// <summary>A 26 (status gained) or 30 (status lost) log line the session sends changes that character's status
    /// list the same way, as in the game; a 01 line into another zone changes the territory.</summary>
    public void ApplyLogLine(string rawLine)
    {
        var parts = rawLine.Split('|');
        if (parts.Length > 2 && parts[0] == "01" && ushort.TryParse(parts[2], NumberStyles.HexNumber, null, out var zone)
            && zone != _clientState.TerritoryType)
        {
            _clientState.TerritoryType = zone;
            _framework.RunOnFrameworkThread(() => _clientState.RaiseTerritoryChanged(zone));
            return;
        }
        if (parts.Length < 10 || (parts[0] != "26" && parts[0] != "30")
            || !uint.TryParse(parts[2], NumberStyles.HexNumber, null, out var statusId)
            || !uint.TryParse(parts[7], NumberStyles.HexNumber, null, out var targetId)
            || _characters.FirstOrDefault(c => c.EntityId == targetId) is not { } target)
            return;
        uint.TryParse(parts[5], NumberStyles.HexNumber, null, out var sourceId);
        ushort.TryParse(parts[9], NumberStyles.HexNumber, null, out var param);
        target.SetStatus(statusId, param, sourceId, parts[0] == "26");
    }

    private void Login()
    {
        _clientState.IsLoggedIn = true;
        GameState.Current.PlayerLoaded = true;
        GameState.Current.OpenAddon("_PartyList");
        _clientState.RaiseLogin();
    }

    private void Logout()
    {
        _clientState.RaiseLogout();
        _clientState.IsLoggedIn = false;
        GameState.Current.PlayerLoaded = false;
        GameState.Current.CloseAddon("_PartyList");
    }

    private void Quit()
    {
        HasQuit = true;
        _iinact?.Dispose();
        try
        {
            Plugin?.Dispose();
        }
        catch (Exception ex)
        {
            Print($"[host] plugin Dispose threw {ex.GetType().Name}: {ex.Message}");
        }
        Plugin = null;
        foreach (var addon in NativeAddon.OpenAddons)
            addon.Dispose();
    }

    public void Dispose()
    {
        if (!HasQuit)
            Quit();
    }

    // ----- native addons -----

    private static IEnumerable<(string Window, NodeBase Root)> NativeRoots()
    {
        foreach (var addon in NativeAddon.OpenAddons)
            yield return (addon.InternalName, addon.RootNode);
        foreach (var (window, nodes) in NodeBase.AttachedToGameWindows)
        foreach (var node in nodes)
            yield return (window, node);
    }

    private static bool Shown(NodeBase node)
    {
        for (var n = node; n != null; n = n.Parent)
            if (!n.IsVisible || n.IsDisposed)
                return false;
        return true;
    }

    private static IEnumerable<TextNode> TextNodes(NodeBase node)
    {
        if (node is TextNode text && Shown(text) && text.Text.Length > 0)
            yield return text;
        foreach (var child in node.Children)
        foreach (var t in TextNodes(child))
            yield return t;
    }

    /// <summary>A text node drawn one pixel right and below an identical sibling is that sibling's shadow.</summary>
    private static bool IsShadow(TextNode node) => node.Parent?.Children.OfType<TextNode>()
        .Any(o => o != node && Shown(o) && o.Text == node.Text && o.Position + System.Numerics.Vector2.One == node.Position) == true;

    /// <summary>Per window, its shown text nodes in tree order: one line per parent node, texts joined by " | ".</summary>
    private static List<string> NativeText()
    {
        var lines = new List<string>();
        string? window = null;
        foreach (var (name, root) in NativeRoots())
        {
            if (name != window)
                lines.Add("== " + (window = name));
            foreach (var group in GroupByParent(TextNodes(root).Where(t => !IsShadow(t))))
                lines.Add(string.Join(" | ", group.Select(t => t.Text)));
        }
        return lines;
    }

    private static IEnumerable<List<TextNode>> GroupByParent(IEnumerable<TextNode> nodes)
    {
        var group = new List<TextNode>();
        foreach (var node in nodes)
        {
            if (group.Count > 0 && group[0].Parent != node.Parent)
            {
                yield return group;
                group = new List<TextNode>();
            }
            group.Add(node);
        }
        if (group.Count > 0)
            yield return group;
    }

    /// <summary>Clicks the first shown text node with that text: the next clickable node after it among its
    /// siblings, else itself, else the same search one level up.</summary>
    private static bool NativeClick(string text)
    {
        var target = NativeRoots().SelectMany(r => TextNodes(r.Root)).FirstOrDefault(t => t.Text == text);
        for (NodeBase? node = target; node != null; node = node.Parent)
        {
            var siblings = node.Parent?.Children ?? [];
            var clickable = new[] { node }.Concat(siblings.SkipWhile(s => s != node).Skip(1))
                .FirstOrDefault(n => Shown(n) && n.NodeFlags.HasFlag(NodeFlags.RespondToMouse) && n.Events.Any(e => e.Type == AtkEventType.MouseClick));
            if (clickable != null)
            {
                clickable.FireEvent(AtkEventType.MouseClick);
                return true;
            }
        }
        return false;
    }

    private static Dictionary<string, string> ParseOptions(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--logged-out")
                options[args[i]] = "";
            else if (args[i].StartsWith("--") && i + 1 < args.Length)
                options[args[i]] = args[++i];
            else
                throw new ArgumentException($"unknown option {args[i]}");
        }
        return options;
    }
}
