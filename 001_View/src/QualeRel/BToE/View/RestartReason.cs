namespace QualeRel.BToE.View
{
    /// <summary>
    /// Why the program restarted itself; the first restart argument.
    /// </summary>
    public enum RestartReason
    {
        Manual,
        MemoryLimit,
        OperationTimeout
    }
}
