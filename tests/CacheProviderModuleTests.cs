/*
 * Runs CacheProviderModule inside a real ASP.NET hosting domain to check how it answers requests
 * for a page whose response sits in the cache. Separately, it checks ResponseCacheFilter over a
 * memory stream. The hosting test builds a throwaway site folder with web.config, page.html,
 * Windsor.config and the test assemblies in bin, then creates the host domain. Through Host it
 * puts a cache entry for /page.html and issues three requests via HttpRuntime. Host is marshalled
 * by reference, so its methods run in the web domain and only strings and the domain handle come
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using ASPNETCachingModule;
using Xunit;

namespace CacheProvider.Tests
{
    public class CacheProviderModuleTests
    {
        /// <summary>
        /// Registers the cacheProvider section with the AppFabric provider and adds the module
        /// under system.web httpModules so it takes part in each request.
        /// </summary>
        private const string WebConfig =
@"<configuration>
  <configSections>
    <section name=""cacheProvider"" type=""CacheProvider.CacheProviderSection, CacheProvider"" />
  </configSections>
  <cacheProvider enabled=""true"" defaultProvider=""AppFabricCacheProvider"">
    <providers>
      <add name=""AppFabricCacheProvider"" type=""CacheProvider.AppFabric.AppFabricCacheProvider, CacheProvider.AppFabric""
           diContainerConfigPath=""Windsor.config"" />
    </providers>
  </cacheProvider>
  <system.web>
    <httpModules>
      <add name=""CacheProviderModule"" type=""ASPNETCachingModule.CacheProviderModule, ASPNETCachingModule"" />
    </httpModules>
  </system.web>
</configuration>";

        /// <summary>
        /// Runs inside the web application's AppDomain.
        /// </summary>
        public class Host : MarshalByRefObject
        {
            /// <summary>
            /// Exposes the web domain so the test can unload it, since ApplicationHost creates that
            /// domain rather than the test.
            /// </summary>
            public AppDomain Domain
            {
                get { return AppDomain.CurrentDomain; }
            }

            public string[] TemporaryFolders()
            {
                var setup = AppDomain.CurrentDomain.SetupInformation;
                // These are the folders ASP.NET uses for compiled code and shadow copies, returned
                // so the test can delete them after unloading.
                return new[] { HttpRuntime.CodegenDir, Path.Combine(setup.CachePath, setup.ApplicationName) };
            }

            public string[] PutAndRequest()
            {
                // The cached value is a tuple of content type, charset and body bytes, stored
                // under the request path.
                CacheBroker.Put("/page.html", Tuple.Create("application/json", "iso-8859-1", Encoding.UTF8.GetBytes("from the cache")));
                // Only the plain GET is expected to be served from the cache; the GET with a query
                // string and the POST are not.
                return new[] { Request("", "GET"), Request("id=2", "GET"), Request("", "POST") };
            }

            private static string Request(string query, string verb)
            {
                using (var writer = new StringWriter())
                {
                    var request = new RecordingRequest(query, verb, writer);
                    HttpRuntime.ProcessRequest(request);
                    // The result is the recorded content type, a space, then the body written to
                    // output, for example "text/html from the file".
                    return request.ContentType + " " + writer;
                }
            }
        }

        /// <summary>
        /// A request for page.html that records the content type of its response.
        /// </summary>
        public class RecordingRequest : SimpleWorkerRequest
        {
            private readonly string _verb;

            public RecordingRequest(string query, string verb, TextWriter output)
                : base("page.html", query, output)
            {
                _verb = verb;
            }

            public string ContentType { get; private set; }

            /// <summary>
            /// SimpleWorkerRequest reports GET on its own, so the verb is overridden to let the
            /// test send a POST.
            /// </summary>
            public override string GetHttpVerbName()
            {
                return _verb;
            }

            /// <summary>
            /// Only the Content-Type value is kept, and the base handling of headers is not called.
            /// </summary>
            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderContentType)
                {
                    ContentType = value;
                }
            }
        }

        [Fact]
        public void CachedPageIsAnsweredFromTheCache()
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Every folder the test creates or learns from the host is collected here and deleted
            // in the outer finally.
            var folder = Path.Combine(Path.GetTempPath(), "CacheProviderModuleTests-" + Guid.NewGuid().ToString("N"));
            var folders = new List<string> { folder };
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            try
            {
                File.WriteAllText(Path.Combine(folder, "web.config"), WebConfig);
                File.WriteAllText(Path.Combine(folder, "page.html"), "from the file");
                File.Copy(Path.Combine(baseDirectory, "Windsor.config"), Path.Combine(folder, "Windsor.config"));
                foreach (var dll in Directory.GetFiles(baseDirectory, "*.dll"))
                {
                    // The assemblies go to bin, where the hosted application loads them from,
                    // including the one defining Host.
                    File.Copy(dll, Path.Combine(folder, "bin", Path.GetFileName(dll)));
                }

                // Creates the web domain rooted at the folder and a Host instance inside it,
                // returned as a proxy.
                var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", folder);
                try
                {
                    string[] responses = host.PutAndRequest();
                    // The cached charset is appended to the content type, and the cached bytes
                    // replace the file's content.
                    Assert.Equal("application/json; charset=iso-8859-1 from the cache", responses[0]);
                    Assert.Equal("text/html from the file", responses[1]);
                    Assert.DoesNotContain("from the cache", responses[2]);
                }
                finally
                {
                    // The temporary folders are asked for before unloading, because the proxy
                    // cannot answer once its domain is gone.
                    folders.AddRange(host.TemporaryFolders());
                    AppDomain.Unload(host.Domain);
                }
            }
            finally
            {
                foreach (var path in folders)
                {
                    // Deletion failures are ignored so that leftover locked files cannot fail the
                    // test.
                    try
                    {
                        Directory.Delete(path, true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        [Fact]
        public void ResponseCacheFilterPassesWritesOnAndKeepsThem()
        {
            var under = new MemoryStream();
            var filter = new ResponseCacheFilter(under);

            filter.Write(new byte[] { 1, 2, 3 }, 0, 3);
            // The second write uses offset 1 and count 2, so only 4 and 5 pass. Both the wrapped
            // stream and the kept copy must then read 1 to 5.
            filter.Write(new byte[] { 9, 4, 5, 9 }, 1, 2);

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, under.ToArray());
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, filter.GetResponseData());
        }
    }
}
