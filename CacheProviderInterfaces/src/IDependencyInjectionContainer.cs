using System;
using System.Collections;

namespace CacheProviderInterfaces
{
    /// <summary>
    /// Dependency injection container the cache providers resolve their services from.
    /// </summary>
    public interface IDependencyInjectionContainer
    {
        /// <summary>
        /// Resolves the service registered for <typeparamref name="T"/>.
        /// </summary>
        T Resolve<T>();

        /// <summary>
        /// Resolves the service registered for <typeparamref name="T"/> with the given arguments.
        /// </summary>
        T Resolve<T>(IDictionary arguments);

        /// <summary>
        /// Resolves the service registered for <typeparamref name="T"/> with arguments given as the properties of an object.
        /// </summary>
        T Resolve<T>(object argumentsAsAnonymousType);

        /// <summary>
        /// Resolves the component registered under the key.
        /// </summary>
        T Resolve<T>(string key);

        /// <summary>
        /// Resolves the service registered for the type.
        /// </summary>
        object Resolve(Type service);

        /// <summary>
        /// Resolves the component registered under the key with the given arguments.
        /// </summary>
        T Resolve<T>(string key, IDictionary arguments);

        /// <summary>
        /// Resolves the component registered under the key with the given arguments.
        /// </summary>
        object Resolve(string key, IDictionary arguments);

        /// <summary>
        /// Resolves the service registered for the type with the given arguments.
        /// </summary>
        object Resolve(Type service, IDictionary arguments);

        /// <summary>
        /// Resolves the component registered under the key for the service with the given arguments.
        /// </summary>
        object Resolve(string key, Type service, IDictionary arguments);

        /// <summary>
        /// Resolves the component registered under the key with arguments given as the properties of an object.
        /// </summary>
        T Resolve<T>(string key, object argumentsAsAnonymousType);

        /// <summary>
        /// Registers an instance as the service of the type.
        /// </summary>
        void RegisterType(Type type, object instance);
    }
}
