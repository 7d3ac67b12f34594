/*
 * Declares a grid row contract: a settable row id, cell add, update and removal keyed by column
 * id, and horizontal viewport updates.
 */
using System.Collections.Generic;

namespace Controls
{
    public interface ISuperGridBoxRow
    {
        int RowId { get; set; }

        void AddOrUpdateCells(IReadOnlyCollection<SuperGridRowCellInfo> cells);
        void UpdateCellContent(int colId, object content);
        void RemoveCells(IReadOnlyCollection<int> colIds);
        void RemoveAllCells();
        void UpdateViewportX(CoordinateInterval viewport);
    }
}
