using System;
using System.Diagnostics.CodeAnalysis;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game.UI;

namespace RentaRia.Services.Memory;

/// <summary>
/// Reads the local player's level and raw CRIT, DH and DET from the game's player state about
/// once a second and turns them into the rates the character window shows.
/// </summary>
public sealed class LocalStatsProvider : IDisposable
{
    // BaseParam rows of the substats in PlayerState.Attributes.
    private const int DirectHitAttribute = 22;
    private const int CriticalHitAttribute = 27;
    private const int DeterminationAttribute = 44;

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);

    private readonly IFramework _framework;
    private readonly Configuration _config;
    private readonly IPluginLog _log;
    private volatile LocalStats? _stats;
    private volatile string _diagnostic = "no player state read yet";
    private DateTime _lastRead = DateTime.MinValue;

    public LocalStatsProvider(IFramework framework, Configuration config, IPluginLog log)
    {
        _framework = framework;
        _config = config;
        _log = log;
        _framework.Update += OnFrameworkUpdate;
    }

    /// <summary>Why there is no snapshot, or where the current one came from.</summary>
    public string GetDiagnostic() => _diagnostic;

    public bool TryGetLocalStats([MaybeNullWhen(false)] out LocalStats stats)
    {
        stats = _stats;
        return stats != null;
    }

    /// <summary>
    /// The game's level-based substat formulas. False when the level has no known
    /// substat/divisor pair.
    /// </summary>
    internal static bool TryComputeRates(int level, int crit, int dh,
        out double critRate, out double dhRate, out double critMultiplier)
    {
        critRate = dhRate = critMultiplier = 0;
        int sub, div;
        switch (level)
        {
            case 100: sub = 420; div = 2780; break;
            case 90: sub = 400; div = 1900; break;
            default: return false;
        }

        critRate = Math.Floor(200.0 * (crit - sub) / div + 50) / 1000.0;
        critMultiplier = 1 + Math.Floor(200.0 * (crit - sub) / div + 400) / 1000.0;
        dhRate = Math.Floor(550.0 * (dh - sub) / div) / 1000.0;
        return true;
    }

    private unsafe void OnFrameworkUpdate(IFramework framework)
    {
        var now = DateTime.Now;
        if (now - _lastRead < RefreshInterval)
            return;
        _lastRead = now;

        var playerState = PlayerState.Instance();
        if (playerState == null || !playerState->IsLoaded)
        {
            _stats = null;
            _diagnostic = "not logged in (player state not loaded)";
            return;
        }

        int level = playerState->CurrentLevel;
        var crit = playerState->Attributes[CriticalHitAttribute];
        var dh = playerState->Attributes[DirectHitAttribute];
        var det = playerState->Attributes[DeterminationAttribute];
        if (!TryComputeRates(level, crit, dh, out var critRate, out var dhRate, out var critMultiplier))
        {
            _stats = null;
            _diagnostic = $"no substat formula for level {level} (known: 90, 100)";
            return;
        }

        if (_config.DebugMode && _stats == null)
            _log.Info($"[LocalStats] Reading player state: level {level}, CRIT {crit}, DH {dh}, DET {det}");

        _stats = new LocalStats
        {
            CapturedAt = now,
            Level = level,
            RawCrit = crit,
            RawDh = dh,
            RawDet = det,
            CritRate = critRate,
            DhRate = dhRate,
            CritMultiplier = critMultiplier
        };
        _diagnostic = "player state read once a second";
    }

    public void Dispose()
    {
        _framework.Update -= OnFrameworkUpdate;
    }
}
