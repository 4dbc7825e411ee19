// Stands in for Dalamud's game object wrappers (object table entries, their status lists, party members) and SeString.
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.Text.SeStringHandling;
using Lumina.Excel;

namespace Dalamud.Game.Text.SeStringHandling
{
    public class SeString(string text)
    {
        public string TextValue { get; } = text;

        public override string ToString() => TextValue;

        public static implicit operator SeString(string text) => new(text);
    }
}

namespace Dalamud.Game.ClientState.Objects.Enums
{
    public enum ObjectKind : byte
    {
        None = 0,
        Player = 1,
        BattleNpc = 2,
        EventNpc = 3,
        Companion = 9,
    }

    public enum BattleNpcSubKind : byte
    {
        None = 0,
        Pet = 2,
        Chocobo = 3,
        Enemy = 5,
    }
}

namespace Dalamud.Game.ClientState.Objects.Types
{
    public interface IGameObject
    {
        SeString Name { get; }
        uint EntityId { get; }
        ulong GameObjectId { get; }
        ObjectKind ObjectKind { get; }
        uint OwnerId { get; }
        nint Address { get; }
    }

    public interface ICharacter : IGameObject
    {
        RowRef<Lumina.Excel.Sheets.ClassJob> ClassJob { get; }
        byte Level { get; }
        uint CurrentHp { get; }
        uint MaxHp { get; }
    }

    public interface IBattleChara : ICharacter
    {
        Dalamud.Game.ClientState.Statuses.StatusList StatusList { get; }
    }

    public interface IBattleNpc : IBattleChara
    {
        BattleNpcSubKind BattleNpcKind { get; }
    }
}

namespace Dalamud.Game.ClientState.Statuses
{
    /// <summary>One status on a character: what the game's status list holds.</summary>
    public sealed class Status(uint statusId, ushort param, uint sourceId)
    {
        public uint StatusId { get; } = statusId;
        public ushort Param { get; } = param;
        public uint SourceId { get; } = sourceId;
    }

    public sealed class StatusList(IEnumerable<Status> statuses) : IEnumerable<Status>
    {
        private readonly List<Status> _statuses = statuses.ToList();

        public int Length => _statuses.Count;
        public IEnumerator<Status> GetEnumerator() => _statuses.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Dalamud.Game.ClientState.Objects.SubKinds
{
    public interface IPlayerCharacter : IBattleChara
    {
    }
}

namespace Dalamud.Game.ClientState.Party
{
    public interface IPartyMember
    {
        SeString Name { get; }
        uint EntityId { get; }
        long ContentId { get; }
        RowRef<Lumina.Excel.Sheets.ClassJob> ClassJob { get; }
        byte Level { get; }
        IGameObject? GameObject { get; }
    }
}
