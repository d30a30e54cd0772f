using System;
using CacheProviderEntities;

namespace CacheProvider
{
    /// <summary>
    /// Represents data dependency associated with cached item.
    /// </summary>
    [Serializable]
    public class CacheDependencyTracker
    {                
        #region Data members

        /// <summary>
        /// Manages the callbacks registered for the tracked cache item.
        /// </summary>
        [NonSerialized]
        private CallbackManager _callbackManager;
        #endregion

        #region Properties

        /// <summary>
        /// Key defined for the cached data.
        /// </summary>
        public string Key
        {
            get;            
            set;
        }

        /// <summary>
        /// Contains dependency information (underlying query for data source).
        /// </summary>
        public DependencyInfo DependencyData
        {
            get;
            set;
        }

        /// <summary>
        /// Identifier for dependency instance.
        /// </summary>
        public string DependencyInstanceID
        {
            get;
            set;
        }

        /// <summary>
        /// Preconfigured cache identifier.
        /// </summary>
        public string NamedCache
        {
            get;
            set;
        }

        /// <summary>
        /// Region identifier.
        /// </summary>
        public string RegionName
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether the dependencies are to be cached along with
        /// the cache data, or not.
        /// </summary>
        public bool AreDependenciesCached
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the information about how much delay do we need to wait
        /// for processing the data change. 
        /// </summary>
        /// <remarks>This is added to allow the client side to preload the database
        /// with new values for the data source so that after cache remove when
        /// generic cache provider does the get using caching utility functions.</remarks>
        public TimeSpan DelayInDependencyNotificationProcessing
        {
            get;
            set;
        }

        /// <summary>
        /// Hold the original version of the cached data associated with this dependency
        /// </summary>
        public object CacheItemDataVersion
        {
            // Typed as object so any version representation can be held. It is serialized along
            // with the tracker, so whatever value is stored here must itself be serializable or
            // serializing the tracker fails.
            get;set;
        }

        /// <summary>
        /// Gets the callback manager, creating it on first use.
        /// </summary>
        public CallbackManager CallbackManager
        {
            get
            {
                // The field is NonSerialized, so a deserialized tracker arrives with it null. This
                // check gives such a copy a fresh, empty manager instead of a null reference, so
                // callbacks registered before serialization never carry over to the copy.
                if (_callbackManager == null)
                {
                    _callbackManager = new CallbackManager();
                }

                return this._callbackManager;
            }
        }

        #endregion
    }
}
