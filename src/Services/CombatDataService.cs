/*
 * Tracks the combat encounter pushed in through ProcessCombatData. When the InCombat condition
 * drops it freezes a copy of the fight, and it keeps a newest-first history that is stored on disk
 * as gzipped JSON. Each finished fight passes through SaveToHistory, which drops back-to-back
 * duplicates and numbers the fight within its zone. Once a zone has two or more fights,
 * SaveToHistory rebuilds a merged Overall entry through CreateOverallEntry and then writes the
 * file through SaveHistory. Territory changes set a shared pending timestamp that can start a
 * fresh Overall segment. When the history-save lock and the history-list lock are both held, the
 * save lock is always taken first.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Collections.Concurrent;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.Command;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Client.System.String;
using RentaRia.Models.Combat;

namespace RentaRia.Services;

/// <summary>
/// Holds the live and frozen encounters, the in-memory history and the file path; ProcessCombatData
/// drives the live state and territory events drive Overall segmentation.
/// </summary>
public class CombatDataService : IDisposable
{
    private readonly IPluginLog _log;
    private readonly ICondition _condition;
    private readonly Configuration _config;
    private readonly string _historyFilePath;
    /// <summary>
    /// Optional; every use goes through ?. so tracking still works without it, and only the
    /// ClearEncounter and FinalizeEncounterCritDh calls are skipped.
    /// </summary>
    private readonly IinactWebSocketService? _webSocketService;
    private readonly ICommandManager _commandManager;
    private readonly IFramework _framework;
    /// <summary>
    /// Optional; when null no TerritoryChanged handler is attached, so no pending zone boundary is
    /// ever set and Overall segments split only when a saved entry's zone name differs.
    /// </summary>
    private readonly IClientState? _clientState;
    /// <summary>
    /// Last encounter passed to ProcessCombatData, replaced on every update; on a zone switch it is
    /// saved if it was never saved and holds data.
    /// </summary>
    private Encounter? _currentEncounter;
    /// <summary>
    /// Cleared when the next combat starts, so between combat end and the next pull it is what
    /// CurrentEncounter and OnEncounterUpdate expose instead of the live data.
    /// </summary>
    private Encounter? _frozenEncounter; // Saved when combat ends
    /// <summary>
    /// InCombat value from the previous update; comparing it with the current value is how combat
    /// start and end are detected, so it must be written last in ProcessCombatData.
    /// </summary>
    private bool _wasInCombat;
    /// <summary>
    /// Set once the current fight reaches history and checked by every save path in
    /// ProcessCombatData, so the zone-change, combat-end and late-title paths do not add the same
    /// fight again.
    /// </summary>
    private bool _currentEncounterSaved;
    /// <summary>
    /// Only the zone name goes into the key, so a null ZoneName and an empty one count as the same
    /// key.
    /// </summary>
    private string _currentEncounterKey = ""; // Track zone/content for detecting new encounters
    /// <summary>
    /// Newest first: SaveToHistory inserts at index 0, Overall entries sit between the regular
    /// ones, and trimming removes from the tail.
    /// </summary>
    private readonly List<HistoricalEncounter> _encounterHistory = new();
    /// <summary>
    /// 1-based position of the last saved fight within _currentZone; it becomes the Take count when
    /// the zone's Overall entry is rebuilt.
    /// </summary>
    private int _currentZoneEncounterCount = 1;
    /// <summary>
    /// Zone of the last saved regular entry. It starts empty each session, so the first fight saved
    /// after loading is numbered 1 even when earlier fights in that zone came from disk.
    /// </summary>
    private string _currentZone = "";
    // "Separate overall per zone visit" bookkeeping. After a zone change we remember when it happened; the next
    // saved encounter that started at or after that moment begins a new Overall segment.
    private readonly object _overallSegmentLock = new();
    /// <summary>
    /// Guards _encounterHistory and also the zone counters, because ProcessNewHistoricalEntry only
    /// runs inside this lock.
    /// </summary>
    private readonly object _historyListLock = new();
    /// <summary>
    /// Held for a whole SaveHistory call; when both locks are needed this one is taken before
    /// _historyListLock.
    /// </summary>
    private readonly object _historySaveLock = new();
    /// <summary>
    /// Time of the earliest unconsumed zone change, or null when no segment break is pending; read
    /// and written only under _overallSegmentLock.
    /// </summary>
    private DateTime? _pendingOverallFinalizeAt;

    // Whether /endenc has already been sent for the current combat
    private bool _echoEndSent = false;

    // Event fired when encounter data is updated
    public event Action<Encounter>? OnEncounterUpdate;
    /// <summary>
    /// Raised after a non-duplicate entry is added and before the file is written, outside the list
    /// lock.
    /// </summary>
    public event Action? OnHistoryChanged;

    // Get the current encounter (for display), or frozen encounter if combat just ended
    public Encounter? CurrentEncounter => _frozenEncounter ?? _currentEncounter;

    /// <summary>
    /// Read-only wrapper over the live list, not a copy: it reflects later inserts and trims, and
    /// reading it takes no lock.
    /// </summary>
    public IReadOnlyList<HistoricalEncounter> History => _encounterHistory.AsReadOnly();

    /// <summary>
    /// Queried fresh on each access, so it can differ from the state ProcessCombatData last
    /// recorded in _wasInCombat.
    /// </summary>
    public bool IsInCombat => _condition[ConditionFlag.InCombat];

    /// <summary>
    /// Submits the end-of-encounter chat command through the game's chat box handler;
    /// ProcessCombatData only ever schedules it through RunOnFrameworkThread.
    /// </summary>
    private unsafe void SendEchoEnd()
    {
        // Failures are logged and swallowed, so an exception never escapes into the
        // framework-thread callback.
        try
        {
            var uiModule = UIModule.Instance();
            // Without the UI module there is nothing to submit through, so it logs and returns
            // without sending.
            if (uiModule == null)
            {
                _log.Error("[CombatDataService] Failed to get UIModule instance");
                return;
            }
            
            string command = "/endenc"; //Send this command
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(command + "\0"); // +\0 for C string null terminator
            
            // fixed pins the byte array so the pointer stored in the Utf8String stays valid while
            // the game reads it; that pointer must not outlive this block.
            fixed (byte* bytePtr = utf8Bytes)
            {
                // A stack Utf8String is pointed at the managed buffer instead of allocating a game
                // string. Both sizes count the terminator: "/endenc" is 7 bytes, so BufSize and
                // BufUsed are 8.
                var utf8String = new Utf8String();
                utf8String.StringPtr = bytePtr;
                utf8String.BufSize = utf8Bytes.Length;
                utf8String.BufUsed = utf8Bytes.Length;
                
                // NOTE: This is what actually sends the command through the game's chat input.
                uiModule->ProcessChatBoxEntry(&utf8String, nint.Zero, false);
            }
            
            _log.Info($"[CombatDataService] Sent '{command}' through game chat input");
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[CombatDataService] Exception while sending command through chat");
        }
    }

    /// <summary>
    /// Maps NaN and both infinities to 0 and passes every finite value through, e.g. 0.0/0.0
    /// becomes 0 while -5.5 stays -5.5.
    /// </summary>
    private double SanitizeDouble(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
        return value;
    }

    /// <summary>
    /// Stores dependencies, hooks territory changes when a client state is given, and loads saved
    /// history before returning, so History is already filled when construction ends unless loading
    /// failed.
    /// </summary>
    public CombatDataService(
        ICondition condition,
        IPluginLog log,
        Configuration config,
        string configDirectory,
        ICommandManager commandManager,
        IFramework framework,
        IinactWebSocketService? webSocketService = null,
        IClientState? clientState = null)
    {
        _condition = condition;
        _log = log;
        _config = config;
        // SaveHistory writes a temp file next to this path with a .tmp suffix and then moves it
        // over this one.
        _historyFilePath = Path.Combine(configDirectory, "encounter_history.json");
        _webSocketService = webSocketService;
        _commandManager = commandManager;
        _framework = framework;
        _clientState = clientState;

        if (_clientState is not null)
            _clientState.TerritoryChanged += OnTerritoryChanged;

        // Runs synchronously on the constructing thread; a missing or unreadable file leaves the
        // history empty without throwing.
        LoadHistory();
    }

    public void Dispose()
    {
        // Unsubscribed first so no zone change is recorded while the final save runs.
        if (_clientState is not null)
            _clientState.TerritoryChanged -= OnTerritoryChanged;

        // Final write of the in-memory history, with timeline retention applied, so entries added
        // since the last save reach the file.
        SaveHistory();
    }

    // Territory change raises the pending-finalize flag. Consumed by the next encounter that starts after it -
    // see ConsumePendingOverallSegmentBreak.
    private void OnTerritoryChanged(uint territoryId)
    {
        // With the option off, zone changes leave no trace; ConsumePendingOverallSegmentBreak also
        // clears any flag set before the option was turned off.
        if (!_config.SeparateOverallPerZoneVisit)
            return;

        // Keep the first zone-change time until it is consumed.
        lock (_overallSegmentLock)
            _pendingOverallFinalizeAt ??= DateTime.Now;
    }

    // Decides whether a newly saved entry starts a new Overall segment because a zone change happened before it
    // started. Compares by the entry's StartTime. Returns true when the pending flag is consumed.
    private bool ConsumePendingOverallSegmentBreak(HistoricalEncounter newEntry)
    {
        // Same lock as OnTerritoryChanged; on this path it is taken while _historyListLock is
        // already held.
        lock (_overallSegmentLock)
        {
            if (!_config.SeparateOverallPerZoneVisit)
            {
                _pendingOverallFinalizeAt = null;
                return false;
            }
            if (_pendingOverallFinalizeAt is not DateTime boundary)
                return false;

            // A fight that began before the zone change belongs to the old visit and leaves the
            // flag in place. Example: zone change at time T; an entry starting 10 s before T
            // returns false, and one starting 90 s after T consumes the flag.
            if (newEntry.EncounterData.StartTime < boundary)
                return false;

            // Cleared, so only the first qualifying entry after a zone change starts a new
            // segment.
            _pendingOverallFinalizeAt = null;
            return true;
        }
    }

    // Called when a combat update is received from the plugin
    public void ProcessCombatData(Encounter encounter)
    {
        // Order matters: the zone-change save must see the previous encounter, the combat-start
        // reset must run before the new encounter is published, and _wasInCombat is updated only
        // at the end.
        var isInCombat = _condition[ConditionFlag.InCombat];
        // Freezing and post-combat saves need the local player's "YOU" row; if the first
        // out-of-combat update lacks it, that fight is never frozen, because _wasInCombat is still
        // cleared at the end.
        var hasLocalPlayer = encounter.Combatants.ContainsKey("YOU");

        // Check if we've entered a new encounter (e.g., moved to a new boss area while still in combat)
        // This detects new boss zones by checking if zone/content has changed
        var newEncounterKey = (encounter.ZoneName ?? "");
        // Applies only when a previous encounter exists and its zone key differs, even in
        // mid-combat. Out of combat the flag then becomes true, so the late-title branch does not
        // save the old zone's frozen fight again; in combat it becomes false so the new zone's
        // fight can still be saved.
        if (_currentEncounter != null && _currentEncounterKey != newEncounterKey)
        {
            // Save the previous encounter if it has data and wasn't saved yet
            bool shouldSave = !_currentEncounterSaved && _currentEncounter.Combatants.Count > 0 && _currentEncounter.TotalDamage > 0;
            
            // Only an unsaved encounter with combatants and damage goes to history; an empty pull
            // in the old zone is dropped.
            if (shouldSave)
            {
                _log.Info($"[CombatDataService] Zone changed - saving previous: {_currentEncounter.Title} / {_currentEncounter.ZoneName}");
                SaveToHistory(_currentEncounter);
            }
            // In combat the new zone's fight is still to be saved; out of combat the frozen fight is the previous
            // zone's, saved by now.
            _currentEncounterSaved = !isInCombat;
        }

        // Reset observation flag when a new encounter begins (combat starts)
        if (!_wasInCombat && isInCombat)
        {
            // Starting a new encounter - reset flags:
            _log.Info("[CombatDataService] Entered combat - ready to track new encounter");
            // Runs only on the out-of-combat to in-combat edge; clearing _frozenEncounter here
            // switches display and events back to live data.
            _currentEncounterSaved = false;
            _frozenEncounter = null;
            _echoEndSent = false;
            
            // Clear killing blow event at the start of a new encounter
            _webSocketService?.ClearEncounter();
        }
        
        // Live encounter and key are replaced on every update, in and out of combat, after the
        // zone-change check above has used the old key.
        _currentEncounter = encounter;
        _currentEncounterKey = newEncounterKey; // Update the key for next comparison
        // Before a combat first ends this passes the live encounter; once a frozen copy exists,
        // later updates publish the frozen copy until the next combat starts.
        OnEncounterUpdate?.Invoke(_frozenEncounter ?? encounter);

        // Combat just ended - freeze the current state
        if (_wasInCombat && !isInCombat && hasLocalPlayer)
        {
            // Finalize critical/DH tracking before freezing
            _webSocketService?.FinalizeEncounterCritDh();

            // Cloned so later updates to the live object leave the frozen result unchanged; the
            // title updates and saves below act on this copy.
            _frozenEncounter = encounter.Clone();
            _log.Info($"[CombatDataService] Combat ended - froze encounter: {encounter.Title} / {encounter.ZoneName}");

            // Send /endenc through game chat (once per combat, if enabled in config)
            if (_config.SyncEncounterEnd && !_echoEndSent)
            {
                _log.Info($"[CombatDataService] Combat ended - queueing command to main thread");
                // The chat call is posted to the framework thread, and _echoEndSent is set right
                // away so later updates of this combat do not queue it again.
                _framework.RunOnFrameworkThread(() => SendEchoEnd());
                _echoEndSent = true;
            }

            // Save to history ONLY if title is already resolved. If the title is still "Encounter",
            // wait for the title update.
            if (!_currentEncounterSaved && encounter.Combatants.Count > 0 && encounter.TotalDamage > 0)
            {
                // "Encounter" counts as an unresolved title. Example: a fight ending with title
                // "Encounter" is held back, and a later out-of-combat update that carries the real
                // title saves it through the branch below.
                if (encounter.Title != "Encounter")
                {
                    _log.Info($"[CombatDataService] Saving encounter: {encounter.Title} / {encounter.ZoneName}");
                    // SaveToHistory clones again, so the stored entry stays separate from the
                    // frozen copy shown in the UI.
                    SaveToHistory(_frozenEncounter.Clone());
                    _currentEncounterSaved = true;
                }
                else
                    _log.Info($"[CombatDataService] Combat ended but title is 'Encounter' - waiting for update...");
            }
        }
        
        // Title resolved after combat ended - save now if we were waiting for the title
        if (!isInCombat && !_currentEncounterSaved && hasLocalPlayer)
        {
            // Saves a frozen fight that already has a real title and data but no history entry; it
            // is checked on every out-of-combat update until the flag is set.
            if (_frozenEncounter != null && _frozenEncounter.Title != "Encounter"
                && _frozenEncounter.Combatants.Count > 0 && _frozenEncounter.TotalDamage > 0)
            {
                _log.Info($"[CombatDataService] Title updated post-combat - saving: {_frozenEncounter.Title} / {_frozenEncounter.ZoneName}");
                SaveToHistory(_frozenEncounter.Clone());
                _currentEncounterSaved = true;
            }
            else if (_frozenEncounter != null && encounter.Title != "Encounter"
                && _frozenEncounter.Title != encounter.Title)
            {
                // Keep the frozen encounter's title in sync with the latest update, and save it under that title
                _frozenEncounter.Title = encounter.Title;
                // Reached when the frozen title differs from a resolved incoming one. Example:
                // frozen "Encounter" and update "Boss" rename the frozen copy to "Boss", republish
                // it, and save it if it has combatants and damage.
                OnEncounterUpdate?.Invoke(_frozenEncounter);
                if (_frozenEncounter.Combatants.Count > 0 && _frozenEncounter.TotalDamage > 0)
                {
                    _log.Info($"[CombatDataService] Title updated post-combat - saving: {_frozenEncounter.Title} / {_frozenEncounter.ZoneName}");
                    SaveToHistory(_frozenEncounter.Clone());
                    _currentEncounterSaved = true;
                }
            }
        }

        // Written last so the next update compares against this one's combat state.
        _wasInCombat = isInCombat;
    }

    /// <summary>
    /// Reads the file as gzip or plain JSON, pools repeated timeline strings, then appends the
    /// entries. The append is the final step, so on any exception nothing is added and the error is
    /// only logged.
    /// </summary>
    private void LoadHistory()
    {
        try
        {
            if (!File.Exists(_historyFilePath))
            {
                _log.Info("[CombatDataService] No saved history file found");
                return;
            }

            // Naming and number handling match SaveHistory's options, so saved property names and
            // NaN or Infinity literals map back on load.
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
            };

            // Older files may be plain JSON, so check the magic bytes rather than assuming gzip.
            using var fs = new FileStream(_historyFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Taken before the stream is wrapped, so the logged size is the on-disk size whether
            // compressed or not.
            var fileLength = fs.Length;
            // Leaves the stream at byte 0 for gzip, or past a UTF-8 BOM for plain JSON, ready for
            // the chosen reader.
            var isGzip = DetectGzipAndPositionStream(fs);

            List<HistoricalEncounter>? loaded;
            if (isGzip)
            {
                using var gzip = new GZipStream(fs, CompressionMode.Decompress);
                loaded = JsonSerializer.Deserialize<List<HistoricalEncounter>>(gzip, options);
            }
            else
            {
                loaded = JsonSerializer.Deserialize<List<HistoricalEncounter>>(fs, options);
            }

            // A JSON null or an empty array leaves the history untouched.
            if (loaded != null && loaded.Count > 0)
            {
                // Pooling also turns null timeline lists into empty ones, and it finishes before
                // the entries become visible in the shared list.
                var (processedTimelineEvents, distinctLabelCount) = PoolLoadedTimelineStrings(loaded);
                lock (_historyListLock)
                    _encounterHistory.AddRange(loaded);

                // Counts only Overall entries for the log, while the total includes the regular
                // entries as well.
                var overallCount = loaded.Count(e => e.IsOverall);
                _log.Info($"[CombatDataService] Loaded {overallCount} Overall encounters ({loaded.Count} total entries) from disk " +
                          $"({FormatByteSize(fileLength)}, {(isGzip ? "gzipped" : "plain JSON - will be compressed on the next save")})");

                if (processedTimelineEvents > 0)
                    _log.Info($"[CombatDataService] Pooled timeline strings across {processedTimelineEvents:N0} events onto {distinctLabelCount:N0} distinct instances");
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[CombatDataService] Failed to load encounter history");
        }
    }

    // Identical timeline strings (SourceKey, AbilityId) are shared across all loaded entries to save memory.
    // The pool holds at most 4096 distinct values; lookups of pooled values still work beyond that.
    private static (int TimelineEvents, int DistinctLabels) PoolLoadedTimelineStrings(List<HistoricalEncounter> loaded)
    {
        // Returns the first instance seen for each distinct non-empty value. Example: two events
        // whose SourceKey is "A", read as separate strings, end up sharing one string. Once 4096
        // values are held, new values are returned unchanged and not added.
        string Pool(Dictionary<string, string> pool, string sourceValue)
        {
            if (string.IsNullOrEmpty(sourceValue))          return sourceValue;
            if (pool.TryGetValue(sourceValue, out var existing))
                return existing;

            if (pool.Count < 4096)
                pool[sourceValue] = sourceValue;
            return sourceValue;
        }

        // Ordinal comparison keeps values that differ only by case as separate pool entries.
        var pool = new Dictionary<string, string>(StringComparer.Ordinal);
        var totalEvents = 0;

        foreach (var entry in loaded)
        {
            var encounter = entry.EncounterData;
            if (encounter is null)
                continue;

            // Null timelines become empty lists, so later readers get an empty list instead of
            // null; such entries add nothing to the event count.
            if (encounter.TimelineEvents is null)
            {
                encounter.TimelineEvents = new List<TimelineEvent>();
                continue;
            }

            foreach (var te in encounter.TimelineEvents)
            {
                // Null elements are skipped and not counted.
                if (te is null)
                    continue;
                te.SourceKey    = Pool(pool, te.SourceKey);
                te.AbilityId    = Pool(pool, te.AbilityId);
                totalEvents++;
            }
        }

        // Returns the number of events visited and the pool size, which stays at most 4096 even
        // when more distinct values exist.
        return (totalEvents, pool.Count);
    }

    // Returns true and leaves the position at byte 0 only when the file really is gzip (magic bytes 1F 8B).
    // Otherwise leaves the position past a UTF-8 BOM if any, so plain JSON deserializes identically.
    private static bool DetectGzipAndPositionStream(Stream stream)
    {
        // Three bytes cover both the 2-byte gzip magic and the 3-byte UTF-8 BOM EF BB BF.
        Span<byte> magic = stackalloc byte[3];
        var read = 0;
        // Read can return fewer bytes than asked, so it loops until three bytes are in or the
        // stream ends. Example: a 1-byte file gives read = 1, which is neither gzip nor BOM, so
        // the position goes back to 0.
        while (read < magic.Length)
        {
            var bytesRead = stream.Read(magic[read..]);
            if (bytesRead <= 0)
                break;

            read += bytesRead;
        }

        // Rewinds to 0 because GZipStream must read the header itself.
        if (read >= 2 && magic[0] == 0x1F && magic[1] == 0x8B)
        {
            stream.Position = 0;
            return true;
        }

        // A BOM needs all three bytes; for a 2-byte file read is 2 and this is false.
        var hasBom = read >= 3 && magic[0] == 0xEF && magic[1] == 0xBB && magic[2] == 0xBF;
        stream.Position = hasBom ? 3 : 0;
        return false;
    }

    // Writes atomically (temp file + move) with a gzipped, non-indented JSON payload.
    private void SaveHistory()
    {
        // Two concurrent saves would share the same temp file path, so the whole save runs under one lock.
        lock (_historySaveLock)
        {
            // Any failure, including a rethrown temp-file error, is logged and swallowed; the
            // previous history file stays in place because only the final move replaces it.
            try
            {
                var snapshot = new List<HistoricalEncounter>();
                var overallCount = 0;
                int timelineDropped;
                JsonSerializerOptions options;
                long sizeBefore;
                long compressedLen;

                // Timeline retention and the snapshot are taken under the history list lock.
                lock (_historyListLock)
                {
                    // Runs before the snapshot and changes the in-memory entries, not just the
                    // file: encounters past the retention window lose their timeline events in
                    // memory too.
                    timelineDropped = ApplyTimelineRetention();

                    // Walks newest to oldest and stops at the first Overall entry beyond
                    // MaxSavedHistoryEntries, so that entry and everything older are left out of
                    // the file. Example: limit 2 and [O, a, O, b, O, c] saves [O, a, O, b].
                    foreach (var entry in _encounterHistory)
                    {
                        if (entry.IsOverall)
                        {
                            overallCount++;
                            if (overallCount > _config.MaxSavedHistoryEntries)
                                break;
                        }
                        snapshot.Add(entry);
                    }
                }

                if (timelineDropped > 0)
                    _log.Info($"[CombatDataService] Timeline retention: dropped per-cast events from {timelineDropped} " +
                              $"older entries (keeping the newest {_config.MaxTimelineHistoryEntries})");

                // Sanitize every entry in the snapshot (Overall + regular).
                foreach (var entry in snapshot)
                    SanitizeEncounter(entry.EncounterData);

                // Must match LoadHistory's naming and number handling, or saved properties would
                // not map back on load.
                options = new JsonSerializerOptions
                {
                    WriteIndented = false,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
                };

                // Returns -1 when no file exists yet, which leaves out the size comparison in the
                // log.
                sizeBefore   = TryGetFileSize(_historyFilePath);
                // Written beside the target so the final File.Move stays within one directory.
                var tempPath = _historyFilePath + ".tmp";
                try
                {
                    // FileMode.Create truncates any .tmp left behind by an earlier failed save.
                    using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // leaveOpen so we can still flush + measure the FileStream after the gzip footer.
                        using (var gzip = new GZipStream(fileStream, CompressionLevel.Optimal, leaveOpen: true))
                            JsonSerializer.Serialize(gzip, snapshot, options);

                        // Force the bytes to disk before the rename.
                        fileStream.Flush(flushToDisk: true);
                        compressedLen  = fileStream.Length;
                    }
                    // The history file is replaced only after the temp file is complete and
                    // flushed; overwrite is needed because the target usually exists.
                    File.Move(tempPath, _historyFilePath, overwrite: true);
                }
                catch
                {
                    // Removes the partial temp file, then rethrows so the outer catch logs the
                    // failure.
                    TryDeleteFile(tempPath);
                    throw;
                }

                // Ratio of new size to old. Example: 200 KB before and 50 KB now logs "now 25.0%
                // of that".
                var reductionNote = sizeBefore > 0
                    ? $" (was {FormatByteSize(sizeBefore)}, now {(double)compressedLen / sizeBefore * 100:F1}% of that)"
                    : string.Empty;
                _log.Info($"[CombatDataService] Saved {overallCount} Overall encounters with {snapshot.Count} total entries to disk - {FormatByteSize(compressedLen)} gzipped{reductionNote}");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[CombatDataService] Failed to save encounter history");
            }
        }
    }

    /// <summary>
    /// Returns the file length, or -1 when the file is missing or its info cannot be read.
    /// </summary>
    private static long TryGetFileSize(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Best-effort delete: a missing file is skipped and every exception is ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Binary units with one decimal. Example: 1023 gives "1023 B", 1536 gives "1.5 KB", and
    /// 1048576 gives "1.0 MB".
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        if (bytes < 1024)              return $"{bytes} B";
        if (bytes < 1024 * 1024)       return $"{bytes / 1024.0:F1} KB";
                                  return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    // Add a finished encounter to history.
    private void SaveToHistory(Encounter encounter)
    {
        // Deep-clone so the saved entry stays independent of the encounter shown in the UI.
        var newEntry = HistoricalEncounter.FromEncounter(encounter.Clone(), 1);
        var wasSkipped = false;
        // Holds the count right after the insert, taken before any duplicate is removed.
        var saved = 0;

        lock (_historyListLock)
        {
            // Inserted first so the duplicate check and ProcessNewHistoricalEntry can read the new
            // entry at index 0.
            _encounterHistory.Insert(0, newEntry);
            saved = _encounterHistory.Count;

            // Drop the new entry if it duplicates the previous fight (same zone, title and duration); Overall entries are passed over
            var previous = _encounterHistory.Skip(1).FirstOrDefault(e => !e.IsOverall);
            // The duplicate key joins zone, title and duration with underscores. Example: two
            // saves of "Zone_Boss_00:04:10" with only Overall entries between them count as
            // duplicates, and the newer one is removed.
            if (previous != null)
            {
                var currentEncounterData = $"{_encounterHistory[0].EncounterData.ZoneName}_{_encounterHistory[0].EncounterData.Title}_{_encounterHistory[0].EncounterData.Duration}";
                var lastEncounterData = $"{previous.EncounterData.ZoneName}_{previous.EncounterData.Title}_{previous.EncounterData.Duration}";

                if (currentEncounterData == lastEncounterData)
                {
                    _encounterHistory.RemoveAt(0);
                    wasSkipped = true;
                }
            }

            // Zone numbering, the Overall rebuild and trimming run only for kept entries, still
            // under the list lock because they all index into the list.
            if (!wasSkipped)
            {
                ProcessNewHistoricalEntry();
                TrimHistoryToMaxOverallEntries();
            }
        }

        _log.Info($"[CombatDataService] Added to history: {encounter.Title} ({encounter.ZoneName}), Total entries: {saved}");

        if (wasSkipped)
        {
            _log.Info("[CombatDataService] Duplicate detected - removed");
            return;
        }

        // The event and the file write come after the lock is released; SaveHistory takes the save
        // lock and then the list lock itself.
        OnHistoryChanged?.Invoke();
        SaveHistory();
    }

    // Updates the zone encounter count and Overall entries for a newly saved entry.
    private void ProcessNewHistoricalEntry()
    {
        // Reads the entry SaveToHistory just inserted, so it must run before CreateOverallEntry
        // inserts anything at the top.
        var newEntry = _encounterHistory[0];

        // A consumed zone-change break restarts numbering at 1 and builds no Overall for the
        // previous zone's fights.
        if (ConsumePendingOverallSegmentBreak(newEntry))
        {
            _log.Info($"[CombatDataService] Zone change finalized the previous Overall - starting a new segment for {newEntry.ZoneName}");
            _currentZone = newEntry.ZoneName;
            _currentZoneEncounterCount = 1;
            newEntry.EncounterCount = 1;
            return;
        }

        // An empty _currentZone means no entry has been saved yet this session.
        if (string.IsNullOrEmpty(_currentZone))
        {
            // First encounter
            _currentZone = newEntry.ZoneName;
            _currentZoneEncounterCount = 1;
            newEntry.EncounterCount = 1;
        }
        else if (_currentZone != newEntry.ZoneName)
        {
            // Zone changed - check if we need to create an "Overall" entry for the previous zone
            if (_currentZoneEncounterCount > 1)
                CreateOverallEntry(_currentZone, _currentZoneEncounterCount);

            // Start tracking the new zone
            _currentZone = newEntry.ZoneName;
            // Example: three fights in zone A then one in B; saving B rebuilds A's Overall from
            // A's three newest fights, then B starts at count 1.
            _currentZoneEncounterCount = 1;
            newEntry.EncounterCount = 1;
        }
        else
        {
            // Same zone - increment count and (re)create Overall whenever 2+ encounters exist
            _currentZoneEncounterCount++;
            // Example: the second fight in a zone gets count 2 and creates the first Overall; a
            // third gets 3 and replaces it with an Overall over three fights.
            newEntry.EncounterCount = _currentZoneEncounterCount;

            if (_currentZoneEncounterCount > 1)
                CreateOverallEntry(_currentZone, _currentZoneEncounterCount);
        }
    }

    // Trim older History entries so we never exceed config.MaxHistoryEntries Overall entries.
    // Called after adding new encounters.
    private void TrimHistoryToMaxOverallEntries()
    {
        // Counts Overall entries from the newest; at MaxHistoryEntries the cut point moves past
        // the regular entries that follow, up to the next Overall entry, and everything from there
        // on is removed. Example: limit 2 and [O, a, b, O, c, d, O, e] removes the last O and e.
        var overallCount = 0;
        var cutoffIndex = -1;
        for (var i = 0; i < _encounterHistory.Count; i++)
        {
            if (_encounterHistory[i].IsOverall)
            {
                overallCount++;
                if (overallCount >= _config.MaxHistoryEntries)
                {
                    cutoffIndex = i + 1;
                    while (cutoffIndex < _encounterHistory.Count && !_encounterHistory[cutoffIndex].IsOverall)
                        cutoffIndex++;
                    break;
                }
            }
        }

        // Nothing is removed when the limit is not reached or no Overall entry follows the cut
        // point, since the walk then ends at the list's end.
        if (cutoffIndex > 0 && cutoffIndex < _encounterHistory.Count)
        {
            var entriesToRemove = _encounterHistory.Count - cutoffIndex;
            _encounterHistory.RemoveRange(cutoffIndex, entriesToRemove);
            _log.Info($"[CombatDataService] Trimmed {entriesToRemove} old history entries, keeping {overallCount} Overall entries");
        }
    }

    // Only the newest MaxTimelineHistoryEntries entries with timeline events keep them; older entries have
    // their timeline dropped. Runs under _historyListLock. Returns the number of entries dropped.
    private int ApplyTimelineRetention()
    {
        // A negative setting clamps to 0, which drops every timeline.
        var maxWindowed = Math.Max(0, _config.MaxTimelineHistoryEntries);
        var seen = 0;
        var dropped = 0;

        // Index 0 is newest, so the first maxWindowed entries that have events keep them. Example:
        // limit 2 with events at indexes 0, 3 and 5 keeps 0 and 3 and clears 5; entries without
        // events do not use up the window.
        for (var i = 0; i < _encounterHistory.Count; i++)
        {
            var encounter = _encounterHistory[i].EncounterData;
            var events = encounter.TimelineEvents;
            if (events is null || events.Count == 0)
                continue;

            if (seen < maxWindowed)
            {
                seen++;
                continue;
            }

            // Replaces the list with an empty one and marks the entry as dropped;
            // TimelineTruncated is reset because no events remain.
            encounter.TimelineEvents = new List<TimelineEvent>();
            encounter.TimelineTruncated = false;
            encounter.TimelineDropped = true;
            dropped++;
        }

        return dropped;
    }

    // Replace NaN/Infinity in saved encounter data with 0 before it's encoded.
    private void SanitizeEncounter(Encounter encounter)
    {
        // Covers the encounter rates, each combatant's rate and percentage fields, and the
        // per-combatant state figures, including every nested per-buff value.
        encounter.EncounterDps = SanitizeDouble(encounter.EncounterDps);
        encounter.EncounterHps = SanitizeDouble(encounter.EncounterHps);

        foreach (var combatant in encounter.Combatants.Values)
        {
            combatant.EncDps = SanitizeDouble(combatant.EncDps);
            combatant.EncHps = SanitizeDouble(combatant.EncHps);
            combatant.MergedDps = SanitizeDouble(combatant.MergedDps);
            combatant.MergedHps = SanitizeDouble(combatant.MergedHps);
            combatant.DamagePct = SanitizeDouble(combatant.DamagePct);
            combatant.HealedPct = SanitizeDouble(combatant.HealedPct);
            combatant.DirectHitPct = SanitizeDouble(combatant.DirectHitPct);
            combatant.CritHitPct = SanitizeDouble(combatant.CritHitPct);
            combatant.CritDirectHitPct = SanitizeDouble(combatant.CritDirectHitPct);
            combatant.OverHealPct = SanitizeDouble(combatant.OverHealPct);
            combatant.MergedDamagePct = SanitizeDouble(combatant.MergedDamagePct);
            combatant.MergedHealedPct = SanitizeDouble(combatant.MergedHealedPct);
            combatant.rDPS = SanitizeDouble(combatant.rDPS);
            combatant.nDPS = SanitizeDouble(combatant.nDPS);
            combatant.aDPS = SanitizeDouble(combatant.aDPS);
            combatant.TotalRaidDamage = SanitizeDouble(combatant.TotalRaidDamage);
            combatant.TotalNeutralDamage = SanitizeDouble(combatant.TotalNeutralDamage);
        }

        foreach (var state in encounter.CombatantStates.Values)
        {
            state.RawDirectDamage = SanitizeDouble(state.RawDirectDamage);
            state.TotalMissingDamage = SanitizeDouble(state.TotalMissingDamage);
            state.BuffDamageGainedFromOthers = SanitizeDouble(state.BuffDamageGainedFromOthers);
            state.BuffDamageGainedFromSelf = SanitizeDouble(state.BuffDamageGainedFromSelf);
            state.BuffDamageGivenToOthers = SanitizeDouble(state.BuffDamageGivenToOthers);
            state.nDPS = SanitizeDouble(state.nDPS);
            state.rDPS = SanitizeDouble(state.rDPS);
            state.aDPS = SanitizeDouble(state.aDPS);
            foreach (var perBuff in state.BuffDamageGivenByBuff.Values)
            {
                // Keys are copied first so the loop does not enumerate the dictionary it writes
                // into.
                foreach (var key in perBuff.Keys.ToList())
                    perBuff[key] = SanitizeDouble(perBuff[key]);
            }
            foreach (var perBuff in state.BuffDamageTakenByBuff.Values)
            {
                foreach (var key in perBuff.Keys.ToList())
                    perBuff[key] = SanitizeDouble(perBuff[key]);
            }
        }
    }

    // Accumulate one AbilityBreakdown into another's raw hit lists (Overall building path).
    private static void MergeDamageAbility(AbilityBreakdown dst, AbilityBreakdown src)
    {
        // PetName comes from the latest source, counts add, and the raw per-hit damage lists are
        // concatenated, so merging keeps every single hit.
        dst.PetName = src.PetName;
        dst.TotalUses += src.TotalUses;
        dst.NormalHits += src.NormalHits;
        dst.CriticalHits += src.CriticalHits;
        dst.DirectHits += src.DirectHits;
        dst.CritDirectHits += src.CritDirectHits;
        dst.NormalDamages.AddRange(src.NormalDamages);
        dst.CriticalDamages.AddRange(src.CriticalDamages);
        dst.DirectHitDamages.AddRange(src.DirectHitDamages);
        dst.CritDirectHitDamages.AddRange(src.CritDirectHitDamages);
    }

    // Create an "Overall" entry that merges the recent encounters in the same zone.
    private void CreateOverallEntry(string zoneName, int encounterCount)
    {
        // Remove any existing Overall entry for this zone
        if (_encounterHistory.Count > 0 && _encounterHistory[0].IsOverall && _encounterHistory[0].ZoneName == zoneName)
            _encounterHistory.RemoveAt(0);
        else if (_encounterHistory.Count > 1 && _encounterHistory[1].IsOverall && _encounterHistory[1].ZoneName == zoneName)
            _encounterHistory.RemoveAt(1);

        // Collect the encounters to merge
        var encountersToMerge = _encounterHistory
            .Where(e => !e.IsOverall && e.ZoneName == zoneName)
            .Take(encounterCount)
            .ToList();

        // An old Overall is looked for only at indexes 0 and 1, the two places this method inserts
        // it. The merge uses the encounterCount newest regular entries of the zone; fewer than two
        // means no Overall is built.
        if (encountersToMerge.Count < 2)
            return;

        // CreateOverall supplies the Overall entry that every merge below adds into; its StartTime
        // is the origin of the rebuilt time axis.
        var overallEntry = HistoricalEncounter.CreateOverall(zoneName, encounterCount);

        // Accumulate player stats across all merged encounters
        foreach (var entry in encountersToMerge)
        {
            var srcEncounter = entry.EncounterData;
            // Totals and durations are summed, so the Overall duration is fight time only, without
            // the gaps between pulls.
            overallEntry.EncounterData.TotalDamage += srcEncounter.TotalDamage;
            overallEntry.EncounterData.DurationSeconds += srcEncounter.DurationSeconds;

            foreach (var kvp in srcEncounter.Combatants)
            {
                // Combatants match by key across fights and their counters add up. Job is
                // overwritten by each merged fight in turn, item level only when the source has
                // one, and max hit and max heal keep the larger value with its ability name.
                var combatant = overallEntry.EncounterData.GetOrCreateCombatant(kvp.Key);
                combatant.Damage += kvp.Value.Damage;
                combatant.Healed += kvp.Value.Healed;
                combatant.OverHeal += kvp.Value.OverHeal;
                combatant.MergedDamage += kvp.Value.MergedDamage;
                combatant.MergedHealed += kvp.Value.MergedHealed;
                combatant.MergedOverHeal += kvp.Value.MergedOverHeal;
                combatant.Hits += kvp.Value.Hits;
                combatant.Heals += kvp.Value.Heals;
                combatant.Deaths += kvp.Value.Deaths;
                combatant.DamageTaken += kvp.Value.DamageTaken;
                combatant.DamageShield += kvp.Value.DamageShield;
                combatant.TotalRaidDamage += kvp.Value.TotalRaidDamage;
                combatant.TotalNeutralDamage += kvp.Value.TotalNeutralDamage;
                combatant.Job = kvp.Value.Job;
                if (kvp.Value.AverageItemLevel.HasValue)
                    combatant.AverageItemLevel = kvp.Value.AverageItemLevel;
                if (kvp.Value.MaxHit > combatant.MaxHit)
                {
                    combatant.MaxHit = kvp.Value.MaxHit;
                    combatant.MaxHitName = kvp.Value.MaxHitName;
                }
                if (kvp.Value.MaxHeal > combatant.MaxHeal)
                {
                    combatant.MaxHeal = kvp.Value.MaxHeal;
                    combatant.MaxHealName = kvp.Value.MaxHealName;
                }
            }

            // Utility counts
            foreach (var kvp in srcEncounter.UtilityCounts)
            {
                // Utility counters are created on first sight of a key and summed; abilities keep
                // the first-seen name and category and add up their uses.
                if (!overallEntry.EncounterData.UtilityCounts.TryGetValue(kvp.Key, out var utility))
                {
                    utility = new UtilityCounter();
                    overallEntry.EncounterData.UtilityCounts[kvp.Key] = utility;
                }
                utility.Interrupts += kvp.Value.Interrupts;
                utility.Dispels += kvp.Value.Dispels;
                utility.Raises += kvp.Value.Raises;
                foreach (var abilityKvp in kvp.Value.Abilities)
                {
                    if (!utility.Abilities.TryGetValue(abilityKvp.Key, out var ab))
                    {
                        ab = new UtilityAbilityCount { Name = abilityKvp.Value.Name, Category = abilityKvp.Value.Category };
                        utility.Abilities[abilityKvp.Key] = ab;
                    }
                    ab.Uses += abilityKvp.Value.Uses;
                }
            }

            // DoT/HoT estimation overflow - summed per key
            foreach (var kvp in srcEncounter.DotEstimationOverflow)
                overallEntry.EncounterData.DotEstimationOverflow[kvp.Key] = overallEntry.EncounterData.DotEstimationOverflow.GetValueOrDefault(kvp.Key) + kvp.Value;
            foreach (var kvp in srcEncounter.HotEstimationOverflow)
                overallEntry.EncounterData.HotEstimationOverflow[kvp.Key] = overallEntry.EncounterData.HotEstimationOverflow.GetValueOrDefault(kvp.Key) + kvp.Value;

            // Damage dealt breakdowns
            foreach (var kvp in srcEncounter.AbilityBreakdowns)
            {
                var combatantName = kvp.Key;
                var srcBreakdown = kvp.Value;
                // Each combatant gets its own destination breakdown on first sight.
                if (!overallEntry.EncounterData.AbilityBreakdowns.ContainsKey(combatantName))
                    overallEntry.EncounterData.AbilityBreakdowns[combatantName] = new CombatantAbilityBreakdown { CombatantName = combatantName };
                var dstBreakdown = overallEntry.EncounterData.AbilityBreakdowns[combatantName];

                foreach (var abilityKvp in srcBreakdown.Abilities)
                {
                    var abilityId = abilityKvp.Key;
                    var abilityBreakdown = abilityKvp.Value;
                    // Skip the synthetic "DoTs + Unknowns" row; it is rebuilt below
                    if (abilityId == "DOT" || abilityBreakdown.AbilityName == "DoTs + Unknowns")
                        continue;
                    // Source "DOT" rows are not merged; the final pass builds that row fresh from
                    // the combatant's Damage minus its named abilities.
                    MergeDamageAbility(dstBreakdown.GetOrCreateAbility(abilityId, abilityBreakdown.AbilityName), abilityBreakdown);
                }
            }

            // Healing breakdowns
            foreach (var kvp in srcEncounter.HealingBreakdowns)
            {
                var combatantName = kvp.Key;
                var srcBreakdown = kvp.Value;
                if (!overallEntry.EncounterData.HealingBreakdowns.ContainsKey(combatantName))
                    overallEntry.EncounterData.HealingBreakdowns[combatantName] = new CombatantHealingBreakdown { CombatantName = combatantName };
                var dstBreakdown = overallEntry.EncounterData.HealingBreakdowns[combatantName];

                foreach (var abilityKvp in srcBreakdown.Abilities)
                {
                    var abilityId = abilityKvp.Key;
                    var abilityBreakdown = abilityKvp.Value;
                    // Same rule for healing: source "HOT" rows are skipped and rebuilt at the end
                    // from the combatant's healing totals.
                    if (abilityId == "HOT" || abilityBreakdown.AbilityName == "HoTs + Unknowns")
                        continue;

                    var dstAbility = dstBreakdown.GetOrCreateAbility(abilityId, abilityBreakdown.AbilityName);
                    dstAbility.PetName = abilityBreakdown.PetName;
                    dstAbility.TotalUses += abilityBreakdown.TotalUses;
                    dstAbility.HealingAmounts.AddRange(abilityBreakdown.HealingAmounts);
                    dstAbility.TotalShield += abilityBreakdown.TotalShield;
                    dstAbility.TotalEffectiveShield += abilityBreakdown.TotalEffectiveShield;
                    dstAbility.TotalOverheal += abilityBreakdown.TotalOverheal;
                }
            }

            // Damage taken breakdowns
            foreach (var kvp in srcEncounter.DamageTakenBreakdowns)
            {
                var combatantName = kvp.Key;
                var srcBreakdown = kvp.Value;
                if (!overallEntry.EncounterData.DamageTakenBreakdowns.ContainsKey(combatantName))
                    overallEntry.EncounterData.DamageTakenBreakdowns[combatantName] = new CombatantAbilityBreakdown { CombatantName = combatantName };
                var dstBreakdown = overallEntry.EncounterData.DamageTakenBreakdowns[combatantName];

                foreach (var abilityKvp in srcBreakdown.Abilities)
                {
                    var abilityId = abilityKvp.Key;
                    var abilityBreakdown = abilityKvp.Value;
                    // Damage taken has no synthetic row, so every ability is merged as it is.
                    MergeDamageAbility(dstBreakdown.GetOrCreateAbility(abilityId, abilityBreakdown.AbilityName), abilityBreakdown);
                }
            }

            // Damage taken by attacker, per target
            foreach (var victimKvp in srcEncounter.DamageTakenByAttacker)
            {
                var victimName = victimKvp.Key;
                var srcAttackers = victimKvp.Value;

                // Nested by victim, then by attacker; both levels are created on demand before
                // abilities merge into them.
                if (!overallEntry.EncounterData.DamageTakenByAttacker.TryGetValue(victimName, out var dstAttackers))
                {
                    dstAttackers = new Dictionary<string, CombatantAbilityBreakdown>();
                    overallEntry.EncounterData.DamageTakenByAttacker[victimName] = dstAttackers;
                }

                foreach (var attackerKvp in srcAttackers)
                {
                    if (!dstAttackers.TryGetValue(attackerKvp.Key, out var dstAttacker))
                    {
                        dstAttacker = new CombatantAbilityBreakdown { CombatantName = attackerKvp.Key };
                        dstAttackers[attackerKvp.Key] = dstAttacker;
                    }

                    foreach (var abilityKvp in attackerKvp.Value.Abilities)
                    {
                        var abilityId = abilityKvp.Key;
                        var abilityBreakdown = abilityKvp.Value;
                        MergeDamageAbility(dstAttacker.GetOrCreateAbility(abilityId, abilityBreakdown.AbilityName), abilityBreakdown);
                    }
                }
            }

            // Per-target damage breakdowns
            foreach (var attackerKvp in srcEncounter.TargetDamageBreakdowns)
            {
                var attackerName = attackerKvp.Key;
                var srcTargets = attackerKvp.Value;

                if (!overallEntry.EncounterData.TargetDamageBreakdowns.TryGetValue(attackerName, out var dstTargets))
                {
                    dstTargets = new Dictionary<string, CombatantAbilityBreakdown>();
                    overallEntry.EncounterData.TargetDamageBreakdowns[attackerName] = dstTargets;
                }

                foreach (var targetKvp in srcTargets)
                {
                    if (!dstTargets.TryGetValue(targetKvp.Key, out var dstBreakdown))
                    {
                        // The destination breakdown is named after the attacker, and the target
                        // appears only as the dictionary key.
                        dstBreakdown = new CombatantAbilityBreakdown { CombatantName = attackerName };
                        dstTargets[targetKvp.Key] = dstBreakdown;
                    }

                    foreach (var abilityKvp in targetKvp.Value.Abilities)
                    {
                        var abilityBreakdown = abilityKvp.Value;
                        var dstAbility = dstBreakdown.GetOrCreateAbility(abilityKvp.Key, abilityBreakdown.AbilityName);
                        MergeDamageAbility(dstAbility, abilityBreakdown);
                    }
                }
            }

            // Per-target healing breakdowns
            foreach (var healerKvp in srcEncounter.TargetHealingBreakdowns)
            {
                var healerName = healerKvp.Key;
                var srcTargets = healerKvp.Value;

                if (!overallEntry.EncounterData.TargetHealingBreakdowns.TryGetValue(healerName, out var dstTargets))
                {
                    dstTargets = new Dictionary<string, CombatantHealingBreakdown>();
                    overallEntry.EncounterData.TargetHealingBreakdowns[healerName] = dstTargets;
                }

                foreach (var targetKvp in srcTargets)
                {
                    var targetKey = targetKvp.Key;
                    var targetBreakdown = targetKvp.Value;

                    if (!dstTargets.TryGetValue(targetKey, out var dstBreakdown))
                    {
                        // Named after the healer, and the target appears only as the dictionary
                        // key.
                        dstBreakdown = new CombatantHealingBreakdown { CombatantName = healerName };
                        dstTargets[targetKey] = dstBreakdown;
                    }

                    foreach (var abilityItem in targetBreakdown.Abilities)
                    {
                        var srcHeal = abilityItem.Value;
                        var dstHeal = dstBreakdown.GetOrCreateAbility(abilityItem.Key, srcHeal.AbilityName);
                        dstHeal.PetName = srcHeal.PetName;
                        dstHeal.TotalUses += srcHeal.TotalUses;
                        dstHeal.HealingAmounts.AddRange(srcHeal.HealingAmounts);
                        dstHeal.TotalShield += srcHeal.TotalShield;
                        dstHeal.TotalEffectiveShield += srcHeal.TotalEffectiveShield;
                        dstHeal.TotalOverheal += srcHeal.TotalOverheal;
                    }
                }
            }
        }

        // Rebuild the time-based data (status intervals, raises, deaths with recaps, per-second time series)
        // on one shared Overall time axis: each encounter is offset by the total duration of the ones before it,
        // and times are clamped to the encounter's own duration.
        var overallStart = overallEntry.EncounterData.StartTime;
        // Running sum of the durations already placed; each fight's events are shifted by it.
        // Example: fights of 120 s and then 90 s put an event 10 s into the second at 130 s on the
        // Overall axis.
        double cumulativeOffset = 0;
        // Oldest first here, while the totals loop above ran in list order, newest first.
        foreach (var srcEntry in encountersToMerge.OrderBy(e => e.EncounterData.StartTime))
        {
            var srcEncounter = srcEntry.EncounterData;
            var localStart = srcEncounter.StartTime;
            var localEnd = srcEncounter.EndTime ?? srcEncounter.LastUpdate;
            // Uses DurationSeconds when positive, otherwise the end (LastUpdate if EndTime is
            // missing) minus the start; a fight with no positive duration adds no events and no
            // offset.
            double localDuration = srcEncounter.DurationSeconds > 0
                ? srcEncounter.DurationSeconds
                : Math.Max(0, (localEnd - localStart).TotalSeconds);
            if (localDuration <= 0)
                continue;

            foreach (var interval in srcEncounter.StatusIntervals)
            {
                // Times are clamped into [0, duration]; an interval without RemovedAt runs to the
                // fight's end, and one that shrinks to zero length is dropped. Example: applied 3
                // s before the start and removed at 5 s becomes 0 to 5 s.
                var appliedRel = Math.Clamp((interval.AppliedAt - localStart).TotalSeconds, 0, localDuration);
                var removedRel = Math.Clamp(((interval.RemovedAt ?? localEnd) - localStart).TotalSeconds, 0, localDuration);
                if (removedRel <= appliedRel)
                    continue;

                overallEntry.EncounterData.StatusIntervals.Add(new StatusInterval
                {
                    StatusIdHex      = interval.StatusIdHex,
                    StatusName       = interval.StatusName,
                    SourceKey        = interval.SourceKey,
                    TargetId         = interval.TargetId,
                    TargetKey        = interval.TargetKey,
                    AppliedAt        = overallStart.AddSeconds(cumulativeOffset + appliedRel),
                    RemovedAt        = overallStart.AddSeconds(cumulativeOffset + removedRel),
                    Synthesized      = interval.Synthesized
                });
            }

            // Raise targets
            foreach (var utilityKvp in srcEncounter.UtilityCounts)
            {
                // Only utilities with raise targets are touched here, and a missing counter is
                // created empty because the counts were summed above.
                if (utilityKvp.Value.RaiseTargets.Count == 0)
                    continue;

                if (!overallEntry.EncounterData.UtilityCounts.TryGetValue(utilityKvp.Key, out var dstUtility))
                {
                    dstUtility = new UtilityCounter();
                    overallEntry.EncounterData.UtilityCounts[utilityKvp.Key] = dstUtility;
                }

                foreach (var raise in utilityKvp.Value.RaiseTargets)
                {
                    // The raise time is clamped into the fight and shifted like every other event.
                    var rel = Math.Clamp((raise.Time - localStart).TotalSeconds, 0, localDuration);
                    dstUtility.RaiseTargets.Add(new RaiseEvent
                    {
                        Time      = overallStart.AddSeconds(cumulativeOffset + rel),
                        TargetKey = raise.TargetKey
                    });
                }
            }

            foreach (var death in srcEncounter.Deaths)
            {
                // Deaths and their recap events are copied with new times, so the source fight's
                // records stay unchanged.
                var rel = Math.Clamp((death.Time - localStart).TotalSeconds, 0, localDuration);
                var newDeath = new DeathRecord
                {
                    TargetKey           = death.TargetKey,
                    Time                = overallStart.AddSeconds(cumulativeOffset + rel),
                    KillerName          = death.KillerName,
                    KillingAbilityName  = death.KillingAbilityName,
                    KillingAmount       = death.KillingAmount,
                    Events              = new List<DeathRecapEvent>()
                };
                foreach (var recapEvent in death.Events)
                {
                    // Recap events from before the fight start are clamped to the start of this
                    // fight's slot.
                    var recapRel = Math.Clamp((recapEvent.Time - localStart).TotalSeconds, 0, localDuration);
                    newDeath.Events.Add(new DeathRecapEvent
                    {
                        Time         = overallStart.AddSeconds(cumulativeOffset + recapRel),
                        Kind         = recapEvent.Kind,
                        SourceName   = recapEvent.SourceName,
                        AbilityName  = recapEvent.AbilityName,
                        Amount       = recapEvent.Amount,
                        IsCrit       = recapEvent.IsCrit,
                        HpBefore     = recapEvent.HpBefore,
                        MaxHp        = recapEvent.MaxHp
                    });
                }
                overallEntry.EncounterData.Deaths.Add(newDeath);
            }

            foreach (var series in srcEncounter.TimeSeries)
            {
                if (!overallEntry.EncounterData.TimeSeries.TryGetValue(series.Key, out var dstSeries))
                {
                    dstSeries = new CombatantTimeSeries();
                    overallEntry.EncounterData.TimeSeries[series.Key] = dstSeries;
                }

                // Buckets are one second each, so the offset cut to whole seconds is the first
                // slot. Example: offset 120.7 s puts source bucket 0 at slot 120; empty source
                // buckets are skipped but still hold their position.
                var baseIndex = (int)cumulativeOffset;
                for (var i = 0; i < series.Value.Buckets.Count; i++)
                {
                    var bucket = series.Value.Buckets[i];
                    if (bucket.Damage == 0 && bucket.Healing == 0 && bucket.Hits == 0)
                        continue;

                    var idx = baseIndex + i;
                    // Reaching slot 21600 ends only this series, while the other series and fights
                    // continue.
                    if (idx >= 6 * 3600)            // cap at 6 hours of one-second buckets
                        break;
                    while (dstSeries.Buckets.Count <= idx)
                        dstSeries.Buckets.Add(new TimeBucket());

                    var dstBucket = dstSeries.Buckets[idx];
                    dstBucket.Damage += bucket.Damage;
                    dstBucket.Healing += bucket.Healing;
                    dstBucket.Hits += bucket.Hits;
                    dstBucket.Crits += bucket.Crits;
                    dstBucket.DirectHits += bucket.DirectHits;
                }
            }

            // Only fights that reach this point move the axis forward, in line with the skip for
            // zero durations above.
            cumulativeOffset += localDuration;
        }

        // The end is the start plus the placed time; if no fight had a positive duration it falls
        // back to the summed DurationSeconds.
        overallEntry.EncounterData.EndTime = overallStart.AddSeconds(cumulativeOffset > 0 ? cumulativeOffset : overallEntry.EncounterData.DurationSeconds);
        // Total healing is the sum of the merged combatants' MergedHealed values.
        long totalHealing = 0;
        foreach (var combatant in overallEntry.EncounterData.Combatants.Values)
            totalHealing += combatant.MergedHealed;
        overallEntry.EncounterData.TotalHealing = totalHealing;
        // Whole seconds formatted as hh:mm:ss, e.g. 4510.6 s gives 01:15:10.
        overallEntry.EncounterData.Duration = TimeSpan.FromSeconds((long)overallEntry.EncounterData.DurationSeconds).ToString(@"hh\:mm\:ss");

        // Recompute summary rates and percentages from the merged totals, guarding against zero denominators.
        overallEntry.EncounterData.EncounterDps = SanitizeDouble(overallEntry.EncounterData.DurationSeconds > 0
            ? (double)overallEntry.EncounterData.TotalDamage / overallEntry.EncounterData.DurationSeconds
            : 0);
        overallEntry.EncounterData.EncounterHps = SanitizeDouble(overallEntry.EncounterData.DurationSeconds > 0
            ? (double)overallEntry.EncounterData.TotalHealing / overallEntry.EncounterData.DurationSeconds
            : 0);

        // Rates use merged amounts over the summed duration. Example: 30000 merged damage over 150
        // s is 200 EncDps, and against 120000 total damage it is 25 DamagePct.
        foreach (var combatant in overallEntry.EncounterData.Combatants.Values)
        {
            combatant.EncDps       = SanitizeDouble(overallEntry.EncounterData.DurationSeconds > 0 ? (double)combatant.MergedDamage   / overallEntry.EncounterData.DurationSeconds : 0);
            combatant.EncHps       = SanitizeDouble(overallEntry.EncounterData.DurationSeconds > 0 ? (double)combatant.MergedHealed   / overallEntry.EncounterData.DurationSeconds : 0);
            combatant.DamagePct    = SanitizeDouble(overallEntry.EncounterData.TotalDamage   > 0L   ? (double)combatant.MergedDamage   / overallEntry.EncounterData.TotalDamage * 100 : 0);
            combatant.HealedPct    = SanitizeDouble(overallEntry.EncounterData.TotalHealing  > 0L   ? (double)combatant.MergedHealed   / overallEntry.EncounterData.TotalHealing  * 100 : 0);
            combatant.MergedHealedPct  = combatant.HealedPct;
            combatant.MergedDamagePct  = combatant.DamagePct;
            // The denominator is raw Healed, e.g. 3000 overheal of 10000 healed gives 30.
            combatant.OverHealPct  = SanitizeDouble(combatant.Healed > 0 ? (double)combatant.OverHeal  / combatant.Healed  * 100 : 0);
            // rDPS and nDPS divide the summed raid and neutral damage by the same duration, and
            // aDPS simply copies nDPS.
            combatant.rDPS         = SanitizeDouble(overallEntry.EncounterData.DurationSeconds > 0 ? combatant.TotalRaidDamage    / overallEntry.EncounterData.DurationSeconds : 0);
            combatant.nDPS         = SanitizeDouble(overallEntry.EncounterData.DurationSeconds > 0 ? combatant.TotalNeutralDamage / overallEntry.EncounterData.DurationSeconds : 0);
            combatant.aDPS         = combatant.nDPS;
            combatant.MergedDps    = combatant.EncDps;
            combatant.MergedHps    = combatant.EncHps;
        }

        // Crit / direct hit rates: damage-weighted average of each merged encounter's rates.
        foreach (var kvp in overallEntry.EncounterData.Combatants)
        {
            var playerName = kvp.Key;
            var combatant  = kvp.Value;

            double weightedCritPct        = 0;
            double weightedDirectHitPct  = 0;
            double weightedCritDirectHitPct = 0;
            long   totalMergedDamage = 0;

            // Example: crit 20 with 1000 merged damage in one fight and 30 with 3000 in another
            // gives (20*1000 + 30*3000) / 4000 = 27.5.
            foreach (var entry in encountersToMerge)
            {
                if (!entry.EncounterData.Combatants.TryGetValue(playerName, out var srcCombatant))
                    continue;
                var srcMergedDamage = srcCombatant.MergedDamage;
                weightedCritPct           += srcCombatant.CritHitPct  * srcMergedDamage;
                weightedDirectHitPct     += srcCombatant.DirectHitPct * srcMergedDamage;
                weightedCritDirectHitPct += srcCombatant.CritDirectHitPct * srcMergedDamage;
                totalMergedDamage     += srcMergedDamage;
            }

            // A combatant with no merged damage in any fight keeps whatever rate values it already
            // had.
            if (totalMergedDamage > 0)
            {
                combatant.CritHitPct           = SanitizeDouble(weightedCritPct / totalMergedDamage);
                combatant.DirectHitPct     = SanitizeDouble(weightedDirectHitPct          / totalMergedDamage);
                combatant.CritDirectHitPct  = SanitizeDouble(weightedCritDirectHitPct  / totalMergedDamage);
            }
        }

        // Effective healing, and the synthetic "DoTs + Unknowns" / "HoTs + Unknowns" rows that hold whatever
        // part of the combatant totals the ability breakdowns don't account for.
        foreach (var kvp in overallEntry.EncounterData.Combatants)
        {
            var playerName = kvp.Key;
            var combatant  = kvp.Value;

            // Example: 10000 healed, 3000 overheal and 2000 shield give 5000 effective; the result
            // never goes below 0.
            combatant.EffHealed = Math.Max(0L, combatant.Healed - combatant.OverHeal - combatant.DamageShield);

            long damageBreakdownTotal = 0;
            long healingBreakdownTotal = 0;
            long healingOverhealTotal = 0;

            if (overallEntry.EncounterData.AbilityBreakdowns.TryGetValue(playerName, out var damageBreakdown))
            {
                foreach (var spellBreakdown in damageBreakdown.Abilities.Values)
                {
                    if (spellBreakdown.AbilityId == "DOT" || spellBreakdown.AbilityName == "DoTs + Unknowns")
                        continue;
                    damageBreakdownTotal += spellBreakdown.TotalDamage;
                }

                // Example: 100000 Damage with 92000 in named abilities leaves an 8000 DOT row,
                // stored as one normal hit and one use; zero or less removes the row.
                var syntheticDamage = combatant.Damage - damageBreakdownTotal;
                if (syntheticDamage > 0)
                {
                    var dotBreakdown = damageBreakdown.GetOrCreateAbility("DOT", "DoTs + Unknowns");
                    dotBreakdown.NormalHits       = 0;
                    dotBreakdown.CriticalHits    = 0;
                    dotBreakdown.DirectHits     = 0;
                    dotBreakdown.CritDirectHits   = 0;
                    dotBreakdown.NormalDamages.Clear();
                    dotBreakdown.CriticalDamages.Clear();
                    dotBreakdown.DirectHitDamages.Clear();
                    dotBreakdown.CritDirectHitDamages.Clear();
                    dotBreakdown.NormalDamages.Add(syntheticDamage);
                    dotBreakdown.NormalHits    = 1;
                    dotBreakdown.TotalUses     = 1;
                }
                else
                {
                    damageBreakdown.Abilities.Remove("DOT");
                }
            }

            if (overallEntry.EncounterData.HealingBreakdowns.TryGetValue(playerName, out var healingBreakdown))
            {
                foreach (var abilityBreakdown in healingBreakdown.Abilities.Values)
                {
                    if (abilityBreakdown.AbilityId == "HOT" || abilityBreakdown.AbilityName == "HoTs + Unknowns")
                        continue;
                    healingBreakdownTotal += abilityBreakdown.TotalEffectiveHealing;
                    healingOverhealTotal += abilityBreakdown.TotalOverheal;
                }

                // Example: EffHealed 50000 against 45000 in the breakdown and OverHeal 12000
                // against 10000 give 5000 + 2000, a 7000 HOT row with 2000 overheal.
                var syntheticEffective = combatant.EffHealed - healingBreakdownTotal;
                var syntheticOverheal = combatant.OverHeal - healingOverhealTotal;
                var syntheticHealing  = syntheticEffective + syntheticOverheal;

                if (syntheticHealing > 0)
                {
                    var hotBreakdown = healingBreakdown.GetOrCreateAbility("HOT", "HoTs + Unknowns");
                    hotBreakdown.TotalUses    = 0;
                    hotBreakdown.HealingAmounts.Clear();
                    hotBreakdown.TotalOverheal = 0;
                    hotBreakdown.HealingAmounts.Add(syntheticHealing);
                    hotBreakdown.TotalUses    = 1;
                    hotBreakdown.TotalOverheal = syntheticOverheal;
                }
                else
                {
                    // With no positive remainder, any HOT row is removed.
                    healingBreakdown.Abilities.Remove("HOT");
                }
            }
        }

        // Insert the Overall entry at the top if the newest entry belongs to this zone, otherwise below it.
        int insertIndex = 0;
        // The Overall goes above the newest entry when that entry is this zone's fight. After a
        // zone change, index 0 holds the other zone's new fight, so it goes just below it,
        // matching the two slots checked at the top of this method.
        if (_encounterHistory.Count > 0 && _encounterHistory[0].ZoneName == zoneName)
            insertIndex = 0;
        else
            insertIndex = 1;

        _encounterHistory.Insert(insertIndex, overallEntry);
    }
}
