/*
 * Lists cache dependency kinds, with File fixed at zero, and database kinds.
 */
namespace CacheProviderEntities
{
    public enum CacheDependencyTypes
    {
        File = 0, FileNCacheKey, SQLDependency
    }

    public enum Database
    {
        SqlServer,
        Oracle,
        RavenDB
    }
}
