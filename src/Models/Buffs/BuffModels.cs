namespace RentaRia.Models.Buffs
{
    /// <summary>Primary stat effect of a buff.</summary>
    public enum BuffPrimaryType { Damage, CritRate, DirectHitRate, Mixed, CritMultiplier, DhMultiplier }

    /// <summary>Determines how/where a buff is tracked: party-wide, debuff on target, partner-only, or self buff.</summary>
    public enum BuffScope { PartyBuff, TargetDebuff, PartnerBuff, SelfOnly }

    /// <summary>Ordered for "highest hit type" attribution (higher value wins per event).</summary>
    public enum HitType { Normal, Crit, DirectHit, CritDirectHit }
}
