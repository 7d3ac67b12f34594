namespace Controls;

/// <summary>
/// One cell that a grid's data source answers with: the content shown at (rowId, colId).
/// </summary>
public readonly record struct SuperGridBoxCell(int rowId, int colId, object content);
