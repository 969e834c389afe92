// Stand-in for the hardware monitoring plug-in: the real one reads the processor's sensors through a driver,
// this one reads each sensor from a file of the folder that SENSOR_DIR names (file name = monitor, text = reading).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Intel.PerfTune.Monitoring;
using Intel.PerfTune.RemotingBoundary2;

namespace SensorMonitors
{
    public sealed class SensorMonitoring : IMonitoringImpl
    {
        private sealed class SensorMonitor : IMonitor
        {
            public SensorMonitor(MonitorID id)
            {
                ID = id;
            }

            public MonitorID ID { get; private set; }
        }

        private readonly string sensorDir = Environment.GetEnvironmentVariable("SENSOR_DIR");

        /// <summary>
        /// Whether HwMonitoring has suspended this plug-in.
        /// </summary>
        public bool Suspended { get; private set; }

        public IDictionary<IMonitor, ValueID> AvailableMonitors
        {
            get
            {
                return Directory.GetFiles(sensorDir).ToDictionary(path => (IMonitor)new SensorMonitor(new MonitorID(Path.GetFileName(path))), ReadSensor);
            }
        }

        public void ReadMonitorValue(IList<MonitorID> monitors, Action<IMonitoringImpl, MonitorID, ValueID> callback)
        {
            foreach (MonitorID monitor in monitors)
            {
                ValueID reading = ReadSensor(Path.Combine(sensorDir, monitor.ToString()));
                if (reading != null)
                {
                    callback(this, monitor, reading);
                }
            }
        }

        public void NotifyMonitorImplSuspend()
        {
            Suspended = true;
        }

        public void NotifyMonitorImplResume()
        {
            Suspended = false;
        }

        // A file caught half written holds no number: that read gives no reading.
        private static ValueID ReadSensor(string path)
        {
            double reading;
            return double.TryParse(File.ReadAllText(path), NumberStyles.Float, CultureInfo.InvariantCulture, out reading) ? new ValueID(reading) : null;
        }
    }
}
