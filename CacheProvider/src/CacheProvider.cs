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
        /// <summary>
        /// Each provider instance creates and owns its own aggregator when the object is
        /// constructed, so it already exists before ProviderBase.Initialize runs, and listeners can
        /// subscribe right after the provider is created. Two provider instances never share an
        /// aggregator, so a subscriber has to subscribe on the aggregator of the provider whose
        /// events it wants. The field is readonly, so the instance never changes for the provider's
        /// lifetime. Replacing it would silently cut off everyone who subscribed earlier.
        /// </summary>
        private readonly EventAggregator _eventAggregator = new EventAggregator();

        /// <summary>
        /// Event aggregator on which the provider publishes its <see cref="CacheProviderErrorEvent"/>.
        /// </summary>
        public EventAggregator EventAggregatorInstance
        {
            // This always returns the same instance, and there is no setter, so callers can
            // subscribe to events but cannot swap the aggregator. A reference taken once stays
            // valid for as long as the provider lives.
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

        /// <summary>
        /// Indicates whether items can carry cache tags.
        /// </summary>
        public abstract bool IsCacheTagSupported { get; }

        /// <summary>
        /// Indicates whether items can be locked.
        /// </summary>
        public abstract bool IsConcurrencySupported { get; }

        /// <summary>
        /// Indicates whether the cache has regions.
        /// </summary>
        public abstract bool IsRegionSupported { get; }

        /// <summary>
        /// Indicates whether the provider works on named caches.
        /// </summary>
        public abstract bool IsNamedCacheSupported { get; }

        /// <summary>
        /// Indicates whether cached items carry versions.
        /// </summary>
        public abstract bool IsCacheItemVersioningSupported { get; }

        /// <summary>
        /// Compares two cache item versions.
        /// </summary>
        public abstract bool IsCacheVersionSame(object cacheItemVersion, object otherCacheItemVersion);

        /// <summary>
        /// Compares a cache item version with the version of the item stored under the key in the named cache
        /// (the current one when null or empty).
        /// </summary>
        public abstract bool IsCacheVersionSame(object cacheItemVersion, string key, string regionName, string cacheName);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Add(string key, object value, TimeSpan timeout, string regionName);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Add(string key, object value, long ttlInMilliSeconds);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Add(string key, object value, bool useDefaultExpiration);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Add(string key, object value, IEnumerable<string> cacheTags);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Add(string key, object value, IEnumerable<string> cacheTags, string regionName);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Add(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Add(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Add(string key, object value, string regionName);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Add(string key, object value, TimeSpan timeout);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Add(string key, object value);

        /// <summary>
        /// Gets the cached item(s); null when not found.
        /// </summary>
        public abstract IDictionary<string, object> Get(params string[] keys);

        /// <summary>
        /// Gets the cached item(s); null when not found.
        /// </summary>
        public abstract T Get<T>(string key);

        /// <summary>
        /// Gets the cached item(s); null when not found.
        /// </summary>
        public abstract object Get(string key);

        /// <summary>
        /// Gets the cached item(s); null when not found.
        /// </summary>
        public abstract object Get(string key, string regionName);

        /// <summary>
        /// Gets the item and locks it; the lock id unlocks it.
        /// </summary>
        public abstract object GetAndLock(string key, TimeSpan timeout, out Guid lockId, string regionName, bool forceLock);

        /// <summary>
        /// Gets the item and locks it; the lock id unlocks it.
        /// </summary>
        public abstract object GetAndLock(string key, TimeSpan timeout, out Guid lockId, string regionName);

        /// <summary>
        /// Gets the item and locks it; the lock id unlocks it.
        /// </summary>
        public abstract object GetAndLock(string key, TimeSpan timeout, out Guid lockId, bool forceLock);

        /// <summary>
        /// Gets the item and locks it; the lock id unlocks it.
        /// </summary>
        public abstract object GetAndLock(string key, TimeSpan timeout, out Guid lockId);

        /// <summary>
        /// Gets the items of the region that carry all the tags.
        /// </summary>
        public abstract IEnumerable<KeyValuePair<string, object>> GetObjectsByAllTags(IEnumerable<string> cacheTags, string regionName);

        /// <summary>
        /// Gets the items of the region that carry any of the tags.
        /// </summary>
        public abstract IEnumerable<KeyValuePair<string, object>> GetObjectsByAnyTag(IEnumerable<string> cacheTags, string regionName);

        /// <summary>
        /// Gets the items of the region that carry the tag.
        /// </summary>
        public abstract IEnumerable<KeyValuePair<string, object>> GetObjectsByTag(string cacheTag, string regionName);

        /// <summary>
        /// Gets the items of the region.
        /// </summary>
        public abstract IEnumerable<KeyValuePair<string, object>> GetObjectsInRegion(string regionName);

        /// <summary>
        /// Gets the system region that holds the key.
        /// </summary>
        public abstract string GetSystemRegionName(string key);

        /// <summary>
        /// Gets the system regions of the cache.
        /// </summary>
        public abstract IEnumerable<string> GetSystemRegions();

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, DependencyInfo dependencyInfo, TimeSpan timeout);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, string regionName, DependencyInfo dependencyInfo);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, string regionName, DependencyInfo dependencyInfo, TimeSpan timeout);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, bool useDefaultTimeout);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, IEnumerable<string> cacheTags);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, DependencyInfo dependencyInfo);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, IEnumerable<string> cacheTags, string regionName);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, string regionName);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, TimeSpan timeout, string regionName);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put(string key, object value, TimeSpan timeout);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put<T>(string key, object value, string regionName, TimeSpan timeout, IEnumerable<string> cacheTags,
            DependencyInfo dependencyInfo, Action<T> cacheUpdationCallback, T callbackState, ThreadOption threadOption,
            bool keepSubscriberReferenceAlive);

        /// <summary>
        /// Stores the item, overwriting an existing one.
        /// </summary>
        public abstract bool Put<T>(string key, object value, string regionName, bool useDefaultTimeout, IEnumerable<string> cacheTags,
            DependencyInfo dependencyInfo, Action<T> cacheUpdationCallback, T callbackState, ThreadOption threadOption,
            bool keepSubscriberReferenceAlive);

        /// <summary>
        /// Stores the item locked with the lock id and unlocks it.
        /// </summary>
        public abstract bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout);

        /// <summary>
        /// Stores the item locked with the lock id and unlocks it.
        /// </summary>
        public abstract bool PutAndUnlock(string key, object value, Guid lockId, IEnumerable<string> cacheTags, string regionName);

        /// <summary>
        /// Stores the item locked with the lock id and unlocks it.
        /// </summary>
        public abstract bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName);

        /// <summary>
        /// Stores the item locked with the lock id and unlocks it.
        /// </summary>
        public abstract bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, string regionName);

        /// <summary>
        /// Stores the item locked with the lock id and unlocks it.
        /// </summary>
        public abstract bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, IEnumerable<string> cacheTags);

        /// <summary>
        /// Stores the item locked with the lock id and unlocks it.
        /// </summary>
        public abstract bool PutAndUnlock(string key, object value, Guid lockId, string regionName);

        /// <summary>
        /// Stores the item locked with the lock id and unlocks it.
        /// </summary>
        public abstract bool PutAndUnlock(string key, object value, Guid lockId);

        /// <summary>
        /// Stores the item locked with the lock id and unlocks it.
        /// </summary>
        public abstract bool PutAndUnlock(string key, object value, Guid lockId, IEnumerable<string> cacheTags);

        /// <summary>
        /// Removes the item.
        /// </summary>
        public abstract bool Remove(string key, Guid lockId);

        /// <summary>
        /// Removes the item.
        /// </summary>
        public abstract bool Remove(string key, Guid lockId, string regionName);

        /// <summary>
        /// Removes the item.
        /// </summary>
        public abstract bool Remove(string key);

        /// <summary>
        /// Removes the item.
        /// </summary>
        public abstract bool Remove(string key, string regionName);

        /// <summary>
        /// Removes the item from the named cache (the current one when null or empty), leaving the current one as it is.
        /// </summary>
        public abstract bool Remove(string key, string regionName, string cacheName);

        /// <summary>
        /// Removes all items.
        /// </summary>
        public abstract void RemoveAll();

        /// <summary>
        /// Removes the region and its items.
        /// </summary>
        public abstract bool RemoveRegion(string regionName);

        /// <summary>
        /// Sets a new timeout on the item.
        /// </summary>
        public abstract void ResetObjectTimeout(string key, TimeSpan newTimeout, string regionName);

        /// <summary>
        /// Sets a new timeout on the item.
        /// </summary>
        public abstract void ResetObjectTimeout(string key, TimeSpan newTimeout);

        /// <summary>
        /// Removes the items of the region.
        /// </summary>
        public abstract bool ClearRegion(string regionName);

        /// <summary>
        /// Creates the region.
        /// </summary>
        public abstract bool CreateRegion(string regionName);

        /// <summary>
        /// Makes the named cache the current one.
        /// </summary>
        public abstract void SetNamedCache(string cacheName);

        /// <summary>
        /// Makes the default cache the current one.
        /// </summary>
        public abstract void SetDefaultCache();

        /// <summary>
        /// Notifies the cache server of the client's state; true when the client is closing.
        /// </summary>
        public abstract void NotifyCacheServer(bool isClientClosing);
    }
}
