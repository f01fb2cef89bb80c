// Stand-in for the Keysight library Agilent.SA.InstInterfaces (diagnostics interfaces and the service registry).
// A small working replacement, not the maker's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Agilent.SA.InstInterfaces
{
    #region Diagnostics types

    /// <summary>
    /// Category of a diagnostics entry.
    /// </summary>
    public enum DiagRuntimeCategory
    {
        Default,
        Events
    }

    /// <summary>
    /// Kind of diagnostics entry, used as a filter.
    /// </summary>
    public enum DiagRuntimeEntryType
    {
        All
    }

    /// <summary>
    /// Order of listed diagnostics entries.
    /// </summary>
    public enum DiagRuntimeSortBy
    {
        Time
    }

    /// <summary>
    /// What a diagnostics report shows.
    /// </summary>
    public enum DiagRuntimeOutputFormat
    {
        All
    }

    /// <summary>
    /// A collector of diagnostics entries (code markers and elapsed times).
    /// </summary>
    public interface IDiagRuntimeData
    {
        /// <summary>Adds a described code marker with extra information.</summary>
        bool AddCodeMarker(DiagRuntimeCategory category, string desc, string paramInfo);

        /// <summary>Adds an elapsed time when the debug level reaches addLevel.</summary>
        bool AddElapsedMsIf(TraceLevel addLevel, DiagRuntimeCategory category, string desc, string paramInfo, double elapsedMs);
    }

    #endregion

    #region Services

    /// <summary>
    /// Registry holding one service per type.
    /// </summary>
    public static class InstrumentServiceProvider
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        /// <summary>Registers the service for type T, replacing any earlier one.</summary>
        public static void AddService<T>(T service)
        {
            lock (_services)
            {
                _services[typeof(T)] = service;
            }
        }

        /// <summary>Returns the service registered for type T, or null when none is.</summary>
        public static T GetService<T>()
        {
            lock (_services)
            {
                object service;
                return _services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
            }
        }
    }

    #endregion
}
