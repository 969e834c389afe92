namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A hardware monitor of the platform.
    /// </summary>
    public interface IMonitor
    {
        /// <summary>
        /// Two monitors are the same when their IDs have the same name.
        /// </summary>
        MonitorID ID { get; }
    }
}
