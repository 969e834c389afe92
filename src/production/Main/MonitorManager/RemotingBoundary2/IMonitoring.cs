/*
 * Client-facing monitoring contract: list the monitors, read chosen ones once, receive every
 * monitor through the Monitor event, or register a callback for chosen monitors, optionally with
 * an interval, and unregister it.
 */
using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The hardware monitoring service as remoting clients see it.
    /// </summary>
    public interface IMonitoring
    {
        event EventHandler<MonitorEventArgs> Monitor;

        MonitorEventArgs GetMonitorValues(IList<MonitorID> monitors);

        IList<IMonitor> Monitors { get; }

        void Register(IList<MonitorID> monitors, EventHandler<MonitorEventArgs> callback);

        void Register(IList<MonitorID> monitors, EventHandler<MonitorEventArgs> callback, TimeSpan interval);

        void Unregister(IList<MonitorID> monitors, EventHandler<MonitorEventArgs> callback);
    }
}
