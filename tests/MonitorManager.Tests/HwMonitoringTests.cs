/*
 * Drives HwMonitoring end to end with the file-backed SensorMonitoring plug-in. Each test gets a
 * fresh temporary folder holding CpuTemp 45 and CoreClock 3400 and points SENSOR_DIR at it. It
 * then registers a new PluginManager and client tracker in IoC and initializes its own
 * HwMonitoring, which Dispose stops. Tests add clients through the tracker and act through
 * IMonitoring, polling with WaitUntil wherever delivery happens on another thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Intel.PerfTune.Plugins;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.RemotingServer;
using Intel.Utilities;
using SensorMonitors;
using Xunit;

namespace Intel.PerfTune.Monitoring.Tests
{
    // One class, so that no two tests run at once against the static IoC registry.
    public sealed class HwMonitoringTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one class instance per test, so each test writes into a folder no other
        /// test sees.
        /// </summary>
        private readonly string sensorDir = Directory.CreateTempSubdirectory().FullName;
        private readonly RemotingClientTracking clientTracking = new RemotingClientTracking();
        private readonly IHwMonitoringControl control = new HwMonitoring();
        private readonly IMonitoring monitoring;
        private readonly SensorMonitoring sensors;
        private readonly IList<MonitorID> cpuTemp = new List<MonitorID> { new MonitorID("CpuTemp") };

        public HwMonitoringTests()
        {
            File.WriteAllText(Path.Combine(sensorDir, "CpuTemp"), "45");
            File.WriteAllText(Path.Combine(sensorDir, "CoreClock"), "3400");
            // Must come before PluginManager, because SensorMonitoring reads SENSOR_DIR in a field
            // initializer when PluginManager creates the instance.
            Environment.SetEnvironmentVariable("SENSOR_DIR", sensorDir);
            PluginManager pluginManager = new PluginManager(AppContext.BaseDirectory);
            IoC.Register<IPluginManager>(pluginManager);
            // Both go in before Initialize; IoC keeps one instance per type, so these replace
            // whatever an earlier test registered.
            IoC.Register<IRemotingClientTracking>(clientTracking);
            control.Initialize();
            monitoring = (IMonitoring)control;
            // Single throws unless exactly one SensorMonitoring was loaded from the output folder.
            sensors = pluginManager.Monitors.OfType<SensorMonitoring>().Single();
        }

        public void Dispose()
        {
            control.StopHwMonitoring();
        }

        /// <summary>
        /// The condition is checked before each timeout check, so a condition met during the last
        /// 50 ms sleep still passes; otherwise the test fails after 10 seconds.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(10), "Timed out waiting.");
                Thread.Sleep(50);
            }
        }

        private static string Reading(MonitorEventArgs args, string monitor)
        {
            return args.Values[new MonitorID(monitor)].ID.ToString();
        }

        [Fact]
        public void ClientsArrivingAndLeavingResumeAndSuspendThePlugin()
        {
            // Before any client arrives the plug-in is expected to be suspended; the first arrival
            // resumes it and the last departure suspends it again.
            Assert.True(sensors.Suspended);
            clientTracking.RegisterClient();
            Assert.False(sensors.Suspended);
            clientTracking.UnregisterClient();
            Assert.True(sensors.Suspended);
        }

        [Fact]
        public void MonitorsListsOneMonitorPerSensor()
        {
            // Sorted before comparing, so the order of Monitors does not matter.
            Assert.Equal(new[] { "CoreClock", "CpuTemp" }, monitoring.Monitors.Select(monitor => monitor.ID.ToString()).OrderBy(name => name));
        }

        [Fact]
        public void GetMonitorValuesGivesEachReadingOnceAndFollowsTheSensor()
        {
            clientTracking.RegisterClient();
            // Four IDs with CpuTemp twice give three entries: the result is keyed by MonitorID and
            // the two CpuTemp IDs compare equal, while the unknown FanSpeed still gets an entry
            // holding null.
            MonitorEventArgs values = monitoring.GetMonitorValues(new List<MonitorID> { new MonitorID("CpuTemp"), new MonitorID("CoreClock"), new MonitorID("CpuTemp"), new MonitorID("FanSpeed") });
            Assert.Equal(3, values.Values.Count);
            Assert.Equal("45", Reading(values, "CpuTemp"));
            Assert.Equal("3400", Reading(values, "CoreClock"));
            Assert.Null(values.Values[new MonitorID("FanSpeed")]);

            File.WriteAllText(Path.Combine(sensorDir, "CpuTemp"), "60");
            // Polled rather than read once, so the test passes whether the new reading 60 shows at
            // once or only after a later read.
            WaitUntil(() => Reading(monitoring.GetMonitorValues(cpuTemp), "CpuTemp") == "60");
        }

        [Fact]
        public void RegisterCallsBackAtOnceThenEveryIntervalUntilUnregistered()
        {
            clientTracking.RegisterClient();
            ConcurrentQueue<DateTime> calls = new ConcurrentQueue<DateTime>();
            MonitorEventArgs first = null;
            // Declared before it is assigned so the lambda can pass itself to Unregister.
            EventHandler<MonitorEventArgs> callback = null;
            callback = (sender, args) =>
            {
                first = first ?? args;
                calls.Enqueue(DateTime.Now);
                if (calls.Count == 2)
                {
                    // Unregistering inside the second call must end delivery; the three-second
                    // sleep below checks the count stays at 2.
                    monitoring.Unregister(cpuTemp, callback);
                }
            };

            monitoring.Register(cpuTemp, callback, TimeSpan.FromSeconds(1));
            WaitUntil(() => calls.Count == 2);
            Assert.Equal("45", Reading(first, "CpuTemp"));
            // With a 1 s interval the first call comes at once and the second about a second
            // later; 4 s leaves room for scheduling.
            Assert.True(calls.Last() - calls.First() < TimeSpan.FromSeconds(4), "The second call did not follow the interval.");
            Thread.Sleep(3000);
            Assert.Equal(2, calls.Count);

            // A monitor that no plug-in has gets no reading, and the other monitors still come.
            MonitorEventArgs withUnknown = null;
            monitoring.Register(new List<MonitorID> { new MonitorID("FanSpeed"), new MonitorID("CpuTemp") }, (sender, args) => withUnknown = args);
            WaitUntil(() => withUnknown != null);
            Assert.Null(withUnknown.Values[new MonitorID("FanSpeed")].ID);
            Assert.Equal("45", Reading(withUnknown, "CpuTemp"));
        }

        [Fact]
        public void MonitorEventDeliversEveryMonitorUntilRemoved()
        {
            clientTracking.RegisterClient();
            int calls = 0;
            MonitorEventArgs received = null;
            EventHandler<MonitorEventArgs> handler = null;
            handler = (sender, args) =>
            {
                // Counted with Interlocked because the handler runs on another thread; it removes
                // itself on its first call.
                Interlocked.Increment(ref calls);
                monitoring.Monitor -= handler;
                received = args;
            };

            monitoring.Monitor += handler;
            WaitUntil(() => received != null);
            Assert.Equal("45", Reading(received, "CpuTemp"));
            Assert.Equal("3400", Reading(received, "CoreClock"));
            // Seven quiet seconds with the count still at 1 show the removal held.
            Thread.Sleep(7000);
            Assert.Equal(1, calls);

            // Adding and removing while many registrations are due must not deadlock with the registration thread.
            for (int i = 0; i < 2000; i++)
            {
                // Each callback holds its own object, so that each is a registration of its own.
                object target = new object();
                monitoring.Register(cpuTemp, (sender, args) => target.GetHashCode(), TimeSpan.Zero);
            }
            // Adds and removes the handler for three seconds on its own thread, so a deadlock
            // shows as a failed Join instead of a hung test.
            Thread subscriber = new Thread(() =>
            {
                Stopwatch subscribing = Stopwatch.StartNew();
                while (subscribing.Elapsed < TimeSpan.FromSeconds(3))
                {
                    monitoring.Monitor += handler;
                    monitoring.Monitor -= handler;
                }
            });
            subscriber.IsBackground = true;
            subscriber.Start();
            Assert.True(subscriber.Join(TimeSpan.FromSeconds(10)), "Subscribing deadlocked.");
        }

        [Fact]
        public void StoppedMonitoringResumesForNoClient()
        {
            control.StopHwMonitoring();
            clientTracking.RegisterClient();
            Assert.True(sensors.Suspended);
        }

        [Fact]
        public void RegisterAndUnregisterRefuseMissingOrEmptyArguments()
        {
            // Assert.Throws matches the exact type, so the empty-list checks need a plain
            // ArgumentException, not its subclass ArgumentNullException.
            EventHandler<MonitorEventArgs> callback = (sender, args) => { };
            Assert.Throws<ArgumentNullException>(() => monitoring.Register(null, callback));
            Assert.Throws<ArgumentNullException>(() => monitoring.Register(cpuTemp, null));
            Assert.Throws<ArgumentException>(() => monitoring.Register(new List<MonitorID>(), callback));
            Assert.Throws<ArgumentNullException>(() => monitoring.Unregister(null, callback));
            Assert.Throws<ArgumentNullException>(() => monitoring.Unregister(cpuTemp, null));
            Assert.Throws<ArgumentException>(() => monitoring.Unregister(new List<MonitorID>(), callback));
        }

        [Fact]
        public void CallbackThatThrowsIsDropped()
        {
            clientTracking.RegisterClient();
            int calls = 0;
            // The callback throws on its first call; with a 1 s interval, a count still at one
            // after three more seconds shows it was dropped.
            monitoring.Register(cpuTemp, (sender, args) =>
            {
                Interlocked.Increment(ref calls);
                throw new InvalidOperationException();
            }, TimeSpan.FromSeconds(1));

            WaitUntil(() => calls == 1);
            Thread.Sleep(3000);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void ClientTrackingTellsOnlyTheFirstArrivalAndTheLastLeaving()
        {
            RemotingClientTracking tracking = new RemotingClientTracking();
            int present = 0;
            int unregistered = 0;
            tracking.RegisterClient();
            // Subscribing after one registration returns 1, and the new handlers hear only later
            // transitions.
            Assert.Equal(1, tracking.AtomicSubscribe((sender, args) => unregistered++, (sender, args) => present++));

            // Going from 1 to 2 and back to 1 crosses neither edge, so neither event fires.
            tracking.RegisterClient();
            tracking.UnregisterClient();
            Assert.Equal(0, present);
            Assert.Equal(0, unregistered);

            // Falling to 0 fires AllClientsUnregistered once; returning to 1 fires
            // RemotingClientPresent once.
            tracking.UnregisterClient();
            Assert.Equal(1, unregistered);
            tracking.RegisterClient();
            Assert.Equal(1, present);
        }
    }
}
