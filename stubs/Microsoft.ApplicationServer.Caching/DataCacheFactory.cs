// Stand-in for the AppFabric cache client (Microsoft.ApplicationServer.Caching) and its cache cluster, kept in memory in this process: only the members this project calls.
using System.Collections.Generic;

namespace Microsoft.ApplicationServer.Caching
{
    /// <summary>Hands out named caches; every factory of the process shares the same caches.</summary>
    public class DataCacheFactory
    {
        private static readonly Dictionary<string, DataCache> Caches = new Dictionary<string, DataCache>();

        /// <summary>Creates a factory.</summary>
        public DataCacheFactory()
        {
        }

        /// <summary>Returns the named cache, creating it on first request.</summary>
        public DataCache GetCache(string cacheName)
        {
            lock (Caches)
            {
                DataCache cache;
                if (!Caches.TryGetValue(cacheName, out cache))
                {
                    cache = new DataCache();
                    Caches.Add(cacheName, cache);
                }

                return cache;
            }
        }
    }
}
