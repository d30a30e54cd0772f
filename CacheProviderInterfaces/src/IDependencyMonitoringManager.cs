using System;
using CacheProviderEntities;
using Microsoft.Practices.Composite.Presentation.Events;

namespace CacheProviderInterfaces
{
    /// <summary>
    /// Monitors the dependencies of cached items and removes the items when their dependency changes.
    /// </summary>
    public interface IDependencyMonitoringManager
    {
        /// <summary>
        /// Starts change monitoring for the database, if not done already.
        /// </summary>
        CacheDependencyStatus StartMonitoring(string dbConnectionString);

        /// <summary>
        /// Stops change monitoring for the database.
        /// </summary>
        CacheDependencyStatus StopMonitoring(string dbConnectionString);

        /// <summary>
        /// Adds a SQL dependency to be monitored for the cached item.
        /// </summary>
        void AddSqlDependencies<CBS>(string key, string namedCache, string regionName, DependencyInfo dependencyInfo,
            bool encacheDependencies, Action<CBS> cacheUpdationCallback, CBS callbackState,
            ThreadOption threadOption, bool keepSubscriberReferenceAlive, TimeSpan delayForProcessingDependencyChange,
            object cacheItemVersionData);

        /// <summary>
        /// Stops listening to the change notification of the dependency identified by id.
        /// </summary>
        void RemoveChangeNotification(string id);

        /// <summary>
        /// Removes tracking for the dependency of the cached item.
        /// </summary>
        bool RemoveSqlDependency(string key, string cacheName, string regionName, object serializableCacheItemVersion);

        /// <summary>
        /// Updates the delay in processing the change notification of the cached item.
        /// </summary>
        void UpdateDataChangeProcessingDelay(string key, string cacheName, string regionName, TimeSpan newDelay);

        /// <summary>
        /// Removes all dependency trackers.
        /// </summary>
        void RemoveAllDependencyTrackers();
    }
}
