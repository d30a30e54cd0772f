/*
 * Tests SQL dependency invalidation through the static CacheBroker. Reflection reads the
 * provider's private monitoring manager and, from it, the dependency list and the tracker list.
 * PutWithDependency stores an item with a callback, records any error events raised during that
 * put, and returns the newest dependency. Notify then plays the server's change message on that
 * dependency, and the tests check the item, the callback record and the trackers.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using CacheProvider.AppFabric;
using CacheProviderEntities;
using Microsoft.Practices.Composite.Presentation.Events;
using Xunit;

namespace CacheProvider.Tests
{
    /// <summary>
    /// SQL dependency invalidation through CacheBroker. SQL Server can't run here: its change notification is stood in for by
    /// calling Mono's internal SqlDependency.Invalidate on the dependency that AddSqlDependencies made.
    /// </summary>
    public class SqlDependencyTests
    {
        /// <summary>
        /// Port 1 with a one-second timeout makes every connection attempt fail fast, which the
        /// tests rely on to see an SNI error and a SqlException.
        /// </summary>
        private const string ConnectionString = "Data Source=localhost,1;Initial Catalog=Orders;User ID=cache;Password=secret;Connect Timeout=1";

        /// <summary>
        /// xUnit builds a new instance for each test, so both lists start empty in every test.
        /// </summary>
        private readonly List<CacheProviderErrorEventArgs> _errors = new List<CacheProviderErrorEventArgs>();
        private readonly List<string> _callbackStates = new List<string>();

        private static SqlMonitoringManager MonitoringManager
        {
            get
            {
                // The field is looked up on AppFabricCacheProvider itself, so the cast and lookup
                // only work while CacheBroker.Provider is that type.
                return (SqlMonitoringManager)typeof(AppFabricCacheProvider)
                    .GetField("_monitoringManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(CacheBroker.Provider);
            }
        }

        private static T ManagerField<T>(string name)
        {
            // Private fields of a base class aren't returned through a derived type, so the lookup
            // goes to the generic base MonitoringManager<SqlDependency> directly.
            return (T)typeof(MonitoringManager<SqlDependency>).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(MonitoringManager);
        }

        private static void Notify(SqlDependency dependency, SqlNotificationInfo info)
        {
            // The three arguments must match the order of Invalidate's parameters: type, info,
            // then source.
            typeof(SqlDependency).GetMethod("Invalidate", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(dependency, new object[] { SqlNotificationType.Change, info, SqlNotificationSource.Data });
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 20 ms for up to five seconds.
            while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(20);
            }

            // A final check means a condition that turns true just at the deadline still passes,
            // and a timeout returns false so Assert.True fails.
            return condition();
        }

        /// <summary>
        /// Stores the item with a SQL dependency and a callback, and returns the dependency made for it.
        /// </summary>
        private SqlDependency PutWithDependency(string key, string connectionString, ThreadOption threadOption = ThreadOption.PublisherThread)
        {
            var dependencyInfo = new DependencyInfo(CacheDependencyTypes.SQLDependency) { DBConnectionString = connectionString };
            // The handler is attached only for the put and detached in finally, so errors from
            // starting monitoring are caught even if the assert throws.
            EventHandler<CacheProviderErrorEventArgs> handler = (sender, e) => _errors.Add(e);
            CacheBroker.CacheProviderErrorEvent += handler;
            try
            {
                Assert.True(CacheBroker.Put<string>(key, "value", null, TimeSpan.FromMinutes(1), null, dependencyInfo,
                    state => CallbackRan(state), key + " state", threadOption, true));
            }
            finally
            {
                CacheBroker.CacheProviderErrorEvent -= handler;
            }

            // The newest entry is taken to be this put's dependency; when none was made, as with a
            // null connection string, this is null.
            return ManagerField<List<SqlDependency>>("_dependenciesCollection").LastOrDefault();
        }

        private void CallbackRan(string state)
        {
            lock (_callbackStates)
            {
                // The thread id lets tests tell publisher-thread callbacks from background ones.
                _callbackStates.Add(state + " on thread " + Thread.CurrentThread.ManagedThreadId);
            }
        }

        private static IEnumerable<string> TrackedKeys()
        {
            // ToList takes a snapshot of the keys at the time of the call.
            return ManagerField<List<CacheDependencyTracker>>("_cacheDependencyTracker").Select(tracker => tracker.Key).ToList();
        }

        [Fact]
        public void AChangeNotificationRemovesTheItemAndRunsItsCallback()
        {
            SqlDependency dependency = PutWithDependency("sql-changed", ConnectionString);
            // The put still succeeds even though the unreachable server is reported as an error
            // event.
            Assert.Contains(_errors, error => error.CacheKey == "sql-changed" && error.ErrorMessage.Contains("SNI"));
            Assert.Equal("value", CacheBroker.Get("sql-changed"));

            Notify(dependency, SqlNotificationInfo.Update);

            // Notification runs synchronously here, so removal can be checked at once.
            Assert.Null(CacheBroker.Get("sql-changed"));
            // With PublisherThread the callback runs on the thread that raised the notification,
            // which is the test thread.
            Assert.Equal(new[] { "sql-changed state on thread " + Thread.CurrentThread.ManagedThreadId }, _callbackStates);
            Assert.DoesNotContain("sql-changed", TrackedKeys());
        }

        [Fact]
        public void NotificationRulesAndErrors()
        {
            SqlDependency delayed = PutWithDependency("sql-delayed", ConnectionString);
            // A 300 ms delay keeps the item present straight after the notification, and WaitFor
            // then sees it removed.
            MonitoringManager.UpdateDataChangeProcessingDelay("sql-delayed", CacheBroker.Provider.CacheName, null, TimeSpan.FromMilliseconds(300));
            Notify(delayed, SqlNotificationInfo.Update);
            Assert.Equal("value", CacheBroker.Get("sql-delayed"));
            Assert.True(WaitFor(() => CacheBroker.Get("sql-delayed") == null));

            SqlDependency rewritten = PutWithDependency("sql-rewritten", ConnectionString, ThreadOption.BackgroundThread);
            // The plain Put overwrites the value, and after the notification the newer value is
            // still there.
            Assert.True(CacheBroker.Put("sql-rewritten", "newer"));
            Notify(rewritten, SqlNotificationInfo.Update);
            Assert.Equal("newer", CacheBroker.Get("sql-rewritten"));
            string testThread = " on thread " + Thread.CurrentThread.ManagedThreadId;
            // The callback must still run, but on a thread other than the test's; ToArray takes a
            // snapshot of the list before searching it.
            Assert.True(WaitFor(() => _callbackStates.ToArray().Any(state => state.StartsWith("sql-rewritten state") && !state.EndsWith(testThread))));

            SqlDependency failed = PutWithDependency("sql-error", ConnectionString);
            EventHandler<CacheProviderErrorEventArgs> handler = (sender, e) => _errors.Add(e);
            CacheBroker.CacheProviderErrorEvent += handler;
            try
            {
                // An Error notification removes the item and raises an error event whose message
                // starts with "Fatal Exception".
                Notify(failed, SqlNotificationInfo.Error);
            }
            finally
            {
                CacheBroker.CacheProviderErrorEvent -= handler;
            }

            Assert.Null(CacheBroker.Get("sql-error"));
            Assert.Contains(_errors, error => error.CacheKey == "sql-error" && error.ErrorMessage.StartsWith("Fatal Exception"));

            // A null connection string gives an error naming DBConnectionString and leaves no
            // tracker.
            PutWithDependency("sql-no-connection", null);
            Assert.Contains(_errors, error => error.CacheKey == "sql-no-connection" && error.ErrorMessage.Contains("DBConnectionString"));
            Assert.DoesNotContain("sql-no-connection", TrackedKeys());

            CacheBroker.SetNamedCache("orders");
            // The dependency is made while the named cache "orders" is current.
            SqlDependency inOrders = PutWithDependency("sql-orders", ConnectionString);
            CacheBroker.SetDefaultCache();
            // Notifying after switching back still removes the item from "orders" and leaves the
            // provider on the default cache.
            Notify(inOrders, SqlNotificationInfo.Update);
            Assert.Equal("default", CacheBroker.Provider.CacheName);
            CacheBroker.SetNamedCache("orders");
            try
            {
                Assert.Null(CacheBroker.Get("sql-orders"));
            }
            finally
            {
                // Restores the default cache so the rest of the test runs against it.
                CacheBroker.SetDefaultCache();
            }

            PutWithDependency("sql-removed", ConnectionString);
            // Removing the item also drops its tracker.
            Assert.True(CacheBroker.Remove("sql-removed"));
            Assert.DoesNotContain("sql-removed", TrackedKeys());
        }

        [Fact]
        public void MonitoringStartsOnlyForAValidConnectionString()
        {
            // An empty string gives a status rather than an exception, stopping an unstarted
            // string gives NotRegistered, and a well-formed string to the unreachable server
            // throws.
            Assert.Equal(CacheDependencyStatus.InvalidConnectionString, MonitoringManager.StartMonitoring(""));
            Assert.Equal(CacheDependencyStatus.NotRegistered, MonitoringManager.StopMonitoring(ConnectionString));
            Assert.Throws<SqlException>(() => MonitoringManager.StartMonitoring(ConnectionString));
        }

        [Fact]
        public void TrackersAreKeptInTheCacheUntilTheClientCloses()
        {
            SqlDependency dependency = PutWithDependency("sql-kept", ConnectionString);
            string nodeIdentifier = CacheBroker.Provider.CacheClientNodeIdentifier;
            // Trackers are also stored in the cache under the node identifier; WaitFor allows that
            // write to arrive later.
            Assert.True(WaitFor(() =>
                {
                    var trackers = CacheBroker.Get(nodeIdentifier) as List<CacheDependencyTracker>;
                    return trackers != null && trackers.Any(tracker => tracker.Key == "sql-kept");
                }));

            // Closing the client clears the local trackers and the cached list, so a later
            // notification leaves the item in place.
            CacheBroker.NotifyCacheClientClosing();

            Assert.Empty(TrackedKeys());
            Assert.True(WaitFor(() => CacheBroker.Get(nodeIdentifier) == null));
            Notify(dependency, SqlNotificationInfo.Update);
            Assert.Equal("value", CacheBroker.Get("sql-kept"));
        }
    }
}
