namespace ParallelReader.Lib
{
    /// <summary>
    /// Where a component or a document stands; a new one starts Uninitialized.
    /// </summary>
    public enum ComponentStatus
    {
        Uninitialized,
        Reconfigured,
        Initialized,
        Outdated,
        HTMLRequiresUpdate
    }
}
