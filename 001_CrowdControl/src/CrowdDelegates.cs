namespace CrowdControl
{
    public class CrowdDelegates
    {
    }
}
