/*
 * Keeps an in-memory set of ability titles downloaded from a wiki category listing and answers
 * membership checks against it. FetchBarrierAbilitiesAsync must succeed before IsBarrierAbility
 * can return true; until then every check logs a warning and returns false. Two flags gate the
 * work: a fetch is skipped while one is running or after one has succeeded. A failed or unparsable
 * response leaves the cache unfetched so a later call can retry, and Reset clears everything for a
 * fresh download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dalamud.Plugin.Services;
using Newtonsoft.Json.Linq;

namespace RentaRia.Services
{
    /// <summary>
    /// Fetches and caches barrier ability names from the FFXIV wiki MediaWiki API.
    /// </summary>
    public class BarrierAbilityCache
    {
        private readonly IPluginLog _log;
        private readonly HashSet<string> _barrierAbilities = new();
        /// <summary>
        /// Set only after a response has been fully parsed; membership checks depend on it.
        /// </summary>
        private bool _isFetched;
        /// <summary>
        /// Prevents overlapping fetches and is cleared in the finally block whatever the outcome.
        /// </summary>
        private bool _isFetching;

        /// <summary>
        /// Asks the MediaWiki API for the pages in one category as JSON, with at most 500 members
        /// in a single response.
        /// </summary>
        private const string API_URL = "https://ffxiv.consolegameswiki.com/mediawiki/api.php?action=query&list=categorymembers&cmtitle=Category:Barrier_actions&cmlimit=500&format=json";

        public BarrierAbilityCache(IPluginLog log)
        {
            _log = log;
        }

        /// <summary>
        /// Checks if an ability name is in the barrier category.
        /// </summary>
        public bool IsBarrierAbility(string abilityName)
        {
            if (!_isFetched)
            {
                _log.Warning($"[BarrierCache] Checking '{abilityName}' before cache is fetched");
                // An unloaded cache is treated as "not a barrier" rather than throwing.
                return false;
            }

            // The set uses the default case-sensitive ordinal comparer, so the name must match a
            // page title exactly, including capitalisation.
            return _barrierAbilities.Contains(abilityName);
        }

        /// <summary>
        /// Fetches the barrier ability list from the wiki API.
        /// </summary>
        public async Task FetchBarrierAbilitiesAsync()
        {
            if (_isFetched || _isFetching)
            {
                _log.Info("[BarrierCache] Already fetched or fetching, skipping");
                return;
            }

            _isFetching = true;

            try
            {
                _log.Info("[BarrierCache] Fetching barrier abilities from FFXIV wiki...");

                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                var response = await httpClient.GetStringAsync(API_URL);
                var json = JObject.Parse(response);

                // Extract ability names from query.categorymembers array
                var members = json["query"]?["categorymembers"] as JArray;
                if (members == null)
                {
                    _log.Error("[BarrierCache] Failed to parse categorymembers from API response");
                    // This leaves _isFetched false, and the finally block still clears
                    // _isFetching, so a later call may try again.
                    return;
                }

                // Clearing drops any titles left behind by an earlier attempt that failed partway
                // through the loop.
                _barrierAbilities.Clear();
                foreach (var member in members)
                {
                    var abilityName = member["title"]?.ToString();
                    if (!string.IsNullOrEmpty(abilityName))
                    {
                        _barrierAbilities.Add(abilityName);
                    }
                }

                // Set only after the loop, so a failure during it never marks a partial set as
                // fetched.
                _isFetched = true;
                _log.Info($"[BarrierCache] Successfully fetched {_barrierAbilities.Count} barrier abilities");

                // Log first few for debugging
                if (_barrierAbilities.Count > 0)
                {
                    _log.Info($"[BarrierCache] Sample barrier abilities: {string.Join(", ", _barrierAbilities.Take(5))}");
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[BarrierCache] Failed to fetch barrier abilities from wiki");
                // Titles already added stay in the set, but IsBarrierAbility ignores them because
                // it checks this flag first.
                _isFetched = false;
            }
            finally
            {
                _isFetching = false;
            }
        }

        /// <summary>
        /// Resets the cache.
        /// </summary>
        public void Reset()
        {
            _barrierAbilities.Clear();
            _isFetched = false;
            // Clearing both flags lets the next FetchBarrierAbilitiesAsync call download again.
            _isFetching = false;
            _log.Info("[BarrierCache] Cache reset");
        }

        public bool IsFetched => _isFetched;
        public int Count => _barrierAbilities.Count;
    }
}
