using RentaRia.Models;
using RentaRia.Models.Buffs;
using System;
using System.Collections.Generic;

namespace RentaRia.Models.Combat;

public sealed class RecentAbilityCast
{
    public DateTime Time;
    public string AbilityId = "";
    public string AbilityName = "";
    public string SourceId = "";
    public string SourceName = "";
    public string TargetId = "";
    public string TargetName = "";
}

public sealed class ActiveStatus
{
    public string StatusId = "";
    public string StatusName = "";
    public string SourceId = "";
    public string SourceName = "";
    public string TargetId = "";
    public string TargetName = "";
    public string AbilityId = "";
    public string AbilityName = "";
    public DateTime AppliedAt;
    public DateTime? RemovedAt;
}

public sealed class BaseStats
{
    public double CritRate { get; set; } = 0.0;
    public double DhRate { get; set; } = 0.0;
    public double CritMultiplier { get; set; } = 1.5;
    public double DhMultiplier { get; set; } = 1.25;
}

public sealed class CritDhHitEvent
{
    public double Damage { get; set; }
    public bool IsCrit { get; set; }
    public bool IsDirectHit { get; set; }
    public List<AuraInstance> CritBuffs { get; set; } = new();
    public List<AuraInstance> DhBuffs { get; set; } = new();
    public Dictionary<string, double> LastAllocations { get; set; } = new();
}

public sealed class InternalCombatantState
{
    public double RawDirectDamage { get; set; }
    public double TotalMissingDamage { get; set; }
    public double BuffDamageGainedFromOthers { get; set; }
    public double BuffDamageGainedFromSelf { get; set; }
    public double BuffDamageGivenToOthers { get; set; }
    public Dictionary<string, Dictionary<string, double>> BuffDamageGivenByBuff { get; set; } = new();
    public Dictionary<string, Dictionary<string, double>> BuffDamageTakenByBuff { get; set; } = new();
    public double nDPS { get; set; }
    public double rDPS { get; set; }
    public double aDPS { get; set; }
    
    public BaseStats? BaseStatsSnapshot { get; set; }
    public List<CritDhHitEvent> StoredCritDhHits { get; set; } = new();
    public List<StoredDamageEvent> StoredDamageEvents { get; set; } = new();
    
    public int TotalHits { get; set; }
    public int TotalCrits { get; set; }
    public int TotalDirectHits { get; set; }
    public int TotalCritDirectHits { get; set; }
    public bool IsFrozen { get; set; } = false;
}

public sealed class StoredDamageEvent
{
    public DateTime Timestamp { get; set; }
    public long Damage { get; set; }
    public string AbilityId { get; set; } = "";
    public BuffSnapshot Snapshot { get; set; } = new();
    public HitType HitType { get; set; }
    public bool IsDoT { get; set; }
}

public sealed class ActorState
{
    public long CurrentHp;
    public long MaxHp;
    public DateTime LastUpdate;
}

public sealed class PetInfo
{
    public string OwnerId = "";
    public string PetName = "";
}

/// <summary>
/// Deferred pet action, buffered until its owner is known.
/// </summary>
public sealed class PendingPetAction
{
    public string PetName = "";
    public long Damage;
    public long Healing;
    public long Shield;
    public bool IsCrit;
    public bool IsDirectHit;
    public string OwnerKey = "";
    public DateTime Timestamp = DateTime.Now;
}
