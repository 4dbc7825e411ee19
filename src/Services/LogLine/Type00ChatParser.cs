using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RentaRia.Models.Combat;
using RentaRia.Services.LogParsing;

namespace RentaRia.Services.LogLine;

public class Type00ChatParser
{
    private readonly Configuration _config;
    private readonly Dalamud.Plugin.Services.IPluginLog _log;
    private readonly LogParsingContext _context;

    // Reference to parser state
    private string? _lastCasterName;
    private string? _lastAbilityName;
    private string? _lastPetOwnerId;
    private Dictionary<string, PetInfo>? _petOwnership;
    private Dictionary<string, List<PendingPetAction>>? _pendingPetActions;

    public Type00ChatParser(
        Configuration config,
        Dalamud.Plugin.Services.IPluginLog log,
        LogParsingContext context)
    {
        _config = config;
        _log = log;
        _context = context;
    }

    public void SetPetTrackingReferences(
        Dictionary<string, PetInfo> petOwnership,
        Dictionary<string, List<PendingPetAction>> pendingPetActions)
    {
        _petOwnership = petOwnership;
        _pendingPetActions = pendingPetActions;
    }

    public void Parse(string[] parts, string fullLogLine)
    {
        try
        {
            if (parts.Length < 5 || parts[0] != "00")
                return;

            var message = parts[4];

            // YOU CAST/USED: Track for breakdown
            if (message.StartsWith("You cast "))
            {
                var abilityName = message.Substring("You cast ".Length).TrimEnd('.');

                // SKIP: Buff abilities - casting them on other targets shouldn't count as heals on our deployments
                if (BuffAbilities.Contains(abilityName))
                {
                    if (_config.DebugMode)
                    {
                        _log.Info($"[Breakdown] Skipping buff ability: {abilityName}");
                    }
                    return;
                }

                _lastCasterName = "YOU";
                _lastAbilityName = abilityName;
                _lastPetOwnerId = null;
                if (_config.DebugMode)
                {
                    _log.Info($"[Breakdown] YOU cast {_lastAbilityName}");
                }
            }
            else if (message.StartsWith("You use "))
            {
                var abilityName = message.Substring("You use ".Length).TrimEnd('.');

                // SKIP: Buff abilities - casting them on other targets shouldn't count as heals on our deployments
                if (BuffAbilities.Contains(abilityName))
                {
                    if (_config.DebugMode)
                    {
                        _log.Info($"[Breakdown] Skipping buff ability: {abilityName}");
                    }
                    return;
                }

                _lastCasterName = "YOU";
                _lastAbilityName = abilityName;
                _lastPetOwnerId = null;
                if (_config.DebugMode)
                {
                    _log.Info($"[Breakdown] YOU used {_lastAbilityName}");
                }
            }
            // Track combatant casts/uses
            else if (message.Contains(" casts "))
            {
                var castIndex = message.IndexOf(" casts ");
                if (castIndex > 0)
                {
                    var casterName = message.Substring(0, castIndex).Trim();
                    var abilityName = message.Substring(castIndex + " casts ".Length).TrimEnd('.');
                    ProcessCasterAbility(casterName, abilityName, "cast");
                }
            }
            else if (message.Contains(" uses "))
            {
                var usesIndex = message.IndexOf(" uses ");
                if (usesIndex > 0)
                {
                    var casterName = message.Substring(0, usesIndex).Trim();
                    var abilityName = message.Substring(usesIndex + " uses ".Length).TrimEnd('.');
                    ProcessCasterAbility(casterName, abilityName, "used");
                }
            }
            // TAKES DAMAGE: Track damage from abilities with crit/DH
            else if (message.Contains(" takes ") && message.Contains(" damage."))
            {
                ProcessDamageMessage(message);
            }
            // HIT: Track auto-attacks with crit/DH
            else if ((message.Contains("You hit ") || message.Contains(" hits ")) &&
                     message.Contains(" for ") && message.Contains(" damage."))
            {
                ProcessAutoAttackMessage(message);
            }
            // HEALING: Track healing received from abilities - detects combatant's heal on us OR our heal on ourselves
            else if ((message.Contains(" recover") && message.Contains(" HP")))
            {
                ProcessHealingMessage(parts, message);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"Error parsing chat log line: {fullLogLine}");
        }
    }

    private void ProcessCasterAbility(string casterName, string abilityName, string actionType)
    {
        // Check if this is actually a pet (must be in known pet ownership list)
        if (_petOwnership == null)
        {
            _lastCasterName = _context.NamingHelper.GetCombatantKey(casterName);
            _lastAbilityName = abilityName;
            _lastPetOwnerId = null;
            return;
        }

        // Check if this caster matches any known pet name
        var matchingPet = _petOwnership.Values.FirstOrDefault(p =>
            p.PetName.Equals(casterName, StringComparison.OrdinalIgnoreCase));

        if (matchingPet != null)
        {
            // Get owner name for logging
            var ownerName = _context.PetHelper.GetActorNameById(matchingPet.OwnerId);

            // Check if pet has own combatant entry (e.g., chocobo)
            bool petHasOwnCombatant = _context.CurrentEncounter.Combatants.ContainsKey(matchingPet.PetName) ||
                                      _context.CurrentEncounter.Combatants.ContainsKey($"{matchingPet.PetName} (YOU)");
            if (!petHasOwnCombatant && ownerName != null)
            {
                petHasOwnCombatant = _context.CurrentEncounter.Combatants.ContainsKey($"{matchingPet.PetName} ({ownerName})");
            }

            if (petHasOwnCombatant)
            {
                // Pet has its own combatant entry (chocobo, etc.) - treat as normal combatant
                _lastCasterName = _context.NamingHelper.GetCombatantKey(casterName);
                _lastAbilityName = abilityName;
                _lastPetOwnerId = null;
                if (_config.DebugMode)
                {
                    _log.Info($"[KEYS] Pet '{casterName}' has own combatant entry (chocobo) - treating as normal combatant");
                }
            }
            else
            {
                // Check if owner has a breakdown
                var ownerKey = ownerName != null
                    ? _context.NamingHelper.GetCombatantKey(ownerName)
                    : null;

                if (ownerKey != null && _context.CurrentEncounter.AbilityBreakdowns.ContainsKey(ownerKey))
                {
                    // Owner breakdown exists - attribute ability to owner
                    _lastCasterName = ownerKey;
                    _lastAbilityName = matchingPet.PetName; // Override to just pet name (no prefix)
                    _lastPetOwnerId = null; // No buffering, immediate attribution
                    if (_config.DebugMode)
                    {
                        _log.Info($"[KEYS] Combat pet '{casterName}' (owner: {ownerKey}) {actionType} {abilityName} - attributing as '{matchingPet.PetName}' to owner");
                    }
                }
                else
                {
                    // Owner breakdown missing - store owner ID for buffering
                    _lastPetOwnerId = matchingPet.OwnerId;
                    _lastCasterName = null;
                    _lastAbilityName = matchingPet.PetName; // Use plain pet name
                    if (_config.DebugMode)
                    {
                        _log.Info($"[KEYS] Combat pet '{casterName}' (owner: {ownerKey}, ID: {matchingPet.OwnerId}) {actionType} {abilityName} - owner breakdown MISSING, will buffer. Current breakdown keys: [{string.Join(", ", _context.CurrentEncounter.AbilityBreakdowns.Keys)}]");
                    }
                }
            }
        }
        else
        {
            // Not a pet, normal combatant cast/use
            _lastCasterName = _context.NamingHelper.GetCombatantKey(casterName);
            _lastAbilityName = abilityName;
            _lastPetOwnerId = null;
            if (_config.DebugMode)
            {
                _log.Info($"[Breakdown] {_lastCasterName} {actionType} {_lastAbilityName}");
            }
        }
    }

    private void ProcessHealingMessage(string[] parts, string message)
    {
        try
        {
            // Get timestamp from log line for matching against recent casts
            var messageTime = DateTime.Now;
            if (DateTime.TryParse(parts[1], out var parsedTime))
            {
                messageTime = parsedTime;
            }

            string? targetName = null;
            string? sourceName = null;
            string? abilityId = null;
            string? abilityName = null;
            long healedAmount = 0;

            // Pattern 1: Player healing themselves - "You recover X HP."
            if (message.Contains("You recover ") && message.Contains(" HP."))
            {
                var success = ParsePlayerHeal(message, messageTime, out sourceName, out abilityName, out abilityId, out healedAmount);
                if (!success) return;
                targetName = _context.NamingHelper.CachedPlayerName;
            }
            // Pattern 3: Kardia - "Kardia restores X HP." - skipped
            else if (message.Contains("Kardia restores ") && message.Contains(" HP."))
            {
                return;
            }
            // Pattern 2: Other player healing - "PLAYER_NAME recovers Critical!X HP."
            else if (message.Contains(" recovers ") && message.Contains(" HP"))
            {
                var success = ParseOtherPlayerHeal(message, messageTime, out targetName, out sourceName, out abilityName, out abilityId, out healedAmount);
                if (!success) return;
            }

            if (string.IsNullOrEmpty(targetName) || string.IsNullOrEmpty(sourceName) || healedAmount <= 0)
            {
                if (_config.DebugMode && healedAmount > 0)
                {
                    _log.Info($"[HEAL-SKIP] Could not attribute heal: target={targetName}, source={sourceName}, amount={healedAmount}");
                }
                return;
            }

            if (_config.DebugMode)
            {
                _log.Info($"[HEAL-FOUND] {sourceName}'s {abilityName} ({abilityId}) → {healedAmount} HP on {targetName}");
            }
        }
        catch
        {
            // Silently ignore healing parse errors
        }
    }

    private bool ParsePlayerHeal(string message, DateTime messageTime, out string? sourceName, out string? abilityName, out string? abilityId, out long healedAmount)
    {
        sourceName = null;
        abilityName = null;
        abilityId = null;
        healedAmount = 0;

        var healMatch = Regex.Match(message, @"recover (\d+) HP");
        if (!healMatch.Success) return false;

        healedAmount = long.Parse(healMatch.Groups[1].Value);

        // The player who's healing is the target (YOU)
        var targetName = _context.NamingHelper.CachedPlayerName;

        // Find the source whose cast-on-target action is closest in time AND is on US
        foreach (var kvp in _context.RecentCastsBySourceId)
        {
            var recentCast = kvp.Value
                .Where(c =>
                {
                    // STRICT CHECK: Only match casts that were targeting us (the player reading this log line)
                    if (targetName == null) return false;

                    // Get the full combatant key to account for duplicate names
                    var castTargetKey = _context.NamingHelper.GetCombatantKey(c.TargetName);
                    var playerKey = _context.NamingHelper.GetCombatantKey(targetName);

                    // Match by full key (includes worldName) or by base name for simple names
                    if (castTargetKey == playerKey) return true;

                    // For names without world suffix, also check if target name is a prefix match
                    // This handles cases where worldName wasn't available when cast was recorded
                    if (targetName.StartsWith(c.TargetName, StringComparison.OrdinalIgnoreCase) &&
                        targetName.Length > c.TargetName.Length) return true;

                    return false;
                })
                .Where(c => (messageTime - c.Time).TotalSeconds < 2.0)
                .OrderByDescending(c => c.Time) // Most recent first
                .FirstOrDefault();

            if (recentCast != null)
            {
                sourceName = recentCast.SourceName;
                abilityId = recentCast.AbilityId;
                abilityName = recentCast.AbilityName;
                return true;
            }
        }

        return false;
    }

    private bool ParseOtherPlayerHeal(string message, DateTime messageTime, out string? targetName, out string? sourceName, out string? abilityName, out string? abilityId, out long healedAmount)
    {
        targetName = null;
        sourceName = null;
        abilityName = null;
        abilityId = null;
        healedAmount = 0;

        // DEBUG: Show raw message to understand format
        if (_config.DebugMode)
        {
            _log.Info($"[HEAL-DEBUG] Raw message: '{message}'");
        }

        // Extract target name: everything before " recovers "
        var recoverIdx = message.IndexOf(" recovers ");
        if (recoverIdx == -1)
        {
            if (_config.DebugMode)
                _log.Info($"[HEAL-DEBUG] Could not find ' recovers ' in message");
            return false;
        }

        targetName = message.Substring(0, recoverIdx);

        // Remove leading private use character (game UI icon) if present
        targetName = Regex.Replace(targetName, @"^\s*\uE06F\s*", "");
        targetName = targetName.Trim();

        // Remove any remaining "Critical!" prefix that might not have the special character
        if (targetName.StartsWith("Critical!"))
        {
            targetName = targetName.Substring("Critical!".Length).Trim();
        }

        // Extract healed amount: between " recovers " and " HP"
        var hpIdx = message.IndexOf(" HP", recoverIdx);
        if (hpIdx == -1)
        {
            if (_config.DebugMode)
                _log.Info($"[HEAL-DEBUG] Could not find ' HP' in message");
            return false;
        }

        var amountStr = message.Substring(recoverIdx + " recovers ".Length, hpIdx - (recoverIdx + " recovers ".Length)).Trim();
        if (!long.TryParse(amountStr, out healedAmount))
        {
            if (_config.DebugMode)
                _log.Info($"[HEAL-DEBUG] Could not parse heal amount: '{amountStr}'");
            return false;
        }

        if (_config.DebugMode)
        {
            _log.Info($"[HEAL-DEBUG] Parsed successfully! Name='{targetName}', Amount={healedAmount}");
        }

        // Find most recent ability cast TARGETED AT THIS PLAYER
        foreach (var kvp in _context.RecentCastsBySourceId)
        {
            // STRICT MATCH: Only match if the cast target name matches this player's name
            // This prevents attributing heals to completely different players
            var localTargetName = targetName; // Capture for lambda
            var recentCast = kvp.Value
                .Where(c =>
                {
                    // Get the full combatant key to account for duplicate names
                    var castTargetKey = _context.NamingHelper.GetCombatantKey(c.TargetName);
                    var healTargetKey = _context.NamingHelper.GetCombatantKey(localTargetName);

                    // Match by full key (includes worldName) or by base name for simple names
                    if (castTargetKey == healTargetKey) return true;

                    // For names without world suffix, also check if target name is a prefix match
                    // This handles cases where worldName wasn't available when cast was recorded
                    if (localTargetName.StartsWith(c.TargetName, StringComparison.OrdinalIgnoreCase) &&
                        localTargetName.Length > c.TargetName.Length) return true;

                    return false;
                })
                .Where(c => (messageTime - c.Time).TotalSeconds < 2.0)
                .OrderByDescending(c => c.Time) // Get most recent cast TARGETED AT THIS PLAYER
                .FirstOrDefault();

            if (recentCast != null)
            {
                sourceName = recentCast.SourceName;
                abilityId = recentCast.AbilityId;
                abilityName = recentCast.AbilityName;
                if (_config.DebugMode)
                {
                    _log.Info($"[HEAL-MATCH] Matched heal target '{targetName}' to recent cast: {recentCast.SourceName} cast {recentCast.AbilityName} on {recentCast.TargetName}");
                }
                return true;
            }
        }

        // No matching recent cast found
        if (_config.DebugMode)
        {
            _log.Info($"[HEAL-NOMATCH] Could not match heal target '{targetName}' to any recent cast");
        }
        return false;
    }

    private void ProcessDamageMessage(string message)
    {
        // Skip if no recent ability cast (don't bucket into Auto-Attack)
        if (string.IsNullOrEmpty(_lastAbilityName)) return;

        // Skip if there's neither a recent caster nor a buffered pet owner
        if (string.IsNullOrEmpty(_lastCasterName) && string.IsNullOrEmpty(_lastPetOwnerId)) return;

        // Format: "X takes Damage damage from Y."
        // Extract damage FIRST (note: damage comes BEFORE crit text in this message type)
        var damageMatch = Regex.Match(message, @"takes (\d+)(?:\([+\-]\d+%\))? damage");
        if (!damageMatch.Success) return;

        long damage = long.Parse(damageMatch.Groups[1].Value);

        // Detect crit/DH from the message text
        bool isCrit = message.Contains("Critical!") || message.Contains("Critical direct hit!");
        bool isDirectHit = message.Contains("Direct hit!") || message.Contains("Critical direct hit!");

        // If pet has no breakdown yet but we have an owner ID, buffer it
        if (string.IsNullOrEmpty(_lastCasterName) && !string.IsNullOrEmpty(_lastPetOwnerId) && _pendingPetActions != null)
        {
            if (!_pendingPetActions.ContainsKey(_lastPetOwnerId))
                _pendingPetActions[_lastPetOwnerId] = new List<PendingPetAction>();

            _pendingPetActions[_lastPetOwnerId].Add(new PendingPetAction
            {
                PetName = _lastAbilityName,
                OwnerKey = "", // Will be filled in when owner breakdown is created
                Damage = damage,
                IsCrit = isCrit,
                IsDirectHit = isDirectHit,
                Timestamp = DateTime.Now
            });

            if (_config.DebugMode)
            {
                _log.Info($"[KEYS] BUFFERED pet damage: Pet '{_lastAbilityName}' dealt {damage} damage (Crit: {isCrit}, DH: {isDirectHit}) - waiting for owner ID {_lastPetOwnerId}. Pending count: {_pendingPetActions[_lastPetOwnerId].Count}");
            }
        }
    }

    private void ProcessAutoAttackMessage(string message)
    {
        // Format: "You hit TargetName for X damage." - You performed the damage
        // Format: "AttackerName hits TargetName for X damage." - Someone else performed the damage
        // Extract damage
        var damageMatch = Regex.Match(message, @"for (\d+) damage");
        if (!damageMatch.Success) return;

        long damage = long.Parse(damageMatch.Groups[1].Value);

        // Detect crit/DH from the message text
        bool isCrit = message.Contains("Critical!") || message.Contains("Critical direct hit!");
        bool isDirectHit = message.Contains("Direct hit!") || message.Contains("Critical direct hit!");

        string? attackerName;

        // Check if this is YOUR attack or someone else's
        if (message.Contains("You hit "))
        {
            // YOUR auto-attack - correct format with full verb
            attackerName = "YOU";
        }
        else if (message.Contains(" hits "))
        {
            // Someone else hit their target - extract attacker name
            // Format: "AttackerName hits TargetName for X damage."
            var hitIndex = message.IndexOf(" hits ");
            if (hitIndex <= 0) return;

            var textBeforeHit = message.Substring(0, hitIndex);

            // Handle the case where there's a "!" prefix: "Critical! AttackerName hits..." → "AttackerName"
            if (textBeforeHit.Contains("!"))
            {
                var parts = textBeforeHit.Split('!');
                attackerName = parts[parts.Length - 1].Trim();
            }
            else
            {
                attackerName = textBeforeHit;
            }

            // Check known pets FIRST before accepting attacker
            if (_petOwnership != null)
            {
                var matchingPet = _petOwnership.Values.FirstOrDefault(p =>
                    p.PetName.Equals(attackerName, StringComparison.OrdinalIgnoreCase));

                if (matchingPet != null)
                {
                    // Get owner name for logging
                    var ownerName = _context.PetHelper.GetActorNameById(matchingPet.OwnerId);

                    // Check if pet has own combatant entry (e.g., chocobo)
                    bool petHasOwnCombatant = _context.CurrentEncounter.Combatants.ContainsKey(matchingPet.PetName) ||
                                              _context.CurrentEncounter.Combatants.ContainsKey($"{matchingPet.PetName} (YOU)");
                    if (!petHasOwnCombatant && ownerName != null)
                    {
                        petHasOwnCombatant = _context.CurrentEncounter.Combatants.ContainsKey($"{matchingPet.PetName} ({ownerName})");
                    }

                    if (petHasOwnCombatant)
                    {
                        // Pet has its own combatant entry (chocobo, etc.) - treat as normal combatant
                        attackerName = _context.NamingHelper.GetCombatantKey(attackerName);
                        if (_config.DebugMode)
                        {
                            _log.Info($"[KEYS] Pet '{attackerName}' has own combatant entry (chocobo) - treating as normal combatant for auto-attack");
                        }
                    }
                    else
                    {
                        // Check if owner has breakdown
                        var ownerKey = ownerName != null
                            ? _context.NamingHelper.GetCombatantKey(ownerName)
                            : null;

                        if (ownerKey != null && _context.CurrentEncounter.AbilityBreakdowns.ContainsKey(ownerKey))
                        {
                            // Owner exists - attribute damage to owner with pet name
                            attackerName = ownerKey;
                            if (_config.DebugMode)
                            {
                                _log.Info($"[KEYS] Combat pet '{matchingPet.PetName}' (owner: {attackerName}) auto-attacked for {damage}");
                            }
                        }
                        else
                        {
                            // Buffer this pet damage to retry when owner appears
                            if (_pendingPetActions != null)
                            {
                                if (!_pendingPetActions.ContainsKey(matchingPet.OwnerId))
                                    _pendingPetActions[matchingPet.OwnerId] = new List<PendingPetAction>();

                                _pendingPetActions[matchingPet.OwnerId].Add(new PendingPetAction
                                {
                                    PetName = matchingPet.PetName,
                                    OwnerKey = "", // Will be filled in when owner breakdown is created
                                    Damage = damage,
                                    IsCrit = isCrit,
                                    IsDirectHit = isDirectHit,
                                    Timestamp = DateTime.Now
                                });

                                if (_config.DebugMode)
                                {
                                    _log.Info($"[KEYS] BUFFERED combat pet auto-attack: Pet '{matchingPet.PetName}' dealt {damage} damage - waiting for owner ID {matchingPet.OwnerId} (owner: {ownerKey}). Pending count: {_pendingPetActions[matchingPet.OwnerId].Count}");
                                }
                            }
                            return;
                        }
                    }
                }
                else
                {
                    // Not a known pet - normal combatant auto-attack
                    attackerName = _context.NamingHelper.GetCombatantKey(attackerName);
                }
            }
            else
            {
                // No pet ownership tracking yet - accept all attackers
                attackerName = _context.NamingHelper.GetCombatantKey(attackerName);
            }
        }
        else
        {
            return;
        }
    }

    // Buff abilities that should NOT be counted as deployments in the ability breakdown
    // These abilities can be cast on other players, but their heals/damage from those players
    // shouldn't count toward the buff-caster's deployment breakdown
    private static readonly HashSet<string> BuffAbilities = new(StringComparer.OrdinalIgnoreCase)
    {
        "Swiftcast", "Acceleration", "Surecast", "Addle", "Lucid Dreaming", "Tincture", "Sprint", "Arms Length",
        "Manafication", "Embolden", "Troubadour", "Battle Voice", "Nature's Minne", "Tactician", "Chain Stratagem",
        "Divination", "Astrodyne", "Technical Finish", "Devilment", "Standard Finish", "Brotherhood", "Riddle of Fire",
        "Battle Litany", "Dragon Sight", "Arcane Circle", "Searing Light"
    };
}
