namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The value of a monitor as a client reads it.
    /// </summary>
    public interface IValue
    {
        /// <summary>
        /// The tests expect null here for a monitor that no plug-in has.
        /// </summary>
        ValueID ID { get; }
    }
}
