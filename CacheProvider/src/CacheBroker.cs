namespace CacheProvider
{
    using System;
    using System.Collections.Generic;
    using System.Configuration.Provider;
    using System.Threading;
    using System.Web.Configuration;
    using CacheProviderEntities;

    /// <summary>
    /// Callback delegate used by Invoke to pull thread context before making the callback.
    /// </summary>
    /// <typeparam name="TPayload"><see cref="Type"/> of the payload to pass to the
    /// <see cref="Action{T}"/> call.</typeparam>
    public class UIThreadCallback<TPayload>
    {
        /// <summary>
        /// Wraps callback so it runs through the SynchronizationContext of the thread that wraps
        /// it. A thread with no context gets callback back unchanged.
        /// </summary>
        private static AsyncCallback SyncContextCallback(AsyncCallback callback)
        {
            SynchronizationContext sc = SynchronizationContext.Current;
            if (sc == null)
            {
                return callback;
            }
            return delegate(IAsyncResult asyncResult)
                {
                    // Post queues the call, so the wrapper returns before callback runs.
                    sc.Post(result =>
                        {
                            callback((IAsyncResult)result);
                        }, asyncResult);
                };
        }

        /// <summary>
        /// Performs a <see cref="SynchronizationContext.Post"/> call
        /// (asynchronously invokes the delegate) with the current SyncrhonizationContext,
        /// or on the thread pool when the thread has none
        /// </summary>
        /// <param name="action">The <see cref="Action{T}"/> to call.</param>
        /// <param name="argument">The payload to pass to the <paramref name="action"/> call.</param>
        public void InvokeAction(Action<TPayload> action, TPayload argument)
        {
            (SynchronizationContext.Current ?? new SynchronizationContext()).Post(x => action((TPayload)x), argument);
        }
    }
    ///<summary>
    /// Cache broker: Broker for DCache Operations
    /// It abstracts Cache Operations from underlying Providers
    /// </summary>
    public static class CacheBroker
    {
        /// <summary>
        /// Name of the configuration section read through WebConfigurationManager.
        /// </summary>
        private const string CacheProviderSectionName = "cacheProvider";
        /// <summary>
        /// {0} is the configured default provider name.
        /// </summary>
        private const string FormatProviderUnableToLoadStatement = "Unable To Load Default Cache Provider [{0}]";

        /// <summary>
        /// One provider for the whole process. It is set on the first successful load and never
        /// replaced.
        /// </summary>
        private static CacheProvider _providerInstance;
        /// <summary>
        /// Rebuilt on each load attempt until one succeeds.
        /// </summary>
        private static CacheProviderCollection _providersCollection;

        /// <summary>
        /// Guards only the one-time load. Cache calls run without it.
        /// </summary>
        private static readonly object Serializer = new object();
        /// <summary>
        /// Occurs whenever a cache provider is raising an error event due to issues with cache store operations
        /// This is an aggregation from all cache providers. This usually occurs due to abnormal termination of cache server and connectivity issues between client and server
        /// </summary>

        public static event EventHandler<CacheProviderErrorEventArgs> CacheProviderErrorEvent;

        /// <summary>
        /// Intialized the cache provider based on the configuration specified
        /// </summary>
        /// <returns></returns>
        private static bool EnsureProviderIsLoaded()
        {
            // Returns false while the section is missing, disabled or lists no providers. Since
            // _providerInstance then stays null, the section is read again on every later call.
            bool retval = false;

            // Once loaded, calls take this path without locking.
            if (_providerInstance == null)
            {
                // Run the intialization in a thread safe way
                lock (Serializer)
                {
                    // Checked again under the lock because another thread may have loaded the
                    // provider while this one waited.
                    if (_providerInstance == null)
                    {
                        // read the provider configuration section from the web config
                        var configSection = (CacheProviderSection)WebConfigurationManager.GetSection(CacheProviderSectionName);

                        // With the section missing or disabled, every broker call returns false,
                        // null or default without an error.
                        if ((null != configSection) && configSection.Enabled)
                        {
                            _providersCollection = new CacheProviderCollection();
                            // Instantiate the providers defined in the configuration
                            ProvidersHelper.InstantiateProviders(configSection.Providers, _providersCollection, typeof(CacheProvider));

                            // A section with no providers leaves the broker unloaded.
                            if (_providersCollection.Count > 0)
                            {
                                // The collection gives null for an unknown name. Nothing is
                                // stored, so the ProviderException below repeats on every later
                                // call.
                                _providerInstance = _providersCollection[configSection.DefaultProvider];
                                if (null == _providerInstance)
                                {
                                    string errorMessage = string.Format(FormatProviderUnableToLoadStatement, configSection.DefaultProvider);

                                    throw new ProviderException(errorMessage);
                                }

                                // Registering Provider error event
                                _providerInstance.EventAggregatorInstance
                                    .GetEvent<CacheProviderErrorEvent>()
                                    .Subscribe(Process_ProviderError);


                                // The error subscription is made once, on the only pass that
                                // stores the provider.
                                retval = true;
                            }
                        }
                    }
                    else
                    {
                        // Another thread finished the load while this one waited.
                        retval = true;
                    }
                }
            }
            else
            {
                retval = true;
            }

            return retval;
        }

        /// <summary>
        /// Handles Provider Events. Cacheprovider Error events are generated for all the underlying cache providers
        /// They are aggregated and this function in invoke the cache provider error event (to notify all listeners)
        /// </summary>
        /// <param name="cacheProviderErrorEventArgs">CacheProviderErrorEventArgs</param>
        private static void Process_ProviderError(CacheProviderErrorEventArgs cacheProviderErrorEventArgs)
        {
            // Logged only once a provider with a LogWriter is loaded. The category is the fixed
            // string below, not the provider's LoggingCategory.
            if ((null != _providerInstance) && (null != _providerInstance.LogWriter))
            {
                string message = string.Format("Cache with key {0} is having error:{1}", cacheProviderErrorEventArgs.CacheKey, cacheProviderErrorEventArgs.ErrorMessage);
                // The key is passed both in the message and as the last argument.
                _providerInstance.LogWriter.Write(message, "TomcatLogging", 1, (int)CacheOperation.Error, System.Diagnostics.TraceEventType.Error, cacheProviderErrorEventArgs.CacheKey);
            }
            // With no listener attached, the error is only logged.
            if (null != CacheProviderErrorEvent)
            {
                CacheProviderErrorEvent(cacheProviderErrorEventArgs.Sender, cacheProviderErrorEventArgs);
            }
        }

        /// <summary>
        /// Each capability reads false when no provider is loaded, so false cannot tell unsupported
        /// from unconfigured.
        /// </summary>
        public static bool IsCacheTagSupported
        {
            get
            {
                bool retval = false;

                if (EnsureProviderIsLoaded())
                {
                    retval = _providerInstance.IsCacheTagSupported;
                }

                return retval;
            }
        }

        public static bool IsConcurrencySupported
        {
            get
            {
                bool retval = false;

                if (EnsureProviderIsLoaded())
                {
                    retval = _providerInstance.IsConcurrencySupported;
                }

                return retval;
            }
        }

        public static bool IsRegionSupported
        {
            get
            {
                bool retval = false;

                if (EnsureProviderIsLoaded())
                {
                    retval = _providerInstance.IsRegionSupported;
                }

                return retval;
            }
        }

        public static bool IsNamedCacheSupported
        {
            get
            {
                bool retval = false;

                if (EnsureProviderIsLoaded())
                {
                    retval = _providerInstance.IsNamedCacheSupported;
                }

                return retval;
            }
        }

        /// <summary>
        /// Null when no provider is configured. Reading it also triggers the load.
        /// </summary>
        public static CacheProvider Provider
        {
            get
            {
                CacheProvider retVal = null;

                if (EnsureProviderIsLoaded())
                {
                    retVal = _providerInstance;
                }

                return retVal;
            }
        }

        /// <summary>Returns the default expiration time of the object that is added to the cache.
        /// </summary>
        public static long DefaultExpirationTimeInMilliSeconds
        {
            get
            {
                // 0 when no provider is loaded.
                long retval = 0;

                if (EnsureProviderIsLoaded())
                {
                    retval = _providerInstance.DefaultExpirationTimeInMilliSeconds;
                }

                return retval;
            }

            set
            {
                // Ignored when no provider is loaded. Otherwise it changes the default timeout of
                // every later call in the process.
                if (EnsureProviderIsLoaded())
                {
                    _providerInstance.DefaultExpirationTimeInMilliSeconds = value;
                }
            }
        }


        /// <summary>
        /// Adds a new object to the named cache region, given a key and a value, specifying a time duration for the cached object.
        /// If item already exists in the cache, it is overwritten.
        /// All items are overridden with the specified ttl
        /// </summary>
        /// <param name="timeout">A System.TimeSpan object that represents the interval between the time the specified object
        /// was added to the cache and the time when it expires.</param>
        /// <param name="key">The key under which to store the value.</param>
        /// <param name="value">The value to store.</param>
        /// <param name="regionName">The name of the region under which to store the value</param>
        /// <returns>Indicates if the object is added to cache store</returns>
        public static bool Add(string key, object value, TimeSpan timeout, string regionName)
        {
            // false means either that no provider is loaded or that the provider refused the item.
            // The two are not told apart.
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval =  _providerInstance.Add(key, value, timeout, regionName);
            }

            return retval;
        }
        /// <summary>
        /// Adds a new object to the default cache region, given a key and a value, specifying a time duration for the cached object.
        /// If item already exists in the cache, it is overwritten.
        /// All items are overridden with the specified ttl
        /// </summary>
        /// <param name="ttlInMilliSeconds">Time to live value in milliseconds</param>
        /// <param name="key">The key under which to store the value.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>Indicates if the object is added to cache store</returns>
        public static bool Add(string key, object value, long ttlInMilliSeconds)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // For example, 30000 ms keeps the item for 30 seconds.
                retval = _providerInstance.Add(key, value, ttlInMilliSeconds);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the default cache region, with the specified key and value. This method sets expiration info
        /// for the items based on the default Ttl configured. If item already exists in the cache, it is overwritten.
        /// </summary>
        /// <remarks>
        /// The Add overloads throw an ArgumentNullException if the key or value parameter is null.
        /// The maximum size of a cached object is limited by the available cache size.
        /// </remarks>
        /// <param name="value">The value to store.</param>
        /// <param name="key">The key under which to store the value.</param>
        /// <param name="useDefaultExpiration">indicates wither to use default ttl</param>
        /// <returns>Indicates if the object is added to cache store</returns>
        public static bool Add(string key, object value, bool useDefaultExpiration)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // With false, the AppFabric provider passes TimeSpan.Zero as the timeout.
                retval = _providerInstance.Add(key, value, useDefaultExpiration);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the default cache region, given a key, a value and cachetags that would allow asscoiation of multiple keys.
        /// This method sets expiration info for the items based on the default Ttl configured.
        /// CacheTags could be used for retrieving all items associated viz. GetObjectsByAllTags(), GetObjectsByAnyTag() and GetObjectsByTag().
        /// If item already exists in the cache, it is overwritten.
        /// </summary>
        /// <param name="value">The value to store</param>
        /// <param name="key">The key under which to store the value.</param>
        /// <param name="cacheTags">Cachetags that could be used to reference this object. <see cref="Addendum"/></param>
        /// <returns>Indicates if the object is added to cache store</returns>
        public static bool Add(string key, object value, IEnumerable<string> cacheTags)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // Null tags store the item with no tags.
                retval = _providerInstance.Add(key, value, cacheTags);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the cache region, given a key, a value and cachetags that would allow asscoiation of multiple keys.
        /// This method sets expiration info for the items based on the default Ttl configured.
        /// CacheTags could be used for retrieving all items associated viz. GetObjectsByAllTags(), GetObjectsByAnyTag() and GetObjectsByTag().
        /// If item already exists in the cache, it is overwritten.
        /// </summary>
        /// <param name="value">The value to store</param>
        /// <param name="key">The key under which to store the value.</param>
        /// <param name="cacheTags">Cachetags that could be used to reference this object. <see cref="Addendum"/></param>
        /// <param name="regionName">The name of the region under which to store the value.</param>
        /// <returns>Indicates if the object is added to cache store</returns>
        public static bool Add(string key, object value, IEnumerable<string>cacheTags, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Add(key, value, cacheTags, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to default copy region, given a key, a value and cache tags, while specifiying a time duration for the cached object.
        /// CacheTags could be used for retrieving all items associated viz. GetObjectsByAllTags(), GetObjectsByAnyTag() and GetObjectsByTag().
        /// If item already exists in the cache, it is overwritten.
        /// </summary>
        /// <param name="timeout">A System.TimeSpan object that represents the interval between the time the specified object
        /// was added to the cache and the time when it expires.</param>
        /// <param name="key">The key under which to store the value.</param>
        /// <param name="value">The value to store in the region.</param>
        /// <param name="cacheTags">Cachetags that could be used to reference this object. <see cref="Addendum"/></param>
        /// <returns>Indicates if the object is added to cache store</returns>
        public static bool Add(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // The region is null, so the item goes to the default region.
                retval = _providerInstance.Add(key, value, timeout, cacheTags);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the custom cache region, given a key, a value and cache tags, while specifiying a time duration for the cached object.
        /// CacheTags could be used for retrieving all items associated viz. GetObjectsByAllTags(), GetObjectsByAnyTag() and GetObjectsByTag().
        /// If item already exists in the cache, it is overwritten.
        /// </summary>
        /// <param name="timeout">A System.TimeSpan object that represents the interval between the time the specified object
        /// was added to the cache and the time when it expires.</param>
        /// <param name="key">The key under which to store the value.</param>
        /// <param name="value">The value to store in the region.</param>
        /// <param name="cacheTags">Cachetags that could be used to reference this object. <see cref="Addendum"/></param>
        /// <param name="regionName">The name of the region under which to store the value.</param>
        /// <returns>Indicates if the object is added to cache store</returns>
        public static bool Add(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Add(key, value, timeout, cacheTags, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the custom cache region given a key and a value.
        /// It sets expiration info for the items based on the default Ttl configured.
        /// If item already exists in the cache, it is overwritten.
        /// </summary>
        /// <remarks>
        /// The Add overloads throw an ArgumentNullException if the key or value parameter is null.
        /// The maximum size of a cached object is limited by the available cache size.
        /// </remarks>
        /// <param name="value">The value to store in the region.</param>
        /// <param name="key">The key under which to store the value.</param>
        /// <param name="regionName">The name of the region under which to store the value.</param>
        /// <returns>Indicates if the object is added to cache store</returns>
        public static bool Add(string key, object value, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // The default timeout is the provider's value at the time of this call.
                retval = _providerInstance.Add(key, value, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the default cache region, given a key and a value, specifying a time duration for the cached object.
        /// If item already exists in the cache, it is overwritten.
        /// </summary>
        /// <param name="value">The value to store.</param>
        /// <param name="key">The key under which to store the value.</param>
        /// <param name="timeout">A System.TimeSpan object that represents the interval between the time the specified object
        /// was added to the cache and the time when it expires.</param>
        /// <returns>Indicates if the object is added to cache store</returns>
        public static bool Add(string key, object value, TimeSpan timeout)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Add(key, value, timeout);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the default cache region with the specified key and value.
        /// It sets expiration info for the items based on the default Ttl configured. If item already exists in the cache, it is overwritten.
        /// </summary>
        /// <remarks>
        /// The Add overloads throw an ArgumentNullException if the key or value parameter is null.
        /// The maximum size of a cached object is limited by the available cache size.
        /// </remarks>
        /// <param name="value">The value to store in the cache.</param>
        /// <param name="key">The key under which to store the value.</param>
        /// <returns>Indicates if the object is added to cache store</returns>
        public static bool Add(string key, object value)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // Uses the default timeout and the default region, with no tags.
                retval = _providerInstance.Add(key, value);
            }

            return retval;
        }

        /// <summary>
        /// Gets the cached entry with the given key from  the given region. If the given key is null an ArgumentNullException is thrown.
        /// </summary>
        /// <remarks>
        /// An ArgumentNullException is thrown if the key parameter is null. The method returns null if no matching entry exists in the cache.
        /// </remarks>
        /// <param name="keys">Must be a non-null string value</param>
        /// <returns>returns dictionary containing all matching key value pair </returns>
        public static IDictionary<string, object> Get(params string[] keys)
        {
            // Null when no provider is loaded. The AppFabric provider also returns null when the
            // cache refused, and leaves missing keys out of the dictionary.
            IDictionary<string, object> retval = null;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Get(keys);
            }

            return retval;
        }

		/// <summary>
        /// Retrieves cached item as a strongly typed object using the specified key
        /// </summary>
        /// The method returns null if no matching entry exists in the cache.
        ///<exception cref="ArgumentException"></exception>
        ///<exception cref="InvalidCastException"></exception>
        /// <param name="key">Specifies a case-sensitive string used to retrieve the item from the cache.</param>
        /// <typeparam name="T">The type to which to cast the retrieved item from the cache.</typeparam>
        /// <returns>A reference to the object retrieved from the cache</returns>
        public static T Get<T>(string key) 
        {
            // default(T) when no provider is loaded, the same result as a miss.
            T retVal = default(T);

            if (EnsureProviderIsLoaded())
            {
                retVal = _providerInstance.Get<T>(key);
            }

            return retVal;
        }
        /// <summary>
        /// Gets the cached entry with the given key. If the given key is null an ArgumentNullException is thrown.
        /// </summary>
        /// <remarks>
        /// An ArgumentNullException is thrown if the key parameter is null. The method returns null if no matching entry exists in the cache.
        /// </remarks>
        /// <param name="key">The key for the case-sensitive string used to retrieve the item from the cache.</param>
        /// <returns>A reference to the cached data stored with the key value parameter, or a null reference if the item is not found.</returns>
        public static object Get(string key)
        {
            object retval = null;

            if (EnsureProviderIsLoaded())
            {
                // Reads the default region.
                retval = _providerInstance.Get(key);
            }

            return retval;
        }

        /// <summary>
        /// Gets the cached entry independent of the __CACHE region. If the given key is null an ArgumentNullException is thrown.
        /// </summary>
        /// <remarks>
        /// An ArgumentNullException is thrown if the key parameter is null. The method returns null if no matching entry exists in the cache.
        /// </remarks>
        /// <param name="key">The key for the case-sensitive string used to retrieve the item from the cache.</param>
        /// <param name="regionName">Name of the region.</param>
        /// <returns>A reference to the cached data stored with the key value parameter, or a null reference if the item is not found.</returns>
        public static object Get(string key, string regionName)
        {
            object retval = null;

            if (EnsureProviderIsLoaded())
            {
                // A null regionName reads the default region.
                retval = _providerInstance.Get(key, regionName);
            }

            return retval;
        }


        /// <summary>
        /// Gets the cached entry with the given key for the default cache. Also locks the cache for the
        /// default timeout and returns a lockId that can be used to unlock the value
        /// </summary>
        /// <param name="value">out returns the value associated with the lock</param>
        /// <param name="lockId">out returns lock id.</param>
        /// <param name="timeout">Timeout defines how long the item could be locked. If zero is specified, the default 300 sec is used</param>
        /// <param name="regionName">Name of the region.</param>
        /// <param name="forceLock">The value if passed as true will cause all cached objects with the specified
        /// key to be unlocked and then locked with the lock ID and value as its locked
        /// If false will throw DataCacheException indicating there was an attempt to write to a locked object</param>
        /// <param name="key">The key for the case-sensitive string used to retrieve the item from the cache.</param>
        /// <param name="timeout">Default lock time out</param>
        /// <param name="lockId">Pass Lock Id as out parameter</param>
        /// <returns>A reference to the cached data stored with the key value parameter, or a null reference if the item is not found.</returns>
        public static object GetAndLock(string key, TimeSpan timeout, out Guid lockId, string regionName, bool forceLock)
        {
            object retval = null;

            // The out value is set first so it is assigned on every path. Guid.Empty means no lock
            // was taken.
            lockId = Guid.Empty;
            if (EnsureProviderIsLoaded())
            {
                // The lockId returned is only usable with this provider instance, which keeps the
                // handle behind it.
                retval = _providerInstance.GetAndLock(key, timeout, out lockId, regionName, forceLock);
            }

            return retval;
        }

        /// <summary>
        /// Gets the cached entry with the given key for the default cache. Also locks the cache for the
        /// default timeout and returns a lockId that can be used to unlock the value
        /// </summary>
        /// <param name="value">out returns the value associated with the lock</param>
        /// <param name="lockId">out returns lock id.</param>
        /// <param name="timeout">Timeout defines how long the item could be locked. If zero is specified, the default 300 sec is used</param>
        /// <param name="regionName">Name of the region.</param>
        /// <param name="key">The key for the case-sensitive string used to retrieve the item from the cache.</param>
        /// <param name="timeout">Default lock time out</param>
        /// <param name="lockId">Pass Lock Id as out parameter</param>
        /// <returns>A reference to the cached data stored with the key value parameter, or a null reference if the item is not found.</returns>
        public static object GetAndLock(string key, TimeSpan timeout, out Guid lockId, string regionName)
        {
            object retval = null;

            lockId = Guid.Empty;
            if (EnsureProviderIsLoaded())
            {
                // forceLock is false here.
                retval = _providerInstance.GetAndLock(key, timeout, out lockId, regionName);
            }

            return retval;
        }

        public static object GetAndLock(string key, TimeSpan timeout, out Guid lockId, bool forceLock)
        {
            object retval = null;
            // Same Guid.Empty rule as the other overloads.
            lockId = Guid.Empty;

            if (EnsureProviderIsLoaded())
            {
                // The region is null, so the default region is used.
                retval = _providerInstance.GetAndLock(key, timeout, out lockId, forceLock);
            }

            return retval;
        }

        /// <summary>
        /// Gets the cached entry with the given key for the default cache. Also locks the cache for the
        /// default timeout and returns a lockId that can be used to unlock the value
        /// </summary>
        /// <param name="value">out returns the value associated with the lock</param>
        /// <param name="lockId">out returns lock id.</param>
        /// <param name="timeout">Timeout defines how long the item could be locked. If zero is specified, the default 300 sec is used</param>
        /// <param name="key">The key for the case-sensitive string used to retrieve the item from the cache.</param>
        /// <param name="timeout">Default lock time out</param>
        /// <param name="lockId">Pass Lock Id as out parameter</param>
        /// <returns>A reference to the cached data stored with the key value parameter, or a null reference if the item is not found.</returns>
        public static object GetAndLock(string key, TimeSpan timeout, out Guid lockId)
        {
            object retval = null;

            lockId = Guid.Empty;
            if (EnsureProviderIsLoaded())
            {
                // Uses the default region without forcing the lock.
                retval = _providerInstance.GetAndLock(key, timeout, out lockId);
            }

            return retval;
        }

        /// <summary>
        /// Retrieves all cache item that match all the given CacheTags.
        /// </summary>
        /// <remarks>
        /// The method returns null if no matching entry exists in the cache.
        /// </remarks>
        /// <param name="cacheTags">Cache Tags that would be used for searching for objects /// <see cref="Addendum"/></param>
        /// <param name="regionName">Name of the region.</param>
        /// <returns>A collection of keys and objects associated with default or named region</returns>
        public static IEnumerable<KeyValuePair<string, object>> GetObjectsByAllTags(IEnumerable<string> cacheTags, string regionName)
        {
            IEnumerable<KeyValuePair<string, object>> retval = null;

            if (EnsureProviderIsLoaded())
            {
                // Null when no provider is loaded or when the cache refused the query.
                retval = _providerInstance.GetObjectsByAllTags(cacheTags, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Retrieves all cache item that match any of the given CacheTags.
        /// </summary>
        /// <remarks>
        /// The method returns null if no matching entry exists in the cache.
        /// </remarks>
        /// <param name="cacheTags">Cache Tags that would be used for searching for objects /// <see cref="Addendum"/></param>
        /// <param name="regionName">Name of the region.</param>
        /// <returns>A collection of keys and objects associated with default or named region</returns>
        public static IEnumerable<KeyValuePair<string, object>> GetObjectsByAnyTag(IEnumerable<string> cacheTags, string regionName)
        {
            IEnumerable<KeyValuePair<string, object>> retval = null;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.GetObjectsByAnyTag(cacheTags, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Retrieves all cache item that match the given CacheTags.
        /// </summary>
        /// <remarks>
        /// The method returns null if no matching entry exists in the cache.
        /// </remarks>
        /// <param name="cacheTag">Cache Tag that would be used for searching for objects /// <see cref="Addendum"/></param>
        /// <param name="regionName">Name of the region.</param>
        /// <returns>A collection of keys and objects associated with default or named region</returns>
        public static IEnumerable<KeyValuePair<string, object>> GetObjectsByTag(string cacheTag, string regionName)
        {
            IEnumerable<KeyValuePair<string, object>> retval = null;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.GetObjectsByTag(cacheTag, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Gets all objects within the region
        /// </summary>
        /// <remarks>
        /// The method returns null if no matching entry exists in the cache.
        /// </remarks>
        /// <param name="regionName">Name of the region.</param>
        /// <returns>Returns IDictionaryEnumerator for the specified Cache Region</returns>
        public static IEnumerable<KeyValuePair<string, object>> GetObjectsInRegion(string regionName)
        {
            IEnumerable<KeyValuePair<string, object>> retval = null;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.GetObjectsInRegion(regionName);
            }

            return retval;
        }

        /// <summary>
        /// Gets the current region name for the given key
        /// </summary>
        /// <remarks>
        /// The method returns null if no matching entry exists in the cache.
        /// </remarks>
        /// <param name="key">The key whose region needs to be determined.</param>
        /// <returns>Returns region name for the given key</returns>
        public static string GetSystemRegionName(string key)
        {
            string retval = null;

            if (EnsureProviderIsLoaded())
            {
                // Null when no provider is loaded or the cache refused.
                retval = _providerInstance.GetSystemRegionName(key);
            }

            return retval;
        }

        /// <summary>
        ///  Gets all the regions within the current cache instance
        /// </summary>
        /// <remarks>
        /// The method returns null if no matching entry exists in the cache.
        /// </remarks>
        /// <returns>Returns Instance of IDictionary for all the regions within the cache</returns>
        public static IEnumerable<string> GetSystemRegions()
        {
            IEnumerable<string> retval = null;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.GetSystemRegions();
            }

            return retval;
        }


        /// <summary>
        /// Inserts an object into the Cache object with dependencies, expiration and priority policies.
        /// Regardless of the value for absoluteExpiration, specifying the absoluteExpiration is ignored and sliding expiration is set
        /// to the value of sliding expiration.
        /// </summary>
        /// <param name="key">A unique identifier for cached object.</param>
        /// <param name="value">The object which has to be persisted in the cache.</param>
        /// <param name="dependencyInfo">The object has a dependency information.</param>
        /// <param name="timeout">A expiration time span.</param>
        public static bool Put(string key, object value, DependencyInfo dependencyInfo, TimeSpan timeout)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // The region is null. Dependency tracking starts only after the put succeeds.
                retval = _providerInstance.Put(key, value, dependencyInfo, timeout);
            }

            return retval;
        }

        /// <summary>
        /// Inserts or overwrites an object into the Cache Region, given a key and a value.
        /// An ArgumentNullException is thrown if both key and value are null.
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="regionName">Name of the region.</param>
        /// <param name="dependencyInfo">Dependency info for the key.</param>
        public static bool Put(string key, object value, string regionName, DependencyInfo dependencyInfo)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // Uses the default timeout. Only SQL dependencies are tracked.
                retval = _providerInstance.Put(key, value, regionName, dependencyInfo);
            }

            return retval;
        }

        /// <summary>
        /// Inserts an object into the Cache Region, given a key , value along with time to live of the object which is specified by timeout argument.
        /// If item already exists in the cache, it is overwritten.
        /// </summary>
        /// <param name="timeout">A System.TimeSpan object that represents the interval between the time the inserted object
        /// is added to the cache and the time when it expires.</param>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="regionName">Name of the region.</param>
        /// <param name="dependencyInfo">Depencency info for the key.</param>
        public static bool Put(string key, object value, string regionName, DependencyInfo dependencyInfo, TimeSpan timeout)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Put(key, value, regionName, dependencyInfo, timeout);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the custom cache region, with the specified key and value.
        /// This method sets expiration info for the items based on the default Ttl configured. If item already exists in the cache, it is overwritten.
        /// </summary>
        /// <remarks>
        /// The Add overloads throw an ArgumentNullException if the key or value parameter is null.
        /// The maximum size of a cached object is limited by the available cache size.
        /// </remarks>
        /// <param name="value">The value to store in the cache.</param>
        /// <param name="key">The key under which to store the value.</param>
        public static bool Put(string key, object value)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // Uses the default timeout and the default region, with no tags.
                retval = _providerInstance.Put(key, value);
            }

            return retval;
        }
        /// <summary>
        /// Inserts list of objects into the Object Cache, given a list of key and a list of values.
        /// Exception is thrown if the value for corresponding key is not present
        /// </summary>
        /// <param name="value">The value to store in the cache.</param>
        /// <param name="key">The key under which to store the value.</param>
        public static bool Put(string key, object value, bool useDefaultTimeout)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // With false, the AppFabric provider passes TimeSpan.Zero as the timeout.
                retval = _providerInstance.Put(key, value, useDefaultTimeout);
            }

            return retval;
        }

        /// <summary>
        /// Inserts an object into the Cache Region, given a key and a value and tags which could be used to search and group related keys.
        /// An ArgumentNullException is thrown if both key and value are null.
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="cacheTags">Cache Tags that would be used for creating relationship with other cache keys <see cref="Addendum"/></param>
        public static bool Put(string key, object value, IEnumerable<string> cacheTags)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Put(key, value, cacheTags);
            }

            return retval;
        }
        /// <summary>
        /// Inserts an object into the Cache  Region, given a key and a value and tags which could be used to search and group related keys.
        /// An ArgumentNullException is thrown if both key and value are null.
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="cacheTags">Cache Tags that would be used for creating relationship with other cache keys</param>
        /// <param name="regionName">Name of the region.</param>
        /// <param name="dependencyInfo">The object has a dependency information.</param>
        public static bool Put(string key, object value, CacheProviderEntities.DependencyInfo dependencyInfo)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // Uses the default region and default timeout. Only SQL dependencies are tracked.
                retval = _providerInstance.Put(key, value, dependencyInfo);
            }

            return retval;
        }

        /// <summary>
        /// Inserts an object into the Cache, given a key and a value, specifying a time duration for the cached object.
        /// CacheTags could be used for retrieving all items associated viz. GetObjectsByAllTags(), GetObjectsByAnyTag() and GetObjectsByTag().
        /// An ArgumentNullException is thrown if both key and value are null.
        /// </summary>
        /// <param name="timeout">A System.TimeSpan object that represents the interval between the time the specified object
        /// is added to the cache and the time when it expires.</param>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="cacheTags">Cache Tags that would be used for creating relationship with other cache keys</param>
        public static bool Put(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Put(key, value, timeout, cacheTags);
            }

            return retval;
        }

        /// <summary>
        /// Inserts an object into the Cache custom region, given a key and a value, specifying a time duration for the cached object.
        /// CacheTags could be used for retrieving all items associated viz. GetObjectsByAllTags(), GetObjectsByAnyTag() and GetObjectsByTag().
        /// An ArgumentNullException is thrown if both key and value are null.
        /// </summary>
        /// <param name="timeout">A System.TimeSpan object that represents the interval between the time the specified object
        /// is added to the cache and the time when it expires.</param>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="cacheTags">Cache Tags that would be used for creating relationship with other cache keys</param>
        /// <param name="regionName">Name of the region.</param>
        public static bool Put(string key, object value, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Put(key, value, timeout, cacheTags, regionName);
            }

            return retval;
        }
        /// <summary>
        /// Inserts an object into the Cache Region, given a key and a value and tags which could be used to search and group related keys.
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="cacheTags">Cache Tags that would be used for creating relationship with other cache keys</param>
        /// <param name="regionName">Name of the region.</param>
        public static bool Put(string key, object value, IEnumerable<string> cacheTags, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Put(key, value, cacheTags, regionName);
            }

            return retval;
        }
        /// <summary>
        /// Inserts or overwrites an object into the Cache Region, given a key and a value.
        /// An ArgumentNullException is thrown if both key and value are null.
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="regionName">Name of the region.</param>
        public static bool Put(string key, object value, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Put(key, value, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Inserts an object into the Cache custom region, given a key and a value, specifying a time duration for the cached object.
        /// An ArgumentNullException is thrown if both key and value are null.
        /// </summary>
        /// <param name="timeout">A System.TimeSpan object that represents the interval between the time the specified object
        /// is added to the cache and the time when it expires.</param>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="regionName">Name of the region.</param>
        public static bool Put(string key, object value, TimeSpan timeout, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Put(key, value, timeout, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Inserts an object into the Cache  with a specified expiration policy, given a key and a value.
        /// An ArgumentNullException is thrown if both key and value are null.
        /// </summary>
        /// <param name="value">The item to cache.</param>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="timeout">A System.TimeSpan object that represents the interval between the time the specified object
        /// is added to the cache and the time when it expires.</param>
        public static bool Put(string key, object value, TimeSpan timeout)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Put(key, value, timeout);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the cache given a key and a value applying the specified expiry rules
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="timeout">Timeout defines how long the item could be locked. If zero is specified, the default 300 sec is used</param>
        /// <param name="lockId">Lock Id that was return by the GetAndLock Method</param>
        public static bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // lockId must come from GetAndLock on this process's provider. Any other Guid maps
                // to no lock handle.
                retval = _providerInstance.PutAndUnlock(key, value, lockId, timeout);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the cache given a key and a value, with cache tags to support retrieval and expiration specified in days
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="timeout">Timeout defines how long the item could be locked. If zero is specified, the default 300 sec is used</param>
        /// <param name="lockId">Lock Id that was return by the GetAndLock Method</param>
        /// <param name="regionName">Name of the region.</param>
        /// <param name="cacheTags">Cache Tags</param>
        public static bool PutAndUnlock(string key, object value, Guid lockId, IEnumerable<string> cacheTags, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.PutAndUnlock(key, value, lockId, cacheTags, regionName);
            }

            return retval;
        }
        /// <summary>
        /// Adds a new object to the cache given a key and a value, with cache tags to support retrieval specified in days
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="timeout">Timeout defines how long the item could be locked. If zero is specified, the default 300 sec is used</param>
        /// <param name="lockId">Lock Id that was return by the GetAndLock Method</param>
        /// <param name="regionName">Name of the region.</param>
        public static bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, IEnumerable<string> cacheTags, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.PutAndUnlock(key, value, lockId, timeout, cacheTags, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the cache given a key and a value applying the se
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="timeout">Timeout defines how long the item could be locked. If zero is specified, the default 300 sec is used</param>
        /// <param name="lockId">Lock Id that was return by the GetAndLock Method</param>
        /// <param name="regionName">Name of the region.</param>
        public static bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.PutAndUnlock(key, value, lockId, timeout, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the cache given a key and a value, with cache tags to support retrieval and expiration specified in days
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="timeout">Timeout defines how long the item could be locked. If zero is specified, the default 300 sec is used</param>
        /// <param name="lockId">Lock Id that was return by the GetAndLock Method</param>
        /// <returns>Status of the putandunlock operation</returns>
        public static bool PutAndUnlock(string key, object value, Guid lockId, TimeSpan timeout, IEnumerable<string> cacheTags)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.PutAndUnlock(key, value, lockId, timeout, cacheTags);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the cache given a key and a value
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="timeout">Timeout defines how long the item could be locked. If zero is specified, the default 300 sec is used</param>
        /// <param name="lockId">Lock Id that was return by the GetAndLock Method</param>
        /// <param name="regionName">Name of the region.</param>
        public static bool PutAndUnlock(string key, object value, Guid lockId, string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.PutAndUnlock(key, value, lockId, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the cache given a key and a value
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="lockId">Lock Id that was return by the GetAndLock Method</param>
        public static bool PutAndUnlock(string key, object value, Guid lockId)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // Uses the default timeout and the default region.
                retval = _providerInstance.PutAndUnlock(key, value, lockId);
            }

            return retval;
        }

        /// <summary>
        /// Adds a new object to the cache given a key and a value, with cache tags to support retrieval
        /// </summary>
        /// <param name="key">The key with which to reference the item.</param>
        /// <param name="value">The item to cache.</param>
        /// <param name="timeout">Timeout defines how long the item could be locked. If zero is specified, the default 300 sec is used</param>
        /// <param name="lockId">Lock Id that was return by the GetAndLock Method</param>
        public static bool PutAndUnlock(string key, object value, Guid lockId, IEnumerable<string> cacheTags)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.PutAndUnlock(key, value, lockId, cacheTags);
            }

            return retval;
        }

		/// <summary>
        /// Inserts an object into the Cache with dependencies, expiration and priority policies.
        /// The ExpirationTimeSpan is the amount of time after which the item will expire; a TimeSpan.Zero results in the item not expiring.
        /// </summary>
        /// <param name="key">A unique identifier for cached object.</param>
        /// <param name="value">The object which has to be persisted in the cache.</param>
        /// <param name="region">Name of the region.</param>
        /// <param name="dependencyInfo">The object has a dependency information.</param>
        /// <param name="cacheTags">Cache Tags that would be used for creating relationship with other cache keys</param>
        /// <param name="expiration">A expiration policy.</param>
        /// <param name="cacheItemUpdateNotifyCallback">A cache item update callback.</param>
        /// <param name="callbackState">A state</param>
        /// <param name="threadOption">An option to control threading.</param>
        /// <param name="keepSubscriberReferenceAlive">Whether to keep a hard reference to the subscriber.</param>
        public static bool Put<T>(string key, object value, string regionName, TimeSpan timeout, IEnumerable<string> cacheTags, DependencyInfo dependencyInfo, Action<T> cacheUpdationCallback, T callbackState, Microsoft.Practices.Composite.Presentation.Events.ThreadOption threadOption, bool keepSubscriberReferenceAlive) // for the UI to specify an action to change e.g. a Cursor
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // In the AppFabric provider, the callback, its state and the thread option are
                // used only when a SQL dependency is tracked.
                retval = _providerInstance.Put(key, value, regionName, timeout, cacheTags, dependencyInfo, cacheUpdationCallback, callbackState, threadOption, keepSubscriberReferenceAlive);
            }

            return retval;
        }

        public static bool Put<T>(string key, object value, string regionName, bool useDefaultTimeout, IEnumerable<string> cacheTags, DependencyInfo dependencyInfo, Action<T> cacheUpdationCallback, T callbackState, Microsoft.Practices.Composite.Presentation.Events.ThreadOption threadOption, bool keepSubscriberReferenceAlive) // for the UI to specify an action to change e.g. a Cursor
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // With false, the AppFabric provider passes TimeSpan.Zero as the timeout.
                retval = _providerInstance.Put(key, value, regionName, useDefaultTimeout, cacheTags, dependencyInfo, cacheUpdationCallback, callbackState, threadOption, keepSubscriberReferenceAlive);
            }

            return retval;
        }

        /// <summary>
        /// Removes cache entry with the given key from the cache without regard to Region if lock ID used successfully to lock the object.
        /// AN DataCacheException is thrown with AN DataCacheErrorCode of ErrorKeyWithRegionDoesnotExist if the object for the given key is not in cache
        /// is given or ErrorObjectLocked if the region is locked with a different lock Id.
        /// </summary>
        /// <param name="key">The key for the cache entry to remove.</param/// <param name="lockId">Pass Lock Id as out parameter</param>>
        public static bool Remove(string key, Guid lockId)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // The lock mapping is dropped only when the removal returned true. It stays after
                // a failed attempt.
                retval = _providerInstance.Remove(key, lockId);
            }

            return retval;
        }

        /// <summary>
        /// Removes cache entry with the given key in the specified Region from the cache if the lock ID is used successfully to lock the object.
        /// AN DataCacheException is thrown with AN DataCacheErrorCode of ErrorKeyWithRegionDoesnotExist if the object for the given key is not in cache,
        /// or ErrorObjectLocked if the LockID is different then what was used to lock the objects.
        /// </summary>
        /// <param name="key">The key for the cache entry to remove.</param/// <param name="regionName">Name of the region.</param/// <param name="lockId">Pass Lock Id as out parameter</param>>
        /// <param name="lockId">Pass Lock Id as out parameter</param>
        public static bool Remove(string key, Guid lockId, string regionName)
        {
            bool retval = false;
            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Remove(key, lockId, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Removes cache entry with the given key from the cache. Throws AN DataCacheException with AN DataCacheErrorCode of
        /// ErrorKeyWithRegionDoesnotExist if the object for the given key is not in cache.
        /// </summary>
        /// <param name="key">The key for the cache entry to remove.</param/// <param name="regionName">Name of the region.</param/// <param name="lockId">Pass Lock Id as out parameter</param/// <param name="lockId">Pass Lock Id as out parameter</param>>
        public static bool Remove(string key)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // Removes from the current named cache, default region.
                retval = _providerInstance.Remove(key);
            }

            return retval;
        }

		/// <summary>
        /// Removes cache entry with the given key from the cache in a specified cache. Throws AN DataCacheException with
        /// AN DataCacheErrorCode of ErrorKeyWithRegionDoesnotExist if the object for the given key is not in cache.
        /// </summary>
        /// <param name="key">The key for the cache entry to remove.</param/// <param name="regionName">Name of the region.</param/// <param name="lockId">Pass Lock Id as out parameter</param/// <param name="lockId">Pass Lock Id as out parameter</param>>
        public static bool Remove(string key, string regionName)
        {
            bool retval = false;
            if (EnsureProviderIsLoaded())
            {
                retval = _providerInstance.Remove(key, regionName);
            }

            return retval;
        }

        /// <summary>
        /// Removes all keys in all regions from cachehost in cluster
        /// </summary>
        public static void RemoveAll()
        {
            if (EnsureProviderIsLoaded())
            {
                // Does nothing when no provider is loaded. The AppFabric provider clears only the
                // current named cache and drops all dependency trackers.
                _providerInstance.RemoveAll();
            }
        }

        /// <summary>
        /// Removes all region from default given a region name
        /// </summary>
        /// <param name="regionName">Name of the region.</param/// <param name="lockId">Pass Lock Id as out parameter</param/// <param name="lockId">Pass Lock Id as out parameter</param>>
        public static bool RemoveRegion(string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // The region is forgotten for RemoveAll even when the cluster refuses the removal.
                retval = _providerInstance.RemoveRegion(regionName);
            }

            return retval;
        }

        /// <summary>
        /// Resets expiration time on the object in default cache with given key to the specified new timeout in region name.
        /// </summary>
        /// <param name="key">Key value </param>
        /// <param name="newTimeout">A valid time span that is less than or equal to 3600 Days</param>
        /// <param name="regionName">Name of the region.</param/// <param name="lockId">Pass Lock Id as out parameter</param/// <param name="lockId">Pass Lock Id as out parameter</param>>
        public static void ResetObjectTimeout(string key, TimeSpan newTimeout, string regionName)
        {
            if (EnsureProviderIsLoaded())
            {
                // Returns no result. A refusal only reaches CacheProviderErrorEvent.
                _providerInstance.ResetObjectTimeout(key, newTimeout, regionName);
            }
        }

        /// <summary>
        /// Resets expiration time on the object in default cache with given key to the specified new timeout.
        /// </summary>
        /// <param name="key">Key value </param>
        /// <param name="newTimeout">A valid time span that is less than or equal to 604000 seconds (i.e. 7 days)</param>
        /// <param name="regionName">Name of the region.</param/// <param name="lockId">Pass Lock Id as out parameter</param/// <param name="lockId">Pass Lock Id as out parameter</param>>
        public static void ResetObjectTimeout(string key, TimeSpan newTimeout)
        {
            if (EnsureProviderIsLoaded())
            {
                _providerInstance.ResetObjectTimeout(key, newTimeout);
            }
        }

        /// <summary>
        /// Clears the specified region's objects
        /// </summary>
        /// <param name="regionName">Name of the region to remove</param>
        public static bool ClearRegion(string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // false when no provider is loaded or when the cache refused.
                retval = _providerInstance.ClearRegion(regionName);
            }

            return retval;
        }

        /// <summary>
        /// Creates the specified cache region in the cache host.
        /// A heavy weight operation would result in increased memory usage
        /// in cache nodes
        /// </summary>
        /// <param name="regionName">Name of the region to create.</param>
        /// <returns>Status</returns>
        public static bool CreateRegion(string regionName)
        {
            bool retval = false;

            if (EnsureProviderIsLoaded())
            {
                // The region is recorded against the current named cache, so RemoveAll clears it.
                retval = _providerInstance.CreateRegion(regionName);
            }

            return retval;
        }

        /// <summary>
        /// Sets the named cache as an active cache
        /// </summary>
        /// <param name="cacheName">Name of the cache to active</param>
        public static void SetNamedCache(string cacheName)
        {
            if (EnsureProviderIsLoaded())
            {
                // The provider is shared, so this switches the cache for every thread and request
                // in the process.
                _providerInstance.SetNamedCache(cacheName);
            }
        }

        /// <summary>
        /// Sets the current cache to default cache
        /// </summary>
        public static void SetDefaultCache()
        {
            if (EnsureProviderIsLoaded())
            {
                // Same process-wide effect. The AppFabric provider switches back to the cache
                // named "default".
                _providerInstance.SetDefaultCache();
            }
        }

        /// <summary>
        /// Notifies the cache server of client shutdown
        /// </summary>
        public static void NotifyCacheClientClosing()
        {
            if (EnsureProviderIsLoaded())
            {
                // Loads the provider first if needed, only to notify it.
                _providerInstance.NotifyCacheServer(true);
            }
        }

        /// <summary>
        /// Initialized the cache broker to force intialization of cache broker before initialization
        /// </summary>
        public static bool WarmupCacheProvider()
        {
            // Called at startup, a bad configuration throws here rather than on the first cache
            // call. A missing default provider throws ProviderException; a missing or disabled
            // section gives false.
            return EnsureProviderIsLoaded();
        }
    }
}
