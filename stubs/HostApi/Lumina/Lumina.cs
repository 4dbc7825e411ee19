// Stands in for Lumina's excel sheets and strings: ExcelSheet<T> reads its rows from a small CSV file under
// sheets/ (header line, then RowId and the columns the plugin reads), RowRef<T> looks a row up by id.
using System.Collections.Concurrent;
using Lumina.Text.ReadOnly;

namespace Lumina.Excel
{
    public interface IExcelRow<T> where T : struct
    {
        uint RowId { get; }

        /// <summary>The CSV file name under sheets/, without extension.</summary>
        static abstract string SheetName { get; }

        /// <summary>Builds a row from the CSV columns by header name.</summary>
        static abstract T FromColumns(uint rowId, IReadOnlyDictionary<string, string> columns);
    }

    public sealed class ExcelSheet<T> : IEnumerable<T> where T : struct, IExcelRow<T>
    {
        private static readonly ConcurrentDictionary<Type, ExcelSheet<T>> Loaded = new();
        private readonly Dictionary<uint, T> _rows = new();

        private ExcelSheet(string path)
        {
            var lines = File.ReadAllLines(path);
            var header = lines[0].Split(',');
            foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
            {
                var cells = line.Split(',');
                var columns = new Dictionary<string, string>();
                for (var i = 0; i < header.Length && i < cells.Length; i++)
                    columns[header[i]] = cells[i];
                var rowId = uint.Parse(cells[0]);
                _rows[rowId] = T.FromColumns(rowId, columns);
            }
        }

        /// <summary>The sheet read from sheets/&lt;SheetName&gt;.csv next to this assembly.</summary>
        public static ExcelSheet<T> Load() => Loaded.GetOrAdd(typeof(T), _ => new ExcelSheet<T>(
            Path.Combine(Path.GetDirectoryName(typeof(ExcelSheet<T>).Assembly.Location)!, "sheets", T.SheetName + ".csv")));

        public int Count => _rows.Count;

        public bool TryGetRow(uint rowId, out T row) => _rows.TryGetValue(rowId, out row);

        public T GetRow(uint rowId) => _rows.TryGetValue(rowId, out var row) ? row : throw new ArgumentOutOfRangeException(nameof(rowId), $"{T.SheetName} has no row {rowId}");

        public T? GetRowOrDefault(uint rowId) => _rows.TryGetValue(rowId, out var row) ? row : null;

        public IEnumerator<T> GetEnumerator() => _rows.Values.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public readonly struct RowRef<T>(uint rowId) where T : struct, IExcelRow<T>
    {
        public uint RowId { get; } = rowId;
        public bool IsValid => ExcelSheet<T>.Load().TryGetRow(RowId, out _);
        public T Value => ExcelSheet<T>.Load().GetRow(RowId);
        public T? ValueNullable => ExcelSheet<T>.Load().GetRowOrDefault(RowId);
    }
}

namespace Lumina.Excel.Sheets
{
    public readonly struct Action(uint rowId, ReadOnlySeString name) : IExcelRow<Action>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Name { get; } = name;

        public static string SheetName => "Action";

        public static Action FromColumns(uint rowId, IReadOnlyDictionary<string, string> columns) => new(rowId, columns["Name"]);
    }

    public readonly struct ClassJob(uint rowId, ReadOnlySeString abbreviation, ReadOnlySeString name) : IExcelRow<ClassJob>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Abbreviation { get; } = abbreviation;
        public ReadOnlySeString Name { get; } = name;

        public static string SheetName => "ClassJob";

        public static ClassJob FromColumns(uint rowId, IReadOnlyDictionary<string, string> columns) => new(rowId, columns["Abbreviation"], columns["Name"]);
    }

    public readonly struct Status(uint rowId, ReadOnlySeString name) : IExcelRow<Status>
    {
        public uint RowId { get; } = rowId;
        public ReadOnlySeString Name { get; } = name;

        public static string SheetName => "Status";

        public static Status FromColumns(uint rowId, IReadOnlyDictionary<string, string> columns) => new(rowId, columns["Name"]);
    }
}

namespace Lumina.Text.ReadOnly
{
    public readonly struct ReadOnlySeString(string? text)
    {
        private readonly string? _text = text;

        public string ExtractText() => _text ?? string.Empty;

        public bool IsEmpty => string.IsNullOrEmpty(_text);

        public override string ToString() => ExtractText();

        public static implicit operator ReadOnlySeString(string? text) => new(text);
    }
}
