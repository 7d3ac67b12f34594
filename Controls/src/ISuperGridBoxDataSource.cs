/*
 * Declares a source that returns grid cells for requested row and column index lists.
 */
using System.Collections.Generic;

namespace Controls
{
    public interface ISuperGridBoxDataSource
    {
        IReadOnlyCollection<SuperGridBoxCell> GetGridCells(IReadOnlyList<int> rows, IReadOnlyList<int> cols);
    }
}
