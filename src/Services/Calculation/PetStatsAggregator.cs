using RentaRia.Models;

namespace RentaRia.Services.Calculation;

/// <summary>
/// Folds pet combatant stats into their owners (pet → summoner relationships)
/// after all damage/healing for the encounter has been accumulated.
/// </summary>
public class PetStatsAggregator
{
    /// <summary>
    /// Merges pet stats into owner stats.
    /// This identifies pets, links them to owners, and aggregates their stats.
    /// </summary>
    public void MergePetStats(Encounter encounter)
    {
        // Reset pet lists before re-linking
        foreach (var c in encounter.Combatants.Values)
        {
            c.Pets.Clear();
        }

        // Identity: name pattern OR GamePetRegistry
        foreach (var combatant in encounter.Combatants.Values)
        {
            if ((Combatant.IsPetName(combatant.Name) || IsGameClassifiedPet(combatant.Name)))
            {
                combatant.IsPet = true;

                // Hide pets from main display (they appear in expand/collapse only)
                combatant.IsVisible = false;

                var ownerName = Combatant.ExtractOwnerFromPetName(combatant.Name);
                if (ownerName == null)
                {
                    continue;
                }

                if (encounter.Combatants.ContainsKey(ownerName))
                {
                    combatant.PetOwner = ownerName;

                    // Add this pet to the owner's pets list
                    encounter.Combatants[ownerName].Pets.Add(combatant);
                }

            }
        }

        // Each non-pet combatant merges its own Pets — one-level merge.
        foreach (var combatant in encounter.Combatants.Values)
        {
            if (!combatant.IsPet)
            {
                combatant.CalculateMergedStats();
            }
        }
    }

    private static bool IsGameClassifiedPet(string combatantName)
    {
        var parenIndex = combatantName.IndexOf('(');
        if (parenIndex <= 0)
            return false;
        var namePart = combatantName.Substring(0, parenIndex).Trim();
        return namePart.Length > 0 && GamePetRegistry.IsKnownPetName(namePart);
    }
}
