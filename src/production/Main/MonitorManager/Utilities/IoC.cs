using System;
using System.Collections.Generic;

namespace Intel.Utilities
{
    /// <summary>
    /// The registry of the program's shared instances, one per type.
    /// </summary>
    public static class IoC
    {
        private static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public static void Register<T>(T instance)
        {
            // A second Register for the same T replaces the first.
            instances[typeof(T)] = instance;
        }

        public static T Resolve<T>()
        {
            // Throws KeyNotFoundException for a type never registered.
            return (T)instances[typeof(T)];
        }
    }
}
