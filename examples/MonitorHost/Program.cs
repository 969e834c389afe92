/*
 * Runs the monitoring service in a console, with the console as its only client. It puts a console
 * trace listener, the plug-in manager and client tracking in place, starts HwMonitoring and counts
 * itself as a client. It prints monitor values from the Monitor event until Enter is pressed, then
 * prints one final reading of every monitor and shuts down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Intel.PerfTune.Monitoring;
using Intel.PerfTune.Plugins;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.RemotingServer;
using Intel.Utilities;

namespace Intel.PerfTune.MonitorHost
{
    /// <summary>
    /// Does the remoting server's part around HwMonitoring, with one client: this console.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            RemotingClientTracking clientTracking = new RemotingClientTracking();
            IoC.Register<IPluginManager>(new PluginManager(AppContext.BaseDirectory));
            // Both registrations go into the IoC registry before HwMonitoring is created and
            // initialized, in the same order the tests use.
            IoC.Register<IRemotingClientTracking>(clientTracking);

            IHwMonitoringControl control = new HwMonitoring();
            control.Initialize();
            clientTracking.RegisterClient();

            IMonitoring monitoring = (IMonitoring)control;
            List<MonitorID> monitors = monitoring.Monitors.Select(monitor => monitor.ID).ToList();
            Console.WriteLine("Monitors: " + string.Join(", ", monitors));
            try
            {
                monitoring.Monitor += PrintValues;
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                PrintValues(monitoring, monitoring.GetMonitorValues(monitors));
                monitoring.Monitor -= PrintValues;
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine(ex.Message);
            }

            // The client leaves before monitoring stops, and the catch above lets this shutdown
            // run after an ArgumentException too.
            clientTracking.UnregisterClient();
            control.StopHwMonitoring();
        }

        static void PrintValues(object sender, MonitorEventArgs args)
        {
            foreach (KeyValuePair<MonitorID, IValue> value in args.Values)
            {
                Console.WriteLine("{0} = {1}", value.Key, value.Value.ID);
            }
        }
    }
}
