/*
 * Builds the configuration and the whole service graph in the constructor, wires the services to
 * each other and to the ImGui windows, registers the /brarerex command and the login, logout and
 * draw hooks, and undoes all of it in Dispose. The configuration is loaded or created first
 * because nearly every service and window is handed it. Each frame, DrawUI pumps the IINACT
 * websocket, runs UpdateNativeMeterLifecycle for the native meter windows, refreshes the local job
 * and pet caches once a second, and then draws the ImGui windows. OnCommand maps /brarerex
 * arguments onto table switches, diagnostics and window actions, and every SaveConfiguration bumps
 * ConfigurationVersion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Command;
using Dalamud.Interface.ManagedFontAtlas;
using Dalamud.Interface.Windowing;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using RentaRia.Helpers;
using RentaRia.Meters;
using RentaRia.Services;
using RentaRia.Services.Blacklist;
using RentaRia.Services.Combat;
using RentaRia.Services.Memory;
using RentaRia.Windows;
using RentaRia.Windows.Native;

namespace RentaRia;

public sealed partial class Plugin : IDalamudPlugin
{
    public string Name => "RentaRia 2.0";

    /// <summary>
    /// The only command handled here; it is registered in the constructor and removed in Dispose.
    /// </summary>
    private const string CommandName = "/brarerex";

    public IDalamudPluginInterface PluginInterface { get; init; }
    private ICommandManager CommandManager { get; init; }
    private IChatGui ChatGui { get; init; }
    public Configuration Configuration { get; init; }

    /// <summary>
    /// Holds MainWindow, ConfigWindow and AbilityBreakdownWindow; DrawUI draws it every frame, and
    /// Dispose empties it before the windows themselves are disposed.
    /// </summary>
    public readonly WindowSystem WindowSystem = new("RentaRia");
    public IDataManager DataManager { get; init; }
    internal MainWindow MainWindow { get; init; }
    private ConfigWindow ConfigWindow { get; init; }
    private IinactWebSocketService WebSocketService { get; init; }
    private CombatDataService CombatDataService { get; init; }
    private ClipRectsHelper ClipRectsHelper { get; init; }

    private AbilityBlacklistService AbilityBlacklistService { get; init; }
    private EncounterBlacklistFilter EncounterBlacklistFilter { get; init; }
    private AbilityBreakdownWindow AbilityBreakdownWindow { get; init; }
    private StatusSnapshotService StatusSnapshotService { get; init; }
    private LocalStatsProvider LocalStatsProvider { get; init; }
    private ExamineStatsService ExamineStatsService { get; init; }
    private PartyListAttachment PartyListAttachment { get; init; }

    private IPluginLog Log { get; init; }
    private IClientState ClientState { get; init; }
    private IObjectTable ObjectTable { get; init; }
    private IGameGui GameGui { get; init; }
    private IAddonLifecycle AddonLifecycle { get; init; }
    private IFramework Framework { get; init; }

    /// <summary>
    /// Null until LoadCustomFont finds the font file, and null again if the file is missing on a
    /// rebuild; GetCustomFont and GetCustomFontBold hand this value out as is.
    /// </summary>
    private IFontHandle _customFont;
    private IFontHandle _customFontBold;
    /// <summary>
    /// Set by the first LoadCustomFont call in the constructor, so RebuildCustomFonts does nothing
    /// if it is called before fonts were ever loaded.
    /// </summary>
    private bool _fontLoadAttempted;
    // /brarerex esctest watch - periodic escape diagnostic dump (tick-gated in DrawUI)
    private bool _escWatch;
    /// <summary>
    /// Starts at MinValue so the first watch dump happens on the first frame after the watch is
    /// switched on.
    /// </summary>
    private DateTime _lastEscWatchDump = DateTime.MinValue;
    /// <summary>
    /// Throttles the automatic main window reopen in DrawUI to one attempt per second.
    /// </summary>
    private DateTime _lastReopenCheck = DateTime.MinValue;
    /// <summary>
    /// MinValue makes the first frame refresh the job and pet caches at once, then once per second
    /// after that.
    /// </summary>
    private DateTime _lastJobCacheStamp = DateTime.MinValue;

    public Plugin(
        IDalamudPluginInterface pluginInterface,
        ICommandManager commandManager,
        IChatGui chatGui,
        IPluginLog log,
        ITextureProvider textureProvider,
        ICondition condition,
        IClientState clientState,
        IFramework framework,
        IObjectTable objectTable,
        IGameGui gameGui,
        IAddonLifecycle addonLifecycle,
        IPartyList partyList,
        IDataManager dataManager)
    {
        PluginInterface = pluginInterface;
        CommandManager = commandManager;
        ChatGui = chatGui;
        Log = log;
        ClientState = clientState;
        ObjectTable = objectTable;
        GameGui = gameGui;
        AddonLifecycle = addonLifecycle;
        Framework = framework;
        DataManager = dataManager;
        // Set up from the data manager before any of the services and windows below are
        // constructed.
        AbilityNameResolver.Initialize(dataManager);

        // The `as` cast yields null both when nothing was saved and when the stored object is not
        // a Configuration; either way a new one is made, and only that new one gets the
        // fresh-install defaults, so saved settings are never overwritten.
        var savedConfig = PluginInterface.GetPluginConfig() as Configuration;
        Configuration = savedConfig ?? new Configuration();
        if (savedConfig == null)
            Configuration.ApplyFreshInstallDefaults();

        // Only null is checked, so a saved empty column set stays empty; just a missing set gets
        // these default DPS columns.
        if (Configuration.DpsEnabledColumns == null)
        {
            Configuration.DpsEnabledColumns = new HashSet<string>
            {
                "icon", "name", "encdps", "mergedDamage", "damagePct", "crithitPct", "deaths"
            };
        }
        if (Configuration.HpsEnabledColumns == null)
        {
            Configuration.HpsEnabledColumns = new HashSet<string>
            {
                "icon", "name", "enchps", "mergedHealed", "healedPct", "overHealPct", "deaths"
            };
        }

        Configuration.EnsureColumnDefs();

        // The websocket service is built first because CombatDataService, the status, stats and
        // examine services all take it or are attached to it afterwards.
        WebSocketService = new IinactWebSocketService(Configuration, Log,
            PluginInterface.ConfigDirectory.FullName, ClientState, ObjectTable, PluginInterface);
        CombatDataService = new CombatDataService(condition, Log, Configuration,
            PluginInterface.ConfigDirectory.FullName, commandManager, framework,
            WebSocketService, ClientState);
        // Every combat data update the websocket raises goes straight to CombatDataService, which
        // also gets a direct reference to the websocket service.
        WebSocketService.OnCombatDataUpdate += CombatDataService.ProcessCombatData;
        WebSocketService.SetCombatDataService(CombatDataService);

        StatusSnapshotService = new StatusSnapshotService(framework, ObjectTable, Configuration, Log);
        WebSocketService.SetStatusSnapshotService(StatusSnapshotService);

        // The reconciler needs the websocket service's log parsing context and the snapshot
        // service, so it can only be made after both and is then attached to the snapshot service.
        var reconciler = new StatusIntervalReconciler(WebSocketService.LogParsingContext,
            StatusSnapshotService, condition, DataManager, Log);
        StatusSnapshotService.SetReconciler(reconciler);

        LocalStatsProvider = new LocalStatsProvider(framework, Configuration, Log);
        WebSocketService.SetLocalStatsProvider(LocalStatsProvider);

        ExamineStatsService = new ExamineStatsService(framework, partyList, objectTable, condition,
            clientState, gameGui, addonLifecycle, dataManager, Configuration, Log);
        WebSocketService.SetExamineStatsService(ExamineStatsService);

        PartyListAttachment = new PartyListAttachment(Log, framework, gameGui);

        ClipRectsHelper = new ClipRectsHelper(Configuration, Log);
        // The blacklist service is handed SaveConfiguration itself, so its saves also bump
        // ConfigurationVersion.
        AbilityBlacklistService = new AbilityBlacklistService(Configuration, SaveConfiguration, Log);
        var buffCalculator = new ComputationalBuffCalculator(WebSocketService, Configuration, Log);
        EncounterBlacklistFilter = new EncounterBlacklistFilter(AbilityBlacklistService, buffCalculator, Log);
        // FontProvider is a lambda that calls GetCustomFont each time, so the breakdown window
        // sees the current handle even though fonts are only loaded further down and may be
        // replaced later by RebuildCustomFonts.
        AbilityBreakdownWindow = new AbilityBreakdownWindow
        {
            BlacklistService = AbilityBlacklistService,
            Config = Configuration,
            SaveConfig = SaveConfiguration,
            TextureProvider = textureProvider,
            DataManager = dataManager,
            FontProvider = () => GetCustomFont(),
            ExamineStatsService = ExamineStatsService,
        };
        MainWindow = new MainWindow(this, CombatDataService, ClipRectsHelper, Log, textureProvider,
            condition, clientState, objectTable, WebSocketService,
            AbilityBreakdownWindow, AbilityBlacklistService, EncounterBlacklistFilter);
        // The breakdown window is built before MainWindow, which takes it as a constructor
        // argument, so its name formatter can only be filled in here.
        AbilityBreakdownWindow.FormatName = MainWindow.FormatCombatantName;

        // Takes MainWindow, so it has to follow the MainWindow construction.
        PartyListMeterService = new PartyListMeterService(Configuration, PartyListAttachment,
            CombatDataService, MainWindow, Log);

        ConfigWindow = new ConfigWindow(this)
        {
            BlacklistService = AbilityBlacklistService,
        };

        WebSocketService.OnConnectionStateChanged += MainWindow.OnConnectionStateChanged;

        WindowSystem.AddWindow(MainWindow);
        WindowSystem.AddWindow(ConfigWindow);
        WindowSystem.AddWindow(AbilityBreakdownWindow);

        // This help text is what the command list in the game shows; PrintHelpToChat prints a
        // similar list to chat on demand.
        CommandManager.AddHandler(CommandName, new CommandInfo(OnCommand)
        {
            HelpMessage = "Open RentaRia configuration or toggle main window\n" +
                          "/brarerex → Toggle main window\n" +
                          "/brarerex config → Open configuration\n" +
                          "/brarerex connect → Connect to IINACT\n" +
                          "/brarerex disconnect → Disconnect from IINACT\n" +
                          "/brarerex enable dps|hps|dt → Turn a meter table on\n" +
                          "/brarerex disable dps|hps|dt → Turn a meter table off\n" +
                          "/brarerex toggle → Turn all meters off (remembering which " +
                          "were on), or bring the remembered set back\n" +
                          "/brarerex help → Print this command list to the game chat\n"
        });

        // Fonts load after the windows exist; windows reach them through the getters, not through
        // copies taken now.
        LoadCustomFont();

        // DrawUI becomes the per-frame entry point from here on.
        PluginInterface.UiBuilder.Draw += DrawUI;
        PluginInterface.UiBuilder.OpenConfigUi += DrawConfigUI;
        PluginInterface.UiBuilder.OpenMainUi += DrawMainUI;

        ClientState.Login += OnLogin;
        ClientState.Logout += OnLogout;

        // NativeAvailable is only decided here, so everything constructed above runs with it still
        // false; a failed initialization leaves native render mode and party-list meters disabled
        // without stopping the plugin.
        try
        {
            KamiToolKit.KamiToolKitLibrary.Initialize(pluginInterface);
            NativeAvailable = true;
        }
        catch (Exception ex)
        {
            NativeAvailable = false;
            Log.Error(ex, "KamiToolKit initialization failed - native render features will be unavailable");
        }
        // Must follow the KamiToolKit initialization because ApplyPartyListMeterConfig skips the
        // service when the party-list meter is enabled but NativeAvailable is false.
        ApplyPartyListMeterConfig("plugin startup");

        Log.Info("RentaRia initialized - waiting for character login");
    }

    /// <summary>
    /// Goes up by one on every save, so code holding an earlier value can tell that the
    /// configuration was saved since.
    /// </summary>
    internal int ConfigurationVersion { get; private set; }

    public void SaveConfiguration()
    {
        ConfigurationVersion++;
        PluginInterface.SavePluginConfig(Configuration);
    }

    private void OnCommand(string command, string args)
    {
        // Trimming and lowercasing lets " Config " match "config", but inner spaces are not
        // collapsed, so "enable  dps" with two spaces falls through to the unknown branch.
        var trimmedArgs = args.Trim().ToLower();

        switch (trimmedArgs)
        {
            case "config" or "settings":
                DrawConfigUI();
                break;

            case "connect":
                WebSocketService.Connect();
                Log.Info("Manually connecting to IINACT");
                break;

            case "disconnect":
                WebSocketService.Disconnect();
                Log.Info("Manually disconnected from IINACT");
                break;

            case "statstest":
                RunStatsTest();
                break;

            case "examstats":
                ExamineStatsService.LogDiagnostics();
                break;

            case "nativetest":
                ToggleNativeTest();
                break;

            case "pltest":
                TogglePartyListTest();
                break;

            case "esctest":
                RunEscapeTest();
                break;

            // Only flips the flag; DrawUI does the once-per-second dump while it is set.
            case "esctest watch":
                _escWatch = !_escWatch;
                Log.Info("[ESC] Once-per-second escape dump is now " + (_escWatch ? "ON" : "OFF") + ".");
                break;

            case "enable dps" or "enable hps" or "enable dt":
                // Slices off the verb and its space, e.g. "enable hps" minus its first 7
                // characters leaves "hps".
                SetMeterTableEnabled(trimmedArgs["enable ".Length..], true);
                break;

            case "disable dt" or "disable dps" or "disable hps":
                SetMeterTableEnabled(trimmedArgs["disable ".Length..], false);
                break;

            case "enable" or "disable":
                // One word only - there is no valid default table to guess.
                Log.Info("Usage: /brarerex " + trimmedArgs + " dps|hps|dt");
                ChatGui.Print("Usage: /brarerex " + trimmedArgs + " dps|hps|dt",
                    "RentaRia", null);
                break;

            case "toggle":
                ToggleMeterSet();
                break;

            case "help":
                PrintHelpToChat();
                break;

            // A bare /brarerex toggles the main window only while logged in; otherwise it only
            // logs.
            case "":
                if (ClientState.IsLoggedIn)
                    MainWindow.Toggle();
                else
                    Log.Info("Cannot open RentaRia - not logged into a character");
                break;

            default:
                Log.Info("Unknown command argument: " + trimmedArgs);
                // Point any typo straight at the command list that does work.
                ChatGui.Print("Unknown subcommand \"" + trimmedArgs + "\".",
                    "RentaRia", null);
                // The unknown argument is echoed to chat and followed by the full public command
                // list.
                PrintHelpToChat();
                break;
        }
    }

    /// <summary>
    /// Lists only the public subcommands; the diagnostic ones (statstest, examstats, nativetest,
    /// pltest, esctest) are left out.
    /// </summary>
    private void PrintHelpToChat()
    {
        ChatGui.Print("Commands:", "RentaRia", null);
        ChatGui.Print("/brarerex → Toggle the main window", "RentaRia", null);
        ChatGui.Print("/brarerex config → Open configuration", "RentaRia", null);
        ChatGui.Print("/brarerex connect → Connect to IINACT", "RentaRia", null);
        ChatGui.Print("/brarerex disconnect → Disconnect from IINACT", "RentaRia", null);
        ChatGui.Print("/brarerex enable dps|hps|dt → Turn a meter table on", "RentaRia", null);
        ChatGui.Print("/brarerex disable dps|hps|dt → Turn a meter table off", "RentaRia", null);
        ChatGui.Print("/brarerex toggle → Turn all meters off (remembering which " +
                      "were on), or bring the remembered set back", "RentaRia", null);
        ChatGui.Print("/brarerex help → Show this list", "RentaRia", null);
    }

    /// <summary>
    /// /brarerex nativetest diagnostic toggle - flips between the native and ImGui render modes.
    /// </summary>
    private void ToggleNativeTest()
    {
        // SetRenderMode refuses Native when KamiToolKit is unavailable and saves only on a real
        // change; the window is created or torn down on the next frame by
        // UpdateNativeMeterLifecycle.
        SetRenderMode(Configuration.RenderMode
            == RenderMode.Native ? RenderMode.ImGui : RenderMode.Native);
    }

    /// <summary>
    /// /brarerex pltest diagnostic toggle - experimental party-list attachment probe.
    /// </summary>
    private void TogglePartyListTest()
    {
        // Without KamiToolKit the probe returns before PartyListAttachment is touched.
        if (!NativeAvailable)
        {
            Log.Info("[PLTEST] KamiToolKit is unavailable (initialization failed) - the party-list probe cannot attach. Nothing was touched.");
            return;
        }
        // Returns without toggling while the real party-list meter is enabled.
        if (Configuration.PartyListMeterEnabled)
        {
            // The real party-list feature and the probe are mutually exclusive.
            Log.Info("[PLTEST] The party-list METER feature is enabled - the diagnostic probe cannot attach alongside it. Disable it in Settings -> Display first.");
            return;
        }
        PartyListAttachment.Toggle();
    }

    // ----- /brarerex enable | disable | toggle -----------------------------------

    private void SetMeterTableEnabled(string meter, bool enabled)
    {
        // An unknown name returns before the save, so the configuration is left untouched; the
        // OnCommand cases only ever pass dps, hps or dt.
        switch (meter)
        {
            case "dps": Configuration.ShowDpsTable = enabled; break;
            case "hps": Configuration.ShowHpsTable = enabled; break;
            case "dt":  Configuration.ShowDamageTakenTable = enabled; break;
            default:
                Log.Info($"Unknown meter '{meter}' - expected dps, hps or dt.");
                return;
        }

        // Only the flags are saved here; the native windows follow on the next frame because
        // UpdateNativeMeterLifecycle reads these Show flags.
        SaveConfiguration();
        Log.Info($"[RentaRia] {meter.ToUpper()} meter {(enabled ? "enabled" : "disabled")}.");
    }

    /// <summary>
    /// Flip the meters on and off as a set. If any table is showing they all go
    /// down and the set that was on is remembered. If none are showing, the
    /// remembered set comes back, or DPS+HPS when nothing was remembered.
    /// </summary>
    private void ToggleMeterSet()
    {
        var dps = Configuration.ShowDpsTable;
        var hps = Configuration.ShowHpsTable;
        var dt  = Configuration.ShowDamageTakenTable;

        // Example: with DPS and DT on, the memory becomes dps+dt and all three go off; the next
        // toggle turns DPS and DT back on and leaves HPS off.
        if (dps || hps || dt)
        {
            var remembered = new List<string>(3);
            if (dps) remembered.Add("dps");
            if (hps) remembered.Add("hps");
            if (dt)  remembered.Add("dt");
            Configuration.MeterToggleMemory = remembered;

            Configuration.ShowDpsTable = false;
            Configuration.ShowHpsTable = false;
            Configuration.ShowDamageTakenTable = false;
            SaveConfiguration();
            Log.Info($"[RentaRia] All meters off (remembered: {string.Join("+", remembered)}). /brarerex toggle brings them back.");
            return;
        }

        // Restoring does not clear the memory, and the next switch-off rewrites it anyway.
        var back = Configuration.MeterToggleMemory;
        // A null or empty memory falls back to DPS and HPS.
        if (back == null || back.Count == 0)
            back = new List<string> { "dps", "hps" };

        Configuration.ShowDpsTable = back.Contains("dps");
        Configuration.ShowHpsTable = back.Contains("hps");
        Configuration.ShowDamageTakenTable = back.Contains("dt");
        SaveConfiguration();
        Log.Info($"[RentaRia] Meters restored: {string.Join("+", back)}.");
    }

    // ----- diagnostics ---------------------------------------------------------

    private void RunStatsTest()
    {
        // The diagnostic is read first so it can be logged in both the inactive and the active
        // case.
        var diagnostic = LocalStatsProvider.GetDiagnostic();
        if (!LocalStatsProvider.TryGetLocalStats(out LocalStats stats))
        {
            Log.Info("[STATSTEST] Provider state: INACTIVE - " + diagnostic);
            return;
        }

        var age = DateTime.Now - stats.CapturedAt;
        Log.Info($"[STATSTEST] Provider state: ACTIVE ({diagnostic}), snapshot age {age.TotalSeconds:F1}s");
        Log.Info($"[STATSTEST] Level={stats.Level} RawCrit={stats.RawCrit} RawDh={stats.RawDh} RawDet={stats.RawDet}");
        // Rates are fractions shown as percentages; a CritMultiplier of 1.55 is logged as a crit
        // damage bonus of +55.0%.
        Log.Info($"[STATSTEST] CritRate={stats.CritRate * 100d:F1}% DhRate={stats.DhRate * 100d:F1}% " +
                 $"CritMultiplier={stats.CritMultiplier:F3} (crit damage bonus +{(stats.CritMultiplier - 1d) * 100d:F1}%)");
        Log.Info("[STATSTEST] Compare: Character window -> Attributes -> Critical Hit tooltip shows 'Critical Hit Rate: X.X%' and 'Critical Hit Damage: +Y.Y%' - CritRate should match the rate; CritMultiplier-1 should match the damage bonus. Direct Hit Rate tooltip should match DhRate.");
    }

    private void RunEscapeTest()
    {
        Log.Info($"[ESC] RenderMode={Configuration.RenderMode} nativeActive={NativeMeterModeActive} nativeAvailable={NativeAvailable} loggedIn={ClientState.IsLoggedIn}");

        // Whether the game's system menu addon is open is taken as the sign that Escape reached
        // the game.
        var systemMenu = GameGui.GetAddonByName("SystemMenu");
        Log.Info($"[ESC] game system menu addon 'SystemMenu' open={!systemMenu.IsNull}" +
                 (systemMenu.IsNull ? " (Escape did NOT reach the game)" : " (Escape DID reach the game)"));

        var anyNativeWindow = false;
        foreach (var slot in NativeMeterSlots)
        {
            if (slot.Window != null)
            {
                anyNativeWindow = true;
                slot.Window.LogEscapeDiagnostics();
            }
        }
        if (!anyNativeWindow)
            Log.Info("[ESC] No native meter window exists right now (ImGui render mode, logged out, or all tables attached/disabled).");

        Log.Info("[ESC] --- Dalamud ImGui windows (a focused window with RespectCloseHotkey inhibits Escape for the WHOLE game) ---");
        foreach (var window in WindowSystem.Windows)
        {
            // A window counts as blocking Escape only when it is focused, respects the close
            // hotkey, and is neither pinned nor click-through.
            var inhibits = window.IsFocused && window.RespectCloseHotkey && !window.IsPinned && !window.IsClickthrough;
            Log.Info($"[ESC]   '{window.WindowName}' open={window.IsOpen} focused={window.IsFocused} respectCloseHotkey={window.RespectCloseHotkey} " +
                     $"pinned={window.IsPinned} clickthrough={window.IsClickthrough} => inhibitsGameEscape={inhibits}");
        }
        Log.Info("[ESC] ===== end of escape diagnostic =====");
    }

    // ----- lifecycle -----------------------------------------------------------

    public void Dispose()
    {
        // Login and logout handlers are detached first so neither runs during teardown.
        ClientState.Login -= OnLogin;
        ClientState.Logout -= OnLogout;

        // Native windows are disposed on the framework thread; Wait gives up after 5 seconds and
        // its result is not checked, so a slow teardown just lets Dispose continue.
        if (_nativeDpsSlot.Window != null || _nativeHpsSlot.Window != null || _nativeDtSlot.Window != null)
        {
            try
            {
                Framework.RunOnFrameworkThread(() => DisposeAllNativeMeterWindows("plugin unload"))
                    .Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[NATIVE] Native window teardown during unload failed");
            }
        }

        // Roughly the reverse of construction, so the websocket service that feeds the others is
        // disposed last.
        PartyListMeterService?.Dispose();
        PartyListAttachment?.Dispose();
        AbilityBlacklistService?.Dispose();
        ClipRectsHelper?.Dispose();
        ExamineStatsService?.Dispose();
        LocalStatsProvider?.Dispose();
        StatusSnapshotService?.Dispose();
        CombatDataService?.Dispose();
        WebSocketService?.Dispose();

        CommandManager.RemoveHandler(CommandName);

        _customFont?.Dispose();
        _customFontBold?.Dispose();

        // The UI hooks are detached before the windows are removed and disposed.
        PluginInterface.UiBuilder.Draw -= DrawUI;
        PluginInterface.UiBuilder.OpenConfigUi -= DrawConfigUI;
        PluginInterface.UiBuilder.OpenMainUi -= DrawMainUI;

        WindowSystem.RemoveAllWindows();
        MainWindow?.Dispose();
        ConfigWindow?.Dispose();
        AbilityBreakdownWindow?.Dispose();

        // Cleanup runs only if initialization succeeded, after the native windows above, on the
        // framework thread and with the same 5-second limit.
        if (NativeAvailable)
        {
            try
            {
                Framework.RunOnFrameworkThread(() => KamiToolKit.KamiToolKitLibrary.Cleanup())
                    .Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "KamiToolKit cleanup failed");
            }
        }

        Log.Info("RentaRia disposed");
    }

    private void OnLogin()
    {
        Log.Info("[RentaRia] Character logged in - connecting to IINACT and showing window");
        // All steps share one try, so a failing Connect also skips opening the window and
        // reapplying the party-list meter setting.
        try
        {
            WebSocketService.Connect();
            MainWindow.IsOpen = true;
            // StartHidden is applied after IsOpen is set, so the window exists in its hidden state
            // rather than being closed.
            if (Configuration.StartHidden)
                MainWindow.ApplyStartHidden();
            ApplyPartyListMeterConfig("login");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to connect to IINACT on login");
        }
    }

    private void OnLogout(int type, int code)
    {
        Log.Info("[RentaRia] Character logged out - disconnecting from IINACT and closing window");
        // Native windows are disposed here at once instead of waiting for the next frame's
        // lifecycle pass; an exception in any step skips the steps after it.
        try
        {
            DisposeAllNativeMeterWindows("logout event");
            PartyListAttachment.Disable("logout event");
            MainWindow.IsOpen = false;
            WebSocketService.Disconnect();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to handle logout properly");
        }
    }

    private void DrawUI()
    {
        // The websocket update and the native lifecycle pass both run before any ImGui drawing in
        // the frame.
        WebSocketService.Update();
        UpdateNativeMeterLifecycle();

        // The dump is throttled to once per second and wrapped so a failing dump cannot break the
        // frame.
        if (_escWatch && (DateTime.Now - _lastEscWatchDump).TotalSeconds >= 1)
        {
            _lastEscWatchDump = DateTime.Now;
            try
            {
                RunEscapeTest();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ESC] watch dump failed");
            }
        }

        // Reopen the main window once a second if it got closed while a character is in the world.
        if (!MainWindow.IsOpen && ClientState.IsLoggedIn && ObjectTable.LocalPlayer != null
            && (DateTime.Now - _lastReopenCheck).TotalSeconds >= 1)
        {
            // Needs a local player object as well as the login flag, and the timestamp limits
            // reopen attempts to one per second.
            _lastReopenCheck = DateTime.Now;
            MainWindow.IsOpen = true;
        }

        // The job and pet caches are refreshed at most once per second.
        if ((DateTime.Now - _lastJobCacheStamp).TotalSeconds >= 1)
        {
            _lastJobCacheStamp = DateTime.Now;

            try
            {
                // A null or empty abbreviation leaves the previously cached job in place; a found
                // one is stored uppercased, e.g. "whm" becomes "WHM".
                var jobAbbr = ObjectTable.LocalPlayer?.ClassJob.Value.Abbreviation.ExtractText();
                if (!string.IsNullOrEmpty(jobAbbr))
                    LocalPlayerJobCache.JobAbbr = jobAbbr.ToUpperInvariant();
            }
            catch
            {
                // best effort - retried on the next tick
            }

            try
            {
                // Pet names are case-insensitive, so duplicates collapse; each pet's id is its
                // EntityId as eight uppercase hex digits, e.g. 0x400012AB becomes "400012AB".
                var petNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var pets = new List<(string Id, uint OwnerId)>();
                var playerNames = new Dictionary<uint, string>();

                foreach (var obj in ObjectTable)
                {
                    if (obj is IBattleNpc npc && npc.BattleNpcKind == BattleNpcSubKind.Pet)
                    {
                        var petName = npc.Name.TextValue;
                        if (!string.IsNullOrEmpty(petName))
                        {
                            petNames.Add(petName);
                            pets.Add((npc.EntityId.ToString("X8"), npc.OwnerId));
                        }
                    }
                    else if (obj.ObjectKind == ObjectKind.Player)
                    {
                        var playerName = obj.Name.TextValue;
                        if (!string.IsNullOrEmpty(playerName))
                            playerNames[obj.EntityId] = playerName;
                    }
                }

                // With no pets found, Publish is not called and the registry is left as it was; a
                // pet whose owner is not a player in the table gets a name entry but no owner
                // entry.
                if (petNames.Count > 0)
                {
                    var petOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (id, ownerId) in pets)
                    {
                        if (playerNames.TryGetValue(ownerId, out var ownerName))
                            petOwners[id] = ownerName;
                    }
                    GamePetRegistry.Publish(petNames, petOwners);
                }
            }
            catch
            {
                // best effort - retried on the next tick
            }
        }

        try
        {
            // A throw from any window is logged here instead of escaping into the draw hook, and
            // is logged again on every frame it recurs.
            WindowSystem.Draw();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to draw the windows");
        }
    }

    /// <summary>
    /// Can return null when the font file was missing or loading failed.
    /// </summary>
    public IFontHandle GetCustomFont() => _customFont;

    public IFontHandle GetCustomFontBold() => _customFontBold;

    public void ReconnectWebSocket()
    {
        Log.Info("Reconnecting to IINACT to apply settings changes");
        // Always disconnects and then connects again, even if no connection was open.
        WebSocketService.Disconnect();
        WebSocketService.Connect();
    }

    public bool IsIinactIpcAvailable() => WebSocketService.IsIinactAvailable;

    private void DrawConfigUI()
    {
        if (ConfigWindow != null)
            ConfigWindow.IsOpen = true;
    }

    private void DrawMainUI()
    {
        if (!ClientState.IsLoggedIn)
            return;
        // Opening from the plugin installer first undoes a hidden meter via Toggle, then makes
        // sure the main window is open; nothing happens while logged out.
        if (MainWindow.IsMeterHidden)
            MainWindow.Toggle();
        MainWindow.IsOpen = true;
    }

    private void LoadCustomFont()
    {
        _fontLoadAttempted = true;
        try
        {
            // Size is 16 px plus the configured offset with a 6 px floor, e.g. an offset of 2
            // gives 18 px and an offset of -12 gives 6 px, not 4.
            var fontSizePx = Math.Max(6f, 16f + Configuration.FontSizeOffset);
            // A missing assembly directory gives an empty base, so the font path becomes the
            // relative Media/Fonts path.
            var fontDirectory = PluginInterface.AssemblyLocation.Directory?.FullName ?? "";

            // Each face is checked on its own, so a missing file leaves only that handle null.
            var fontPath = Path.Combine(fontDirectory, "Media", "Fonts", "expressway.ttf");
            if (File.Exists(fontPath))
            {
                _customFont = PluginInterface.UiBuilder.FontAtlas.NewDelegateFontHandle(e =>
                    e.OnPreBuild(tk => tk.AddFontFromFile(fontPath, new SafeFontConfig { SizePx = fontSizePx })));
                Log.Info($"Loaded custom font from {fontPath} at {fontSizePx}px");
            }
            else
            {
                Log.Warning("Font file not found at " + fontPath);
            }

            var fontPathBold = Path.Combine(fontDirectory, "Media", "Fonts", "expressway-bold.ttf");
            if (File.Exists(fontPathBold))
            {
                _customFontBold = PluginInterface.UiBuilder.FontAtlas.NewDelegateFontHandle(e =>
                    e.OnPreBuild(tk => tk.AddFontFromFile(fontPathBold, new SafeFontConfig { SizePx = fontSizePx })));
                Log.Info($"Loaded custom bold font from {fontPathBold} at {fontSizePx}px");
            }
            else
            {
                Log.Warning("Bold font file not found at " + fontPathBold);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load custom fonts");
        }
    }

    public void RebuildCustomFonts()
    {
        if (!_fontLoadAttempted)
            return;

        // Handles are disposed and nulled before reloading, so a file missing at rebuild time
        // leaves null rather than a disposed handle.
        _customFont?.Dispose();
        _customFontBold?.Dispose();
        _customFont = null;
        _customFontBold = null;
        LoadCustomFont();
    }
}
