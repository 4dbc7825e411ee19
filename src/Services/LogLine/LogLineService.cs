using Dalamud.Plugin.Services;
using RentaRia.Services.LogParsing;

namespace RentaRia.Services.LogLine;

/// <summary>
/// Splits IINACT log lines and hands each type to its parser.
/// </summary>
public class LogLineService
{
    private readonly Type00ChatParser _type00;
    private readonly Type03CombatantParser _type03;
    private readonly Type21_22AbilityCastParser _type21_22;
    private readonly Type24HotDotParser _type24;
    private readonly Type25DeathParser _type25;
    private readonly Type26_30StatusParser _type26_30;
    private readonly Type38_39HpParser _type38_39;

    public LogLineService(Configuration config, IPluginLog log, LogParsingContext context)
    {
        _type00 = new Type00ChatParser(config, log, context);
        _type03 = new Type03CombatantParser(config, log, context);
        _type21_22 = new Type21_22AbilityCastParser(config, log, context);
        _type24 = new Type24HotDotParser(config, log, context);
        _type25 = new Type25DeathParser(config, log, context);
        _type26_30 = new Type26_30StatusParser(config, log, context);
        _type38_39 = new Type38_39HpParser(config, log, context);
    }

    public Type00ChatParser GetType00Parser() => _type00;

    public Type21_22AbilityCastParser GetType21_22Parser() => _type21_22;

    public void ProcessLogLine(string logLine)
    {
        if (string.IsNullOrEmpty(logLine))
            return;

        var parts = logLine.Split('|');

        switch (parts[0])
        {
            case "00":
                _type00.Parse(parts, logLine);
                break;
            case "03":
                _type03.Parse(parts);
                break;
            case "21":
            case "22":
                _type21_22.Parse(parts);
                break;
            case "24":
                _type24.Parse(parts);
                break;
            case "25":
                _type25.Parse(parts);
                break;
            case "26":
            case "30":
                _type26_30.Parse(parts);
                break;
            // 37 (effect result) carries the same HP/shield fields as 38
            case "37":
            case "38":
            case "39":
                _type38_39.Parse(parts);
                break;
        }
    }

    /// <summary>
    /// Retries DoT/HoT ticks that were waiting for an allowance.
    /// </summary>
    public void ProcessPendingEstimations() => _type24.ProcessPendingEstimations();

    public void ClearPendingEstimations() => _type24.ClearPendingEstimations();
}
