/*
 * Exercises the static CacheBroker facade end to end: each test calls its static members and
 * asserts what comes back, and all tests share the broker's cache in this process, so every test
 * uses its own key prefix. Parallel runs are switched off for the assembly because tests also
 * change shared broker state (the default expiration, the current named cache, the error event,
 * trace listeners) and put it back in finally blocks. Configuration-dependent loading is checked
 * by running a static callback in a fresh AppDomain. That domain's folder holds copies of the test
 * binaries and a generated config, and the callback's result is read back through the domain's
 * data slots.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CacheProvider.Tests
{
    /// <summary>
    /// Provider loading, items, regions, tags, locks, timeouts, named caches and error events through CacheBroker,
    /// with the AppFabric provider of the test assembly's configuration.
    /// </summary>
    public class CacheBrokerTests
    {
        /// <summary>
        /// Keys are sorted so that assertions compare against a fixed array without depending on
        /// the order in which the returned items are enumerated.
        /// </summary>
        private static IEnumerable<string> Keys(IEnumerable<KeyValuePair<string, object>> items)
        {
            return items.Select(item => item.Key).OrderBy(key => key);
        }

        /// <summary>
        /// Runs the callback in an application domain whose configuration holds only the given cacheProvider section.
        /// </summary>
        private static object RunWithConfiguration(string cacheProviderSection, CrossAppDomainDelegate callback)
        {
            // A fresh GUID-named folder per call keeps runs from clashing, and it becomes the new
            // domain's application base.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Every assembly of the test output is copied so the new domain can load the broker,
            // the provider and their dependencies from its own base.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            // Windsor.config is copied because the provider entries used below name it through
            // diContainerConfigPath, a path relative to the base folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Windsor.config"), Path.Combine(folder, "Windsor.config"));
            // The given section is wrapped in a configuration that registers cacheProvider with
            // CacheProviderSection, so an empty argument leaves the section declared but absent,
            // which the last loading case relies on.
            File.WriteAllText(Path.Combine(folder, "System.Web.dll.config"), "<configuration><configSections><section name=\"cacheProvider\" " +
                "type=\"CacheProvider.CacheProviderSection, CacheProvider\" /></configSections>" + cacheProviderSection + "</configuration>");

            // Setting ApplicationBase makes the domain resolve assemblies and relative files from
            // the copied folder instead of the test output.
            AppDomain domain = AppDomain.CreateDomain(folder, null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                // The callback runs inside the new domain and cannot return a value, so it reports
                // through SetData. PutAndGet is static, so the delegate carries no instance across
                // the boundary.
                domain.DoCallBack(callback);
                // Reads what the callback stored under "result" in that domain. It is a string, so
                // it crosses back as a copy.
                return domain.GetData("result");
            }
            finally
            {
                // The domain is unloaded before the folder is deleted, since assemblies loaded
                // there keep the copied files in use.
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Stores the Put result and the Get result, or "null", joined by a space, for example
        /// "True value". If loading throws ProviderException, its message is stored instead.
        /// </summary>
        private static void PutAndGet()
        {
            try
            {
                AppDomain.CurrentDomain.SetData("result", CacheBroker.Put("loading", "value") + " " + (CacheBroker.Get("loading") ?? "null"));
            }
            catch (ProviderException exception)
            {
                AppDomain.CurrentDomain.SetData("result", exception.Message);
            }
        }

        [Fact]
        public void ProviderIsLoadedFromTheConfigurationSection()
        {
            // Warm-up loads the provider from this assembly's own configuration, whose providers
            // entry supplies the type and the name checked next.
            Assert.True(CacheBroker.WarmupCacheProvider());
            Assert.IsType<AppFabric.AppFabricCacheProvider>(CacheBroker.Provider);
            Assert.Equal("AppFabricCacheProvider", CacheBroker.Provider.Name);

            const string Provider = "<add name=\"AppFabricCacheProvider\" type=\"CacheProvider.AppFabric.AppFabricCacheProvider, CacheProvider.AppFabric\" diContainerConfigPath=\"Windsor.config\" />";
            // A defaultProvider naming no entry makes the broker throw ProviderException with this
            // message, which PutAndGet catches.
            Assert.Equal("Unable To Load Default Cache Provider [Missing]", RunWithConfiguration(
                "<cacheProvider defaultProvider=\"Missing\"><providers>" + Provider + "</providers></cacheProvider>", PutAndGet));
            // A matching entry gives a working cache: Put returns True and Get reads the value
            // back.
            Assert.Equal("True value", RunWithConfiguration(
                "<cacheProvider defaultProvider=\"AppFabricCacheProvider\"><providers>" + Provider + "</providers></cacheProvider>", PutAndGet));
            // With enabled set to false, Put is expected to report False and Get to return null
            // instead of throwing.
            Assert.Equal("False null", RunWithConfiguration(
                "<cacheProvider enabled=\"false\" defaultProvider=\"AppFabricCacheProvider\"><providers>" + Provider + "</providers></cacheProvider>", PutAndGet));
            // Without any cacheProvider element, the same disabled behaviour is expected.
            Assert.Equal("False null", RunWithConfiguration("", PutAndGet));
        }

        [Fact]
        public void ItemsAreStoredReadRemovedAndExpire()
        {
            // The remaining tests rely on tags, locks, regions and named caches, so all four
            // feature flags must be true for this provider.
            Assert.True(CacheBroker.IsCacheTagSupported && CacheBroker.IsConcurrencySupported && CacheBroker.IsRegionSupported && CacheBroker.IsNamedCacheSupported);
            Assert.True(CacheBroker.Add("items-a", "a"));
            Assert.True(CacheBroker.Put("items-b", 2, TimeSpan.FromMinutes(1)));
            // The long argument is an expiry in milliseconds: 150 ms, so this item is gone after
            // the 400 ms sleep below.
            Assert.True(CacheBroker.Add("items-short", "short", 150L));

            Assert.Equal("a", CacheBroker.Get("items-a"));
            Assert.Equal(2, CacheBroker.Get<int>("items-b"));
            // Get<int> of a missing key yields default(int), which is 0, rather than throwing.
            Assert.Equal(0, CacheBroker.Get<int>("items-missing"));
            // A bulk Get returns only the keys it found, so items-missing is absent from the
            // dictionary.
            Assert.Equal(new[] { "items-a", "items-b" }, CacheBroker.Get("items-a", "items-b", "items-missing").Keys.OrderBy(key => key));

            Assert.True(CacheBroker.Remove("items-a"));
            // A second Remove of the same key reports false.
            Assert.False(CacheBroker.Remove("items-a"));
            Assert.Null(CacheBroker.Get("items-a"));

            // The default expiration is static broker state, so it is restored in finally to keep
            // later tests from inheriting 150 ms.
            long defaultExpiration = CacheBroker.DefaultExpirationTimeInMilliSeconds;
            try
            {
                CacheBroker.DefaultExpirationTimeInMilliSeconds = 150;
                // Put without an expiry takes the default, here 150 ms.
                Assert.True(CacheBroker.Put("items-default", "default"));
                // With false as the third argument, the item is expected to outlive the 150 ms
                // default, as the check after the sleep shows.
                Assert.True(CacheBroker.Put("items-never", "never", false));
            }
            finally
            {
                CacheBroker.DefaultExpirationTimeInMilliSeconds = defaultExpiration;
            }

            Assert.Equal("default", CacheBroker.Get("items-default"));
            // 400 ms exceeds both 150 ms expiries with margin for timer resolution, while items-b
            // (one minute) and items-never remain.
            Thread.Sleep(400);
            Assert.Null(CacheBroker.Get("items-short"));
            Assert.Null(CacheBroker.Get("items-default"));
            Assert.Equal("never", CacheBroker.Get("items-never"));
            Assert.Equal(2, CacheBroker.Get("items-b"));
        }

        [Fact]
        public void RegionsHoldTheirOwnItems()
        {
            // Creating a region that already exists reports false.
            Assert.True(CacheBroker.CreateRegion("regions"));
            Assert.False(CacheBroker.CreateRegion("regions"));
            Assert.True(CacheBroker.Put("region-1", 1, "regions"));
            Assert.True(CacheBroker.Add("region-2", 2, TimeSpan.FromMinutes(1), "regions"));

            // An item put into a named region is not visible through the region-less Get.
            Assert.Null(CacheBroker.Get("region-1"));
            Assert.Equal(1, CacheBroker.Get("region-1", "regions"));
            Assert.Equal(new[] { "region-1", "region-2" }, Keys(CacheBroker.GetObjectsInRegion("regions")));

            Assert.True(CacheBroker.ClearRegion("regions"));
            Assert.Empty(CacheBroker.GetObjectsInRegion("regions"));
            Assert.True(CacheBroker.RemoveRegion("regions"));
            // Once the region is removed, putting into it fails with false instead of recreating
            // it.
            Assert.False(CacheBroker.Put("region-3", 3, "regions"));

            Assert.True(CacheBroker.Put("region-system", 4));
            // Region-less items live in a system region: GetSystemRegionName maps the key to it,
            // and that region must be listed and contain the key.
            string systemRegion = CacheBroker.GetSystemRegionName("region-system");
            Assert.Contains(systemRegion, CacheBroker.GetSystemRegions());
            Assert.Contains("region-system", Keys(CacheBroker.GetObjectsInRegion(systemRegion)));

            Assert.True(CacheBroker.CreateRegion("regions-all"));
            Assert.True(CacheBroker.Put("region-all", 5, "regions-all"));
            // RemoveAll is expected to empty both the system regions and created regions.
            CacheBroker.RemoveAll();
            Assert.Null(CacheBroker.Get("region-system"));
            Assert.Empty(CacheBroker.GetObjectsInRegion("regions-all"));
        }

        [Fact]
        public void ItemsAreFoundByTheirTags()
        {
            Assert.True(CacheBroker.CreateRegion("tags"));
            Assert.True(CacheBroker.Put("tag-1", 1, new[] { "red", "big" }, "tags"));
            Assert.True(CacheBroker.Add("tag-2", 2, new[] { "red" }, "tags"));
            Assert.True(CacheBroker.Put("tag-3", 3, TimeSpan.FromMinutes(1), new[] { "blue" }, "tags"));

            // Single-tag lookup: tag-1 and tag-2 both carry red.
            Assert.Equal(new[] { "tag-1", "tag-2" }, Keys(CacheBroker.GetObjectsByTag("red", "tags")));
            // Any-tag lookup is a union: big selects tag-1 and blue selects tag-3.
            Assert.Equal(new[] { "tag-1", "tag-3" }, Keys(CacheBroker.GetObjectsByAnyTag(new[] { "big", "blue" }, "tags")));
            // All-tags lookup is an intersection: only tag-1 has both red and big.
            Assert.Equal(new[] { "tag-1" }, Keys(CacheBroker.GetObjectsByAllTags(new[] { "red", "big" }, "tags")));
        }

        [Fact]
        public void ALockedItemIsWrittenOnlyWithItsLock()
        {
            Assert.True(CacheBroker.Put("locked", "first"));
            Guid lockId;
            Guid otherLockId;
            Assert.Equal("first", CacheBroker.GetAndLock("locked", TimeSpan.FromMinutes(1), out lockId));
            // While the first lock is held, a second GetAndLock returns null and sets its lock id
            // to Guid.Empty.
            Assert.Null(CacheBroker.GetAndLock("locked", TimeSpan.FromMinutes(1), out otherLockId));
            Assert.Equal(Guid.Empty, otherLockId);

            // An id that holds no lock is refused with false, and the stored value stays
            // unchanged.
            Assert.False(CacheBroker.PutAndUnlock("locked", "wrong", Guid.NewGuid()));
            // The matching id writes the value and releases the lock, so the next GetAndLock
            // succeeds.
            Assert.True(CacheBroker.PutAndUnlock("locked", "second", lockId));
            Assert.Equal("second", CacheBroker.Get("locked"));

            Assert.Equal("second", CacheBroker.GetAndLock("locked", TimeSpan.FromMinutes(1), out lockId));
            // The true argument takes the lock although lockId holds it, moving it to otherLockId.
            // The old id then can no longer remove the item.
            Assert.Equal("second", CacheBroker.GetAndLock("locked", TimeSpan.FromMinutes(1), out otherLockId, true));
            Assert.False(CacheBroker.Remove("locked", lockId));
            Assert.True(CacheBroker.Remove("locked", otherLockId));
            Assert.Null(CacheBroker.Get("locked"));
        }

        [Fact]
        public void ResetObjectTimeoutMovesTheExpiry()
        {
            Assert.True(CacheBroker.Put("reset", "value", TimeSpan.FromMilliseconds(200)));
            // The 200 ms expiry is replaced by one minute, so the item survives the 400 ms sleep.
            // Resetting to 100 ms then lets the 300 ms sleep expire it.
            CacheBroker.ResetObjectTimeout("reset", TimeSpan.FromMinutes(1));
            Thread.Sleep(400);
            Assert.Equal("value", CacheBroker.Get("reset"));

            CacheBroker.ResetObjectTimeout("reset", TimeSpan.FromMilliseconds(100));
            Thread.Sleep(300);
            Assert.Null(CacheBroker.Get("reset"));
        }

        [Fact]
        public void NamedCachesHoldTheirOwnItems()
        {
            Assert.True(CacheBroker.Put("named", "in default"));
            try
            {
                // Switching the named cache affects every later broker call, and the key stored in
                // the default cache is absent here.
                CacheBroker.SetNamedCache("orders");
                Assert.Null(CacheBroker.Get("named"));
                Assert.True(CacheBroker.Put("named", "in orders"));
                Assert.Equal("in orders", CacheBroker.Get("named"));
            }
            finally
            {
                // The current cache is shared broker state, so the default is restored even when
                // an assertion fails.
                CacheBroker.SetDefaultCache();
            }

            Assert.Equal("in default", CacheBroker.Get("named"));
        }

        [Fact]
        public void ARefusedCallReachesTheErrorEventAndTheLogWriter()
        {
            // The handler and the trace listener are attached only around the refused call and
            // detached in finally, so other tests do not report into them.
            var errors = new List<CacheProviderErrorEventArgs>();
            EventHandler<CacheProviderErrorEventArgs> handler = (sender, e) => errors.Add(e);
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            CacheBroker.CacheProviderErrorEvent += handler;
            Trace.Listeners.Add(listener);
            try
            {
                // A Get in a region that was never created fails. The broker returns null instead
                // of throwing and raises the error event.
                Assert.Null(CacheBroker.Get("refused", "no-such-region"));
            }
            finally
            {
                CacheBroker.CacheProviderErrorEvent -= handler;
                Trace.Listeners.Remove(listener);
            }

            // Exactly one error event is expected, with the provider as sender, the key, and a
            // message naming the region.
            CacheProviderErrorEventArgs error = Assert.Single(errors);
            Assert.Same(CacheBroker.Provider, error.Sender);
            Assert.Equal("refused", error.CacheKey);
            Assert.Contains("no-such-region", error.ErrorMessage);
            // The log must contain the key and the message in exactly this format, written through
            // Trace to the attached listener.
            Assert.Contains("Cache with key refused is having error:" + error.ErrorMessage, log.ToString());
        }
    }
}
