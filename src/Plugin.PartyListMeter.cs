using RentaRia.Meters;
using RentaRia.Services;

namespace RentaRia;

// ============================================================================
// PARTY-LIST METER - wiring for the PartyListMeterService. The service does
// the attach/render work; this part feeds it the current setting.
// ============================================================================
public sealed partial class Plugin
{
    private PartyListMeterService PartyListMeterService { get; init; }

    /// <summary>
    /// Feed the current party-list-meter setting to the attachment service.
    /// Called on startup and on login.
    /// </summary>
    internal void ApplyPartyListMeterConfig(string reason)
    {
        if (Configuration.PartyListMeterEnabled && !NativeAvailable)
        {
            // Do not hand the service an unavailable KamiToolKit. The flag stays saved
            // and takes effect once KamiToolKit initializes again.
            Log.Warning("[PLMETER] KamiToolKit is unavailable (initialization failed) - " +
                        "party-list meters cannot attach. The setting stays on; it will " +
                        "take effect once KamiToolKit initializes again.");
            return;
        }

        PartyListMeterService.ApplyConfiguration(reason);
    }
}
