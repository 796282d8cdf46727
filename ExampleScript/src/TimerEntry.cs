/*
 * Plain mutable record describing a single timer.
 */
using RDR2;


namespace ExampleScript
{
    public class TimerEntry
    {
        public string code;
        public int dur;
        public int id;
        public bool paused;

        /// <summary>
        /// Paused is not assigned here, so every new entry starts unpaused.
        /// </summary>
        public TimerEntry(int id, string code, int dur) { this.id = id; this.code = code; this.dur = dur; }
    }

}
