namespace norbeLix.UI.Controls;

/// <summary>
/// A cell of a ResizableGrid by row and column; equal positions are the same cell.
/// </summary>
public record CellPosition(int Row, int Column);

/// <summary>
/// The rectangle of cells between two corners, given in any order.
/// </summary>
public record CellRange(CellPosition Start, CellPosition End)
{
    public IEnumerable<CellPosition> GetCellsInRange()
    {
        for (var row = Math.Min(Start.Row, End.Row); row <= Math.Max(Start.Row, End.Row); row++)
            for (var column = Math.Min(Start.Column, End.Column); column <= Math.Max(Start.Column, End.Column); column++)
                yield return new CellPosition(row, column);
    }
}

public class CellValueChangedEventArgs(CellPosition position, string newValue) : EventArgs
{
    public CellPosition Position { get; } = position;
    public string NewValue { get; } = newValue;
}
