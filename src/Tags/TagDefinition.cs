using RentaRia.Models;

namespace RentaRia.Tags;

/// <summary>A named tag and the resolver that reads its value for one combatant.</summary>
public sealed class TagDefinition
{
    private readonly TagResolver _resolver;

    public TagDefinition(string name, TagResolver resolver, bool colored)
    {
        Name = name;
        _resolver = resolver;
        Colored = colored;
    }

    public string Name { get; }

    /// <summary>True when the tag's value carries its own color.</summary>
    public bool Colored { get; }

    public TagValue Resolve(in TagContext ctx) => _resolver(ctx);
}

/// <summary>What a tag resolver reads: the live value source, the combatant and the configuration.</summary>
public readonly struct TagContext
{
    public readonly IMeterValueSource Source;
    public readonly Combatant Combatant;
    public readonly Configuration Config;

    public TagContext(IMeterValueSource source, Combatant combatant, Configuration config)
    {
        Source = source;
        Combatant = combatant;
        Config = config;
    }
}
