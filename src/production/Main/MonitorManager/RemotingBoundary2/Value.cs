/*
 * Serializable IValue carrying the ValueID given at construction, unchanged.
 */
using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    [Serializable]
    public sealed class Value : IValue
    {
        public Value(ValueID id)
        {
            ID = id;
        }

        public ValueID ID { get; private set; }
    }
}
