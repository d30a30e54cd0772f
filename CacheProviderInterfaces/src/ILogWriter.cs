using System.Diagnostics;

namespace CacheProviderInterfaces
{
    /// <summary>
    /// Writes log messages for the cache providers and their dependency monitoring.
    /// </summary>
    public interface ILogWriter
    {
        /// <summary>
        /// Writes a message to the log.
        /// </summary>
        void Write(string message, string category, int priority, int eventId, TraceEventType severity, string title);
    }
}
