// Stands in for Dalamud's service implementations and the game state behind them: log, chat, commands, conditions,
// client state, framework, object table, party list, game gui, data, textures, addon lifecycle, UI builder with its
// font atlas, and the plugin interface (config file, IPC gates).
using System.Collections;
using System.Collections.Concurrent;
using Dalamud.Bindings.ImGui;
using Dalamud.Configuration;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.ClientState.Party;
using Dalamud.Game.ClientState.Statuses;
using Dalamud.Game.Command;
using Dalamud.Game.NativeWrapper;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Interface;
using Dalamud.Interface.ManagedFontAtlas;
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using Dalamud.Plugin.Services;
using FFXIVClientStructs;
using Lumina.Excel;
using ClassJob = Lumina.Excel.Sheets.ClassJob;
using Newtonsoft.Json;

namespace DalamudHost;

internal sealed class PluginLog(Action<string> print) : IPluginLog
{
    private void Write(string level, Exception? ex, string template, object[] values)
    {
        var text = template;
        if (values.Length > 0)
        {
            var i = 0;
            text = System.Text.RegularExpressions.Regex.Replace(template, @"\{[^{}]+\}", m => i < values.Length ? Convert.ToString(values[i++], System.Globalization.CultureInfo.InvariantCulture) ?? "" : m.Value);
        }
        print($"[log {level}] {text}" + (ex != null ? $" ({ex.GetType().Name}: {ex.Message})" : ""));
    }

    public void Info(string messageTemplate, params object[] values) => Write("INF", null, messageTemplate, values);
    public void Info(Exception? exception, string messageTemplate, params object[] values) => Write("INF", exception, messageTemplate, values);
    public void Warning(string messageTemplate, params object[] values) => Write("WRN", null, messageTemplate, values);
    public void Warning(Exception? exception, string messageTemplate, params object[] values) => Write("WRN", exception, messageTemplate, values);
    public void Error(string messageTemplate, params object[] values) => Write("ERR", null, messageTemplate, values);
    public void Error(Exception? exception, string messageTemplate, params object[] values) => Write("ERR", exception, messageTemplate, values);
    public void Debug(string messageTemplate, params object[] values) => Write("DBG", null, messageTemplate, values);
    public void Debug(Exception? exception, string messageTemplate, params object[] values) => Write("DBG", exception, messageTemplate, values);
    public void Verbose(string messageTemplate, params object[] values) => Write("VRB", null, messageTemplate, values);
}

internal sealed class ChatGui(Action<string> print) : IChatGui
{
    public void Print(string message, string? messageTag = null, ushort? tagColor = null) => print("[chat] " + message);
    public void PrintError(string message, string? messageTag = null, ushort? tagColor = null) => print("[chat] " + message);
}

internal sealed class CommandManager : ICommandManager
{
    public readonly Dictionary<string, CommandInfo> Handlers = new(StringComparer.OrdinalIgnoreCase);

    public bool AddHandler(string command, CommandInfo info) => Handlers.TryAdd(command, info);
    public bool RemoveHandler(string command) => Handlers.Remove(command);

    public bool ProcessCommand(string content)
    {
        var space = content.IndexOf(' ');
        var command = space < 0 ? content : content[..space];
        if (!Handlers.TryGetValue(command, out var info))
            return false;
        info.Handler(command, space < 0 ? string.Empty : content[(space + 1)..]);
        return true;
    }
}

internal sealed class Condition : ICondition
{
    private readonly ConcurrentDictionary<ConditionFlag, bool> _flags = new();

    public bool this[ConditionFlag flag]
    {
        get => _flags.GetValueOrDefault(flag);
        set => _flags[flag] = value;
    }
}

internal sealed class ClientState : IClientState
{
    public event Action<uint>? TerritoryChanged;
    public event Action? Login;
    public event IClientState.LogoutDelegate? Logout;

    public bool IsLoggedIn { get; set; }
    public ushort TerritoryType { get; set; } = 1045;

    public void RaiseLogin() => Login?.Invoke();
    public void RaiseLogout() => Logout?.Invoke(0, 0);
    public void RaiseTerritoryChanged(uint territory) => TerritoryChanged?.Invoke(territory);
}

internal sealed class Framework : IFramework
{
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly ConcurrentQueue<Action> _queue = new();

    public event IFramework.OnUpdateDelegate? Update;
    public bool IsFrameworkUnloading { get; set; }
    public DateTime LastUpdate { get; private set; } = DateTime.Now;

    public Task RunOnFrameworkThread(Action action) => RunOnFrameworkThread(() =>
    {
        action();
        return true;
    });

    /// <summary>Runs at once on the framework (frame) thread, else at the start of the next frame.</summary>
    public Task<T> RunOnFrameworkThread<T>(Func<T> func)
    {
        if (Environment.CurrentManagedThreadId == _thread)
        {
            try
            {
                return Task.FromResult(func());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }
        var tcs = new TaskCompletionSource<T>();
        _queue.Enqueue(() =>
        {
            try
            {
                tcs.SetResult(func());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    public void RunFrame(Action<string, Delegate, Action> guarded)
    {
        LastUpdate = DateTime.Now;
        while (_queue.TryDequeue(out var action))
            action();
        foreach (var handler in Update?.GetInvocationList() ?? [])
            guarded("IFramework.Update", handler, () => ((IFramework.OnUpdateDelegate)handler)(this));
    }
}

/// <summary>A character of the game: the local player or a party member, with its status list.</summary>
internal sealed class Character(string name, uint entityId, uint classJobId, byte level) : IPlayerCharacter
{
    private readonly List<Status> _statuses = new();

    public SeString Name { get; } = name;
    public uint EntityId { get; } = entityId;
    public ulong GameObjectId => EntityId;
    public ObjectKind ObjectKind => ObjectKind.Player;
    public uint OwnerId => 0xE0000000;
    public nint Address => GameState.Current.GetCharacter(EntityId);
    public RowRef<ClassJob> ClassJob { get; } = new(classJobId);
    public byte Level { get; } = level;
    public uint CurrentHp => 100000;
    public uint MaxHp => 100000;

    public StatusList StatusList
    {
        get { lock (_statuses) return new StatusList(_statuses); }
    }

    /// <summary>Gains a status (replacing the same status from the same source) or, with gained false, loses it.</summary>
    public void SetStatus(uint statusId, ushort param, uint sourceId, bool gained)
    {
        lock (_statuses)
        {
            _statuses.RemoveAll(s => s.StatusId == statusId && s.SourceId == sourceId);
            if (gained)
                _statuses.Add(new Status(statusId, param, sourceId));
        }
    }
}

internal sealed class ObjectTable(ClientState clientState, List<Character> characters) : IObjectTable
{
    private List<IGameObject> Objects => clientState.IsLoggedIn ? characters.Cast<IGameObject>().ToList() : new List<IGameObject>();

    public IPlayerCharacter? LocalPlayer => clientState.IsLoggedIn ? characters[0] : null;
    public int Length => Objects.Count;
    public IGameObject? this[int index] => index >= 0 && index < Objects.Count ? Objects[index] : null;
    public IGameObject? SearchById(ulong gameObjectId) => Objects.FirstOrDefault(o => o.GameObjectId == gameObjectId);
    public IGameObject? SearchByEntityId(uint entityId) => Objects.FirstOrDefault(o => o.EntityId == entityId);
    public IEnumerator<IGameObject> GetEnumerator() => Objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

internal sealed class PartyMember(Character character) : IPartyMember
{
    public SeString Name => character.Name;
    public uint EntityId => character.EntityId;
    public long ContentId => character.EntityId;
    public RowRef<ClassJob> ClassJob => character.ClassJob;
    public byte Level => character.Level;
    public IGameObject? GameObject => character;
}

internal sealed class PartyList(ClientState clientState, List<Character> characters) : IPartyList
{
    private List<IPartyMember> Members => clientState.IsLoggedIn && characters.Count > 1
        ? characters.Select(c => (IPartyMember)new PartyMember(c)).ToList()
        : new List<IPartyMember>();

    public int Length => Members.Count;
    public IPartyMember? this[int index] => index >= 0 && index < Members.Count ? Members[index] : null;
    public IEnumerator<IPartyMember> GetEnumerator() => Members.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

internal sealed class GameGui : IGameGui
{
    public AtkUnitBasePtr GetAddonByName(string name, int index = 1) => new(GameState.Current.GetAddon(name));
}

internal sealed class DataManager : IDataManager
{
    public ExcelSheet<T>? GetExcelSheet<T>() where T : struct, IExcelRow<T> => ExcelSheet<T>.Load();
}

internal sealed class TextureProvider : ITextureProvider
{
}

internal sealed class AddonLifecycle : IAddonLifecycle
{
    private readonly List<(AddonEvent Event, string Name, IAddonLifecycle.AddonEventDelegate Handler)> _listeners = new();

    public void RegisterListener(AddonEvent eventType, string addonName, IAddonLifecycle.AddonEventDelegate handler)
        => _listeners.Add((eventType, addonName, handler));

    public void UnregisterListener(AddonEvent eventType, string addonName, IAddonLifecycle.AddonEventDelegate? handler = null)
        => _listeners.RemoveAll(l => l.Event == eventType && l.Name == addonName && (handler == null || l.Handler == handler));

    public IEnumerable<Delegate> Listeners(AddonEvent eventType, string addonName)
        => _listeners.Where(l => l.Event == eventType && l.Name == addonName).Select(l => (Delegate)l.Handler).ToList();
}

internal sealed class FontHandle : IFontHandle
{
    public bool Available => true;
    public IDisposable Push() => this;
    public void Dispose() { }
}

internal sealed class FontAtlas : IFontAtlas, IFontAtlasBuildToolkitPreBuild
{
    public IFontHandle NewDelegateFontHandle(FontAtlasBuildStepDelegate buildStepDelegate)
    {
        buildStepDelegate(this);
        return new FontHandle();
    }

    public ImFontPtr AddFontFromFile(string path, in SafeFontConfig fontConfig) => default;
}

internal sealed class UiBuilder : IUiBuilder
{
    public event Action? Draw;
    public event Action? OpenConfigUi;
    public event Action? OpenMainUi;
    public IFontAtlas FontAtlas { get; } = new FontAtlas();

    public Delegate[] DrawHandlers => Draw?.GetInvocationList() ?? [];
    public void RaiseOpenConfigUi() => OpenConfigUi?.Invoke();
    public void RaiseOpenMainUi() => OpenMainUi?.Invoke();
}

internal sealed class PluginInterface(DirectoryInfo configDirectory, FileInfo assemblyLocation, UiBuilder uiBuilder, CallGateRegistry ipc)
    : IDalamudPluginInterface
{
    // As Dalamud stores plugin configs: with the type name, so the file reads back as the plugin's own type.
    private static readonly JsonSerializerSettings Settings = new()
    {
        TypeNameHandling = TypeNameHandling.Objects,
        TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
    };

    public DirectoryInfo ConfigDirectory { get; } = configDirectory;
    public FileInfo AssemblyLocation { get; } = assemblyLocation;
    public IUiBuilder UiBuilder { get; } = uiBuilder;
    private string ConfigFile => Path.Combine(ConfigDirectory.FullName, "RentaRia.json");

    public IPluginConfiguration? GetPluginConfig()
        => File.Exists(ConfigFile) ? JsonConvert.DeserializeObject<IPluginConfiguration>(File.ReadAllText(ConfigFile), Settings) : null;

    public void SavePluginConfig(IPluginConfiguration? config)
    {
        if (config == null)
            return;
        Directory.CreateDirectory(ConfigDirectory.FullName);
        File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(config, Formatting.Indented, Settings));
    }

    public ICallGateProvider<TRet> GetIpcProvider<TRet>(string name) => new CallGate<TRet>(ipc, name);
    public ICallGateProvider<T1, TRet> GetIpcProvider<T1, TRet>(string name) => new CallGate<T1, TRet>(ipc, name);
    public ICallGateSubscriber<TRet> GetIpcSubscriber<TRet>(string name) => new CallGate<TRet>(ipc, name);
    public ICallGateSubscriber<T1, TRet> GetIpcSubscriber<T1, TRet>(string name) => new CallGate<T1, TRet>(ipc, name);
}
