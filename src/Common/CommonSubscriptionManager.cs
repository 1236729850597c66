using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;

namespace MinoTia.WSEventing.Common
{
    /// <summary>
    /// One service is kept per configuration file path and shared by all callers with that path.
    /// </summary>
    public static class CommonSubscriptionManager
    {
        private static ConcurrentDictionary<string, SubscriptionManagerService> _managers = new ConcurrentDictionary<string, SubscriptionManagerService>();

        public static SubscriptionManagerService Manager(Configuration configuration)
        {
            if (configuration == null)
            {
                // Without a configuration a new, uncached service is returned on every call.
                return new SubscriptionManagerService();
            }
            // Double-checked add: the second check under the lock stops two threads from both
            // building a service for the same path; the dictionary may be read while it is added to.
            if (!_managers.ContainsKey(configuration.FilePath))
            {
                lock (_managers)
                {
                    if (!_managers.ContainsKey(configuration.FilePath))
                    {
                        _managers.TryAdd(configuration.FilePath, new SubscriptionManagerService(configuration));
                    }
                }
            }
            return _managers[configuration.FilePath];
        }
    }
}
