/*
 * Collects every hardware monitor offered by the plugin monitoring implementations into one shared
 * table, then runs two background threads over it. The monitoring thread asks each implementation,
 * in batches, to read its due monitors, and stores the answers through a response callback. The
 * registration thread pushes the cached values to subscribed callbacks, each at its own interval.
 * Both threads pause while no remoting client is registered and finish once StopHwMonitoring is
 * called. syncLock guards the monitor table, registrationLock the subscription list, and
 * clientRegistrationLock the suspend and resume transitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.RemotingServer;
using Intel.PerfTune.Instrumentation.Core;
using Intel.Utilities;
using Intel.PerfTune.Plugins;

namespace Intel.PerfTune.Monitoring
{
    // Note that unlike visualization classes, this object is created on the remoting server side, not
    // the client side.  Thus this object is NOT serializable.
    public sealed class HwMonitoring : MarshalByRefObject, IMonitoring, IHwMonitoringControl
    {
        // Class for holding information about monitors we discover
        
        private sealed class MonitorInfo
        {
            public MonitorID ID { get; set; }
            public IMonitor Monitor { get; set; }
            public IMonitoringImpl UnderlyingImpl { get; set; }
            /// <summary>
            /// Seeded with the implementation's initial value in MonitoringImplInit and overwritten
            /// by each read response; callers always get it wrapped in a new Value.
            /// </summary>
            public ValueID CurrentValue { get; set; }
            /// <summary>
            /// The monitoring thread queues a read once this time has passed. Queuing pushes it 10
            /// s ahead, and a read response brings it back to 1 s ahead.
            /// </summary>
            public DateTime NextRead { get; set; }
        }

        // Class for holding information about delay registration
        
        private sealed class DelayRegistrationInfo
        {
            public MonitorID ID { get; set; }
            public TimeSpan UpdateInterval { get; set; }
            /// <summary>
            /// Set to now on Register, so the first callback goes out on the next registration
            /// pass. After each callback it is advanced by UpdateInterval.
            /// </summary>
            public DateTime NextUpdate { get; set; }
            /// <summary>
            /// Together with ID this forms the key: Register keeps at most one entry per (monitor,
            /// callback) pair.
            /// </summary>
            public EventHandler<MonitorEventArgs> Callback { get; set; }
        }
        
        // Class for holding information about an alert registration
        
        private sealed class AlertRegistrationInfo
        {
            public MonitorID ID { get; set; }
            public ValueID AlertValue { get; set; }
            public EventHandler<MonitorEventArgs> Callback { get; set; }
        }
        
        /// <summary>
        /// Retry delay applied when a read is queued. If an implementation never answers, that
        /// monitor is queued again after 10 seconds.
        /// </summary>
        private const double ReadDefaultTime = 10.0;
        /// <summary>
        /// Delay before the next read after a response, and before the first read after
        /// initialization.
        /// </summary>
        private const double ReadStandardTime = 1.0;
        
        /// <summary>
        /// Seconds between callbacks when Register is called without an interval, including through
        /// the Monitor event.
        /// </summary>
        private const double DefaultRegistrationDelay = 5.0;

        object syncLock = new object();
        /// <summary>
        /// Where both locks are held, as in the registration thread, registrationLock is taken
        /// first and syncLock second.
        /// </summary>
        object registrationLock = new object();
        object clientRegistrationLock = new object();
        
        IRemotingClientTracking remotingClientTracking;
        
        // MonitorID -> MonitorInfo = Id, monitor, impl, value, and nextread timeout
        Dictionary<MonitorID, MonitorInfo> initializedMonitors = new Dictionary<MonitorID, MonitorInfo>();
        
        /// <summary>
        /// Starts signaled, so the threads run. Reset when no clients remain, which blocks both
        /// threads at the end of their loop until a client returns or StopHwMonitoring sets it.
        /// </summary>
        ManualResetEvent suspendControlThread = new ManualResetEvent(true);
        List<IMonitoringImpl> monitorImplementations;

        Thread monitorControlThread;
        Thread registrationControlThread;
        /// <summary>
        /// Both threads check this at the top of each pass. Once it is set, each thread exits after
        /// finishing its current pass.
        /// </summary>
        bool stopControlThread;

        List<DelayRegistrationInfo> delayRegistrations = new List<DelayRegistrationInfo>();

        public HwMonitoring()
        {

        }

        /// <summary>
        /// Returning null gives this remoting object no lease expiry, so it is never collected by
        /// the lease manager while it stays registered.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }


        /// <summary>
        /// Intended to run once: it loads the monitors, starts both threads, and only then
        /// subscribes to client notifications. If no clients are present, implementations are
        /// suspended and the threads pause. They may complete one pass before that happens.
        /// </summary>
        public void Initialize()
        {
            Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("MonitorManager Initialize Called");
            IPluginManager pluginManager = IoC.Resolve<IPluginManager>();
            remotingClientTracking = IoC.Resolve<IRemotingClientTracking>();

            monitorImplementations = new List<IMonitoringImpl>(pluginManager.Monitors);
            lock (syncLock)
            {
                foreach (var impl in monitorImplementations)
                {
                    Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("HwMonitoring: Initializing {0} implementation.", impl.ToString());
                    MonitoringImplInit(impl, impl.AvailableMonitors);
                }
            }

            monitorControlThread = new Thread(new ThreadStart(MonitoringControlProcedure));
            registrationControlThread = new Thread(new ThreadStart(RegistrationControlThread));
            monitorControlThread.Start();
            registrationControlThread.Start();
            
            lock (clientRegistrationLock)
            {
                // Subscribing and reading the count happen under clientRegistrationLock, which
                // both handlers also take, so a notification cannot interleave with the
                // zero-client handling below.
                int clientCount = remotingClientTracking.AtomicSubscribe(OnAllClientsUnregistered, OnRemotingClientPresent);

                if (clientCount == 0)
                {
                    Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("HwMonitoring: Initialization has determined that there are zero registered clients. Suspending hardware monitoring.");

                    foreach (IMonitoringImpl implementation in monitorImplementations)
                    {
                        implementation.NotifyMonitorImplSuspend();
                    }

                    try
                    {
                        suspendControlThread.Reset();
                    }
                    catch (Exception ex)
                    {
                        Intel.PerfTune.Instrumentation.LoggerBase<Logger>.TraceError("Exception occurred trying to reset suspend control thread event: " + ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Suspends every implementation and pauses both threads. The lock keeps this ordered
        /// against a concurrent resume.
        /// </summary>
        void OnAllClientsUnregistered(Object sender, EventArgs args)
        {
            Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("HwMonitoring: Received zero client registration notification, suspending hardware monitoring.");

            lock (clientRegistrationLock)
            {
                foreach (IMonitoringImpl implementation in monitorImplementations)
                {
                    implementation.NotifyMonitorImplSuspend();
                }

                try
                {
                    suspendControlThread.Reset();
                }
                catch (Exception ex)
                {
                    Intel.PerfTune.Instrumentation.LoggerBase<Logger>.TraceError("Exception occurred resetting suspend control thread: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Resumes the implementations before setting the event, so the threads only continue once
        /// the implementations are notified.
        /// </summary>
        void OnRemotingClientPresent(Object sender, EventArgs args)
        {
            Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("HwMonitoring: Received client present notification, resuming hardware monitoring.");

            lock (clientRegistrationLock)
            {
                foreach (IMonitoringImpl implementation in monitorImplementations)
                {
                    implementation.NotifyMonitorImplResume();
                }

                suspendControlThread.Set();
            }
        }

        /// <summary>
        /// Unhooks the notifications first, so a late zero-client event cannot reset the event
        /// again. Setting the event then releases paused threads so they can see the stop flag.
        /// </summary>
        public void StopHwMonitoring()
        {
            lock (clientRegistrationLock)
            {
                remotingClientTracking.AllClientsUnregistered -= OnAllClientsUnregistered;
                remotingClientTracking.RemotingClientPresent -= OnRemotingClientPresent;
            }

            stopControlThread = true;
            suspendControlThread.Set();
        }

        /// <summary>
        /// Each pass gathers due monitors under syncLock and groups them by implementation, so each
        /// implementation gets one ReadMonitorValue call per pass. Example: A and B on impl X are
        /// due, C on Y is not, so X is asked for [A, B] and both wait 10 s unless a response resets
        /// them to 1 s. Reads run outside the lock because the response callback takes syncLock.
        /// Any exception ends the thread after it is logged.
        /// </summary>
        void MonitoringControlProcedure()
        {
            try
            {
                Dictionary<IMonitoringImpl, List<MonitorID>> monitorsToRead = new Dictionary<IMonitoringImpl, List<MonitorID>>();
                Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("HwMonitoring: Starting monitoring control thread.");
                while (false == stopControlThread)
                {
                    // The dictionary is reused across passes and emptied at the start of each one.
                    monitorsToRead.Clear();
                    lock (syncLock)
                    {
                        // Find monitors to read  
                        
                        var monitorsWaitingForRead =
                            from kvp in initializedMonitors
                            let monitorInfo = kvp.Value
                            where DateTime.Now >= monitorInfo.NextRead
                            select monitorInfo;

                        foreach (var monitorInfo in monitorsWaitingForRead)
                        {
                            // If our implementation doesn't has an entry in our list, add one

                            if (monitorsToRead.ContainsKey(monitorInfo.UnderlyingImpl) == false)
                            {
                                monitorsToRead.Add(monitorInfo.UnderlyingImpl, new List<MonitorID>());
                            }

                            // Push our monitor id onto the implementaiton's list of monitors to read

                            monitorsToRead[monitorInfo.UnderlyingImpl].Add(monitorInfo.ID);

                            // Update read time for our monitor

                            monitorInfo.NextRead = DateTime.Now.AddSeconds(ReadDefaultTime);
                        }
                    }

                    // Loop thru our list of monitors to read

                    foreach (KeyValuePair<IMonitoringImpl, List<MonitorID>> kvp in monitorsToRead)
                    {
                        // Results arrive through MonitoringImplReadResponse, possibly on another
                        // thread. This loop does not wait for them.
                        kvp.Key.ReadMonitorValue(kvp.Value, MonitoringImplReadResponse);
                    }

                    // Sleep a bit before we check to see if we need to read any more values

                    Thread.Sleep(1000);

                    // Returns at once while the event is signaled and blocks while monitoring is
                    // suspended.
                    suspendControlThread.WaitOne();
                }
            }
            catch (Exception ex)
            {
                Intel.PerfTune.Instrumentation.LoggerBase<Logger>.TraceError("Unhandled exception in monitoring thread: " + ex.Message);
            }

            Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("HwMonitoring: Monitoring control thread exiting.");
        }

        /// <summary>
        /// Each pass groups the due registrations by callback, so every subscriber gets one
        /// MonitorEventArgs holding all of its due monitors. Example: handler H registered for A
        /// every 1 s and B every 5 s gets A and B first, then mostly A alone, with B joining about
        /// every fifth pass.
        /// </summary>
        void RegistrationControlThread()
        {
            try
            {
                Dictionary<EventHandler<MonitorEventArgs>, Dictionary<MonitorID, IValue>> callbacksToMake = new Dictionary<EventHandler<MonitorEventArgs>, Dictionary<MonitorID, IValue>>();
                List<DelayRegistrationInfo> registrationsToReschedule = new List<DelayRegistrationInfo>();
                ValueID currentValue = null;

                Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("HwMonitoring: Starting registration control thread.");
                while (false == stopControlThread)
                {
                    callbacksToMake.Clear();
                    registrationsToReschedule.Clear();
                    lock (registrationLock)
                    {
                        foreach (var reg in delayRegistrations.Where(v => DateTime.Now >= v.NextUpdate))
                        {
                            if (false == callbacksToMake.ContainsKey(reg.Callback))
                            {
                                callbacksToMake.Add(reg.Callback, new Dictionary<MonitorID, IValue>());
                            }
                            
                            lock (syncLock)
                            {
                                // A monitor ID missing from the table still produces an entry, a
                                // Value wrapping null.
                                currentValue = initializedMonitors.ContainsKey(reg.ID) ? initializedMonitors[reg.ID].CurrentValue : null;
                            }
                            // Add cannot collide here, because Register keeps a single entry per
                            // (monitor, callback) pair.
                            callbacksToMake[reg.Callback].Add(reg.ID, new Value(currentValue));
                            registrationsToReschedule.Add(reg);
                        }
                        
                        // The next due time counts from now rather than from the previous due
                        // time, so the interval is a minimum and grows with pass length.
                        foreach (var reg in registrationsToReschedule)
                        {
                            reg.NextUpdate = DateTime.Now.Add(reg.UpdateInterval);
                        }
                    }

                    // Make our callbacks with the data we've collected
                    
                    foreach (var response in callbacksToMake)
                    {
                        // Callbacks run outside registrationLock. A callback that throws for any
                        // reason has all of its registrations removed and is never called again.
                        try
                        {
                            response.Key(this, new MonitorEventArgs(response.Value));
                        }
                        catch
                        {
                            lock (registrationLock)
                            {
                                delayRegistrations.RemoveAll(v => response.Key == v.Callback);
                            }
                        }
                    }


                    Thread.Sleep(1000);
                    suspendControlThread.WaitOne();
                }
            }
            catch (Exception ex)
            {                
                Intel.PerfTune.Instrumentation.LoggerBase<Logger>.TraceError("Unhandled exception in monitor registration thread: " + ex.ToString());
            }

            Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("HwMonitoring: Registration control thread exiting.");
        }

        /// <summary>
        /// Runs on whatever thread the implementation uses to respond. The indexer throws if the
        /// monitor ID was never initialized.
        /// </summary>
        void MonitoringImplReadResponse(IMonitoringImpl impl, MonitorID monitor, ValueID value)
        {
            lock (syncLock)
            {
                initializedMonitors[monitor].CurrentValue = value;
                initializedMonitors[monitor].NextRead = DateTime.Now.AddSeconds(ReadStandardTime);
            }
        }

        /// <summary>
        /// Each monitor is keyed by its ID. Add throws if two implementations report the same ID,
        /// and during Initialize that exception propagates out.
        /// </summary>
        void MonitoringImplInit(IMonitoringImpl impl, IDictionary<IMonitor, ValueID> monitors)
        {
            string implName = impl.ToString();

            Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("HwMonitoring: Received initialization response from {0}.", implName);

            MonitorInfo info;

            lock (syncLock)
            {
                foreach (var kvp in monitors)
                {
                    Intel.PerfTune.Instrumentation.LoggerBase<Logger>.Trace("HwMonitoring: Registering montior {0} with {1}", kvp.Key.ID.ToString(), implName);

                    info = new MonitorInfo();
                    info.ID = kvp.Key.ID;
                    info.Monitor = kvp.Key;
                    info.UnderlyingImpl = impl;
                    info.CurrentValue = kvp.Value;
                    info.NextRead = DateTime.Now.AddSeconds(ReadStandardTime);

                    initializedMonitors.Add(kvp.Key.ID, info);                    
                }
            }            
        }

        /// <summary>
        /// Register for updates.
        /// </summary>        
        event EventHandler<MonitorEventArgs> IMonitoring.Monitor
        {
            // Subscribes the handler to every monitor known at that moment, at the default 5 s
            // interval. The snapshot is taken under syncLock and released before Register, which
            // takes registrationLock. With an empty table, Register throws.
            add
            {
                IList<MonitorID> monitors;
                lock(syncLock)
                {
                    monitors = initializedMonitors.Keys.ToList().AsReadOnly();
                }
                ((IMonitoring)this).Register(monitors, value);
            }
            // Removes the handler only for monitors currently in the table. Pairs for IDs outside
            // it stay registered.
            remove
            {
                IList<MonitorID> monitors;
                lock(syncLock)
                {
                    monitors = initializedMonitors.Keys.ToList().AsReadOnly();
                }
                ((IMonitoring)this).Unregister(monitors, value);
            }
        }

        /// <summary>
        /// Retrieve the current values of monitors.
        /// </summary>
        /// <param name="monitors">The monitors</param>
        /// <returns>The current values of the monitors</returns>
        MonitorEventArgs IMonitoring.GetMonitorValues(IList<MonitorID> monitors)
        {
            // so we cover cases where the client accidentally sends monitors multiple times
            Dictionary<MonitorID, IValue> values = new Dictionary<MonitorID, IValue>();

            MonitorInfo info;

            lock (syncLock)
            {
                // Unknown IDs map to a null entry, unlike the registration thread, which wraps
                // null in a Value.
                foreach(var monitorID in monitors.Distinct())
                {
                    if (initializedMonitors.TryGetValue(monitorID, out info))
                    {
                        values.Add(monitorID, new Value(info.CurrentValue));
                    }
                    else
                    {
                        values.Add(monitorID, null);
                    }
                }
            }
            return new MonitorEventArgs(values);
        }

        /// <summary>
        /// A list of the installed hardware monitors in the platform.
        /// </summary>
        IList<IMonitor> IMonitoring.Monitors
        {
            get 
            {
                IList<IMonitor> retVal = null;

                lock(syncLock)
                {
                    // A read-only snapshot, so callers do not see later changes and cannot modify
                    // the table.
                    retVal = initializedMonitors.Select(v => v.Value.Monitor).ToList().AsReadOnly();
                }

                return retVal;
            }
        }

        void IMonitoring.Register(IList<MonitorID> monitors, EventHandler<MonitorEventArgs> callback)
        {
            ((IMonitoring)this).Register(monitors, callback, TimeSpan.FromSeconds(DefaultRegistrationDelay));
        }

        /// <summary>
        /// Renewing an existing (monitor, callback) pair makes it fire on the next pass with the
        /// new interval. A new pair is added due immediately. A monitor listed twice just renews
        /// its own entry.
        /// </summary>
        void IMonitoring.Register(IList<MonitorID> monitors, EventHandler<MonitorEventArgs> callback, TimeSpan interval)
        {
            if (monitors == null)
            {
                throw new ArgumentNullException("monitors");
            }
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            if (monitors.Count <= 0)
            {
                throw new ArgumentException("Provided monitors list is empty.", "monitors");
            }

            DelayRegistrationInfo reg;

            lock (registrationLock)
            {
                foreach (var monitor in monitors)
                {
                    // SingleOrDefault would throw on two matches. The one-entry-per-pair rule kept
                    // here prevents that.
                    reg = delayRegistrations.Where(v => v.ID == monitor && v.Callback == callback).SingleOrDefault();
                    if (reg != null)
                    {
                        reg.NextUpdate = DateTime.Now;
                        reg.UpdateInterval = interval;
                    }
                    else
                    {
                        reg = new DelayRegistrationInfo();
                        reg.ID = monitor;
                        reg.NextUpdate = DateTime.Now;
                        reg.UpdateInterval = interval;
                        reg.Callback = callback;
                        delayRegistrations.Add(reg);
                    }
                }
            }
        }

        /// <summary>
        /// Removes every entry matching each (monitor, callback) pair. Pairs that were never
        /// registered are ignored.
        /// </summary>
        void IMonitoring.Unregister(IList<MonitorID> monitors, EventHandler<MonitorEventArgs> callback)
        {
            if (monitors == null)
            {
                throw new ArgumentNullException("monitors");
            }
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            if (monitors.Count <= 0)
            {
                throw new ArgumentException("Provided monitors list is empty.", "monitors");
            }

            lock (registrationLock)
            {
                foreach(var monitor in monitors)
                {
                    delayRegistrations.RemoveAll(v => v.ID == monitor && v.Callback == callback);
                }
            }
        }
    }
}
