namespace CrowdControl
{
    /// <summary>An effect: runs one request and returns its outcome.</summary>
    public delegate CrowdResponse CrowdDelegate(ControlClient client, CrowdRequest req);

    public class CrowdDelegates
    {
    }
}
