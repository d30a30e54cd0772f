/*
 * Pairs a dependency-monitoring start time with a status drawn from the enum of monitoring
 * outcomes.
 */
#region Namespaces

using System;

#endregion

namespace CacheProviderEntities
{
    public class MonitoringInfo
    {
        public DateTime MonitoringStartTime { get; set; }

        public CacheDependencyStatus Status { get; set; }
    }

    public enum CacheDependencyStatus
    {
        /// <summary>
        /// Unknown has value zero, so a new MonitoringInfo's Status defaults to it.
        /// </summary>
        Unknown,
        MonitoringStarted,
        AlreadyMonitoring,
        InvalidConnectionString,
        MonitoringStopped,
        NotRegistered
    }
}
