using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Intel.PerfTune.Monitoring;

namespace Intel.PerfTune.Plugins
{
    /// <summary>
    /// Loads the monitoring plug-ins of a folder.
    /// </summary>
    public sealed class PluginManager : IPluginManager
    {
        /// <summary>
        /// Loads each DLL of the folder and creates one instance of every monitoring plug-in class in it.
        /// </summary>
        public PluginManager(string pluginFolder)
        {
            // Every DLL in the folder is loaded, plug-in or not. A file that fails to load, or a
            // plug-in class with no public parameterless constructor, makes this constructor
            // throw. ToList creates the instances once, so every read of Monitors gives the same
            // objects.
            Monitors = Directory.GetFiles(pluginFolder, "*.dll")
                .SelectMany(path => Assembly.LoadFrom(path).GetExportedTypes())
                .Where(type => type.IsClass && !type.IsAbstract && typeof(IMonitoringImpl).IsAssignableFrom(type))
                .Select(type => (IMonitoringImpl)Activator.CreateInstance(type))
                .ToList();
        }

        public IEnumerable<IMonitoringImpl> Monitors { get; private set; }
    }
}
