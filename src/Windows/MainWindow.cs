using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Threading;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;
using Dalamud.Plugin.Services;
using RentaRia.Helpers;
using RentaRia.Meters;
using RentaRia.Models;
using RentaRia.Services;
using RentaRia.Services.Blacklist;
using RentaRia.Services.Calculation;
using RentaRia.Tags;

namespace RentaRia.Windows;

/// <summary>
/// The main meter: picks the encounter shown (live or a history entry), filters it through the ability
/// blacklist, builds one view model per table kind and draws them in ImGui render mode. It is also the
/// <see cref="IMeterValueSource"/> the tag resolvers read live values from.
/// </summary>
public partial class MainWindow : Window, IDisposable, IMeterValueSource
{
    private readonly Plugin _plugin;
    private readonly Configuration _config;
    private readonly CombatDataService _combatDataService;
    private readonly ClipRectsHelper _clipRectsHelper;
    private readonly IPluginLog _log;
    private readonly ITextureProvider _textureProvider;
    private readonly IClientState _clientState;
    private readonly IObjectTable _objectTable;
    private readonly IinactWebSocketService _webSocketService;
    private readonly AbilityBreakdownWindow _breakdownWindow;
    private readonly AbilityBlacklistService _blacklistService;
    private readonly EncounterBlacklistFilter _blacklistFilter;
    private readonly PetStatsAggregator _petStatsAggregator = new();
    private readonly DeathRecapWindow _deathRecapWindow;

    // Set from network threads.
    private volatile bool _connected;
    private volatile bool _combatDataSeen;
    private volatile bool _newCombatData;
    private int _dataVersion;
    private int _blacklistVersion;

    // Hiding; Plugin reopens a closed window every second, so hiding is kept apart from IsOpen.
    private bool _userHidden;
    private bool _hiddenUntilData;
    private bool _autoHidden;
    private bool _wasInCombat;
    private DateTime? _combatEndedAt;

    /// <summary>The history entry picked in the header, or null for the live encounter.</summary>
    private HistoricalEncounter? _pickedHistory;

    public MainWindow(
        Plugin plugin,
        CombatDataService combatDataService,
        ClipRectsHelper clipRectsHelper,
        IPluginLog log,
        ITextureProvider textureProvider,
        ICondition condition,
        IClientState clientState,
        IObjectTable objectTable,
        IinactWebSocketService webSocketService,
        AbilityBreakdownWindow breakdownWindow,
        AbilityBlacklistService blacklistService,
        EncounterBlacklistFilter blacklistFilter)
        : base("RentaRia", ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoCollapse)
    {
        _plugin = plugin;
        _config = plugin.Configuration;
        _combatDataService = combatDataService;
        _clipRectsHelper = clipRectsHelper;
        _log = log;
        _textureProvider = textureProvider;
        _clientState = clientState;
        _objectTable = objectTable;
        _webSocketService = webSocketService;
        _breakdownWindow = breakdownWindow;
        _blacklistService = blacklistService;
        _blacklistFilter = blacklistFilter;

        Size = new Vector2(320, 240);
        SizeCondition = ImGuiCond.FirstUseEver;
        // A focused window that respects the close hotkey swallows Escape for the whole game.
        RespectCloseHotkey = false;

        _deathRecapWindow = new DeathRecapWindow(this);
        plugin.WindowSystem.AddWindow(_deathRecapWindow);

        _combatDataService.OnEncounterUpdate += OnEncounterUpdate;
        _combatDataService.OnHistoryChanged += OnHistoryChanged;
        _blacklistService.OnBlacklistChanged += OnBlacklistChanged;

        // OnLogin applies StartHidden; a load while already logged in is covered here.
        if (_config.StartHidden && clientState.IsLoggedIn)
            ApplyStartHidden();
    }

    public void Dispose()
    {
        _combatDataService.OnEncounterUpdate -= OnEncounterUpdate;
        _combatDataService.OnHistoryChanged -= OnHistoryChanged;
        _blacklistService.OnBlacklistChanged -= OnBlacklistChanged;
    }

    // ----- events (any thread) --------------------------------------------------

    public void OnConnectionStateChanged(bool connected)
    {
        _connected = connected;
    }

    private void OnEncounterUpdate(Encounter encounter)
    {
        Interlocked.Increment(ref _dataVersion);
        if (encounter.Combatants.Count == 0)
            return;

        _combatDataSeen = true;
        if (_combatDataService.IsInCombat)
            _newCombatData = true;
    }

    private void OnHistoryChanged() => Interlocked.Increment(ref _dataVersion);

    private void OnBlacklistChanged() => Interlocked.Increment(ref _blacklistVersion);

    // ----- hiding ----------------------------------------------------------------

    /// <summary>True while the meter is hidden (toggled off, waiting for data, or auto-hidden).</summary>
    internal bool IsMeterHidden => _userHidden || _hiddenUntilData || _autoHidden;

    /// <summary>Hides the meter until combat data arrives.</summary>
    public void ApplyStartHidden()
    {
        _combatDataSeen = false;
        _hiddenUntilData = true;
    }

    /// <summary>Hides a shown meter, or shows a hidden one (whatever hid it).</summary>
    public new void Toggle()
    {
        if (IsMeterHidden)
        {
            _userHidden = false;
            _hiddenUntilData = false;
            _autoHidden = false;
            IsOpen = true;
        }
        else
        {
            _userHidden = true;
        }
    }

    private void UpdateHiding()
    {
        if (_hiddenUntilData && _combatDataSeen)
            _hiddenUntilData = false;

        var inCombat = _combatDataService.IsInCombat;
        if (inCombat)
            _combatEndedAt = null;
        else if (_wasInCombat)
            _combatEndedAt = DateTime.Now;
        _wasInCombat = inCombat;

        if (!_config.AutoHide)
        {
            _autoHidden = false;
        }
        else if (!_autoHidden && _combatEndedAt is { } ended
                 && (DateTime.Now - ended).TotalSeconds >= _config.AutoHideTime)
        {
            _autoHidden = true;
            _combatEndedAt = null;
            _newCombatData = false;
        }

        if (_autoHidden && _newCombatData && _config.AutoShowOnNewCombatData)
            _autoHidden = false;
        _newCombatData = false;
    }

    public override bool DrawConditions()
    {
        UpdateHiding();
        return !IsMeterHidden && !_plugin.NativeMeterModeActive;
    }

    public override void PreDraw()
    {
        var flags = ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoCollapse;
        if (_config.IsLocked)
            flags |= ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoResize;
        else if (!_config.IsResizable)
            flags |= ImGuiWindowFlags.NoResize;
        Flags = flags;
        BgAlpha = _config.WindowOpacity;
    }

    // ----- clicks ------------------------------------------------------------------

    /// <summary>A click on a cell: the death recap for the deaths column, else the ability breakdown.</summary>
    internal void HandleCellClick(MeterTableKind kind, MeterRowViewModel row, MeterCellClick click)
    {
        var encounter = DisplayedEncounter;
        if (encounter == null)
            return;

        if (click == MeterCellClick.Deaths)
        {
            _deathRecapWindow.Show(encounter, row.CombatantKey, FormatCombatantName(row.Combatant.Name));
            return;
        }

        if (_config.EnableSpellBreakdown)
            _breakdownWindow.Open(encounter, row.CombatantKey, kind);
    }

    // ----- IMeterValueSource ----------------------------------------------------

    public double GetLiveDps(Combatant combatant, bool useMerged) =>
        useMerged ? combatant.MergedDps : combatant.EncDps;

    public double GetLiveHps(Combatant combatant, bool useMerged) =>
        useMerged ? combatant.MergedHps : combatant.EncHps;

    public double GetLiveRDps(Combatant combatant) => combatant.rDPS;

    public double ComputeLiveDtps(Combatant combatant)
    {
        var seconds = _displayed?.DurationSeconds ?? 0;
        return seconds > 0 ? (double)combatant.DamageTaken / seconds : 0;
    }

    public double GetLiveNDps(Combatant combatant) => combatant.nDPS;

    public UtilityCounter GetUtilityCounter(Combatant combatant) =>
        _displayed != null && _displayed.UtilityCounts.TryGetValue(combatant.Name, out var counter) ? counter : null!;

    /// <summary>
    /// "YOU" becomes the player's name (ReplaceYouWithPlayerName); HideNames shows the player (and the
    /// player's pets' owner part) as "You" instead; NameDisplayMode then shortens the name.
    /// </summary>
    public string FormatCombatantName(string rawName)
    {
        var name = rawName ?? "";
        var playerName = _webSocketService.CachedPlayerName;

        if (_config.HideNames)
        {
            if (name == "YOU" || name == playerName)
                return "You";
            if (playerName != "YOU" && name.Contains("(" + playerName + ")", StringComparison.Ordinal))
                name = name.Replace("(" + playerName + ")", "(You)", StringComparison.Ordinal);
        }
        else if (name == "YOU" && _config.ReplaceYouWithPlayerName)
        {
            name = playerName;
        }

        if (name == "YOU")
            return name;

        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _config.NameDisplayMode switch
        {
            "none" => "",
            "firstname" when parts.Length > 0 => parts[0],
            "initials" when parts.Length > 0 => string.Join(" ", Array.ConvertAll(parts, p => p[0] + ".")),
            _ => name,
        };
    }

    // ----- party list -------------------------------------------------------------

    /// <summary>
    /// Resolves a party-list slot's template for that member of the encounter shown; the local
    /// player's slot is the "YOU" combatant. False when there is no template or no such combatant.
    /// </summary>
    public bool TryResolvePartyListContent(string? memberName, string template, out string text, out Vector4 jobColor)
    {
        text = "";
        jobColor = default;
        if (string.IsNullOrEmpty(memberName) || string.IsNullOrEmpty(template))
            return false;

        var encounter = DisplayedEncounter;
        if (encounter == null)
            return false;

        var localName = _objectTable.LocalPlayer?.Name.TextValue ?? _webSocketService.CachedPlayerName;
        var key = memberName == localName ? "YOU" : memberName;
        if (!encounter.Combatants.TryGetValue(key, out var combatant) || combatant.IsPet)
            return false;

        var ctx = new TagContext(this, combatant, _config);
        text = TagTemplateCache.Get(template).Resolve(in ctx);
        jobColor = BarColorFor(combatant.Job);
        return true;
    }

    /// <summary>The texture provider the windows draw with (the native meter makes its bar ramp with it).</summary>
    internal ITextureProvider TextureProvider => _textureProvider;

    /// <summary>Folder of the job icons (<c>JOB.png</c>) of the configured icon set.</summary>
    internal string IconDirectory =>
        Path.Combine(_plugin.PluginInterface.AssemblyLocation.Directory?.FullName ?? "", "Media", "Icons", _config.IconSet);
}
