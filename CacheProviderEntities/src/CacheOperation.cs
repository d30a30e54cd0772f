/*
 * Enumerates cache operation kinds, with explicit values starting at one.
 */
namespace CacheProviderEntities
{
    public enum CacheOperation
    {
        Put = 1,
        Get = 2,
        Remove = 3,
        CacheNotification = 4,
        Error = 5,
        DependencyMonitorSvc = 6
    }
}
