/*
 * Tests single parts beneath CacheBroker one at a time. It covers SQL command capture in
 * DependencyInfo and its restoration after binary serialization, Windsor containers built from a
 * file or an assembly resource, the rotation order of DataCacheFactoryPool, and how
 * UIThreadCallback dispatches actions. Each test builds its own objects; the last one sets the
 * thread's synchronization context and clears it in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using CacheProvider.AppFabric.FactoryPool;
using CacheProviderEntities;
using CacheProviderInterfaces;
using DIContainerProvider;
using Xunit;

namespace CacheProvider.Tests
{
    /// <summary>
    /// DbCommand persistence, the Windsor container, the factory pool and UIThreadCallback.
    /// </summary>
    public class PartsTests
    {
        /// <summary>
        /// Counts posts and runs each callback inline, so the test can check both the post and its
        /// effect right after the call.
        /// </summary>
        private class RecordingSynchronizationContext : SynchronizationContext
        {
            public int Posts { get; private set; }

            public override void Post(SendOrPostCallback d, object state)
            {
                Posts++;
                d(state);
            }
        }

        [Fact]
        public void DbCommandsArePersistedAndRestoredAsSqlCommands()
        {
            // Assigning DbCommands fills DbCommandInfos with the procedure name and each
            // parameter's name and value as a string.
            var dependencyInfo = new DependencyInfo(CacheDependencyTypes.SQLDependency);
            var command = new SqlCommand("GetOrders");
            command.Parameters.Add(new SqlParameter("@customerId", 42));
            command.Parameters.Add(new SqlParameter("@region", DBNull.Value));
            command.Parameters.Add(new SqlParameter("@total", SqlDbType.Int) { Direction = ParameterDirection.Output });
            dependencyInfo.DbCommands = new List<DbCommand> { command };

            DBCommandInfo commandInfo = Assert.Single(dependencyInfo.DbCommandInfos);
            Assert.Equal("GetOrders", commandInfo.StoredProcedureName);
            // DBNull.Value and the unset output parameter are both captured as null, while 42
            // becomes "42".
            Assert.Equal(new[] { Tuple.Create("@customerId", "42"), Tuple.Create("@region", (string)null), Tuple.Create("@total", (string)null) },
                commandInfo.Parameters);

            var stream = new MemoryStream();
            // After a binary round trip only the captured form survives, so the copy's DbCommands
            // is null until restored.
            new BinaryFormatter().Serialize(stream, dependencyInfo);
            stream.Position = 0;
            var copy = (DependencyInfo)new BinaryFormatter().Deserialize(stream);
            Assert.Null(copy.DbCommands);

            // The commands are rebuilt as SqlCommands of type StoredProcedure. Values come back as
            // strings ("42", not 42), and null comes back as DBNull.Value.
            CacheDBCommandHelper.RestoreDBCommandParameters(copy);
            var restored = Assert.IsType<SqlCommand>(Assert.Single(copy.DbCommands));
            Assert.Equal("GetOrders", restored.CommandText);
            Assert.Equal(CommandType.StoredProcedure, restored.CommandType);
            Assert.Equal("@customerId", restored.Parameters[0].ParameterName);
            Assert.Equal("42", restored.Parameters[0].Value);
            Assert.Equal(DBNull.Value, restored.Parameters[1].Value);

            var files = new List<string> { "orders.xml" };
            // For file dependencies, the assigned Files list is kept as the same instance.
            Assert.Same(files, new DependencyInfo(CacheDependencyTypes.FileNCacheKey) { Files = files }.Files);
        }

        [Fact]
        public void WindsorContainersAreBuiltFromAFileOrAnAssemblyResource()
        {
            var factory = new DIContainerFactory();
            // Windsor.config maps ILogWriter to TraceLogWriter under the name LogWriter, and each
            // Resolve overload is expected to find it.
            IDependencyInjectionContainer container = factory.GetDIContainerProvider(DIContainerType.WindsorCastle, "Windsor.config");
            Assert.IsType<TraceLogWriter>(container.Resolve<ILogWriter>());
            Assert.IsType<TraceLogWriter>(container.Resolve<ILogWriter>("LogWriter"));
            Assert.IsType<TraceLogWriter>(container.Resolve(typeof(ILogWriter)));
            Assert.IsType<TraceLogWriter>(container.Resolve("LogWriter", new Hashtable()));
            Assert.IsType<TraceLogWriter>(container.Resolve("LogWriter", typeof(ILogWriter), new Hashtable()));

            // Registering an instance makes later resolves return that exact object.
            container.RegisterType(typeof(IFormatProvider), CultureInfo.InvariantCulture);
            Assert.Same(CultureInfo.InvariantCulture, container.Resolve<IFormatProvider>());

            IDependencyInjectionContainer fromResource = factory.GetDIContainerProvider(DIContainerType.WindsorCastle,
                "assembly://CacheProvider.Tests/Windsor.config");
            Assert.IsType<TraceLogWriter>(fromResource.Resolve<ILogWriter>());
            // Unity is not handled by this factory, which returns null for it.
            Assert.Null(factory.GetDIContainerProvider(DIContainerType.Unity, "Windsor.config"));
        }

        [Fact]
        public void FactoryPoolsHandOutTheirFactoriesInTurn()
        {
            // Eager and lazy pools must hand out factories in the same order.
            foreach (bool eagerLoad in new[] { true, false })
            {
                var pool = new DataCacheFactoryPool(2, eagerLoad);
                var first = pool.GetDataCacheFactory();
                var second = pool.GetDataCacheFactory();

                Assert.NotSame(first, second);
                // With two factories, the third and fourth calls wrap around: first, second,
                // first, second.
                Assert.Same(first, pool.GetDataCacheFactory());
                Assert.Same(second, pool.GetDataCacheFactory());
            }
        }

        [Fact]
        public void UIThreadCallbackPostsTheActionToTheCurrentContext()
        {
            var context = new RecordingSynchronizationContext();
            int received = 0;
            // The context is set on the test thread so UIThreadCallback picks it up, and it is
            // cleared afterwards so other tests run without it.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                new UIThreadCallback<int>().InvokeAction(value => received = value, 7);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(null);
            }

            // One post and the value 7 show that the action went through the context.
            Assert.Equal(1, context.Posts);
            Assert.Equal(7, received);

            var posted = new ManualResetEventSlim();
            // With no context set, the action may run on another thread, so the test waits up to
            // five seconds on an event instead of checking right after the call.
            new UIThreadCallback<int>().InvokeAction(value => posted.Set(), 8);
            Assert.True(posted.Wait(TimeSpan.FromSeconds(5)));
        }
    }
}
