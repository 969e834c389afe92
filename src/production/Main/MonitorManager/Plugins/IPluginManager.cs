/*
 * Supplies the monitoring plug-in instances that have been loaded.
 */
using System.Collections.Generic;

using Intel.PerfTune.Monitoring;

namespace Intel.PerfTune.Plugins
{
    public interface IPluginManager
    {
        IEnumerable<IMonitoringImpl> Monitors { get; }
    }
}
