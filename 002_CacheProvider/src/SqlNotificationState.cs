using System.Threading;
using System.Data.SqlClient;

namespace CacheProvider
{
    internal class SqlNotificationState
    {
        public Timer Sender { get; set; }
        public SqlDependency DependencyInstance { get; set; }
        public SqlNotificationEventArgs NotificationEventArgs { get; set; }
    }
}
