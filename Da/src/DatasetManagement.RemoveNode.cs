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
        IOpenedDatasetNode? prune(IOpenedDatasetNode node)
        {
            if (node is OpenedFolder folder)
            {
                if (folder.id == id)
                {
                    addNodeIds(removedIds, node);
                    return null;
                }
                else
                {
                    // Nulls from dropped children are filtered out, so a folder whose children
                    // were all dropped ends up with zero and is removed as well. A folder that was
                    // empty before stays.
                    var children = folder.children.Select(prune).OfType<IOpenedDatasetNode>().ToArray();
                    if (children.Length == 0 && folder.children.Length > 0)
                    {
                        removedIds.Add(folder.id); // remove the folder itself if there are no leafs left
                        return null;
                    }
                    else
                        return new OpenedFolder(folder.id, folder.path, folder.label, children);
                }
            }
            else if (node is OpenedXerFile xerFile)
            {
                if (xerFile.id == id)
                {
                    addNodeIds(removedIds, node);
                    return null;
                }
                else
                {
                    // Only the first snapshot matching id is cut out of the file's snapshots array.
                    var snapshotIdx = Array.FindIndex(xerFile.snapshots, snapshot => snapshot.id == id);
                    if (snapshotIdx >= 0)
                    {
                        removedIds.Add(id);
                        return new OpenedXerFile(xerFile.id, xerFile.path, xerFile.label, removeAt(snapshotIdx, xerFile.snapshots));
                    }
                    else
                        return node;
                }
            }

            // Reached only for node kinds other than OpenedFolder and OpenedXerFile.
            throw new Exception("impossible");
        }

        return prune;
    }
}
