namespace Controls
{
    /// <summary>
    /// The mediator of a VirtualItemsControl. That control does nothing yet, so neither does this.
    /// </summary>
    public interface IVirtualItemsMediator
    {
    }
}
