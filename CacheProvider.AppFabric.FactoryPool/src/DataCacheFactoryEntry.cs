/*
 * Pairs a cache factory with a new random Guid generated when the entry is created, giving each
 * pooled factory its own identifier.
 */
using Microsoft.ApplicationServer.Caching;
using System;

namespace CacheProvider.AppFabric.FactoryPool
{
    class DataCacheFactoryEntry
    {
        public DataCacheFactory DataCacheFactory { get; private set; }
        public Guid FactoryId { get; private set; }

        public DataCacheFactoryEntry(DataCacheFactory dataCacheFactory)
        {
            this.DataCacheFactory = dataCacheFactory;
            this.FactoryId = Guid.NewGuid();
        }
    }
}
