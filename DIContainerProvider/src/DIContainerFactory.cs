/*
 * Builds a dependency injection container from a container type and loosely typed parameters. For
 * WindsorCastle it needs exactly one string, used as the configuration path. Any other argument
 * shape, or any other container type, yields null.
 */
using System.Linq;
using CacheProviderEntities;
using CacheProviderInterfaces;

namespace DIContainerProvider
{
    public class DIContainerFactory
    {
        public IDependencyInjectionContainer GetDIContainerProvider(DIContainerType containerType, params object[] containerParams)
        {
            IDependencyInjectionContainer diContainerProvider = null;

            switch (containerType)
            {
                case DIContainerType.WindsorCastle:
                    // Exact type equality on the single element decides the case. A null element
                    // would throw from GetType instead of returning null.
                    if (containerParams.Count() == 1 && containerParams[0].GetType() == typeof(string))
                    {
                        string configPath = containerParams[0].ToString();
                        diContainerProvider = new WindsorContainerProvider(configPath);
                    }
                    break;
                default:
                    diContainerProvider = null;
                    break;
            }

            return diContainerProvider;
        }
    }
}
