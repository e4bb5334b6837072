namespace Battery_Insider
{
    /// <summary>
    /// Holds an inclusive-looking byte range; the constructor does not check that min is no greater
    /// than max.
    /// </summary>
    public class EventRangeMinMax
    {
        public byte min;
        public byte max;

        public EventRangeMinMax(byte min, byte max)
        {
            this.min = min;
            this.max = max;
        }
    }
}
