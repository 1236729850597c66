using System.Collections.Generic;
using System.Configuration;

namespace MinoTia.WSEventing.Common
{
    /// <summary>
    /// One service is kept per configuration file path and shared by all callers with that path.
    /// </summary>
    public static class CommonSubscriptionManager
    {
        private static Dictionary<string, SubscriptionManagerService> _managers = new Dictionary<string, SubscriptionManagerService>();

        public static SubscriptionManagerService Manager(Configuration configuration)
        {
            if (configuration == null)
            {
                // Without a configuration a new, uncached service is returned on every call.
                return new SubscriptionManagerService();
            }
            // Double-checked add: the second check under the lock stops two threads from both
            // adding the same path, which would make Add throw.
            if (!_managers.ContainsKey(configuration.FilePath))
            {
                lock (_managers)
                {
                    if (!_managers.ContainsKey(configuration.FilePath))
                    {
                        _managers.Add(configuration.FilePath, new SubscriptionManagerService(configuration));
                    }
                }
            }
            return _managers[configuration.FilePath];
        }
    }
}
