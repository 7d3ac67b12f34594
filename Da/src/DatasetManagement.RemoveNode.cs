using System;
using System.Linq;
using System.Collections.Generic;

using Da.Shared;

namespace Da;

public static partial class DatasetManagement
{
    /// <summary>
    /// Returns a mapper that yields the pruned node, or null when the node itself is dropped; every
    /// dropped id is added to removedIds.
    /// </summary>
    static Func<IOpenedDatasetNode, IOpenedDatasetNode?> removeOpenedDataset(int id, HashSet<int> removedIds)
    {
        IOpenedDatasetNode? Go(IOpenedDatasetNode node)
        {
            if (node is OpenedFolder f)
            {
                if (f.id == id)
                {
                    dqp(removedIds, node);
                    return null;
                }
                else
                {
                    // Nulls from dropped children are filtered out, so a folder whose children
                    // were all dropped ends up with zero and is removed as well. A folder that was
                    // empty before stays.
                    var dsl = f.children.Select(Go).OfType<IOpenedDatasetNode>().ToArray();
                    if (dsl.Length == 0 && f.children.Length > 0)
                    {
                        removedIds.Add(f.id); // remove the folder itself if there are no leafs left
                        return null;
                    }
                    else
                        return new OpenedFolder(f.id, f.path, f.label, dsl);
                }
            }
            else if (node is OpenedXerFile x)
            {
                if (x.id == id)
                {
                    dqp(removedIds, node);
                    return null;
                }
                else
                {
                    // Only the first snapshot matching id is cut out of the file's snapshots array.
                    var i = Array.FindIndex(x.snapshots, y => y.id == id);
                    if (i >= 0)
                    {
                        removedIds.Add(id);
                        return new OpenedXerFile(x.id, x.path, x.label, removeAt(i, x.snapshots));
                    }
                    else
                        return node;
                }
            }

            // Reached only for node kinds other than OpenedFolder and OpenedXerFile.
            throw new Exception("impossible");
        }

        return Go;
    }
}
