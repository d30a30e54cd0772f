/*
 * Maps the abstract cache provider contract onto an AppFabric cache cluster. Each call takes a
 * factory from a pool and opens the current named cache (or one given per call), and runs through
 * Execute. Execute turns a DataCacheException into a published error event and a false or null
 * result. AppFabric lock handles never leave the class: GetAndLock stores each under a new Guid,
 * and the unlocking calls look it up and drop it once the cache accepts them. Puts with a SQL
 * dependency start monitoring and register the dependency with the monitoring manager, and
 * NotifyCacheServer undoes this when the client closes. Initialize must run before any other
 * member, since the pool, manager and identifier are only set there.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using CacheProvider.AppFabric.FactoryPool;
using CacheProviderEntities;
using CacheProviderInterfaces;
using DIContainerProvider;
using Microsoft.ApplicationServer.Caching;
using Microsoft.Practices.Composite.Presentation.Events;

namespace CacheProvider.AppFabric
{
    /// <summary>
    /// Cache provider over the AppFabric cache cluster. Every call goes to the named cache
    /// through a <see cref="DataCacheFactory"/> of the provider's <see cref="DataCacheFactoryPool"/>;
    /// a call the cache refuses raises <see cref="CacheProviderErrorEvent"/> and returns false or null.
    /// </summary>
    public class AppFabricCacheProvider : CacheProvider
    {
        /// <summary>
        /// Used when the configuration has no cacheName attribute, and restored by SetDefaultCache.
        /// </summary>
        private const string DefaultCacheName = "default";

        /// <summary>
        /// Maps the Guid given to callers onto the AppFabric handle; every access locks on the
        /// dictionary itself, and an entry leaves only when an unlocking PutAndUnlock or lock-id
        /// Remove succeeds.
        /// </summary>
        private readonly Dictionary<Guid, DataCacheLockHandle> _lockHandles = new Dictionary<Guid, DataCacheLockHandle>();
        /// <summary>
        /// Connection strings whose StartMonitoring call reported MonitoringStarted; guarded by
        /// locking on the list, and walked and cleared by NotifyCacheServer.
        /// </summary>
        private readonly List<string> _monitoredConnectionStrings = new List<string>();
        /// <summary>
        /// Pairs of cache name and region name recorded by CreateRegion, so RemoveAll can clear
        /// user regions of the current cache alongside the system regions; the set keeps one entry
        /// per pair however often a region is created.
        /// </summary>
        private readonly HashSet<KeyValuePair<string, string>> _userRegions = new HashSet<KeyValuePair<string, string>>();

        private DataCacheFactoryPool _dataCacheFactoryPool;
        private IDependencyMonitoringManager _monitoringManager;
        private bool _encacheDependencies;
        private TimeSpan _dataChangeProcessingDelay;
        /// <summary>
        /// Built in Initialize from the provider name, machine name and process id, e.g.
        /// "appFabric_WEB01_4120", and used as the cache key of this client's dependency trackers.
        /// </summary>
        private string _cacheClientNodeIdentifier;

        /// <summary>
        /// Reads the provider's attributes: cacheName, defaultExpirationTimeInMilliSeconds, factoryPoolSize,
        /// eagerLoadFactoryPool, diContainerConfigPath, encacheDependencies and dataChangeProcessingDelayInMilliSeconds.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            // ProviderBase.Initialize records the name and throws if the provider was already
            // initialized or the name is null or empty, so nothing below runs twice.
            base.Initialize(name, config);

            CacheName = config["cacheName"] ?? DefaultCacheName;
            // A missing attribute gives 600000 ms, i.e. ten minutes; a non-numeric value makes
            // long.Parse throw and Initialize fails.
            DefaultExpirationTimeInMilliSeconds = long.Parse(config["defaultExpirationTimeInMilliSeconds"] ?? "600000");
            LoggingCategory = name;
            Database = Database.SqlServer;
            // Joining name, machine and process id keeps the key distinct for two processes on one
            // host or two providers in one process.
            _cacheClientNodeIdentifier = string.Format("{0}_{1}_{2}", name, Environment.MachineName, Process.GetCurrentProcess().Id);

            // Pool size defaults to 1 and eager loading to false; both values are parsed strictly,
            // so malformed text throws here.
            _dataCacheFactoryPool = new DataCacheFactoryPool(int.Parse(config["factoryPoolSize"] ?? "1"),
                bool.Parse(config["eagerLoadFactoryPool"] ?? "false"));

            IDependencyInjectionContainer container = new DIContainerFactory().GetDIContainerProvider(
                DIContainerType.WindsorCastle, config["diContainerConfigPath"]);
            // The log writer comes from the container built above, so the Windsor configuration it
            // is built from must register ILogWriter.
            LogWriter = container.Resolve<ILogWriter>();

            // The manager is given this provider and the same container, so it reaches the cache
            // back through this instance.
            _monitoringManager = new SqlMonitoringManager(this, container);
            _encacheDependencies = bool.Parse(config["encacheDependencies"] ?? "false");
            // A missing attribute gives a zero delay; the value is handed to every SQL dependency
            // registration in PutItem.
            _dataChangeProcessingDelay = TimeSpan.FromMilliseconds(double.Parse(config["dataChangeProcessingDelayInMilliSeconds"] ?? "0"));
        }

        #region Helpers

        /// <summary>
        /// Recomputed on every read, so a later change to the public
        /// DefaultExpirationTimeInMilliSeconds affects all following calls that use the default.
        /// </summary>
        private TimeSpan DefaultTimeout
        {
            get { return TimeSpan.FromMilliseconds(DefaultExpirationTimeInMilliSeconds); }
        }

        private static List<DataCacheTag> ToTags(IEnumerable<string> cacheTags)
        {
            // Null stays null rather than becoming an empty list; each string becomes one
            // DataCacheTag and duplicates are kept.
            return cacheTags == null ? null : cacheTags.Select(tag => new DataCacheTag(tag)).ToList();
        }

        /// <summary>
        /// Publishes on this provider's own aggregator; the key is null for multi-key and
        /// whole-cache calls and holds the region name for region calls.
        /// </summary>
        private void PublishError(string key, string message)
        {
            EventAggregatorInstance.GetEvent<CacheProviderErrorEvent>().Publish(
                new CacheProviderErrorEventArgs { Sender = this, CacheKey = key, ErrorMessage = message });
        }

        /// <summary>
        /// Runs the operation on the named cache (the current one when null or empty); a refusal of the cache
        /// is published and gives the failed result.
        /// </summary>
        private T Execute<T>(string key, Func<DataCache, T> operation, T failedResult, string cacheName = null)
        {
            try
            {
                // The cache name is resolved at call time, so a SetNamedCache on another thread
                // changes which cache later calls reach; only DataCacheException is caught, and
                // any other exception from the operation reaches the caller.
                return operation(_dataCacheFactoryPool.GetDataCacheFactory().GetCache(string.IsNullOrEmpty(cacheName) ? CacheName : cacheName));
            }
            catch (DataCacheException exception)
            {
                PublishError(key, exception.Message);
                // Callers pass null for object and version results and false for boolean ones,
                // which is how a refusal reaches the public methods.
                return failedResult;
            }
        }

        private bool PutItem(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName)
        {
            // Untyped shortcut with no dependency, no callback, publisher thread and no kept-alive
            // subscriber; note its parameter order (timeout, tags, region) differs from the
            // generic overload.
            return PutItem<object>(key, value, regionName, timeout, cacheTags, null, null, null, ThreadOption.PublisherThread, false);
        }

        private bool PutItem<T>(string key, object value, string regionName, TimeSpan timeout, IEnumerable<string> cacheTags,
            DependencyInfo dependencyInfo, Action<T> cacheUpdationCallback, T callbackState, ThreadOption threadOption,
            bool keepSubscriberReferenceAlive)
        {
            // Put overwrites any existing item, which is why the Add overloads also replace
            // values; a null version means Execute caught a refusal.
            DataCacheItemVersion version = Execute(key, cache => cache.Put(key, value, timeout, ToTags(cacheTags), regionName), null);

            // Dependency handling runs only after a successful put and only for SQL dependencies;
            // other dependency types are stored with the item but not tracked.
            if (version != null && dependencyInfo != null && dependencyInfo.CacheDependencyType == CacheDependencyTypes.SQLDependency)
            {
                try
                {
                    // A failure to start monitoring is published but does not stop the
                    // registration below or change the true result.
                    if (_monitoringManager.StartMonitoring(dependencyInfo.DBConnectionString) == CacheDependencyStatus.MonitoringStarted)
                    {
                        lock (_monitoredConnectionStrings)
                        {
                            _monitoredConnectionStrings.Add(dependencyInfo.DBConnectionString);
                        }
                    }
                }
                catch (Exception exception)
                {
                    PublishError(key, exception.Message);
                }

                // The dependency is registered under the current CacheName together with the
                // stored item's version; an exception thrown here is not caught and reaches the
                // caller.
                _monitoringManager.AddSqlDependencies(key, CacheName, regionName, dependencyInfo, _encacheDependencies,
                    cacheUpdationCallback, callbackState, threadOption, keepSubscriberReferenceAlive,
                    _dataChangeProcessingDelay, version);
            }

            return version != null;
        }

        /// <summary>
        /// Dependency shortcut with region before timeout, matching the Put overloads that take
        /// DependencyInfo.
        /// </summary>
        private bool PutItem(string key, object value, string regionName, TimeSpan timeout, DependencyInfo dependencyInfo)
        {
            return PutItem<object>(key, value, regionName, timeout, null, dependencyInfo, null, null, ThreadOption.PublisherThread, false);
        }

        /// <summary>
        /// Gives null for an unknown or already released Guid, including Guid.Empty from a failed
        /// GetAndLock, and that null handle is passed to the cache as is.
        /// </summary>
        private DataCacheLockHandle GetLockHandle(Guid lockId)
        {
            DataCacheLockHandle lockHandle;
            lock (_lockHandles)
            {
                _lockHandles.TryGetValue(lockId, out lockHandle);
            }

            return lockHandle;
        }

        /// <summary>
        /// The handle is dropped only after success, so after a refused unlock the same Guid can be
        /// used again.
        /// </summary>
        private bool ReleaseLockHandle(Guid lockId, bool isReleased)
        {
            if (isReleased)
            {
                lock (_lockHandles)
                {
                    _lockHandles.Remove(lockId);
                }
            }

            return isReleased;
        }

        private bool PutAndUnlockItem(string key, object value, Guid lockId, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName)
        {
            // The handle is looked up inside the operation, after a cache has been obtained;
            // success means PutAndUnlock returned a version.
            return ReleaseLockHandle(lockId, Execute(key,
                cache => cache.PutAndUnlock(key, value, GetLockHandle(lockId), timeout, ToTags(cacheTags), regionName), null) != null);
        }

        private bool RemoveItem(string key, string regionName, Func<DataCache, bool> remove, string cacheName = null)
        {
            // Resolved once so the remove and the dependency cleanup below address the same cache.
            cacheName = string.IsNullOrEmpty(cacheName) ? CacheName : cacheName;
            bool retval = Execute(key, remove, false, cacheName);

            // The trackers' own copy has no tracker, and is removed while the trackers are read
            if (key != _cacheClientNodeIdentifier)
            {
                // Dependency cleanup runs whether or not the cache reported the item as removed.
                _monitoringManager.RemoveSqlDependency(key, cacheName, regionName, null);
            }

            return retval;
        }

        #endregion

        #region Capabilities and versions

        /// <summary>
        /// Null until Initialize has run.
        /// </summary>
        public override string CacheClientNodeIdentifier
        {
            get { return _cacheClientNodeIdentifier; }
        }

        public override bool IsCacheTagSupported
        {
            get { return true; }
        }

        public override bool IsConcurrencySupported
        {
            get { return true; }
        }

        public override bool IsRegionSupported
        {
            get { return true; }
        }

        public override bool IsNamedCacheSupported
        {
            get { return true; }
        }

        public override bool IsCacheItemVersioningSupported
        {
            get { return true; }
        }

        public override bool IsCacheVersionSame(object cacheItemVersion, object otherCacheItemVersion)
        {
            // Static object.Equals: two nulls count as the same, otherwise the first version's
            // Equals decides.
            return Equals(cacheItemVersion, otherCacheItemVersion);
        }

        public override bool IsCacheVersionSame(object cacheItemVersion, string key, string regionName, string cacheName)
        {
            DataCacheItem item = Execute(key, cache => cache.GetCacheItem(key, regionName), null, cacheName);
            // A missing item or a refused read gives false, as does a version that differs from
            // the one passed.
            return item != null && item.Version.Equals(cacheItemVersion);
        }

        #endregion

        #region Add

        public override bool Add(string key, object value, TimeSpan timeout, string regionName)
        {
            // Every Add goes through Put, so an existing item under the key is replaced rather
            // than kept.
            return PutItem(key, value, timeout, null, regionName);
        }

        public override bool Add(string key, object value, long ttlInMilliSeconds)
        {
            // The milliseconds are converted directly, e.g. 30000 gives a 30-second timeout.
            return PutItem(key, value, TimeSpan.FromMilliseconds(ttlInMilliSeconds), null, null);
        }

        public override bool Add(string key, object value, bool useDefaultExpiration)
        {
            // False gives TimeSpan.Zero rather than the default expiration.
            return PutItem(key, value, useDefaultExpiration ? DefaultTimeout : TimeSpan.Zero, null, null);
        }

        public override bool Add(string key, object value, IEnumerable<string> cacheTags)
        {
            return PutItem(key, value, DefaultTimeout, cacheTags, null);
        }

        public override bool Add(string key, object value, IEnumerable<string> cacheTags, string regionName)
        {
            return PutItem(key, value, DefaultTimeout, cacheTags, regionName);
        }

        public override bool Add(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags)
        {
            return PutItem(key, value, timeout, cacheTags, null);
        }

        public override bool Add(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName)
        {
            return PutItem(key, value, timeout, cacheTags, regionName);
        }

        public override bool Add(string key, object value, string regionName)
        {
            return PutItem(key, value, DefaultTimeout, null, regionName);
        }

        public override bool Add(string key, object value, TimeSpan timeout)
        {
            return PutItem(key, value, timeout, null, null);
        }

        public override bool Add(string key, object value)
        {
            return PutItem(key, value, DefaultTimeout, null, null);
        }

        #endregion

        #region Get

        public override IDictionary<string, object> Get(params string[] keys)
        {
            // All keys are read in one Execute from the default region, so a refusal on any key
            // discards the whole batch and returns null instead of a partial dictionary; keys
            // without a value are left out.
            return Execute(null, cache =>
                {
                    var retval = new Dictionary<string, object>();

                    foreach (string key in keys)
                    {
                        object value = cache.Get(key, null);
                        if (value != null)
                        {
                            retval[key] = value;
                        }
                    }

                    return retval;
                }, null);
        }

        public override T Get<T>(string key)
        {
            object value = Get(key);
            // A missing item gives default(T), e.g. 0 for int; a stored value of another type
            // makes the cast throw InvalidCastException.
            return value == null ? default(T) : (T)value;
        }

        public override object Get(string key)
        {
            return Get(key, null);
        }

        public override object Get(string key, string regionName)
        {
            return Execute(key, cache => cache.Get(key, regionName), null);
        }

        public override object GetAndLock(string key, TimeSpan timeout, out Guid lockId, string regionName, bool forceLock)
        {
            DataCacheLockHandle lockHandle = null;
            // The lambda assigns the captured handle; if the cache refuses, the handle stays null
            // and the caller receives Guid.Empty.
            object retval = Execute(key, cache => cache.GetAndLock(key, timeout, out lockHandle, regionName, forceLock), null);

            lockId = Guid.Empty;
            if (lockHandle != null)
            {
                // A new Guid per successful lock, so callers only ever hold the Guid and the
                // AppFabric handle stays in the dictionary.
                lockId = Guid.NewGuid();
                lock (_lockHandles)
                {
                    _lockHandles[lockId] = lockHandle;
                }
            }

            return retval;
        }

        public override object GetAndLock(string key, TimeSpan timeout, out Guid lockId, string regionName)
        {
            return GetAndLock(key, timeout, out lockId, regionName, false);
        }

        public override object GetAndLock(string key, TimeSpan timeout, out Guid lockId, bool forceLock)
        {
            return GetAndLock(key, timeout, out lockId, null, forceLock);
        }

        public override object GetAndLock(string key, TimeSpan timeout, out Guid lockId)
        {
            return GetAndLock(key, timeout, out lockId, null, false);
        }

        public override IEnumerable<KeyValuePair<string, object>> GetObjectsByAllTags(IEnumerable<string> cacheTags, string regionName)
        {
            // Region calls report the region name as the error key.
            return Execute(regionName, cache => cache.GetObjectsByAllTags(ToTags(cacheTags), regionName), null);
        }

        public override IEnumerable<KeyValuePair<string, object>> GetObjectsByAnyTag(IEnumerable<string> cacheTags, string regionName)
        {
            return Execute(regionName, cache => cache.GetObjectsByAnyTag(ToTags(cacheTags), regionName), null);
        }

        public override IEnumerable<KeyValuePair<string, object>> GetObjectsByTag(string cacheTag, string regionName)
        {
            return Execute(regionName, cache => cache.GetObjectsByTag(new DataCacheTag(cacheTag), regionName), null);
        }

        public override IEnumerable<KeyValuePair<string, object>> GetObjectsInRegion(string regionName)
        {
            return Execute(regionName, cache => cache.GetObjectsInRegion(regionName), null);
        }

        public override string GetSystemRegionName(string key)
        {
            return Execute(key, cache => cache.GetSystemRegionName(key), null);
        }

        public override IEnumerable<string> GetSystemRegions()
        {
            // No key applies, so a refusal is published with a null key and the result is null.
            return Execute(null, cache => cache.GetSystemRegions(), null);
        }

        #endregion

        #region Put

        public override bool Put(string key, object value, DependencyInfo dependencyInfo, TimeSpan timeout)
        {
            return PutItem(key, value, null, timeout, dependencyInfo);
        }

        public override bool Put(string key, object value, string regionName, DependencyInfo dependencyInfo)
        {
            return PutItem(key, value, regionName, DefaultTimeout, dependencyInfo);
        }

        public override bool Put(string key, object value, string regionName, DependencyInfo dependencyInfo, TimeSpan timeout)
        {
            return PutItem(key, value, regionName, timeout, dependencyInfo);
        }

        public override bool Put(string key, object value)
        {
            return PutItem(key, value, DefaultTimeout, null, null);
        }

        public override bool Put(string key, object value, bool useDefaultTimeout)
        {
            // False stores with TimeSpan.Zero, the same as the matching Add overload.
            return PutItem(key, value, useDefaultTimeout ? DefaultTimeout : TimeSpan.Zero, null, null);
        }

        public override bool Put(string key, object value, IEnumerable<string> cacheTags)
        {
            return PutItem(key, value, DefaultTimeout, cacheTags, null);
        }

        public override bool Put(string key, object value, DependencyInfo dependencyInfo)
        {
            return PutItem(key, value, null, DefaultTimeout, dependencyInfo);
        }

        public override bool Put(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags)
        {
            return PutItem(key, value, timeout, cacheTags, null);
        }

        public override bool Put(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName)
        {
            return PutItem(key, value, timeout, cacheTags, regionName);
        }

        public override bool Put(string key, object value, IEnumerable<string> cacheTags, string regionName)
        {
            return PutItem(key, value, DefaultTimeout, cacheTags, regionName);
        }

        public override bool Put(string key, object value, string regionName)
        {
            return PutItem(key, value, DefaultTimeout, null, regionName);
        }

        public override bool Put(string key, object value, TimeSpan timeout, string regionName)
        {
            return PutItem(key, value, timeout, null, regionName);
        }

        public override bool Put(string key, object value, TimeSpan timeout)
        {
            return PutItem(key, value, timeout, null, null);
        }

        public override bool Put<T>(string key, object value, string regionName, TimeSpan timeout, IEnumerable<string> cacheTags,
            DependencyInfo dependencyInfo, Action<T> cacheUpdationCallback, T callbackState, ThreadOption threadOption,
            bool keepSubscriberReferenceAlive)
        {
            // The only path that forwards a caller's update callback, its state and thread option
            // to the dependency registration.
            return PutItem(key, value, regionName, timeout, cacheTags, dependencyInfo, cacheUpdationCallback, callbackState,
                threadOption, keepSubscriberReferenceAlive);
        }

        public override bool Put<T>(string key, object value, string regionName, bool useDefaultTimeout, IEnumerable<string> cacheTags,
            DependencyInfo dependencyInfo, Action<T> cacheUpdationCallback, T callbackState, ThreadOption threadOption,
            bool keepSubscriberReferenceAlive)
        {
            // useDefaultTimeout false gives TimeSpan.Zero; everything else passes through
            // unchanged.
            return PutItem(key, value, regionName, useDefaultTimeout ? DefaultTimeout : TimeSpan.Zero, cacheTags, dependencyInfo,
                cacheUpdationCallback, callbackState, threadOption, keepSubscriberReferenceAlive);
        }

        #endregion

        #region PutAndUnlock

        public override bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout)
        {
            // PutAndUnlock overloads without a timeout use DefaultTimeout, and those without tags
            // or region pass null.
            return PutAndUnlockItem(key, value, lockId, timeout, null, null);
        }

        public override bool PutAndUnlock(string key, object value, Guid lockId, IEnumerable<string> cacheTags, string regionName)
        {
            return PutAndUnlockItem(key, value, lockId, DefaultTimeout, cacheTags, regionName);
        }

        public override bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName)
        {
            return PutAndUnlockItem(key, value, lockId, timeout, cacheTags, regionName);
        }

        public override bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, string regionName)
        {
            return PutAndUnlockItem(key, value, lockId, timeout, null, regionName);
        }

        public override bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, IEnumerable<string> cacheTags)
        {
            return PutAndUnlockItem(key, value, lockId, timeout, cacheTags, null);
        }

        public override bool PutAndUnlock(string key, object value, Guid lockId, string regionName)
        {
            return PutAndUnlockItem(key, value, lockId, DefaultTimeout, null, regionName);
        }

        public override bool PutAndUnlock(string key, object value, Guid lockId)
        {
            return PutAndUnlockItem(key, value, lockId, DefaultTimeout, null, null);
        }

        public override bool PutAndUnlock(string key, object value, Guid lockId, IEnumerable<string> cacheTags)
        {
            return PutAndUnlockItem(key, value, lockId, DefaultTimeout, cacheTags, null);
        }

        #endregion

        #region Remove, regions, timeouts and named caches

        public override bool Remove(string key, Guid lockId)
        {
            return Remove(key, lockId, null);
        }

        public override bool Remove(string key, Guid lockId, string regionName)
        {
            // The handle is released only when cache.Remove reports true; RemoveItem also clears
            // the key's SQL dependency either way.
            return ReleaseLockHandle(lockId, RemoveItem(key, regionName, cache => cache.Remove(key, GetLockHandle(lockId), regionName)));
        }

        public override bool Remove(string key)
        {
            return Remove(key, null);
        }

        public override bool Remove(string key, string regionName)
        {
            return Remove(key, regionName, null);
        }

        public override bool Remove(string key, string regionName, string cacheName)
        {
            // The cache name applies to this call only; CacheName is left as it is.
            return RemoveItem(key, regionName, cache => cache.Remove(key, regionName), cacheName);
        }

        public override void RemoveAll()
        {
            // The name is captured once so the regions read from the set and the cache being
            // cleared refer to the same named cache.
            string cacheName = CacheName;
            List<string> userRegions;
            lock (_userRegions)
            {
                userRegions = _userRegions.Where(region => region.Key == cacheName).Select(region => region.Value).ToList();
            }

            // ClearRegion empties each system and user region but leaves the regions and the
            // recorded set in place; a refusal part-way stops the loop, leaves later regions
            // unchanged and is published.
            Execute(null, cache =>
                {
                    foreach (string region in cache.GetSystemRegions().Concat(userRegions))
                    {
                        cache.ClearRegion(region);
                    }

                    return true;
                }, false, cacheName);
            // Trackers are removed whether or not clearing succeeded.
            _monitoringManager.RemoveAllDependencyTrackers();
        }

        public override bool RemoveRegion(string regionName)
        {
            lock (_userRegions)
            {
                // The pair leaves the set before the cache call, so even a refused RemoveRegion
                // stops RemoveAll from clearing that region.
                _userRegions.Remove(new KeyValuePair<string, string>(CacheName, regionName));
            }

            return Execute(regionName, cache => cache.RemoveRegion(regionName), false);
        }

        public override void ResetObjectTimeout(string key, TimeSpan newTimeout, string regionName)
        {
            // Void operation wrapped to return a value for Execute; a refusal is published but the
            // caller gets no result.
            Execute(key, cache =>
                {
                    cache.ResetObjectTimeout(key, newTimeout, regionName);
                    return true;
                }, false);
        }

        public override void ResetObjectTimeout(string key, TimeSpan newTimeout)
        {
            ResetObjectTimeout(key, newTimeout, null);
        }

        public override bool ClearRegion(string regionName)
        {
            // True only when ClearRegion returned without a DataCacheException.
            return Execute(regionName, cache =>
                {
                    cache.ClearRegion(regionName);
                    return true;
                }, false);
        }

        public override bool CreateRegion(string regionName)
        {
            string cacheName = CacheName;
            return Execute(regionName, cache =>
                {
                    bool retval = cache.CreateRegion(regionName);
                    lock (_userRegions)
                    {
                        // Recorded whenever the call completes, also when CreateRegion returns
                        // false because the region already exists.
                        _userRegions.Add(new KeyValuePair<string, string>(cacheName, regionName));
                    }

                    return retval;
                }, false, cacheName);
        }

        public override void SetNamedCache(string cacheName)
        {
            // CacheName is shared by every caller of this instance, so all later calls without
            // their own cache name, including dependency registrations, go to this cache.
            CacheName = cacheName;
        }

        public override void SetDefaultCache()
        {
            CacheName = DefaultCacheName;
        }

        /// <summary>
        /// When the client is closing, drops its dependency trackers and their copy in the cache,
        /// and stops the dependency monitoring it started.
        /// </summary>
        public override void NotifyCacheServer(bool isClientClosing)
        {
            // A notice that the client is not closing has no effect.
            if (!isClientClosing)
            {
                return;
            }

            // Trackers go first, then their copy under the client identifier; RemoveItem skips
            // dependency cleanup for that key.
            _monitoringManager.RemoveAllDependencyTrackers();
            Remove(_cacheClientNodeIdentifier);

            // Held across the loop because PutItem adds under the same lock, and a concurrent add
            // would break the enumeration.
            lock (_monitoredConnectionStrings)
            {
                foreach (string dbConnectionString in _monitoredConnectionStrings)
                {
                    _monitoringManager.StopMonitoring(dbConnectionString);
                }

                _monitoredConnectionStrings.Clear();
            }
        }

        #endregion
    }
}
