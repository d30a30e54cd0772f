/*
 * Lists the dependency-injection container kinds, Windsor Castle and Unity.
 */
namespace CacheProviderEntities
{
    public enum DIContainerType
    {
        WindsorCastle,
        Unity
    }
}
