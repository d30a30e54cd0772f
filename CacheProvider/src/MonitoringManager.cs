using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Specialized;
using CacheProviderEntities;
using CacheProviderInterfaces;
using Microsoft.Practices.Composite.Presentation.Events;

namespace CacheProvider
{
    /// <summary>
    /// Base concrete class for Monitoring Manager which monitors the dependency specified by DependencyInfo
    /// </summary>
    /// <typeparam name="T">Type of Dependency e.g. System.Data.SqlClient.SqlDependency</typeparam>
    public abstract class MonitoringManager<T> : IDependencyMonitoringManager
        where T : class
    {        
        #region Data members

        /// <summary>
        /// Lock taken to prevent the simulatneous of dependency tracker
        /// </summary>
        protected static readonly ReaderWriterLockSlim DependencyTrackerLocker =
            new ReaderWriterLockSlim();

        /// <summary>
        /// Represent the instance of the CacheProvider for which the monitoring 
        /// manager will work.
        /// </summary>
        protected readonly CacheProvider _cacheProvider;

        /// <summary>
        /// Represents the instance of the logwriter to log any messages
        /// </summary>
        protected readonly CacheProviderInterfaces.ILogWriter _logWriter;

        /// <summary>
        /// Dictionary to hold the monitoring information for each unique database 
        /// connection string
        /// </summary>
        protected readonly HybridDictionary _monitoringDictionary;

        /// <summary>
        /// List of all dependencies being tracked in the application instance
        /// </summary>
        protected readonly List<CacheDependencyTracker> _cacheDependencyTracker;

        /// <summary>
        /// List of all the dependencies that are monitored
        /// </summary>
        protected List<T> _dependenciesCollection;

        /// <summary>
        /// Dictionary serializer for synchronization on multiple threads. DO NOT USE THIS FOR ANY OTHER PURPOSE!
        /// </summary>
        protected static readonly object DictionarySerializer = new object();

        /// <summary>
        /// Number of times the query is executed to recover from db deadlock exception
        /// The default value is 5
        /// </summary>
        protected int _executeRetryCount = 5;

        #endregion
        #region Construction

        /// <summary>
        /// Initializes an instance of MonitoringManager.
        /// </summary>
        /// <param name="cacheProvider">Instance of the CacheProvider for which the 
        /// monitoring manager will work.</param>
        public MonitoringManager(CacheProvider cacheProvider,
            IDependencyInjectionContainer dependencyInjectionContainer)
        {
            // The constructor only wires up state. Monitoring begins through StartMonitoring in
            // derived classes.
            _cacheProvider = cacheProvider;
            // The resolved writer may be null. Every log call below checks for that.
            _logWriter = dependencyInjectionContainer.Resolve < ILogWriter >();
            _monitoringDictionary = new HybridDictionary();
            _cacheDependencyTracker = new List<CacheDependencyTracker>();
            _dependenciesCollection = new List<T>();
        }
        #endregion

        #region Private utility methods
        /// <summary>
        /// Get Unique Connection string without password. Dependencies crossing same database are tracked together.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetFormattedConnectionString(string connectionString)
        {
            // Only user ID, password, initial catalog and data source make up the key,
            // concatenated in that order. Strings differing in other keywords share one monitor.
            // For example, "Data Source=S;Initial Catalog=D;User ID=u;Password=p" gives "upDS".
            // Keyword lookup is case-insensitive.
            string formattedConnectionString = string.Empty;

            DbConnectionStringBuilder connBuilder = new DbConnectionStringBuilder();
            connBuilder.ConnectionString = connectionString;

            if (connBuilder.ContainsKey("User ID"))
            {
                formattedConnectionString += connBuilder["User ID"].ToString();
            }

            if (connBuilder.ContainsKey("Password"))
            {
                formattedConnectionString += connBuilder["Password"].ToString();
            }

            //Note: All other keys are ignored in purpose as multiple keynames
            //        refers to same database
            if (connBuilder.ContainsKey("initial catalog"))
            {
                formattedConnectionString += connBuilder["initial catalog"].ToString();
            }

            if (connBuilder.ContainsKey("data source"))
            {
                formattedConnectionString += connBuilder["data source"].ToString();
            }

            return formattedConnectionString;
        }

        /// <summary>
        /// Gets the query that registers for change notification
        /// </summary>
        /// <param name="connection">Connection used to read the table's columns.</param>
        /// <param name="table">Table to be monitored.</param>
        /// <returns></returns>
        protected virtual string GetSQLQuery(DbConnection connection, string table)
        {
            string[] restrictions = new string[3];
            // The "Columns" schema restrictions are positional, and the positions differ by
            // provider. Oracle uses owner, table, column. SQL Server uses catalog, owner, table,
            // column.
            switch (_cacheProvider.Database)
            {
                case Database.Oracle:
                    restrictions[1] = table;
                    break;
                case Database.SqlServer:
                default:
                    // "dbo.Orders" becomes owner "dbo" and table "Orders". A name without a dot
                    // matches the table in any owner.
                    if (table.Contains("."))
                    {
                        string[] owner_table = table.Split('.');
                        restrictions = new string[4] { null, owner_table[0], owner_table[1], null };
                    }
                    else
                    {
                        restrictions = new string[4] { null, null, table, null };
                    }
                    break;
            }

            // An already open connection is reused. An opened one is left open for the caller.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            DataTable columnsInfo = connection.GetSchema("Columns", restrictions);

            // The columns are listed explicitly instead of "*", which query notification
            // registration requires. An unknown table yields no rows, and the query then has an
            // empty column list.
            var columnNames = from DataRow row in columnsInfo.AsEnumerable()
                              select row.Field<string>("COLUMN_NAME");

            string colNames = string.Join(",", columnNames.ToArray<string>());
            StringBuilder sqlQuery = new StringBuilder();
            sqlQuery.Append("SELECT ");
            sqlQuery.Append(colNames);
            sqlQuery.Append(" FROM ");
            sqlQuery.Append(table);

            return sqlQuery.ToString();
        }

        /// <summary>
        /// Helper method to gets the tracker for the cached item identified by 
        /// combination of regionname and key.
        /// </summary>
        /// <param name="regionName"></param>
        /// <param name="cacheName"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        protected virtual CacheDependencyTracker GetDependencyTracker(string regionName, string cacheName, string key)
        {
            CacheDependencyTracker dependencyTracker;
            // The region and named-cache filters apply only when the provider supports them and a
            // name is given. Otherwise the match is on key alone, and the first matching tracker
            // wins. Callers must hold DependencyTrackerLocker.
            if (this._cacheProvider.IsRegionSupported && !string.IsNullOrEmpty(regionName))
            {
                if (this._cacheProvider.IsNamedCacheSupported && !string.IsNullOrEmpty(cacheName))
                {
                    dependencyTracker = _cacheDependencyTracker.Where(depInfo =>
                              depInfo.Key.Equals(key) && depInfo.RegionName.Equals(regionName) &&
                              depInfo.NamedCache.Equals(cacheName)).FirstOrDefault();
                }
                else
                {
                    dependencyTracker = _cacheDependencyTracker.Where(depInfo =>
                              depInfo.Key.Equals(key) && depInfo.RegionName.Equals(regionName)).FirstOrDefault();
                }
            }
            else
            {
                if (this._cacheProvider.IsNamedCacheSupported && !string.IsNullOrEmpty(cacheName))
                {
                    dependencyTracker = this._cacheDependencyTracker.Where(depInfo =>
                                  depInfo.Key.Equals(key) && depInfo.NamedCache.Equals(cacheName)).FirstOrDefault();

                }
                else
                {
                    dependencyTracker = this._cacheDependencyTracker.Where(depInfo =>
                                    depInfo.Key.Equals(key)).FirstOrDefault();
                }
            }

            return dependencyTracker;
        }

        /// <summary>
        /// Stores the dependency trackers in the cache under the cache client node
        /// identifier, or removes them from the cache when there are none.
        /// </summary>
        /// <param name="state">Unused.</param>
        protected virtual void EncacheDependencies(object state)
        {
            // The trackers of this client node are stored under its own identifier. This lets them
            // be recovered after an application failover. The state argument exists only to fit
            // WaitCallback.
            string cacheKey = _cacheProvider.CacheClientNodeIdentifier;

            try
            {
                // A read lock is enough because the list is only read here. It still blocks
                // writers while the list is being put. When queued by a thread holding the write
                // lock, this waits until that lock is released.
                DependencyTrackerLocker.EnterReadLock();
                if (_cacheDependencyTracker.Count == 0)
                {
                    // An empty list removes the cache entry instead of storing an empty one.
                    _cacheProvider.Remove(cacheKey);
                }
                else
                {
                    _cacheProvider.Put(cacheKey, _cacheDependencyTracker);
                }
            }
            finally
            {
                DependencyTrackerLocker.ExitReadLock();
            }
        }

        /// <summary>
        /// Removes the tracker for the cahce item for the cache item identified by 
        /// combination of key and namedcache and region name.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="cacheName"></param>
        /// <param name="regionName"></param>
        /// <param name="serializableCacheItemVersion"></param>
        /// <returns></returns>
        protected virtual bool RemoveItemFromDependencyTracker(string key, string cacheName, string regionName,
            object serializableCacheItemVersion)
        {
            bool isItemRemoved = false;

            // The caller must already hold the write lock, since the list is modified below.
            CacheDependencyTracker depInfo = GetDependencyTracker(regionName, cacheName, key);

            if (depInfo != null)
            {
                //Compare the tracker version wiht the new versions of cached data                
                bool areVersionsSame = true;
                // A null version skips the comparison, so the tracker is removed unconditionally.
                if (serializableCacheItemVersion != null)
                {
                    areVersionsSame = _cacheProvider.IsCacheVersionSame(serializableCacheItemVersion,
                        depInfo.CacheItemDataVersion);
                }

                if (areVersionsSame)
                {
                    if (depInfo.DependencyData.CacheDependencyType == CacheDependencyTypes.SQLDependency)
                    {
                        //Remove Change notification only if cacheItemVersions are the same and the cache Dependency is of type
                        //Database dependency(otherwise, the change notification will by done by the service polling the database)
                        //Also help in not adding callback multiple times for same dependency (as in case of sliding 
                        //expiration that sets callback as each time the data is accessed (as updated [if set to true] 
                        //in ObjCache.Get() method.
                        RemoveChangeNotification(depInfo.DependencyInstanceID);
                    }

                    isItemRemoved = _cacheDependencyTracker.Remove(depInfo);

                    // The cached copy of the trackers is refreshed on the thread pool. This keeps
                    // the cache call outside the caller's write lock.
                    if (depInfo.AreDependenciesCached)
                    {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(EncacheDependencies));
                    }
                }
                else
                {
                    // On a version mismatch the tracker is kept and false is returned. The cached
                    // item has changed since the tracker was registered.
                    string message = string.Format("ApplicationName {0}--> Cache Item versions are not same for key {1}, Region {2} in Named Cache {3}.  Hence, not removing it from tracker!",
                        ConfigurationManager.AppSettings["ApplicationName"], key, regionName, cacheName);
                    if (_logWriter != null)
                    {
                        _logWriter.Write(message, _cacheProvider.LoggingCategory, 1, (int)CacheOperation.CacheNotification, TraceEventType.Critical, key);
                    }
                }
            }

            return isItemRemoved;
        }

        /// <summary>
        /// Handles the change notification processing of the dependency.
        /// </summary>
        /// <param name="state">Notification state holder.</param>
        protected virtual void DependencyNotificationProcessingCallback(object state)
        {
            CacheDependencyTracker depInfo = null;

            QueryNotificationState notificationInfo = state as QueryNotificationState;
            // Any state other than QueryNotificationState is ignored.
            if (notificationInfo == null)
            {
                return;
            }

            //Relese the timer resources here itself as it will spawn in another thread
            //which intern may hold the lock so that this method would run in parallel,
            //then there is a chance that we fail to dispose it
            if (notificationInfo.Sender != null)
            {
                // The sender is disposed before taking the lock. A blocked or failing lock
                // acquisition then cannot leave it undisposed.
                notificationInfo.Sender.Dispose();
            }

            try
            {
                // Acquire a write lock as we will be removing the tracker
                DependencyTrackerLocker.EnterWriteLock();

                depInfo = _cacheDependencyTracker.Where(tracker => tracker.DependencyInstanceID.Equals(notificationInfo.Id)).FirstOrDefault();

                if (depInfo != null)
                {
                    string message = string.Format("Processing notification for cache with key [{0}] in region [{1}] under NamedCache [{2}]",
                        depInfo.Key, depInfo.RegionName, depInfo.NamedCache);

                    if (_logWriter != null)
                    {
                        _logWriter.Write(message, _cacheProvider.LoggingCategory, 1, (int)CacheOperation.CacheNotification, TraceEventType.Information, depInfo.Key);
                    }

                    bool areCacheItemVersionsSame = false;

                    // Without versioning support, every notification removes the cached item.
                    if (_cacheProvider.IsCacheItemVersioningSupported)
                    {
                        areCacheItemVersionsSame = _cacheProvider.IsCacheVersionSame(depInfo.CacheItemDataVersion,
                        depInfo.Key, depInfo.RegionName, depInfo.NamedCache);
                    }
                    else
                    {
                        areCacheItemVersionsSame = true;
                    }

                    if (areCacheItemVersionsSame)
                    {
                        if (_logWriter != null)
                        {
                            _logWriter.Write(string.Format("Cache Versions are still same. Hence, about to process it"),
                                _cacheProvider.LoggingCategory, 1, (int)CacheOperation.CacheNotification, TraceEventType.Information, depInfo.Key);
                        }

                        // The item is removed from its own named cache: the provider's current named cache,
                        // which other threads are using, is not switched
                        if (_cacheProvider.IsRegionSupported && !string.IsNullOrEmpty(depInfo.RegionName))
                        {
                            // The item's own named cache is passed explicitly. This removes it
                            // there without switching the provider's current named cache.
                            _cacheProvider.Remove(depInfo.Key, depInfo.RegionName, depInfo.NamedCache);
                        }
                        else
                        {
                            _cacheProvider.Remove(depInfo.Key, null, depInfo.NamedCache);
                        }
                    }

                    // The tracker and its notification are dropped even when versions differ. Only
                    // the removal of the cached item depends on the version check.
                    if (depInfo.DependencyData.CacheDependencyType == CacheDependencyTypes.SQLDependency)
                    {
                        //Remove Change notification only if cacheItemVersions are the same and the cache Dependency is of type
                        //Database dependency(otherwise, the change notification will by done by the service polling the database)
                        RemoveChangeNotification(depInfo.DependencyInstanceID);
                    }

                    _cacheDependencyTracker.Remove(depInfo);

                    if (depInfo.AreDependenciesCached)
                    {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(EncacheDependencies));
                    }
                }
            }
            finally
            {
                DependencyTrackerLocker.ExitWriteLock();
            }

            // And finally, any callbacks enlisted, perform them here if its not null.
            if (depInfo != null && depInfo.CallbackManager != null)
            {
                // Callbacks run after the write lock is released. A callback may therefore call
                // back into this manager without a lock recursion error. Callbacks run whenever a
                // tracker was found, including when versions differed.
                depInfo.CallbackManager.InvokeCallbacks();
            }
        }
        #endregion
        #region IDependencyMonitoringManager Members

        /// <summary>
        /// Starts change monitoring of database change notification, if not done
        /// already. Also, caches the instance of input parameters, so that monitoring
        /// can be done without dependency on the application context outside the 
        /// library.        
        /// </summary>
        /// <returns>DependencyChangeMonitoringStatus.</returns>
        public abstract CacheDependencyStatus StartMonitoring(string dbConnectionString);

        /// <summary>
        /// Stops change monitoring of database change notification, if not done
        /// already. 
        /// </summary>
        /// <returns>DependencyChangeMonitoringStatus.</returns>
        public abstract CacheDependencyStatus StopMonitoring(string dbConnectionString);

        /// <summary>
        /// Adds a SQL Dependency to be monitored.
        /// </summary>
        /// <typeparam name="CBS">Type of the callback state.</typeparam>
        /// <param name="key">key</param>
        /// <param name="namedCache">Named cache identifier.</param>
        /// <param name="regionName">Region name identifier.</param>
        /// <param name="dependencyInfo">Represents db dependency object.</param>
        /// <param name="encacheDependencies">Indicates whether the dependencies
        /// are to be made part of cache itself for resistance against app failovers.</param>
        /// <param name="cacheUpdationCallback">Call back where cache is updated.</param>
        /// <param name="threadOption">Thread option for the delegate.</param>
        /// <param name="keepSubscriberReferenceAlive">true, if the subscriber reference is to be kept alive 
        /// forever (for long running server applications; otherwise, false</param>
        public abstract void AddSqlDependencies<CBS>(string key, string namedCache, string regionName, DependencyInfo dependencyInfo,
            bool encacheDependencies, Action<CBS> cacheUpdationCallback, CBS callbackState,
            ThreadOption threadOption, bool keepSubscriberReferenceAlive, TimeSpan delayForProcessingDependencyChange,
            object cacheItemVersionData);

        /// <summary>
        /// Stops listening to the change notification of the dependency identified by id.
        /// </summary>
        /// <param name="id">Dependency instance identifier.</param>
        public abstract void RemoveChangeNotification(string id);

        /// <summary>
        /// Removes tracking for the dependency for the changes. Note that this method does
        /// not perform any cleanup of associated resorucs with the dependency object. It just
        /// removes the tracking.
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="cacheName">NamedCache Name</param>
        /// <param name="regionName">RegionName identifier</param>
        /// <param name="serializableCacheItemVersion">Version of the cached data stores in the Tracker as well as in the cache item</param>
        public virtual bool RemoveSqlDependency(string key, string cacheName, string regionName, object serializableCacheItemVersion)
        {
            bool isWriteLockHeld = false;

            try
            {
                // IsWriteLockHeld refers to the current thread. Entering again on a thread that
                // already holds the lock would throw with the default no-recursion policy. Only a
                // lock taken here is released here.
                isWriteLockHeld = DependencyTrackerLocker.IsWriteLockHeld; 
                if (!isWriteLockHeld)
                {
                    DependencyTrackerLocker.EnterWriteLock();
                }

                // Returns false when no tracker matches or when the versions differ.
                return RemoveItemFromDependencyTracker(key, cacheName, regionName, serializableCacheItemVersion);
            }
            finally
            {
                if (!isWriteLockHeld)
                {
                    DependencyTrackerLocker.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Updates the delay factor in invoking the change notification
        /// </summary>
        /// <param name="key">unique cache item identifier</param>
        /// <param name="newDelay">New delay to be used from now</param>
        public virtual void UpdateDataChangeProcessingDelay(string key, string cacheName, string regionName, TimeSpan newDelay)
        {
            try
            {
                // This always enters the write lock, so it must not be called from a thread that
                // already holds it. An unknown key leaves everything unchanged.
                DependencyTrackerLocker.EnterWriteLock();

                CacheDependencyTracker depInfo = GetDependencyTracker(regionName, cacheName, key);

                if (depInfo != null)
                {
                    depInfo.DelayInDependencyNotificationProcessing = newDelay;
                }
            }
            finally
            {
                DependencyTrackerLocker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Stops every SQL change notification and empties the tracker list. The cached copy of the
        /// trackers is not updated. Like RemoveSqlDependency, this can be called while the current
        /// thread already holds the write lock.
        /// </summary>
        public virtual void RemoveAllDependencyTrackers()
        {
            bool isWriteLockHeld = false;

            try
            {
                isWriteLockHeld = DependencyTrackerLocker.IsWriteLockHeld;

                if (!isWriteLockHeld)
                {
                    DependencyTrackerLocker.EnterWriteLock();
                }

                if (_cacheDependencyTracker == null)
                {
                    // Returning inside the try still runs the finally block, so a lock taken here
                    // is released.
                    return;
                }

                foreach (CacheDependencyTracker depInfo in _cacheDependencyTracker)
                {
                    if (depInfo != null)
                    {
                        if (depInfo.DependencyData.CacheDependencyType == CacheDependencyTypes.SQLDependency)
                        {
                            //Remove Change notification only if cacheItemVersions are the same and the cache Dependency is of type
                            //Database dependency(otherwise, the change notification will by done by the service polling the database)
                            //Also help in not adding callback multiple times for same dependency (as in case of sliding 
                            //expiration that sets callback as each time the data is accessed (as updated [if set to true] 
                            //in ObjCache.Get() method.
                            RemoveChangeNotification(depInfo.DependencyInstanceID);
                        }
                    }
                }

                // Clearing happens after the loop, because modifying a List during its foreach
                // would throw.
                _cacheDependencyTracker.Clear();
            }
            finally
            {
                if (!isWriteLockHeld)
                {
                    DependencyTrackerLocker.ExitWriteLock();
                }
            }
        }

        #endregion IDependencyMonitoringManager Members
    }
}
