// Stands in for the game's own memory behind FFXIVClientStructs: a settable state object the host fills in
// (the game windows that exist, the party list's members, what the chat box does with a typed line, the player's
// level and stats, the examined character, the characters' equipment).
using System.Runtime.InteropServices;
using System.Text;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace FFXIVClientStructs;

public sealed unsafe class GameState
{
    public static GameState Current { get; set; } = new();

    private readonly Dictionary<string, nint> _addons = new();

    /// <summary>What the game does with a line typed into the chat box.</summary>
    public Action<string>? ChatBoxEntry { get; set; }

    /// <summary>The party as the party list shows it, one slot each: the local player first.</summary>
    public List<(string Name, uint EntityId)> PartyMembers { get; } = new();

    public int Level { get; set; } = 100;
    public int CriticalHit { get; set; } = 3000;
    public int DirectHit { get; set; } = 2000;
    public int Determination { get; set; } = 2500;

    /// <summary>Whether the player state is loaded (the character is logged in).</summary>
    public bool PlayerLoaded { get; set; }

    /// <summary>The character the examine window shows (0: none) and its item level; it shows the stats above.</summary>
    public uint InspectedEntityId { get; set; }
    public int InspectedItemLevel { get; set; }

    private readonly Dictionary<uint, nint> _characters = new();

    /// <summary>The game's character struct of an entity (its equipment), made on first use.</summary>
    public nint GetCharacter(uint entityId)
    {
        lock (_characters)
        {
            if (!_characters.TryGetValue(entityId, out var address))
                _characters[entityId] = address = (nint)NativeMemory.AllocZeroed((nuint)sizeof(FFXIV.Client.Game.Character.Character));
            return address;
        }
    }

    public IReadOnlyCollection<string> AddonNames
    {
        get { lock (_addons) return _addons.Keys.ToList(); }
    }

    /// <summary>Makes the named game window exist (visible, 400x300 at the screen's top left, so it overlaps the
    /// host's ImGui windows); returns its address.</summary>
    public nint OpenAddon(string name)
    {
        lock (_addons)
        {
            if (_addons.TryGetValue(name, out var existing))
                return existing;
            var isPartyList = name == "_PartyList";
            var addon = (AtkUnitBase*)NativeMemory.AllocZeroed((nuint)(isPartyList ? sizeof(AddonPartyList) : sizeof(AtkUnitBase)));
            var bytes = Encoding.UTF8.GetBytes(name);
            for (var i = 0; i < Math.Min(bytes.Length, 31); i++)
                addon->Name[i] = bytes[i];
            addon->Scale = 1f;
            addon->IsVisible = true;
            addon->RootNode = (AtkResNode*)NativeMemory.AllocZeroed((nuint)sizeof(AtkResNode));
            addon->RootNode->Width = 400;
            addon->RootNode->Height = 300;
            if (isPartyList)
                AddPartySlots((AddonPartyList*)addon);
            _addons[name] = (nint)addon;
            return (nint)addon;
        }
    }

    /// <summary>Raised with a game window's name when the game closes it, before it is freed.</summary>
    public event Action<string>? AddonClosing;

    public void CloseAddon(string name)
    {
        lock (_addons)
        {
            if (_addons.Remove(name, out var addon))
            {
                AddonClosing?.Invoke(name);
                if (name == "_PartyList")
                    FreePartySlots((AddonPartyList*)addon);
                NativeMemory.Free(((AtkUnitBase*)addon)->RootNode);
                NativeMemory.Free((void*)addon);
            }
        }
    }

    /// <summary>One member component per party member, stacked 40 pixels apart.</summary>
    private void AddPartySlots(AddonPartyList* partyList)
    {
        partyList->MemberCount = (short)Math.Min(PartyMembers.Count, 8);
        for (var i = 0; i < partyList->MemberCount; i++)
        {
            var component = (AtkComponentBase*)NativeMemory.AllocZeroed((nuint)sizeof(AtkComponentBase));
            component->OwnerNode = (AtkComponentNode*)NativeMemory.AllocZeroed((nuint)sizeof(AtkComponentNode));
            component->OwnerNode->AtkResNode.Y = 40 * i;
            component->OwnerNode->AtkResNode.Width = 300;
            component->OwnerNode->AtkResNode.Height = 40;
            partyList->PartyMembers[i].PartyMemberComponent = component;
        }
    }

    private static void FreePartySlots(AddonPartyList* partyList)
    {
        for (var i = 0; i < partyList->MemberCount; i++)
        {
            NativeMemory.Free(partyList->PartyMembers[i].PartyMemberComponent->OwnerNode);
            NativeMemory.Free(partyList->PartyMembers[i].PartyMemberComponent);
        }
    }

    /// <summary>The named game window's address, 0 when it does not exist.</summary>
    public nint GetAddon(string name)
    {
        lock (_addons)
            return _addons.GetValueOrDefault(name);
    }
}
