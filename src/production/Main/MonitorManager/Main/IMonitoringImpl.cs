using System;
using System.Collections.Generic;

using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Monitoring
{
    /// <summary>
    /// A hardware monitoring plug-in.
    /// </summary>
    public interface IMonitoringImpl
    {
        /// <summary>
        /// Each monitor of the plug-in with its current reading.
        /// </summary>
        IDictionary<IMonitor, ValueID> AvailableMonitors { get; }

        /// <summary>
        /// Reads the monitors, calling the callback once for each monitor read.
        /// </summary>
        void ReadMonitorValue(IList<MonitorID> monitors, Action<IMonitoringImpl, MonitorID, ValueID> callback);

        /// <summary>
        /// The tests expect the plug-in suspended while no client is registered and resumed once
        /// one is.
        /// </summary>
        void NotifyMonitorImplSuspend();

        void NotifyMonitorImplResume();
    }
}
