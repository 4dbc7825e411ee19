using System.Numerics;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;
using FFXIVClientStructs.FFXIV.Component.GUI;
using KamiToolKit.Nodes;

namespace RentaRia.Windows.Native;

/// <summary>
/// Labels on the game's party list: one KamiToolKit text node per party slot, attached to the party list window at
/// its slot.
/// Meter mode shows what an <see cref="IPartyListContentSource"/> resolves for each member; diagnostic mode
/// (/brarerex pltest) writes a probe label on each slot. The two modes exclude each other. Works on the framework
/// thread (IFramework.Update); the constructor touches no KamiToolKit.
/// </summary>
internal sealed class PartyListAttachment : IDisposable
{
    private const string PartyListAddonName = "_PartyList";

    private readonly IPluginLog _log;
    private readonly IFramework _framework;
    private readonly IGameGui _gameGui;

    private readonly List<Label> _labels = new();
    private PartyListAttachmentMode? _mode;
    private IPartyListContentSource? _source;
    private bool _subscribed;
    private nint _attachedAddon;
    private int _syncedVersion;
    private bool _synced;

    public PartyListAttachment(IPluginLog log, IFramework framework, IGameGui gameGui)
    {
        _log = log;
        _framework = framework;
        _gameGui = gameGui;
    }

    public void EnableMeter(IPartyListContentSource source, string reason)
    {
        if (_mode == PartyListAttachmentMode.Diagnostic)
            RemoveLabels();

        _source = source;
        _mode = PartyListAttachmentMode.Meter;
        _synced = false;
        Subscribe();
        _log.Info($"[PLMETER] Party-list meter enabled ({reason})");
    }

    public void DisableMeter(string reason)
    {
        if (_mode != PartyListAttachmentMode.Meter)
            return;

        Disable(reason);
    }

    /// <summary>Removes every label and stops watching the party list, whatever the mode.</summary>
    public void Disable(string reason)
    {
        var wasActive = _mode != null;
        Unsubscribe();
        RemoveLabels();
        _attachedAddon = 0;
        _mode = null;
        _source = null;
        if (wasActive)
            _log.Info($"[PLMETER] Party-list labels removed ({reason})");
    }

    /// <summary>/brarerex pltest: turns the probe labels on or off.</summary>
    public void Toggle()
    {
        if (_mode == PartyListAttachmentMode.Diagnostic)
        {
            Disable("pltest off");
            return;
        }

        if (_mode == PartyListAttachmentMode.Meter)
        {
            _log.Info("[PLTEST] The party-list meter is attached - the diagnostic probe stays off.");
            return;
        }

        _mode = PartyListAttachmentMode.Diagnostic;
        _synced = false;
        Subscribe();
        _log.Info("[PLTEST] Diagnostic probe on - each party-list slot gets a probe label once the party list is present.");
    }

    public void Dispose() => Disable("dispose");

    private void Subscribe()
    {
        if (_subscribed)
            return;

        _framework.Update += OnFrameworkUpdate;
        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
            return;

        _framework.Update -= OnFrameworkUpdate;
        _subscribed = false;
    }

    private unsafe void OnFrameworkUpdate(IFramework framework)
    {
        try
        {
            var addon = _gameGui.GetAddonByName(PartyListAddonName);
            if (addon.IsNull || !addon.IsVisible)
            {
                RemoveLabels();
                _attachedAddon = 0;
                return;
            }

            if (addon.Address != _attachedAddon)
            {
                // a new party list window: the old labels belonged to the previous one
                RemoveLabels();
                _attachedAddon = addon.Address;
            }

            var slotsChanged = SyncSlots((AddonPartyList*)addon.Address);

            if (_mode == PartyListAttachmentMode.Diagnostic)
            {
                if (slotsChanged)
                    WriteProbeLabels();
                return;
            }

            if (_source == null)
                return;

            var version = _source.ContentVersion;
            if (_synced && version == _syncedVersion && !slotsChanged)
                return;

            _syncedVersion = version;
            _synced = true;
            WriteMeterLabels(_source);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[PLMETER] Party-list label update failed - labels removed");
            Disable("update failure");
        }
    }

    /// <summary>Keeps one label per occupied slot of the party list, attached to that slot's component.
    /// True when a label was added or removed.</summary>
    private unsafe bool SyncSlots(AddonPartyList* partyList)
    {
        var hud = AgentHUD.Instance();
        var wanted = new List<(int Slot, uint EntityId, string? Name, Vector2 SlotPosition)>();
        if (hud != null)
        {
            for (var i = 0; i < hud->PartyMemberCount; i++)
            {
                var member = hud->PartyMembers[i];
                if (member.Index >= partyList->MemberCount)
                    continue;

                var component = partyList->PartyMembers[member.Index].PartyMemberComponent;
                if (component != null && component->OwnerNode != null)
                {
                    var slotNode = &component->OwnerNode->AtkResNode;
                    wanted.Add((member.Index, member.EntityId, member.NameString, new Vector2(slotNode->X, slotNode->Y)));
                }
            }
        }

        var changed = wanted.Count != _labels.Count;
        for (var i = 0; !changed && i < wanted.Count; i++)
            changed = _labels[i].Slot != wanted[i].Slot || _labels[i].EntityId != wanted[i].EntityId
                      || _labels[i].SlotPosition != wanted[i].SlotPosition;

        if (!changed)
            return false;

        RemoveLabels();
        foreach (var (slot, entityId, name, slotPosition) in wanted)
        {
            var node = new TextNode { IsVisible = false };
            node.AttachNode(&partyList->AtkUnitBase);
            _labels.Add(new Label(slot, entityId, name, slotPosition, node));
        }

        if (_source?.DebugLogging == true)
            _log.Debug($"[PLMETER] Attached {_labels.Count} party-list labels");
        return true;
    }

    private void WriteMeterLabels(IPartyListContentSource source)
    {
        var visible = source.LabelsVisible;
        foreach (var label in _labels)
        {
            var node = label.Node;
            if (!visible || !source.TryGetContent(label.EntityId, label.Name, out var text, out var color))
            {
                node.IsVisible = false;
                node.String = "";
                continue;
            }

            node.Position = label.SlotPosition + new Vector2(source.OffsetX, source.OffsetY);
            node.FontSize = (uint)Math.Max(1, source.FontSize);
            node.TextColor = color;
            node.TextOutlineColor = new Vector4(0f, 0f, 0f, 1f);
            node.TextFlags = TextFlags.Edge;
            node.String = text;
            node.IsVisible = true;

            if (source.DebugLogging)
                _log.Debug($"[PLMETER] slot {label.Slot} ({label.Name}, {label.EntityId:X8}): \"{text}\"");
        }
    }

    private void WriteProbeLabels()
    {
        foreach (var label in _labels)
        {
            var node = label.Node;
            node.Position = label.SlotPosition + new Vector2(100f, 26f);
            node.FontSize = 12;
            node.TextColor = new Vector4(1f, 0.3f, 1f, 1f);
            node.TextOutlineColor = new Vector4(0f, 0f, 0f, 1f);
            node.TextFlags = TextFlags.Edge;
            node.String = $"PLTEST slot {label.Slot}: {label.Name} {label.EntityId:X8}";
            node.IsVisible = true;
        }

        _log.Info($"[PLTEST] Probe labels written on {_labels.Count} party-list slots");
    }

    private void RemoveLabels()
    {
        foreach (var label in _labels)
            label.Node.Dispose();
        _labels.Clear();
        _synced = false;
    }

    private sealed record Label(int Slot, uint EntityId, string? Name, Vector2 SlotPosition, TextNode Node);
}
