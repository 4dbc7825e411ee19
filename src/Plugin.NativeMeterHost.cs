using System;
using System.Collections.Generic;
using System.Numerics;
using RentaRia.Meters;
using RentaRia.Windows.Native;

namespace RentaRia;

// ============================================================================
// NATIVE METER WINDOWS - lifecycle owner for the KamiToolKit-based native
// meter windows. The only place that constructs or tears down
// NativeMeterWindow instances. Every method runs on the frame thread
// (called from Plugin.DrawUI).
// ============================================================================
public sealed partial class Plugin
{
    private sealed class NativeMeterSlot
    {
        public required MeterTableKind Kind { get; init; }
        public required string AddonName { get; init; }
        public required string Title { get; init; }
        public NativeMeterWindow Window;
        public DateTime LastReopenAttempt = DateTime.MinValue;
    }

    public bool NativeAvailable { get; private set; }

    // one slot per table kind; all share the manage path (UpdateNativeMeterSlot)
    private readonly NativeMeterSlot _nativeDpsSlot = new()
    {
        Kind = MeterTableKind.Dps, AddonName = "RentaRiaDps", Title = "RentaRia",
    };
    private readonly NativeMeterSlot _nativeHpsSlot = new()
    {
        Kind = MeterTableKind.Hps, AddonName = "RentaRiaHps", Title = "RentaRia Healing",
    };
    private readonly NativeMeterSlot _nativeDtSlot = new()
    {
        Kind = MeterTableKind.DamageTaken, AddonName = "RentaRiaDtps", Title = "RentaRia Damage Taken",
    };

    private IEnumerable<NativeMeterSlot> NativeMeterSlots
    {
        get { yield return _nativeDpsSlot; yield return _nativeHpsSlot; yield return _nativeDtSlot; }
    }

    internal bool NativeMeterModeActive => NativeAvailable && Configuration.RenderMode == RenderMode.Native;

    internal void SetRenderMode(RenderMode mode)
    {
        if (mode == RenderMode.Native && !NativeAvailable)
        {
            Log.Info("[NATIVE] KamiToolKit is unavailable (initialization failed) - native render mode cannot be enabled.");
            return;
        }
        if (Configuration.RenderMode == mode) return;
        Configuration.RenderMode = mode;
        SaveConfiguration();
        Log.Info($"[NATIVE] Render mode set to {mode} - the native DPS window will be {(mode == RenderMode.Native ? "created" : "torn down")} on the next frame.");
    }

    /// <summary>
    /// Per-frame lifecycle management, called from DrawUI.
    /// </summary>
    /// <remarks>
    /// Each table kind owns an independent slot, so toggling one table never tears down the
    /// window of another. The DPS window lives while any table is visible; the HPS and DT
    /// windows live only while their table is shown and detached.
    /// </remarks>
    private void UpdateNativeMeterLifecycle()
    {
        var wantActive = NativeMeterModeActive && ClientState.IsLoggedIn;
        var anyTableVisible = Configuration.ShowDpsTable || Configuration.ShowHpsTable
                              || Configuration.ShowDamageTakenTable;

        UpdateNativeMeterSlot(_nativeDpsSlot, wantActive && anyTableVisible);
        UpdateNativeMeterSlot(_nativeHpsSlot, wantActive && Configuration.ShowHpsTable
                                              && Configuration.HpsDetached);
        UpdateNativeMeterSlot(_nativeDtSlot, wantActive && Configuration.ShowDamageTakenTable
                                             && Configuration.DamageTakenDetached);
    }

    private void UpdateNativeMeterSlot(NativeMeterSlot slot, bool want)
    {
        if (want && slot.Window == null)
        {
            // an addon with this name still exists - wait until it is gone
            if (!GameGui.GetAddonByName(slot.AddonName).IsNull)
                return;

            try
            {
                slot.Window = new NativeMeterWindow(this, MainWindow, Log, slot.Kind)
                {
                    InternalName = slot.AddonName,
                    Title = slot.Title,
                    Size = NativeMeterConfigSize(slot.Kind),
                    CreateWindowNode = () => new ChromelessWindowNode(),
                    RespectCloseAll = false,
                    EnableContextMenu = false,
                    OpenWindowSoundEffectId = 0,
                    RememberClosePosition = false,
                    // the plugin's own size setting is the source of truth, not the game's scaling
                    IgnoreGlobalScale = true,
                };
                slot.Window.Open();
                Log.Info($"[NATIVE] {slot.Kind} meter window created and opened");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[NATIVE] Failed to create the native {slot.Kind} window - falling back to ImGui render mode");
                try
                {
                    slot.Window?.Dispose();
                }
                catch (Exception cleanupEx)
                {
                    Log.Error(cleanupEx, "[NATIVE] Cleanup of the failed native window also failed");
                }
                slot.Window = null;
                Configuration.RenderMode = RenderMode.ImGui;
                SaveConfiguration();
            }
        }
        else if (!want && slot.Window != null)
        {
            DisposeNativeMeterSlot(slot, !NativeMeterModeActive ? "render mode switched to ImGui"
                : !ClientState.IsLoggedIn ? "logged out" : "table disabled or re-attached");
        }
        else if (want && slot.Window != null && !slot.Window.IsOpen)
        {
            // closed from outside - retry opening about once a second
            if ((DateTime.Now - slot.LastReopenAttempt).TotalSeconds >= 1)
            {
                slot.LastReopenAttempt = DateTime.Now;
                try { slot.Window.Open(); }
                catch (Exception ex)
                {
                    Log.Error(ex, $"[NATIVE] Re-open of the {slot.Kind} window after external close failed - falling back to ImGui render mode");
                    DisposeNativeMeterSlot(slot, "re-open failure");
                    Configuration.RenderMode = RenderMode.ImGui;
                    SaveConfiguration();
                }
            }
        }
    }

    private Vector2 NativeMeterConfigSize(MeterTableKind kind)
    {
        var raw = kind switch
        {
            MeterTableKind.Hps => new Vector2(Configuration.NativeHpsWidth, Configuration.NativeHpsHeight),
            MeterTableKind.DamageTaken => new Vector2(Configuration.NativeDtWidth, Configuration.NativeDtHeight),
            _ => new Vector2(Configuration.NativeMeterWidth, Configuration.NativeMeterHeight),
        };
        return new Vector2(Math.Clamp(raw.X, 150f, 4000f),
                           Math.Clamp(raw.Y, 150f, 4000f));
    }

    /// <summary>
    /// Dispose just one slot's window. Disposal is skipped while the framework is unloading,
    /// since KamiToolKit cleanup handles shutdown.
    /// </summary>
    private void DisposeNativeMeterSlot(NativeMeterSlot slot, string reason)
    {
        var window = slot.Window;
        slot.Window = null;
        if (window == null) return;

        if (Framework.IsFrameworkUnloading)
        {
            Log.Info("[NATIVE] Framework unloading - skipping native window disposal (KTK cleanup handles shutdown)");
            return;
        }

        try
        {
            window.Dispose();
            Log.Info($"[NATIVE] {slot.Kind} meter window disposed ({reason})");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[NATIVE] Native window disposal failed");
        }
    }

    private void DisposeAllNativeMeterWindows(string reason)
    {
        DisposeNativeMeterSlot(_nativeDtSlot, reason);
        DisposeNativeMeterSlot(_nativeHpsSlot, reason);
        DisposeNativeMeterSlot(_nativeDpsSlot, reason);
    }

    /// <summary>
    /// Called by NativeMeterWindow after repeated render failures - reverts to the ImGui
    /// renderer rather than leaving the user with a broken window.
    /// </summary>
    internal void RequestNativeFallback(string reason)
    {
        if (Configuration.RenderMode != RenderMode.Native) return;
        Log.Error($"[NATIVE] Repeated native renderer failures ({reason}) - auto-falling back to the ImGui renderer.");
        Configuration.RenderMode = RenderMode.ImGui;
        SaveConfiguration();
    }

    internal void SetNativeMeterPosition(Vector2 position)
        => _nativeDpsSlot.Window?.SetExternalPosition(position);

    /// <summary>
    /// Current rect of the native DPS meter window, if one exists.
    /// </summary>
    internal bool TryGetNativeMeterRect(out Vector2 position, out Vector2 size)
        => TryGetNativeMeterRect(MeterTableKind.Dps, out position, out size);

    internal bool TryGetNativeMeterRect(MeterTableKind kind, out Vector2 position, out Vector2 size)
    {
        var window = kind switch
        {
            MeterTableKind.Hps => _nativeHpsSlot.Window,
            MeterTableKind.DamageTaken => _nativeDtSlot.Window,
            _ => _nativeDpsSlot.Window,
        };
        if (window != null && window.TryGetRect(out position, out size))
            return true;
        position = default;
        size = default;
        return false;
    }

    /// <summary>
    /// True when the HPS or DT table has its own native window alive - either our slot's
    /// window or the game addon of that name. Always false for DPS.
    /// </summary>
    internal bool NativeAuxAddonPresent(MeterTableKind kind)
    {
        var slot = kind switch
        {
            MeterTableKind.Hps => _nativeHpsSlot,
            MeterTableKind.DamageTaken => _nativeDtSlot,
            _ => null, // DPS is never an aux window
        };
        if (slot == null) return false;
        return slot.Window != null || !GameGui.GetAddonByName(slot.AddonName).IsNull;
    }
}
