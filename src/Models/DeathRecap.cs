using System;
using System.Collections.Generic;

namespace RentaRia.Models;

/// <summary>
/// Represents a death recap storing the events that preceded a fatal strike.
/// </summary>
public class DeathRecord
{
    /// <summary>
    /// Gets or sets the key identifying the dying entity.
    /// </summary>
    public string TargetKey { get; set; } = "";

    /// <summary>
    /// Gets or sets the precise timestamp recorded when the entity succumbed.
    /// </summary>
    public DateTime Time { get; set; }

    /// <summary>
    /// Gets or sets the name string identifier of the individual responsible for the killing blow.
    /// </summary>
    public string KillerName { get; set; } = "";

    /// <summary>
    /// Gets or sets the action string that delivered the fatal blow.
    /// </summary>
    public string KillingAbilityName { get; set; } = "";

    /// <summary>
    /// Gets or sets the amount of the lethal event.
    /// </summary>
    public long KillingAmount { get; set; }

    /// <summary>
    /// Gets or sets the list of events that preceded the death.
    /// </summary>
    public List<DeathRecapEvent> Events { get; set; } = new();
}

/// <summary>
/// Represents an individual chronological snapshot step within a death recap timeline.
/// </summary>
public class DeathRecapEvent
{
    /// <summary>
    /// Gets or sets the precise event execution timestamp.
    /// </summary>
    public DateTime Time { get; set; }

    /// <summary>
    /// Gets or sets the event kind tag (e.g., "damage", "healing", "shield").
    /// </summary>
    public string Kind { get; set; } = "";

    /// <summary>
    /// Gets or sets the source name identifier originating the event interaction.
    /// </summary>
    public string SourceName { get; set; } = "";

    /// <summary>
    /// Gets or sets the action identifier name string.
    /// </summary>
    public string AbilityName { get; set; } = "";

    /// <summary>
    /// Gets or sets the amount of the event.
    /// </summary>
    public long Amount { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the action execution registered as a critical hit effect.
    /// </summary>
    public bool IsCrit { get; set; }

    /// <summary>
    /// Gets or sets the HP before the action was applied.
    /// </summary>
    public long HpBefore { get; set; }

    /// <summary>
    /// Gets or sets the maximum HP of the target combatant.
    /// </summary>
    public long MaxHp { get; set; }
}
