/*
 * Serves whole responses to anonymous GET requests from a cache keyed by URL, and fills that cache
 * from new responses. Before the handler runs, a hit writes the stored content type, charset and
 * body and ends the request. A miss wraps the response filter so the body is captured. After the
 * handler, the captured body is stored only if the response passed every cacheability check.
 */
using System;
using System.Web;
using System.Net;
using CacheProvider;

namespace ASPNETCachingModule
{
    public class CacheProviderModule : IHttpModule
    {
        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            context.ResolveRequestCache += ContextResolveRequestCache;
            context.UpdateRequestCache += ContextUpdateRequestCache;
        }

        private static void ContextUpdateRequestCache(object sender, EventArgs e)
        {
            var context = sender as HttpApplication;
            if ( context == null ) { return; }

            var ctx = context.Context;

            // These checks skip error, traced, per-user, no-cache, no-store and cookie-setting
            // responses, so none of them is replayed to other users.
            if ( ctx.Response.StatusCode != (int) HttpStatusCode.OK ) { return; }
            if ( ctx.Trace.IsEnabled ) { return; }
            if ( ctx.Request.IsAuthenticated ) { return; }
            if ( ctx.Response.Cache.GetCacheability() == HttpCacheability.NoCache ) { return; }
            if ( ctx.Response.Cache.GetNoStore() ) { return; }
            if ( ctx.Response.Cookies.Count > 0 ) { return; }

            // The filter exists only after a miss on an anonymous GET; otherwise the cast yields
            // null and nothing is stored.
            var filter = ctx.Response.Filter as ResponseCacheFilter;
            if ( filter != null )
            {
                CacheBroker.Put(ctx.Request.RawUrl, Tuple.Create(ctx.Response.ContentType, ctx.Response.Charset, filter.GetResponseData()));
            }
        }
        private static void ContextResolveRequestCache(object sender, EventArgs e)
        {
            var app = sender as HttpApplication;
            if ( app != null )
            {
                var ctx = app.Context;

                if ( ctx.Request.IsAuthenticated ) { return; }
                if ( ctx.Request.HttpMethod != "GET" ) { return; }

                // RawUrl includes the query string, so each query string gets its own entry. An
                // entry of another type counts as a miss.
                var buffer = CacheBroker.Get(ctx.Request.RawUrl) as Tuple<string, string, byte[]>;

                if (buffer == null)
                {
                    var filter = new ResponseCacheFilter(app.Response.Filter);
                    app.Response.Filter = filter;
                    return;
                }
                
                ctx.Response.ClearContent();
                ctx.Response.ContentType = buffer.Item1;
                ctx.Response.Charset = buffer.Item2;
                ctx.Response.BinaryWrite(buffer.Item3);
                // Ending here skips the handler and the UpdateRequestCache step, so a hit is not
                // stored again.
                app.CompleteRequest();
            }
        }
    }
}
