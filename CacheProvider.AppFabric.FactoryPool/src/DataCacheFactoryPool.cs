/*
 * Hands out cache factories from a bounded queue. Each call creates and enqueues a new factory
 * until the queue is full, then moves the oldest entry to the back and returns its factory. Eager
 * loading fills the queue up front.
 */
using Microsoft.ApplicationServer.Caching;
using System.Collections.Generic;
using System.Linq;

namespace CacheProvider.AppFabric.FactoryPool
{
    public class DataCacheFactoryPool
    {
        private readonly int _maxPoolSize;
        /// <summary>
        /// Static, so every pool instance shares this one lock.
        /// </summary>
        private static readonly object Serializer = new object();

        Queue<DataCacheFactoryEntry> _dataCacheFactoriesQueue;

        public DataCacheFactoryPool(int maxPoolSize, bool eagerLoad)
        {
            _maxPoolSize = maxPoolSize;
            // A negative size makes the Queue constructor throw ArgumentOutOfRangeException.
            _dataCacheFactoriesQueue = new Queue<DataCacheFactoryEntry>(maxPoolSize);
            if (eagerLoad)
            {
                for (var i = 0; i < _maxPoolSize; i++)
                {
                    var dataCacheFactory = new DataCacheFactory();
                    var dataCacheFactoryEntry = new DataCacheFactoryEntry(dataCacheFactory);
                    _dataCacheFactoriesQueue.Enqueue(dataCacheFactoryEntry);
                }
            }
        }

        public DataCacheFactory GetDataCacheFactory()
        {
            lock (Serializer)
            {
                return CreateOrExtractDataCacheFactory();
            }
        }

        private DataCacheFactory CreateOrExtractDataCacheFactory()
        {
            DataCacheFactory dataCacheFactory;
            // Example with max 2 and no eager load: calls one and two create A and B, call three
            // returns A, call four returns B. With max zero, Dequeue on the empty queue throws
            // InvalidOperationException.
            if (_dataCacheFactoriesQueue.Count() < _maxPoolSize)
            {
                dataCacheFactory = new DataCacheFactory();
                var dataCacheFactoryEntry = new DataCacheFactoryEntry(dataCacheFactory);
                _dataCacheFactoriesQueue.Enqueue(dataCacheFactoryEntry);
            }
            else
            {
                var dataCacheFactoryEntry = _dataCacheFactoriesQueue.Dequeue();
                dataCacheFactory = dataCacheFactoryEntry.DataCacheFactory;
                _dataCacheFactoriesQueue.Enqueue(dataCacheFactoryEntry);
            }

            return dataCacheFactory;
        }
    }
}
