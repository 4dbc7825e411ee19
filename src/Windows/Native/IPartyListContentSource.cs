using System.Numerics;

namespace RentaRia.Windows.Native;

/// <summary>
/// Indirection the party list label attachment reads through instead of depending on
/// a concrete window type.
/// </summary>
internal interface IPartyListContentSource
{
    /// <summary>Bumps on every state change; the attachment compares it with its own
    /// last-synced value to know when to rebuild.</summary>
    int ContentVersion { get; }

    /// <summary>Whether the labels are shown.</summary>
    bool LabelsVisible { get; }

    /// <summary>Enables verbose logging for the labels.</summary>
    bool DebugLogging { get; }

    /// <summary>Horizontal nudge from the anchor.</summary>
    float OffsetX { get; }

    /// <summary>Vertical nudge from the anchor.</summary>
    float OffsetY { get; }

    /// <summary>Label font size.</summary>
    int FontSize { get; }

    /// <summary>Resolves the label for one party list member slot. <paramref name="entityId"/>
    /// is the slot's EntityId; <paramref name="memberName"/> is the slot's member name, or null.
    /// Returns false when there is no label for the slot.</summary>
    bool TryGetContent(uint entityId, string? memberName, out string text, out Vector4 color);
}

/// <summary>How the party list label attachment verifies its target.</summary>
internal enum PartyListAttachmentMode
{
    Diagnostic,
    Meter,
}
