using System;

namespace Intel.PerfTune.RemotingServer
{
    /// <summary>
    /// A subscriber gets the current count and every later change, with no gap between them.
    /// </summary>
    public interface IRemotingClientTracking
    {
        event EventHandler AllClientsUnregistered;

        event EventHandler RemotingClientPresent;

        /// <summary>
        /// Subscribes both handlers and returns the number of registered clients in one step.
        /// </summary>
        int AtomicSubscribe(EventHandler allClientsUnregistered, EventHandler remotingClientPresent);
    }
}
