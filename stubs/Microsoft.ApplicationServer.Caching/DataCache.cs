// Stand-in for the AppFabric cache client (Microsoft.ApplicationServer.Caching) and its cache cluster, kept in memory in this process: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.ApplicationServer.Caching
{
    /// <summary>A named cache: 16 system regions plus user regions, each a set of keyed items.</summary>
    public class DataCache
    {
        private const int SystemRegionCount = 16;
        private static readonly TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(300);
        private readonly object _gate = new object();
        private readonly Dictionary<string, Dictionary<string, Entry>> _regions = new Dictionary<string, Dictionary<string, Entry>>();

        internal DataCache()
        {
            foreach (var name in GetSystemRegions())
            {
                _regions.Add(name, new Dictionary<string, Entry>());
            }
        }

        /// <summary>Stores or overwrites an item, dropping any lock on it; returns its new version.</summary>
        public DataCacheItemVersion Put(string key, object value, TimeSpan timeout, IEnumerable<DataCacheTag> tags, string region)
        {
            lock (_gate)
            {
                var entry = new Entry(value, tags, timeout);
                RegionOf(key, region)[key] = entry;
                return entry.Version;
            }
        }

        /// <summary>Returns the item's value, or null when it is absent.</summary>
        public object Get(string key, string region)
        {
            lock (_gate)
            {
                var entry = Find(key, region);
                return entry == null ? null : entry.Value;
            }
        }

        /// <summary>Returns the item with its current version, or null when it is absent.</summary>
        public DataCacheItem GetCacheItem(string key, string region)
        {
            lock (_gate)
            {
                var entry = Find(key, region);
                return entry == null
                    ? null
                    : new DataCacheItem(key, entry.Value, region ?? GetSystemRegionName(key), entry.Tags.ToArray(), entry.Version);
            }
        }

        /// <summary>Locks the item for the timeout (Zero = 300 seconds) and returns its value.</summary>
        public object GetAndLock(string key, TimeSpan timeout, out DataCacheLockHandle lockHandle, string region, bool forceLock)
        {
            lock (_gate)
            {
                var entry = FindExisting(key, region);
                if (entry.IsLocked() && !forceLock)
                {
                    throw new DataCacheException(DataCacheErrorCode.ObjectLocked, "The object with key '" + key + "' is locked.");
                }

                lockHandle = new DataCacheLockHandle();
                entry.LockHandle = lockHandle;
                entry.LockStart = DateTime.UtcNow;
                entry.LockTimeout = timeout == TimeSpan.Zero ? DefaultLockTimeout : timeout;
                return entry.Value;
            }
        }

        /// <summary>Stores a new value in an item locked by the handle, releases the lock and returns the new version.</summary>
        public DataCacheItemVersion PutAndUnlock(string key, object value, DataCacheLockHandle lockHandle, TimeSpan timeout, IEnumerable<DataCacheTag> tags, string region)
        {
            lock (_gate)
            {
                CheckLock(FindExisting(key, region), key, lockHandle);
                return Put(key, value, timeout, tags, region);
            }
        }

        /// <summary>Removes the item; false when it was absent.</summary>
        public bool Remove(string key, string region)
        {
            lock (_gate)
            {
                return Find(key, region) != null && RegionOf(key, region).Remove(key);
            }
        }

        /// <summary>Removes an item locked by the handle; false when it was absent.</summary>
        public bool Remove(string key, DataCacheLockHandle lockHandle, string region)
        {
            lock (_gate)
            {
                var entry = Find(key, region);
                if (entry == null)
                {
                    return false;
                }

                CheckLock(entry, key, lockHandle);
                return RegionOf(key, region).Remove(key);
            }
        }

        /// <summary>Creates a user region; false when it already existed.</summary>
        public bool CreateRegion(string region)
        {
            lock (_gate)
            {
                if (_regions.ContainsKey(region))
                {
                    return false;
                }

                _regions.Add(region, new Dictionary<string, Entry>());
                return true;
            }
        }

        /// <summary>Removes a user region (a system region is only cleared); false when it did not exist.</summary>
        public bool RemoveRegion(string region)
        {
            lock (_gate)
            {
                Dictionary<string, Entry> items;
                if (region == null || !_regions.TryGetValue(region, out items))
                {
                    return false;
                }

                items.Clear();
                if (!GetSystemRegions().Contains(region))
                {
                    _regions.Remove(region);
                }

                return true;
            }
        }

        /// <summary>Removes every item of the region.</summary>
        public void ClearRegion(string region)
        {
            lock (_gate)
            {
                Region(region).Clear();
            }
        }

        /// <summary>Names of the 16 system regions.</summary>
        public IEnumerable<string> GetSystemRegions()
        {
            return Enumerable.Range(0, SystemRegionCount).Select(SystemRegionName).ToList();
        }

        /// <summary>Name of the system region that holds the key when no region is given.</summary>
        public string GetSystemRegionName(string key)
        {
            return SystemRegionName((key.GetHashCode() & 0x7fffffff) % SystemRegionCount);
        }

        /// <summary>All live items of the region.</summary>
        public IEnumerable<KeyValuePair<string, object>> GetObjectsInRegion(string region)
        {
            return Collect(region, tags => true);
        }

        /// <summary>Live items of the region carrying the tag.</summary>
        public IEnumerable<KeyValuePair<string, object>> GetObjectsByTag(DataCacheTag tag, string region)
        {
            return Collect(region, tags => tags.Contains(tag));
        }

        /// <summary>Live items of the region carrying any of the tags.</summary>
        public IEnumerable<KeyValuePair<string, object>> GetObjectsByAnyTag(IEnumerable<DataCacheTag> tags, string region)
        {
            var wanted = tags.ToList();
            return Collect(region, itemTags => wanted.Any(itemTags.Contains));
        }

        /// <summary>Live items of the region carrying all of the tags.</summary>
        public IEnumerable<KeyValuePair<string, object>> GetObjectsByAllTags(IEnumerable<DataCacheTag> tags, string region)
        {
            var wanted = tags.ToList();
            return Collect(region, itemTags => wanted.All(itemTags.Contains));
        }

        /// <summary>Makes the item expire the new timeout from now (Zero = never).</summary>
        public void ResetObjectTimeout(string key, TimeSpan newTimeout, string region)
        {
            lock (_gate)
            {
                var entry = FindExisting(key, region);
                entry.Start = DateTime.UtcNow;
                entry.Timeout = newTimeout;
            }
        }

        private static string SystemRegionName(int number)
        {
            return "Default_Region_" + number.ToString("0000");
        }

        private List<KeyValuePair<string, object>> Collect(string region, Func<List<DataCacheTag>, bool> match)
        {
            lock (_gate)
            {
                var items = Region(region);
                var result = new List<KeyValuePair<string, object>>();
                foreach (var pair in items.ToList())
                {
                    if (pair.Value.IsExpired())
                    {
                        items.Remove(pair.Key);
                    }
                    else if (match(pair.Value.Tags))
                    {
                        result.Add(new KeyValuePair<string, object>(pair.Key, pair.Value.Value));
                    }
                }

                return result;
            }
        }

        private Dictionary<string, Entry> Region(string region)
        {
            Dictionary<string, Entry> items;
            if (region == null || !_regions.TryGetValue(region, out items))
            {
                throw new DataCacheException(DataCacheErrorCode.RegionDoesNotExist, "The region '" + region + "' does not exist.");
            }

            return items;
        }

        private Dictionary<string, Entry> RegionOf(string key, string region)
        {
            return Region(region ?? GetSystemRegionName(key));
        }

        private Entry Find(string key, string region)
        {
            var items = RegionOf(key, region);
            Entry entry;
            if (items.TryGetValue(key, out entry) && entry.IsExpired())
            {
                items.Remove(key);
                entry = null;
            }

            return entry;
        }

        private Entry FindExisting(string key, string region)
        {
            var entry = Find(key, region);
            if (entry == null)
            {
                throw new DataCacheException(DataCacheErrorCode.KeyDoesNotExist, "The key '" + key + "' does not exist.");
            }

            return entry;
        }

        private void CheckLock(Entry entry, string key, DataCacheLockHandle lockHandle)
        {
            if (!entry.IsLocked())
            {
                throw new DataCacheException(DataCacheErrorCode.ObjectNotLocked, "The object with key '" + key + "' is not locked.");
            }

            if (lockHandle != entry.LockHandle)
            {
                throw new DataCacheException(DataCacheErrorCode.InvalidCacheLockHandle, "The lock handle for key '" + key + "' is not valid.");
            }
        }

        private class Entry
        {
            public readonly object Value;
            public readonly List<DataCacheTag> Tags;
            public readonly DataCacheItemVersion Version = new DataCacheItemVersion();
            public DateTime Start = DateTime.UtcNow;
            public TimeSpan Timeout;
            public DataCacheLockHandle LockHandle;
            public DateTime LockStart;
            public TimeSpan LockTimeout;

            public Entry(object value, IEnumerable<DataCacheTag> tags, TimeSpan timeout)
            {
                Value = value;
                Tags = tags == null ? new List<DataCacheTag>() : tags.ToList();
                Timeout = timeout;
            }

            public bool IsExpired()
            {
                return Timeout != TimeSpan.Zero && DateTime.UtcNow - Start >= Timeout;
            }

            public bool IsLocked()
            {
                return LockHandle != null && DateTime.UtcNow - LockStart < LockTimeout;
            }
        }
    }
}
