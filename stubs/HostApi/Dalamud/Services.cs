// Stands in for Dalamud's injected services (Dalamud.Plugin.Services); the host program implements them.
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.ClientState.Party;
using Dalamud.Game.Command;
using Dalamud.Game.NativeWrapper;
using Dalamud.Interface.Textures;
using Dalamud.Interface.Textures.TextureWraps;
using Lumina.Excel;

namespace Dalamud.Plugin.Services
{
    public interface IPluginLog
    {
        void Info(string messageTemplate, params object[] values);
        void Info(Exception? exception, string messageTemplate, params object[] values);
        void Warning(string messageTemplate, params object[] values);
        void Warning(Exception? exception, string messageTemplate, params object[] values);
        void Error(string messageTemplate, params object[] values);
        void Error(Exception? exception, string messageTemplate, params object[] values);
        void Debug(string messageTemplate, params object[] values);
        void Debug(Exception? exception, string messageTemplate, params object[] values);
        void Verbose(string messageTemplate, params object[] values);
    }

    public interface IChatGui
    {
        void Print(string message, string? messageTag = null, ushort? tagColor = null);
        void PrintError(string message, string? messageTag = null, ushort? tagColor = null);
    }

    public interface ICommandManager
    {
        bool AddHandler(string command, CommandInfo info);
        bool RemoveHandler(string command);
        bool ProcessCommand(string content);
    }

    public interface ICondition
    {
        bool this[ConditionFlag flag] { get; }
    }

    public interface IClientState
    {
        public delegate void LogoutDelegate(int type, int code);

        event Action<uint> TerritoryChanged;
        event Action Login;
        event LogoutDelegate Logout;
        bool IsLoggedIn { get; }
        ushort TerritoryType { get; }
    }

    public interface IFramework
    {
        public delegate void OnUpdateDelegate(IFramework framework);

        event OnUpdateDelegate Update;
        bool IsFrameworkUnloading { get; }
        DateTime LastUpdate { get; }
        Task RunOnFrameworkThread(Action action);
        Task<T> RunOnFrameworkThread<T>(Func<T> func);
    }

    public interface IObjectTable : IEnumerable<IGameObject>
    {
        IPlayerCharacter? LocalPlayer { get; }
        int Length { get; }
        IGameObject? this[int index] { get; }
        IGameObject? SearchById(ulong gameObjectId);
        IGameObject? SearchByEntityId(uint entityId);
    }

    public interface IPartyList : IEnumerable<IPartyMember>
    {
        int Length { get; }
        IPartyMember? this[int index] { get; }
    }

    public interface IGameGui
    {
        AtkUnitBasePtr GetAddonByName(string name, int index = 1);
    }

    public interface IDataManager
    {
        ExcelSheet<T>? GetExcelSheet<T>() where T : struct, IExcelRow<T>;
    }

    public interface ITextureProvider
    {
        /// <summary>A texture from raw pixels; the host keeps only its size.</summary>
        IDalamudTextureWrap CreateFromRaw(RawImageSpecification specs, ReadOnlySpan<byte> bytes, string? debugName = null)
            => new RawTextureWrap(specs.Width, specs.Height);

        /// <summary>A texture loaded from an image file; the host loads no image.</summary>
        ISharedImmediateTexture GetFromFile(string path) => new FileTexture(path);
    }

    public interface IAddonLifecycle
    {
        public delegate void AddonEventDelegate(AddonEvent type, AddonArgs args);

        void RegisterListener(AddonEvent eventType, string addonName, AddonEventDelegate handler);
        void UnregisterListener(AddonEvent eventType, string addonName, AddonEventDelegate? handler = null);
    }
}

namespace Dalamud.Game.Addon.Lifecycle
{
    public enum AddonEvent
    {
        PreSetup,
        PostSetup,
        PreFinalize,
    }
}

namespace Dalamud.Game.Addon.Lifecycle.AddonArgTypes
{
    public class AddonArgs(string addonName, nint addon)
    {
        public string AddonName { get; } = addonName;
        public nint Addon { get; } = addon;
    }
}

namespace Dalamud.Game.Command
{
    public sealed class CommandInfo(CommandInfo.HandlerDelegate handler)
    {
        public delegate void HandlerDelegate(string command, string arguments);

        public HandlerDelegate Handler { get; } = handler;
        public string HelpMessage { get; set; } = string.Empty;
        public bool ShowInHelp { get; set; } = true;
    }
}

namespace Dalamud.Game.ClientState.Conditions
{
    public enum ConditionFlag
    {
        None = 0,
        Occupied = 25,
        InCombat = 26,
        BoundByDuty = 34,
        BetweenAreas = 45,
    }
}

namespace Dalamud.Game.NativeWrapper
{
    /// <summary>A pointer to a game window (addon); null when the game has no window of that name.</summary>
    public readonly unsafe struct AtkUnitBasePtr(nint address)
    {
        public nint Address { get; } = address;
        public bool IsNull => Address == 0;
        public bool IsVisible => !IsNull && ((FFXIVClientStructs.FFXIV.Component.GUI.AtkUnitBase*)Address)->IsVisible;
        public string Name => IsNull ? string.Empty : ((FFXIVClientStructs.FFXIV.Component.GUI.AtkUnitBase*)Address)->NameString;

        public static implicit operator nint(AtkUnitBasePtr ptr) => ptr.Address;
        public static implicit operator FFXIVClientStructs.FFXIV.Component.GUI.AtkUnitBase*(AtkUnitBasePtr ptr) => (FFXIVClientStructs.FFXIV.Component.GUI.AtkUnitBase*)ptr.Address;
    }
}
