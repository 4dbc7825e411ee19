// Stands in for FFXIVClientStructs' client structs: UIModule (chat box entry), RaptureAtkUnitManager (the loaded game
// windows), the party list window and the HUD agent's party members, Utf8String, Pointer, PlayerState (level and
// attributes), AgentInspect (the examined character), Character (equipment model ids), and the game namespaces the
// plugin imports.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using FFXIVClientStructs.FFXIV.Client.System.String;

namespace FFXIVClientStructs.FFXIV.Client.UI
{
    public unsafe struct UIModule
    {
        private static UIModule* _instance;

        public static UIModule* Instance()
        {
            if (_instance == null)
                _instance = (UIModule*)NativeMemory.AllocZeroed((nuint)sizeof(UIModule));
            return _instance;
        }

        /// <summary>Hands the line to the game as if typed into the chat box.</summary>
        public void ProcessChatBoxEntry(Utf8String* message, nint a4 = 0, bool saveToHistory = false)
        {
            var length = (int)message->BufUsed;
            var span = new ReadOnlySpan<byte>(message->StringPtr, length);
            var end = span.IndexOf((byte)0);
            GameState.Current.ChatBoxEntry?.Invoke(Encoding.UTF8.GetString(end >= 0 ? span[..end] : span));
        }
    }

    public unsafe struct RaptureAtkUnitManager
    {
        private static RaptureAtkUnitManager* _instance;

        public FFXIVClientStructs.FFXIV.Component.GUI.AtkUnitManager AtkUnitManager;

        public static RaptureAtkUnitManager* Instance()
        {
            if (_instance == null)
                _instance = (RaptureAtkUnitManager*)NativeMemory.AllocZeroed((nuint)sizeof(RaptureAtkUnitManager));
            return _instance;
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI
{
    /// <summary>The game's party list window (`_PartyList`): one member component per slot.</summary>
    public struct AddonPartyList
    {
        public FFXIVClientStructs.FFXIV.Component.GUI.AtkUnitBase AtkUnitBase;
        public short MemberCount;
        public PartyListMembers PartyMembers;
    }

    [InlineArray(8)]
    public struct PartyListMembers
    {
        private PartyListMemberStruct _element;
    }

    public unsafe struct PartyListMemberStruct
    {
        public FFXIVClientStructs.FFXIV.Component.GUI.AtkComponentBase* PartyMemberComponent;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI.Agent
{
    /// <summary>The HUD agent: the party members in party-list order, read from the host's game state.</summary>
    public unsafe struct AgentHUD
    {
        private static AgentHUD* _instance;

        public static AgentHUD* Instance()
        {
            if (_instance == null)
                _instance = (AgentHUD*)NativeMemory.AllocZeroed((nuint)sizeof(AgentHUD));
            return _instance;
        }

        public short PartyMemberCount => (short)GameState.Current.PartyMembers.Count;

        public HudPartyMember[] PartyMembers => GameState.Current.PartyMembers
            .Select((m, i) => new HudPartyMember { EntityId = m.EntityId, Index = (byte)i, NameString = m.Name }).ToArray();
    }

    public struct HudPartyMember
    {
        public uint EntityId;
        public byte Index;
        public string NameString;
    }
}

namespace FFXIVClientStructs.Interop
{
    public readonly unsafe struct Pointer<T> where T : unmanaged
    {
        public Pointer(T* value) => Value = value;

        public T* Value { get; }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.System.String
{
    public unsafe struct Utf8String
    {
        public byte* StringPtr;
        public long BufSize;
        public long BufUsed;
        public long StringLength;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.System.Framework
{
    public struct Framework
    {
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game
{
    public struct StatusManager
    {
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Character
{
    public struct Character
    {
        public DrawDataContainer DrawData;
    }

    public struct DrawDataContainer
    {
        /// <summary>Head, body, hands, legs, feet, ears, neck, wrists, right ring, left ring.</summary>
        public EquipmentModelIdArray EquipmentModelIds;
    }

    [global::System.Runtime.CompilerServices.InlineArray(10)]
    public struct EquipmentModelIdArray
    {
        private EquipmentModelId _element;
    }

    public struct EquipmentModelId
    {
        public ulong Value;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Object
{
    public struct GameObject
    {
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Info
{
    public struct InfoModule
    {
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.UI
{
    public unsafe struct PlayerState
    {
        private static PlayerState* _instance;

        public bool IsLoaded;
        public short CurrentLevel;

        /// <summary>Indexed by BaseParam row: 22 direct hit, 27 critical hit, 44 determination.</summary>
        public fixed int Attributes[74];

        /// <summary>The player state, filled from the host's game state on each call.</summary>
        public static PlayerState* Instance()
        {
            if (_instance == null)
                _instance = (PlayerState*)NativeMemory.AllocZeroed((nuint)sizeof(PlayerState));
            var state = GameState.Current;
            _instance->IsLoaded = state.PlayerLoaded;
            _instance->CurrentLevel = (short)state.Level;
            _instance->Attributes[22] = state.DirectHit;
            _instance->Attributes[27] = state.CriticalHit;
            _instance->Attributes[44] = state.Determination;
            return _instance;
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI.Agent
{
    /// <summary>The examine window's agent: which character it shows, with its item level and attributes.</summary>
    public unsafe struct AgentInspect
    {
        private static AgentInspect* _instance;

        public uint CurrentEntityId;
        public ushort ItemLevel;

        /// <summary>Indexed by BaseParam row, as <see cref="Game.UI.PlayerState.Attributes"/>.</summary>
        public fixed int Attributes[74];

        /// <summary>The agent, filled from the host's game state on each call.</summary>
        public static AgentInspect* Instance()
        {
            if (_instance == null)
                _instance = (AgentInspect*)NativeMemory.AllocZeroed((nuint)sizeof(AgentInspect));
            var state = GameState.Current;
            _instance->CurrentEntityId = state.InspectedEntityId;
            _instance->ItemLevel = (ushort)state.InspectedItemLevel;
            _instance->Attributes[22] = state.DirectHit;
            _instance->Attributes[27] = state.CriticalHit;
            _instance->Attributes[44] = state.Determination;
            return _instance;
        }
    }
}
