/*
 * Bundles an identifier, a threading timer, a SqlDependency and notification event arguments into
 * one mutable state object.
 */
using System.Threading;
using System.Data.SqlClient;

namespace CacheProvider
{
    internal class QueryNotificationState
    {
        public string Id { get; set; }
        public Timer Sender { get; set; }
        public SqlDependency DependencyInstance { get; set; }
        public SqlNotificationEventArgs NotificationEventArgs { get; set; }
    }
}
