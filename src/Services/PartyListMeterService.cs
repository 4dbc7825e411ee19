/*
 * Feeds the party-list attachment with per-member meter text and colour, plus a version number
 * that tells it when the content may have changed. The constructor subscribes to encounter
 * updates. While the meter is enabled, each update bumps a data counter, and the ContentVersion
 * getter turns that counter, elapsed time and a snapshot of display settings into a new version.
 * ApplyConfiguration switches the attachment's meter on or off from the config. Dispose
 * unsubscribes and disables the meter, after which ApplyConfiguration does nothing.
 */
using System;
using System.Numerics;
using System.Threading;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using RentaRia.Windows;
using RentaRia.Windows.Native;

namespace RentaRia.Services;

internal sealed class PartyListMeterService : IPartyListContentSource, IDisposable
{
    /// <summary>
    /// In milliseconds, compared against Environment.TickCount64; a read at least this long after
    /// the last bump yields a new version even with no new data.
    /// </summary>
    private const long RefreshIntervalMs = 500L;

    private readonly Configuration config;
    private readonly CombatDataService combatDataService;
    private readonly MainWindow mainWindow;

    private PartyListAttachment Attachment
    {
        get;
    }

    /// <summary>
    /// Written from OnEncounterUpdate with Interlocked and read with Volatile.Read; the other
    /// counters and stamps are only touched inside the ContentVersion getter.
    /// </summary>
    private int _dataVersion;
    private int _seenDataVersion;
    private int _contentVersion;
    private long _lastRefreshTicks;
    /// <summary>
    /// Compared with ValueTuple equality, so a change in any one display setting counts as a
    /// change.
    /// </summary>
    private (string, int, int, bool, string, bool, Vector4, int) _lastConfigStamp;
    private bool _disposed;

    public PartyListMeterService( Configuration config, PartyListAttachment attachment, CombatDataService combatDataService, MainWindow mainWindow, IPluginLog log )
    {
        this.config = config;
        Attachment = attachment;
        this.combatDataService = combatDataService;
        this.mainWindow = mainWindow;
        this.combatDataService.OnEncounterUpdate += OnEncounterUpdate;
    }

    public void ApplyConfiguration( string reason )
    {
        if ( _disposed )
            return;

        if ( config.PartyListMeterEnabled )
        {
            // Passes this service as the content source the attachment will query.
            Attachment.EnableMeter( this, reason );
            return;
        }

        Attachment.DisableMeter( reason );
    }

    public void Dispose()
    {
        if ( _disposed )
            return;

        // Set before unsubscribing, so a second Dispose returns at once and later
        // ApplyConfiguration calls cannot re-enable the meter.
        _disposed = true;
        combatDataService.OnEncounterUpdate -= OnEncounterUpdate;
        Attachment.DisableMeter( "service dispose" );
    }

    private void OnEncounterUpdate( Encounter encounter )
    {
        // Updates while disabled are not counted, though the timer still advances the version when
        // it is read.
        if ( !config.PartyListMeterEnabled )
            return;

        Interlocked.Increment( ref _dataVersion );
    }

    public int ContentVersion
    {
        get
        {
            int dataVersion = Volatile.Read( ref _dataVersion );
            long now = Environment.TickCount64;
            (string, int, int, bool, string, bool, Vector4, int) configStamp = ( config.DpsSortColumn ?? "",
                                                                                 config.DpsDecimalPlaces,
                                                                                 config.DamageDecimalPlaces,
                                                                                 config.AutoUnitConversion,
                                                                                 config.PartyListMeterTemplate ?? "",
                                                                                 config.PartyListMeterColorByJob,
                                                                                 config.PartyListMeterFixedColor,
                                                                                 config.PartyListMeterFontSize );
            // Example: with the same data and settings, a read 200 ms after the last bump returns
            // the same version, and a read at 600 ms returns one higher.
            if ( dataVersion != _seenDataVersion ||
                 now - _lastRefreshTicks >= RefreshIntervalMs ||
                 !configStamp.Equals( _lastConfigStamp ) )
            {
                _seenDataVersion = dataVersion;
                _lastRefreshTicks = now;
                _lastConfigStamp = configStamp;
                // Reading this property changes state, so each read can affect what the next read
                // returns.
                _contentVersion++;
            }

            return _contentVersion;
        }
    }

    public bool LabelsVisible
    {
        get => !config.PartyListMeterOnlyInCombat || combatDataService.IsInCombat;
    }

    public bool DebugLogging
    {
        get => config.DebugMode;
    }

    public float OffsetX
    {
        get => config.PartyListMeterTextOffsetX;
    }

    public float OffsetY
    {
        get => config.PartyListMeterTextOffsetY;
    }

    public int FontSize
    {
        get => config.PartyListMeterFontSize;
    }

    public bool TryGetContent( uint entityId, string memberName, out string text, out Vector4 color )
    {
        color = default;
        if ( !mainWindow.TryResolvePartyListContent( memberName, config.PartyListMeterTemplate, out text, out Vector4 jobColor ) )
            return false;

        // Only job colours pass through EnsureReadable; the fixed colour is used as configured.
        color = config.PartyListMeterColorByJob ? EnsureReadable( jobColor ) : config.PartyListMeterFixedColor;
        // A zero or negative alpha is forced to fully opaque so the text cannot be invisible.
        if ( color.W <= 0f )
            color.W = 1f;

        return true;
    }

    private static Vector4 EnsureReadable( Vector4 color )
    {
        // Rec. 709 luminance weights; colours at or above 0.45 are returned as they are.
        float luminance = 0.2126f * color.X + 0.7152f * color.Y + 0.0722f * color.Z;
        if ( luminance >= 0.45f )
            return color;

        // Blends toward white just enough to lift the luminance to 0.45. For example, pure blue
        // (0,0,1) has L≈0.0722 and blend≈0.407, giving about (0.407,0.407,1). The denominator
        // stays above 0.55 here, and alpha is kept.
        float blend = ( 0.45f - luminance ) / ( 1f - luminance );
        return new Vector4( color.X + ( 1f - color.X ) * blend,
                            color.Y + ( 1f - color.Y ) * blend,
                            color.Z + ( 1f - color.Z ) * blend,
                            color.W );
    }
}
