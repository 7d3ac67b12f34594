/*
 * Declares a source that supplies row data contexts on demand for given rows and is notified when
 * contexts are hidden.
 */
using System.Collections.Generic;

namespace Controls
{
    public interface ISuperListBoxDynamicDataContextSource
    {
        IReadOnlyCollection<SuperListBoxRowDataContext> GetDataContexts(IReadOnlyCollection<int> rows);
        void OnDataContextsHidden(IReadOnlyCollection<SuperListBoxRowDataContext> dataContexts);
    }
}
