using System;
using System.Collections.Generic;
using Dalamud.Plugin.Services;
using RentaRia.Models;
using RentaRia.Utilities;

namespace RentaRia.Services.Deprecated
{
    /// <summary>
    /// Legacy parser for chat log lines (Type 0) that tracks "You cast/use" and "X casts/uses" patterns.
    /// Single Responsibility: Parse chat log lines to maintain caster/ability context for combat events.
    /// </summary>
    [Obsolete("Use Type 21/22 processors instead. This will be removed in a future version.")]
    public class ChatLogLineParser
    {
        private readonly Configuration _config;
        private readonly IPluginLog _log;
        private readonly NamingHelper _namingHelper;
        private readonly Encounter? _currentEncounter;
        private readonly string _cachedDalamudPlayerName;

        // Ability names that should be skipped (buffs/cooldowns) - used to distinguish from actual damage abilities
        private static readonly HashSet<string> BuffAbilities = new(StringComparer.OrdinalIgnoreCase)
        {
            "Sprint", "Peloton", "Stealth", "Hide", "Sneak", "Kassatsu", "Ten Chi Jin",
            "Fey Blessing", "Devotion", "Battle Litany", "Brotherhood", "Embolden",
            "Battle Voice", "Chain Stratagem", "Divination", "Card Draw"
        };

        // Local state for tracking context
        private string? _lastCasterName;
        private string? _lastAbilityName;
        private string? _lastPetOwnerId;

        public ChatLogLineParser(
            Configuration config,
            IPluginLog log,
            NamingHelper namingHelper,
            Encounter? currentEncounter,
            string cachedDalamudPlayerName)
        {
            _config = config;
            _log = log;
            _namingHelper = namingHelper;
            _currentEncounter = currentEncounter;
            _cachedDalamudPlayerName = cachedDalamudPlayerName;
        }

        /// <summary>
        /// Parses a chat log line (Type 0) to extract ability casts and usage patterns.
        /// This maintains the caster context needed for damage ownership attribution.
        /// </summary>
        /// <param name="logLine">The raw chat log line to parse</param>
        /// <param name="lastCasterName">Updated to reflect the most recent ability caster</param>
        /// <param name="lastAbilityName">Updated to reflect the most recent ability name</param>
        /// <param name="lastPetOwnerId">Pet owner ID, cleared when a direct cast or use is parsed</param>
        [Obsolete("Use Type 21/22 processors instead")]
        public void ParseChatLogLine(
            string logLine,
            ref string? lastCasterName,
            ref string? lastAbilityName,
            ref string? lastPetOwnerId)
        {
            // Copy to local state
            _lastCasterName = lastCasterName;
            _lastAbilityName = lastAbilityName;
            _lastPetOwnerId = lastPetOwnerId;

            try
            {
                ParseChatLogLineInternal(logLine);
            }
            finally
            {
                // Copy results back
                lastCasterName = _lastCasterName;
                lastAbilityName = _lastAbilityName;
                lastPetOwnerId = _lastPetOwnerId;
            }
        }

        private void ParseChatLogLineInternal(string logLine)
        {
            try
            {
                var parts = logLine.Split('|');
                if (parts.Length < 5 || parts[0] != "00") return;

                var message = parts[4];

                // Parse patterns to track WHO cast WHAT ability
                // Don't clear state here - let the next cast/use overwrite it

                // Pattern: "You cast [ability]." or "You use [ability]."
                if (message.StartsWith("You cast "))
                {
                    var ability = message.Substring("You cast ".Length).TrimEnd('.');
                    if (BuffAbilities.Contains(ability))
                    {
                        if (_config.DebugMode)
                        {
                            _log.Info($"[Breakdown] Skipping buff ability: {ability}");
                        }
                        return;
                    }

                    _lastCasterName = "YOU";
                    _lastAbilityName = ability;
                    _lastPetOwnerId = null; // Clear since YOU are casting directly
                    if (_config.DebugMode)
                    {
                        _log.Info($"[Breakdown] YOU cast {_lastAbilityName}");
                    }
                }
                else if (message.StartsWith("You use "))
                {
                    var ability = message.Substring("You use ".Length).TrimEnd('.');
                    if (BuffAbilities.Contains(ability))
                    {
                        if (_config.DebugMode)
                        {
                            _log.Info($"[Breakdown] Skipping buff ability: {ability}");
                        }
                        return;
                    }

                    _lastCasterName = "YOU";
                    _lastAbilityName = ability;
                    _lastPetOwnerId = null; // Clear since YOU are using directly
                    if (_config.DebugMode)
                    {
                        _log.Info($"[Breakdown] YOU use {_lastAbilityName}");
                    }
                }
                // Pattern: "[Name] casts [ability]."
                else if (message.Contains(" casts "))
                {
                    var parts2 = message.Split(new[] { " casts " }, StringSplitOptions.None);
                    if (parts2.Length >= 2)
                    {
                        var caster = parts2[0].Trim();
                        var ability = parts2[1].TrimEnd('.');

                        if (BuffAbilities.Contains(ability))
                        {
                            return;
                        }

                        _lastCasterName = _namingHelper.GetCombatantKey(caster);
                        _lastAbilityName = ability;
                        _lastPetOwnerId = null; // Clear pet owner since this is a direct caster
                        if (_config.DebugMode)
                        {
                            _log.Info($"[Breakdown] {_lastCasterName} casts {_lastAbilityName}");
                        }
                    }
                }
                // Pattern: "[Name] uses [ability]."
                else if (message.Contains(" uses "))
                {
                    var parts2 = message.Split(new[] { " uses " }, StringSplitOptions.None);
                    if (parts2.Length >= 2)
                    {
                        var user = parts2[0].Trim();
                        var ability = parts2[1].TrimEnd('.');

                        if (BuffAbilities.Contains(ability))
                        {
                            return;
                        }

                        _lastCasterName = _namingHelper.GetCombatantKey(user);
                        _lastAbilityName = ability;
                        _lastPetOwnerId = null; // Clear pet owner since this is a direct user
                        if (_config.DebugMode)
                        {
                            _log.Info($"[Breakdown] {_lastCasterName} uses {_lastAbilityName}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (_config.DebugMode)
                {
                    _log.Error(ex, "Error parsing chat log line");
                }
            }
        }
    }
}
