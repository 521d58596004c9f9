using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Darkroom.Ui;

/// <summary>Rows of text under headings, the columns sharing the width by their weights.</summary>
public sealed class Table : Grid
{
    private readonly (string Header, double Weight, bool Right)[] _columns;

    /// <summary><c>Right</c> aligns a column's text to the right.</summary>
    public Table((string Header, double Weight, bool Right)[] columns)
    {
        _columns = columns;
        foreach (var c in columns) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Weight, GridUnitType.Star) });
    }

    /// <summary>Puts the rows in place of the old ones, each cell in the colour asked of <paramref name="colour"/>.</summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush> colour, string emptyText)
    {
        Children.Clear();
        RowDefinitions.Clear();
        for (var c = 0; c < _columns.Length; c++) Cell(0, c, _columns[c].Header, Kit.Dim, true);
        for (var r = 0; r < rows.Count; r++)
            for (var c = 0; c < _columns.Length; c++) Cell(r + 1, c, rows[r][c], colour(r, c), false);
        if (rows.Count == 0) SetColumnSpan(Cell(1, 0, emptyText, Kit.Faint, false), _columns.Length);
    }

    private TextBlock Cell(int row, int column, string text, Brush colour, bool strong)
    {
        while (RowDefinitions.Count <= row) RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var cell = Kit.T(text, 12.5, colour, strong, wrap: true);
        cell.Margin = new Thickness(0, 3, 12, 3);
        cell.TextAlignment = _columns[column].Right ? TextAlignment.Right : TextAlignment.Left;
        SetRow(cell, row);
        SetColumn(cell, column);
        Children.Add(cell);
        return cell;
    }
}
