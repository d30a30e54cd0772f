using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CacheProviderEntities;
using CacheProviderInterfaces;
using Microsoft.Practices.Composite.Presentation.Events;

namespace CacheProvider
{
    /// <summary>
    /// Provides dependency monitoring for SQL dependency expiration, i.e., monitoring
    /// when a SqlDependency expires.
    /// </summary>
    public class SqlMonitoringManager : MonitoringManager<SqlDependency>
    {        
        #region Construction

        /// <summary>
        /// Initializes an instance of SqlDependencyMonitoringManager.
        /// </summary>
        /// <param name="cacheProvider">Instance of the cache provider for which
        /// this SqlDependency monitoring manager is handling the monitoring.</param>
        public SqlMonitoringManager(CacheProvider cacheProvider,
            IDependencyInjectionContainer dependencyInjectionContainer)
            : base(cacheProvider, dependencyInjectionContainer)
        {
            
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
        public override CacheDependencyStatus StartMonitoring(string dbConnectionString)
        {
            CacheDependencyStatus dependencyListeningStatus =
                CacheDependencyStatus.Unknown;

            // The dictionary is keyed by this formatted string, while SqlDependency.Start and Stop
            // are given the string exactly as passed in.
            string constructedDbconnectionString = GetFormattedConnectionString(dbConnectionString);

            // A null or empty formatted string returns InvalidConnectionString before the
            // dictionary or SqlDependency is touched.
            if (string.IsNullOrEmpty(constructedDbconnectionString))
            {
                dependencyListeningStatus = CacheDependencyStatus.InvalidConnectionString;
                return dependencyListeningStatus;
            }

            // The lock makes the check-then-start atomic, so two callers for the same connection
            // string cannot both call SqlDependency.Start.
            lock (DictionarySerializer)
            {
                //Start creates new instance of SqlDependency and returns if a SqlDependency is already started
                //For us, we should always have one instance, so it is not needed to start multiple [otherwise, multiple
                //SqlDependency will listen to same event leading to multiple dependency trackers (though harmless for this particular case].                
                if (_monitoringDictionary.Contains(constructedDbconnectionString))
                {
                    // An entry that exists but is not MonitoringStarted falls through, and Start
                    // is tried again.
                    MonitoringInfo monitoringInfo = _monitoringDictionary[(constructedDbconnectionString)] as MonitoringInfo;

                    if (monitoringInfo != null && CacheDependencyStatus.MonitoringStarted == monitoringInfo.Status)
                    {
                        dependencyListeningStatus = CacheDependencyStatus.AlreadyMonitoring;
                        return dependencyListeningStatus;
                    }
                }

                // When Start returns false, the dictionary is left as it was and the status stays
                // Unknown.
                bool succeeded = SqlDependency.Start(dbConnectionString);

                if (succeeded)
                {
                    MonitoringInfo monitoringInfo = new MonitoringInfo();

                    monitoringInfo.Status = CacheDependencyStatus.MonitoringStarted;
                    monitoringInfo.MonitoringStartTime = DateTime.UtcNow;

                    // An entry with another status may already be stored under this key, so it is
                    // replaced rather than added a second time.
                    if (_monitoringDictionary.Contains(constructedDbconnectionString))
                    {
                        _monitoringDictionary[constructedDbconnectionString] = monitoringInfo;
                    }
                    else
                    {
                        _monitoringDictionary.Add(constructedDbconnectionString, monitoringInfo);
                    }

                    dependencyListeningStatus = CacheDependencyStatus.MonitoringStarted;
                }
            }

            return dependencyListeningStatus;
        }

        /// <summary>
        /// Stops change monitoring of database change notification, if not done
        /// already. 
        /// </summary>
        /// <returns>DependencyChangeMonitoringStatus.</returns>
        public override CacheDependencyStatus StopMonitoring(string dbConnectionString)
        {
            CacheDependencyStatus dependencyListeningStatus =
                CacheDependencyStatus.Unknown;

            string constructedDbconnectionString = GetFormattedConnectionString(dbConnectionString);

            if (string.IsNullOrEmpty(constructedDbconnectionString))
            {
                dependencyListeningStatus = CacheDependencyStatus.InvalidConnectionString;
                return dependencyListeningStatus;
            }

            lock (DictionarySerializer)
            {
                if (_monitoringDictionary.Contains(constructedDbconnectionString))
                {
                    MonitoringInfo monitoringInfo = _monitoringDictionary[constructedDbconnectionString] as MonitoringInfo;

                    if (monitoringInfo != null)
                    {
                        // When Stop returns false, the entry is kept and the status stays Unknown.
                        bool succeeded = SqlDependency.Stop(dbConnectionString);

                        if (succeeded)
                        {
                            _monitoringDictionary.Remove(constructedDbconnectionString);
                            dependencyListeningStatus = CacheDependencyStatus.MonitoringStopped;
                        }
                    }
                }
                else
                {
                    // Returned only when no entry exists. An entry holding a non-MonitoringInfo
                    // value also leaves the status Unknown.
                    dependencyListeningStatus = CacheDependencyStatus.NotRegistered;
                }
            }

            return dependencyListeningStatus;
        }

        /// <summary>
        /// Adds a SQL Dependency to be monitored.
        /// </summary>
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
        public override void AddSqlDependencies<T>(string key, string namedCache, string regionName,
            DependencyInfo dependencyInfo, bool encacheDependencies,
            Action<T> cacheUpdationCallback, T callbackState, ThreadOption threadOption, bool keepSubscriberReferenceAlive,
            TimeSpan delayForProcessingDependencyChange, object cacheItemVersionData)
        {
            // A null dependencyInfo is ignored without raising an error event.
            if (dependencyInfo == null)
            {
                return;
            }

            // Only SQL dependencies are handled here. Any other type is a caller error and throws.
            if (!dependencyInfo.CacheDependencyType.Equals(CacheDependencyTypes.SQLDependency))
            {
                throw new ArgumentException("dependencyInfo.CacheDependencyType");
            }

            
            // In case the db connection string is null, wrap it under error handling event.
            if (string.IsNullOrEmpty(dependencyInfo.DBConnectionString))
            {
                // A missing connection string is reported through the error event instead of an
                // exception, and nothing is registered.
                CacheProviderErrorEventArgs error = new CacheProviderErrorEventArgs()
                {
                    Sender = this,
                    CacheKey = key,
                    ErrorMessage = "DependencyInfo.DBConnectionString property is null"
                };

                this._cacheProvider.EventAggregatorInstance.GetEvent<CacheProviderErrorEvent>().Publish(error);

                return;
            }

            // A new SqlDependency is created on each call. Its Id is the only link between the
            // tracker created below and the notifications that arrive later.
            SqlDependency dependency = new SqlDependency();

            CacheDependencyTracker depInfo = new CacheDependencyTracker();

            depInfo.Key = key;
            depInfo.DependencyData = dependencyInfo;

            depInfo.NamedCache = namedCache;
            depInfo.RegionName = regionName;

            depInfo.AreDependenciesCached = encacheDependencies;
            depInfo.DelayInDependencyNotificationProcessing = delayForProcessingDependencyChange;

            depInfo.DependencyInstanceID = dependency.Id;

            List<SqlCommand> cmdCollection = new List<SqlCommand>();

            // Register the event for callback
            dependency.OnChange += SqlDependency_OnChange;

            // First, create all the query commands
            if (!string.IsNullOrEmpty(dependencyInfo.DBConnectionString) &&
                dependencyInfo.IsSQLSelectQueryBased && dependencyInfo.SelectQueries != null &&
                dependencyInfo.SelectQueries.Count > 0)
            {
                SqlCommand command;
                // Each command is attached to the dependency before it runs. SqlDependency only
                // subscribes through commands executed after AddCommandDependency.
                foreach (string query in dependencyInfo.SelectQueries)
                {
                    command = new SqlCommand(query);

                    cmdCollection.Add(command);

                    dependency.AddCommandDependency(command);
                }
            }

            if (!string.IsNullOrEmpty(dependencyInfo.DBConnectionString) &&
                dependencyInfo.IsSQLTableBased && dependencyInfo.SQLTables != null &&
                dependencyInfo.SQLTables.Count > 0)
            {
                // This connection is only used by GetSQLQuery. The commands created here get their
                // connection when they are executed below.
                using (SqlConnection sqlConnection = new SqlConnection(dependencyInfo.DBConnectionString))
                {
                    foreach (string table in dependencyInfo.SQLTables)
                    {
                        string sqlQuery = GetSQLQuery(sqlConnection, table);
                        var command = new SqlCommand(sqlQuery);
                        cmdCollection.Add(command);
                        dependency.AddCommandDependency(command);
                    }
                }
            }

            if (!string.IsNullOrEmpty(dependencyInfo.DBConnectionString) &&
                dependencyInfo.ISDbCommandBased && dependencyInfo.DbCommands != null &&
                dependencyInfo.DbCommands.Count > 0)
            {
                 using (SqlConnection sqlConnection = new SqlConnection(dependencyInfo.DBConnectionString))
                 { 
                    foreach (DbCommand command in dependencyInfo.DbCommands)
                    {
                        SqlCommand cmd = (command as SqlCommand);

                        // This connection is disposed when the using block ends. Each command is
                        // given a new, open connection before it is executed.
                        command.Connection = sqlConnection;
                        cmdCollection.Add(cmd);

                        dependency.AddCommandDependency(cmd);
                    }
                }
            }

            if (depInfo == null)
            {
                return;
            }

            // Add it to the list, so that you've got a reference to dependency (Object Dependency).
            _dependenciesCollection.Add(dependency);

            // Set only when the tracker has been stored. Query execution and callback registration
            // below both depend on it.
            bool succeeded = false;
            try
            {
                // Any earlier tracker for the same key, named cache and region is removed before
                // the new one is added, so each item has one tracker at a time.
                DependencyTrackerLocker.EnterWriteLock();

                RemoveItemFromDependencyTracker(key, namedCache, regionName, null);

                _cacheDependencyTracker.Add(depInfo);
                // The version data is attached while the write lock is still held, so readers
                // never see the tracker without it.
                if (cacheItemVersionData != null)
                {
                    depInfo.CacheItemDataVersion = cacheItemVersionData;
                }

                if (encacheDependencies)
                {
                    // Encaching runs on a thread-pool thread, so this call does not wait for it.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(EncacheDependencies));
                }

                succeeded = true;
            }
            finally
            {
                DependencyTrackerLocker.ExitWriteLock();
            }

            // In any case, need to change the state of the object. To do this make any series of queries
            // (for which you wanted query notification and reset the flag).
            if (succeeded && cmdCollection.Count > 0 && dependencyInfo.DBConnectionString != null)
            {
                // The commands run only after the tracker is stored. A notification that fires as
                // soon as a query is registered can then find its tracker by dependency Id.
                using (SqlConnection connection = new SqlConnection(dependencyInfo.DBConnectionString))
                {
                    connection.Open();

                    foreach (SqlCommand command in cmdCollection)
                    {
                        command.Connection = connection;

                        int retryCount = 0;

                        while (true)
                        {
                            try
                            {
                                command.ExecuteNonQuery();
                                break;
                            }
                            catch (SqlException sqlEx)
                            {
                                // Only deadlock victims are retried. Any other SqlException leaves
                                // this method, with the tracker already stored and no callback
                                // registered.
                                if (sqlEx.Number != 1205)
                                {
                                    //1205 is SQL Transaction deadlock error number. Anything else
                                    //is not handled so re-throw the exception
                                    throw;
                                }

                                if (retryCount == 0)
                                {
                                    //Log only 1 time
                                    string message = string.Format("{0} - query registration enters into transaction deadlock.", command.CommandText);
                                    _logWriter.Write(message, _cacheProvider.LoggingCategory, 1, (int)CacheOperation.CacheNotification, TraceEventType.Warning, key);
                                }
                                //Wait until deadlock is resolved with a minimum of 1 seconds and max of 32 seconds
                                //Max wait time is for 5 times retry in default case [see _valueof executeRetryCount
                                double timeToWait = Math.Pow(2, retryCount) * 1000;
                                // The wait doubles on each retry: 1000, 2000, 4000, 8000 and 16000
                                // ms. With a retry count of 5 that totals 31 s before giving up.
                                Thread.Sleep((int)timeToWait);

                                retryCount++;
                                // After the last retry the failure is logged and the loop moves on
                                // to the next command, so the dependency has no subscription
                                // through this query.
                                if (retryCount == _executeRetryCount)
                                {
                                    //Wait for maximum 32 seconds 
                                    //log stating that it can't be registered 
                                    string message = string.Format("{0} - Query fails to register the dependency for key: {1}", command.CommandText, key);
                                    _logWriter.Write(message, _cacheProvider.LoggingCategory, 1, (int)CacheOperation.CacheNotification, TraceEventType.Critical, key);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Finally register the callback
            if (succeeded && cacheUpdationCallback != null)
            {
                // The callback is registered last, on the tracker that notifications look up.
                depInfo.CallbackManager.RegisterCallback<T>(cacheUpdationCallback, callbackState,
                    threadOption, keepSubscriberReferenceAlive);
            }
        }

        /// <summary>
        /// Unsubscribes and forgets the dependency with this Id. The tracker entry and the cached
        /// item are left in place, and an unknown Id does nothing.
        /// </summary>
        public override void RemoveChangeNotification(string id)
        {
            if (_dependenciesCollection == null ||_dependenciesCollection.Count == 0)
            {
                return;
            }

            var dependency =
                _dependenciesCollection.Where(d => d.Id == id).FirstOrDefault();

            if (dependency == null)
            {
                return;
            }
            
            // Unregister the event so that no more callbacks are bombarded
            dependency.OnChange -= SqlDependency_OnChange;

            
            // Dropping the reference also ends the hold that kept the dependency reachable for
            // notifications.
            _dependenciesCollection.Remove(dependency);
            
        }
        #endregion

        /// <summary>
        /// Database dependency change callback handler.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void SqlDependency_OnChange(object sender, SqlNotificationEventArgs e)
        {
            // Error-type notifications remove the cached item and its tracker, then publish an
            // error event. Data changes are passed to DependencyNotificationProcessingCallback,
            // either at once or after the tracker's delay.
            QueryNotificationState notificationState = null;

            // Handle only valid issues.
            // Too many internal implementation issues we cant pinpoint ourselfs, lets let sql handle them. At worst, we will
            // just not have a proper invalidation working when sql isn't working. (Whats the chance it will keep working correctly
            // when sql isn't working anyway?)
            switch (e.Info)
            {
                // Unknown reason
                case SqlNotificationInfo.Unknown:
                // Internal Restart reason
                case SqlNotificationInfo.Restart:
                // SQL Side Error
                case SqlNotificationInfo.Error:
                // Unexpected SQL Error
                case SqlNotificationInfo.Invalid:
                // Query For a notification intiated on no support connection
                case SqlNotificationInfo.Expired:
                // Internal issue in SQL Server
                case SqlNotificationInfo.Resource:
                // Query went template limit
                case SqlNotificationInfo.TemplateLimit:
                    // Declared outside the try block so the error event can report the key after
                    // the lock is released.
                    CacheDependencyTracker tracker = null;

                    try
                    {
                        DependencyTrackerLocker.EnterWriteLock();

                        // Remove it from the tracker, during invalidation, accordingly.
                        if (sender is SqlDependency)
                        {
                            tracker =
                                _cacheDependencyTracker.Where(dependencyInfo =>
                                    dependencyInfo.DependencyInstanceID.Equals((sender as SqlDependency).Id)).FirstOrDefault();
                        }

                        if (tracker != null && _cacheProvider != null)
                        {
                            // The item and its tracker are removed under the same write lock, so
                            // no reader sees a tracker whose item has already been removed.
                            _cacheProvider.Remove(tracker.Key);

                            RemoveItemFromDependencyTracker(tracker.Key, tracker.NamedCache, tracker.RegionName, null);
                        }
                    }
                    finally
                    {
                        DependencyTrackerLocker.ExitWriteLock();
                    }

                    // Raise the event aggregator error event here.
                    CacheProviderErrorEventArgs error = new CacheProviderErrorEventArgs()
                        {
                            Sender = this,
                            CacheKey = tracker == null ? "N/A" : tracker.Key,
                            ErrorMessage = "Fatal Exception for Query Notification subscription. Check the SQL Queries!",
                            State = tracker
                        };

                    // The event is published after the write lock is released, so subscribers do
                    // not run while the lock is held.
                    if (_cacheProvider != null)
                    {
                        _cacheProvider.EventAggregatorInstance.GetEvent<CacheProviderErrorEvent>().Publish(error);
                    }

                    // Short Circuit, no need to continue, throw event and break!
                    return;

                // Data-change infos such as Insert, Update and Delete continue to normal
                // processing.
                default:
                    // Continue
                    break;
            }

            // If everything is alright, handle the cache invalidation here on data change.
            if (sender is SqlDependency)
            {
                bool hasNotificationBeenQueued = false;

                try
                {
                    // Acquire a read lock as we dont access the underlying tracker collection..
                    DependencyTrackerLocker.EnterReadLock();

                    // Check for tracker, take the tracker and invalidate.
                    CacheDependencyTracker depInfo = _cacheDependencyTracker.Where(
                        dependencyInfo => dependencyInfo.DependencyInstanceID.Equals((sender as SqlDependency).Id)).FirstOrDefault();

                    // A notification whose dependency has no tracker, for example after removal,
                    // leaves the state null and is dropped.
                    if (depInfo != null)
                    {
                        string message =
                            string.Format("Notification received By [{0}] for Cache with key [{1}] in regionName [{2}] under NamedCache [{3}]",
                            ConfigurationManager.AppSettings["ApplicationName"], depInfo.Key, depInfo.RegionName, depInfo.NamedCache);

                        if (_logWriter != null)
                        {
                            // Logged as Critical, so every data-change notification appears at
                            // that level.
                            _logWriter.Write(message, _cacheProvider.LoggingCategory, 1, (int)CacheOperation.CacheNotification, TraceEventType.Critical, depInfo.Key);
                        }

                        // When a processing delay is configured, a one-shot timer hands the
                        // processing to a timer thread; the timer is disposed by the callback
                        // through the state that holds it. Without a delay the notification
                        // is processed right after the read lock has been released.
                        notificationState = new QueryNotificationState() { Id = (sender as SqlDependency).Id };

                        if (depInfo.DelayInDependencyNotificationProcessing != TimeSpan.Zero)
                        {
                            // With a positive due time and a zero period, the timer fires its
                            // callback once.
                            Timer processingTimer =
                                new Timer(DependencyNotificationProcessingCallback, notificationState,
                                    depInfo.DelayInDependencyNotificationProcessing,
                                    TimeSpan.Zero);

                            notificationState.Sender = processingTimer;

                            hasNotificationBeenQueued = true;
                        }
                    }
                }
                finally
                {
                    DependencyTrackerLocker.ExitReadLock();
                }

                // This runs outside the read lock, so processing with no delay does not hold the
                // tracker lock while it works.
                if (!hasNotificationBeenQueued && notificationState != null)
                {
                    DependencyNotificationProcessingCallback(notificationState);
                }
            }
        }
    }
}
