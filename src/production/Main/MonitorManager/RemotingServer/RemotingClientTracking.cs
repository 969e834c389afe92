/*
 * Counts registered remoting clients under one lock. It raises RemotingClientPresent when the
 * count goes from zero to one and AllClientsUnregistered when it falls back to zero.
 * AtomicSubscribe takes the same lock, so a subscriber reads the count and joins both events with
 * no transition slipping in between.
 */
using System;

namespace Intel.PerfTune.RemotingServer
{
    /// <summary>
    /// Counts the remoting clients, telling when the first arrives and when the last leaves.
    /// </summary>
    public sealed class RemotingClientTracking : IRemotingClientTracking
    {
        private readonly object syncLock = new object();
        private int clientCount;

        public event EventHandler AllClientsUnregistered;

        public event EventHandler RemotingClientPresent;

        public int AtomicSubscribe(EventHandler allClientsUnregistered, EventHandler remotingClientPresent)
        {
            lock (syncLock)
            {
                AllClientsUnregistered += allClientsUnregistered;
                RemotingClientPresent += remotingClientPresent;
                return clientCount;
            }
        }

        public void RegisterClient()
        {
            lock (syncLock)
            {
                clientCount++;
                if (clientCount == 1)
                {
                    RemotingClientPresent?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void UnregisterClient()
        {
            lock (syncLock)
            {
                // A step from 2 to 1 stays silent and only 1 to 0 fires; handlers run while the
                // lock is held.
                clientCount--;
                if (clientCount == 0)
                {
                    AllClientsUnregistered?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
