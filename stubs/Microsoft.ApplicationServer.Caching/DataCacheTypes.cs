// Stand-in for the AppFabric cache client (Microsoft.ApplicationServer.Caching) and its cache cluster, kept in memory in this process: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.ApplicationServer.Caching
{
    /// <summary>Version of a cached item; every write gets a new one from a process-wide counter.</summary>
    [Serializable]
    public class DataCacheItemVersion : IComparable<DataCacheItemVersion>
    {
        private static long _counter;
        private readonly long _number = Interlocked.Increment(ref _counter);

        internal DataCacheItemVersion()
        {
        }

        /// <summary>Compares two versions by their counter value; a null version sorts first.</summary>
        public int CompareTo(DataCacheItemVersion other)
        {
            return other == null ? 1 : _number.CompareTo(other._number);
        }

        /// <summary>True when the other object is a version with the same counter value.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as DataCacheItemVersion;
            return other != null && other._number == _number;
        }

        /// <summary>Hash of the counter value.</summary>
        public override int GetHashCode()
        {
            return _number.GetHashCode();
        }
    }

    /// <summary>A cached item as returned by DataCache.GetCacheItem.</summary>
    public class DataCacheItem
    {
        internal DataCacheItem(string key, object value, string regionName, IEnumerable<DataCacheTag> tags, DataCacheItemVersion version)
        {
            Key = key;
            Value = value;
            RegionName = regionName;
            Tags = tags;
            Version = version;
        }

        /// <summary>The item's key.</summary>
        public string Key { get; }

        /// <summary>The item's value.</summary>
        public object Value { get; }

        /// <summary>The region holding the item.</summary>
        public string RegionName { get; }

        /// <summary>The item's tags (empty when it has none).</summary>
        public IEnumerable<DataCacheTag> Tags { get; }

        /// <summary>The item's current version.</summary>
        public DataCacheItemVersion Version { get; }
    }

    /// <summary>A string tag attached to cached items; equal when the strings are equal.</summary>
    [Serializable]
    public class DataCacheTag
    {
        private readonly string _tag;

        /// <summary>Creates a tag from a string.</summary>
        public DataCacheTag(string tag)
        {
            _tag = tag;
        }

        /// <summary>True when the other object is a tag with the same string.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as DataCacheTag;
            return other != null && string.Equals(other._tag, _tag);
        }

        /// <summary>Hash of the tag string.</summary>
        public override int GetHashCode()
        {
            return _tag == null ? 0 : _tag.GetHashCode();
        }

        /// <summary>The tag string.</summary>
        public override string ToString()
        {
            return _tag;
        }
    }

    /// <summary>Opaque handle of a lock taken by DataCache.GetAndLock.</summary>
    public class DataCacheLockHandle
    {
        internal DataCacheLockHandle()
        {
        }
    }

    /// <summary>Error raised by the cache, carrying one of the DataCacheErrorCode values.</summary>
    public class DataCacheException : Exception
    {
        /// <summary>Creates the exception with an error code and a message.</summary>
        public DataCacheException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>One of the DataCacheErrorCode values.</summary>
        public int ErrorCode { get; }
    }

    /// <summary>Error codes carried by DataCacheException.</summary>
    public static class DataCacheErrorCode
    {
        /// <summary>The key is not in the cache (or has expired).</summary>
        public const int KeyDoesNotExist = 1;
        /// <summary>The named region does not exist.</summary>
        public const int RegionDoesNotExist = 2;
        /// <summary>The item is locked by another lock.</summary>
        public const int ObjectLocked = 3;
        /// <summary>The item is not locked.</summary>
        public const int ObjectNotLocked = 4;
        /// <summary>The lock handle is not the one locking the item.</summary>
        public const int InvalidCacheLockHandle = 5;
    }
}
