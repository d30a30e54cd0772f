/*
 * Wraps a Castle Windsor container behind IDependencyInjectionContainer. The constructor loads XML
 * configuration from a file or an assembly resource and installs it into the container. Each
 * Resolve overload then forwards to the container, turning non-generic dictionaries into Windsor
 * Arguments and anonymous objects into arguments built from their properties. RegisterType adds an
 * existing object as a component for the given service type, so it must be called after the
 * container exists.
 */
using System;
using Castle.Core.Resource;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using CacheProviderInterfaces;
using System.Collections;
using System.Linq;
using Castle.Windsor.Installer;

namespace DIContainerProvider
{
    public class WindsorContainerProvider : IDependencyInjectionContainer
    {
        /// <summary>
        /// Created on the first InitializeWindsorContainer call; later calls install further
        /// configuration into this same container rather than replacing it.
        /// </summary>
        private IWindsorContainer _windsorContainer;

        public WindsorContainerProvider(string configurationPath)
        {
            InitializeWindsorContainer(configurationPath);
        }

        public T Resolve<T>()
        {
            return _windsorContainer.Resolve<T>();
        }

        public T Resolve<T>(IDictionary arguments)
        {
            return _windsorContainer.Resolve<T>(ToArguments(arguments));
        }

        public T Resolve<T>(object argumentsAsAnonymousType)
        {
            return _windsorContainer.Resolve<T>(Arguments.FromProperties(argumentsAsAnonymousType));
        }

        public T Resolve<T>(string key)
        {
            return _windsorContainer.Resolve<T>(key);
        }

        public object Resolve(Type service)
        {
            return _windsorContainer.Resolve(service);
        }

        public T Resolve<T>(string key, IDictionary arguments)
        {
            return _windsorContainer.Resolve<T>(key, ToArguments(arguments));
        }

        public object Resolve(string key, IDictionary arguments)
        {
            // With typeof(object) as the service, the lookup depends on the key alone.
            return _windsorContainer.Resolve(key, typeof(object), ToArguments(arguments));
        }

        public object Resolve(Type service, IDictionary arguments)
        {
            return _windsorContainer.Resolve(service, ToArguments(arguments));
        }

        public object Resolve(string key, Type service, IDictionary arguments)
        {
            return _windsorContainer.Resolve(key, service, ToArguments(arguments));
        }

        public T Resolve<T>(string key, object argumentsAsAnonymousType)
        {
            return _windsorContainer.Resolve<T>(key, Arguments.FromProperties(argumentsAsAnonymousType));
        }

        public void InitializeWindsorContainer(string configurationPath)
        {
            IResource resource;

            if (configurationPath.StartsWith("assembly://", StringComparison.InvariantCultureIgnoreCase))
                resource = new AssemblyResource(configurationPath);
            else
                resource = new FileResource(configurationPath);

            if (_windsorContainer == null)
                _windsorContainer = new WindsorContainer();
            _windsorContainer.Install(Configuration.FromXml(resource));
        }

        public void RegisterType(Type type, object instance)
        {
            // Registers the given object itself, so resolving this type returns that instance
            // rather than a newly built one.
            _windsorContainer.Register(Component.For(type).Instance(instance));
        }

        private static Arguments ToArguments(IDictionary arguments)
        {
            // Each DictionaryEntry becomes a key/value pair with its key and value unchanged. An
            // empty dictionary gives empty Arguments, and a null dictionary throws from Cast.
            return new Arguments().Add(arguments.Cast<DictionaryEntry>()
                .Select(entry => new System.Collections.Generic.KeyValuePair<object, object>(entry.Key, entry.Value)));
        }
    }
}
