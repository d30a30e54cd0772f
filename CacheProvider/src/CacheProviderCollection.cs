using System;
using System.Configuration.Provider;

namespace CacheProvider
{
    /// <summary>
    /// Collection of the configured cache providers.
    /// </summary>
    public class CacheProviderCollection : ProviderCollection
    {
        /// <summary>
        /// Gets the provider with the given name, or null.
        /// </summary>
        public new CacheProvider this[string name]
        {
            // The cast cannot fail because Add admits only CacheProvider instances. An unknown
            // name yields null from the base indexer, and the cast keeps it null.
            get { return (CacheProvider)base[name]; }
        }

        /// <summary>
        /// Adds a provider, which must be a <see cref="CacheProvider"/>.
        /// </summary>
        public override void Add(ProviderBase provider)
        {
            // Rejecting other provider types here is what keeps the typed indexer's cast valid.
            if (!(provider is CacheProvider))
            {
                throw new ArgumentException("The provider is not a CacheProvider", "provider");
            }

            base.Add(provider);
        }
    }
}
