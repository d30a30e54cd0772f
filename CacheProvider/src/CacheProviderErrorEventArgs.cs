using System;

namespace CacheProvider
{
    /// <summary>
    /// Describes a failed cache store operation published through <see cref="CacheProviderErrorEvent"/>.
    /// </summary>
    public class CacheProviderErrorEventArgs : EventArgs
    {
        /// <summary>
        /// The object that raised the error.
        /// </summary>
        public object Sender { get; set; }

        /// <summary>
        /// Key of the cache item the failed operation was on.
        /// </summary>
        public string CacheKey { get; set; }

        /// <summary>
        /// Message describing the failure.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// State related to the failure, such as the dependency tracker of the item.
        /// </summary>
        public object State { get; set; }
    }
}
