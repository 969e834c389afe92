/*
 * Wraps a monitor name in a serializable key with value equality. IDs built separately from the
 * same name find each other as dictionary keys and compare equal under == and !=, and ToString
 * gives back the name.
 */
using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Names a monitor. Two IDs with the same name are the same monitor.
    /// </summary>
    [Serializable]
    public sealed class MonitorID
    {
        private readonly string name;

        public MonitorID(string name)
        {
            this.name = name;
        }

        public override bool Equals(object obj)
        {
            MonitorID other = obj as MonitorID;
            return !ReferenceEquals(other, null) && name == other.name;
        }

        public override int GetHashCode()
        {
            return name.GetHashCode();
        }

        public static bool operator ==(MonitorID left, MonitorID right)
        {
            // Static object.Equals treats two nulls as equal and one null as unequal, and
            // otherwise calls this class's Equals.
            return Equals(left, right);
        }

        public static bool operator !=(MonitorID left, MonitorID right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            return name;
        }
    }
}
