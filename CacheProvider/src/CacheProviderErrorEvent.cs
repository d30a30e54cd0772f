namespace CacheProvider
{
    using Microsoft.Practices.Composite.Presentation.Events;

    /// <summary>
    /// Composite event published by cache providers when a cache store operation fails
    /// </summary>
    public class CacheProviderErrorEvent : CompositePresentationEvent<CacheProviderErrorEventArgs>
    {
    }
}
