using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using Dalamud.Plugin.Services;
using Websocket.Client;
using RentaRia.Data;
using RentaRia.Models;
using RentaRia.Models.Buffs;
using RentaRia.Models.Combat;
using RentaRia.Utilities;
using RentaRia.Services.Calculation;
using RentaRia.Services.Attribution;
using RentaRia.Services.NetworkLog;
using RentaRia.Services.LogParsing;
using RentaRia.Services.Breakdown;
using RentaRia.Services.LogLine;
using LogParsingContext = RentaRia.Services.LogParsing.LogParsingContext;

namespace RentaRia.Services;

public class IinactWebSocketService : IDisposable
{
    private readonly IPluginLog _log;
    private readonly Configuration _config;
    private readonly IObjectTable _objectTable;
    private CombatDataService? _combatDataService;
    private WebsocketClient? _client;
    private bool _isConnected;
    private bool _shouldClearOnNextUpdate;
    private DateTime _lastReconnectAttempt = DateTime.MinValue;
    private readonly Dictionary<string, ActorState> _actorStateById = new();
    private readonly Dictionary<string, string> _actorIdByName = new();
    private readonly Dictionary<string, (long maxHp, int shieldPercent)> _lastShieldPercentByTarget = new();

    // Active status tracking per actor (applied via Type 26, removed via Type 30)
    private readonly Dictionary<(string TargetId, string StatusId), ActiveStatus> _activeStatuses = new();
    private readonly HashSet<(string StatusId, string TargetId)> _countedShields = new();

    // Recent ability casts for Type 37 numeric inference (keyed by source ID)
    private readonly Dictionary<string, List<RecentAbilityCast>> _recentCastsBySourceId = new();

    // Pet tracking
    private readonly Dictionary<string, PetInfo> _petOwnership = new();  // pet ID → info
    private readonly Dictionary<string, List<PendingPetAction>> _pendingPetActions = new();  // pet ID → buffered actions

    public Encounter CurrentEncounter { get; private set; } = new();

    private int _lastRawActDurationSeconds = -1;
    private long _lastRawActDamage = -1;

    private int _pendingRolloverConfirmations;
    private const int ROLLOVER_MIN_PREV_DURATION_SECONDS = 10;
    private const int ROLLOVER_MAX_NEW_DURATION_SECONDS = 5;
    private const int ROLLOVER_REQUIRED_CONFIRMATIONS = 2;

    private const int ROLLOVER_LOG_MIN_REGRESSION_SECONDS = 5;
    private const int ENCOUNTER_STATE_LOG_INTERVAL_SECONDS = 30;
    private DateTime _lastEncounterStateLog = DateTime.MinValue;
    private bool _lastActIsActive;

    private string _overlayId = Guid.NewGuid().ToString();

    public event Action<Encounter>? OnCombatDataUpdate;
    public event Action<bool>? OnConnectionStateChanged;

    private readonly string _logLineFilePath;
    private readonly NamingHelper _namingHelper;
    private readonly LogLineService _logLineService;
    private readonly LogParsingContext _logParsingContext;
    private readonly DerivedStatsCalculator _derivedStatsCalculator;
    private readonly PetHelper _petHelper;
    private readonly CombatDataParser _combatDataParser;
    private readonly PetStatsAggregator _petStatsAggregator;
    private readonly BreakdownService _breakdownService;
    private string? _cachedDalamudPlayerName;

    // DoT/HoT calculation: run immediately - CombatData is primary source, 
    // pending estimations retry when duration becomes available
    private const int DOT_CALCULATION_DELAY_MS = 0;
    private CancellationTokenSource? _dotCalculationCancellation;

    // Crit/DH recalculation throttle (periodic during combat, not on every hit)
    private DateTime _lastCritDhRecalculation = DateTime.MinValue;
    private const int CRIT_DH_RECALC_INTERVAL_SECONDS = 10;

    // Pre-combat buffer to track ability usage before combat officially starts
    private readonly List<(DateTime timestamp, string[] parts)> _preCombatBuffer = new();
    private DateTime _lastBufferCleanup = DateTime.Now;

    // Combat timing tracking for buffer merge
    private bool _wasInCombat;
    private DateTime? _combatStartTime;
    private DateTime? _encounterStartTime;  // Actual encounter start (combat start - duration)
    private bool _bufferMerged;  // Track if buffer has been merged for current combat
    private DateTime _lastBuffDebugPrintTime = DateTime.MinValue;  // For 1x/sec buff debug output

    // Message buffering: LogLines are collected and processed in timestamp order on a timer,
    // while CombatData is processed immediately.
    private const int MESSAGE_BUFFER_DELAY_MS = 50;
    private readonly List<(DateTime timestamp, string logLine)> _messageBuffer = new();
    private readonly object _messageBufferLock = new();
    // LogLines (timer thread) and CombatData (socket or IPC thread) change the same encounter state, one at a time.
    private readonly object _encounterStateLock = new();
    private Timer? _messageProcessingTimer;
    private bool _shouldCalculateDoTsOnNextTick;
    private string? _playerName;

    // IPC mode (plugin-to-plugin via Dalamud gates)
    private readonly IDalamudPluginInterface _pluginInterface;
    private const string IinactListeningGate = "IINACT.Server.Listening";
    private const string IinactCreateSubscriberGate = "IINACT.CreateSubscriber";
    private const string IinactUnsubscribeGate = "IINACT.Unsubscribe";
    private const string OurIpcGateName = "RentaRia.IinactIpc";
    private DateTime _lastIpcPollAttempt = DateTime.MinValue;
    private ICallGateProvider<JObject, bool>? _ipcReceiver;
    private bool _ipcSubscribed;
    public bool IsIinactAvailable { get; private set; }

    public string CachedPlayerName => _cachedDalamudPlayerName ?? "YOU";

    public LogParsingContext LogParsingContext => _logParsingContext;

    public string? PlayerName
    {
        get => _playerName;
        private set
        {
            if (_playerName != value)
            {
                _playerName = value;
                if (_config.DebugMode)
                {
                    _log.Info("[Breakdown] Player name set to: " + value);
                }
            }
        }
    }

    public IinactWebSocketService(Configuration config, IPluginLog log, string configDirectory, IClientState clientState, IObjectTable objectTable, IDalamudPluginInterface pluginInterface)
    {
        _config = config;
        _log = log;
        _objectTable = objectTable;
        _pluginInterface = pluginInterface;
        _logLineFilePath = System.IO.Path.Combine(configDirectory, "loglines.log");
        _namingHelper = new NamingHelper(log, config);
        _breakdownService = new BreakdownService();
        _derivedStatsCalculator = new DerivedStatsCalculator(config, log, _namingHelper, _breakdownService);
        _petHelper = new PetHelper(config, log, _namingHelper, _breakdownService, _petOwnership, _actorIdByName, _pendingPetActions);
        _combatDataParser = new CombatDataParser(CurrentEncounter);
        _petStatsAggregator = new PetStatsAggregator();
        _logParsingContext = new LogParsingContext(config, log, CurrentEncounter, _namingHelper, _petHelper, _breakdownService,
            _actorStateById, _actorIdByName, _lastShieldPercentByTarget, _activeStatuses, _countedShields,
            _recentCastsBySourceId, _petOwnership, _pendingPetActions);
        _logLineService = new LogLineService(config, log, _logParsingContext);
        _logLineService.GetType00Parser().SetPetTrackingReferences(_petOwnership, _pendingPetActions);
        _logLineService.GetType21_22Parser().SetPreCombatBufferReferences(_preCombatBuffer, () => _bufferMerged);
    }

    private void HandleMessage(string message)
    {
        // Handle keepalive
        if (message == ".")
        {
            _client?.Send(".");
            return;
        }

        try
        {
            var data = JObject.Parse(message);
            var type = data["type"]?.ToString();

            switch (type)
            {
                case "broadcast":
                    var msgType = data["msgtype"]?.ToString();
                    switch (msgType)
                    {
                        case "CombatData":
                            if (data["msg"] is JObject msg)
                            {
                                lock (_encounterStateLock)
                                    HandleCombatData(msg);
                            }
                            else
                            {
                                _log.Warning("[RentaRia] CombatData msg was null or not a JObject");
                            }
                            break;
                        case "LogLine":
                            var logLine = data["msg"]?.ToString();
                            if (logLine != null)
                            {
                                BufferLogLineMessage(logLine);
                            }
                            break;
                    }
                    break;

                case "CombatData":
                    lock (_encounterStateLock)
                        HandleCombatData(data);
                    break;

                case "LogLine":
                    var logLineData = data["rawLine"]?.ToString();
                    if (logLineData != null)
                    {
                        // Use buffering for LogLines to handle timing issues with pet attribution
                        BufferLogLineMessage(logLineData);
                    }
                    break;

                case "send":
                    // Response to our getLogLines request
                    if (data["msgData"] is JObject sendData)
                    {
                        HandleSend(sendData);
                    }
                    break;

                case "ChangePrimaryPlayer":
                    // Primary player changed - sent right after connecting
                    PlayerName = data["charName"]?.ToString();
                    if (_config.DebugMode)
                    {
                        _log.Info("[Breakdown] Got player name from ChangePrimaryPlayer: " + PlayerName);
                    }
                    break;

                case "set_id":
                    // Overlay ID confirmation from IINACT
                    if (_config.DebugMode)
                    {
                        _log.Info("[RentaRia] Overlay ID set: " + data["msgData"]);
                    }
                    break;

                default:
                    if (_config.DebugMode)
                    {
                        _log.Info("[Breakdown] Unknown message type: " + type);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error parsing WebSocket message: " + message);
        }
    }

    private void HandleSend(JObject data)
    {
        try
        {
            var type = data["type"]?.ToString();
            if (type == "SendCharName")
            {
                PlayerName = data["charName"]?.ToString();
                if (_config.DebugMode)
                {
                    _log.Info("Player character name: " + PlayerName);
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error handling send message");
        }
    }

    private void HandleLogLine(string logLine)
    {
        try
        {
            // Append to loglines.log if breakdown is enabled AND debug mode is on
            if (_config.EnableSpellBreakdown && _config.DebugMode)
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var formattedLine = $"[{timestamp}] {logLine}";
                System.IO.File.AppendAllText(_logLineFilePath, formattedLine + Environment.NewLine);
            }

            // Process via LogLineService for breakdown tracking
            if (_config.EnableSpellBreakdown)
            {
                _logLineService.ProcessLogLine(logLine);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error handling LogLine");
        }
    }

    public void Connect()
    {
        // Dispatch on ConnectionMode. Only one mode should be active at a time to avoid
        // double-handling IINACT events.
        if (_config.ConnectionMode == "ipc")
        {
            DisconnectWebSocket();
            ConnectIpc();
        }
        else
        {
            DisconnectIpc();
            ConnectWebSocket();
        }
    }

    private void ConnectWebSocket()
    {
        if (_isConnected || _client != null)
        {
            if (_config.DebugMode)
            {
                _log.Info("Already connected or connecting to IINACT");
            }
            return;
        }

        try
        {
            var uri = new Uri($"ws://{_config.WebSocketHost}:{_config.WebSocketPort}/ws");
            _log.Info($"Connecting to IINACT at {uri}");

            _client = new WebsocketClient(uri, null)
            {
                ReconnectTimeout = TimeSpan.FromSeconds(5),
                ErrorReconnectTimeout = TimeSpan.FromSeconds(5)
            };

            _client.ReconnectionHappened.Subscribe(info =>
            {
                _log.Info($"Connected to IINACT ({info.Type})");
                _isConnected = true;
                OnConnectionStateChanged?.Invoke(true);

                // Send overlay ID
                SendMessage("set_id", _overlayId);

                // Subscribe to CombatData events
                SendSubscriptionMessage();

                // Start message processing timer if not already started
                if (_messageProcessingTimer == null)
                {
                    _messageProcessingTimer = new Timer(_ => ProcessBufferedMessages(), null, MESSAGE_BUFFER_DELAY_MS, MESSAGE_BUFFER_DELAY_MS);
                    _log.Info($"[MESSAGE-BUFFER] Started message processing timer ({MESSAGE_BUFFER_DELAY_MS}ms interval)");
                }
            });

            _client.DisconnectionHappened.Subscribe(info =>
            {
                _log.Warning($"WebSocket disconnected: {info.Type}");
                _isConnected = false;
                OnConnectionStateChanged?.Invoke(false);
            });

            _client.MessageReceived.Subscribe(msg =>
            {
                if (msg.Text != null)
                {
                    try
                    {
                        HandleMessage(msg.Text);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Error handling WebSocket message");
                    }
                }
            });

            _client.Start();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to connect to IINACT");
            _client?.Dispose();
            _client = null;
        }
    }

    public void Disconnect()
    {
        DisconnectWebSocket();
        DisconnectIpc();
    }

    private void DisconnectWebSocket()
    {
        if (_client == null)
        {
            return;
        }

        _log.Info("Disconnecting from IINACT (WebSocket)");
        _client.Stop(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Plugin closing");
        _client.Dispose();
        _client = null;
        _isConnected = false;
        OnConnectionStateChanged?.Invoke(false);
    }

    // ---- IPC (plugin-to-plugin) mode ----

    private void ConnectIpc()
    {
        if (_isConnected)
        {
            if (_config.DebugMode)
            {
                _log.Info("[IPC] Already connected to IINACT");
            }
            return;
        }

        try
        {
            // Register our receiver gate so IINACT can push messages to us.
            if (_ipcReceiver == null)
            {
                _ipcReceiver = _pluginInterface.GetIpcProvider<JObject, bool>(OurIpcGateName);
                _ipcReceiver.RegisterFunc(ReceiveIpcMessage);
            }

            // Check whether IINACT is loaded/listening (old IINACT without the gate will fail here).
            IsIinactAvailable = CheckIpcAvailable();
            if (!IsIinactAvailable)
            {
                if (_config.DebugMode)
                {
                    _log.Info("[IPC] IINACT not detected (Server.Listening unavailable)");
                }
                // The receiver gate we registered above stays harmless; the periodic poll will retry.
                return;
            }

            // Ask IINACT to create a subscriber for us.
            var createSubscriber = _pluginInterface.GetIpcSubscriber<string, bool>(IinactCreateSubscriberGate);
            var created = createSubscriber.InvokeFunc(OurIpcGateName);
            if (!created)
            {
                _log.Warning("[IPC] IINACT.CreateSubscriber returned false");
                return;
            }
            _ipcSubscribed = true;

            // Build the subscribe payload (same shape as WebSocket message).
            var events = new JArray { "CombatData" };
            if (_config.EnableSpellBreakdown)
            {
                events.Add("LogLine");
                _log.Info("[IPC] Subscribing to CombatData and LogLine events");
            }
            else
            {
                _log.Info("[IPC] Subscribing to CombatData events only");
            }

            var subscribe = new JObject
            {
                ["call"] = "subscribe",
                ["events"] = events
            };

            // The server-side subscriber registers its action gate as "IINACT.IpcProvider." + our gate name.
            var invokeGateName = "IINACT.IpcProvider." + OurIpcGateName;
            var invoker = _pluginInterface.GetIpcSubscriber<JObject, bool>(invokeGateName);
            invoker.InvokeAction(subscribe);

            _isConnected = true;
            OnConnectionStateChanged?.Invoke(true);
            _log.Info("Connected to IINACT via IPC");

            // Start message processing timer if not already started
            if (_messageProcessingTimer == null)
            {
                _messageProcessingTimer = new Timer(_ => ProcessBufferedMessages(), null, MESSAGE_BUFFER_DELAY_MS, MESSAGE_BUFFER_DELAY_MS);
                _log.Info($"[MESSAGE-BUFFER] Started message processing timer ({MESSAGE_BUFFER_DELAY_MS}ms interval)");
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[IPC] Failed to connect to IINACT via IPC");
            _isConnected = false;
        }
    }

    private void DisconnectIpc()
    {
        var wasConnected = _ipcSubscribed;

        if (_ipcSubscribed)
        {
            try
            {
                var unsubscribe = _pluginInterface.GetIpcSubscriber<string, bool>(IinactUnsubscribeGate);
                unsubscribe.InvokeFunc(OurIpcGateName);
            }
            catch (Exception ex)
            {
                if (_config.DebugMode)
                {
                    _log.Warning(ex, "[IPC] Failed to unsubscribe from IINACT (it may already be gone)");
                }
            }
            _ipcSubscribed = false;
        }

        if (_ipcReceiver != null)
        {
            try
            {
                _ipcReceiver.UnregisterFunc();
            }
            catch (Exception ex)
            {
                if (_config.DebugMode)
                {
                    _log.Warning(ex, "[IPC] Failed to unregister our IPC receiver gate");
                }
            }
            _ipcReceiver = null;
        }

        if (wasConnected)
        {
            _log.Info("Disconnecting from IINACT (IPC)");
            _isConnected = false;
            OnConnectionStateChanged?.Invoke(false);
        }
    }

    private void UpdateIpc()
    {
        var now = DateTime.Now;
        if ((now - _lastIpcPollAttempt).TotalSeconds < 5) // 5 second interval
        {
            return;
        }
        _lastIpcPollAttempt = now;

        try
        {
            IsIinactAvailable = CheckIpcAvailable();

            if (_isConnected && !IsIinactAvailable)
            {
                _log.Warning("[IPC] Lost connection to IINACT");
                DisconnectIpc();
            }
            else if (!_isConnected && IsIinactAvailable)
            {
                ConnectIpc();
            }
        }
        catch (Exception ex)
        {
            if (_config.DebugMode)
            {
                _log.Warning(ex, "[IPC] Error during periodic availability check");
            }
        }
    }

    private bool CheckIpcAvailable()
    {
        try
        {
            var listening = _pluginInterface.GetIpcSubscriber<bool>(IinactListeningGate);
            return listening.InvokeFunc();
        }
        catch
        {
            return false;
        }
    }

    // Called by IINACT with the message payload (shape matches the WebSocket message: {type, msgtype, msg}).
    private bool ReceiveIpcMessage(JObject data)
    {
        try
        {
            // Route through the exact same handler used by the WebSocket path.
            HandleMessage(data.ToString(Newtonsoft.Json.Formatting.None));
            return true;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[IPC] Error handling message from IINACT");
            return false;
        }
    }

    private void BufferLogLineMessage(string logLine)
    {
        try
        {
            // Extract timestamp from LogLine (format: type|timestamp|...)
            var parts = logLine.Split('|');
            if (parts.Length >= 2 && DateTime.TryParse(parts[1], out var timestamp))
            {
                lock (_messageBufferLock)
                {
                    _messageBuffer.Add((timestamp, logLine));
                }
            }
            else
            {
                // If we can't parse timestamp, add with current time
                lock (_messageBufferLock)
                {
                    _messageBuffer.Add((DateTime.Now, logLine));
                }
                if (_config.DebugMode)
                {
                    _log.Warning("[MESSAGE-BUFFER] Failed to parse timestamp from LogLine, using current time: " + logLine.Substring(0, Math.Min(100, logLine.Length)));
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[MESSAGE-BUFFER] Error buffering LogLine message");
        }
    }

    private void ProcessBufferedMessages()
    {
        List<(DateTime timestamp, string logLine)>? messagesToProcess = null;
        bool shouldProcess = false;

        lock (_messageBufferLock)
        {
            shouldProcess = _messageBuffer.Count > 0;
            if (shouldProcess)
            {
                messagesToProcess = new List<(DateTime, string)>(_messageBuffer);
                _messageBuffer.Clear();
            }
        }

        if (shouldProcess && messagesToProcess != null)
        {
            // Sort by timestamp (earliest first)
            messagesToProcess.Sort((a, b) => a.timestamp.CompareTo(b.timestamp));

            if (_config.DebugMode && messagesToProcess.Count > 20)
            {
                var minTime = messagesToProcess.First().timestamp;
                var maxTime = messagesToProcess.Last().timestamp;
                var timeSpan = maxTime - minTime;
                _log.Info($"[MESSAGE-BUFFER] Processing {messagesToProcess.Count} messages (timespan: {timeSpan.TotalMilliseconds:F0}ms)");
            }

            // Process all buffered messages in timestamp order
            foreach (var (timestamp, logLine) in messagesToProcess)
            {
                try
                {
                    lock (_encounterStateLock)
                        HandleLogLine(logLine);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "[MESSAGE-BUFFER] Error processing buffered message");
                }
            }
        }

        // Trigger DoT/HoT calculation AFTER LogLines are processed
        if (_config.EnableSpellBreakdown && _shouldCalculateDoTsOnNextTick)
        {
            _shouldCalculateDoTsOnNextTick = false;
            ScheduleDelayedDoTCalculation();

            if (_config.DebugMode)
            {
                _log.Info("[DOT-SYNC] Calculating DoTs now (all LogLines processed, CombatData is fresh)");
            }
        }
    }

    private void SendMessage(string type, string data)
    {
        // No-op for IPC mode
        if (_client == null || !_isConnected)
        {
            return;
        }

        var msg = new JObject
        {
            ["type"] = type,
            ["msgData"] = data
        };

        _client.Send(msg.ToString());
    }

    private void SendSubscriptionMessage()
    {
        // No-op for IPC mode
        if (_client == null || !_isConnected)
        {
            return;
        }

        var events = new JArray { "CombatData" };

        // Add LogLine if breakdown is enabled (user opted in)
        if (_config.EnableSpellBreakdown)
        {
            events.Add("LogLine");
            _log.Info("Subscribing to CombatData and LogLine events");
        }
        else
        {
            _log.Info("Subscribing to CombatData events only");
        }

        var msg = new JObject
        {
            ["call"] = "subscribe",
            ["events"] = events
        };

        _client.Send(msg.ToString());
    }

    public void SetCombatDataService(CombatDataService combatDataService)
    {
        _combatDataService = combatDataService;
    }

    /// <summary>
    /// Set the StatusSnapshotService for initial status capture on Dalamud combat start.
    /// Must be called after construction.
    /// </summary>
    public void SetStatusSnapshotService(Services.Memory.StatusSnapshotService statusSnapshotService)
    {
        _logParsingContext.StatusSnapshotService = statusSnapshotService;
    }

    /// <summary>
    /// Set the LocalStatsProvider for per-player stat modifier injection into the
    /// inference pipeline. Must be called after construction.
    /// </summary>
    public void SetLocalStatsProvider(Services.Memory.LocalStatsProvider localStatsProvider)
    {
        _logParsingContext.LocalStatsProvider = localStatsProvider;
    }

    /// <summary>
    /// Set the ExamineStatsService for per-player stat modifier injection into the
    /// inference pipeline. Must be called after construction.
    /// </summary>
    public void SetExamineStatsService(Services.Memory.ExamineStatsService examineStatsService)
    {
        _logParsingContext.ExamineStatsService = examineStatsService;

        // The meter's own Combatants (pets excluded) define which players are in scope.
        examineStatsService.SetMeterCombatantNamesProvider(() =>
            CurrentEncounter.Combatants
                .Where(kv => !kv.Value.IsPet)
                .Select(kv => kv.Key)
                .ToList());
    }


    public void Update()
    {
        // Update cached player name from Dalamud
        _cachedDalamudPlayerName = _objectTable.LocalPlayer?.Name.TextValue;

        // Share with NamingHelper
        _namingHelper.CachedPlayerName = _cachedDalamudPlayerName;

        // Clean up pre-combat buffer every 60 seconds when not in combat
        // This prevents memory from persisting between encounters if the user stays idle
        var isInCombat = _combatDataService?.IsInCombat ?? false;
        if (!isInCombat && (DateTime.Now - _lastBufferCleanup).TotalSeconds >= 60)
        {
            int bufferSize;
            lock (_encounterStateLock)
            {
                bufferSize = _preCombatBuffer.Count;
                _preCombatBuffer.Clear();
            }
            _lastBufferCleanup = DateTime.Now;
            if (bufferSize > 0 && _config.DebugMode)
            {
                _log.Info($"[PRE-COMBAT-BUFFER] 🧹 60-SECOND CLEANUP - Cleared {bufferSize} entries (not in combat)");
            }
        }

        if (_config.ConnectionMode == "ipc")
        {
            UpdateIpc();
        }
        else if (!_isConnected && _config.AutoReconnect)
        {
            // WebSocket mode - auto-reconnect at most every 5 seconds
            if ((DateTime.Now - _lastReconnectAttempt).TotalSeconds >= 5)
            {
                _lastReconnectAttempt = DateTime.Now;
                Connect();
            }
        }
    }

    public void Dispose()
    {
        _dotCalculationCancellation?.Cancel();
        _dotCalculationCancellation?.Dispose();
        _messageProcessingTimer?.Dispose();
        _messageProcessingTimer = null;
        Disconnect();
    }

    /// <summary>
    /// Mark encounter to clear on next IINACT update (called when new combat starts).
    /// This ensures we clear old data right before new data arrives, preventing double-clearing.
    /// </summary>
    public void ClearEncounter()
    {
        _shouldClearOnNextUpdate = true;
        if (_config.DebugMode)
        {
            _log.Info("[RentaRia] Marked encounter to clear on next IINACT update (new combat started)");
        }
    }

    /// <summary>
    /// Replay all buffered pre-combat ability usage, filtering to actions >= encounter start time
    /// Called when combat officially starts and we know the encounter duration
    /// </summary>
    private void MergePreCombatBuffer(DateTime encounterStartTime)
    {
        // Include a 1-second margin before encounter start so actions applied slightly earlier are kept
        var bufferStartTime = encounterStartTime.AddSeconds(-1);

        if (_config.DebugMode)
        {
            _log.Info($"[PRE-COMBAT-BUFFER] 🔄 REPLAY STARTING | Total buffer entries: {_preCombatBuffer.Count} | Encounter start: {encounterStartTime:HH:mm:ss.fff} | Cutoff: {bufferStartTime:HH:mm:ss.fff}");

            // Debug: print all buffered actions with timestamps
            foreach (var (ts, parts) in _preCombatBuffer)
            {
                _log.Info($"[PRE-COMBAT-BUFFER]   - Buffered entry: {parts[3]} cast {parts[5]} at {ts:HH:mm:ss.fff} | Keep={ts >= bufferStartTime}");
            }
        }

        // Filter actions that occurred on or after (encounter start - 1 second buffer)
        var actionsToReplay = _preCombatBuffer.Where(a => a.timestamp >= bufferStartTime).ToList();

        if (actionsToReplay.Count == 0)
        {
            if (_config.DebugMode)
            {
                _log.Info($"[PRE-COMBAT-BUFFER] ⚠️ NO ACTIONS TO REPLAY - All {_preCombatBuffer.Count} buffered entries are older than cutoff");
            }
            _preCombatBuffer.Clear();
            return;
        }

        if (_config.DebugMode)
        {
            _log.Info($"[PRE-COMBAT-BUFFER] 🎬 REPLAYING {actionsToReplay.Count} actions (filtered from {_preCombatBuffer.Count} total)");
        }

        var parser = _logLineService.GetType21_22Parser();

        // Replay each action through the Type 21/22 parser
        foreach (var (timestamp, parts) in actionsToReplay)
        {
            if (_config.DebugMode)
            {
                _log.Info($"[PRE-COMBAT-BUFFER]   ▶ Replaying: {parts[3]} cast {parts[5]} on {parts[7]} at {timestamp:HH:mm:ss.fff}");
            }
            parser.Parse(parts, true);
        }

        // Clear buffer after replay - we won't need it again until next pre-combat period
        _preCombatBuffer.Clear();

        if (_config.DebugMode)
        {
            _log.Info($"[PRE-COMBAT-BUFFER] ✓ REPLAY COMPLETE - Buffer cleared");
        }
    }

    /// <summary>
    /// Schedule a delayed DoT/HoT recalculation.
    /// The delay is short since CombatData is primary; this handles stragglers.
    /// </summary>
    private void ScheduleDelayedDoTCalculation()
    {
        // Cancel any pending calculation
        _dotCalculationCancellation?.Cancel();
        _dotCalculationCancellation?.Dispose();
        _dotCalculationCancellation = new CancellationTokenSource();

        var token = _dotCalculationCancellation.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DOT_CALCULATION_DELAY_MS, token);
                if (!token.IsCancellationRequested)
                {
                    UpdateDerivedDoTsHoTs();
                }
            }
            catch (TaskCanceledException)
            {
                // Timer was cancelled, new LogLines arrived - that's fine
            }
        }, token);
    }

    /// <summary>
    /// Updates derived DoTs and HoTs AND prunes pending estimations.
    /// Uses the decoupled DerivedStatsCalculator to avoid LogLine hot-path overhead.
    /// </summary>
    private void UpdateDerivedDoTsHoTs()
    {
        lock (_encounterStateLock)
        {
            // First, process any pending estimations that should now be upgraded to exact values
            _logLineService.ProcessPendingEstimations();

            _derivedStatsCalculator.UpdateDerivedStats(CurrentEncounter, _logParsingContext);
        }
    }

    /// <summary>
    /// Finalize crit/DH calculation after combat ends.
    /// </summary>
    public void FinalizeEncounterCritDh()
    {
        if (!_config.CalculateRaidDpsMetrics || _logParsingContext.CritDhRecalculator == null)
        {
            return;
        }

        if (_config.DebugMode)
        {
            _log.Info("[CRIT-DH-RECALC] FINAL RECALCULATION - Combat ended");
        }

        // Recalculate stored hits for all combatants
        // This freezes the state with final composition data from all hits
        foreach (var (sourceKey, state) in _logParsingContext.CombatantStates)
        {
            if (state.StoredCritDhHits.Count > 0 && !state.IsFrozen)
            {
                // Get the combatant for hp and composition
                if (CurrentEncounter.Combatants.TryGetValue(sourceKey, out var combatant))
                {
                    _logParsingContext.CritDhRecalculator.RecalculateHits(sourceKey, state, combatant);

                    if (_config.DebugMode)
                    {
                        _log.Info($"[CRIT-DH-RECALC] Finalized {state.StoredCritDhHits.Count} stored hits for {sourceKey}");
                    }
                }

                // Freeze state after final recalculation
                state.IsFrozen = true;
            }
        }

        // Final raid DPS calculation
        if (_logParsingContext.RaidDpsCalculator != null)
        {
            _logParsingContext.RaidDpsCalculator.CalculateMetrics(_logParsingContext.CombatantStates, CurrentEncounter);

            // Copy to final encounter
            foreach (var (sourceKey, state) in _logParsingContext.CombatantStates)
            {
                if (CurrentEncounter.Combatants.TryGetValue(sourceKey, out var combatant))
                {
                    combatant.rDPS = state.rDPS;
                    combatant.nDPS = state.nDPS;
                    combatant.aDPS = state.aDPS;
                }
            }
        }

        // Copy combatant states to encounter before clearing
        // Only copy if source has entries - otherwise they were already copied elsewhere
        // and we'd overwrite them with an empty dict
        if (_logParsingContext.CombatantStates.Count > 0)
        {
            CurrentEncounter.CombatantStates.Clear();
            foreach (var (sourceKey, state) in _logParsingContext.CombatantStates)
            {
                CurrentEncounter.CombatantStates[sourceKey] = state;
            }

            if (_config.DebugMode)
            {
                _log.Info($"[CRIT-DH-RECALC] Copied {CurrentEncounter.CombatantStates.Count} combatant states to encounter");
            }
        }
        else if (_config.DebugMode)
        {
            _log.Info("[CRIT-DH-RECALC] Skipped copying combatant states (source empty, already copied by Dalamud handler)");
        }
    }

    private static string FormatDuration(int totalSeconds)
    {
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        return $"{minutes}:{seconds:D2}";
    }

    private static int ParseDurationToSeconds(string? durationStr)
    {
        if (string.IsNullOrEmpty(durationStr))
        {
            return 0;
        }

        var parts = durationStr.Split(':');
        if (parts.Length == 2)
        {
            if (int.TryParse(parts[0], out var minutes) && int.TryParse(parts[1], out var seconds))
            {
                return minutes * 60 + seconds;
            }
        }
        else if (parts.Length == 3)
        {
            if (int.TryParse(parts[0], out var hours) && int.TryParse(parts[1], out var minutes) && int.TryParse(parts[2], out var seconds))
            {
                return hours * 3600 + minutes * 60 + seconds;
            }
        }
        return 0;
    }


    /// <summary>
    /// Record the raw ACT counters after a CombatData message has been handled,
    /// so the next message is judged against the current baseline.
    /// </summary>
    private void CommitRawActCounters(int rawDuration, long rawDamage)
    {
        _lastRawActDurationSeconds = rawDuration;
        _lastRawActDamage = rawDamage;
    }

    /// <summary>
    /// True when the raw ACT counters regressed enough, with material prior data, that the
    /// encounter should roll to a new encounter even without an isActive false->true edge.
    /// Small regressions never qualify, and a single regressed tick can't roll alone -
    /// it must be re-confirmed on the next poll.
    /// </summary>
    private bool IsActEncounterRolloverCandidate(int rawDuration, long rawDamage)
    {
        if (_lastRawActDurationSeconds < ROLLOVER_MIN_PREV_DURATION_SECONDS || _lastRawActDamage <= 0)
        {
            return false; // no material prior encounter to abandon
        }
        if (rawDuration > ROLLOVER_MAX_NEW_DURATION_SECONDS || rawDuration >= _lastRawActDurationSeconds)
        {
            return false; // duration didn't regress to a "fresh start" value
        }
        if (rawDamage >= _lastRawActDamage)
        {
            return false; // damage didn't regress - this is the same accumulating encounter
        }
        if (CurrentEncounter.Combatants.Count == 0 && CurrentEncounter.TotalDamage == 0)
        {
            return false; // nothing meaningful to roll away from
        }
        return true;
    }

    /// <summary>
    /// One structured diagnostic line per encounter decision (NEW / ROLLOVER / SUPPRESSED /
    /// MERGED) with raw-vs-processed ACT counters, dalamud combat state, pending flags, and
    /// overlay encounter identity.
    /// </summary>
    private void LogEncounterDecision(string decision, string reason, int rawDuration, long rawDamage)
    {
        if (!_config.DebugMode)
        {
            return;
        }
        _log.Info($"[ENCOUNTER] {decision} reason={reason} | " +
                  $"act.duration {_lastRawActDurationSeconds}s -> {rawDuration}s | " +
                  $"act.damage {_lastRawActDamage} -> {rawDamage} | " +
                  $"act.isActive(prev)={_lastActIsActive} | pendingConfirmations={_pendingRolloverConfirmations} | " +
                  $"ours: title='{CurrentEncounter.Title}' zone='{CurrentEncounter.ZoneName}' " +
                  $"duration={CurrentEncounter.DurationSeconds}s combatants={CurrentEncounter.Combatants.Count} dmg={CurrentEncounter.TotalDamage} | " +
                  $"dalamudInCombat={_combatDataService?.IsInCombat ?? false} pendingDalamudClear={_shouldClearOnNextUpdate}");
    }

    /// <summary>
    /// Full fresh-encounter initialization, whether triggered by the ACT isActive
    /// rising edge or the counter-regression safety net. Carries still-active statuses
    /// over as open intervals so the new encounter keeps attributing them.
    /// </summary>
    private void ResetForNewActEncounter()
    {
        lock (_logParsingContext.StatusIntervalsLock)
        {
            CurrentEncounter.Clear();
        }
        lock (_logParsingContext.StatusIntervalsLock)
        {
            foreach (var status in _activeStatuses.Values)
            {
                if (status.RemovedAt.HasValue)
                {
                    continue;
                }
                var carryOver = new StatusInterval
                {
                    StatusIdHex = status.StatusId,
                    StatusName = status.StatusName,
                    SourceKey = status.SourceName,
                    TargetId = status.TargetId,
                    TargetKey = status.TargetName,
                    AppliedAt = status.AppliedAt
                };
                CurrentEncounter.StatusIntervals.Add(carryOver);
                CurrentEncounter.OpenStatusIntervals[(status.StatusId, status.TargetId)] = carryOver;
            }
        }
        _logParsingContext.CombatantStates.Clear();
        _logParsingContext.DotTickTimestamps.Clear();
        _derivedStatsCalculator.ClearCache();
        _logLineService.ClearPendingEstimations();
        _combatStartTime = (_combatDataService?.IsInCombat ?? false) ? DateTime.Now : null;
        _encounterStartTime = null;
        _bufferMerged = false;
        _actorIdByName.Clear();
        _actorStateById.Clear();
        _lastShieldPercentByTarget.Clear();
        _activeStatuses.Clear();
        _countedShields.Clear();
        _recentCastsBySourceId.Clear();
        _logParsingContext.RecentEventsByActorId.Clear();
        _petOwnership.Clear();
        _pendingPetActions.Clear();
        if (!(_combatDataService?.IsInCombat ?? false))
        {
            _preCombatBuffer.Clear();
        }

        if (_config.DebugMode)
        {
            _log.Info("[ACT-RESET] Fresh encounter initialized - ready for new combat data");
        }
    }

    private void HandleCombatData(JObject data)
    {
        // Debug: Track active combatants and their breakdown status (less spam - every 10 seconds)
        if (_config.DebugMode && CurrentEncounter.AbilityBreakdowns.Count > 0)
        {
            if (DateTime.Now.Second % 10 == 0)  // Log once per 10 seconds instead of constantly
            {
                _log.Info($"[Breakdown] Currently tracking {CurrentEncounter.AbilityBreakdowns.Count} combatants, PlayerName='{PlayerName}'");
                _log.Info($"[Breakdown] Keys: {string.Join(", ", CurrentEncounter.AbilityBreakdowns.Keys)}");
                foreach (var kvp in CurrentEncounter.AbilityBreakdowns)
                {
                    _log.Info($"[Breakdown]   - {kvp.Key}: {kvp.Value.Abilities.Count} abilities");
                }
            }
        }

        // BUFF DEBUG: Print active buffs 1x per second for live verification
        if (_config.DebugMode)
        {
            if ((DateTime.Now - _lastBuffDebugPrintTime).TotalSeconds >= 1)
            {
                _lastBuffDebugPrintTime = DateTime.Now;

                var activeBuffs = _activeStatuses
                    .Where(kvp => !kvp.Value.RemovedAt.HasValue)  // Only active buffs
                    .Select(kvp =>
                    {
                        var status = kvp.Value;
                        var buff = RentaRia.Data.BuffDatabase.GetByStatusIdHex(status.StatusId);
                        if (buff == null)
                        {
                            return null;  // Not a recognized buff, skip
                        }

                        var sourceName = status.SourceName ?? "Unknown";
                        return buff.Name + "-" + sourceName;
                    })
                    .Where(s => s != null)  // Remove unrecognized buffs
                    .ToList();

                if (activeBuffs.Count > 0)
                {
                    _log.Info($"[BUFFS-RECOGNIZED] {string.Join(", ", activeBuffs)}");
                }
                else
                {
                    _log.Info($"[BUFFS-RECOGNIZED] No active buffs tracked");
                }
            }
        }

        HandleCombatDataInternal(data);
    }

    private void HandleCombatDataInternal(JObject data)
    {
        try
        {
            // Clear data if new combat started
            if (_shouldClearOnNextUpdate)
            {
                lock (_logParsingContext.StatusIntervalsLock)
                {
                    CurrentEncounter.Clear();
                }
                _shouldClearOnNextUpdate = false;
                _bufferMerged = false;  // Reset buffer flag for new encounter
                // Keep pet tracking and actor IDs persistent across encounters.
                // Status intervals, attributed events, and combatant states reset per encounter.
                _actorStateById.Clear();
                _countedShields.Clear();
                _recentCastsBySourceId.Clear();
                _logParsingContext.RecentEventsByActorId.Clear();
                _logParsingContext.CombatantStates.Clear();
                _logParsingContext.DotTickTimestamps.Clear();
                // Pre-open intervals for statuses that survived the reset so the next source cast attributes.
                lock (_logParsingContext.StatusIntervalsLock)
                {
                    foreach (var status in _activeStatuses.Values)
                    {
                        if (status.RemovedAt.HasValue)
                        {
                            continue;
                        }
                        var carryOver = new StatusInterval
                        {
                            StatusIdHex = status.StatusId,
                            StatusName = status.StatusName,
                            SourceKey = status.SourceName,
                            TargetId = status.TargetId,
                            TargetKey = status.TargetName,
                            AppliedAt = status.AppliedAt
                        };
                        CurrentEncounter.StatusIntervals.Add(carryOver);
                        CurrentEncounter.OpenStatusIntervals[(status.StatusId, status.TargetId)] = carryOver;
                    }
                }
                _derivedStatsCalculator.ClearCache();
                _logLineService.ClearPendingEstimations();

                // Starting a new Dalamud-driven encounter: reset the counter baseline
                // and any pending re-confirmation so the fresh counters aren't judged
                // as a "regression" against the previous encounter.
                _pendingRolloverConfirmations = 0;
                _lastRawActDurationSeconds = -1;
                _lastRawActDamage = -1;

                if (_config.DebugMode)
                {
                    _log.Info("[RentaRia] Cleared encounter data for new combat (kept pet tracking and actor IDs)");
                    _log.Info($"[ENCOUNTER] NEW-ACCEPTED reason=dalamud-combat-rising-edge | act counter baseline reset | " +
                              $"dalamudInCombat={_combatDataService?.IsInCombat ?? false} act.isActive(prev)={_lastActIsActive}");
                }
            }

            var encounterData = data["Encounter"];
            if (encounterData != null)
            {
                CurrentEncounter.Title = encounterData["title"]?.ToString() ?? "Encounter";
                CurrentEncounter.ZoneName = encounterData["CurrentZoneName"]?.ToString() ?? "";
                var isActive = encounterData["isActive"]?.ToString()?.ToLower() == "true";
                var rawDuration = ParseDurationToSeconds(encounterData["duration"]?.ToString());
                var rawDamage = double.TryParse(encounterData["damage"]?.ToString(), out var rawDamageDouble)
                    ? (long)rawDamageDouble
                    : 0L;

                if (!_lastActIsActive && isActive)
                {
                    // ACT isActive: false -> true. The counter regression check below is the
                    // fallback rollover detector for when this edge is not seen.
                    _log.Info($"[ACT-RESET] ACT started new encounter (isActive: false → true) - clearing all data");
                    LogEncounterDecision("NEW-ACCEPTED", "act-isactive-rising-edge", rawDuration, rawDamage);

                    ResetForNewActEncounter();

                    _pendingRolloverConfirmations = 0;
                    CommitRawActCounters(rawDuration, rawDamage);
                }
                else if (IsActEncounterRolloverCandidate(rawDuration, rawDamage))
                {
                    // Raw duration/damage regressed even though isActive never toggled.
                    // Two consecutive confirming ticks are required so an isolated
                    // regressed poll never rolls an encounter alone.
                    _pendingRolloverConfirmations++;
                    if (_pendingRolloverConfirmations >= ROLLOVER_REQUIRED_CONFIRMATIONS)
                    {
                        _log.Info($"[ENCOUNTER] NEW-ACCEPTED reason=act-counters-restarted (safety net; isActive edge was NOT seen) | " +
                                  $"act.duration {_lastRawActDurationSeconds}s -> {rawDuration}s | act.damage {_lastRawActDamage} -> {rawDamage} | " +
                                  $"act.isActive={isActive} | ours: title='{CurrentEncounter.Title}' duration={CurrentEncounter.DurationSeconds}s combatants={CurrentEncounter.Combatants.Count}");
                        ResetForNewActEncounter();
                        _pendingRolloverConfirmations = 0;
                        CommitRawActCounters(rawDuration, rawDamage);
                    }
                    else
                    {
                        LogEncounterDecision("ROLLOVER-PENDING", "counters restarted, awaiting confirmation", rawDuration, rawDamage);
                    }
                }
                else
                {
                    _pendingRolloverConfirmations = 0;
                    if (_config.DebugMode)
                    {
                        // Log only when a counter regression was suppressed, or at most
                        // every ENCOUNTER_STATE_LOG_INTERVAL_SECONDS, so normal polls don't spam.
                        if (_lastRawActDurationSeconds >= 0 && rawDuration <= _lastRawActDurationSeconds - ROLLOVER_LOG_MIN_REGRESSION_SECONDS)
                        {
                            LogEncounterDecision("ROLLOVER-SUPPRESSED", "regression did not meet rollover thresholds", rawDuration, rawDamage);
                        }
                        else if ((DateTime.Now - _lastEncounterStateLog).TotalSeconds >= ENCOUNTER_STATE_LOG_INTERVAL_SECONDS)
                        {
                            _lastEncounterStateLog = DateTime.Now;
                            LogEncounterDecision("MERGED-INTO-EXISTING", "same encounter", rawDuration, rawDamage);
                        }
                    }
                    CommitRawActCounters(rawDuration, rawDamage);
                }

                _lastActIsActive = isActive;

                var durationStr = encounterData["duration"]?.ToString() ?? "00:00";
                var previousDurationSeconds = CurrentEncounter.DurationSeconds;
                CurrentEncounter.ParseDuration(durationStr);

                // Track encounter duration for estimation and encounter start time
                var encounterDurationSeconds = CurrentEncounter.DurationSeconds;
                if (encounterDurationSeconds > 0)
                {
                    // Derive when the ACT encounter began from its duration
                    var previousEncounterStartTime = _encounterStartTime;
                    _encounterStartTime = DateTime.Now.AddSeconds(-encounterDurationSeconds);
                    if (!previousEncounterStartTime.HasValue && _config.DebugMode)
                    {
                        _log.Info($"[PRE-COMBAT-BUFFER] 📅 ENCOUNTER START TIME SET - {_encounterStartTime:HH:mm:ss.fff} (duration: {encounterDurationSeconds:F1}s)");
                    }
                    // Buffer merge is NOT triggered here - it's triggered in the combat start detection below
                }

                // Detect when combat actually starts and merge pre-combat buffer
                var isInCombat = _combatDataService?.IsInCombat ?? false;

                // When combat FIRST STARTS, record the time but DON'T merge yet
                if (isInCombat && !_wasInCombat)
                {
                    _combatStartTime = DateTime.Now;
                    _bufferMerged = false;
                    if (_config.DebugMode)
                    {
                        _log.Info($"[PRE-COMBAT-BUFFER] ▶ COMBAT STARTED - Set bufferMerged=FALSE | Time: {_combatStartTime:HH:mm:ss.fff} | Will merge in 2 seconds");
                    }
                }

                // When combat ENDS - recalculate final metrics
                if (!isInCombat && _wasInCombat)
                {
                    if (CurrentEncounter.DurationSeconds > 0)
                    {
                        _log.Info($"[ENCOUNTER-END] Dalamud detected combat end - recalculating final metrics. Duration: {CurrentEncounter.DurationSeconds:F1}s");
                        RecalculateFinalMetrics();
                    }

                    // Read BEFORE reset
                    var bufferWasMerged = _bufferMerged;

                    _combatStartTime = null;
                    _encounterStartTime = null;
                    _bufferMerged = false;
                    _lastBufferCleanup = DateTime.Now;
                    var bufferSize = _preCombatBuffer.Count;
                    _preCombatBuffer.Clear();

                    // Combat ended with buffered lines that were never merged: their attribution is lost.
                    if (!bufferWasMerged && bufferSize > 0 && CurrentEncounter.DurationSeconds >= 3)
                    {
                        _log.Warning($"[PRE-COMBAT-BUFFER] DATA LOSS: combat ended with the pre-combat buffer NEVER merged - " +
                                     $"discarding {bufferSize} buffered Type 21/22 lines. This encounter has NO direct " +
                                     $"damage/healing attribution (the breakdown will show only 'DoTs + Unknowns'). " +
                                     $"duration={CurrentEncounter.DurationSeconds}s zone='{CurrentEncounter.ZoneName}' " +
                                     $"combatants={CurrentEncounter.Combatants.Count} - please report this log line.");
                    }
                    else if (_config.DebugMode)
                    {
                        _log.Info($"[PRE-COMBAT-BUFFER] ■ COMBAT ENDED - Cleared buffer ({bufferSize} entries) | Reset bufferMerged=FALSE");
                    }

                    // Clear pet tracking maps at encounter end
                    _actorIdByName.Clear();
                    _petOwnership.Clear();
                    _pendingPetActions.Clear();

                    // Copy combatant states from incremental calculations
                    CurrentEncounter.CombatantStates.Clear();
                    foreach (var (sourceKey, state) in _logParsingContext.CombatantStates)
                    {
                        CurrentEncounter.CombatantStates[sourceKey] = state;
                    }
                    if (_config.DebugMode)
                    {
                        _log.Info($"[ENCOUNTER-END] Copied {CurrentEncounter.CombatantStates.Count} combatant states before clearing");
                    }

                    // Clear per-encounter rDPS tracking data
                    _logParsingContext.CombatantStates.Clear();
                    _logParsingContext.DotTickTimestamps.Clear();

                    if (_config.DebugMode)
                    {
                        _log.Info("[RDPS-CLEANUP] Cleared all rDPS tracking data for next encounter");
                    }
                }

                // Fallback: If in combat but _combatStartTime wasn't set, set it now
                if (isInCombat && !_combatStartTime.HasValue)
                {
                    _combatStartTime = DateTime.Now;
                    _bufferMerged = false;
                    _log.Warning("[PRE-COMBAT-BUFFER] combat-start timestamp was missing while Dalamud reports combat - " +
                                 "reseeding it so buffered Type 21/22 lines can still merge. Direct-damage attribution " +
                                 "for this encounter was at risk; if you also see a 'DATA LOSS' line for this fight, report both.");
                }

                // Trigger buffer merge once 2 seconds have passed since combat started
                if (isInCombat && _combatStartTime.HasValue && !_bufferMerged && _encounterStartTime.HasValue)
                {
                    var elapsedTime = DateTime.Now - _combatStartTime.Value;
                    if (elapsedTime.TotalSeconds >= 2)
                    {
                        if (_config.DebugMode)
                        {
                            _log.Info($"[PRE-COMBAT-BUFFER] ⚡ MERGE TRIGGERED - 2 seconds elapsed | Combat start: {_combatStartTime.Value:HH:mm:ss.fff} | Encounter start: {_encounterStartTime.Value:HH:mm:ss.fff} | Buffer count: {_preCombatBuffer.Count}");
                        }
                        MergePreCombatBuffer(_encounterStartTime.Value);
                        _bufferMerged = true;
                        if (_config.DebugMode)
                        {
                            _log.Info($"[PRE-COMBAT-BUFFER] ✓ MERGE COMPLETE - Set bufferMerged=TRUE | New lines will process directly");
                        }
                    }
                }

                // Update combat state for next update
                _wasInCombat = isInCombat;

                // Parse overall metrics
                if (double.TryParse(encounterData["damage"]?.ToString(), out var damage))
                {
                    CurrentEncounter.TotalDamage = (long)damage;
                }

                if (double.TryParse(encounterData["healed"]?.ToString(), out var healed))
                {
                    CurrentEncounter.TotalHealing = (long)healed;
                }

                if (double.TryParse(encounterData["ENCDPS"]?.ToString(), out var encDps))
                {
                    CurrentEncounter.EncounterDps = encDps;
                }

                if (double.TryParse(encounterData["ENCHPS"]?.ToString(), out var encHps))
                {
                    CurrentEncounter.EncounterHps = encHps;
                }

                CurrentEncounter.IsActive = isActive;
                CurrentEncounter.LastUpdate = DateTime.Now;

                // Preserve the higher previous duration when the incoming one dropped
                // to a small transient value
                if (encounterDurationSeconds <= 3 && encounterDurationSeconds < previousDurationSeconds && previousDurationSeconds > 0)
                {
                    CurrentEncounter.ParseDuration(FormatDuration(previousDurationSeconds));
                    if (_config.DebugMode)
                    {
                        _log.Info($"[RentaRia] Kept higher duration: {previousDurationSeconds}s vs incoming {encounterDurationSeconds}s");
                    }
                }

                if (_config.DebugMode)
                {
                    _log.Info($"[RentaRia] Encounter parsed - Title: {CurrentEncounter.Title}, Duration: {CurrentEncounter.Duration}, Zone: {CurrentEncounter.ZoneName}");
                }
            }
            else if (_config.DebugMode)
            {
                _log.Warning("[RentaRia] No Encounter data in message");
            }

            var combatants = data["Combatant"] as JObject;
            if (combatants != null)
            {
                if (_config.DebugMode)
                {
                    _log.Info($"[RentaRia] Found {combatants.Count} combatant entries");
                }

                foreach (var prop in combatants)
                {
                    var key = prop.Key;
                    if (prop.Value is not JObject combatantData)
                    {
                        continue;
                    }

                    // Skip the "Limit Break" pseudo-combatant if configured
                    if (key == "Limit Break" && _config.HideLimitBreak)
                    {
                        continue;
                    }

                    var existingCombatant = CurrentEncounter.Combatants.ContainsKey(key) ? CurrentEncounter.Combatants[key] : null;

                    // Only parse/overwrite if incoming data is NEW or BETTER
                    var shouldParse = false;
                    if (existingCombatant == null)
                    {
                        // New combatant - always parse
                        shouldParse = true;
                    }
                    else
                    {
                        // Existing combatant - only parse if incoming has MORE damage + healing
                        var tempCheck = new Combatant { Name = key };
                        _combatDataParser.ParseCombatant(tempCheck, combatantData);
                        var existingDamage = existingCombatant.Damage + existingCombatant.Healed;
                        var incomingDamage = tempCheck.Damage + tempCheck.Healed;
                        shouldParse = incomingDamage > existingDamage;  // Only upgrade if more data
                    }

                    if (shouldParse)
                    {
                        var combatant = CurrentEncounter.GetOrCreateCombatant(key);
                        _combatDataParser.ParseCombatant(combatant, combatantData);

                        if (_config.DebugMode)
                        {
                            _log.Info($"[RentaRia] Parsed {key} - Job: {combatant.Job}, DPS: {combatant.EncDps}, Damage: {combatant.Damage}");
                        }
                    }
                }

                if (_logParsingContext.ExamineStatsService is { } examineStatsService)
                {
                    foreach (var c in CurrentEncounter.Combatants.Values)
                    {
                        if (!c.IsPet && examineStatsService.TryGetStatsByName(c.Name, out var examine) && examine.ItemLevel > 0)
                        {
                            c.AverageItemLevel = examine.ItemLevel;
                        }
                    }
                }
            }
            else if (_config.DebugMode)
            {
                _log.Warning("[RentaRia] No Combatant data in message");
            }

            // Flush pet actions that arrived before pet ownership was established
            if (_config.EnableSpellBreakdown)
            {
                _petHelper.FlushPendingPetActions(CurrentEncounter);
            }

            // Merge pet stats BEFORE calculating percentages so merged values are included
            _petStatsAggregator.MergePetStats(CurrentEncounter);

            // Mark that CombatData has arrived - this triggers DoT/HoT calculation on the next timer tick
            if (_config.EnableSpellBreakdown)
            {
                _shouldCalculateDoTsOnNextTick = true;

                if (_config.DebugMode)
                {
                    _log.Info("[DOT-SYNC] CombatData arrived - DoT calculation scheduled for next timer tick");
                }
            }
            
            // Calculate rDPS metrics every CombatData update
            if (_config.CalculateRaidDpsMetrics && _logParsingContext.RaidDpsCalculator != null)
            {
                _logParsingContext.RaidDpsCalculator.CalculateMetrics(_logParsingContext.CombatantStates, CurrentEncounter);

                // Copy metrics back to CurrentEncounter for live UI display
                // Clear old states first to prevent data leaking from previous encounters
                if (_logParsingContext.CombatantStates.Count > 0)
                {
                    CurrentEncounter.CombatantStates.Clear();
                    foreach (var (sourceKey, state) in _logParsingContext.CombatantStates)
                    {
                        CurrentEncounter.CombatantStates[sourceKey] = state;
                    }
                }

                foreach (var (sourceKey, state) in _logParsingContext.CombatantStates)
                {
                    if (CurrentEncounter.Combatants.TryGetValue(sourceKey, out var combatant))
                    {
                        combatant.rDPS = state.rDPS;
                        combatant.nDPS = state.nDPS;
                        combatant.aDPS = state.aDPS;
                    }
                }

                // Calculate rDPS/nDPS from the combatants' raid and neutral damage totals
                if (CurrentEncounter.DurationSeconds > 0)
                {
                    foreach (var combatant in CurrentEncounter.Combatants.Values)
                    {
                        if (combatant.TotalRaidDamage > 0 || combatant.TotalNeutralDamage > 0)
                        {
                            combatant.rDPS = combatant.TotalRaidDamage / CurrentEncounter.DurationSeconds;
                            combatant.nDPS = combatant.TotalNeutralDamage / CurrentEncounter.DurationSeconds;
                            combatant.aDPS = combatant.nDPS;
                        }
                    }
                }
            }
            
            // Periodic crit/DH recalculation for live-combat display freshness
            if (_config.CalculateRaidDpsMetrics && _logParsingContext.CritDhRecalculator != null)
            {
                var now = DateTime.Now;
                var timeSinceLastRecalc = now - _lastCritDhRecalculation;

                // Only recalculate every N seconds (not on every completed hit)
                if (timeSinceLastRecalc.TotalSeconds >= CRIT_DH_RECALC_INTERVAL_SECONDS)
                {
                    _lastCritDhRecalculation = now;

                    if (_config.DebugMode)
                    {
                        _log.Info($"[CRIT-DH-RECALC] Triggering recalculation (interval: {CRIT_DH_RECALC_INTERVAL_SECONDS}s)");
                    }

                    // Only recalculate if: has stored hits AND not frozen AND combatant still exists
                    foreach (var (sourceKey, state) in _logParsingContext.CombatantStates)
                    {
                        // Skip combatants that don't need recalculation
                        if (state.StoredCritDhHits.Count == 0 || state.IsFrozen)
                        {
                            continue;
                        }

                        // Skip combatants that were removed from encounter
                        if (!CurrentEncounter.Combatants.TryGetValue(sourceKey, out var combatant))
                        {
                            continue;
                        }

                        _logParsingContext.CritDhRecalculator.RecalculateHits(sourceKey, state, combatant);
                    }
                    
                    // Recalculate raid DPS
                    if (_logParsingContext.RaidDpsCalculator != null)
                    {
                        _logParsingContext.RaidDpsCalculator.CalculateMetrics(_logParsingContext.CombatantStates, CurrentEncounter);
                    }

                    // Copy updated metrics back to current encounter
                    foreach (var (sourceKey, state) in _logParsingContext.CombatantStates)
                    {
                        if (CurrentEncounter.Combatants.TryGetValue(sourceKey, out var combatant))
                        {
                            combatant.rDPS = state.rDPS;
                            combatant.nDPS = state.nDPS;
                            combatant.aDPS = state.aDPS;
                        }
                    }
                }
            }
            
            // Recalculate encounter totals from combatants (single source of truth)
            long totalHeal = 0;
            long totalDmg = 0;
            foreach (var c in CurrentEncounter.Combatants.Values)
            {
                if (!c.IsPet)  // Pets are already merged into their owners
                {
                    totalHeal += c.MergedHealed;
                    totalDmg += c.MergedDamage;
                }
            }

            CurrentEncounter.TotalHealing = totalHeal;
            CurrentEncounter.TotalDamage = totalDmg;

            if (CurrentEncounter.DurationSeconds > 0)
            {
                CurrentEncounter.EncounterHps = (double)totalHeal / CurrentEncounter.DurationSeconds;
                CurrentEncounter.EncounterDps = (double)totalDmg / CurrentEncounter.DurationSeconds;
            }

            // Cache percentages to avoid LINQ SUM every frame in UI renders
            foreach (var c in CurrentEncounter.Combatants.Values)
            {
                if (!c.IsPet)
                {
                    if (totalDmg > 0)
                    {
                        c.DamagePct = (c.Damage / (double)totalDmg) * 100;
                        c.MergedDamagePct = (c.MergedDamage / (double)totalDmg) * 100;
                    }
                    else
                    {
                        c.DamagePct = 0;
                        c.MergedDamagePct = 0;
                    }
                    if (totalHeal > 0)
                    {
                        c.HealedPct = (c.MergedHealed / (double)totalHeal) * 100;
                        c.MergedHealedPct = c.HealedPct;
                    }
                    else
                    {
                        c.HealedPct = 0;
                        c.MergedHealedPct = 0;
                    }
                }
            }

            if (_config.DebugMode)
            {
                _log.Info($"[RentaRia] Total combatants in encounter: {CurrentEncounter.Combatants.Count}");
            }

            // Trigger update event
            OnCombatDataUpdate?.Invoke(CurrentEncounter);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error parsing combat data");
        }
    }

    /// <summary>
    /// Recalculates all actor final metrics (DPS, HPS) from completed combat data.
    /// Called when combat ends to finalize all calculations before UI display.
    /// </summary>
    private void RecalculateFinalMetrics()
    {
        double encounterDurationSeconds = CurrentEncounter.DurationSeconds;
        if (encounterDurationSeconds <= 0)
        {
            return;
        }

        // Recalculate per-player DPS/HPS from final Damage/Healed
        foreach (var actor in CurrentEncounter.Combatants.Values)
        {
            actor.EncDps = actor.Damage / encounterDurationSeconds;
            actor.EncHps = actor.Healed / encounterDurationSeconds;
            actor.MergedDps = actor.MergedDamage / encounterDurationSeconds;
            actor.MergedHps = actor.MergedHealed / encounterDurationSeconds;

            if (_config.DebugMode)
            {
                _log.Info($"[FINAL-METRICS] {actor.Name}: DPS={actor.EncDps:F1}, HPS={actor.EncHps:F1}");
            }
        }

        // Recalculate raid DPS metrics one final time to catch any hits that arrived after the last recalc tick
        if (_config.CalculateRaidDpsMetrics && _logParsingContext.RaidDpsCalculator != null)
        {
            _logParsingContext.RaidDpsCalculator.CalculateMetrics(_logParsingContext.CombatantStates, CurrentEncounter);

            // Update actors' rDPS with final values from CalculateMetrics
            foreach (var (sourceKey, state) in _logParsingContext.CombatantStates)
            {
                if (CurrentEncounter.Combatants.TryGetValue(sourceKey, out var combatant))
                {
                    combatant.rDPS = state.rDPS;
                    combatant.nDPS = state.nDPS;
                    combatant.aDPS = state.aDPS;

                    if (_config.DebugMode)
                    {
                        _log.Info($"[FINAL-METRICS] {combatant.Name}: rDPS={combatant.rDPS:F1}, nDPS={combatant.nDPS:F1}, aDPS={combatant.aDPS:F1}");
                    }
                }
            }
        }

        // Recalculate encounter-level DPS/HPS
        CurrentEncounter.EncounterDps = CurrentEncounter.TotalDamage / encounterDurationSeconds;
        CurrentEncounter.EncounterHps = CurrentEncounter.TotalHealing / encounterDurationSeconds;

        if (_config.DebugMode)
        {
            _log.Info($"[FINAL-METRICS] Encounter: DPS={CurrentEncounter.EncounterDps:F1}, HPS={CurrentEncounter.EncounterHps:F1}, Duration={encounterDurationSeconds:F1}s");
        }
    }

}
