namespace CrowdControl
{
    /// <summary>What AcceptIncomingEffect did with a request that arrived from the app.</summary>
    public enum IncomingEffectDisposition
    {
        Queued,
        DuplicateRetry,
        DeferredRetry,
        AlreadyCompleted
    }
}
