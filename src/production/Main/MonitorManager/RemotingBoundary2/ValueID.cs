/*
 * Holds one reading as a double and prints it culture-independently, so 3.5 prints as "3.5" even
 * under a decimal-comma culture.
 */
using System;
using System.Globalization;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// One reading of a monitor.
    /// </summary>
    [Serializable]
    public sealed class ValueID
    {
        private readonly double reading;

        public ValueID(double reading)
        {
            this.reading = reading;
        }

        public override string ToString()
        {
            return reading.ToString(CultureInfo.InvariantCulture);
        }
    }
}
