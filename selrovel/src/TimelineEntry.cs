/*
 * Pairs a float time with an integer mode for timelines.
 */
namespace selrovel
{
    public class TimelineEntry
    {
        public float time { get; set; }
        public int mode { get; set; }
    }
}
