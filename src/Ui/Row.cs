/*
 * Holds an array of items and a column count, both set at construction.
 */
using Darkroom.Core;

namespace Darkroom.Ui;

public sealed class Row
{
    public Row(Item[] items, int columns)
    {
        Items = items;
        Columns = columns;
    }

    public Item[] Items { get; }

    public int Columns { get; }
}
