/*
 * Start and stop control for hardware monitoring, separate from the IMonitoring queries.
 */
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.Monitoring
{
    public interface IHwMonitoringControl
    {
        void Initialize();
        void StopHwMonitoring();
    }
}
