using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using CacheProviderEntities;
using CacheProviderInterfaces;
using Microsoft.Practices.Composite.Presentation.Events;

namespace CacheProvider
{
    /// <summary>
    /// Base class of the cache providers that <see cref="CacheBroker"/> loads from the
    /// <c>cacheProvider</c> configuration section and hands every call to.
    /// </summary>
    public abstract class CacheProvider : ProviderBase
    {
        private readonly EventAggregator _eventAggregator = new EventAggregator();

        /// <summary>
        /// Event aggregator on which the provider publishes its <see cref="CacheProviderErrorEvent"/>.
        /// </summary>
        public EventAggregator EventAggregatorInstance
        {
            get { return _eventAggregator; }
        }

        /// <summary>
        /// Log writer of the provider.
        /// </summary>
        public ILogWriter LogWriter { get; protected set; }

        /// <summary>
        /// Expiration time used for items stored without a timeout.
        /// </summary>
        public long DefaultExpirationTimeInMilliSeconds { get; set; }

        /// <summary>
        /// Name of the named cache the provider currently works on.
        /// </summary>
        public string CacheName { get; protected set; }

        /// <summary>
        /// Category the provider logs under.
        /// </summary>
        public string LoggingCategory { get; protected set; }

        /// <summary>
        /// Database whose changes the provider's dependency monitoring watches.
        /// </summary>
        public Database Database { get; protected set; }

        /// <summary>
        /// Key under which this cache client keeps its dependency trackers in the cache.
        /// </summary>
        public abstract string CacheClientNodeIdentifier { get; }

        public abstract bool IsCacheTagSupported { get; }

        public abstract bool IsConcurrencySupported { get; }

        public abstract bool IsRegionSupported { get; }

        public abstract bool IsNamedCacheSupported { get; }

        public abstract bool IsCacheItemVersioningSupported { get; }

        /// <summary>
        /// Compares two cache item versions.
        /// </summary>
        public abstract bool IsCacheVersionSame(object cacheItemVersion, object otherCacheItemVersion);

        /// <summary>
        /// Compares a cache item version with the version of the item stored under the key.
        /// </summary>
        public abstract bool IsCacheVersionSame(object cacheItemVersion, string key, string regionName);

        public abstract bool Add(string key, object value, TimeSpan timeout, string regionName);

        public abstract bool Add(string key, object value, long ttlInMilliSeconds);

        public abstract bool Add(string key, object value, bool useDefaultExpiration);

        public abstract bool Add(string key, object value, IEnumerable<string> cacheTags);

        public abstract bool Add(string key, object value, IEnumerable<string> cacheTags, string regionName);

        public abstract bool Add(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags);

        public abstract bool Add(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName);

        public abstract bool Add(string key, object value, string regionName);

        public abstract bool Add(string key, object value, TimeSpan timeout);

        public abstract bool Add(string key, object value);

        public abstract IDictionary<string, object> Get(params string[] keys);

        public abstract T Get<T>(string key);

        public abstract object Get(string key);

        public abstract object Get(string key, string regionName);

        public abstract object GetAndLock(string key, TimeSpan timeout, out Guid lockId, string regionName, bool forceLock);

        public abstract object GetAndLock(string key, TimeSpan timeout, out Guid lockId, string regionName);

        public abstract object GetAndLock(string key, TimeSpan timeout, out Guid lockId, bool forceLock);

        public abstract object GetAndLock(string key, TimeSpan timeout, out Guid lockId);

        public abstract IEnumerable<KeyValuePair<string, object>> GetObjectsByAllTags(IEnumerable<string> cacheTags, string regionName);

        public abstract IEnumerable<KeyValuePair<string, object>> GetObjectsByAnyTag(IEnumerable<string> cacheTags, string regionName);

        public abstract IEnumerable<KeyValuePair<string, object>> GetObjectsByTag(string cacheTag, string regionName);

        public abstract IEnumerable<KeyValuePair<string, object>> GetObjectsInRegion(string regionName);

        public abstract string GetSystemRegionName(string key);

        public abstract IEnumerable<string> GetSystemRegions();

        public abstract bool Put(string key, object value, DependencyInfo dependencyInfo, TimeSpan timeout);

        public abstract bool Put(string key, object value, string regionName, DependencyInfo dependencyInfo);

        public abstract bool Put(string key, object value, string regionName, DependencyInfo dependencyInfo, TimeSpan timeout);

        public abstract bool Put(string key, object value);

        public abstract bool Put(string key, object value, bool useDefaultTimeout);

        public abstract bool Put(string key, object value, IEnumerable<string> cacheTags);

        public abstract bool Put(string key, object value, DependencyInfo dependencyInfo);

        public abstract bool Put(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags);

        public abstract bool Put(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName);

        public abstract bool Put(string key, object value, IEnumerable<string> cacheTags, string regionName);

        public abstract bool Put(string key, object value, string regionName);

        public abstract bool Put(string key, object value, TimeSpan timeout, string regionName);

        public abstract bool Put(string key, object value, TimeSpan timeout);

        public abstract bool Put<T>(string key, object value, string regionName, TimeSpan timeout, IEnumerable<string> cacheTags,
            DependencyInfo dependencyInfo, Action<T> cacheUpdationCallback, T callbackState, ThreadOption threadOption,
            bool keepSubscriberReferenceAlive);

        public abstract bool Put<T>(string key, object value, string regionName, bool useDefaultTimeout, IEnumerable<string> cacheTags,
            DependencyInfo dependencyInfo, Action<T> cacheUpdationCallback, T callbackState, ThreadOption threadOption,
            bool keepSubscriberReferenceAlive);

        public abstract bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout);

        public abstract bool PutAndUnlock(string key, object value, Guid lockId, IEnumerable<string> cacheTags, string regionName);

        public abstract bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName);

        public abstract bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, string regionName);

        public abstract bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, IEnumerable<string> cacheTags);

        public abstract bool PutAndUnlock(string key, object value, Guid lockId, string regionName);

        public abstract bool PutAndUnlock(string key, object value, Guid lockId);

        public abstract bool PutAndUnlock(string key, object value, Guid lockId, IEnumerable<string> cacheTags);

        public abstract bool Remove(string key, Guid lockId);

        public abstract bool Remove(string key, Guid lockId, string regionName);

        public abstract bool Remove(string key);

        public abstract bool Remove(string key, string regionName);

        public abstract void RemoveAll();

        public abstract bool RemoveRegion(string regionName);

        public abstract void ResetObjectTimeout(string key, TimeSpan newTimeout, string regionName);

        public abstract void ResetObjectTimeout(string key, TimeSpan newTimeout);

        public abstract bool ClearRegion(string regionName);

        public abstract bool CreateRegion(string regionName);

        public abstract void SetNamedCache(string cacheName);

        public abstract void SetDefaultCache();

        /// <summary>
        /// Notifies the cache server of the client's state; true when the client is closing.
        /// </summary>
        public abstract void NotifyCacheServer(bool isClientClosing);
    }
}
