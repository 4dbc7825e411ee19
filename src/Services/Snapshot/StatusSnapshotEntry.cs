namespace RentaRia.Services.Snapshot;

/// <summary>
/// One status seen on a battle character by the live status snapshot.
/// </summary>
/// <param name="StatusIdHex">Status id as 4-digit upper-case hex (e.g. "0F1F"), the form the 26/30 parser stores.</param>
/// <param name="Param">The status param (stacks for stacking buffs, 0 when it carries none).</param>
/// <param name="SourceKey">Combatant key of the applier ("YOU" for the local player); empty when the source is unknown.</param>
/// <param name="SourceIsPlayer">True when the applier is a player character.</param>
public sealed record StatusSnapshotEntry(string StatusIdHex, ushort Param, string SourceKey, bool SourceIsPlayer);
