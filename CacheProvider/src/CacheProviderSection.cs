using System.Configuration;

namespace CacheProvider
{
    /// <summary>
    /// The <c>cacheProvider</c> configuration section: whether caching is enabled, the default provider and the providers.
    /// </summary>
    public class CacheProviderSection : ConfigurationSection
    {
        /// <summary>
        /// Indicates whether the cache providers are used.
        /// </summary>
        [ConfigurationProperty("enabled", DefaultValue = true)]
        public bool Enabled
        {
            // When the attribute is absent, the configuration default makes this true.
            get { return (bool)base["enabled"]; }
            set { base["enabled"] = value; }
        }

        /// <summary>
        /// Name of the provider that CacheBroker uses.
        /// </summary>
        [ConfigurationProperty("defaultProvider", IsRequired = true)]
        public string DefaultProvider
        {
            // The property is marked required, so a missing attribute fails when the section loads
            // rather than returning null here.
            get { return (string)base["defaultProvider"]; }
            set { base["defaultProvider"] = value; }
        }

        /// <summary>
        /// The configured providers.
        /// </summary>
        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers
        {
            // The configuration system creates this collection, so there is no setter.
            get { return (ProviderSettingsCollection)base["providers"]; }
        }
    }
}
