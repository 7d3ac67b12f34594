namespace Controls;

/// <summary>
/// What the grid hands a row to lay out one cell: the column, the content, the template id
/// (null: content shown as it is), the cell's extent in X across the whole grid, and whether
/// the column is frozen at the left (frozen cells ignore the horizontal viewport).
/// </summary>
public readonly record struct SuperGridRowCellInfo(int colId, object content, int? templateId, CoordinateInterval extentX, bool isFrozen);
