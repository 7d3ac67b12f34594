namespace Da.Shared
{
    /// <summary>A folder or XER file of the dataset screen's tree.</summary>
    public interface IOpenedDatasetNode
    {
        /// <summary>The node's id, unique among the nodes and snapshots of the tree.</summary>
        int Id { get; }
    }
}
