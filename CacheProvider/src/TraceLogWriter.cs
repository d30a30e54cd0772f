using System.Diagnostics;
using CacheProviderInterfaces;

namespace CacheProvider
{
    /// <summary>
    /// Log writer that writes to <see cref="Trace"/>.
    /// </summary>
    public class TraceLogWriter : ILogWriter
    {
        /// <summary>
        /// Writes the message to the trace listeners under the category.
        /// </summary>
        public void Write(string message, string category, int priority, int eventId, TraceEventType severity, string title)
        {
            // priority is not written. Output looks like "Warning [3] item1: text", and category
            // is passed as the Trace category.
            Trace.WriteLine(string.Format("{0} [{1}] {2}: {3}", severity, eventId, title, message), category);
        }
    }
}
