/*
 * Formats rows of strings as a padded text table and writes each line through Log.Debug. Rows are
 * collected with AddRow and can be sorted by their first cell. ToConsole then measures each
 * column's widest value, prints an optional centred title bar, the rows, and a closing separator.
 * Column widths live in a field, so they carry over between ToConsole calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellatix.Logging;

namespace DORDEREN;

public class TableString
{
    public readonly struct Row
    {
        public readonly string[] Values;

        public Row(ReadOnlySpan<string> values)
        {
            Values = values.ToArray();
        }

        public Row(string[] values)
        {
            Values = values;
        }
        
        public static Row Create(params ReadOnlySpan<string> values) => new(values);

        public void ToConsole()
        {
            foreach (var v in Values)
            {
                Log.Debug(v);
            }
        }
    }

    private readonly List<Row> _rows = [];
    /// <summary>
    /// Grows to the longest row's length, and widths only ever increase, so a later ToConsole call
    /// starts from earlier widths.
    /// </summary>
    private readonly List<int> _columnWidths = [];

    public void AddRow(params ReadOnlySpan<string> values) => _rows.Add(new Row(values));

    public void ToConsole(string typeName = "")
    {
        // Compute column widths
        foreach (var row in _rows)
        {
            for (var i = 0; i < row.Values.Length; i++)
            {
                if (i >= _columnWidths.Count)
                {
                    _columnWidths.Add(0);
                }

                // For example, "abc" gives width 4, so PadRight leaves one space before the
                // closing bar.
                var width = row.Values[i].Length + 1; // +1 for padding space
                if (width > _columnWidths[i])
                {
                    _columnWidths[i] = width;
                }
            }
        }

        // Compute total width
        var totalWidth = _columnWidths.Sum() + _columnWidths.Count * 3 + 1;

        // The total is 1 only when no column exists: no rows, or only rows without values.
        if (totalWidth == 1)
        {
            Log.Debug($"no {typeName} found");
        }
        else
        {
            var separator = new string('-', _columnWidths.Sum() + _columnWidths.Count * 3 + 1);

            if (!string.IsNullOrEmpty(typeName))
            {
                var center = separator.Length / 2;
                // For example, a 21-dash separator and typeName "Tank" give center 10 and start 10
                // - 2 - 1 = 7.
                var start = Math.Max(0, center - typeName.Length / 2 - 1);

                var result = new System.Text.StringBuilder(separator);
                result.Remove(start, Math.Min(typeName.Length + 2, separator.Length - start));

                if (!typeName.EndsWith('s'))
                {
                    typeName += "s";
                }

                result.Insert(start, " " + typeName.ToUpper() + " ");

                Log.Debug(result.ToString());
            }

            // Print rows
            foreach (var row in _rows)
            {
                var sb = new System.Text.StringBuilder();

                for (var i = 0; i < row.Values.Length; i++)
                {
                    var val = row.Values[i];

                    // Only the first cell opens with "| "; every cell closes with " |", so cells
                    // share one bar between them.
                    switch (i)
                    {
                        case 0:
                            sb.Append("| ");
                            break;
                        case > 0:
                            sb.Append(' ');
                            break;
                    }
                    sb.Append(val.PadRight(_columnWidths[i]));
                    sb.Append(" |");
                }

                Log.Debug(sb.ToString());
            }

            // The closing separator appears only when the title bar was printed.
            if (!string.IsNullOrEmpty(typeName))
            {
                Log.Debug(separator);
            }
        }
    }

    public void AddRow(Row toRow) => _rows.Add(toRow);

    public void Sort()
    {
        // Ordinal comparison sorts by character code, so "Z" comes before "a".
        _rows.Sort((a, b) =>
            string.Compare(a.Values[0], b.Values[0], StringComparison.Ordinal));
    }
}
