/*
 * Runs CacheBroker's static calls in a fixed order and prints each result. The order is: warmup,
 * then a put and get with no region, then three tagged items in a region queried by tag. Next, one
 * item is locked, locked again while held, and written back with the first lock. Last come an item
 * read after its timeout, region removal and the closing notice.
 */
using System;
using System.Diagnostics;
using System.Linq;
using CacheProvider;

namespace Example
{
    /// <summary>
    /// Starts CacheBroker with the AppFabric provider of App.config and prints what its calls return.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Sends Trace output to the console, so traced messages appear among the printed
            // results.
            Trace.Listeners.Add(new ConsoleTraceListener());
            CacheBroker.CacheProviderErrorEvent += (sender, e) => Console.WriteLine("Error event for {0}: {1}", e.CacheKey, e.ErrorMessage);

            Console.WriteLine("WarmupCacheProvider: {0}", CacheBroker.WarmupCacheProvider());
            Console.WriteLine("Put greeting: {0}", CacheBroker.Put("greeting", "Hello, " + Environment.UserName));
            Console.WriteLine("Get greeting: {0}", CacheBroker.Get("greeting"));

            Console.WriteLine("CreateRegion orders: {0}", CacheBroker.CreateRegion("orders"));
            // Of these three items, order-1 and order-2 carry "open"; only order-1 carries both
            // "open" and "eu".
            CacheBroker.Put("order-1", 120.5m, new[] { "open", "eu" }, "orders");
            CacheBroker.Put("order-2", 99m, new[] { "open" }, "orders");
            CacheBroker.Put("order-3", 10m, new[] { "closed", "eu" }, "orders");
            Console.WriteLine("Open orders: {0}", string.Join(", ", CacheBroker.GetObjectsByTag("open", "orders").Select(o => o.Key + "=" + o.Value)));
            Console.WriteLine("Open EU orders: {0}", string.Join(", ", CacheBroker.GetObjectsByAllTags(new[] { "open", "eu" }, "orders").Select(o => o.Key)));

            Guid lockId;
            object total = CacheBroker.GetAndLock("order-1", TimeSpan.FromSeconds(30), out lockId, "orders");
            Console.WriteLine("Locked order-1 ({0}) with lock {1}", total, lockId);
            Guid secondLockId;
            // Asks for a second lock while the first 30-second lock still holds; the ?? prints
            // "null" when nothing comes back.
            Console.WriteLine("Second GetAndLock while locked: {0}", CacheBroker.GetAndLock("order-1", TimeSpan.FromSeconds(30), out secondLockId, "orders") ?? "null");
            // Uses the first call's lockId, not secondLockId, to write 130 over 120.5.
            Console.WriteLine("PutAndUnlock order-1: {0}", CacheBroker.PutAndUnlock("order-1", 130m, lockId, "orders"));
            Console.WriteLine("Get order-1: {0}", CacheBroker.Get("order-1", "orders"));

            CacheBroker.Put("short-lived", DateTime.Now.Ticks, TimeSpan.FromMilliseconds(200));
            // Sleeps twice the 200 ms timeout, so the Get below runs after that timeout has
            // passed.
            System.Threading.Thread.Sleep(400);
            Console.WriteLine("short-lived after its timeout: {0}", CacheBroker.Get("short-lived") ?? "null");

            Console.WriteLine("RemoveRegion orders: {0}", CacheBroker.RemoveRegion("orders"));
            Console.WriteLine("Get order-2 from the removed region: {0}", CacheBroker.Get("order-2", "orders") ?? "null");
            CacheBroker.NotifyCacheClientClosing();
        }
    }
}
