using RDR2;


namespace ExampleScript
{
    /// <summary>
    /// Mutable record for one timed effect; fields are public so callers update dur and paused in
    /// place.
    /// </summary>
    public class TimerEntry
    {
        public string code;
        public int dur;
        public int id;
        public bool paused;

        public TimerEntry(int i, string c, int d) { id = i; code = c; dur = d; }
    }

}
