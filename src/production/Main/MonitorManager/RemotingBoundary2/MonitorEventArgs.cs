using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The values of monitors, handed to a client's callback.
    /// </summary>
    [Serializable]
    public sealed class MonitorEventArgs : EventArgs
    {
        /// <summary>
        /// The dictionary is kept as given, not copied, so later changes to it show through Values.
        /// </summary>
        public MonitorEventArgs(Dictionary<MonitorID, IValue> values)
        {
            Values = values;
        }

        /// <summary>
        /// Each monitor asked for with its value, null for a monitor that no implementation has.
        /// </summary>
        public IDictionary<MonitorID, IValue> Values { get; private set; }
    }
}
