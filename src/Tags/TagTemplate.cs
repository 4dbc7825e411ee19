/*
 * Compiles a template string with {tag} or {tag:format} placeholders into literal and tag
 * segments, then resolves it per combatant into display text plus, when colored tags are present,
 * a list of colored runs. TagTemplateCache hands out compiled templates keyed by the raw string.
 * Each template keeps a RowCache per combatant name so that when values and formatting settings
 * are unchanged the last string is returned without reformatting. A template holds a StringBuilder
 * and run buffers reused across calls, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RentaRia.Tags;

/// <summary>
/// A slice of resolved text and the packed RRGGBBAA color to draw it in.
/// </summary>
public readonly struct TagRun
{
    public readonly string Text;

    public readonly uint Color;

    public TagRun(string text, uint color)
    {
        Text = text;
        Color = color;
    }
}

/// <summary>
/// Runs may be longer than Count and belongs to the template's row cache, so its contents change on
/// the next resolve for the same combatant; only the first Count entries are valid.
/// </summary>
public readonly struct TagRunList
{
    public readonly TagRun[]? Runs;

    public readonly int Count;

    public TagRunList(TagRun[]? runs, int count)
    {
        Runs = runs;
        Count = count;
    }

    public bool HasRuns => Runs != null && Count > 0;
}

public sealed class TagTemplate
{
    /// <summary>
    /// Cap on runs per line; once only the last slot is left, further color changes are ignored and
    /// the rest of the text stays in the run in progress.
    /// </summary>
    internal const int MaxRuns = 8;

    private readonly string _source;
    private readonly Segment[] _segments;
    private readonly int _tagCount;
    private readonly bool _hasColorTags;

    /// <summary>
    /// Offsets into _builder for each run while building, zero-length when no colored tag exists.
    /// </summary>
    private readonly int[] _runStarts;
    private readonly int[] _runEnds;
    private readonly uint[] _runColors;

    /// <summary>
    /// Keyed by combatant name, with null names sharing the empty key.
    /// </summary>
    private readonly Dictionary<string, RowCache> _rowCache = new();

    private readonly StringBuilder _builder = new();

    /// <summary>
    /// Scans for '{' and the next '}', and splits the text between them at the first ':' into tag
    /// name and format spec. Unknown names stay in the literal text, and an unclosed '{' ends
    /// parsing with the rest kept as literal. Example: "{name} {dps:k1}" gives segments name, " ",
    /// and encdps with Scaled style and one decimal.
    /// </summary>
    public static TagTemplate Compile(string template)
    {
        var source = template ?? "";
        var segments = new List<Segment>();
        var tagCount = 0;
        var hasColorTags = false;

        var cursor = 0;
        var literalStart = 0;
        while (cursor < source.Length)
        {
            if (source[cursor] != '{')
            {
                cursor++;
                continue;
            }

            var closeIndex = source.IndexOf('}', cursor + 1);
            if (closeIndex < 0) break;

            var content = source.Substring(cursor + 1, closeIndex - cursor - 1);
            var tagName = content;
            string? formatSpec = null;
            var colonIndex = content.IndexOf(':');
            if (colonIndex >= 0)
            {
                tagName = content.Substring(0, colonIndex);
                formatSpec = content.Substring(colonIndex + 1);
            }

            // Only the name is trimmed here; the spec is trimmed in ParseFormatSpec.
            var definition = TagRegistry.Find(tagName.Trim());
            if (definition == null)
            {
                cursor = closeIndex + 1;
                continue;
            }

            // Flushes pending literal text, including any unknown placeholders skipped above.
            if (cursor > literalStart)
                segments.Add(new Segment(source[literalStart..cursor]));

            var (style, decimals) = ParseFormatSpec(formatSpec);
            segments.Add(new Segment(definition, style, decimals));
            tagCount++;
            if (definition.Colored) hasColorTags = true;

            cursor = closeIndex + 1;
            literalStart = cursor;
        }

        if (literalStart < source.Length)
            segments.Add(new Segment(source[literalStart..]));

        return new TagTemplate(source, segments.ToArray(), tagCount, hasColorTags);
    }

    /// <summary>
    /// A blank spec means the kind's default and "raw" prints the bare number; otherwise the first
    /// letter picks k scaled, n fixed or p percent, and trailing digits set decimals capped at 9.
    /// Example: "n12" gives Fixed with 9 decimals, "x2" gives KindDefault and ignores the digits,
    /// and "p-1" keeps -1, meaning the config default.
    /// </summary>
    private static (FormatStyle Style, sbyte Decimals) ParseFormatSpec(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return (FormatStyle.KindDefault, -1);

        spec = spec.Trim();

        if (spec.Equals("raw", StringComparison.OrdinalIgnoreCase)) return (FormatStyle.Raw, -1);

        FormatStyle style = char.ToLowerInvariant(spec[0]) switch
        {
            'k' => FormatStyle.Scaled,
            'n' => FormatStyle.Fixed,
            'p' => FormatStyle.Percent,
            _ => FormatStyle.KindDefault,
        };

        sbyte decimals = -1;
        if (style != FormatStyle.KindDefault && spec.Length > 1 &&
            int.TryParse(spec[1..], out var parsed) && parsed >= 0)
        {
            decimals = (sbyte)Math.Min(parsed, 9);
        }

        return (style, decimals);
    }

    private TagTemplate(string source, Segment[] segments, int tagCount, bool hasColorTags)
    {
        _source = source;
        _segments = segments;
        _tagCount = tagCount;
        _hasColorTags = hasColorTags;
        // One slot more than the segments covers the trailing run, and empty arrays for templates
        // without colored tags also switch run tracking off.
        var maxRuns = hasColorTags ? Math.Min(segments.Length + 1, MaxRuns) : 0;
        _runStarts = new int[maxRuns];
        _runEnds = new int[maxRuns];
        _runColors = new uint[maxRuns];
    }

    /// <summary>
    /// Compares against each definition's primary name, so a template written with {dps} matches
    /// "encdps" but not "dps".
    /// </summary>
    public bool ContainsTag(string tagName)
    {
        foreach (var segment in _segments)
        {
            if (segment.Tag != null &&
                segment.Tag.Name.Equals(tagName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public string Resolve(in TagContext ctx)
    {
        return Resolve(in ctx, out _);
    }

    /// <summary>
    /// Any exception while resolving or formatting yields the raw template text and no runs.
    /// </summary>
    public string Resolve(in TagContext ctx, out TagRunList runs)
    {
        try
        {
            return ResolveCore(in ctx, out runs);
        }
        catch
        {
            runs = default;
            return _source;
        }
    }

    private string ResolveCore(in TagContext ctx, out TagRunList runs)
    {
        runs = default;

        // With no recognized tags the source is returned without touching the row cache.
        if (_tagCount == 0) return _source;

        var combatantName = ctx.Combatant.Name ?? "";
        if (!_rowCache.TryGetValue(combatantName, out var cache))
        {
            // Past 128 names the whole cache is dropped rather than trimmed.
            if (_rowCache.Count > 128) _rowCache.Clear();
            cache = new RowCache(_tagCount);
            _rowCache[combatantName] = cache;
        }

        // Packs the formatting settings into one int, four bits per decimal setting plus bit 12
        // for unit conversion, so changing any of them forces a rebuild.
        var configStamp = ctx.Config.DpsDecimalPlaces |
                          (ctx.Config.DamageDecimalPlaces << 4) |
                          (ctx.Config.PercentDecimalPlaces << 8) |
                          (ctx.Config.AutoUnitConversion ? 1 << 12 : 0);
        // A first resolve for this name or changed settings rebuilds even when every value
        // matches.
        var valuesChanged = cache.Resolved == null || cache.ConfigStamp != configStamp;

        var tagIndex = 0;
        foreach (var segment in _segments)
        {
            if (segment.Tag == null) continue;

            // Every tag is resolved on every call; only formatting and string building are skipped
            // when nothing changed.
            var value = segment.Tag.Resolve(in ctx);
            if (!valuesChanged && !value.SameAs(cache.Values[tagIndex])) valuesChanged = true;
            cache.Scratch[tagIndex++] = value;
        }

        // Reuses the cached string and runs; RunCount is zero when the last build had no colored
        // run.
        if (!valuesChanged)
        {
            runs = new TagRunList(cache.Runs, cache.RunCount);
            return cache.Resolved!;
        }

        (cache.Values, cache.Scratch) = (cache.Scratch, cache.Values);
        // After the swap, Values holds this call's results and Scratch the previous ones for the
        // next call to overwrite, so no arrays are allocated.
        cache.ConfigStamp = configStamp;

        _builder.Clear();

        var runCount = 0;
        var currentColor = 0u;
        var runStart = 0;
        var anyColored = false;

        tagIndex = 0;
        foreach (var segment in _segments)
        {
            string text;
            uint color;
            if (segment.Tag == null)
            {
                text = segment.Literal!;
                color = TagColors.None;
            }
            else
            {
                ref readonly var value = ref cache.Values[tagIndex++];
                text = Format(in value, segment.Style, segment.Decimals, ctx.Config);
                color = value.Color;
            }

            // A color change closes the pending run only if it has text, so a tag at the start
            // opens its run at offset 0. Example: "DPS {rdpsD}!" with a positive gap of 12 gives
            // runs "DPS " None, "12" Positive, "!" None.
            if (_hasColorTags && color != currentColor && runCount < _runStarts.Length - 1)
            {
                if (_builder.Length > runStart)
                {
                    _runStarts[runCount] = runStart;
                    _runEnds[runCount] = _builder.Length;
                    _runColors[runCount] = currentColor;
                    anyColored |= currentColor != TagColors.None;
                    runCount++;
                }

                runStart = _builder.Length;
                currentColor = color;
            }

            _builder.Append(text);
        }

        // The trailing run goes into the slot kept free above.
        if (_hasColorTags && _builder.Length > runStart && runCount < _runStarts.Length)
        {
            _runStarts[runCount] = runStart;
            _runEnds[runCount] = _builder.Length;
            _runColors[runCount] = currentColor;
            anyColored |= currentColor != TagColors.None;
            runCount++;
        }

        cache.Resolved = _builder.ToString();

        // When no run is colored no runs are reported, so callers can draw the text in one piece.
        if (!anyColored)
        {
            cache.RunCount = 0;
            return cache.Resolved;
        }

        // The run array is allocated once per row and reused; each run's text is cut from the
        // resolved string.
        cache.Runs ??= new TagRun[_runStarts.Length];
        for (var i = 0; i < runCount; i++)
        {
            cache.Runs[i] = new TagRun(
                cache.Resolved.Substring(_runStarts[i], _runEnds[i] - _runStarts[i]),
                _runColors[i]);
        }

        cache.RunCount = runCount;
        runs = new TagRunList(cache.Runs, runCount);
        return cache.Resolved;
    }

    /// <summary>
    /// Text values ignore the style. Explicit decimals override the config defaults, Percent uses
    /// the percent setting and appends a percent sign, and Raw uses double.ToString with the
    /// current culture.
    /// </summary>
    private static string Format(in TagValue value, FormatStyle style,
        sbyte decimals, Configuration config)
    {
        if (value.Kind == TagKind.Text) return value.Text ?? "";

        return style switch
        {
            FormatStyle.Scaled => TagFormatting.FormatScaled(
                value.Number, decimals >= 0 ? decimals : TagFormatting.DefaultDecimals(value.Kind, config),
                config.AutoUnitConversion),
            FormatStyle.Fixed => TagFormatting.FormatFixed(
                value.Number, decimals >= 0 ? decimals : TagFormatting.DefaultDecimals(value.Kind, config)),
            FormatStyle.Percent => TagFormatting.FormatFixed(
                value.Number, decimals >= 0 ? decimals : config.PercentDecimalPlaces) + "%",
            FormatStyle.Raw => value.Number.ToString(),
            _ => TagFormatting.FormatDefault(in value, config),
        };
    }

    /// <summary>
    /// Either a literal with a null Tag or a tag with its parsed style; Decimals -1 means no
    /// explicit count.
    /// </summary>
    private readonly struct Segment
    {
        public readonly string? Literal;

        public readonly TagDefinition? Tag;

        public readonly FormatStyle Style;

        public readonly sbyte Decimals;

        public Segment(string literal)
        {
            Literal = literal;
            Tag = null;
            Style = FormatStyle.KindDefault;
            Decimals = -1;
        }

        public Segment(TagDefinition tag, FormatStyle style, sbyte decimals)
        {
            Literal = null;
            Tag = tag;
            Style = style;
            Decimals = decimals;
        }
    }

    /// <summary>
    /// Values holds the tag values behind Resolved, Scratch receives the next call's values, and
    /// Runs with RunCount describe Resolved's colored runs.
    /// </summary>
    private sealed class RowCache
    {
        public TagValue[] Values;

        public TagValue[] Scratch;

        public string? Resolved;

        public int ConfigStamp;

        public TagRun[]? Runs;

        public int RunCount;

        public RowCache(int tagCount)
        {
            Values = new TagValue[tagCount];
            Scratch = new TagValue[tagCount];
        }
    }

    private enum FormatStyle : byte { KindDefault, Scaled, Fixed, Percent, Raw }
}

/// <summary>
/// Process-wide template cache with least-recently-used eviction over a plain Dictionary, so calls
/// must not run concurrently.
/// </summary>
public static class TagTemplateCache
{
    private const int MaxEntries = 256;

    private sealed class Entry
    {
        public readonly TagTemplate Template;

        /// <summary>
        /// Counter value at this template's last Get; higher means more recent.
        /// </summary>
        public long LastUse;

        public Entry(TagTemplate template, long lastUse)
        {
            Template = template;
            LastUse = lastUse;
        }
    }

    private static readonly Dictionary<string, Entry> Cache = new(StringComparer.Ordinal);
    private static long _useCounter;

    public static TagTemplate Get(string template)
    {
        var key = template ?? "";

        if (Cache.TryGetValue(key, out var cached))
        {
            cached.LastUse = ++_useCounter;
            return cached.Template;
        }

        // Eviction starts at 257 entries, removes the 128 oldest and leaves 130 once the new entry
        // is added.
        if (Cache.Count > MaxEntries) EvictLeastRecentlyUsedHalf();

        var entry = new Entry(TagTemplate.Compile(key), ++_useCounter);
        Cache[key] = entry;
        return entry.Template;
    }

    private static void EvictLeastRecentlyUsedHalf()
    {
        var entries = new KeyValuePair<string, Entry>[Cache.Count];
        ((IDictionary<string, Entry>)Cache).CopyTo(entries, 0);
        // Ascending LastUse puts the least recently used templates in the front half.
        Array.Sort(entries, static (a, b) => a.Value.LastUse.CompareTo(b.Value.LastUse));

        var evictCount = entries.Length / 2;
        for (var i = 0; i < evictCount; i++)
            Cache.Remove(entries[i].Key);
    }
}
